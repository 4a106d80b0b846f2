/*
 * Groups a DllChunkHdrEffect header with a uint Flg, two category character arrays, reserved
 * characters and a float Processingload.
 */
namespace SYDALIX.Core.EffectFile
{
    public class InfoCk
    {
        public DllChunkHdrEffect DllChunkHdr { get; set; }

        public uint Flg { get; set; }

        public char[] CategoryShortStr { get; set; }

        public char[] CategoryMidStr { get; set; }

        public char[] Reserve { get; set; }

        public float Processingload { get; set; }
    }
}
