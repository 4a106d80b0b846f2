namespace SYDALIX.Core.PatchFile
{
    /// <summary>
    /// Japanese comment chunk; Str holds ckSize decoded characters.
    /// </summary>
    public class TextCkJapanesePatch
    {
        public DllChunkHdrPatch DllChunkHdr { get; set; }

        public char[] Str { get; set; }
    }
}
