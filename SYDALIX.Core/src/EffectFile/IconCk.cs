/*
 * Pairs a DllChunkHdrEffect header with the byte array Bmp.
 */
namespace SYDALIX.Core.EffectFile
{
    public class IconCk
    {
        public DllChunkHdrEffect DllChunkHdr { get; set; }

        public byte[] Bmp { get; set; }
    }
}
