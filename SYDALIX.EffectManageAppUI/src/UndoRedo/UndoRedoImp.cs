/*
 * Keeps an undo history and replays recorded actions in reverse over the patch list, the
 * patch-pool tree and the files behind them. Callers record an action with InsertUndo, passing
 * ItemBackup records and an ActionType; the pair is pushed as an UndoRedoObject onto a
 * LimitedStack of five, so only the five latest actions survive. Undo pops the latest entry and
 * stores the given PatchPanel, and Do switches on the action type, casts each record to the
 * subtype that type expects, moves or deletes files and rebuilds tree or grid state. Clear drops
 * the history and empties the backup temp folder.
 */
using SYDALIX.Framework.Common;
using SYDALIX.Core.Helper;
using SYDALIX.Core.ObjectComponent;
using SYDALIX.Framework.Constant;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Controls;
using System.Threading;
using SYDALIX.Common.InterfaceCommon;
using SYDALIX.Core.PatchFile;

namespace SYDALIX.EffectManageAppUI.UndoRedo
{
    /// <summary>
    /// Only one instance is handed out through Create, so its history and stored panel persist
    /// across calls.
    /// </summary>
    public class UndoRedoImp : IUndoRedo
    {
        private static IUndoRedo _undoRedo = null;
        /// <summary>
        /// Capacity 5: a sixth InsertUndo overwrites the oldest entry.
        /// </summary>
        private LimitedStack<UndoRedoObject> _stackUndo = new LimitedStack<UndoRedoObject>(5);
        /// <summary>
        /// Assigned on every Undo and read by the pool cases in Do, so Do depends on Undo having
        /// set it.
        /// </summary>
        private PatchPanel _patchPanel;
        private Thread SendBuffer;
        /// <summary>
        /// Records of the entry being undone; they stay referenced after Do returns.
        /// </summary>
        private List<ItemBackup> _itemList;

        private UndoRedoImp()
        {
        }

        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        public static IUndoRedo Create()
        {
            // The first call constructs the instance and every later call returns it; there is no
            // locking around the creation.
            return _undoRedo ?? (_undoRedo = new UndoRedoImp());
        }

        public int Undo(ref List<PatchRows> list, ICommon interactSys, PatchPanel patchPanel)
        {
            // Pop throws on an empty history, which IsStackUndoEmpty reports beforehand; the
            // popped entry leaves the history for good.
            UndoRedoObject undoObject = this._stackUndo.Pop();
            this._patchPanel = patchPanel;
            this.Do(ref list, undoObject, interactSys);
            // Returns the undone action type as its integer value so callers can react to what was
            // undone.
            return (int)undoObject.Type;
        }

