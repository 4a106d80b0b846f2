using System.Collections.Generic;

namespace SYDALIX.Core.EffectListFile
{
    /// <summary>
    /// Wraps an ordered list of CategoryEffect entries as one effect list.
    /// </summary>
    public class EffectList
    {
        public List<CategoryEffect> Categories { get; set; }
    }
}
