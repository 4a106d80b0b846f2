using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SYDALIX.Common.InterfaceCommon;
using SYDALIX.Core.Helper;
using SYDALIX.Core.ObjectComponent;
using SYDALIX.Core.PatchFile;
using SYDALIX.EffectManageAppUI.UndoRedo;
using SYDALIX.Framework.Common;
using SYDALIX.Framework.Constant;
using SYDALIX.Framework.Events;
using DataFormats = System.Windows.DataFormats;
using DragDropEffects = System.Windows.DragDropEffects;
using DragEventHandler = System.Windows.DragEventHandler;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using UserControl = System.Windows.Controls.UserControl;

namespace SYDALIX.EffectManageAppUI
{
    public partial class PatchPanel
    {
        /// https://msdn.microsoft.com/en-us/library/ms752057(v=vs.110).aspx
        private void TvPatchBackupItem_DragOverAbove(object sender, DragEventArgs e)
        {
            // The lock is held only to read Synchronizing. While a sync runs, the drag is ignored
            // and Effects is left as it is.
            lock (_property.patchLock)
            {
                if (_property.Synchronizing)
                    return;
            }
            try
            {
                e.Handled = true;
                OnDragScroll(tvPatchBackup, e);
                if (e.Data.GetDataPresent(DataFormats.FileDrop))
                {
                    var files = e.Data.GetData(DataFormats.FileDrop) as string[];
                    var allFiles = DragGetFiles(files, TextConst.PatchFilePattern, DragDestination.PatchPool);
                    var totalDragFiles = allFiles.Count;
                    var dragSource = DragGetSource(files, TextConst.PatchFilePattern, DragDestination.PatchPool);

                    var obj = sender as DependencyObject;
                    if (obj == null)
                        return;
                    var objNode = obj.GetAncestor<TreeViewItems>();
                    var objParent = objNode?.Parent as TreeViewItems;

                    var dragOverIndex = -1;
                    if (objNode != null)
                        dragOverIndex = (objParent == null
                            ? tvPatchBackup.Items.IndexOf(objNode)
                            : objParent.Child.IndexOf(objNode));

                    var isOneItem = totalDragFiles == 1;
                    // The short-circuit on isOneItem means allFiles[0] is only read when exactly
                    // one file is dragged, so an empty list never gets indexed.
                    var isFolderOneItem = isOneItem &&
                                          File.GetAttributes(allFiles[0]).HasFlag(FileAttributes.Directory);

                    var isDropAllow = IsDropAllow(totalDragFiles, dragSource, objParent,
                        isOneItem, isFolderOneItem, DragIsContinuous(_poolSelectedItems));
                    if (isDropAllow)
                    {
                        if (objNode != null)
                        {
                            Tv_ClearHighlight();
                            if (dragSource == DragSource.PatchPool)
                            {
                                // A top-level, non-backup folder that receives non-folder items is
                                // a drop into the folder. The marker then sits on the folder
                                // itself.
                                if (objNode != null && objNode.IsFolder && !objNode.IsBackup &&
                                    !_poolSelectedItems.LastOrDefault().IsFolder)
                                {
                                    objNode.Highlight = Highlight.Up;
                                }
                                else if (_firstIndexDrag > dragOverIndex || !Equals(_dragParent, objParent))
                                {
                                    objNode.Highlight = Highlight.Up;
                                }
                                else if (_firstIndexDrag + totalDragFiles - 1 < dragOverIndex)
                                {
                                    objNode.Highlight = Highlight.Up;
                                }
                                else
                                {
                                    // The pointer is over the dragged block itself, so the marker
                                    // goes on the block's last item instead of the hovered node.
                                    // For example, with first = 3 and 3 items, li = 5. This
                                    // assumes the selection is contiguous and still at
                                    // _firstIndexDrag in this parent.
                                    int li = _firstIndexDrag + totalDragFiles - 1;
                                    var last = (objParent == null ? tvPatchBackup.Items[li] : objParent.Child[li]) as TreeViewItems;
                                    last.Highlight = Highlight.Down;
                                }
                            }
                            else
                            {
                                // For files coming from outside the pool, several files aimed at a
                                // node inside a folder are marked under the last top-level item.
                                // The drop handlers treat that case as appending to the parent,
                                // not inserting at the node.
                                if (allFiles.Count <= 1 || objParent == null)
                                    objNode.Highlight = Highlight.Up;
                                else if (tvPatchBackup.Items.OfType<TreeViewItems>().Count() > 0)
                                    tvPatchBackup.Items.OfType<TreeViewItems>().Last().Highlight = Highlight.Down;
                            }
                        }
                        else
                        {
                            // Drag file to empty patch pool
                            tvPatchBackup.Focus();
                        }
                    }
                    else
                    {
                        // Setting Effects to None shows the no-drop cursor for a target that is
                        // not allowed.
                        e.Effects = DragDropEffects.None;
                        return;
                    }
                }
                else
                {
                    e.Effects = DragDropEffects.None;
                    return;
                }
            }
            catch (Exception ex)
            {
                // Any failure while handling a drag is logged and also drops the device
                // connection.
                FunctionCommons.LogError(ex);
                _interactSys.DisconnectDevice();
            }
        }

