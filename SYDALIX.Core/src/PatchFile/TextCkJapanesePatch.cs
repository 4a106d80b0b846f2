namespace SYDALIX.Core.PatchFile
{
    /// <summary>
    /// Japanese comment chunk; Str holds ckSize decoded characters.
    /// </summary>
    public class TextCkJapanesePatch
    {
        public char[] Str { get; set; }
    }
}
