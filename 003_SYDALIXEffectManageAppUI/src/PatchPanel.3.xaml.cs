using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Security.Cryptography;
using Microsoft.Win32;
using SYDALIX.EffectManageAppUI.UndoRedo;
using System.Windows.Threading;
using SYDALIX.Framework.Common;
using SYDALIX.Framework.Constant;
using Action = System.Action;
using Cursors = System.Windows.Input.Cursors;
using DataFormats = System.Windows.DataFormats;
using DragDropEffects = System.Windows.DragDropEffects;
using DragEventArgs = System.Windows.DragEventArgs;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using SYDALIX.Common.InterfaceCommon;
using SYDALIX.Core.ObjectComponent;
using SYDALIX.Core.PatchFile;
using SYDALIX.Core.Helper;
using SYDALIX.EffectManageAppUI.Patches;

namespace SYDALIX.EffectManageAppUI
{
    /// <summary>
    /// Interaction logic for PatchPanel.xaml
    /// </summary>
    public partial class PatchPanel : UserControl
    {
        /// <summary>
        /// Ends an in-place edit of a patch name (type 1) or comment (type 2) and returns the
        /// edited text. When change is false the edit is dropped and the box gets the old text
        /// back. When refresh is false the grid cell is left as it is, which lets a caller that is
        /// about to rebuild the grid end the edit first.
        /// </summary>
        private string ListEndChangeText(int type, bool change = true, bool refresh = true)
        {
            // check empty text
            bool isChanged = false;
            string newText = _textBoxChangeText != null ? _textBoxChangeText.Text : "";

            try
            {
                // Nothing is written and no undo entry is made if no edit is active, the text is
                // unchanged or the edit was cancelled. The finally block still runs and clears the
                // edit state.
                if (!IsTextChange || _textBoxChangeText == null || _changeRow == null
                    || newText.Equals(_oldText) || !change)
                    return newText;

                isChanged = true;
                if (type == 2)
                {
                    // A comment edit with no patch path is not applied. Validation still runs, so
                    // the error message can still appear.
                    if (string.IsNullOrEmpty(_pathChange))
                    {
                        isChanged = false;
                    }
                    ValidationError commentError = FunctionCommons.ValidateComment(newText);
                    // Only these two results are accepted, so an empty or all-blank comment is
                    // allowed. A patch name must come back as PatchNamesAreValid.
                    if (commentError != ValidationError.GroupNameNotContainInvalidChar
                        && commentError != ValidationError.NullOrSpace)
                    {
                        ShowError(
                            dict["InvalidGroupName"].ToString());

                        isChanged = false;
                    }
                }
                else if (type == 1)
                {
                    ValidationError val = FunctionCommons.ValidatePatchName(newText);
                    isChanged = val == ValidationError.PatchNamesAreValid;
                    if (!isChanged)
                    {
                        ShowError(dict["InvalidGroupName"].ToString());
                    }
                }

                // save backup before change
                if (isChanged)
                {
                    // The undo entry holds a clone of the row taken before PatchName or Comment is
                    // changed below, so undo brings back the old value. The language flag is
                    // stored because comments are kept per language.
                    _undoRedoItems = new List<ItemBackup>();
                    _undoRedoItems.Add(new UndoRedoItemPatchList { Index = _changeRow.Index, Row = (PatchRows)_changeRow.Clone(), IsEnglish = !FunctionCommons.IsJpLangCurrent() });
                    if (_undoRedoItems.Count > 0)
                    {
                        _undoRedo.InsertUndo(new List<ItemBackup>(_undoRedoItems), 1);
                    }
                }

                // Everything from here on runs even when validation failed. In that case isChanged
                // is false, the switch changes nothing, and the unchanged temp copy is copied back
                // over the patch file.
                newText = _textBoxChangeText.Text;
                var fi = new FileInfo(_pathChange);

                // copy patch file to a temp folder
                string tempPath = CopyFileToTemp(fi.FullName);
                string writePath = Path.Combine(TextConst.FolderPatchEffect, fi.Name);
                // The edit is made on a temp copy, so a failed update never touches the live patch
                // file. The copy only replaces the file after the update has succeeded.
                fi.CopyTo(tempPath, true);
                switch (type)
                {
                    case 2: // Comment
                        if (isChanged)
                        {
                            bool isEn = !FunctionCommons.IsJpLangCurrent();
                            try
                            {
                                _interactSys.UpdatePatchComment(tempPath, newText, isEn);
                            }
                            catch (Exception ex)
                            {
                                // If writing the patch fails, the device is disconnected. The
                                // error is then wrapped and rethrown, and the outer catch only
                                // logs it, so the row keeps its old text.
                                _interactSys.DisconnectDevice();
                                throw new Exception(ex.Message, ex);
                            }
                            _changeRow.Comment = newText;
                        }
                        break;

                    case 1: // Name
                        if (isChanged)
                        {
                            try
                            {
                                _interactSys.UpdatePatchName(tempPath, newText);
                            }
                            catch (Exception ex)
                            {
                                _interactSys.DisconnectDevice();
                                throw new Exception(ex.Message, ex);
                            }
                            _changeRow.PatchName = newText;
                        }
                        break;
                }

                // commit file updates to patch file system
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        // The copy-back is queued at Background priority. By the time it runs, the
                        // row and the undo entry already show the new text, and a failure there is
                        // only reported, not undone in the row.
                        FunctionCommons.SafeCopyFile(tempPath, writePath, true);
                        File.Delete(tempPath);
                    }
                    catch (Exception ex)
                    {
                        HandleCommonException(ex, true);
                        return;
                    }
                }), DispatcherPriority.Background, null);
            }
            catch (Exception ex)
            {
                FunctionCommons.LogError(ex, 1);
            }
            finally
            {
                // Edit state is cleared in every case, including validation failure and
                // exceptions, so the next edit starts fresh and backup/restore is switched on
                // again.
                if (IsTextChange && _changeRow != null)
                {
                    _pathChange = "";
                    IsTextChange = false;

                    if (refresh)
                    {
                        _textBoxChangeText.IsReadOnly = true;
                        _textBoxChangeText.IsHitTestVisible = false;
                        _textBoxChangeText.Select(0, 0);

                        var cell = _textBoxChangeText.GetAncestor<DataGridCell>();

                        if (cell != null && cell.GetFocusedElement() != null) cell.Focus();
                        // A cancelled edit puts the text from before editing back into the box.
                        if (!change) _textBoxChangeText.Text = _oldText;

                        _textBoxChangeText.Foreground = Brushes.White;
                        if (cell != null)
                        {
                            // Cell index 1 is the name cell, which uses the row's display colour.
                            // Any other cell uses the comment colour.
                            if (_cellIndex == 1) cell.Background = new BrushConverter().ConvertFromString(_changeRow.DisplayColor) as Brush;
                            else cell.Background = new BrushConverter().ConvertFromString(_changeRow.CommentCellColor) as Brush;
                        }
                    }

                    _oldText = "";
                    _cellIndex = -1;
                    _textBoxChangeText = null;
                    _changeRow = null;
                    EnableBackupRestore(true);
                }
            }
            return newText;
        }
        #region Clickable path list

        /// <summary>
        /// Rebuilds ListPatch from the dumped patch files while holding patchLock. The refresh,
        /// sync reset and timing log in finally run even on the early returns.
        /// </summary>
        public void ListLoad()
        {
            var watch = new Stopwatch();
            watch.Start();

            try
            {
                lock (_property.patchLock)
                {
                    LoadingList = true; //true
                    ListPatch.Clear();

                    if (!_property.IsConnected || !indexer.IsLoaded)
                    {
                        return;
                    }

                    // The files are ordered by the number before the first '-' in the name, so
                    // "10-x" comes after "9-x". A name without a number compares as equal, which
                    // leaves its place in the order undefined.
                    List<FileInfo> files = Directory.GetFiles(TextConst.folderPatchDump, "*.zptc").Select(fn => new FileInfo(fn)).ToList();
                    files.Sort((x, y) =>
                    {
                        try
                        {
                            var xn = int.Parse(x.Name.Split('-')[0]);
                            var yn = int.Parse(y.Name.Split('-')[0]);
                            return xn - yn;
                        }
                        catch { return 0; }
                    });

                    new Patch();
                    if (!TextConst.IsRealDevice) LoadDevice();

                    // There must be exactly one file per indexer slot. Any mismatch disconnects
                    // and leaves the list empty, because row i is matched to indices[i] by
                    // position.
                    if (files.Count < indexer.Length)
                    {
                        FunctionCommons.LogDebugMethod("Too few patch files. Stack: " + Environment.StackTrace, 1);
                        _interactSys.DisconnectDevice();
                        return;
                    }
                    else if (files.Count > indexer.Length)
                    {
                        FunctionCommons.LogDebugMethod("Too many patch files. Stack: " + Environment.StackTrace, 1);
                        _interactSys.DisconnectDevice();
                        return;
                    }

                    var indices = indexer.Indices();
                    for (int i = 0; i < files.Count; i++)
                    {
                        var comment = "";
                        var name = "";

                        var p = Patch.ParserPatchFile(files[i].FullName);
                        var f = files[i];
                        var path = f.FullName;

                        // A file that does not parse, or has an empty name, still gets a row, but
                        // with an empty name and comment, so the row numbers stay lined up with
                        // the slots.
                        if (p != null && !string.IsNullOrEmpty(p.PatchNameStr))
                        {
                            if (FunctionCommons.IsJpLangCurrent()) comment = p.TextCkJpStr;
                            else comment = p.TextCkEnStr;
                            name = p.PatchNameStr;
                        }
                        var patch = new PatchRows(EffectPanel.ListEffect) { Index = i, DisplayGroupName = indices[i], PatchName = name, Comment = comment, Path = path };
                        SetRowColor(ref patch, i);
                        AddToDataGrid(patch);
                    }
                }
            }
            catch (Exception ex)
            {
                HandleCommonException(ex);
            }
            finally
            {
                ListRefreshUI();
                LoadDataPatchList = null;
                _property.Synchronizing = false;
                watch.Stop();
                FunctionCommons.LogDebugMethod("Time taken: " + watch.ElapsedMilliseconds, 1);
            }
        }
        /// <summary>
        /// Moves every non-empty patch's file to the file name for its current list position. It
        /// goes through a TempData copy so that files which swap places are not overwritten before
        /// they have been read.
        /// </summary>
        public void ListReOrder()
        {
            try
            {
                var indices = indexer.Indices();
                lock (_property.patchLock)
                {
                    LoadingList = true;
                    SYDALIX.Framework.Common.FunctionCommons.LogDebugMethodStart();
                    string tempDir = TextConst.ResourcePath + "\\TempData";

                    //Delete Temp folder if it exists
                    if (Directory.Exists(tempDir))
                    {
                        StaticMethod.DeleteFolder(tempDir, true);
                    }
                    //Copy All patch to temp folder
                    StaticMethod.DirectoryCopy(TextConst.folderPatchDump, tempDir, TextConst.PatchFilePattern, false);
                    FileInfo fi = null;
                    var dirPatch = Directory.CreateDirectory(TextConst.folderPatchDump);
                    for (int i = 0; i < ListPatch.Count; i++)
                    {
                        if(!ListPatch[i].IsEmpty)
                        {
                            fi = new FileInfo(ListPatch[i].Path);
                            int dataFileIndex = -1;
                            // Files from outside the dump folder, or with no leading number, get
                            // index -1. They are copied into temp so they are always written to
                            // their slot.
                            if (!fi.FullName.Contains(TextConst.folderPatchDump) || !int.TryParse(fi.Name.Split()[0].Trim(), out dataFileIndex))
                            {
                                dataFileIndex = -1;
                                FunctionCommons.SafeCopyFile(fi.FullName, Path.Combine(tempDir, fi.Name), false);
                            }
                            // A file is only rewritten when its number differs from its new
                            // position. Split() with no arguments splits on whitespace, so "3 -
                            // A.zptc" gives 3.
                            if (File.Exists(Path.Combine(tempDir, fi.Name)) && dataFileIndex != i)
                            {
                                var newFileName = _interactSys.GetPatchFileName(dirPatch, Convert.ToUInt32(i));
                                var newDataPath = Path.Combine(TextConst.FolderPatchEffect, newFileName);
                                FunctionCommons.LogDebugMethod("Move file " + Path.Combine(tempDir, fi.Name) + " to " + newDataPath, 1);
                                FunctionCommons.SafeCopyFile(Path.Combine(tempDir, fi.Name), newDataPath, true);
                                
                                ListPatch[i].Path = Path.Combine(TextConst.folderPatchDump, $@"{i} - {StaticMethod.FormatString(indices[i])}{fi.Extension}");
                            }
                            else if (!File.Exists(Path.Combine(tempDir, fi.Name)))
                            {
                                // A non-empty row whose file is in neither location stops the
                                // reorder. Rows before it have already been moved.
                                throw new FileNotFoundException();
                            }
                        }
                    }

                    FunctionCommons.EmptyDirectory(tempDir);
                }
            }
            catch (Exception ex)
            {
                HandleCommonException(ex);
            }
            finally
            {
                LoadingList = false;
                LogProvider.Instance.WriteLog("ReOrderPatchList end", LogLevels.logINFOR, 2);
            }
        }
        /// <summary>
        /// Only rows fromIndex through toIndex (inclusive) are rewritten. Their files are backed up
        /// first, and the copies back into place wait until StartMultiPatchDump has been called.
        /// </summary>
        public void ListReOrder(int fromIndex, int toIndex)
        {
            try
            {
                string[] indices = indexer.Indices();
                lock (_property.patchLock)
                {
                    LoadingList = true;
                    SYDALIX.Framework.Common.FunctionCommons.LogDebugMethodStart();
                    string tempDir = Path.Combine(TextConst.ResourcePath, "TempData");

                    //Delete Temp folder if it exists
                    if (Directory.Exists(tempDir))
                    {
                        StaticMethod.DeleteFolder(tempDir, true);
                    }
                    Directory.CreateDirectory(tempDir);

                    FileInfo fi = null;
                    var dirPatch = Directory.CreateDirectory(TextConst.folderPatchDump);
                    var lstBackupMove = new Dictionary<string, string>();
                    // Both ends must be valid indexes in ListPatch, and fromIndex ≤ toIndex, or
                    // nothing is moved.
                    for (int i = fromIndex; i <= toIndex; i++)
                    {
                        if(!ListPatch[i].IsEmpty)
                        {
                            fi = new FileInfo(ListPatch[i].Path);
                            //Backup Patch to temp folder
                            FunctionCommons.SafeCopyFile(fi.FullName, Path.Combine(tempDir, fi.Name), false);
                            var newFileName = _interactSys.GetPatchFileName(dirPatch, Convert.ToUInt32(i));
                            var newDataPath = Path.Combine(TextConst.FolderPatchEffect, newFileName);
                            FunctionCommons.LogDebugMethod("Move file " + Path.Combine(tempDir, fi.Name) + " to " + newDataPath, 1);

                            // Add throws if two rows share a file name, which ends the reorder
                            // before any copy has run.
                            lstBackupMove.Add(Path.Combine(tempDir, fi.Name), newDataPath);
                            
                            // The new path has the form "i - slotname.ext", for example "4 - "
                            // followed by the formatted indices[4] and ".zptc".
                            ListPatch[i].Path = Path.Combine(TextConst.folderPatchDump, $@"{i} - {StaticMethod.FormatString(indices[i])}{fi.Extension}");
                        }
                    }

                    //Process all step to setup dump data from device list
                    _interactSys.StartMultiPatchDump();

                    foreach (var fileMove in lstBackupMove)
                    {
                        FunctionCommons.SafeCopyFile(fileMove.Key, fileMove.Value, true);
                    }

                    FunctionCommons.EmptyDirectory(tempDir);
                }
            }
            catch (Exception ex)
            {
                HandleCommonException(ex);
            }
            finally
            {
                LoadingList = false;
                LogProvider.Instance.WriteLog("ReOrderPatchList end", LogLevels.logINFOR, 2);
            }
        }

        private void ListRefreshUI()
        {
            // The grid may only be changed on the UI thread. ListLoad can call this from another
            // thread, so the refresh is sent to the dispatcher when needed.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(ListRefreshUIExecute));
            }
            else
            {
                ListRefreshUIExecute();
            }
        }

        private void ListRefreshUIExecute()
        {
            try
            {
                // end any pending text edit before refreshing the grid
                if (IsTextChange && _changeRow != null)
                    ListEndChangeText(_cellIndex, false, false);

                // must save the current focus element before changing the items source,
                // or any attempts after are at the mercy of the WPF framework.
                DependencyObject startElement = dgPatchClient.GetFocusedElement();
                // grab the position of the last clicked item, since refreshing the source
                // regenerates every item in the list, therefore also the clicked item reference.
                int position = lastClickedRow != null ? dgPatchClient.Items.IndexOf(lastClickedRow) : -1;

                // can't just store the selected rows here or they'll reference rows that no longer exist
                // after the source is changed.
                var beforeRefreshSelectedIndices = dgPatchClient.SelectedItems.Cast<PatchRows>().Select(row => row.Index).ToList();

                // lock around source changes so the displayed rows stay consistent with the patch list.
                lock (_property.patchLock)
                {
                    // fixes highlight bug where rows in the data grid randomly flip highlight state after only the lower
                    // part of the row redraws.
                    dgPatchClient.ItemsSource = null;

                    if (ListPatch.Count > 0)
                    {
                        // A copy of ListPatch is bound, so later changes to ListPatch do not reach
                        // the grid until the next refresh.
                        dgPatchClient.ItemsSource = new List<PatchRows>(ListPatch);
                    }
                    else
                    {
                        dgPatchClient.ItemsSource = emptyListPatch;
                        // An empty list has nothing to reselect, so the saved selection is thrown
                        // away.
                        beforeRefreshSelectedIndices.Clear();
                    }
                }

                if (startElement != null) dgPatchClient.Focus();

                if (position >= 0 && position < dgPatchClient.Items.Count)
                    lastClickedRow = dgPatchClient.Items[position] as PatchRows;

                if (bl != null)
                {
                    var ce = new CustomEventArgs();
                    // A handler that sets Handled takes over after the refresh. Selection restore
                    // and focus update are then skipped, but the finally block still runs.
                    bl(this.dgPatchClient, ce);
                    if (ce.Handled)
                    {
                        return;
                    }
                }

                // restore the user's selection, since the source has been re-created.
                if (beforeRefreshSelectedIndices.Count() > 0)
                {
                    foreach (var selectedRow in beforeRefreshSelectedIndices)
                    {
                        // Saved row indexes past the end of the new list are skipped. The rows are
                        // selected again by position, not by the row objects.
                        if (selectedRow >= 0 && selectedRow < dgPatchClient.Items.Count)
                            dgPatchClient.SelectedItems.Add(dgPatchClient.Items[selectedRow]);
                    }
                }

                UpdateDatagridFocus(dgPatchClient, false);
            }
            catch (Exception ex)
            {
                HandleCommonException(ex);
            }
            finally
            {
                EnableBackupRestore(true);
                LoadingList = false;
            }
        }

        #endregion

        #region Patch Backup

        private void TvPatchBackupItem_OnDragLeave(object sender, DragEventArgs e)
        {
        }
        private void TvPatchBackup_OnDragLeave(object sender, DragEventArgs e)
        {
            Tv_ClearHighlight();
        }

        private void TvPatchBackup_OnMouseUp(object sender, MouseButtonEventArgs e)
        {
        }
        private void TvPatchBackupItem_OnDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // A double-click in the left 15 pixels of the item is ignored.
            if (e.GetPosition(_patchPoolChangeText).X <= 15) return;
            try
            {
                object src = e.Source;
                TreeViewItems item = null;
                if (src is TreeViewItems) item = (TreeViewItems)src;
                else if (src is DependencyObject) item = ((DependencyObject)src).GetAncestor<TreeViewItems>();
                // Only a double-click on this item itself, with something selected, starts a
                // rename. This stops a parent item handling a click that bubbled up from a child.
                if (item != null && Equals(sender, item) && _poolSelectedItems.Count > 0)
                {
                    willChangeText = true;
                }
                e.Handled = true;
            }
            catch (Exception ex)
            {
                FunctionCommons.LogError(ex, 1);
                _interactSys.DisconnectDevice();
            }
        }
        private void TvPatchBackupItem_MouseMove(object sender, MouseEventArgs e)
        {
            TreeViewItems item = sender as TreeViewItems;

            // Releasing the left button cancels the drag, so it has to be started again by a new
            // click.
            if (e.LeftButton != MouseButtonState.Pressed)
            {
                allowDrag = false;
            }

            Point tp = e.GetPosition(tvPatchBackup);
            Vector diff = _clickPoint - tp;
            if (!allowDrag
                || IsTextChange
                || e.LeftButton != MouseButtonState.Pressed
                || CtrlPressed
                || ShiftPressed
                || (Math.Abs(diff.X) <= SystemParameters.MinimumHorizontalDragDistance
                    && Math.Abs(diff.Y) <= SystemParameters.MinimumVerticalDragDistance)) return;

            // Only a selected item can start a drag
            if (item == null || !item.IsSelected)
            {
                return;
            }

            if (_poolSelectedItems.Count <= 0 || IsTextChange)
            {
                return;
            }

            FunctionCommons.LogDebugMethodStart();

            try
            {
                PoolStartDrag();
            }
            catch (Exception ex)
            {
                HandleCommonException(ex, false);
            }
        }
        private void TvPatchBackup_OnDragOver(object sender, DragEventArgs e)
        {

            try
            {
                if (e.Data.GetDataPresent(DataFormats.FileDrop))
                {
                    string[] droppedFilePaths = e.Data.GetData(DataFormats.FileDrop, true) as string[];
                    int count = DragCountFiles(droppedFilePaths, TextConst.PatchFilePattern, DragDestination.PatchPool);
                    DragSource source = DragGetSource(droppedFilePaths, TextConst.PatchFilePattern, DragDestination.PatchPool);

                    if (count > 0)
                    {
                        // When the files come from outside the pool, or from a top-level pool
                        // drag, they go after the last top-level item. Other drags from inside the
                        // pool are refused here.
                        if (source != DragSource.PatchPool || (_firstIndexDrag != -1 && _dragParent == null))
                        {
                            Tv_ClearHighlight();
                            // Highlight the bottom of the last item
                            if (tvPatchBackup.Items.OfType<TreeViewItems>().Count() > 0)
                            {
                                tvPatchBackup.Items.OfType<TreeViewItems>().Last().Highlight = Highlight.IDEA_Drag_Bottom;
                            }
                            OnDragScroll(sender, e);
                        }
                        else e.Effects = DragDropEffects.None;
                    }
                    else
                        e.Effects = DragDropEffects.None;
                }
                else
                    e.Effects = DragDropEffects.None;
            }
            catch (Exception ex)
            {
                FunctionCommons.LogError(ex, 1);
                _interactSys.DisconnectDevice();
            }
        }
        private void TvPatchBackupItem_DragOver(object sender, DragEventArgs e)
        {
            lock (_property.patchLock)
            {
                // While the device is syncing, the tree gives no drag feedback.
                if (_property.Synchronizing) return;
            }

            try
            {
                e.Handled = true;
                OnDragScroll(tvPatchBackup, e);
                if (e.Data.GetDataPresent(DataFormats.FileDrop))
                {
                    string[] droppedFilePaths = e.Data.GetData(DataFormats.FileDrop, true) as string[];
                    List<string> files = DragGetFiles(droppedFilePaths, TextConst.PatchFilePattern, DragDestination.PatchPool);
                    int filesCount = files.Count;
                    DragSource source = DragGetSource(droppedFilePaths, TextConst.PatchFilePattern, DragDestination.PatchPool);
                    TreeViewItems item = sender as TreeViewItems;
                    TreeViewItems itemParent = item == null ? null : item.Parent as TreeViewItems;
                    int idxItem = -1;
                    // The item's position is counted among its own siblings: top-level items or
                    // its parent's children.
                    if (item != null) idxItem = itemParent == null ? tvPatchBackup.Items.IndexOf(item) : itemParent.Child.IndexOf(item);
                    // Despite the name, this is true when the one dropped path is a directory.
                    bool oneZptc = filesCount == 1 && (File.GetAttributes(files[0]).HasFlag(FileAttributes.Directory));
                    bool isDropAllow = IsDropAllow(filesCount, source, itemParent,
                                                   filesCount == 1,
                                                   oneZptc,
                                                   DragIsContinuous(_poolSelectedItems));

                    if (isDropAllow)
                    {
                        Tv_ClearHighlight();
                        if (item != null)
                        {
                            if (source == DragSource.PatchPool)
                            {
                                // A folder that is not a backup takes dropped pool items inside
                                // it, unless the last selected item is itself a folder.
                                if (item != null && item.IsFolder && !item.IsBackup && !_poolSelectedItems.LastOrDefault().IsFolder)
                                {
                                    item.Highlight = Highlight.IDEA_Drag_Inner;
                                    if (item.Child.Count > 0)
                                        item.Child.Last().Highlight = Highlight.IDEA_Drag_Bottom;
                                }
                                else if (_firstIndexDrag > idxItem || !Equals(_dragParent, itemParent))
                                {
                                    item.Highlight = Highlight.IDEA_Drag_Top;
                                }
                                else if (_firstIndexDrag + filesCount - 1 < idxItem)
                                {
                                    item.Highlight = Highlight.IDEA_Drag_Bottom;
                                }
                                else
                                {
                                    // The target is inside the dragged block, so the line goes
                                    // under the block's last item. With a first index of 2 and 3
                                    // files, that is index 4.
                                    int lastIdx = _firstIndexDrag + filesCount - 1;
                                    TreeViewItems last = (itemParent == null
                                                              ? tvPatchBackup.Items[lastIdx]
                                                              : itemParent.Child[lastIdx]) as
                                                         TreeViewItems;
                                    // ReSharper disable once PossibleNullReferenceException
                                    last.Highlight = Highlight.IDEA_Drag_Bottom;
                                }

                            }
                            else if (item.IsFolder && !item.IsBackup && filesCount == 1 && !oneZptc)
                            {
                                // folder-browse
                                item.Highlight = Highlight.IDEA_Drag_Inner;
                                if (item.Child.Count > 0)
                                    item.Child.Last().Highlight = Highlight.IDEA_Drag_Bottom;
                            }
                            else
                            {
                                // Data pool drag to patch pool
                                if (!(files.Count <= 1 || itemParent == null))
                                {
                                    if (tvPatchBackup.Items.OfType<TreeViewItems>().Count() > 0)
                                    {
                                        tvPatchBackup.Items.OfType<TreeViewItems>().Last().Highlight = Highlight.IDEA_Drag_Bottom;
                                    }
                                }
                                else
                                {
                                    item.Highlight = Highlight.IDEA_Drag_Top;
                                }
                            }
                        }
                        else
                        {
                            if (tvPatchBackup.Items.OfType<TreeViewItems>().Count() > 0)
                            {
                                tvPatchBackup.Items.OfType<TreeViewItems>().Last().Highlight = Highlight.IDEA_Drag_Bottom;
                            }
                        }
                    }
                    else
                    {
                        e.Effects = DragDropEffects.None;

                    }
                }
                else
                {
                    e.Effects = DragDropEffects.None;
                }
            }
            catch (Exception ex)
            {
                FunctionCommons.LogError(ex, 1);
                _interactSys.DisconnectDevice();
            }
        }
        #endregion
    }
}
