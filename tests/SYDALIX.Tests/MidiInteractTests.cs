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
        public readonly string Dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "midi" + Guid.NewGuid().ToString("N"))).FullName;
        public readonly byte[] FileList = Enumerable.Range(0, 1300).Select(i => (byte)(i * 7)).ToArray();
        public readonly SimulatedUnit Unit;
        public readonly MidiInteract Midi;
        public long InputHandle, OutputHandle;
        public byte Id => Unit.DeviceId;

        public MidiRig(string listedModelId = "0x006E0000")
        {
            TextConst.folderServer = Directory.CreateDirectory(Path.Combine(Dir, "server")).FullName;
            File.WriteAllText(Path.Combine(TextConst.folderServer, "AllZDL2.lst"), "{\"Models\":[{\"ModelId\":\"" + listedModelId + "\",\"Effects\":[]}]}");
            var unitDir = Directory.CreateDirectory(Path.Combine(Dir, "unit")).FullName;
            File.WriteAllBytes(Path.Combine(unitDir, "FLST_SEQ.ZT2"), FileList);
            File.WriteAllBytes(Path.Combine(unitDir, "0 - A.zptc"), TestFiles.Zptc("A", "jp", "en", new uint[] { 0x01000010 }));
            File.WriteAllBytes(Path.Combine(unitDir, "1 - B.zptc"), TestFiles.Zptc("B", "jp", "en", new uint[] { 0x02000020 }));
            Unit = SimulatedUnit.Plug(unitDir);
            Midi = new MidiInteract(0, 0, (i, o) => { InputHandle = i; OutputHandle = o; });
        }

        /// <summary>Connects and, as the device service does, records the id and patch size.</summary>
        public MidiRig Connected()
        {
            int id = 0;
            byte[] version = null, zdl = null, ptc = null, layout = null, info = null;
            Assert.True(Midi.Connect(ref id, ref version, ref zdl, ref ptc, ref layout, ref info));
            DeviceProperty.Instance().ComDeviceID = (byte)(id >> 16);
            DeviceProperty.Instance().PtcOnePatchDataSize = (uint)Unit.PatchSize;
            return this;
        }

        public byte[] Padded(byte[] body) => body.Concat(new byte[Unit.PatchSize - body.Length]).ToArray();

        public void Dispose()
        {
            Midi.Dispose();
            SimulatedUnit.Unplug();
            try { Directory.Delete(Dir, true); } catch (IOException) { }
        }
    }

    /// <summary>Tests of the one simulated unit and the shared TextConst / DeviceProperty: run alone, one at a time.</summary>
    [CollectionDefinition("Device", DisableParallelization = true)]
    public class DeviceCollection { }

    [Collection("Device")]
    public class MidiInteractTests
    {
        private static readonly DataProc Dp = new DataProc();

        [Fact]
        public void DataProc_PackingsRoundTripAndAgreeWithCoreMessages()
        {
            var rnd = new Random(5);
            foreach (var n in new[] { 0, 1, 6, 7, 8, 15, 1024 })
            {
                var data = new byte[n];
                rnd.NextBytes(data);
                var p7 = Dp.Convert87(data);
                Assert.Equal(ZoomSysEx.Convert87(data), p7);
                Assert.True(p7.All(b => b < 0x80));
                Assert.Equal(data, Dp.Convert78(p7));
                Assert.Equal(ZoomSysEx.Convert78(p7), Dp.Convert78(p7));
            }
            foreach (var v in new[] { 0, 1, -2, int.MaxValue, int.MinValue, 0x12345678 })
            {
                var n7 = Dp.Convert87Type2(BitConverter.GetBytes(v), 4);
                Assert.Equal(Core.Message.SysExMessage.Shift87(BitConverter.GetBytes(v)), n7);
                Assert.Equal(v, BitConverter.ToInt32(Dp.Convert78Type2(n7, 5), 0));
                Assert.Equal(v, Core.Message.SysExMessage.ToInt32(n7));
            }
            Assert.Equal(new byte[] { 0x2C, 0x02 }, Dp.ConvertNumberToBytes(300, 2));
            Assert.Equal(16383u, Dp.ConvertBytesToNumber(Dp.ConvertNumberToBytes(16383, 2), 2));
            var check = Encoding.ASCII.GetBytes("123456789");
            Assert.Equal(0xCBF43926u, Dp.CalcCrc32(check, (uint)check.Length));
        }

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
                Assert.Equal(MidiConstants.SupportZdlInformation, zdl[4]);
                Assert.Equal(9, zdl[20]);
                Assert.Equal(MidiConstants.SupportPatchInformation, ptc[4]);
                Assert.Equal(10, BitConverter.ToInt32(Dp.Convert78Type2(ptc.Skip(20).Take(5).ToArray(), 5), 0));
                Assert.Equal(new uint[] { 200, 1024, 8, 4 }, new[] { 5, 7, 9, 11 }.Select(i => Dp.ConvertBytesToNumber(layout.Skip(i).Take(2).ToArray(), 2)));
                Assert.Equal(30, layout.Length);
                Assert.Equal(MidiConstants.FfsInforeadCommand, info[6]);
                Assert.Equal(255, BitConverter.ToInt32(Dp.Convert78Type2(info.Skip(11).Take(5).ToArray(), 5), 0));
                Assert.True(rig.Unit.PcMode);

                DeviceProperty.Instance().ComDeviceID = (byte)(id >> 16);
                Assert.True(rig.Midi.Disconnect());
                Assert.False(rig.Unit.PcMode);
            }
        }

        [Fact]
        public void GetPatch_TheUnitsDumpAnswersTheRequest()
        {
            using (var rig = new MidiRig().Connected())
            {
                rig.Midi.GetPatch(0, 0, 1); // throws when no matching dump with a good CRC arrives
            }
        }

        [Fact]
        public void WritePatch_StoresThePaddedBodyInItsSlot()
        {
            using (var rig = new MidiRig().Connected())
            {
                var body = TestFiles.Zptc("New", "jp", "en", new uint[] { 0x01000010, 0x02000020 });
                Assert.True(rig.Midi.WritePatch(1, 1, 2, body));
                Assert.Equal(rig.Padded(body), rig.Unit.Patches[1 * 8 + 1 * 4 + 2]);
            }
        }

        [Fact]
        public void WriteAllPatch_WritesEveryPatchInOnePacket()
        {
            using (var rig = new MidiRig().Connected())
            {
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
                Assert.Equal(rig.Unit.StorageSize - rig.FileList.Length, free);
            }
        }

        [Fact]
        public void FileList_ReadAcrossBlocks_WrittenBackPaddedAndReloaded()
        {
            using (var rig = new MidiRig().Connected())
            {
                int ret = 0;
                Assert.True(rig.FileList.Length > MidiConstants.NumberBlockData);
                Assert.Equal(rig.FileList, rig.Midi.ReadStorageDataListFromDevice(rig.Id, "FLST_SEQ.ZT2", ref ret));
                Assert.Equal(rig.FileList.Length, DeviceProperty.Instance().FileListSize);

                var shorter = rig.FileList.Take(600).Select(b => (byte)~b).ToList();
                Assert.True(rig.Midi.WriteFileList(rig.Id, "FLST_SEQ.ZT2", shorter));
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
                Assert.Equal(MidiConstants.ZFFS_ERR_FILE_NOTFIND, rig.Midi.DeleteZdl(rig.Id, "OD.ZD2"));

                Assert.True(rig.Midi.ReloadFileList(rig.Id));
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
                rig.Unit.Answering = false;
                int id = 0;
                byte[] v = null, a = null, b = null, c = null, d = null;
                Assert.False(rig.Midi.Connect(ref id, ref v, ref a, ref b, ref c, ref d));
            }
            using (var rig = new MidiRig("0x00600000"))
            {
                int id = 0;
                byte[] v = null, a = null, b = null, c = null, d = null;
                var ex = Assert.ThrowsAny<Exception>(() => rig.Midi.Connect(ref id, ref v, ref a, ref b, ref c, ref d));
                Assert.IsType<NotSupportedException>(ex.InnerException);
            }
        }

        [Fact]
        public void MissingFileAndCorruptDump_Fail()
        {
            using (var rig = new MidiRig().Connected())
            {
                int ret = 0;
                var ex = Assert.ThrowsAny<Exception>(() => rig.Midi.ReadStorageDataListFromDevice(rig.Id, "NONE.ZD2", ref ret, false));
                Assert.Contains(nameof(FileNotFoundException), ex.Message);
                Assert.Equal(MidiConstants.ZFFS_ERR_FILE_NOTFIND, ret);

                rig.Unit.CorruptDumps = true;
                Assert.ThrowsAny<Exception>(() => rig.Midi.GetPatch(0, 0, 0));
            }
        }
    }
}
