/*
 * Drives Core's MidiInteract against a simulated unit plugged in from a temporary folder. MidiRig
 * writes AllZDL2.lst naming the model that Connect checks, fills the unit with a file list and two
 * patches, and opens MIDI port 0. Connected runs Connect and then stores the device id and patch
 * size in the DeviceProperty singleton, which later patch and file calls read. The tests then
 * compare the unit's stored patches, files and flags with what each call sent. One test adds a
 * second listener on the same port that edits the unit's files mid-transfer to force a failed
 * block read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using SYDALIX.Core;
using SYDALIX.Core.Message.Zoom;
using SYDALIX.Framework.Common;
using SYDALIX.Framework.Constant;
using SYDALIX.Multimedia.Midi;
using Xunit;

namespace SYDALIX.Tests
{
    /// <summary>
    /// A simulated unit (stubs/SYDALIX.Multimedia.Midi) loaded from a temporary folder, the
    /// server's AllZDL2.lst naming its model, and Core's MidiInteract on port 0.
    /// </summary>
    public sealed class MidiRig : IDisposable
    {
        public readonly string Dir = TestFiles.NewDir("midi");
        /// <summary>
        /// 1300 bytes is more than one transfer block, so reading the list takes several block
        /// requests.
        /// </summary>
        public readonly byte[] FileList = Enumerable.Range(0, 1300).Select(i => (byte)(i * 7)).ToArray();
        public readonly SimulatedUnit Unit;
        public readonly MidiInteract Midi;
        public long InputHandle, OutputHandle;
        public byte Id => Unit.DeviceId;

        public MidiRig(string listedModelId = "0x006E0000")
        {
            // ResourcePath and folderServer are static, so each rig redirects them to its own
            // folder; Connect reads the model list from there.
            TextConst.ResourcePath = Dir;
            TextConst.folderServer = Directory.CreateDirectory(Path.Combine(Dir, "server")).FullName;
            File.WriteAllText(Path.Combine(TextConst.folderServer, "AllZDL2.lst"), "{\"Models\":[{\"ModelId\":\"" + listedModelId + "\",\"Effects\":[]}]}");
            var unitDir = Directory.CreateDirectory(Path.Combine(Dir, "unit")).FullName;
            File.WriteAllBytes(Path.Combine(unitDir, "FLST_SEQ.ZT2"), FileList);
            File.WriteAllBytes(Path.Combine(unitDir, "0 - A.zptc"), TestFiles.Zptc("A", "jp", "en", new uint[] { 0x01000010 }));
            File.WriteAllBytes(Path.Combine(unitDir, "1 - B.zptc"), TestFiles.Zptc("B", "jp", "en", new uint[] { 0x02000020 }));
            Unit = SimulatedUnit.Plug(unitDir);
            // The callback receives the input and output handles that MidiInteract opens; the
            // first test requires them to be nonzero and distinct.
            Midi = new MidiInteract(0, 0, (i, o) => { InputHandle = i; OutputHandle = o; });
        }

        /// <summary>Connects and, as the device service does, records the id and patch size.</summary>
        public MidiRig Connected()
        {
            int id = 0;
            byte[] version = null, zdl = null, ptc = null, layout = null, info = null;
            Assert.True(Midi.Connect(ref id, ref version, ref zdl, ref ptc, ref layout, ref info));
            // The id holds the device byte in bits 16 to 23: 0x006E0000 gives 0x6E.
            DeviceProperty.Instance().ComDeviceID = (byte)(id >> 16);
            DeviceProperty.Instance().PtcOnePatchDataSize = (uint)Unit.PatchSize;
            return this;
        }

        /// <summary>
        /// Zero-pads a body to the unit's patch size, the form the unit stores; the body must not
        /// be longer than PatchSize.
        /// </summary>
        public byte[] Padded(byte[] body) => body.Concat(new byte[Unit.PatchSize - body.Length]).ToArray();

        public void Dispose()
        {
            Midi.Dispose();
            SimulatedUnit.Unplug();
            // A failed folder delete is ignored so cleanup never fails a test.
            try { Directory.Delete(Dir, true); } catch (IOException) { }
        }
    }

    public class MidiInteractTests
    {
        [Fact]
        public void Connect_ReadsIdentityAndInformation_ThenDisconnects()
        {
            using (var rig = new MidiRig())
            {
                Assert.True(rig.InputHandle != 0 && rig.OutputHandle != 0 && rig.InputHandle != rig.OutputHandle);
                int id = 0;
                byte[] version = null, zdl = null, ptc = null, layout = null, info = null;
                Assert.True(rig.Midi.Connect(ref id, ref version, ref zdl, ref ptc, ref layout, ref info));
                Assert.Equal(0x006E0000, id);
                Assert.Equal("1.00", Encoding.ASCII.GetString(version));
                // Each reply is the one asked for; CommonImpTests decodes their fields.
                Assert.Equal(new[] { MidiConstants.SupportZdlInformation, MidiConstants.SupportPatchInformation, MidiConstants.AdvancedPatchDataInformation, MidiConstants.FfsInforeadCommand },
                    new[] { zdl[4], ptc[4], layout[4], info[6] });
                Assert.True(rig.Unit.PcMode);

                // Disconnect needs the device id in DeviceProperty, set here as Connected does.
                DeviceProperty.Instance().ComDeviceID = (byte)(id >> 16);
                Assert.True(rig.Midi.Disconnect());
                Assert.False(rig.Unit.PcMode);
            }
        }

        [Fact]
        public void GetPatch_ReturnsOnTheUnitsDump_AndThrowsWhenItsCrcIsBad()
        {
            using (var rig = new MidiRig().Connected())
            {
                rig.Midi.GetPatch(0, 0, 1); // throws when no matching dump with a good CRC arrives
                rig.Unit.CorruptDumps = true;
                // With corrupted dumps the unit's replies fail the CRC check, so the call throws.
                Assert.ThrowsAny<Exception>(() => rig.Midi.GetPatch(0, 0, 0));
            }
        }

        [Fact]
        public void WritePatch_StoresThePaddedBodyInItsSlot()
        {
            using (var rig = new MidiRig().Connected())
            {
                var body = TestFiles.Zptc("New", "jp", "en", new uint[] { 0x01000010, 0x02000020 });
                Assert.True(rig.Midi.WritePatch(1, 1, 2, body));
                // The unit numbers slots as group × 8 + bank × 4 + patch, so group 1, bank 1,
                // patch 2 is slot 14.
                Assert.Equal(rig.Padded(body), rig.Unit.Patches[1 * 8 + 1 * 4 + 2]);
            }
        }

        [Fact]
        public void WriteAllPatch_WritesEveryPatchInOnePacket()
        {
            using (var rig = new MidiRig().Connected())
            {
                // Group 2 starts at slot 16; i = 0, 1, 2 map to bank 0 patch 0, bank 0 patch 1 and
                // bank 1 patch 0, i.e. slots 16, 17 and 20.
                var contents = Enumerable.Range(0, 3).Select(i => new PatchContent
                {
                    GroupOffset = 2, BankOffset = (uint)i / 2, PatchOffset = (uint)i % 2, PatchBytes = TestFiles.Zptc("P" + i, "", "", new uint[] { (uint)i })
                }).ToList();
                Assert.True(rig.Midi.WriteAllPatch(contents, 1, 2, 4));
                foreach (var c in contents)
                    Assert.Equal(rig.Padded(c.PatchBytes), rig.Unit.Patches[16 + c.BankOffset * 4 + c.PatchOffset]);
                Assert.False(rig.Unit.BulkWrite); // the packet was closed
            }
        }

        [Fact]
        public void SelectPatch_FillsTheEditBuffer()
        {
            using (var rig = new MidiRig().Connected())
            {
                var body = TestFiles.Zptc("Sel", "jp", "en", new uint[] { 7 });
                Assert.True(rig.Midi.SelectPatch(body));
                Assert.Equal(rig.Padded(body), rig.Unit.EditBuffer);
            }
        }

        [Fact]
        public void CheckMemoryUsage_GivesTotalAndFreeSizes()
        {
            using (var rig = new MidiRig().Connected())
            {
                int total = 0, free = 0;
                Assert.True(rig.Midi.CheckMemoryUsage(rig.Id, ref total, ref free));
                Assert.Equal(rig.Unit.StorageSize, total);
                // The file list is the only file counted against storage, so free space is the
                // total minus its 1300 bytes.
                Assert.Equal(rig.Unit.StorageSize - rig.FileList.Length, free);
            }
        }

        [Fact]
        public void FileList_ReadAcrossBlocks_MissingFileFails_WrittenBackPadded()
        {
            using (var rig = new MidiRig().Connected())
            {
                int ret = 0;
                Assert.True(rig.FileList.Length > MidiConstants.NumberBlockData);
                Assert.Equal(rig.FileList, rig.Midi.ReadStorageDataListFromDevice(rig.Id, "FLST_SEQ.ZT2", ref ret));
                // Reading the list also stores its size in DeviceProperty.
                Assert.Equal(rig.FileList.Length, DeviceProperty.Instance().FileListSize);

                // The unit loses the file after sending the first block, so the second block's read
                // fails, and gets it back with that failure; the read starts over and returns it once.
                var step = 0;
                var tap = new InputDevice(0);
                tap.SysExMessageReceived += (s, e) =>
                {
                    var m = e.Message.GetBytes();
                    // Step 0 waits for the first file-read data block from the unit and removes
                    // the file then, so the next block request fails.
                    if (step == 0 && m.Length > 17 && m[5] == MidiConstants.FfsFunctionCodeDataSend && m[6] == MidiConstants.FReadCommand)
                    {
                        step = rig.Unit.Files.Remove("FLST_SEQ.ZT2") ? 1 : 0;
                    }
                    else if (step == 1 && m[5] == MidiConstants.FfsRespondenceFileSystemFunctionCode && m[6] != 0)
                    {
                        rig.Unit.Files["FLST_SEQ.ZT2"] = rig.FileList;
                        step = 2;
                    }
                };
                tap.StartRecording();
                Assert.Equal(rig.FileList, rig.Midi.ReadStorageDataListFromDevice(rig.Id, "FLST_SEQ.ZT2", ref ret));
                tap.Close();
                // Reaching step 2 shows the failure happened and the read still returned the whole
                // list.
                Assert.Equal(2, step);

                // With the final argument false, a missing file throws with FileNotFoundException
                // named in the message and sets ret to the not-found code.
                var ex = Assert.ThrowsAny<Exception>(() => rig.Midi.ReadStorageDataListFromDevice(rig.Id, "NONE.ZD2", ref ret, false));
                Assert.Contains(nameof(FileNotFoundException), ex.Message);
                Assert.Equal(MidiConstants.ZFFS_ERR_FILE_NOTFIND, ret);

                var shorter = rig.FileList.Take(600).Select(b => (byte)~b).ToList();
                Assert.True(rig.Midi.WriteFileList(rig.Id, "FLST_SEQ.ZT2", shorter));
                // The unit keeps the list's old length: the 600 new bytes are followed by 700 zero
                // bytes.
                Assert.Equal(shorter.Take(600).Concat(new byte[rig.FileList.Length - 600]), rig.Unit.Files["FLST_SEQ.ZT2"]);
            }
        }

        [Fact]
        public void Zdl_WrittenThenDeleted_AndFileListReloadNeedsTheList()
        {
            using (var rig = new MidiRig().Connected())
            {
                var zd2 = TestFiles.Zd2(0x01000010, "OD");
                Assert.True(rig.Midi.WriteZDL(rig.Id, "OD.ZD2", zd2.ToList()));
                Assert.Equal(zd2, rig.Unit.Files["OD.ZD2"]);
                Assert.Equal(MidiConstants.ZFFS_ERR_OK, rig.Midi.DeleteZdl(rig.Id, "OD.ZD2"));
                Assert.False(rig.Unit.Files.ContainsKey("OD.ZD2"));
                // A second delete of the same file must report the file-system not-found code.
                Assert.Equal(MidiConstants.ZFFS_ERR_FILE_NOTFIND, rig.Midi.DeleteZdl(rig.Id, "OD.ZD2"));

                Assert.True(rig.Midi.ReloadFileList(rig.Id));
                // DeleteZdl removes any named file, so it also removes the list that
                // ReloadFileList needs.
                rig.Midi.DeleteZdl(rig.Id, "FLST_SEQ.ZT2");
                Assert.False(rig.Midi.ReloadFileList(rig.Id));
            }
        }

        [Fact]
        public void AudioAndPacketMessages_ReturnTheUnitsResultCode()
        {
            using (var rig = new MidiRig().Connected())
            {
                Assert.Equal(Respondence.Code.Success, rig.Midi.DisableAudioProcess(rig.Id));
                Assert.False(rig.Unit.AudioEnabled);
                Assert.Equal(Respondence.Code.Success, rig.Midi.EnableAudioProcess(rig.Id));
                Assert.True(rig.Unit.AudioEnabled);
                // Without an open packet the unit reports a communication error; AllPatchDataDump
                // opens one, after which PacketProcessed succeeds.
                Assert.Equal(Respondence.Code.CommunicationError, rig.Midi.PacketProcessed(rig.Id)); // no packet open
                Assert.Equal(Respondence.Code.Success, rig.Midi.AllPatchDataDump(rig.Id));
                Assert.Equal(Respondence.Code.Success, rig.Midi.PacketProcessed(rig.Id));
            }
        }

        [Fact]
        public void Connect_FailsOnSilentUnitAndRejectsUnlistedModel()
        {
            using (var rig = new MidiRig())
            {
                // A unit that never answers makes Connect return false rather than throw.
                rig.Unit.Answering = false;
                int id = 0;
                byte[] v = null, a = null, b = null, c = null, d = null;
                Assert.False(rig.Midi.Connect(ref id, ref v, ref a, ref b, ref c, ref d));
            }
            // The server list names a different model than the unit's 0x006E0000, so Connect
            // throws with a NotSupportedException inside.
            using (var rig = new MidiRig("0x00600000"))
            {
                int id = 0;
                byte[] v = null, a = null, b = null, c = null, d = null;
                var ex = Assert.ThrowsAny<Exception>(() => rig.Midi.Connect(ref id, ref v, ref a, ref b, ref c, ref d));
                Assert.IsType<NotSupportedException>(ex.InnerException);
            }
        }
    }
}
