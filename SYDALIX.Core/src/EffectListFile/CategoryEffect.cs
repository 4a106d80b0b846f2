using System.Collections.Generic;

namespace SYDALIX.Core.EffectListFile
{
    /// <summary>
    /// Holds one category: its start record bytes, its effect entries in order, and its end record
    /// bytes.
    /// </summary>
    public class CategoryEffect
    {
        public byte[] StartCategory { get; set; }

        public List<EffectContent> EffectContents { get; set; }

        public byte[] EndCategory { get; set; }
    }
}
