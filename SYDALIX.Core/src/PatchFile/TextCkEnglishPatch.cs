namespace SYDALIX.Core.PatchFile
{
    /// <summary>
    /// English comment chunk; Str holds ckSize decoded characters.
    /// </summary>
    public class TextCkEnglishPatch
    {
        public char[] Str { get; set; }
    }
}
