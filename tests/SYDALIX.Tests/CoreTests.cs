/*
 * Builds effect (.ZD2), effect-list (.ZT2) and patch (.zptc) files in memory with the TestFiles
 * helpers and checks that the Core parsers read every field back. Truncated effect and patch files
 * must throw a plain Exception. It also decodes Zoom SysEx replies built byte by byte: a
 * result-code response, a universal identity reply, a patch-layout information reply and a patch
 * dump with 8-to-7 packed data and CRC. Each test writes into its own folder from
 * TestFiles.NewDir, which Dispose removes.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using SYDALIX.Core.EffectFile;
using SYDALIX.Core.EffectListFile;
using SYDALIX.Core.Message.Universal;
using SYDALIX.Core.Message.Zoom;
using SYDALIX.Core.PatchFile;
using SYDALIX.Framework.Common;
using Xunit;

namespace SYDALIX.Tests
{
    public class CoreTests : IDisposable
    {
        private readonly string _dir = TestFiles.NewDir("core");

        public void Dispose() => Directory.Delete(_dir, true);

        [Fact]
        public void EffectFileIsReadAndATruncatedOneThrows()
        {
            // Fields not passed here, such as the processing load, the effect package and the
            // version string checked below, come from the helper's defaults.
            var bytes = TestFiles.Zd2(0x01000010, "Comp", category: 3, categoryName: "DYNAMICS", r: 1, g: 2, b: 3,
                jp: "日本語", en: "english", icon: new byte[] { 5, 6, 7 }, gen: 0x800, region: 0x5, lvl: 2, useUnitNum: 4);
            var path = TestFiles.Write(_dir, bytes, "COMP.ZD2");
            var table = new Hashtable();
            var zdl = new Effect().ParserEffectFile(path, ref table);

            Assert.Equal(0x01000010u, zdl.Type);
            // Names are stored as fixed-size NUL-padded char arrays, so only the text before the
            // first NUL is compared.
            Assert.Equal("Comp", new string(zdl.TypeName).Split('\0')[0]);
            Assert.Equal(3, zdl.Category);
            Assert.Equal("DYNAMICS", new string(zdl.CategoryLongStr).Split('\0')[0]);
            Assert.Equal(new byte[] { 1, 2, 3 }, new[] { zdl.DispColor_R, zdl.DispColor_G, zdl.DispColor_B });
            Assert.Equal("日本語", new string(zdl.TextCkJapanese.Str));
            Assert.Equal("english", new string(zdl.TextCkEnglish.Str));
            Assert.Equal(new byte[] { 5, 6, 7 }, zdl.IconCk.Bmp);
            Assert.Equal(1.5f, zdl.InfoCk.Processingload);
            Assert.Equal(new byte[] { 9, 8, 7 }, zdl.DataCk.EffectPackage);
            Assert.Equal(new object[] { 0x800u, 0x5ul, (byte)2, (byte)4, "1.00" },
                new object[] { zdl.Gen, zdl.SupportRegion, zdl.Lvl[0], zdl.UseUnitNum, new string(zdl.VerStr) });

            // 150 bytes cut the file partway through its chunks, so parsing must throw Exception
            // itself, not a subclass.
            var cut = TestFiles.Write(_dir, bytes.Take(150).ToArray(), "CUT.ZD2");
            table = new Hashtable();
            Assert.Throws<Exception>(() => new Effect().ParserEffectFile(cut, ref table));
        }

        [Fact]
        public void EffectListRoundTripsAndDropsAnUnendedCategory()
        {
            // Two complete categories: the first holds COMP marked favorite and GATE marked not
            // loaded, the second holds DIST.
            var two = TestFiles.Zt2(
                TestFiles.Zt2Start(1), TestFiles.Zt2Record("COMP.ZD2", 0x01000010, favorite: 1), TestFiles.Zt2Record("GATE.ZD2", 0x01000020, loaded: 0), TestFiles.Zt2End(1),
                TestFiles.Zt2Start(2), TestFiles.Zt2Record("DIST.ZD2", 0x02000010), TestFiles.Zt2End(2));
            // A third category is appended with a start marker and a record but no end marker; the
            // parser must drop it.
            var path = TestFiles.Write(_dir, TestFiles.Zt2(two, TestFiles.Zt2Start(3), TestFiles.Zt2Record("ECHO.ZD2", 0x03000010)), "FLST_SEQ.ZT2");
            var parser = new EffectListParser();
            var list = parser.ParserEffectList(path);

            Assert.Equal(2, list.Count);
            // The counts 2 and 1 show the records stay in file order within their categories.
            Assert.Equal(new[] { 2, 1 }, list.Select(c => c.EffectContents.Count));
            var gate = list[0].EffectContents[1];
            Assert.Equal("GATE.ZD2", new string(gate.FileNameStr).TrimEnd('\0'));
            // TypeNum holds the type as four bytes, read back in little-endian order.
            Assert.Equal(new object[] { (byte)0, (byte)0, 0x01000020u }, new object[] { gate.Favorite, gate.IsLoaded, BitConverter.ToUInt32(gate.TypeNum, 0) });
            Assert.Equal(1, list[0].EffectContents[0].Favorite);
            // Serializing the parsed list must reproduce exactly the two complete categories, so
            // nothing of the dropped category survives.
            Assert.Equal(two, parser.ParserEffectListToBytes(list));
        }

        [Fact]
        public void PatchFileIsReadAndATruncatedOneThrows()
        {
            var bytes = TestFiles.Zptc("Lead", "日本語のコメント", "a comment", new uint[] { 0x01000010, 1, 0, 0x02000010 },
                gen: 0x20000, region: 0x3, useUnitNum: 4, editBuffer: new byte[] { 7, 7, 7 }, size: 512);
            var path = TestFiles.Write(_dir, bytes, "0 - Lead.zptc");
            // ParserPatchFile is static; the names and texts come back as strings, with the
            // Japanese comment decoded intact.
            var patch = Patch.ParserPatchFile(path);

            Assert.Equal("Lead", patch.PatchNameStr);
            Assert.Equal("日本語のコメント", patch.TextCkJpStr);
            Assert.Equal("a comment", new string(patch.TextCkEnglishPatch.Str).Split('\0')[0]);
            Assert.Equal(new uint[] { 0x01000010, 1, 0, 0x02000010 }, patch.Type);
            Assert.Equal(new object[] { 0x20000u, 0x3ul, 4u }, new object[] { patch.Gen, patch.SupportRegion, patch.UseUnitNum });
            Assert.Equal(new byte[] { 7, 7, 7 }, patch.EditBufferCk.CompressedEditBuffer);

            // 34 bytes end inside the header, so parsing must throw.
            var cut = TestFiles.Write(_dir, bytes.Take(34).ToArray(), "cut.zptc");
            Assert.Throws<Exception>(() => Patch.ParserPatchFile(cut));
        }

        /// <summary>
        /// Splits a value into two 7-bit bytes, low first: 200 gives 0x48, 0x01 and 1024 gives
        /// 0x00, 0x08. Values above 16383 lose their high bits.
        /// </summary>
        static byte[] V2(int x) => new[] { (byte)(x & 0x7F), (byte)((x >> 7) & 0x7F) };

        [Fact]
        public void MessagesAreDecoded()
        {
            // Result code 0x08 must decode as CRC32Incorrect, and IsRespondence must match only
            // the id in the fourth byte. An extra byte in the message makes the constructor throw.
            var resp = new Respondence(new byte[] { 0xF0, 0x52, 0x00, 0x6E, 0x00, 0x08, 0xF7 });
            Assert.Equal(Respondence.Code.CRC32Incorrect, resp.ResultCode);
            Assert.True(Respondence.IsRespondence(resp.ToArray(), 0x6E));
            Assert.False(Respondence.IsRespondence(resp.ToArray(), 0x6F));
            Assert.Throws<ArgumentOutOfRangeException>(() => new Respondence(new byte[] { 0xF0, 0x52, 0x00, 0x6E, 0x00, 0x00, 0x00, 0xF7 }));

            // The four bytes before F7 are ASCII text, read back as the version string.
            var idBytes = new byte[] { 0xF0, 0x7E, 0x00, 0x06, 0x02, 0x52, 0x6E, 0x00, 0x05, 0x00, 0x31, 0x2E, 0x30, 0x32, 0xF7 };
            Assert.True(IdentityReply.IsIdentityReply(idBytes));
            var id = new IdentityReply(idBytes);
            Assert.Equal(new object[] { (byte)0x52, (byte)0x6E, (byte)0x05, "1.02" }, new object[] { id.ManufacturerId, id.FamilyCode, id.FamilyNumberCode, id.Version });

            // Function 0x43 carries four two-byte 7-bit counts: total patches, patch size, patches
            // per group and patches per bank.
            var info = new AdvancedPatchDataInformation(new byte[] { 0xF0, 0x52, 0x00, 0x6E, 0x43 }
                .Concat(V2(200)).Concat(V2(1024)).Concat(V2(8)).Concat(V2(4)).Concat(new byte[] { 0xF7 }).ToArray());
            Assert.Equal(new short[] { 200, 1024, 8, 4 }, new[] { info.TotalNumberOfPatches, info.OnePatchDataSize, info.PatchPerGroup, info.PatchPerBank });

            var body = Enumerable.Range(0, 10).Select(i => (byte)(i * 29)).ToArray();
            var crc = new DataProc().CalcCrc32(body, (uint)body.Length);
            // A dump is the header with function 0x45, two-byte group, bank, patch and length, the
            // body packed 8-to-7, and the CRC packed with Shift87.
            var dumpBytes = new byte[] { 0xF0, 0x52, 0x00, 0x6E, 0x45 }.Concat(V2(3)).Concat(V2(2)).Concat(V2(1)).Concat(V2(body.Length))
                .Concat(ZoomSysEx.Convert87(body)).Concat(ZoomSysEx.Shift87(BitConverter.GetBytes(crc))).Concat(new byte[] { 0xF7 }).ToArray();
            Assert.True(AdvancedPatchDataDump.IsAdvancedPatchDataDump(dumpBytes, 0x6E));
            var dump = new AdvancedPatchDataDump(dumpBytes);
            Assert.Equal(new[] { 3, 2, 1 }, new[] { dump.GroupNo, dump.BankNo, dump.PatchNo });
            Assert.Equal(body, dump.PatchData);
            // The CRC is held as a signed int, so the unsigned value is compared after an
            // unchecked cast.
            Assert.Equal(unchecked((int)crc), dump.CRC);
        }
    }
}