        private void Do(ref List<PatchRows> list, UndoRedoObject undoRedo, ICommon interactSys)
        {
            // Any exception is logged and rethrown wrapped; steps already completed for earlier
            // records of this entry stay applied.
            try
            {
                ActionType type = undoRedo.Type;
                _itemList = undoRedo.List;
                TreeView parentPool = null;

                switch (type)
                {
                    case ActionType.ListChange:
                        // ListChange records are UndoRedoItemPatchList.
                        for (int i = 0; i < _itemList.Count; i++)
                        {
                            UndoRedoItemPatchList item = (UndoRedoItemPatchList)_itemList[i];
                            // Without a PathTemp the patch is restored in place: its file is
                            // copied into the temp folder, given the recorded name and comment,
                            // copied back into the effect folder, and the temp copy deleted, with
                            // a failed delete ignored.
                            if (String.IsNullOrEmpty(item.PathTemp))
                            {
                                PatchRows r = item.Row;
                                FileInfo f = new FileInfo(r.Path);
                                string tempPath = Path.Combine(TextConst.folderTemp, f.Name);
                                FunctionCommons.SafeCopyFile(f.FullName, tempPath, true);
                                interactSys.UpdatePatchName(tempPath, r.PatchName);
                                interactSys.UpdatePatchComment(tempPath, r.Comment, item.IsEnglish);
                                FunctionCommons.SafeCopyFile(tempPath, Path.Combine(TextConst.FolderPatchEffect, f.Name), true);
                                try
                                {
                                    File.Delete(tempPath);
                                }
                                catch (Exception remove)
                                {
                                }
                            }
                            else
                            {
                                // With PathTemp and Path, the saved temp copy goes back into the
                                // effect folder under Path's file name; with PathTemp but no Path,
                                // the row at Index is replaced and the temp copy deleted.
                                if (!String.IsNullOrEmpty(item.Path))
                                {
                                    FileInfo fileInfoPatch = new FileInfo(item.Path);
                                    string effectPath = Path.Combine(TextConst.FolderPatchEffect, fileInfoPatch.Name);
                                    FunctionCommons.SafeCopyFile(item.PathTemp, effectPath, false);
                                }
                                else
                                {
                                    // The saved row object takes back its original index, so the
                                    // list keeps its length.
                                    list[item.Index] = item.Row;
                                    File.Delete(item.PathTemp);
                                }
                            }

                        }
                        break;
                    // TypeSort 1 takes the record's Row as the row to move; TypeSort 2 does too,
                    // but first adds one to Index when it is the first record. Other values reuse
                    // the previous record's row, and a null row ends the whole undo at once.
                    case ActionType.ListSort:
                        PatchRows movedRow = null;
                        for (int i = 0; i < _itemList.Count; i++)
                        {
                            UndoRedoItemPatchList item = (UndoRedoItemPatchList)_itemList[i];
                            if (item.TypeSort == 1)
                            {
                                movedRow = item.Row;
                            }
                            else if (item.TypeSort == 2)
                            {
                                if (i == 0)
                                {
                                    item.Index += 1;
                                }
                                movedRow = item.Row;
                            }
                            if (movedRow == null)
                                return;
                            // The moved row takes the path of the row now at IndexMoveTo; that row
                            // is removed and the moved row inserted at Index, only when the path
                            // still exists as a file or folder. With Index 0 and IndexMoveTo 3,
                            // the row at 3 leaves and the recorded row appears at 0.
                            movedRow.Path = list[item.IndexMoveTo].Path;
                            if (File.Exists(movedRow.Path) || Directory.Exists(movedRow.Path))
                            {
                                list.RemoveAt(item.IndexMoveTo);
                                list.Insert(item.Index, movedRow);
                            }
                        }
                        break;
                    case ActionType.PoolCreate:
                        // Undoing creation removes each created item from its parent and deletes
                        // it from disk; the selection is noted first so that, if removal changed
                        // it, the whole tree is unselected.
                        object sel = this._patchPanel.tvPatchBackup.SelectedItem;
                        for (int i = 0; i < _itemList.Count; i++)
                        {
                            UndoRedoItemPatchPool item = (UndoRedoItemPatchPool)_itemList[i];
                            // The parent's exact runtime type decides: a TreeViewItems group loses
                            // a child file, anything else is cast to the root TreeView and loses a
                            // folder or a file.
                            if (item.ParentContentBackup.GetType() == typeof(TreeViewItems))
                            {
                                TreeViewItems parent = (TreeViewItems)item.ParentContentBackup;
                                parent.Child.Remove(item.ItemBackup);
                                File.Delete(item.ItemBackup.Path);
                                parent.Refresh();
                            }
                            else
                            {
                                TreeView parent = (TreeView)item.ParentContentBackup;
                                parent.Items.Remove(item.ItemBackup);
                                string pathTreeViewItem = item.ItemBackup.Path;
                                if (Directory.Exists(pathTreeViewItem))
                                {
                                    StaticMethod.DeleteFolder(item.ItemBackup.Path, true);
                                }
                                else
                                {
                                    StaticMethod.DeleteFile(pathTreeViewItem);
                                }
                            }
                        }
                        if (!object.Equals(sel, this._patchPanel.tvPatchBackup.SelectedItem))
                        {
                            StaticMethod.UnselectAll(this._patchPanel.tvPatchBackup);
                        }

                        this._patchPanel.DispatchSwitchBR();
                        break;
                    case ActionType.PoolSortGroup:
                        // Each group's children are replaced by the ordering saved in ListSort,
                        // then the group refreshes.
                        for (int i = 0; i < _itemList.Count; i++)
                        {
                            UndoRedoItemPatchPool item = (UndoRedoItemPatchPool)_itemList[i];
                            TreeViewItems parent = (TreeViewItems)item.ParentContentBackup;
                            parent.Child = item.ListSort;
                            parent.Refresh();
                        }
                        this._patchPanel.DispatchSwitchBR();
                        break;
                    case ActionType.PoolSortRoot:
                        //Get Pool
                        List<TreeViewItems> root = null;
                        // The tree and the saved root ordering come from the first record that
                        // supplies them; the pool is rebuilt in that order only if a tree was
                        // found.
                        for (int i = 0; i < _itemList.Count; i++)
                        {
                            UndoRedoItemPatchPool item = (UndoRedoItemPatchPool)_itemList[i];
                            if(parentPool==null)
                            parentPool = (TreeView) item.ParentContentBackup;
                            if (root == null)
                                root = item.ListSort;
                        }

                        //sort pool follows root
                        if (parentPool != null)
                        {
                            StaticMethod.RefreshPatchPool(root, parentPool);
                        }
                        _patchPanel.DispatchSwitchBR();
                        break;
                    case ActionType.PoolChangeNameGroup:
                        for (int i = 0; i < _itemList.Count; i++)
                        {
                            // The folder moves from NewPath back to OldPath, which is first passed
                            // through NonDuplicateFileName and written back into the record; then
                            // the item's path, its children's paths and its shown name follow the
                            // folder.
                            UndoRedoItemPatchPool item = (UndoRedoItemPatchPool)_itemList[i];
                            item.OldPath = FunctionCommons.NonDuplicateFileName(item.OldPath);
                            Directory.Move(item.NewPath, item.OldPath);
                            item.ItemBackup.Path = item.OldPath;

                            //Refresh name
                            item.ItemBackup.ChangePathForChild();
                            DirectoryInfo dirInfo = new DirectoryInfo(item.OldPath);
                            item.ItemBackup.SetDetail(dirInfo.Name,dirInfo.FullName,item.ItemBackup.IsIncompatible);
                        }
                        break;
                    case ActionType.PoolDelete:
                        TreeView parentRoot = null;
                        TreeViewItems parentBranch = null;
                        // Each deleted item moves from NewPath back to OldPath. A file returns to
                        // its root tree or group at the recorded Index, a folder only to the root
                        // tree, and a file whose parent is neither ends the undo early.
                        for (int i = 0; i < _itemList.Count; i++)
                        {
                            UndoRedoItemPatchPool item = (UndoRedoItemPatchPool)_itemList[i];

                            if (File.Exists(item.NewPath))
                            {
                                item.OldPath = FunctionCommons.NonDuplicateFileName(item.OldPath);
                                File.Move(item.NewPath, item.OldPath);
                                item.ItemBackup.Path = item.OldPath;
                                if (item.ParentContentBackup.GetType() == typeof (TreeView))
                                {
                                    parentRoot = item.ParentContentBackup as TreeView;
                                    if (parentRoot != null) parentRoot.Items.Insert(item.Index, item.ItemBackup);
                                }
                                else
                                {
                                    parentBranch = item.ParentContentBackup as TreeViewItems;
                                    if (parentBranch == null)
                                        return;
                                    parentBranch.Child.Insert(item.Index, item.ItemBackup);
                                }
                            }
                            else
                            {
                                item.OldPath = FunctionCommons.NonDuplicateFileName(item.OldPath);
                                Directory.Move(item.NewPath, item.OldPath);
                                item.ItemBackup.Path = item.OldPath;

                                parentRoot = item.ParentContentBackup as TreeView;
                                //insert TreeViewItem
                                if (parentRoot != null)
                                    parentRoot.Items.Insert(item.Index, item.ItemBackup);
                            }
                        }
                        // If a root tree is held after the loop the pool is rebuilt, otherwise the
                        // last group refreshes; CreateSortJson follows either way.
                        if (parentRoot != null)
                        {
                            StaticMethod.RefreshPatchPool(parentRoot);
                            _patchPanel.CreateSortJson();
                        }

                        else if (parentBranch != null)
                        {
                            parentBranch.Refresh();
                            _patchPanel.CreateSortJson();
                        }

                        break;
                    case ActionType.PoolChangeNamePatch:
                        Patch testp = new Patch();
                        // A rename is undone by deleting the file at the item's current path and
                        // moving the old file from OldPath into that path; if the item's NewPath()
                        // then differs, the file is copied there and the item repointed.
                        for (int i = 0; i < _itemList.Count; i++)
                        {
                            UndoRedoItemPatchPool item = (UndoRedoItemPatchPool) _itemList[i];
                            //Delete this patch (renamed)
                            string oldPath = item.ItemBackup.Path;
                            StaticMethod.DeleteFile(oldPath);

                            //Restore back old patch
                            //select and assign new path for it
                            File.Move(item.OldPath, oldPath);
                            TreeViewItems t = item.ItemBackup;
                            //refresh patch to treeview
                            string newPath = t.NewPath();
                            if (!Equals(newPath,oldPath))
                            {
                                FunctionCommons.SafeCopyFile(oldPath, newPath, true);
                                File.Delete(oldPath);
                                t.Path = newPath;
                            }

                            // A root item reads its name back from the patch file, is reinserted
                            // at Index, selected, and the pool rebuilt; a group child is moved to
                            // Index and the group refreshed.
                            if (item.ParentContentBackup.GetType() == typeof (TreeView))
                            {
                                PatchDataHdr patchData = Patch.ParserPatchFile(newPath);
                                parentRoot = item.ParentContentBackup as TreeView;
                                if (parentRoot != null)
                                {
                                    parentRoot.Items.Remove(t);
                                    t.SetDetail(patchData.PatchNameStr,newPath,t.IsIncompatible); 
                                    parentRoot.Items.Insert(item.Index, item.ItemBackup);
                                    t.IsSelected = true;
                                    StaticMethod.RefreshPatchPool(parentRoot);

                                }
                            }
                            else
                            {
                                parentBranch = item.ParentContentBackup as TreeViewItems;
                                if (parentBranch != null)
                                {
                                    parentBranch.Child.Remove(item.ItemBackup);
                                    parentBranch.Child.Insert(item.Index, item.ItemBackup);
                                    parentBranch.Refresh();
                                }
                            }
                        }
                        break;
                    case ActionType.ListSelect:
                        // Only the first record is read: the grid's selection is rebuilt from the
                        // saved row indices, the buffered patch path is selected, and the current
                        // item becomes the first row whose Path matches it, or null.
                        UndoRedoSelectPatch selectBackup = (UndoRedoSelectPatch)_itemList[0];
                        DataGrid currentGrid = selectBackup.Client;
                        if (currentGrid != null)
                        {
                            currentGrid.UnselectAll();
                            foreach (int selectedIndex in selectBackup.SelectedIndices)
                            {
                                currentGrid.SelectedItems.Add(currentGrid.Items[selectedIndex]);
                            }
                            interactSys.SelectPatch(selectBackup.BufferPath);
                            currentGrid.CurrentItem =
                                currentGrid.Items.OfType<PatchRows>().
                                FirstOrDefault(r => object.Equals(r.Path, selectBackup.BufferPath));
                        }
                        break;
                    case ActionType.PoolSort:
                        List<TreeViewItems> sortListTree = null;
                        int cnt = 0, fromIdx = 0, toIdx = 0;
                        IList fromParentListItem = null, toParentListItem = null;
                        for (int i = 0; i < _itemList.Count; i++)
                        {
                            // The parents are read crosswise, fromParent from
                            // ToParentContentBackup and toParent from FromParentContentBackup, so
                            // the items travel back against the recorded move. A null parent
                            // stands for the tree root, reached as the other parent's Parent.
                            UndoRedoSortPatchPool item = (UndoRedoSortPatchPool)_itemList[i];
                            TreeViewItems fromParent = (TreeViewItems)item.ToParentContentBackup;
                            TreeViewItems toParent = (TreeViewItems)item.FromParentContentBackup;
                            cnt = item.Count;
                            fromIdx = item.FromIndex; toIdx = item.ToIndex;
                            //Get Pool
                            if (parentPool == null)
                                parentPool = (fromParent == null) 
                                    ? (TreeView) toParent.Parent 
                                    : (TreeView) fromParent.Parent;
                            if (sortListTree == null)
                                sortListTree = item.ListSortTree;

                            //Reset all item to previous position
                            //Reset all physical path of item to new branch
                            for (int j = cnt; j > 0; j--)
                            {
                                if (fromParent != null)
                                    fromParentListItem = fromParent.Items;
                                else fromParentListItem = ((TreeView)toParent.Parent).Items;
                                string physicalPath = null;
                                if (toParent != null)
                                {
                                    toParentListItem = toParent.Child;
                                    physicalPath = toParent.Path;
                                }
                                else
                                {
                                    toParentListItem = ((TreeView)fromParent.Parent).Items;
                                    physicalPath = TextConst.folderPatchPool;
                                }
                                TreeViewItems temp = (TreeViewItems)fromParentListItem[toIdx + j-1];
                                string patchPath = temp.Path;
                                // Each file moves on disk into the destination folder, the group's
                                // path or the pool folder for the root, under a name from
                                // NonDuplicateFileName; a missing file throws
                                // FileNotFoundException after earlier items have already moved.
                                if (File.Exists(patchPath))
                                {
                                    string fileName = Path.GetFileName(patchPath);
                                    string nextAvailableFilename =
                                        FunctionCommons.NonDuplicateFileName(Path.Combine(physicalPath, fileName));
                                    FunctionCommons.SafeCopyFile(patchPath, nextAvailableFilename, false);
                                    temp.Path = nextAvailableFilename;
                                    File.Delete(patchPath);
                                }
                                else
                                {
                                    throw new System.IO.FileNotFoundException();
                                }

                                //remove at dest position
                                fromParentListItem.Remove(temp);
                                //insert at src position
                                toParentListItem.Insert(fromIdx, temp);
                            }

                            //Update items list
                            if (fromParent != null)
                            {
                                fromParent.Child = item.ToParentListSort;
                                fromParent.Refresh();
                            }

                            //Update parent pool
                            else if (parentPool != null)
                            {
                                StaticMethod.RefreshPatchPool(sortListTree, parentPool);
                            }


                            if (toParent != null)
                            {
                                toParent.Child = item.FromParentListSort;
                                toParent.Refresh();
                            }
                            //Update parent pool
                            if (parentPool != null)
                            {
                                StaticMethod.RefreshPatchPool(sortListTree, parentPool);
                            }
                        }
                        this._patchPanel.DispatchSwitchBR();
                        break;
                }
            }
            catch (Exception e)
            {
                LogProvider.Instance.WriteLog(e, LogLevels.Error);
                throw new Exception(e.Message, e);
            }
        }

