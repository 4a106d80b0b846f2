/*
 * Pairs a chunk header with the compressed edit-buffer bytes that follow it.
 */
namespace SYDALIX.Core.PatchFile
{
    public class EditBufferCk
    {
        public DllChunkHdrPatch DllChunkHdrPatch { get; set; }

        public byte[] CompressedEditBuffer { get; set; }
    }
}