        private void TvPatchBackupItem_DragOverBelow(object sender, DragEventArgs e)
        {
            FunctionCommons.LogDebugMethodStart();
            lock (_property.patchLock)
            {
                if (_property.Synchronizing)
                    return;
            }
            try
            {
                e.Handled = true;
                OnDragScroll(tvPatchBackup, e);
                if (e.Data.GetDataPresent(DataFormats.FileDrop))
                {
                    var files = e.Data.GetData(DataFormats.FileDrop) as string[];
                    var allFiles = DragGetFiles(files, TextConst.PatchFilePattern, DragDestination.PatchPool);
                    var totalDragFiles = allFiles.Count;
                    var dragSource = DragGetSource(files, TextConst.PatchFilePattern, DragDestination.PatchPool);

                    var obj = sender as DependencyObject;
                    if (obj == null)
                        return;
                    var objNode = obj.GetAncestor<TreeViewItems>();
                    var objParent = objNode?.Parent as TreeViewItems;

                    var dragOverIndex = -1;
                    if (objNode != null)
                    {
                        dragOverIndex = (objParent == null
                            ? tvPatchBackup.Items.IndexOf(objNode)
                            : objParent.Child.IndexOf(objNode));
                        // The index is shifted one past the node only when dragging upward. The
                        // range checks below then treat the slot after this node as the target.
                        if (_firstIndexDrag > dragOverIndex)
                            dragOverIndex += 1;
                    }

                    var isOneItem = totalDragFiles == 1;
                    var isFolderOneItem = isOneItem &&
                                          File.GetAttributes(allFiles[0]).HasFlag(FileAttributes.Directory);

                    var isDropAllow = IsDropAllow(totalDragFiles, dragSource, objParent,
                        isOneItem, isFolderOneItem, DragIsContinuous(_poolSelectedItems));
                    if (isDropAllow)
                    {
                        if (objNode != null)
                        {
                            Tv_ClearHighlight();
                            if (dragSource == DragSource.PatchPool)
                            {
                                if (objNode != null && objNode.IsFolder && !objNode.IsBackup &&
                                    !_poolSelectedItems.LastOrDefault().IsFolder)
                                {
                                    objNode.Highlight = Highlight.Down;
                                }
                                else if (_firstIndexDrag > dragOverIndex || !Equals(_dragParent, objParent))
                                {
                                    objNode.Highlight = Highlight.Down;
                                }
                                else if (_firstIndexDrag + totalDragFiles - 1 < dragOverIndex)
                                {
                                    objNode.Highlight = Highlight.Down;
                                }
                                else
                                {
                                    // The pointer is inside the dragged block, so the marker goes
                                    // below the block's last item, at index _firstIndexDrag +
                                    // count - 1.
                                    int li = _firstIndexDrag + totalDragFiles - 1;
                                    var last =
                                        (objParent == null ? tvPatchBackup.Items[li] : objParent.Child[li]) as
                                        TreeViewItems;
                                    last.Highlight = Highlight.Down;
                                }
                            }
                            else
                            {
                                if (isOneItem || objParent == null)
                                    objNode.Highlight = Highlight.Down;
                                else if (tvPatchBackup.Items.OfType<TreeViewItems>().Count() > 0)
                                    tvPatchBackup.Items.OfType<TreeViewItems>().Last().Highlight = Highlight.Down;
                            }
                        }
                        else
                        {
                            // Drag file to empty patch pool
                            tvPatchBackup.Focus();
                        }
                    }
                    else
                    {
                        e.Effects = DragDropEffects.None;
                        return;
                    }
                }
                else
                {
                    e.Effects = DragDropEffects.None;
                    return;
                }
            }
            catch (Exception ex)
            {
                FunctionCommons.LogError(ex);
                _interactSys.DisconnectDevice();
            }
        }