        /// <summary>
        /// Removes the first root-level item equal to the given one; nested children are not
        /// searched.
        /// </summary>
        private void RemoveFromPatchPool(TreeViewItems item, TreeView treeView)
        {
            TreeViewItems tempChild;

            /* Root items */
            for (int i = 0; i < treeView.Items.Count; i++)
            {
                tempChild = treeView.Items[i] as TreeViewItems;
                if ((tempChild != null) && (item.Equals(tempChild)))
                {
                    treeView.Items.Remove(tempChild);
                    break;
                }


            }
        }

        public void InsertUndo(List<ItemBackup> list, ActionType type)
        {
            // An empty list is ignored, so an action with no records never takes a history slot.
            if (list.Count > 0)
            {
                UndoRedoObject undoRedo = new UndoRedoObject();
                undoRedo.Type = type;
                undoRedo.List = list;
                this._stackUndo.Push(undoRedo);
                FunctionCommons.LogDebugMethod("Add " + undoRedo, 1, LogLevels.DEBUG);
            }
        }

        public void InsertUndo(List<ItemBackup> list, int type)
        {
            // The integer is cast to ActionType as is; a value that matches no case in Do makes a
            // later Undo pop the entry without changing anything.
            this.InsertUndo(list, (ActionType)type);
        }

