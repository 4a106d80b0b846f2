/*
 * Holds a DllChunkHdrEffect header and the raw EffectPackage bytes.
 */
namespace SYDALIX.Core.EffectFile
{
    public class DataCk
    {
        public DllChunkHdrEffect DllChunkHdr { get; set; }

        public byte[] EffectPackage { get; set; }
    }
}