        private void TvPatchBackup_OnDrop(object sender, DragEventArgs e)
        {
            try
            {
                e.Handled = true;
                if (e.Data.GetDataPresent(DataFormats.FileDrop))
                {
                    var files = e.Data.GetData(DataFormats.FileDrop) as string[];
                    var allFiles = DragGetFiles(files, TextConst.PatchFilePattern, DragDestination.PatchPool);
                    var totalDragFiles = allFiles.Count;
                    var dragSource = DragGetSource(files, TextConst.PatchFilePattern, DragDestination.PatchPool);

                    // Here sender is the tree item itself, or not a TreeViewItems when dropped on
                    // empty space. In that case objNode is null and the drop appends with index
                    // -1.
                    var objNode = sender as TreeViewItems;
                    var objParent = objNode?.Parent as TreeViewItems;

                    var dropIndex = -1;
                    if (objNode != null)
                        dropIndex = (objParent == null
                            ? tvPatchBackup.Items.IndexOf(objNode)
                            : objParent.Child.IndexOf(objNode));

                    var isOneItem = totalDragFiles == 1;
                    var isFolderOneItem = isOneItem &&
                                          File.GetAttributes(allFiles[0]).HasFlag(FileAttributes.Directory);

                    if (dragSource == DragSource.PatchPool && Equals(objParent, _dragParent) && dropIndex > _firstIndexDrag)
                    {
                        // On a drop onto a node in the same parent, below the dragged block, the
                        // index is shifted back because the dragged items leave their old slots
                        // first. It subtracts one fewer than the count, so the block ends on the
                        // target's slot. For example, with first = 2 and 3 items (2, 3, 4) dropped
                        // on index 6, 6 - 2 = 4. The clamp keeps a drop inside the block from
                        // moving it upward.
                        dropIndex -= totalDragFiles - 1;
                        if (dropIndex < _firstIndexDrag)
                            dropIndex = _firstIndexDrag;
                    }

                    var isDropAllow = IsDropAllow(totalDragFiles, dragSource, objParent,
                        isOneItem, isFolderOneItem, DragIsContinuous(_poolSelectedItems));
                    if (isDropAllow)
                    {
                        switch (dragSource)
                        {
                            case DragSource.PatchPool:
                                if (objNode == null)
                                {
                                    // Dropped on empty area, the items are moved to the end, shown
                                    // by index -1.
                                    PoolSort(totalDragFiles, _dragParent, _firstIndexDrag, objParent, -1);
                                }
                                else
                                {
                                    if (objNode.IsFolder && !objNode.IsBackup &&
                                        !_poolSelectedItems.LastOrDefault().IsFolder)
                                    {
                                        // A top-level, non-backup folder takes the dragged
                                        // non-folder items inside it, appended at its end.
                                        PoolSort(totalDragFiles, _dragParent, _firstIndexDrag, objNode, -1);
                                    }
                                    else
                                    {
                                        if (objParent != null)
                                        {
                                            PoolSort(totalDragFiles, _dragParent, _firstIndexDrag, objParent, dropIndex);
                                        }
                                        else
                                        {
                                            PoolSort(totalDragFiles, _dragParent, _firstIndexDrag, objParent, dropIndex);
                                        }
                                    }
                                }
                                break;

                            case DragSource.PatchList:
                            case DragSource.Other:
                            default:
                                if (objNode == null)
                                {
                                    PoolInsert(allFiles, objParent);
                                }
                                else
                                {
                                    if (objParent != null)
                                    {
                                        // Inside a folder, a single patch file goes exactly at the
                                        // node's slot. Several files or a folder are appended to
                                        // that folder instead.
                                        if (isOneItem && !isFolderOneItem)
                                            PoolInsert(allFiles, objParent, objParent.Child.IndexOf(objNode));
                                        else
                                            PoolInsert(allFiles, objParent);
                                    }
                                    else
                                    {
                                        // At top level, a plain patch or a backup folder gets the
                                        // files inserted at its position. A normal folder takes a
                                        // single file inside it, and anything else is inserted
                                        // beside it.
                                        if (!objNode.IsFolder || objNode.IsBackup)
                                            PoolInsert(allFiles, objParent, tvPatchBackup.Items.IndexOf(objNode));
                                        else
                                        {
                                            // inside folder
                                            if (isOneItem && !isFolderOneItem)
                                                PoolInsert(allFiles, objNode);
                                            else
                                                PoolInsert(allFiles, objParent, tvPatchBackup.Items.IndexOf(objNode));
                                        }
                                    }
                                }
                                break;
                        }
                    }
                    else
                    {
                        e.Effects = DragDropEffects.None;
                        return;
                    }
                }
                else
                {
                    e.Effects = DragDropEffects.None;
                    return;
                }
            }
            catch (Exception ex)
            {
                FunctionCommons.LogError(ex);
                _interactSys.DisconnectDevice();
            }
            finally
            {
                Tv_ClearHighlight();
                // The stored click point is reset after every drop, so the next mouse move does
                // not start a new drag from a stale position.
                _clickPoint = Mouse.GetPosition(null);
            }
        }

