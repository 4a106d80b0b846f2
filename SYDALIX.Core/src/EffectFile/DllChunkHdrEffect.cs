/*
 * Pairs a character-array identifier CkID with an integer CkSize.
 */
namespace SYDALIX.Core.EffectFile
{
    public class DllChunkHdrEffect
    {
        public char[] CkID { get; set; }

        public int CkSize { get; set; }
    }
}
