/*
 * Drives CommonImp against the simulated unit on port 0 and checks four things: a connect copies
 * the unit's replies into DeviceProperty and its file list into the device folder; list edits and
 * effect adds or removes reach the unit's files; a failed connect throws a plain exception type;
 * and patch files dropped into the device folder reach the unit's slots. The constructor points
 * TextConst's folders at a fresh temp root and seeds a server catalogue and a unit folder. Dispose
 * unplugs the unit, restores UnitSettings and deletes the root. Because this state is static and
 * shared, the tests must run one at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using SYDALIX.Common.InterfaceCommon;
using SYDALIX.Core.EffectListFile;
using SYDALIX.Core.PatchFile;
using SYDALIX.Framework.Common;
using SYDALIX.Framework.Constant;
using SYDALIX.Multimedia.Midi;
using Xunit;

namespace SYDALIX.Tests
{
    /// <summary>
    /// The device service through CommonImp, MidiInteract and the simulated unit. Under Mono the
    /// patch-dump event (a WPF Dispatcher) and the folder notifier cannot run, so the connect runs
    /// on a unit without patch slots, and patch writes open the link and run the folder handler
    /// directly.
    /// </summary>
    public class CommonImpTests : IDisposable
    {
        /// <summary>
        /// Comp has a record and a file in the unit folder and a file on the server, while Delay is
        /// only on the server, so adding Delay must copy a file to the unit.
        /// </summary>
        const uint Comp = 0x01000010, Delay = 0x02000020;
        readonly string root = Path.Combine(Path.GetTempPath(), "sydalix_dev_" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// A copy of the settings taken before any test changes them; Dispose writes every key
        /// back, so each test's Plug starts from the same values.
        /// </summary>
        readonly Dictionary<string, string> settings = new Dictionary<string, string>(UnitSettings.Values);
        readonly DeviceProperty prop = DeviceProperty.Instance();
        readonly string unitDir, list;

        public CommonImpTests()
        {
            TextConst.ResourcePath = root;
            TextConst.folderServer = Dir("Server");
            TextConst.FolderPatchEffect = Dir("Device");
            TextConst.folderPatchDump = Dir("Dump");
            TextConst.IsRealDevice = true;
            unitDir = Dir("Unit");
            // The device-folder copy of the unit's file list, which a connect is expected to write
            // here.
            list = Path.Combine(TextConst.FolderPatchEffect, "FLST_SEQ.ZT2");
            // The catalogue's only model is 0x006E0000, the default MidiUnit.ModelId; a unit
            // reporting any other id is expected to fail its connect.
            File.WriteAllText(Path.Combine(TextConst.folderServer, "AllZDL2.lst"),
                "{\"Models\":[{\"ModelId\":\"0x006E0000\",\"ModelName\":\"Test Unit\",\"Effects\":[{\"Type\":\"COMP\"},{\"Type\":\"DELAY\"}]}]}");
            File.WriteAllBytes(Path.Combine(Dir("Server/COMP"), "COMP.ZD2"), TestFiles.Zd2(Comp, "COMP", version: "1.10"));
            File.WriteAllBytes(Path.Combine(Dir("Server/DELAY"), "DELAY.ZD2"), TestFiles.Zd2(Delay, "DELAY", category: 2, version: "1.20"));
            // A one-record file list naming COMP.ZD2, followed by 156 zero bytes, plus a 3-byte
            // COMP.ZD2, so the unit starts with exactly two stored files.
            File.WriteAllBytes(Path.Combine(unitDir, "FLST_SEQ.ZT2"), TestFiles.Zt2(TestFiles.Zt2Start(1), TestFiles.Zt2Record("COMP.ZD2", Comp), TestFiles.Zt2End(1), new byte[26 * 6]));
            File.WriteAllBytes(Path.Combine(unitDir, "COMP.ZD2"), new byte[] { 1, 2, 3 });
        }

        public void Dispose()
        {
            // Completing the unit's inbox ends its background thread, and any input port still
            // open gets its Error event.
            SimulatedUnit.Unplug();
            foreach (var pair in settings) UnitSettings.Values[pair.Key] = pair.Value;
            prop.IsConnected = false;
            // Only IOException is swallowed, so a file still held open does not fail the test
            // during cleanup.
            try { Directory.Delete(root, true); } catch (IOException) { }
        }

        /// <summary>
        /// CreateDirectory also builds missing parents, so names like "Server/COMP" work, and it
        /// returns the existing folder if the folder is already there.
        /// </summary>
        string Dir(string name) => Directory.CreateDirectory(Path.Combine(root, name)).FullName;

        /// <summary>
        /// The slot count must be in the settings before Plug, because the SimulatedUnit
        /// constructor reads every setting once, at build time.
        /// </summary>
        SimulatedUnit Plug(int patches)
        {
            UnitSettings.Values["MidiUnit.PatchCount"] = patches.ToString();
            return SimulatedUnit.Plug(unitDir);
        }

        /// <summary>
        /// GetMethod returns null for a wrong name; an exception thrown inside the method arrives
        /// wrapped in TargetInvocationException.
        /// </summary>
        static object Call(CommonImp imp, string method, params object[] args) =>
            typeof(CommonImp).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(imp, args);

        /// <summary>
        /// Parses the list the unit holds now, not the local copy, and keys records by type number;
        /// records of type 0 are dropped, and a duplicate type would make ToDictionary throw.
        /// </summary>
        Dictionary<uint, EffectContent> Records(SimulatedUnit unit) =>
            new EffectListParser().ParserEffectList(TestFiles.Write(root, unit.Files["FLST_SEQ.ZT2"])).SelectMany(c => c.EffectContents)
                .Where(e => BitConverter.ToUInt32(e.TypeNum, 0) != 0).ToDictionary(e => BitConverter.ToUInt32(e.TypeNum, 0));

        [Fact]
        public void ConnectFillsPropertyAndMirror_ThenDisconnects()
        {
            // Each setting is moved off its default so each assertion traces one reply field:
            // ZdlRegions 0x200000001 needs the high word from the second N7, the region levels are
            // zero-filled to 64 bytes, and "AB,CD" becomes two 4-byte texts.
            UnitSettings.Values["MidiUnit.Version"] = "1.23";
            UnitSettings.Values["MidiUnit.ZdlGeneration"] = "3";
            UnitSettings.Values["MidiUnit.ZdlRegions"] = "200000001";
            UnitSettings.Values["MidiUnit.ZdlRegionLevels"] = "40 20";
            UnitSettings.Values["MidiUnit.PtcRegions"] = "5";
            UnitSettings.Values["MidiUnit.GroupTexts"] = "AB,CD";
            UnitSettings.Values["MidiUnit.MaxFiles"] = "100";
            var unit = Plug(0);
            // A stale dump file is placed before the connect; it is expected to be gone
            // afterwards.
            File.WriteAllText(Path.Combine(TextConst.folderPatchDump, "7 - stale.zptc"), "x");
            var imp = new CommonImp();
            var online = new List<bool>();
            // Records each online state: a single true after the connect, then false after the
            // disconnect.
            imp.DeviceChanged += online.Add;

            imp.ConnectDevice(true);

            Assert.True(prop.IsConnected);
            Assert.Equal(new[] { true }, online);
            Assert.Equal(0, imp.InputDeviceID);
            Assert.Equal("Test Unit", imp.GetDeviceName());
            Assert.Equal(0x6E0000, prop.ComDeviceIDFull);
            // 0x6E is bits 16..23 of the packed model id 0x006E0000.
            Assert.Equal(0x6E, prop.ComDeviceID);
            Assert.Equal("1.23", prop.ComVersion);
            Assert.Equal(3u, prop.ZDLSupportGen);
            Assert.Equal(0x200000001UL, prop.ZDLSupportRegion);
            Assert.Equal(9, prop.ZDLUseUnitNum);
            Assert.Equal(new byte[] { 0x40, 0x20, 0 }, prop.ZDLRegionLvl.Take(3));
            Assert.Equal(5UL, prop.PtcSupportRegion);
            Assert.Equal(10u, prop.PtcUseUnitNum);
            Assert.Equal(new[] { "AB", "CD" }, prop.PtcGroupDispText.Select(t => t.ToString()));
            Assert.Equal(new uint[] { 0, 1024, 8, 4 }, new[] { prop.PtcTotalNumberOfPatches, prop.PtcOnePatchDataSize, prop.PtcNumberOfPatchesInAGroup, prop.PtcNumberOfPatchesInABank });
            Assert.Equal(new byte[] { 0, 0, 1, 1, 1, 1 }, new[] { prop.PatchDispMode, prop.PtcOffsetOfGroupNumber, prop.PtcGroupDispFormat0001, prop.PtcBankDispFormat0010, prop.PtcPatchDispFormat0100, prop.PtcPatchDispFormat1000 });
            // 100 is the MaxFiles override; 2 counts FLST_SEQ.ZT2 and COMP.ZD2 from the unit
            // folder.
            Assert.Equal(new[] { 100, 2 }, new[] { prop.FfsInforeadNumberOfFiles, prop.CurrentNumberOfFiles });
            Assert.Equal(new[] { unit.StorageSize, unit.FreeSize }, new[] { prop.FDiskfreeTotalSize, prop.FDiskfreeFreeSize });
            Assert.Equal(unit.Files["FLST_SEQ.ZT2"], File.ReadAllBytes(list));
            Assert.Empty(Directory.GetFiles(TextConst.folderPatchDump));

            imp.DisconnectDevice();
            Assert.False(prop.IsConnected);
            Assert.Equal(new[] { true, false }, online);
            Assert.Equal(-1, imp.InputDeviceID);
            // Disconnect is expected to send the request that clears PcMode.
            Assert.False(unit.PcMode);
        }

        [Fact]
        public void FavouriteAndAddRemoveRestoreReachTheUnitsList()
        {
            var unit = Plug(0);
            var imp = new CommonImp();
            imp.ConnectDevice(true);

            // Records reads the unit's stored list, so this checks that the favourite reached the
            // unit, not just the local file.
            imp.EditFavoriteZdlOnZdlList(list, Comp, 1);
            Assert.Equal(1, Records(unit)[Comp].Favorite);
            // Mode 1 adds: the server's DELAY.ZD2 bytes must be stored on the unit, and its record
            // must name the file and read loaded.
            imp.UpdateFileZT2(Delay, 1);
            Assert.Equal(File.ReadAllBytes(Path.Combine(TextConst.folderServer, "DELAY", "DELAY.ZD2")), unit.Files["DELAY.ZD2"]);
            Assert.Equal("DELAY.ZD2", new string(Records(unit)[Delay].FileNameStr).TrimEnd('\0'));
            Assert.Equal(1, Records(unit)[Delay].IsLoaded);
            imp.UpdateFileZT2(Comp, 0);
            Assert.False(unit.Files.ContainsKey("COMP.ZD2"));
            Assert.Equal(0, Records(unit)[Comp].IsLoaded);
            // Mode 2 brings back the server COMP.ZD2, not the 3-byte unit copy, keeps the
            // favourite set earlier and takes the server version 1.10.
            imp.UpdateFileZT2(Comp, 2);
            Assert.Equal(File.ReadAllBytes(Path.Combine(TextConst.folderServer, "COMP", "COMP.ZD2")), unit.Files["COMP.ZD2"]);
            var comp = Records(unit)[Comp];
            Assert.Equal(new object[] { (byte)1, (byte)1, "1.10" }, new object[] { comp.IsLoaded, comp.Favorite, new string(comp.VersionStr) });
            Assert.Equal(unit.Files["FLST_SEQ.ZT2"].Length, prop.FileListSize);
            // The local list may be shorter than the unit's, so it is compared as a prefix.
            Assert.Equal(File.ReadAllBytes(list), unit.Files["FLST_SEQ.ZT2"].Take((int)new FileInfo(list).Length));
            imp.DisconnectDevice();
        }

        [Fact]
        public void ConnectThrowsInnermostError()
        {
            // Without FLST_SEQ.ZT2 on the unit, the connect must throw FileNotFoundException
            // directly and leave the input port at -1.
            File.Delete(Path.Combine(unitDir, "FLST_SEQ.ZT2"));
            Plug(0);
            var imp = new CommonImp();
            Assert.Throws<FileNotFoundException>(() => imp.ConnectDevice(true));
            Assert.False(prop.IsConnected);
            Assert.Equal(-1, imp.InputDeviceID);
            // 0x006F0000 is not in the catalogue, so the next connect must throw
            // NotSupportedException.
            UnitSettings.Values["MidiUnit.ModelId"] = "0x006F0000";
            Plug(0);
            Assert.Throws<NotSupportedException>(() => imp.ConnectDevice(true));
        }

        [Fact]
        public void PatchCopiedIntoDeviceFolderReachesItsSlot_RestoreBatchEnds()
        {
            // With 8 patches per group and 4 per bank, slot = group×8 + bank×4 + patch, as in the
            // change handler; slot 5 is group 0, bank 1, patch 1, hence the name 0000_0001_0001.
            var unit = Plug(8);
            var imp = new CommonImp();
            Call(imp, "Open");
            var changed = new List<uint>();
            var ended = new List<int[]>();
            imp.PatchDataChanged += (g, b, p) => changed.Add(g * 8 + b * 4 + p);
            imp.RestoreEnded += (count, total) => ended.Add(new[] { count, total });
            var dump = new DirectoryInfo(TextConst.folderPatchDump);

            var temp = TestFiles.Write(root, TestFiles.Zptc("Old", "jp", "en", new[] { Comp }, editBuffer: new byte[] { 7, 7 }), "5.zptc");
            imp.UpdatePatchName(temp, "Lead");
            // The last argument picks the English (true) or Japanese (false) comment, as the
            // parsed patch shows.
            imp.UpdatePatchComment(temp, "solo", true);
            imp.UpdatePatchComment(temp, "ソロ", false);
            string name = imp.GetPatchFileName(dump, 5);
            Assert.Equal("5 - 0000_0001_0001.zptc", name);
            // An existing dump file for a slot keeps its own name rather than getting a generated
            // one.
            File.WriteAllText(Path.Combine(dump.FullName, "6 - Mine.zptc"), "");
            Assert.Equal("6 - Mine.zptc", imp.GetPatchFileName(dump, 6));
            File.Copy(temp, Path.Combine(TextConst.FolderPatchEffect, name));
            // After the folder handler runs, slot 5 holds the patch, the dump folder mirrors its
            // bytes, one change event fires for slot 5, and the device folder is empty.
            Call(imp, "WritePatchFiles", TextConst.FolderPatchEffect);

            var patch = Patch.ParserPatchFile(TestFiles.Write(root, unit.Patches[5]));
            Assert.Equal(new[] { "Lead", "solo", "ソロ" }, new[] { patch.PatchNameStr, patch.TextCkEnStr, patch.TextCkJpStr });
            Assert.Equal(new[] { Comp }, patch.Type);
            Assert.Equal(new byte[] { 7, 7 }, patch.EditBufferCk.CompressedEditBuffer);
            Assert.Equal(unit.Patches[5], File.ReadAllBytes(Path.Combine(dump.FullName, name)));
            Assert.Equal(new uint[] { 5 }, changed);
            Assert.Empty(Directory.GetFiles(TextConst.FolderPatchEffect));

            var paths = new[] { 0u, 7u }.Select(i => Path.Combine(TextConst.FolderPatchEffect, imp.GetPatchFileName(dump, i))).ToArray();
            // The total is 3 but only two paths are queued; RestoreEnded must fire once, as (2,
            // 3), and only after the second file, not the first.
            imp.AddRestoreFiles(paths, 3);
            imp.StartMultiPatchDump();
            File.WriteAllBytes(paths[0], TestFiles.Zptc("A", "", "", new[] { Delay }));
            Call(imp, "WritePatchFiles", TextConst.FolderPatchEffect);
            Assert.Empty(ended);
            File.WriteAllBytes(paths[1], TestFiles.Zptc("B", "", "", new[] { Delay }));
            Call(imp, "WritePatchFiles", TextConst.FolderPatchEffect);

            Assert.Equal(new[] { "A", "B" }, new[] { 0, 7 }.Select(i => Patch.ParserPatchFile(TestFiles.Write(root, unit.Patches[i])).PatchNameStr));
            Assert.Equal(new uint[] { 5, 0, 7 }, changed);
            Assert.Equal(new[] { new[] { 2, 3 } }, ended);
            imp.DisconnectDevice();
        }
    }
}