        private void TvPatchBackupItem_OnDropAbove(object sender, DragEventArgs e)
        {
            try
            {
                if (e.Data.GetDataPresent(DataFormats.FileDrop))
                {
                    var files = e.Data.GetData(DataFormats.FileDrop) as string[];
                    var allFiles = DragGetFiles(files, TextConst.PatchFilePattern, DragDestination.PatchPool);
                    var totalDragFiles = allFiles.Count;
                    var dragSource = DragGetSource(files, TextConst.PatchFilePattern, DragDestination.PatchPool);

                    var obj = sender as DependencyObject;
                    if (obj == null)
                        return;
                    var objNode = obj.GetAncestor<TreeViewItems>();
                    var objParent = objNode?.Parent as TreeViewItems;

                    var dropIndex = -1;
                    if (objNode != null)
                        dropIndex = (objParent == null
                            ? tvPatchBackup.Items.IndexOf(objNode)
                            : objParent.Child.IndexOf(objNode));

                    var isOneItem = totalDragFiles == 1;
                    var isFolderOneItem = isOneItem &&
                                          File.GetAttributes(allFiles[0]).HasFlag(FileAttributes.Directory);

                    if (dragSource == DragSource.PatchPool && Equals(objParent, _dragParent) && dropIndex > _firstIndexDrag)
                    {
                        // A drop above a later node in the same parent subtracts the full block
                        // size, since the block goes before the target. For example, with first =
                        // 2 and 3 items dropped above index 6, 6 - 3 = 3. The clamp to
                        // _firstIndexDrag turns a drop inside the block into no movement.
                        dropIndex -= totalDragFiles;
                        if (dropIndex < _firstIndexDrag)
                            dropIndex = _firstIndexDrag;
                    }

                    var isDropAllow = IsDropAllow(totalDragFiles, dragSource, objParent,
                        isOneItem, isFolderOneItem, DragIsContinuous(_poolSelectedItems));
                    if (isDropAllow)
                    {
                        switch (dragSource)
                        {
                            case DragSource.PatchPool:
                                if (objNode == null)
                                {
                                    PoolSort(totalDragFiles, _dragParent, _firstIndexDrag, objParent, -1);
                                }
                                else
                                {
                                    if (objParent != null)
                                    {
                                        PoolSort(totalDragFiles, _dragParent, _firstIndexDrag, objParent, dropIndex);
                                    }
                                    else
                                    {
                                        PoolSort(totalDragFiles, _dragParent, _firstIndexDrag, objParent, dropIndex);
                                    }
                                }
                                break;

                            case DragSource.PatchList:
                            case DragSource.Other:
                            default:
                                if (objNode == null)
                                {
                                    PoolInsert(allFiles, objParent);
                                }
                                else
                                {
                                    if (objParent != null)
                                    {
                                        // For a drop into a folder, only a single non-folder file
                                        // keeps the exact slot. Other cases append to the folder.
                                        if (isOneItem && !isFolderOneItem)
                                            PoolInsert(allFiles, objParent, dropIndex);
                                        else
                                            PoolInsert(allFiles, objParent);
                                    }
                                    else
                                    {
                                        PoolInsert(allFiles, objParent, dropIndex);
                                    }
                                }
                                break;
                        }
                    }
                    else
                    {
                        e.Effects = DragDropEffects.None;
                        return;
                    }
                }
                else
                {
                    e.Effects = DragDropEffects.None;
                    return;
                }
            }
            catch (Exception ex)
            {
                FunctionCommons.LogError(ex);
                _interactSys.DisconnectDevice();
            }
            finally
            {
                // Handled and the highlight cleanup are set in finally, so they also run on the
                // early returns and after an exception.
                e.Handled = true;
                Tv_ClearHighlight();
                _clickPoint = Mouse.GetPosition(null);
            }
        }

