namespace SYDALIX.Core.EffectFile
{
    /// <summary>
    /// Pairs a DllChunkHdrEffect header with the English-named character array Str.
    /// </summary>
    public class TextCkEnglishEffect
    {
        public DllChunkHdrEffect DllChunkHdr { get; set; }

        public char[] Str { get; set; }
    }
}
