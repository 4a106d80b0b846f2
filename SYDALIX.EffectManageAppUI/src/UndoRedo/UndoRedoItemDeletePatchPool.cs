/*
 * Two snapshot types hold the tree item, parent content, sorted lists, paths and indices needed to
 * reverse a change; both inherit ItemBackup and copy themselves through Clone.
 */
using System;
using System.Collections.Generic;
using SYDALIX.Core.ObjectComponent;

namespace SYDALIX.EffectManageAppUI.UndoRedo
{
    public class UndoRedoItemPatchPool : ItemBackup, ICloneable
    {
        public TreeViewItems ItemBackup { get; set; }
        public Object ParentContentBackup { get; set; }

        public List<TreeViewItems> ListSort { get; set; }

        public string OldPath { get; set; }
        public string NewPath { get; set; }
        public int Index { get; set; }
        public object Clone()
        {
            // Shallow copy: the clone shares ItemBackup, the parent content object and ListSort
            // with the original, so changing those lists changes both.
            return MemberwiseClone();
        }
        public override string ToString()
        {
            return string.Format("Undo pool");
        }
    }

    /// <summary>
    /// Like the type above, but keeps separate To and From parent contents, sorted lists and
    /// indices, plus a Count.
    /// </summary>
    public class UndoRedoSortPatchPool : ItemBackup, ICloneable
    {
        public TreeViewItems ItemBackup { get; set; }
        public Object ToParentContentBackup { get; set; }
        public Object FromParentContentBackup { get; set; }

        public List<TreeViewItems> ListSortTree { get; set; }
        public List<TreeViewItems> ToParentListSort { get; set; }
        public List<TreeViewItems> FromParentListSort { get; set; }
        
        public string OldPath { get; set; }
        public string NewPath { get; set; }
        public int Index { get; set; }
        public int Count { get; set; }
        public int FromIndex { get; set; }
        public int ToIndex { get; set; }
        public object Clone()
        {
            // Also shallow, so all three lists and both parent content objects stay shared with
            // the original.
            return MemberwiseClone();
        }
        public override string ToString()
        {
            // Both types return the same fixed text, so ToString does not tell them apart.
            return string.Format("Undo pool");
        }
    }
}
