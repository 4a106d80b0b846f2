using System;

namespace SYDALIX.Core.EffectFile
{
    /// <summary>
    /// Parsed effect file: main header fields followed by the icon, text, info and data chunks.
    /// </summary>
    public class ZDLFck
    {
        public DllChunkHdrEffect DllChunkHdr { get; set; }

        public uint Crc { get; set; }

        /// <summary>
        /// 0x00xx  Mainly use bit or to combind
        /// 
        /// Contains all effect compatible generation
        /// 
        /// 0x000001 AD1
        /// 0x000002 AD2
        /// 0x000004 AD3
        /// 0x000008 DC1
        /// 0x000010 ADNX1
        /// 0x000020 MODX (not supported in SYDALIX Core SDK)
        /// 0x000040 MODX+ (not supported in SYDALIX Core SDK)
        /// 0x000080 ADX2
        /// 0x000100 0x000200 0x000400 (Reserved)
        /// 0x000800 ADMX1
        /// 0x001000 ADMX1+ (not supported in SYDALIX Core SDK)
        /// 0x002000 ADMX2
        /// 0x004000 0x008000 0x010000 (Reserved)
        /// 0x020000 ADMX3
        /// 0x040000 ADMX3+
        /// 0x080000 QUMAX (not supported in SYDALIX Core SDK)
        /// 0x100000 0x200000 0x400000 (Reserved)
        /// 0x800000 ADMX-T
        /// </summary>
        public uint Gen { get; set; }

        public ulong SupportRegion { get; set; }

        public byte[] Lvl { get; set; }

        public byte UseUnitNum { get; set; }

        public char[] VerStr { get; set; }

        public char[] Reserve { get; set; }

        public byte Category { get; set; }

        public uint Type { get; set; }

        public char[] TypeName { get; set; }

        public char[] CategoryLongStr { get; set; }

        public byte DispColor_R { get; set; }

        public byte DispColor_G { get; set; }

        public byte DispColor_B { get; set; }

        public byte[] Reserve2 { get; set; }

        public IconCk IconCk { get; set; }

        public TextCkJapaneseEffect TextCkJapanese { get; set; }

        public TextCkEnglishEffect TextCkEnglish { get; set; }

        public InfoCk InfoCk { get; set; }

        public DataCk DataCk { get; set; }
    }
}