        public bool IsStackUndoEmpty()
        {
            return this._stackUndo.Count <= 0;
        }

        public void Clear()
        {
            // Besides the history, the folderDatabackupTemp folder on disk is emptied.
            _stackUndo.Clear();
            FunctionCommons.EmptyDirectory(TextConst.folderDatabackupTemp);
        }
    }

    /// <summary>
    /// One history entry: the action type and the records Do needs for it; Clone is shallow, so the
    /// copy shares the same List.
    /// </summary>
    public class UndoRedoObject: ICloneable
    {
        public List<ItemBackup> List { get; set; }
        public ActionType Type { get; set; }

        public object Clone()
        {
            return this.MemberwiseClone();
        }
    }

    /// <summary>
    /// Abstract backup item
    /// </summary>
    public abstract class ItemBackup
    {
        protected ItemBackup()
        {
        }
    }

    /// <summary>
    /// Record for ListSelect: the grid, its selected row indices and the patch path to select
    /// again.
    /// </summary>
    public class UndoRedoSelectPatch : ItemBackup
    {
        public string BufferPath { get; set; }
        public List<int> SelectedIndices { get; set; }
        public DataGrid Client { get; set; }

        public override string ToString()
        {
            return String.Format("Undo select {0}", this.BufferPath);
        }
    }

    /// <summary>
    /// Record for ListChange and ListSort: Index is the row's original position and IndexMoveTo its
    /// current one, PathTemp names a saved temp copy when set, and TypeSort picks the sort branch
    /// in Do.
    /// </summary>
    public class UndoRedoItemPatchList : ItemBackup, ICloneable
    {
        public int Index { get; set; }

        public int IndexMoveTo { get; set; }

        public string Path { get; set; }

        public string PathTemp { get; set; }

        public PatchRows Row { get; set; }

        public bool IsEnglish { get; set; }

        public int TypeSort { get; set; }

        public object Clone()
        {
            // Shallow copy, so Row is shared with the original record.
            return this.MemberwiseClone();
        }

        public override string ToString()
        {
            return string.Format("Undo change at {0}", this.Index);
        }
    }
}
