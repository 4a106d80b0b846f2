using System;
using System.IO;
using System.Linq;
using SYDALIX.Framework.Constant;

namespace SYDALIX.Tests
{
    /// <summary>
    /// Byte builders for the files the project reads: effect files (.ZD2), the unit's effect list
    /// (FLST_SEQ.ZT2) and patch files (.zptc). Texts use TextConst.TextEncoding.
    /// </summary>
    public static class TestFiles
    {
        /// <summary>Text in exactly n bytes, zero-padded or cut.</summary>
        static byte[] Fixed(string s, int n)
        {
            var b = new byte[n];
            var t = TextConst.TextEncoding.GetBytes(s ?? "");
            Array.Copy(t, b, Math.Min(n, t.Length));
            return b;
        }

        static void Chunk(BinaryWriter w, string id, byte[] body)
        {
            w.Write(Fixed(id, 4));
            w.Write(body.Length);
            w.Write(body);
        }

        /// <summary>An effect file as Effect.ParserEffectFile reads it; lvl is Lvl[0] of the 64 levels.</summary>
        public static byte[] Zd2(uint id, string name, byte category = 1, string categoryName = "DRIVE",
            byte r = 0x10, byte g = 0x20, byte b = 0x30, string jp = "jp", string en = "en", byte[] icon = null,
            uint gen = 1, ulong region = 1, byte lvl = 0, byte useUnitNum = 1, string version = "1.00")
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            w.Write(Fixed("ZDLF", 4)); w.Write(120);
            w.Write(0u); w.Write(gen); w.Write(region);
            var lvls = new byte[64]; lvls[0] = lvl; w.Write(lvls);
            w.Write(useUnitNum); w.Write(Fixed(version, 4)); w.Write(new byte[2]); w.Write(category);
            w.Write(id); w.Write(Fixed(name, 11)); w.Write(Fixed(categoryName, 11));
            w.Write(r); w.Write(g); w.Write(b); w.Write(new byte[3]);
            Chunk(w, "ICON", icon ?? new byte[] { 1, 2, 3, 4 });
            Chunk(w, "TXJ1", TextConst.TextEncoding.GetBytes(jp));
            Chunk(w, "TXE1", TextConst.TextEncoding.GetBytes(en));
            Chunk(w, "INFO", new byte[4].Concat(Fixed(categoryName, 3)).Concat(Fixed(categoryName, 6)).Concat(new byte[3]).Concat(BitConverter.GetBytes(1.5f)).ToArray());
            Chunk(w, "DATA", new byte[] { 9, 8, 7 });
            return ms.ToArray();
        }

        /// <summary>Start record of a category in FLST_SEQ.ZT2.</summary>
        public static byte[] Zt2Start(byte category)
        {
            var b = ParserConstants.StartCategory.ToArray(); b[4] = category; return b;
        }

        /// <summary>End record of a category in FLST_SEQ.ZT2.</summary>
        public static byte[] Zt2End(byte category)
        {
            var b = ParserConstants.EndCategory.ToArray(); b[4] = category; return b;
        }

        /// <summary>One 26-byte effect record: file name (13), version (4), favourite, loaded, type (4), reserve (3).</summary>
        public static byte[] Zt2Record(string fileName, uint type, byte favorite = 0, byte loaded = 1)
        {
            return Fixed(fileName, 13).Concat(Fixed("1.00", 4)).Concat(new[] { favorite, loaded })
                .Concat(BitConverter.GetBytes(type)).Concat(new byte[3]).ToArray();
        }

        /// <summary>Records joined in order, e.g. Zt2(Zt2Start(1), Zt2Record("A.ZD2", 0x01000010), Zt2End(1)).</summary>
        public static byte[] Zt2(params byte[][] records) => records.SelectMany(x => x).ToArray();

        /// <summary>
        /// A patch file as Patch.ParserPatchFile reads it (chunks PTCF, NAME, TXJ1, TXE1, TYPE,
        /// EDTB), zero-padded to size when size is larger.
        /// </summary>
        public static byte[] Zptc(string name, string jp, string en, uint[] ids, uint gen = 1, ulong region = 1,
            uint useUnitNum = 1, byte[] editBuffer = null, int size = 0)
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            Action<string, byte[]> chunk = (id, body) => { Chunk(w, id, body); w.Write(new byte[(4 - body.Length % 4) % 4]); };
            chunk("PTCF", BitConverter.GetBytes(gen).Concat(BitConverter.GetBytes(useUnitNum)).Concat(BitConverter.GetBytes(region)).ToArray());
            chunk("NAME", TextConst.TextEncoding.GetBytes(name));
            chunk("TXJ1", TextConst.TextEncoding.GetBytes(jp));
            chunk("TXE1", TextConst.TextEncoding.GetBytes(en));
            chunk("TYPE", ids.SelectMany(BitConverter.GetBytes).ToArray());
            chunk("EDTB", editBuffer ?? new byte[] { 1, 2, 3, 4, 5 });
            if (ms.Length < size) w.Write(new byte[size - ms.Length]);
            return ms.ToArray();
        }

        /// <summary>A new temporary folder; the test deletes it.</summary>
        public static string NewDir(string prefix) =>
            Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), prefix + Guid.NewGuid().ToString("N"))).FullName;

        /// <summary>Writes bytes to dir/fileName and returns the path.</summary>
        public static string Write(string dir, byte[] bytes, string fileName = "file.bin")
        {
            var path = Path.Combine(dir, fileName);
            File.WriteAllBytes(path, bytes);
            return path;
        }
    }
}
