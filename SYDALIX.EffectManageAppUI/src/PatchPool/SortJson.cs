/*
 * Data shapes for a tree of sort entries: each SortObject holds a path, model, folder flag and
 * child list, and SortJson wraps the top-level list.
 */
using System.Collections.Generic;

namespace SYDALIX.EffectManageAppUI.PatchPool
{
    public class SortObject
    {
        public List<SortObject> SubItem;

        public string Path { get; set; }

        public string Model { get; set; }

        public bool IsFolder { get; set; }
    }

    public class SortJson
    {
        public List<SortObject> Sorts { get; set; }
    }
}
