namespace SYDALIX.Core.PatchFile
{
    /// <summary>
    /// English comment chunk; Str holds ckSize decoded characters.
    /// </summary>
    public class TextCkEnglishPatch
    {
        public DllChunkHdrPatch DllChunkHdr { get; set; }

        public char[] Str { get; set; }
    }
}
