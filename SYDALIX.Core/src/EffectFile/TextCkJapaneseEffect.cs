namespace SYDALIX.Core.EffectFile
{
    /// <summary>
    /// Pairs a DllChunkHdrEffect header with the Japanese-named character array Str.
    /// </summary>
    public class TextCkJapaneseEffect
    {
        public DllChunkHdrEffect DllChunkHdr { get; set; }

        public char[] Str { get; set; }
    }
}