        private void TvPatchBackupItem_OnDropBelow(object sender, DragEventArgs e)
        {
            try
            {
                if (e.Data.GetDataPresent(DataFormats.FileDrop))
                {
                    var files = e.Data.GetData(DataFormats.FileDrop) as string[];
                    var allFiles = DragGetFiles(files, TextConst.PatchFilePattern, DragDestination.PatchPool);
                    var totalDragFiles = allFiles.Count;
                    var dragSource = DragGetSource(files, TextConst.PatchFilePattern, DragDestination.PatchPool);

                    var obj = sender as DependencyObject;
                    if (obj == null)
                        return;
                    var objNode = obj.GetAncestor<TreeViewItems>();
                    var objParent = objNode?.Parent as TreeViewItems;

                    var dropIndex = -1;
                    if (objNode != null)
                    {
                        dropIndex = (objParent == null
                            ? tvPatchBackup.Items.IndexOf(objNode)
                            : objParent.Child.IndexOf(objNode));
                        // Below means the slot after the node. The same-parent correction further
                        // down then subtracts the block size. For example, with first = 2 and 3
                        // items dropped below index 6, 7 - 3 = 4.
                        dropIndex += 1;
                    }

                    var isOneItem = totalDragFiles == 1;
                    var isFolderOneItem = isOneItem &&
                                          File.GetAttributes(allFiles[0]).HasFlag(FileAttributes.Directory);

                    if (dragSource == DragSource.PatchPool && Equals(objParent, _dragParent) && dropIndex > _firstIndexDrag)
                    {
                        dropIndex -= totalDragFiles;
                        if (dropIndex < _firstIndexDrag)
                            dropIndex = _firstIndexDrag;
                    }

                    var isDropAllow = IsDropAllow(totalDragFiles, dragSource, objParent,
                        isOneItem, isFolderOneItem, DragIsContinuous(_poolSelectedItems));
                    if (isDropAllow)
                    {
                        switch (dragSource)
                        {
                            case DragSource.PatchPool:
                                if (objNode == null)
                                {
                                    PoolSort(totalDragFiles, _dragParent, _firstIndexDrag, objParent, -1);
                                }
                                else
                                {
                                    if (objParent != null)
                                    {
                                        PoolSort(totalDragFiles, _dragParent, _firstIndexDrag, objParent, dropIndex);
                                    }
                                    else
                                    {
                                        PoolSort(totalDragFiles, _dragParent, _firstIndexDrag, objParent, dropIndex);
                                    }
                                }
                                break;

                            case DragSource.PatchList:
                            case DragSource.Other:
                            default:
                                if (objNode == null)
                                {
                                    PoolInsert(allFiles, objParent);
                                }
                                else
                                {
                                    if (objParent != null)
                                    {
                                        if (isOneItem && !isFolderOneItem)
                                            PoolInsert(allFiles, objParent, dropIndex);
                                        else
                                            PoolInsert(allFiles, objParent);
                                    }
                                    else
                                    {
                                        PoolInsert(allFiles, objParent, dropIndex);
                                    }
                                }
                                break;
                        }
                    }
                    else
                    {
                        e.Effects = DragDropEffects.None;
                        return;
                    }
                }
                else
                {
                    e.Effects = DragDropEffects.None;
                    return;
                }
            }
            catch (Exception ex)
            {
                FunctionCommons.LogError(ex);
                _interactSys.DisconnectDevice();
            }
            finally
            {
                e.Handled = true;
                Tv_ClearHighlight();
                _clickPoint = Mouse.GetPosition(null);
            }
        }

        private void Tv_CopyToDM(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_poolSelectedItems.Count > 0)
                {
                    if (this.dgPatchClient.SelectedIndex != -1
                        || _poolSelectedItems.Count == 1 && _poolSelectedItems[0].IsBackup)
                    {
                        // The position of the topmost selected row in the device-memory grid is
                        // the insert point for the copied patches.
                        int firstIndex =
                            this.dgPatchClient.Items.IndexOf(
                                this.dgPatchClient.SelectedItems.OfType<PatchRows>()
                                    .OrderBy(item => this.dgPatchClient.Items.IndexOf(item))
                                    .FirstOrDefault());
                        var files = new List<string>();
                        TreeViewItems item = this._poolSelectedItems[0];
                        StringBuilder s = new StringBuilder();
                        IList collection = null;
                        // Selected items are assumed to share the first item's parent. The
                        // top-level Items or that folder's Child list serves as the index space.
                        TreeViewItems parent = item?.Parent as TreeViewItems;
                        if (parent == null)
                            collection = tvPatchBackup.Items;
                        else
                            collection = parent.Child;
                        if (this._poolSelectedItems.Count > 1)
                        {
                            // Selection order can differ from tree order, so items are sorted by
                            // their position in the shared parent collection. That keeps the
                            // copied files in the order shown in the tree.
                            List<TreeViewItems> sortedItems = this._poolSelectedItems.OrderBy(i => collection.IndexOf(i))
                                .ToList();
                            _firstIndexDrag = collection.IndexOf(sortedItems[0]);
                            s.Length = 0;
                            s.Append("New Patch Group ");
                            // The timestamp in the folder name, down to the second, separates
                            // successive group copies.
                            s.Append(DateTime.Now.ToString(" yyyyMMdd HH-mm-ss"));
                            var st = Directory.CreateDirectory(Path.Combine(TextConst.fldTmpPtcPool, s.ToString()));
                            // The group folder is emptied so only this copy's files are sent.
                            FunctionCommons.Empty(st);
                            var ix = 0;
                            foreach (var treeViewItem in sortedItems)
                            {
                                // An item at or beyond first + count means the selection has gaps.
                                // _firstIndexDrag is then set to -1 to mark it as not a contiguous
                                // block. For example, with first = 1 and 3 items, indexes 1, 2 and
                                // 3 pass, but 4 triggers it.
                                if (_firstIndexDrag + sortedItems.Count <= collection.IndexOf(treeViewItem))
                                    _firstIndexDrag = -1;
                                s.Length = 0;
                                var pi = StaticMethod.GetPatchInformation(treeViewItem.Path);
                                if (pi != null)
                                {
                                    // The numeric prefix keeps the tree order in the file names.
                                    // It only advances for files whose patch information could be
                                    // read.
                                    s.Append(ix++);
                                    s.Append(" - ");
                                    s.Append(FunctionCommons.RemoveIllegalFilenameChars(pi.PatchNameStr));
                                    s.Append(".zptc");
                                    var fi = new FileInfo(treeViewItem.Path);
                                    var fp = Path.Combine(st.FullName, s.ToString());
                                    FunctionCommons.SafeCopyFile(fi.FullName, fp, true);
                                    files.Add(fp);
                                }
                            }
                        }
                        else
                        {
                            _firstIndexDrag = collection.IndexOf(item);
                            // A normal folder sends its children's paths as they are, without
                            // copying them to the temp folder.
                            if (item.IsFolder)
                            {
                                var itemChildrens = ((System.Windows.Controls.ItemsControl) item).Items
                                    .Cast<TreeViewItems>().ToList();
                                if (item.IsBackup)
                                {
                                    // Restoring a backup folder sends all of its children,
                                    // starting at slot 0, whatever grid row is selected.
                                    // _compatibilities is sized to match the children one for one.
                                    totalFileBackup = itemChildrens.Count;
                                    _compatibilities = new bool[itemChildrens.Count];
                                    firstIndex = 0;
                                }

                                var f = 0;
                                foreach (var treeViewItem in itemChildrens)
                                {
                                    if (item.IsBackup)
                                    {
                                        // f follows the child order, so _compatibilities[i]
                                        // describes files[i].
                                        _compatibilities[f++] = !treeViewItem.IsIncompatible;
                                    }

                                    files.Add(treeViewItem.Path);
                                }

                                if (item.IsBackup)
                                {
                                    ListRestoreAll(DragGetFiles(files.ToArray(), TextConst.PatchFilePattern,
                                        DragDestination.PatchList));
                                    // Restoring a backup has its own path, so this return skips
                                    // the ListInsert at the end.
                                    return;
                                }
                            }
                            else
                            {
                                // The temp pool folder may not exist yet on the first copy.
                                Directory.CreateDirectory(TextConst.fldTmpPtcPool);

                                s.Length = 0;
                                var pi = StaticMethod.GetPatchInformation(item.Path);
                                if (pi != null)
                                {
                                    // A single patch is always copied under the same fixed name in
                                    // the temp pool folder, with true passed on each copy.
                                    s.Append(FunctionCommons.RemoveIllegalFilenameChars("PATCH"));
                                    s.Append(".zptc");
                                    var fp = Path.Combine(TextConst.fldTmpPtcPool, s.ToString());
                                    FunctionCommons.SafeCopyFile(item.Path, fp, true);
                                    files.Add(fp);
                                }
                            }
                        }

                        ListInsert(files, firstIndex);
                    }
                }
            }
            catch (Exception ex)
            {
                FunctionCommons.LogError(ex);
                _interactSys.DisconnectDevice();
            }
        }

        private void Tv_PropertyMenu(object sender, RoutedEventArgs e)
        {
            try
            {
                // The properties dialog works on the item stored in lastPoolItem, not on the
                // selection list.
                var item = lastPoolItem;
                if (item == null)
                    return;

                ShowDialog(item);
            }
            catch (Exception ex)
            {
                FunctionCommons.LogError(ex);
                _interactSys.DisconnectDevice();
            }
        }

        private void Tv_UndoMenuUndo(object sender, RoutedEventArgs e)
        {
            try
            {
                Undo();
            }
            catch (Exception ex)
            {
                FunctionCommons.LogError(ex);
                _interactSys.DisconnectDevice();
            }
        }

        private void TvPatchBackup_ContextMenuOpening(object sender, ContextMenuEventArgs contextMenuEventArgs)
        {
            try
            {
                // Any name edit in progress is ended before the menu opens, so menu states reflect
                // the final text.
                PoolEndChangeText(true);

                Tv_Property.IsEnabled = _poolSelectedItems.LastOrDefault() != null && lastPoolItem != null;
                Tv_CopyToDMMenu.Header =
                    string.Format(dict["CopyToDeviceMemory"].ToString());
                Tv_DeleteMenu.IsEnabled = false;
                Tv_CopyToDMMenu.IsEnabled = false;
                // Undo is offered only when the stack has entries and no undo block or text edit
                // is active.
                Tv_UndoMenu.IsEnabled = !_undoRedo.IsStackUndoEmpty() && !NoUndo && !IsTextChange;

                TreeViewItems refParent = null;

                if (_poolSelectedItems.Count > 0)
                {
                    refParent = _poolSelectedItems[0].Parent as TreeViewItems;

                    // Items inside a backup folder cannot be deleted. Top-level items and items in
                    // normal folders can.
                    Tv_DeleteMenu.IsEnabled = refParent == null || !refParent.IsBackup;

                    // A selected backup folder turns the copy entry into Restore All. That entry
                    // needs only a connection, not a selected grid row.
                    if (_poolSelectedItems[0].IsFolder && _poolSelectedItems[0].IsBackup)
                    {
                        Tv_CopyToDMMenu.Header =
                            string.Format(dict["RestoreAlltoDevice"].ToString());
                        Tv_CopyToDMMenu.IsEnabled = _property.IsConnected && !NoAction;
                    }
                    else
                    {
                        // A copy needs a target row in the device-memory grid and a connected
                        // device.
                        Tv_CopyToDMMenu.IsEnabled = this.dgPatchClient.SelectedItem != null && _property.IsConnected &&
                                                    !NoAction;
                    }
                }
            }
            catch (Exception ex)
            {
                FunctionCommons.LogError(ex);
                _interactSys.DisconnectDevice();
            }
        }

        private void TV_Selected(object sender, RoutedEventArgs e)
        {
            try
            {
                // Selecting in the pool enables and switches the backup/restore controls to the
                // pool side.
                this.EnableBackupRestore(true);
                SwitchBackupRestore();
                PoolEndChangeText(true);

                // Every selection in the pool is counted.
                _mouseClickPatchPoolCount++;
            }
            catch (Exception ex)
            {
                FunctionCommons.LogError(ex);
                _interactSys.DisconnectDevice();
            }
        }

        private void Tv_ClearHighlight()
        {
            // Only top-level items and their direct children are cleared, which matches the two
            // levels the drag handlers mark.
            foreach (var itemLevel1 in tvPatchBackup.Items.Cast<TreeViewItems>())
            {
                itemLevel1.Highlight = Highlight.None;
                foreach (var itemLevel2 in itemLevel1.Child)
                    itemLevel2.Highlight = Highlight.None;
            }
        }

        private void Tv_CreateGroup(object sender, RoutedEventArgs e)
        {
            try
            {
                // The undo entry records the new group together with the tree it belongs to, so
                // undo can take it out again.
                TreeViewItems obj = Tv_CreateGroup();
                List<ItemBackup> itemPoolBackup = new List<ItemBackup>();
                itemPoolBackup.Add(new UndoRedoItemPatchPool()
                    {ItemBackup = obj, ParentContentBackup = tvPatchBackup});
                if (itemPoolBackup.Count > 0)
                {
                    _undoRedo.InsertUndo(itemPoolBackup, (int) UndoType.CreateGroup);
                }

                // New groups always go to the top of the pool and become selected and scrolled
                // into view.
                tvPatchBackup.Items.Insert(0, obj);
                obj.IsSelected = true;
                obj.BringIntoView();
                tvPatchBackup.RefreshPatchPool();

                // The sort data is rebuilt after the tree changes.
                CreateSortJson();
            }
            catch (Exception ex)
            {
                // Group creation errors go through the common handler instead of disconnecting the
                // device directly.
                HandleCommonException(ex);
            }
        }
    }
}
