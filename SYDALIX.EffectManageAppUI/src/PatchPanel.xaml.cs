/*
 * Drives the panel that pairs the connected unit's patch list with a pool tree kept on disk. The
 * list is a data grid with one row per slot, and each row's file lives in the dump folder. The
 * pool holds loose patches, group folders and backup folders. List edits (drag sorting, inserting
 * pool or outside files, renaming, restoring a backup) record undo entries with copies of the
 * affected files before overwriting them, then copy new slot files for the device interface
 * (ICommon) and point the rows at their slot names. Pool edits copy or move files among the pool,
 * backup and temp folders and save the tree's order to a JSON sort file that PoolReload reads
 * back. ListPatch is guarded by DeviceProperty.patchLock, while NoAction (built from _noAction,
 * loadingList and poolLoaded under _actionLock) keeps user actions off during a load, sync or
 * restore; drags carry file paths, and the temp folder a path lies in tells the drop handlers
 * where it came from.
 */
#define LOG_TEXTBOX
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using SYDALIX.Common;
using SYDALIX.Common.InterfaceCommon;
using SYDALIX.Core;
using SYDALIX.Core.Helper;
using SYDALIX.Core.ObjectComponent;
using SYDALIX.Core.PatchFile;
using SYDALIX.EffectManageAppUI.Properties;
using SYDALIX.EffectManageAppUI.Patches;
using SYDALIX.EffectManageAppUI.PatchPool;
using SYDALIX.EffectManageAppUI.UndoRedo;
using SYDALIX.Framework.Common;
using SYDALIX.Framework.Constant;
using Action = System.Action;
using Cursors = System.Windows.Input.Cursors;
using DataFormats = System.Windows.DataFormats;
using DragDropEffects = System.Windows.DragDropEffects;
using DragEventArgs = System.Windows.DragEventArgs;
using DragEventHandler = System.Windows.DragEventHandler;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using ItemBackup = SYDALIX.EffectManageAppUI.UndoRedo.ItemBackup;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using UserControl = System.Windows.Controls.UserControl;
using ValidationError = SYDALIX.Framework.Constant.ValidationError;

namespace SYDALIX.EffectManageAppUI
{
    /// <summary>
    /// Interaction logic for PatchPanel.xaml
    /// </summary>
    public partial class PatchPanel : UserControl
    {
        /// <summary>
        /// Static, so every panel instance shares one list. The rows stay in slot order, and each
        /// Path names the slot's file, normally in folderPatchDump. Most writers take
        /// DeviceProperty.patchLock, and Undo passes the list by ref, so the undo code may replace
        /// it whole.
        /// </summary>
        public static List<PatchRows> ListPatch = new List<PatchRows>();

        private static readonly Brush brushDefault =
            Brushes.White;
        private static readonly Brush brushHighlight = Brushes.White;

        /// <summary>
        /// All the highlight thicknesses below but thicknessNone are built from this value, so
        /// changing it resizes every one of them together.
        /// </summary>
        private static readonly int thicknessHighlight = 3;
        private static readonly Thickness thicknessTop = new Thickness(0, thicknessHighlight, 0, 0);
        private static readonly Thickness thicknessBottom =
            new Thickness(0, 0, 0, thicknessHighlight);

        private static readonly Thickness thicknessNone = new Thickness(0);

        /// <summary>
        /// The Mult pieces frame a block of items: the top piece has no bottom edge and the bottom
        /// piece has no top edge, so stacked together they draw one outline around the block.
        /// </summary>
        private static readonly Thickness thicknessMultTop =
            new Thickness(thicknessHighlight, thicknessHighlight, thicknessHighlight, 0);
        private static readonly Thickness thicknessMultBottom =
            new Thickness(thicknessHighlight, 0, thicknessHighlight, thicknessHighlight);
        private static readonly Thickness thicknessFull = new Thickness(thicknessHighlight);

        /// <summary>
        /// Set on the serializer before each save in CreateSortJson, raising its size limit so a
        /// large pool tree can still be written to the sort file.
        /// </summary>
        private static readonly int maxJsonLength = 268435456;
        /// <summary>
        /// String resources are looked up here by key for messages and menu headers, such as
        /// PatchRestore, InvalidGroupName, CopyToDeviceMemory and RestoreAlltoDevice.
        /// </summary>
        public static ResourceDictionary dict = new ResourceDictionary();

        /// <summary>
        /// Where a drop lands. DragGetFiles checks compatibility only for PatchList and keeps a
        /// pool folder whole only for PatchPool.
        /// </summary>
        private enum DragDestination
        {
            PatchList,
            PatchPool
        }

        /// <summary>
        /// Where dragged paths came from, worked out by DragGetSource from the temp or pool folder
        /// each path lies in.
        /// </summary>
        private enum DragSource
        {
            PatchList,
            PatchPool,
            Other
        }

        private enum NameType
        {
            Patch,
            Bank,
            Group
        }

        /// <summary>
        /// When true, SelectRow records the row sent before as an undo step (ActionType.ListSelect)
        /// before sending the new one.
        /// </summary>
        public static bool IsSendBufferBackup = true;

        public static bool AllowBackupSelect = false;

        // Time delay trước khi cuộn tự động
        private static readonly int dragToScrollTime = 3000; // in milliseconds

        // Used to force select cell in DataGrid
        private static readonly System.Reflection.MethodInfo
            SelectCellMethod = typeof(DataGrid).GetMethod("HandleSelectionForCellInput",
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);

        /// <summary>
        /// Property
        /// </summary>
        public bool NoAction
        {
            // Busy also covers an empty list and a pool that has not finished its first load, so
            // list actions stay off until both sides have content.
            get
            {
                bool noAction;
                lock (_actionLock)
                {
                    noAction = _noAction || loadingList || ListPatch == null || ListPatch.Count <= 0 || !poolLoaded;
                }
                return noAction;
            }
            set
            {
                lock (_actionLock)
                {
                    _noAction = value;
                    // Queued rather than called, so the setter can run off the UI thread and does
                    // not wait for the buttons to update.
                    Dispatcher.BeginInvoke(new Action(() => EnableBackupRestore(true)));
                }
            }
        }

        /// <summary>
        /// Unlike NoAction, an empty list does not block undo, so pool steps can still be undone
        /// with no unit attached.
        /// </summary>
        public bool NoUndo
        {
            get
            {
                bool noUndo;
                lock (_actionLock)
                {
                    noUndo = _noAction || loadingList || !poolLoaded;
                }
                return noUndo;
            }
        }

        /// <summary>
        /// Write-only. List rewrites set it when they start, and ListRefreshUIExecute or
        /// ListReOrder clears it in their finally blocks.
        /// </summary>
        public bool LoadingList
        {
            set
            {
                lock (_actionLock)
                {
                    loadingList = value;
                    Dispatcher.BeginInvoke(new Action(() => EnableBackupRestore(true)));
                }
            }
        }

        private static bool CtrlPressed
        {
            get { return (Keyboard.Modifiers & ModifierKeys.Control) != 0; }
        }

        private static bool ShiftPressed
        {
            get { return (Keyboard.Modifiers & ModifierKeys.Shift) != 0; }
        }

        /// <summary>
        /// Copies every slot's patch into a new folder under folderPatchBackup and adds that folder
        /// to the pool as a backup item, with a PoolCreate undo step.
        /// </summary>
        private void BackupAll_Click(object sender, RoutedEventArgs e)
        {
            // The lock is held only to read Synchronizing; while a sync runs, the click does
            // nothing.
            lock (_property.patchLock)
                if (_property.Synchronizing)
                    return;
            try
            {
                DateTime now = DateTime.Now;
                string folder = TextConst.folderPatchBackup;
                TreeViewItems newItem = new TreeViewItems(EffectPanel.ListEffect, indexer.Indices());
                const string basename = "Backup_{0}_{1}";
                string device = _interactSys.GetDeviceName();
                // The stamp has minute resolution, so a second backup in the same minute finds the
                // folder taken and gets a numbered name below.
                string folder_Inside = string.Format(basename, device, now.ToString("yyyyMMdd_HH_mm"));
                newItem.Model = device;
                folder = Path.Combine(TextConst.folderPatchBackup, folder_Inside);
                // The loop tries "name (1)", "name (2)" and so on, each built from the original
                // name, until one is free; with "name" and "name (1)" taken, it settles on "name
                // (2)".
                if (Directory.Exists(folder))
                {
                    string name = folder_Inside + " ({0})";
                    int suffix = 1;
                    while (Directory.Exists(Path.Combine(TextConst.folderPatchBackup, folder_Inside)))
                    {
                        folder_Inside = string.Format(name, suffix++);
                    }
                }
                // create folder
                folder = Path.Combine(TextConst.folderPatchBackup, folder_Inside);
                // Marked not incompatible. The Model set above is the device name, which
                // CreateSortJson saves with the backup.
                newItem.SetDetail(folder_Inside, folder, false);
                Directory.CreateDirectory(folder);

                // A slot whose file does not parse to a named patch is left out, so a backup can
                // hold fewer files than the list has slots. Each copied file keeps its slot number
                // in its name (CopyFileToPC).
                for (int index = 0; index < ListPatch.Count; index++)
                {
                    PatchDataHdr phdr = Patch.ParserPatchFile(ListPatch[index].Path);
                    if (phdr != null && !string.IsNullOrEmpty(phdr.PatchNameStr))
                    {
                        TreeViewItems newChild = CopyFileToPC(index, ListPatch[index].Path, folder);
                        if (newChild != null)
                            newItem.AddItemChild(newChild);
                    }
                }
                // Configuration decides whether the new backup heads the pool or ends it.
                if (Configuration.SaveToTopPool)
                    tvPatchBackup.Items.Insert(0, newItem);
                else
                    tvPatchBackup.Items.Add(newItem);
                //undoredo
                _undoRedoItems = new List<ItemBackup>();
                _undoRedoItems.Add(new UndoRedoItemPatchPool
                {
                    ItemBackup = newItem,
                    ParentContentBackup = tvPatchBackup
                });
                // InsertUndo gets its own copy of the list, so clearing the shared _undoRedoItems
                // just after does not empty the recorded step.
                if (_undoRedoItems.Count > 0)
                    _undoRedo.InsertUndo(new List<ItemBackup>(_undoRedoItems), ActionType.PoolCreate);
                _undoRedoItems.Clear();
                // The tree is rebuilt from its own items before the new one is selected, so the
                // selection lands on the live item.
                StaticMethod.RefreshPatchPool(tvPatchBackup.Items.Cast<TreeViewItems>().ToList(), tvPatchBackup);
                // Reselect new item
                newItem.Refresh();
                newItem.IsSelected = true;
                newItem.Focus();
                // The saved order now includes the backup, and selecting the backup makes restore
                // available.
                CreateSortJson();
                SwitchBackupRestore();
            }
            catch (Exception ex)
            {
                // A failed backup drops the link to the unit.
                HandleCommonException(ex, true);
            }
        }

        /// <summary>
        /// Restores the backup folder picked last in the pool into the list, from slot 0 on,
        /// through ListRestoreAll.
        /// </summary>
        private void RestoreAll_Click(object sender, RoutedEventArgs e)
        {
            lock (_property.patchLock)
                if (_property.Synchronizing)
                    return;
            try
            {
                int i = 0;
                var lastTreeItem = _poolSelectedItems.LastOrDefault();
                if (lastTreeItem != null)
                {
                    // A selected patch stands for the backup folder holding it. A childless item
                    // at the top level has no folder parent, so nothing is restored.
                    if (lastTreeItem.Child.Count == 0)
                    {
                        lastTreeItem = lastTreeItem.Parent as TreeViewItems;
                    }
                    if (lastTreeItem == null)
                        return;
                    // The child count becomes the total that ListRestoreAll passes to
                    // AddRestoreFiles, even when fewer files are restored.
                    totalFileBackup = lastTreeItem.Child.Count;
                    string[] listData = new string[lastTreeItem.Child.Count];
                    // The flags are stored in child order. DragGetFiles reads them by position in
                    // its own file-number order, and the two agree when the children are listed by
                    // their number prefixes, as backups name them.
                    _compatibilities = new bool[lastTreeItem.Child.Count];
                    foreach (TreeViewItems item in lastTreeItem.Child)
                    {
                        listData[i] = item.Path;
                        _compatibilities[i++] = !item.IsIncompatible;
                    }
                    ListRestoreAll(DragGetFiles(listData, TextConst.PatchFilePattern, DragDestination.PatchList));
                }
            }
            catch (Exception ex)
            {
                HandleCommonException(ex, true);
            }
        }

        /// <summary>
        /// Counts by building the whole list, so each call parses every dropped patch file.
        /// </summary>
        private int DragCountFiles(string[] data, string pattern, DragDestination destination)
        {
            return DragGetFiles(data, pattern, destination).Count;
        }

        /// <summary>
        /// Expands dropped paths into the patch files a drop would use. A single file must match
        /// the pattern and parse. A folder is expanded (top-level files only) only when it lies in
        /// the pool or a temp drag folder; other folders are ignored. For the list, files that did
        /// not come from the list itself are filtered by compatibility.
        /// </summary>
        private List<string> DragGetFiles(string[] data, string pattern, DragDestination destination)
        {
            List<string> output = new List<string>();
            if (data == null)
                return output;
            int i = 0;
            PatchDataHdr phr = null;
            // Sorting by number prefix keeps "2 - A" ahead of "10 - B"; names without a number
            // sort after all numbered ones (GetFileIndex).
            foreach (string path in data.OrderBy(p => GetFileIndex(p)))
            {
                if (File.Exists(path) && Match(path, pattern))
                {
                    try
                    {
                        // A file that cannot be parsed is logged and skipped, not passed on.
                        phr = Patch.ParserPatchFile(path);
                    }
                    catch (Exception ex)
                    {
                        FunctionCommons.LogError(ex, 1);
                        continue;
                    }
                    // Files from the list's own temp folder are rows being moved, so they skip the
                    // compatibility check.
                    if (destination == DragDestination.PatchList && !path.Contains(TextConst.fldTmpPtcList))
                    {
                        // While flags set by a restore remain, they decide by position and the
                        // file is not checked against the unit. Past the last flag, IsIncompatible
                        // decides.
                        if (_compatibilities != null && i < _compatibilities.Length)
                        {
                            if (_compatibilities[i++])
                                output.Add(path);
                        }
                        else if (!IsIncompatible(phr))
                            output.Add(path);
                    }
                    else
                        output.Add(path);
                }
                else if (Directory.Exists(path))
                {
                    if (path.Contains(TextConst.folderPatchPool) || path.Contains(TextConst.fldTmpPtcPool) || path.Contains(TextConst.fldTmpPtcList))
                    {
                        // A pool folder dropped on the pool is kept as the folder path itself, so
                        // it can be moved whole. Anywhere else its patch files are used.
                        if (!(destination == DragDestination.PatchPool && path.Contains(TextConst.folderPatchPool)))
                        {
                            var listPatch = Directory.GetFiles(path, pattern).OrderBy(p => GetFileIndex(p)).ToArray();
                            if (destination == DragDestination.PatchList && !path.Contains(TextConst.fldTmpPtcList))
                            {
                                foreach (string ip in listPatch)
                                {
                                    try
                                    {
                                        phr = Patch.ParserPatchFile(ip);
                                    }
                                    catch (Exception ex)
                                    {
                                        FunctionCommons.LogError(ex, 1);
                                        continue;
                                    }
                                    if (_compatibilities != null && i < _compatibilities.Length)
                                    {
                                        if (_compatibilities[i++])
                                            output.Add(ip);
                                    }
                                    else if (!IsIncompatible(phr))
                                        output.Add(ip);
                                }
                            }
                            else
                                output.AddRange(listPatch);
                        }
                        else
                            output.Add(path);
                    }
                }
            }
            return output;
        }

        /// <summary>
        /// Returns PatchList when every accepted file lies in the list's temp folder, and PatchPool
        /// when every one lies in the pool's temp folder or the pool folder. Returns Other for a
        /// mix, for outside files, or for no accepted files: both flags then stay true, which
        /// neither test below accepts.
        /// </summary>
        private DragSource DragGetSource(string[] data, string pattern, DragDestination destination)
        {
            bool listSource = true, poolSource = true;
            if (data == null)
                return DragSource.Other;
            foreach (string item in DragGetFiles(data, pattern, destination))
            {
                // Contains is a plain substring test, so anything below the pool folder counts as
                // pool, including backups when their folder lies inside it.
                if (!item.Contains(TextConst.fldTmpPtcList))
                    listSource = false;
                if (!item.Contains(TextConst.fldTmpPtcPool) && !item.Contains(TextConst.folderPatchPool))
                    poolSource = false;
                if (!listSource && !poolSource)
                    return DragSource.Other;
            }
            if (poolSource && !listSource)
                return DragSource.PatchPool;
            return listSource && !poolSource ? DragSource.PatchList : DragSource.Other;
        }

        /// <summary>
        /// True when all items share one parent and their positions form an unbroken run; an empty
        /// list counts as one. With positions 2, 3 and 4, min is 2 and max is 4, so all fit; with
        /// 2, 3 and 5, max is 4 and 5 fails.
        /// </summary>
        private static bool DragIsContinuous(List<TreeViewItems> items)
        {
            if (items == null || items.Count == 0)
                return true;
            DependencyObject parent = items[0].Parent;
            // Kiểm tra parent
            if (!items.All(item => ReferenceEquals(parent, item.Parent)))
                return false;
            // Kiểm tra indexOf
            IEnumerable<int> indexes;
            // Items whose parent is neither the tree nor a tree item, such as detached ones, never
            // count as a run.
            if (parent is TreeView)
                indexes = items.Select(item => (parent as TreeView).Items.IndexOf(item));
            else if (parent is TreeViewItem)
                indexes = items.Select(item => (parent as TreeViewItem).Items.IndexOf(item));
            else
                return false;
            // Checking only the upper bound is enough, because the positions are distinct and none
            // lies below min.
            int min = indexes.Min();
            int max = min + indexes.Count() - 1;
            return indexes.All(index => index <= max);
        }

        #region Drag Match
        /// <summary>
        /// "*.zptc" becomes "^.*\.zptc$". Escape turns the wildcards into \* and \?, which are
        /// swapped for .* and ., and the anchors make the whole name match.
        /// </summary>
        private static string WildcardToRegex(string pattern)
        {
            return "^" + Regex.Escape(pattern).Replace("\\*", ".*").Replace("\\?", ".") + "$";
        }

        /// <summary>
        /// Only the file name is matched, and case-sensitively, so "*.zptc" does not take "A.ZPTC".
        /// </summary>
        private static bool Match(string filePath, string wildcard)
        {
            return Regex.IsMatch(Path.GetFileName(filePath), WildcardToRegex(wildcard));
        }

        /// <summary>
        /// "12 - Name.zptc" gives 12. A name with no dash, or with a non-numeric prefix, gives
        /// 10000, so it sorts after the numbered files.
        /// </summary>
        private static int GetFileIndex(string path)
        {
            string name = Path.GetFileName(path);
            int result = -1;
            if (name.Contains('-'))
            {
                if (int.TryParse(name.Split('-')[0].Trim(), out result))
                    return result;
            }
            return 10000;
        }
        #endregion

        /// <summary>
        /// Marks right presses as handled, so the scroll bar's own right-click handling does not
        /// run.
        /// </summary>
        private void Scrollbar_PreventRightClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Right)
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Both the smallest column width SetPoolWidth allows and the height of the edge band in
        /// which a drag scrolls.
        /// </summary>
        private const int Distance = 15;

        private void Thumb_OnDragDelta(object sender, DragDeltaEventArgs e)
        {
            // The thumb sits between the list and the pool; dragging it right narrows the pool.
            SetPoolWidth(colPool.ActualWidth - e.HorizontalChange);
        }

        private void PatchPanel_OnLoaded(object sender, RoutedEventArgs e)
        {
            // The pool does not depend on the unit, so it is shown as soon as the panel is.
            if (!poolLoaded)
            {
                PoolReload();
            }
        }

        /// <summary>
        /// Re-clamps the pool width whenever the panel resizes.
        /// </summary>
        private void UserControl_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            SetPoolWidth(colPool.ActualWidth);
        }

        /// <summary>
        /// Both the list and the pool keep at least Distance pixels.
        /// </summary>
        private void SetPoolWidth(double width)
        {
            // With the panel 800 wide and the thumb 5, max is 780: a request of 900 gives 780, and
            // one of 10 gives 15. When the panel is so narrow that max falls below Distance,
            // Distance wins.
            double max = ActualWidth - thumbPool.ActualWidth - Distance;
            colPool.Width = new GridLength(Math.Max(Distance, Math.Min(width, max)));
        }

        /// <summary>
        /// One undo stack serves both list and pool; each step carries an ActionType, which Undo
        /// returns.
        /// </summary>
        private SYDALIX.EffectManageAppUI.UndoRedo.IUndoRedo _undoRedo = UndoRedoImp.Create();

        MainWindow _window = null;

        /// <summary>
        /// Shared singleton holding the connection state, the sync flag and patchLock, which guards
        /// ListPatch across threads.
        /// </summary>
        DeviceProperty _property = DeviceProperty.Instance();

        /// <summary>
        /// Sync changes reach NoAction through this notifier, which is set up in the constructor.
        /// </summary>
        DelayedChangeNotifier<bool> _syncChangeNotifier;

        /// <summary>
        /// Filled by LoadDevice from the unit's layout; _numPatchInBank sets the colour bands in
        /// SetRowColor.
        /// </summary>
        uint _totalPatch;
        uint _numBankInAGroup;
        uint _numPatchInBank;
        uint _numGroup;

        /// <summary>
        /// Where the last press on a row or pool item happened. A drag begins once the pointer has
        /// moved past the system's minimum drag distance from it.
        /// </summary>
        Point _clickPoint;
        SynchronizationContext _uiContext = null;

        /// <summary>
        /// Holds the unit's slot labels; until it is loaded, ListLoad builds no rows.
        /// </summary>
        PatchIndexer indexer = new PatchIndexer();

        /// <summary>
        /// The offsets are not used: any change reloads the whole list, but only once a layout is
        /// loaded.
        /// </summary>
        private void OnPatchDataChanged(uint groupOffset, uint bankOffset, uint patchOffset)
        {
            if (indexer.IsLoaded)
            {
                ListLoad();
            }
        }

        /// <summary>
        /// Keeps the panel blocked for as long as the notifier reports a sync.
        /// </summary>
        private void OnSynchronizationChanged(bool isSynchronizing)
        {
            NoAction = isSynchronizing;
        }

        /// <summary>
        /// Reports the restore's result, with the restored count and the total filling the
        /// PatchRestore message.
        /// </summary>
        private void OnRestoreEnded(int count, int total)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // The restore that ListRestoreAll blocked the panel for is over.
                NoAction = false;
                MessageDialog.Show(string.Format(dict["PatchRestore"].ToString(), count, total), false);
                // Queued again at ApplicationIdle, below the work already pending, so the scroll
                // acts on the grid's rebuilt rows.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (dgPatchClient.Items.Count > 0)
                        dgPatchClient.ScrollIntoView(dgPatchClient.Items[0]);
                }),
                DispatcherPriority.ApplicationIdle, null);
            }));
        }
        /// <summary>
        /// Null while no unit is loaded; IsIncompatible then reports every patch as fitting.
        /// </summary>
        SYDALIX.Core.PatchCompatibility _deviceCompatibility;

        public bool IsEject = false;
        /// <summary>
        /// Non-null while ListLoad runs on it. ListLoad clears it when done, so
        /// DgPatchClient_OnLoaded can start the next load.
        /// </summary>
        public Thread LoadDataPatchList;
        public Thread SendBuffer;
        private string newPathGroup = string.Empty;

        /// <summary>
        /// Gets or sets a value indicating whether this instance is text change.
        /// </summary>
        /// <value>
        /// 	<c>true</c> if this instance is text change; otherwise, <c>false</c>.
        /// </value>
        public bool IsTextChange { get; private set; }
        /// <summary>
        /// List of current Selected Patch rows
        /// </summary>
        /// <value>The multi select patch.</value>
        private List<PatchRows> MultiSelectPatch
        {
            get
            {
                List<PatchRows> pr = new List<PatchRows>();
                if (dgPatchClient != null)
                {
                    foreach (object p in dgPatchClient.SelectedItems)
                    {
                        pr.Add((PatchRows)p);
                    }
                }
                return pr;
            }
        }

        /// <summary>
        /// Records which row was last sent to the unit. _rowIndexRowBuffer is its position in
        /// ListPatch (-1 when absent), and SelectRow compares against it to skip resending the same
        /// row.
        /// </summary>
        void BackupSendBuffer(PatchRows rowCurrent)
        {
            if (rowCurrent == null)
                return;
            //set current index
            _rowIndexRowBuffer = ListPatch.IndexOf(rowCurrent);

            // A local multi-selection overrides the row. With its rows at 4, 5 and 6, the buffer
            // starts at 4, the end is 7 (one past the last), the count is 3, and _listIndexSelect
            // holds the rows' Index values.
            if (_listPatchLocalSelect.Count > 0)
            {
                //set current index
                _rowIndexRowBuffer = ListPatch.IndexOf(_listPatchLocalSelect[0]);
                _rowIndexRowBufferEnd = _rowIndexRowBuffer + _listPatchLocalSelect.Count;
            }

            _rowIndexRowBufferCount = 1;
            if (_listPatchLocalSelect.Count > 0)
            {
                _rowIndexRowBufferCount = _listPatchLocalSelect.Count;
                _listIndexSelect = new List<int>();
                for (int i = 0; i < _listPatchLocalSelect.Count; i++)
                {
                    _listIndexSelect.Add(_listPatchLocalSelect[i].Index);
                }
            }

        }

        /// <summary>
        /// Undoes the newest step. The undo code receives ListPatch by ref, the device interface
        /// and this panel, and returns the undone step's ActionType as an int.
        /// </summary>
        public void Undo()
        {
            if (NoUndo)
                return;
            try
            {
                int undoType = _undoRedo.Undo(ref ListPatch, _interactSys, this);
                // The row an undo selects has been sent by the undo itself (Dg_RowSelected sends no row
                // that code selects).
                if (undoType == (int)ActionType.ListSelect)
                {
                    BackupSendBuffer(dgPatchClient.SelectedItem as PatchRows);
                }
                // ListChange and ListSort change the device list, so the list is reordered. Other
                // types touch the pool, so its saved sort order is rewritten.
                if (undoType != (int)ActionType.ListChange && undoType != (int)ActionType.ListSort)
                    CreateSortJson();
                else
                    ListReOrder();
            }
            catch (Exception ex)
            {
                HandleCommonException(ex, true);
            }
        }

        /// <summary>
        /// Detaches the unit: clears the list and its undo history and forgets the layout. The pool
        /// is kept and rebuilt from disk.
        /// </summary>
        public void Eject()
        {
            try
            {
                lock (_property.patchLock)
                {
                    LoadingList = true;
                    ListPatch.Clear();
                    ListRefreshUI();
                    // Undo history is dropped together with folderDatabackupTemp, the folder whose
                    // copies its steps restore from.
                    _undoRedo.Clear();
                    FunctionCommons.EmptyDirectory(TextConst.folderDatabackupTemp);
                    IsEject = true;
                    // UnloadDevice takes patchLock again; Monitor locks are re-entrant on one
                    // thread, so this does not block.
                    UnloadDevice();
                }
                // Runs outside the lock; PoolReload queues itself on the dispatcher when called
                // from another thread.
                PoolReload();
            }
            catch (Exception ex)
            {
                HandleCommonException(ex, true);
            }
        }

        /// <summary>
        /// Commits a cell edit in progress and closes a pending pool rename, opening its dialog if
        /// a double-click asked for one.
        /// </summary>
        public void Unload()
        {
            ListEndChangeText(_cellIndex, true, true);
            PoolEndChangeText(true);
        }

        /// <summary>
        /// Guards _noAction and loadingList, which NoAction and NoUndo read together.
        /// </summary>
        readonly object _actionLock = new object();
        bool loadingList = false;

        bool _noAction = false;

        List<PatchRows> _listPatchLocalSelect = new List<PatchRows>(); //store current multi select row

        List<string> _patchFileDrag = new List<string>();

        /// <summary>
        /// Replaced on every pool selection change. Restore, delete and the context menu treat its
        /// last item as the current one.
        /// </summary>
        List<TreeViewItems> _poolSelectedItems = new List<TreeViewItems>();
        ICommon _interactSys;
        /// <summary>
        /// Scratch list reused by several methods; each one creates it anew before filling it.
        /// </summary>
        List<ItemBackup> _undoRedoItems;

        public bool _isDragging = false;
        private DataGridRow _dataGridRow;

        /// <summary>
        /// Position of the first dragged row or pool item in its collection, or -1 when the
        /// selection is not one unbroken run. Drop handlers take moves from this position.
        /// </summary>
        private int _firstIndexDrag = 0;

        /// <summary>
        /// Set from a press on a row until its release or the start of a drag. Dg_RowSelected sends
        /// a row only while it is set.
        /// </summary>
        public bool IsDragPatchRow = false;
        private int _indexPatchRow;
        /// <summary>
        /// Position of the row last sent to the unit's edit buffer, or -1 for none.
        /// </summary>
        int _rowIndexRowBuffer = -1;
        int _rowIndexRowBufferEnd = -1;
        int _rowIndexRowBufferCount;

        /// <summary>
        /// The pool folder the dragged items come from. It is null both for top-level items and
        /// when no drag is running.
        /// </summary>
        TreeViewItems _dragParent = null;
        List<int> _listIndexSelect = null;

        /// <summary>
        /// Per-file compatibility flags set by a restore and read by position in DragGetFiles;
        /// ListRestoreAll clears them.
        /// </summary>
        bool[] _compatibilities;
        bool _allowListTextChange;
        TreeViewItems _currentItemRightClick;
        TreeViewItems _patchPoolChangeText;
        Patch _patchInfo = new Patch();
        BrushConverter _bc = new BrushConverter();
        /// <summary>
        /// Display column of the cell being edited: 1 for the name, 2 for the comment, -1 for none.
        /// </summary>
        int _cellIndex = -1;
        PatchRows _patchRows;
        /// <summary>
        /// File path of the row being edited; ListEndChangeText writes the changed copy of this
        /// file.
        /// </summary>
        string _pathChange;
        /// <summary>
        /// The cell's text box while an edit runs, and null otherwise. A non-null value also stops
        /// a second edit from starting.
        /// </summary>
        TextBox _textBoxChangeText;
        string _oldText;
        PatchRows _changeRow;
        int _mouseClickPatchPoolCount;
        JavaScriptSerializer _javaScriptConverter = new JavaScriptSerializer();

        public bool isDraggingPatchList = true;
        bool allowDrag = false;
        long lastTime = 0;
        int timePass = 0;
        /// <summary>
        /// Last time the pointer was away from the scroll edge band; it is reset when a row drag
        /// ends.
        /// </summary>
        long dragStartTime = 0;

        readonly ReferenceWrapper<bool> isDraggingOver = new ReferenceWrapper<bool>();

        /// <summary>
        /// Sixteen placeholder rows, shown whenever ListPatch is empty.
        /// </summary>
        private readonly List<PatchRows> emptyListPatch;
        /// <summary>
        /// Found again by position after each refresh, because the refresh replaces every row
        /// object.
        /// </summary>
        private PatchRows lastClickedRow;
        private bool isClickOnList = false;

        private EventHandler<CustomEventArgs> customEventHandler;
        private Stopwatch stopwatch;
        private readonly object selectionLock = new object();
        private readonly object imeLock = new object();
        private readonly object commentLock = new object();
        private bool imeActive;
        private int restoreCounter;
        private int totalFileBackup;
        private bool treeInit;
        /// <summary>
        /// Set by a double-click on a pool item and used once by PoolEndChangeText on the next
        /// mouse-up.
        /// </summary>
        private bool willChangeText;
        /// <summary>
        /// False until the first PoolReload has run; NoAction reports busy until then.
        /// </summary>
        private bool poolLoaded;
        /// <summary>
        /// The item last selected or right-clicked in the pool; the Property menu opens it.
        /// </summary>
        private TreeViewItems lastPoolItem;
        /// <summary>
        /// Set when a plain press lands on a row that is already selected. The release then either
        /// narrows the selection or starts an edit, and a drag clears it.
        /// </summary>
        private bool willDeselect;

        #region PatchClient
        /// <summary>
        /// Builds the placeholder rows, wires the device and sync events, and, without a real unit,
        /// fills DeviceProperty with a fixed layout.
        /// </summary>
        public PatchPanel(SYDALIX.Common.InterfaceCommon.ICommon interactSys, MainWindow owner)
        {
            InitializeComponent();
            DataContext = this;
            emptyListPatch = new List<PatchRows>();
            // Placeholders are bound before any unit is read, so the grid shows empty slots; their
            // Index runs from 0 to 15.
            for (int i = 0; i < 16; i++)
            {
                PatchRows row = new PatchRows(EffectPanel.ListEffect);
                row.Index = i;
                emptyListPatch.Add(row);
            }
            dgPatchClient.ItemsSource = emptyListPatch;
            stopwatch = Stopwatch.StartNew();

            try
            {
                // Captured here, so the panel must be built on the UI thread for this to be the
                // dispatcher's context.
                _uiContext = SynchronizationContext.Current;

                // Must stay before the SelectedItemChanged subscription below, so the
                // multi-selection set is updated before TvPatchBackup_OnSelectionChanged reads it.
                StaticMethod.AllowMultiSelection(tvPatchBackup);
                tvPatchBackup.SelectedItemChanged += TvPatchBackup_OnSelectionChanged;

                _interactSys = interactSys;
                _interactSys.PatchDataChanged += OnPatchDataChanged;
                _interactSys.RestoreEnded += OnRestoreEnded;

                // Because true is listed as an instant value, the start of a sync blocks the panel
                // without waiting. Other values go through the delay set here, and repeated values
                // are not passed on.
                _syncChangeNotifier = new DelayedChangeNotifier<bool>();
                _syncChangeNotifier.WaitTime = 1000;
                _syncChangeNotifier.MaxWaitTime = 10000;
                _syncChangeNotifier.NotifyOnChangeOnly = true;
                _syncChangeNotifier.InstantNotifyValues.Add(true);
                _property.SynchronizationChange += new DeviceProperty.SynchronizationHandler(_syncChangeNotifier.Change);
                _syncChangeNotifier.Changed += OnSynchronizationChanged;

                _window = owner;
                // The simulated layout gives 4 patches per bank and 8 per group, so LoadDevice
                // works out 2 banks per group. Its total of 200 is replaced by the dump's file
                // count when that folder holds any files.
                if (!TextConst.IsRealDevice)
                { // If use mini device
                    _property.ComDeviceID = 0x6E;
                    _property.ComDeviceIDFull = 0x6E0000;
                    _property.PtcTotalNumberOfPatches = 200;
                    _property.PtcNumberOfPatchesInABank = 4;
                    _property.PtcNumberOfPatchesInAGroup = 8;
                    _property.PtcPatchDispFormat1000 = 1;
                    _property.PtcPatchDispFormat0100 = 1;
                    _property.PtcPatchDispFormat0010 = 1;
                    _property.PtcPatchDispFormat0001 = 1;
                    _property.PtcBankDispFormat0001 = 1;
                    _property.PtcBankDispFormat0010 = 1;
                    _property.PtcBankDispFormat0100 = 1;
                    _property.PtcBankDispFormat1000 = 1;
                    _property.PtcGroupDispFormat1000 = 1;
                    _property.PtcGroupDispFormat0100 = 1;
                    _property.PtcGroupDispFormat0010 = 1;
                    _property.PtcGroupDispFormat0001 = 1;
                    _property.PtcGroupDispText = new List<GroupDispText>()
                    {
                        new GroupDispText(){ GroupDispTextNo1 = 0x49, GroupDispTextNo2 = 0x55, GroupDispTextNo3 = 0x47, GroupDispTextNo4 = 0x00 },
                        new GroupDispText(){GroupDispTextNo1 = 0x4B, GroupDispTextNo2 = 0x53, GroupDispTextNo3 = 0x47, GroupDispTextNo4 = 0x00},
                        new GroupDispText(){GroupDispTextNo1 = 0x52, GroupDispTextNo2 = 0x41, GroupDispTextNo3 = 0x54, GroupDispTextNo4 = 0x47 },
                        new GroupDispText(){GroupDispTextNo1 = 0x53, GroupDispTextNo2 = 0x53, GroupDispTextNo3 = 0x41, GroupDispTextNo4 = 0x42 },
                        new GroupDispText(){GroupDispTextNo1 = 0x48, GroupDispTextNo2 = 0x41, GroupDispTextNo3 = 0x4C, GroupDispTextNo4 = 0x42 }
                    };
                    _property.PtcSupportGen = 1;
                    _property.PtcSupportRegion = 1;
                    _property.PtcUseUnitNum = 10;
                    _property.PatchDispMode = 0x2;
                }
            }
            catch (Exception ex)
            {
                HandleCommonException(ex, true);
            }
        }
        #endregion


        /// <summary>
        /// Composition start and update are attached events of TextCompositionManager, so they are
        /// hooked here when the box loads.
        /// </summary>
        private void txtComment_Loaded( object sender, RoutedEventArgs e )
        {
            var textBox = sender as TextBox;
            if ( textBox != null )
            {
                TextCompositionManager.AddPreviewTextInputHandler( textBox, txtComment_PreviewTextInput );
                TextCompositionManager.AddPreviewTextInputStartHandler( textBox, txtComment_PreviewTextInputStart );
                TextCompositionManager.AddPreviewTextInputUpdateHandler( textBox, txtComment_PreviewTextInputUpdate );
            }
        }

        /// <summary>
        /// imeActive is true from the start of a composition until it ends in text or is emptied.
        /// </summary>
        private void txtComment_PreviewTextInputStart( object sender, TextCompositionEventArgs e )
        {
            lock ( imeLock ) {
                imeActive = true;
            }
        }

        /// <summary>
        /// An empty composition string means nothing is being composed any more.
        /// </summary>
        private void txtComment_PreviewTextInputUpdate( object sender, TextCompositionEventArgs e )
        {
            lock ( imeLock ) {
                if ( e.TextComposition.CompositionText.Length == 0 ) {
                    imeActive = false;
                }
            }
        }

        private void txtComment_PreviewTextInput( object sender, TextCompositionEventArgs e )
        {
            lock ( imeLock ) {
                imeActive = false;
            }
        }

        #region Event

        private void Dg_PreviewKeyDown( object sender, KeyEventArgs e )
        {
        }

        private void Dg_RowSelected( object sender, RoutedEventArgs e )
        {
            // The lock is held only to read Synchronizing; during a sync, a selection neither ends
            // an edit nor sends a row.
            lock ( _property.patchLock ) {
                if ( _property.Synchronizing ) {
                    return;
                }
            }
            // Another row chosen while a cell is edited ends the edit, as Tab does.
            if ( IsTextChange )
            {
                ListEndChangeText( _cellIndex, true, true );
            }
            // Only a press on a row sends it: the rows that a move, a copy or an undo selects are
            // not sent (IsDragPatchRow is set from the press on a row until its release or drag).
            if ( !IsDragPatchRow || Mouse.LeftButton != MouseButtonState.Pressed )
            {
                return;
            }
            // Sent once the grid has settled its selection, so a click that replaces a selection
            // counts one row.
            var row = ( sender as DataGridRow )?.Item as PatchRows;
            Dispatcher.BeginInvoke( new Action( () => SelectRow( row ) ), DispatcherPriority.Background );
        }

        private void Dg_RowDoubleClick( object sender, MouseButtonEventArgs e )
        {
            lock ( _property.patchLock ) {
                if ( _property.Synchronizing ) {
                    return;
                }
            }
            var row = ( sender as DataGridRow )?.Item as PatchRows;
            // Placeholder rows, a busy panel or a missing unit open nothing.
            if ( row == null || row.IsEmpty || NoAction || !_property.IsConnected )
            {
                return;
            }
            // The first click of the double-click may have started an inline edit; the dialog
            // takes over from it.
            ListEndChangeText( _cellIndex, false, true );
            e.Handled = true;
            // The dialog is modal, so the handler returns only once it closes.
            new PatchPropertyDialog( row, this, _interactSys ) { Owner = _window }.ShowDialog();
        }

        /// <summary>
        /// Outside an edit, arrows, Return and Tab are swallowed, so the keyboard never moves the
        /// selection and never sends a row, while F2 edits the current cell. In an edit, Return
        /// commits the name (or the comment, with Ctrl), Tab commits the name, and Escape discards.
        /// </summary>
        private void DgPatchClient_OnPreviewKeyDown( object sender, KeyEventArgs e )
        {
            if ( NoAction || !_property.IsConnected ) {
                e.Handled = true;
                return;
            }
            PatchRows patch = dgPatchClient.CurrentItem as PatchRows;
            if ( !IsTextChange ) {
                if ( e.Key == Key.Up || e.Key == Key.Down || e.Key == Key.Return ) {
                    e.Handled = true;
                    return;
                }
                if ( new[] {Key.Tab, Key.Left, Key.Right}.Contains( e.Key ) ) {
                    e.Handled = true;
                    return;
                }
                if ( e.Key == Key.F2 && patch != null ) {
                    e.Handled = true;
                    ListStartChangeText();
                    return;
                }
            } else {
                // These commit paths return without setting Handled, so the key still reaches the
                // grid after the edit has ended.
                if ( e.Key == Key.Return ) {
                    if ( CtrlPressed || _cellIndex == 1 ) {
                        if ( patch != null ) {
                            ListEndChangeText( _cellIndex, true, true );
                            return;
                        }
                    }
                }

                if ( e.Key == Key.Tab && _cellIndex == 1 ) {
                    ListEndChangeText( _cellIndex, true, true );
                    return;
                }
                if ( e.Key == Key.Escape ) {
                    ListEndChangeText( _cellIndex, false, true );
                }
            }
        }

        /// <summary>
        /// When nothing in the grid has focus, the press gives focus to the grid so its key
        /// handling applies.
        /// </summary>
        private void dgPatchClient_PreviewMouseDown( object sender, MouseButtonEventArgs e )
        {
            if ( NoAction || !_property.IsConnected ) {
                e.Handled = true;
                return;
            }
            lock ( _property.patchLock ) {
                if ( StaticMethod.GetFocusedElement(dgPatchClient) == null )
                {
                    isClickOnList = true;
                    dgPatchClient.Focus();
                }
            }
            SwitchBackupRestore();
        }

        /// <summary>
        /// Row handlers mark drag-over as handled, so this runs only over space outside the rows,
        /// where nothing may be dropped.
        /// </summary>
        private void dgPatchClient_DragOver( object sender, DragEventArgs e )
        {
            if ( NoAction || !_property.IsConnected ) {
                FunctionCommons.LogDebugFormat("DRAG FORBID: {0} {1} {2} {3} {4}", _noAction, loadingList,
                    ListPatch == null || !(ListPatch.Count > 0), poolLoaded, _property.IsConnected);
                e.Handled = true;
                e.Effects = DragDropEffects.None;
                return;
            }
            e.Effects = DragDropEffects.None;
        }

        /// <summary>
        /// Scrolling runs at the preview stage, so it works over rows and gaps alike, even while
        /// the drop itself is refused.
        /// </summary>
        private void dgPatchClient_PreviewDragOver( object sender, DragEventArgs e )
        {
            if ( NoAction || !_property.IsConnected ) {
                FunctionCommons.LogDebugFormat("DRAG FORBID: {0} {1} {2} {3} {4}", _noAction, loadingList,
                    ListPatch == null || !(ListPatch.Count > 0), poolLoaded, _property.IsConnected);
                e.Handled = true;
                e.Effects = DragDropEffects.None;
            }
            try
            {
                OnDragScroll(sender, e);
            }
            catch (Exception ex)
            {
                FunctionCommons.LogError(ex);
            }
        }

        /// <summary>
        /// Refuses a drop while the panel is busy or no unit is connected.
        /// </summary>
        private void dgPatchClient_Drop( object sender, DragEventArgs e )
        {
            if ( NoAction || !_property.IsConnected ) {
                e.Handled = true;
                e.Effects = DragDropEffects.None;
            }
        }

        #endregion Event

        /// <summary>
        /// Resets every row shown, placeholders included.
        /// </summary>
        private void dgPatchClient_ClearHighlight()
        {
            foreach ( PatchRows row in dgPatchClient.Items.Cast<PatchRows>() ) {
                row.Highlight = Highlight.None;
            }
        }

        /// <summary>
        /// Starts a drag of the selected rows as files copied into the list's temp folder; that
        /// folder is how DragGetSource later knows the drag came from the list. _firstIndexDrag
        /// marks where the run starts.
        /// </summary>
        private void ListStartDrag()
        {
            _firstIndexDrag = -1;
            int count = dgPatchClient.SelectedItems.Count;
            DataObject data = null;
            string[] fileNames = null;
            if(count > 1)
            {
                // Several rows go into one new "New Patch Group" folder stamped to the second, one
                // file per row, named "0 - name.zptc", "1 - name.zptc" and so on in row order.
                // GetFileIndex then keeps their order, and PoolInsert can turn the folder into a
                // group.
                var selectedPatch = dgPatchClient.SelectedItems.Cast<PatchRows>().OrderBy(row => row.Index);
                _firstIndexDrag = selectedPatch.First().Index;
                StringBuilder sb = new StringBuilder("New Patch Group ");
                sb.Append( DateTime.Now.ToString( " yyyyMMdd HH-mm-ss" ) );
                DirectoryInfo directory = Directory.CreateDirectory( Path.Combine(TextConst.fldTmpPtcList, sb.ToString() ) );
                // Emptied in case an earlier drag in the same second left files under the same
                // name.
                FunctionCommons.Empty( directory );
                int fileIndex = 0;
                foreach ( PatchRows os in selectedPatch ) {
                    // A selection that reaches beyond count rows from its first row is not one
                    // run. Rows 3, 4 and 6 give 3 + 3 <= 6, so the start becomes -1; rows 3, 4 and
                    // 5 keep 3.
                    if ( !Configuration.AllowNonContinuousSortList && _firstIndexDrag + count <= dgPatchClient.Items.IndexOf( os ) )
                        _firstIndexDrag = -1;
                    sb.Length = 0;
                    sb.Append( fileIndex++ );
                    sb.Append( " - " );
                    sb.Append(FunctionCommons.RemoveIllegalFilenameChars(os.PatchName));
                    sb.Append( ".zptc" );
                    FileInfo sourceFileName = new FileInfo( os.Path );
                    string destFileName = Path.Combine( directory.FullName, sb.ToString() );
                    FunctionCommons.SafeCopyFile( sourceFileName.FullName, destFileName, true );
                }
                fileNames = new [] {directory.FullName};
            }
            else if(count > 0)
            {
                // A single row is copied into the temp folder root under its patch name.
                var allItems = dgPatchClient.Items;
                _firstIndexDrag = allItems.IndexOf( dgPatchClient.SelectedItems.OfType<PatchRows>().OrderBy( item => allItems.IndexOf( item ) ).FirstOrDefault() );
                // Copies the selected file(s) to a temp directory
                System.IO.Directory.CreateDirectory( TextConst.fldTmpPtcList );
                PatchRows patch = (PatchRows)dgPatchClient.SelectedItem;
                FileInfo file = new FileInfo( patch.Path );
                string name = FunctionCommons.RemoveIllegalFilenameChars( patch.PatchName ) + ".zptc";
                var targetFileName = Path.Combine( TextConst.fldTmpPtcList, name );
                try
                {
                    FunctionCommons.SafeCopyFile( patch.Path, targetFileName, true );
                }
                catch (ArgumentException ae)
                {
                    // A patch name that makes an invalid path falls back to PATCH.zptc.
                    FunctionCommons.LogError(ae);
                    name = "PATCH.zptc";
                    targetFileName = Path.Combine(TextConst.fldTmpPtcList, name);
                    FunctionCommons.SafeCopyFile( patch.Path, targetFileName, true );
                }
                fileNames = new[] { targetFileName };
            }

            if ( fileNames != null ) {
                data = new DataObject( DataFormats.FileDrop, fileNames );
                // DoDragDrop blocks until the drop ends, so every drop handler has run before the
                // lines below reset the drag state.
                DragDrop.DoDragDrop( dgPatchClient, data, DragDropEffects.Copy );

                // Clears the data for the next dragging.
                allowDrag = false;
                lastTime = stopwatch.ElapsedMilliseconds;
                dragStartTime = lastTime;
            }
        }

        /// <summary>
        /// Moves a run of count rows starting at fromIndex so it starts at toIndex, by shifting
        /// file paths among the existing row objects rather than moving rows. Each slot about to be
        /// overwritten is saved for undo (ActionType.ListChange), and ListReOrder then gives the
        /// files their slot names. paths must be the run's own paths, read before the call.
        /// </summary>
        private void ListSort( List<string> paths, int fromIndex, int toIndex )
        {
            FunctionCommons.LogDebugMethodStart();
            LoadingList = true;
            var unlocked = false;
            try {
                PatchRows[] listPatchCopy = null;
                lock ( _property.patchLock ) {
                    // The array copy holds the same row objects, so setting Path on it changes the
                    // rows in ListPatch.
                    listPatchCopy = ListPatch.ToArray();
                }
                _undoRedoItems = new List<ItemBackup>();
                var count = paths.Count;
                // Keeps the run inside the list: with 10 rows and a run of 3, a target of 8
                // becomes 7.
                if ( toIndex + count >= this.dgPatchClient.Items.Count ) {
                    toIndex = this.dgPatchClient.Items.Count - count;
                }
                // Moving down (a run of 2 from 2 to 5), slots 2, 3 and 4 take the paths of slots
                // 4, 5 and 6. The loop climbs, so each path is read before it is overwritten;
                // slots 5 and 6 then take the run.
                if ( fromIndex < toIndex ) {
                    for ( int t = fromIndex; t < toIndex; t++ ) {
                        var row = listPatchCopy[t];
                        var f = new FileInfo( row.Path );
                        _undoRedoItems.Add( new UndoRedoItemPatchList {
                            Index = t,
                            Row = (PatchRows)row.Clone(),
                            PathTemp = CopyFileToTemp(row.Path),
                            Path = row.Path
                        } );
                        listPatchCopy[t].Path = listPatchCopy[t + count].Path;
                        FunctionCommons.LogDebugMethod( string.Format("Path at {0}: {1}", t, listPatchCopy[t].Path ) );
                    }
                }
                else if ( fromIndex > toIndex ) {
                    // Moving up (a run of 2 from 5 to 2), the loop descends: slot 6 takes slot 4's
                    // path, 5 takes 3, and 4 takes 2, before slots 2 and 3 take the run.
                    for ( int t = fromIndex + count - 1; t > toIndex + count - 1; t-- ) {
                        var row = listPatchCopy[t];
                        var f = new FileInfo( row.Path );
                        _undoRedoItems.Add( new UndoRedoItemPatchList {
                            Index = t,
                            Row = (PatchRows)row.Clone(),
                            PathTemp = CopyFileToTemp(row.Path),
                            Path = row.Path
                        } );
                        listPatchCopy[t].Path = listPatchCopy[t - count].Path;
                        FunctionCommons.LogDebugMethod( string.Format("Path at {0}: {1}", t, listPatchCopy[t].Path ) );

                    }
                }
                // The run's landing slots are saved for undo, like the shifted ones.
                for ( int t = 0; t < count; t++ ) {
                    var row = listPatchCopy[toIndex + t];
                    var f = new FileInfo( row.Path );
                    _undoRedoItems.Add( new UndoRedoItemPatchList {
                        Index = toIndex + t,
                        Row = (PatchRows)row.Clone(),
                        PathTemp = CopyFileToTemp(row.Path),
                        Path = row.Path
                    } );
                    listPatchCopy[toIndex + t].Path = paths[t];
                }
                // The moved rows are selected at their new place.
                dgPatchClient.UnselectAll();
                for ( int t = 0; t < count; t++ ) {
                    if ( toIndex + t >= dgPatchClient.Items.Count ) {
                        break;
                    }
                    dgPatchClient.SelectedItems.Add( this.dgPatchClient.Items[toIndex + t] );
                }

                if ( _undoRedoItems.Count > 0 ) {
                    _undoRedo.InsertUndo( new List<ItemBackup>(_undoRedoItems), ActionType.ListChange );
                }
                ListReOrder();
                // ListReOrder clears LoadingList in its finally, so the flag is handed on rather
                // than cleared here; only a failure before that point clears it here.
                unlocked = true;
            } finally {
                if (!unlocked)
                    LoadingList = false;
            }
        }

        /// <summary>
        /// Moves any set of rows, in list order, so the first lands at toIndex counted among the
        /// rows that stay. Only slots from the lowest touched to the highest are saved and
        /// rewritten. For rows A to H, moving B and E to 3 rewrites slots 1 to 4 from B C D E to C
        /// D B E, giving A C D B E F G H.
        /// </summary>
        private void ListSort(List<PatchRows> items, int toIndex)
        {
            var perf = new Stopwatch();
            perf.Start();
            LoadingList = true;
            var unlocked = false;
            try {
                var count = items.Count;
                PatchRows[] listPatchCopy = null;
                lock ( _property.patchLock ) {
                    listPatchCopy = ListPatch.ToArray();
                }
                // Positions are looked up by reference in the snapshot; a row that is not in it
                // gives -1.
                var rows = from row in items select Array.IndexOf( listPatchCopy, row );
                var minIndex = rows.Min();
                // The range widens to include the landing slots, on whichever side of the rows
                // they lie.
                if ( minIndex > toIndex ) {
                    minIndex = toIndex;
                }
                var maxIndex = rows.Max();
                if ( maxIndex < toIndex + count - 1 ) {
                    maxIndex = toIndex + count - 1;
                }
                var undoRedoItems = new List<ItemBackup>();
                for ( int t = minIndex; t <= maxIndex; t++ ) {
                    var row = listPatchCopy[t];
                    undoRedoItems.Add( new UndoRedoItemPatchList {
                        Index = t,
                        Row = (PatchRows)row.Clone(),
                        PathTemp = CopyFileToTemp(row.Path),
                        Path = row.Path
                    } );
                }
                if ( undoRedoItems.Count > 0 ) {
                    _undoRedo.InsertUndo( undoRedoItems, ActionType.ListChange );
                }

                // The staying rows' paths, with the moved paths spliced in at toIndex, give each
                // slot's new path.
                var pathList = listPatchCopy.Except( items ).Select( row => row.Path ).ToList();
                pathList.InsertRange( toIndex, items.Select( row => row.Path ) );
                for ( int t = minIndex; t <= maxIndex; t++ ) {
                    listPatchCopy[t].Path = pathList[t];
                }

                // Only the touched range is renamed, and each file in it is backed up first
                // (ListReOrder(int, int)).
                ListReOrder( minIndex, maxIndex );
                // The next grid refresh replaces the rows, so the moved rows are reselected from a
                // one-time handler. It removes itself and sets Handled to take over from the
                // default reselection.
                EventHandler<CustomEventArgs> onUIRefreshed = null;
                onUIRefreshed = ( s, e ) => {
                    try {
                        ListRefreshUIExecuted -= onUIRefreshed;
                        this.dgPatchClient.UnselectAll();
                        for ( int t = 0; t < count; t++ ) {
                            if ( toIndex + t >= dgPatchClient.Items.Count ) {
                                break;
                            }
                            this.dgPatchClient.SelectedItems.Add( this.dgPatchClient.Items[toIndex + t] );
                        }
                        UpdateDatagridFocus( this.dgPatchClient );
                        e.Handled = true;
                    } catch ( Exception ex ) {
                        FunctionCommons.LogError( ex );
                    }
                };
                ListRefreshUIExecuted += onUIRefreshed;

                unlocked = true;
            } finally {
                if (!unlocked)
                    LoadingList = false;
                perf.Stop();
                FunctionCommons.LogDebugMethod( string.Format("Sorted patch in: {0}", perf.ElapsedMilliseconds ) );
            }
        }


        /// <summary>
        /// Copies backup files over the slot files in order from slot 0, up to the smaller of the
        /// list size and the file count. With 20 slots, 25 files restore 20; 5 files restore slots
        /// 0 to 4 and leave the rest. The panel stays blocked until OnRestoreEnded.
        /// </summary>
        private void ListRestoreAll( List<string> paths )
        {
            // The flags have been read into paths; cleared first so an early return leaves none
            // for a later drag.
            this._compatibilities = null;
            // A busy panel ignores the request; the flags have been cleared either way.
            if ( NoAction ) {
                return;
            }
            if(paths == null || paths.Count <= 0)
            {
                return;
            }
            // Blocked before any file is queued; OnRestoreEnded unblocks the panel.
            this.NoAction = true;
            EnableBackupRestore( true );
            FileInfo _objFile = null;
            string _destinationPath = "";
            int max = 0;
            PatchRows[] listPatchCopy = null;

            this.dgPatchClient.UnselectAll();
            lock ( _property.patchLock ) {
                max = ListPatch.Count;
                listPatchCopy = ListPatch.ToArray();
            }
            if ( max > paths.Count ){
                max = paths.Count;
            }

            string[] tmpPaths = new string[max];
            var pathsDic = new Dictionary<string, string>();
            restoreCounter = 0;
            // Each file takes the name of the slot file at its position, placed in
            // FolderPatchEffect; the dictionary maps that target to its backup source.
            foreach ( string path in paths ) {
                _objFile = new FileInfo( listPatchCopy[restoreCounter].Path );
                _destinationPath = Path.Combine( TextConst.FolderPatchEffect, _objFile.Name );
                pathsDic[_destinationPath] = path;
                tmpPaths[restoreCounter++] = _destinationPath;
                if(restoreCounter >= max)
                {
                    break;
                }
            }
            var restoredPaths = new string[restoreCounter];
            Array.Copy( tmpPaths, restoredPaths, restoreCounter );
            // The unit is told which files to expect, along with the backup's full count, and to
            // start a multi-patch dump. This happens before the undo copies are made and the files
            // are copied.
            _interactSys.AddRestoreFiles( restoredPaths, totalFileBackup );
            _interactSys.StartMultiPatchDump();
            {
                var undoRedoItems = new List<ItemBackup>();

                {
                    // Each slot about to be overwritten is saved first; undo entries and temp
                    // copies cover slots 0 to max - 1.
                    for(int t = 0; t < max; t++)
                    {
                        var row = listPatchCopy[t];
                        _objFile = new FileInfo( row.Path );
                        undoRedoItems.Add( new UndoRedoItemPatchList {
                            Index = t,
                            Row = (PatchRows)row.Clone(),
                            PathTemp = CopyFileToTemp(row.Path),
                            Path = row.Path

                        } );
                    }
                    if ( undoRedoItems.Count > 0 ) {
                        _undoRedo.InsertUndo( new List<ItemBackup>(undoRedoItems), ActionType.ListChange );
                    }

                    foreach ( var pair in pathsDic ) {
                        FunctionCommons.SafeCopyFile( pair.Value, pair.Key, true );
                    }
                }
            }
        }

        /// <summary>
        /// Copies files over the slots from toIndex on, one slot per file, with a ListChange undo
        /// step saving each slot first. Incompatible files are dropped and the rest are cut to fit:
        /// with 10 rows, a toIndex of 8 and 5 files, the first 2 are kept (RemoveRange(2, 3)).
        /// </summary>
        private void ListInsert( List<string> paths, int toIndex )
        {
            FileInfo _objFile = null;
            string _destinationPath = "";
            int max = toIndex;
            var undoRedoItems = new List< ItemBackup>(paths.Count);
            paths = paths.Where(path => !IsIncompatible(path)).ToList();
            // Ignore paths, the list of path will put the end of list
            var count = dgPatchClient.Items.Count;
            if(toIndex + paths.Count > count)
            {
                paths.RemoveRange(count - toIndex, toIndex + paths.Count - count);
            }
            // Be prepared for sending multiple dumps
            if(paths.Count > 1)
                _interactSys.StartMultiPatchDump();

            // The target slots are selected before their files are written.
            dgPatchClient.UnselectAll();
            var itemsInList = dgPatchClient.Items;
            for (int t = 0; t < paths.Count; t++)
            {
                dgPatchClient.SelectedItems.Add(itemsInList[t + toIndex]);
            }
            // max walks the slots from toIndex, and the loop stops at the list's end.
            foreach ( string path in paths ) {
                if (!IsIncompatible(path))
                {
                    var patch = ListPatch[max];
                    _objFile = new FileInfo( patch.Path );
                    _destinationPath = Path.Combine( TextConst.FolderPatchEffect, _objFile.Name );

                    undoRedoItems.Add( new UndoRedoItemPatchList {
                        Index = max,
                        Row = (PatchRows)patch.Clone(),
                        PathTemp = CopyFileToTemp(patch.Path),
                        Path = patch.Path
                    } );

                    // Written under the slot's own file name in FolderPatchEffect, overwriting it.
                    FunctionCommons.SafeCopyFile( path, _destinationPath, true );
                    max++;
                    if ( max >= ListPatch.Count ) {
                        break;
                    }
                }
            }
            if(undoRedoItems.Count > 0)
                _undoRedo.InsertUndo(new List<ItemBackup>(undoRedoItems), ActionType.ListChange);
        }

        /// <summary>
        /// Starts an edit of the name (index 1) or the comment (index 2), only on a selected row
        /// and only when no local multi-selection is held.
        /// </summary>
        private void ChangePatchnameOrComment( object sender, int index )
        {
            try {
                DataGridCell cell = sender as DataGridCell;
                DataGridRow ItemRow = DataGridRow.GetRowContainingElement( cell );
                if ( ItemRow == null ) {
                    return;
                }
                if ( ItemRow.IsSelected && _listPatchLocalSelect.Count == 0 ) {
                    _cellIndex = index;
                    ListStartChangeText();
                }
            } catch ( Exception ex ) {
                HandleCommonException( ex );
            }
        }

        private void ListStartChangeText( string newText = null )
        {
            // Don't start if there is no valid line to change
            if ( IsTextChange || _textBoxChangeText != null || _changeRow != null ||
                 ( dgPatchClient.CurrentColumn == null && _cellIndex == -1 ) ||
                 ( dgPatchClient.CurrentItem == null ) ) {
                return;
            }
            // CellClick and ChangePatchnameOrComment may have set the column already; otherwise
            // the grid's current column decides.
            if ( _cellIndex == -1 ) {
                _cellIndex = dgPatchClient.CurrentColumn.DisplayIndex;
            }
            // Only display column 1 (name) and display column 2 (comment) are editable. Any other
            // column aborts and resets `_cellIndex` to -1, as does an empty row.
            if ( _cellIndex != 1 && _cellIndex != 2 ) {
                _cellIndex = -1;
                return;
            }
            _patchRows = dgPatchClient.CurrentItem as PatchRows;
            if ( _patchRows != null && _patchRows.IsEmpty ) {
                _cellIndex = -1;
                return;
            }
            try {
                _pathChange = ( (PatchRows)dgPatchClient.CurrentItem ).Path;
                String textBoxName = _cellIndex == 1
                    ? "txtPatchName"
                    : "txtComment";
                // When the current row has no container, for instance when it is scrolled out of
                // view, the selected row is tried instead.
                DataGridRow ItemRow = dgPatchClient.ItemContainerGenerator.ContainerFromItem( _patchRows ) as DataGridRow;
                if ( ItemRow == null && dgPatchClient.SelectedItem != null ) {
                    _patchRows = dgPatchClient.SelectedItem as PatchRows;
                    if ( _patchRows != null )
                        ItemRow = dgPatchClient.ItemContainerGenerator.ContainerFromItem( _patchRows ) as DataGridRow;
                }

                DataGridCell cell = null;
                if ( ItemRow != null ) {
                    // The editable text box is found by name in the row's visual tree, then its
                    // cell is found by walking up the visual parents.
                    _textBoxChangeText = StaticMethod.FindChild<TextBox>( ItemRow, textBoxName );
                    if(_textBoxChangeText != null)
                    {
                        System.Windows.DependencyObject parentObject = System.Windows.Media.VisualTreeHelper.GetParent(_textBoxChangeText);
                        while(parentObject != null && !(parentObject is DataGridCell))
                        {
                            parentObject = System.Windows.Media.VisualTreeHelper.GetParent(parentObject);
                        }
                        cell = parentObject as DataGridCell;
                    }
                }
                // Editing turns the cell white with black text and selects all of it. The finally
                // below leaves the edit state set only when this block ran.
                if ( _textBoxChangeText != null && cell != null ) {
                    cell.Background = Brushes.White;
                    ItemRow.Opacity = 1;
                    _oldText = _textBoxChangeText.Text;
                    _changeRow = _patchRows;
                    _textBoxChangeText.IsReadOnly = false;
                    _textBoxChangeText.IsHitTestVisible = true;
                    _textBoxChangeText.Foreground = Brushes.Black;
                    _textBoxChangeText.Focus();
                    _textBoxChangeText.SelectAll();
                    Keyboard.Focus( _textBoxChangeText );
                    IsTextChange = true;
                    EnableBackupRestore( true );
                }
            } catch ( Exception ex ) {
                FunctionCommons.LogError( ex );
                // A failure after the box was found drops the link to the unit.
                if ( _textBoxChangeText != null ) {
                    _interactSys.DisconnectDevice();
                }
                IsTextChange = false;
            } finally {
                // Any path that did not reach the edit state clears every edit field, so the next
                // start is not blocked.
                if ( !IsTextChange ) {
                    _textBoxChangeText = null;
                    _cellIndex = -1;
                    _pathChange = null;
                    _changeRow = null;
                }
            }
        }

        /// <summary>
        /// Ends a cell edit; type is the column (1 name, 2 comment). With change, a new, valid text
        /// is written into a temp copy of the row's file through the device interface, then copied
        /// to the slot's file name in FolderPatchEffect, and an undo step saves the row first.
        /// Returns the text in the box.
        /// </summary>
        private string ListEndChangeText(int type, bool change = true, bool refresh = true)
        {
            // check empty text
            bool isChanged = false;
            string newText = _textBoxChangeText != null ? _textBoxChangeText.Text : "";

            try
            {
                // Not editing, unchanged text or a false change all return at once. The finally
                // still closes the edit and, without change, puts the old text back.
                if (!IsTextChange || _textBoxChangeText == null || _changeRow == null
                    || newText.Equals(_oldText) || !change)
                    return newText;

                isChanged = true;
                // A comment also needs the row's file path.
                if (type == 2)
                {
                    if (string.IsNullOrEmpty(_pathChange))
                    {
                        isChanged = false;
                    }
                    ValidationError commentError = FunctionCommons.ValidateComment(newText);
                    // Only these two results are accepted, so an empty or all-blank comment is
                    // allowed. A patch name must come back as ValidPatchName.
                    if (commentError != ValidationError.ValidComment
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
                    isChanged = val == ValidationError.ValidPatchName;
                    if (!isChanged)
                    {
                        ShowError(dict["InvalidGroupName"].ToString());
                    }
                }

                // save backup before change
                if (isChanged)
                {
                    // The row is saved together with the language shown, since a comment is kept
                    // per language (ListLoad reads the English or the Japanese text).
                    _undoRedoItems = new List<ItemBackup>();
                    _undoRedoItems.Add(new UndoRedoItemPatchList { Index = _changeRow.Index, Row = (PatchRows)_changeRow.Clone(), IsEnglish = !FunctionCommons.IsJpLangCurrent() });
                    if (_undoRedoItems.Count > 0)
                    {
                        _undoRedo.InsertUndo(new List<ItemBackup>(_undoRedoItems), ActionType.ListChange);
                    }
                }

                newText = _textBoxChangeText.Text;
                var fi = new FileInfo(_pathChange);

                // copy patch file to a temp folder
                string tempPath = CopyFileToTemp(fi.FullName);
                // The edited copy is written under the slot's own file name in FolderPatchEffect.
                string writePath = Path.Combine(TextConst.FolderPatchEffect, fi.Name);
                fi.CopyTo(tempPath, true);
                switch (type)
                {
                    case 2: // Comment
                        if (isChanged)
                        {
                            bool isEn = !FunctionCommons.IsJpLangCurrent();
                            try
                            {
                                // A failed write drops the link and rethrows; the outer catch logs
                                // it, and the finally closes the edit.
                                _interactSys.UpdatePatchComment(tempPath, newText, isEn);
                            }
                            catch (Exception ex)
                            {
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
                    // Queued at Background, so the copy runs after the edit has closed; a failure
                    // here drops the link.
                    try
                    {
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
                // Errors are only logged; the edit still closes in the finally.
                FunctionCommons.LogError(ex, 1);
            }
            finally
            {
                // Runs only when an edit was open, whatever happened above.
                if (IsTextChange && _changeRow != null)
                {
                    _pathChange = "";
                    IsTextChange = false;

                    // refresh is false when ListRefreshUIExecute ends the edit, since the row
                    // containers are about to be replaced.
                    if (refresh)
                    {
                        _textBoxChangeText.IsReadOnly = true;
                        _textBoxChangeText.IsHitTestVisible = false;
                        _textBoxChangeText.Select(0, 0);

                        var cell = _textBoxChangeText.GetAncestor<DataGridCell>();

                        if (cell != null && cell.GetFocusedElement() != null) cell.Focus();
                        if (!change) _textBoxChangeText.Text = _oldText;

                        _textBoxChangeText.Foreground = Brushes.White;
                        if (cell != null)
                        {
                            // The cell gets back its row colour: the name cell takes the row's
                            // display colour, and the comment cell its comment colour.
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
        /// Rebuilds ListPatch from the dump folder, one row per file in number order. It runs on
        /// the LoadDataPatchList thread and leaves the grid work to ListRefreshUI. A file count
        /// that differs from the unit's slot count drops the link.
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

                    // Without a unit or a layout the list stays empty; the finally still refreshes
                    // the grid and clears Synchronizing.
                    if (!_property.IsConnected || !indexer.IsLoaded)
                    {
                        return;
                    }

                    List<FileInfo> files = Directory.GetFiles(TextConst.folderPatchDump, "*.zptc").Select(fn => new FileInfo(fn)).ToList();
                    // Sorted by the number before the first dash; int.Parse accepts the trailing
                    // space in "12 - Name.zptc". A pair with a name that cannot be parsed compares
                    // as equal.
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
                    // Simulated mode reads the layout here, sizing it to the dump's file count.
                    // LoadDevice takes patchLock again, which is re-entrant.
                    if (!TextConst.IsRealDevice) LoadDevice();

                    // With a layout of 200 slots, both 199 and 201 files drop the link and leave
                    // the list empty.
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

                        // A file that does not parse to a named patch still gets a row, with an
                        // empty name and comment.
                        if (p != null && !string.IsNullOrEmpty(p.PatchNameStr))
                        {
                            if (FunctionCommons.IsJpLangCurrent()) comment = p.TextCkJpStr;
                            else comment = p.TextCkEnStr;
                            name = p.PatchNameStr;
                        }
                        // Each row keeps its position as Index and takes the slot label from the
                        // layout.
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
                // Runs after every path, early returns included, so the grid is refreshed, a new
                // load can start and the sync flag is cleared.
                ListRefreshUI();
                LoadDataPatchList = null;
                _property.Synchronizing = false;
                watch.Stop();
                FunctionCommons.LogDebugMethod("Time taken: " + watch.ElapsedMilliseconds, 1);
            }
        }
        /// <summary>
        /// Moves every row's patch file, named or nameless, to the file name for its current list
        /// position. It goes through a TempData copy so that files which swap places are not
        /// overwritten before they have been read.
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
                    // Every dump file is copied to TempData first, so a file whose slot is taken
                    // by another row can still be read after that slot is rewritten.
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
                        fi = new FileInfo(ListPatch[i].Path);
                        int dataFileIndex = -1;
                        // The slot number is the first word of the file name ("5 - A.zptc" gives
                        // 5). A file outside the dump folder, or one without a number, is also
                        // copied into TempData and counts as out of place.
                        if (!fi.FullName.Contains(TextConst.folderPatchDump) || !int.TryParse(fi.Name.Split()[0].Trim(), out dataFileIndex))
                        {
                            dataFileIndex = -1;
                            FunctionCommons.SafeCopyFile(fi.FullName, Path.Combine(tempDir, fi.Name), false);
                        }
                        // A file already named for its slot is left alone. Any other is copied
                        // from TempData to the slot's name in FolderPatchEffect, and the row's
                        // path is pointed at that name in the dump folder. When rows 0 and 1 are
                        // swapped, both files come from TempData, so neither is lost.
                        if (File.Exists(Path.Combine(tempDir, fi.Name)) && dataFileIndex != i)
                        {
                            var newFileName = _interactSys.GetPatchFileName(dirPatch, Convert.ToUInt32(i));
                            var newDataPath = Path.Combine(TextConst.FolderPatchEffect, newFileName);
                            FunctionCommons.LogDebugMethod("Move file " + Path.Combine(tempDir, fi.Name) + " to " + newDataPath, 1);
                            FunctionCommons.SafeCopyFile(Path.Combine(tempDir, fi.Name), newDataPath, true);

                            ListPatch[i].Path = Path.Combine(TextConst.folderPatchDump, newFileName);
                        }
                        else if (!File.Exists(Path.Combine(tempDir, fi.Name)))
                        {
                            // A row whose file is in neither location stops the reorder.
                            // Rows before it have already been moved.
                            throw new FileNotFoundException();
                        }
                    }

                    // TempData is emptied only after the whole list has gone through; a throw
                    // leaves it behind for the next call, which deletes it first.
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
                LogProvider.Instance.WriteLog("ReOrderPatchList end", LogLevels.INFO, 2);
            }
        }
        /// <summary>
        /// Renames only slots fromIndex to toIndex to their slot names, which is the range
        /// ListSort(List, int) has rewritten.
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
                    // All files in the range are backed up before any copy, so rows that swap
                    // places within the range read their old files.
                    Directory.CreateDirectory(tempDir);

                    FileInfo fi = null;
                    var dirPatch = Directory.CreateDirectory(TextConst.folderPatchDump);
                    var lstBackupMove = new Dictionary<string, string>();
                    var newPaths = new List<string>();
                    for (int i = fromIndex; i <= toIndex; i++)
                    {
                        fi = new FileInfo(ListPatch[i].Path);
                        //Backup Patch to temp folder
                        FunctionCommons.SafeCopyFile(fi.FullName, Path.Combine(tempDir, fi.Name), false);
                        var newFileName = _interactSys.GetPatchFileName(dirPatch, Convert.ToUInt32(i));
                        var newDataPath = Path.Combine(TextConst.FolderPatchEffect, newFileName);
                        FunctionCommons.LogDebugMethod("Move file " + Path.Combine(tempDir, fi.Name) + " to " + newDataPath, 1);

                        // Add throws on a repeated key. Two rows in the range with the same file
                        // name stop the call before anything is copied, and the rows keep their
                        // paths.
                        lstBackupMove.Add(Path.Combine(tempDir, fi.Name), newDataPath);

                        // The new path is the slot's dump file, "i - slot.zptc", the name the
                        // device service writes the dump back under. Rows take it only once the
                        // copies have run, so a failure before then leaves them on their files.
                        newPaths.Add(Path.Combine(TextConst.folderPatchDump, newFileName));
                    }

                    //Process all step to setup dump data from device list
                    _interactSys.StartMultiPatchDump();

                    // The copies run only after StartMultiPatchDump.
                    foreach (var fileMove in lstBackupMove)
                    {
                        FunctionCommons.SafeCopyFile(fileMove.Key, fileMove.Value, true);
                    }
                    for (int i = fromIndex; i <= toIndex; i++)
                    {
                        ListPatch[i].Path = newPaths[i - fromIndex];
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
                LogProvider.Instance.WriteLog("ReOrderPatchList end", LogLevels.INFO, 2);
            }
        }

        /// <summary>
        /// The grid may only be touched on its dispatcher thread. From any other thread the refresh
        /// is queued, and this returns before it runs.
        /// </summary>
        private void ListRefreshUI()
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(ListRefreshUIExecute));
            }
            else
            {
                ListRefreshUIExecute();
            }
        }

        /// <summary>
        /// Rebinds the grid to a fresh copy of ListPatch, keeping focus, the last clicked row and
        /// the selection by position, then clears LoadingList.
        /// </summary>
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

                    // A copy is bound, so later changes to ListPatch do not reach the grid until
                    // the next refresh.
                    if (ListPatch.Count > 0)
                    {
                        dgPatchClient.ItemsSource = new List<PatchRows>(ListPatch);
                    }
                    else
                    {
                        dgPatchClient.ItemsSource = emptyListPatch;
                        beforeRefreshSelectedIndices.Clear();
                    }
                }

                if (startElement != null) dgPatchClient.Focus();

                if (position >= 0 && position < dgPatchClient.Items.Count)
                    lastClickedRow = dgPatchClient.Items[position] as PatchRows;

                // A ListRefreshUIExecuted handler that sets Handled takes over the selection, and
                // the restore and focus steps below are skipped; the finally still runs.
                var bl = customEventHandler;
                if (bl != null)
                {
                    var ce = new CustomEventArgs();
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
                        if (selectedRow >= 0 && selectedRow < dgPatchClient.Items.Count)
                            dgPatchClient.SelectedItems.Add(dgPatchClient.Items[selectedRow]);
                    }
                }

                // Moves the current cell to the first selected row without taking keyboard focus.
                UpdateDatagridFocus(dgPatchClient, false);
            }
            catch (Exception ex)
            {
                HandleCommonException(ex);
            }
            finally
            {
                // Clears the LoadingList set by ListLoad, Eject and others, which unblocks the
                // panel.
                EnableBackupRestore(true);
                LoadingList = false;
            }
        }

        #endregion

        #region Patch Backup

        private void TvPatchBackupItem_OnDragLeave(object sender, DragEventArgs e)
        {
        }
        /// <summary>
        /// Leaving the tree drops every drop marker.
        /// </summary>
        private void TvPatchBackup_OnDragLeave(object sender, DragEventArgs e)
        {
            Tv_ClearHighlight();
        }

        private void TvPatchBackup_OnMouseUp(object sender, MouseButtonEventArgs e)
        {
            // A double-click only marks the rename; it opens here, once the button is up.
            PoolEndChangeText(true);
        }
        private void TvPatchBackupItem_OnDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Double-clicks within 15 pixels of the pressed item's left edge are ignored.
            if (e.GetPosition(_patchPoolChangeText).X <= 15) return;
            try
            {
                object src = e.Source;
                TreeViewItems item = null;
                if (src is TreeViewItems) item = (TreeViewItems)src;
                else if (src is DependencyObject) item = ((DependencyObject)src).GetAncestor<TreeViewItems>();
                // The event bubbles through nested items. Only the item whose handler matches the
                // double-click's own item marks the rename, and Handled stops the event rising
                // further.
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
        /// <summary>
        /// Starts a pool drag once a left press on a selected item has moved past the system drag
        /// distance. With Ctrl or Shift held, or during a cell edit, the move does nothing.
        /// </summary>
        private void TvPatchBackupItem_MouseMove(object sender, MouseEventArgs e)
        {
            TreeViewItems item = sender as TreeViewItems;

            // Releasing the button ends the chance to drag until the next press.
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
        /// <summary>
        /// Runs for a drag over the tree that no item has handled. Patch files from elsewhere, or a
        /// single top-level run from the pool, are offered the end of the top level, marked on the
        /// last item; other pool drags are refused.
        /// </summary>
        private void TvPatchBackup_OnDragOver(object sender, DragEventArgs e)
        {
            // The item handlers leave a drag during sync to this one, which refuses it.
            lock (_property.patchLock)
            {
                if (_property.Synchronizing)
                {
                    e.Effects = DragDropEffects.None;
                    return;
                }
            }
            try
            {
                if (e.Data.GetDataPresent(DataFormats.FileDrop))
                {
                    string[] droppedFilePaths = e.Data.GetData(DataFormats.FileDrop, true) as string[];
                    int count = DragCountFiles(droppedFilePaths, TextConst.PatchFilePattern, DragDestination.PatchPool);
                    DragSource source = DragGetSource(droppedFilePaths, TextConst.PatchFilePattern, DragDestination.PatchPool);

                    if (count > 0)
                    {
                        if (source != DragSource.PatchPool || (_firstIndexDrag != -1 && _dragParent == null))
                        {
                            Tv_ClearHighlight();
                            // Highlight the bottom of the last item
                            if (tvPatchBackup.Items.OfType<TreeViewItems>().Count() > 0)
                            {
                                tvPatchBackup.Items.OfType<TreeViewItems>().Last().Highlight = Highlight.DragBottom;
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
        /// <summary>
        /// Sets Handled, so the tree-level handler does not run as well. The item shows where a
        /// drop would land: inside a folder (inner marker), before the item (top) or after it
        /// (bottom).
        /// </summary>
        private void TvPatchBackupItem_DragOver(object sender, DragEventArgs e)
        {
            lock (_property.patchLock)
            {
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
                    if (item != null) idxItem = itemParent == null ? tvPatchBackup.Items.IndexOf(item) : itemParent.Child.IndexOf(item);
                    // A single dragged path that is a folder is a whole pool folder, which
                    // IsDropAllow keeps out of other folders.
                    bool isFolderOneItem = filesCount == 1 && (File.GetAttributes(files[0]).HasFlag(FileAttributes.Directory));
                    bool isDropAllow = IsDropAllow(filesCount, source, itemParent,
                                                   filesCount == 1,
                                                   isFolderOneItem,
                                                   DragIsContinuous(_poolSelectedItems));

                    if (isDropAllow)
                    {
                        Tv_ClearHighlight();
                        if (item != null)
                        {
                            // A pool run holding no folder drops into a group folder. Onto an item
                            // before the run, or under another parent, it lands before that item;
                            // past the run, after it; onto an item of the run itself it stays,
                            // marked at the run's last item.
                            if (source == DragSource.PatchPool)
                            {
                                if (item != null && item.IsFolder && !item.IsBackup && !_poolSelectedItems.LastOrDefault().IsFolder)
                                {
                                    item.Highlight = Highlight.DragInner;
                                    if (item.Child.Count > 0)
                                        item.Child.Last().Highlight = Highlight.DragBottom;
                                }
                                else if (_firstIndexDrag > idxItem || !Equals(_dragParent, itemParent))
                                {
                                    item.Highlight = Highlight.DragTop;
                                }
                                else if (_firstIndexDrag + filesCount - 1 < idxItem)
                                {
                                    item.Highlight = Highlight.DragBottom;
                                }
                                else
                                {
                                    // The run's last item is at _firstIndexDrag + filesCount - 1,
                                    // so a run of 3 starting at 2 ends at 4.
                                    int lastIdx = _firstIndexDrag + filesCount - 1;
                                    TreeViewItems last = (itemParent == null
                                                              ? tvPatchBackup.Items[lastIdx]
                                                              : itemParent.Child[lastIdx]) as
                                                         TreeViewItems;
                                    // ReSharper disable once PossibleNullReferenceException
                                    last.Highlight = Highlight.DragBottom;
                                }

                            }
                            else if (item.IsFolder && !item.IsBackup && filesCount == 1 && !isFolderOneItem)
                            {
                                // folder-browse
                                item.Highlight = Highlight.DragInner;
                                if (item.Child.Count > 0)
                                    item.Child.Last().Highlight = Highlight.DragBottom;
                            }
                            else
                            {
                                // Data pool drag to patch pool
                                if (!(files.Count <= 1 || itemParent == null))
                                {
                                    // Several outside files over an item inside a folder are
                                    // marked at the end of the top level.
                                    if (tvPatchBackup.Items.OfType<TreeViewItems>().Count() > 0)
                                    {
                                        tvPatchBackup.Items.OfType<TreeViewItems>().Last().Highlight = Highlight.DragBottom;
                                    }
                                }
                                else
                                {
                                    item.Highlight = Highlight.DragTop;
                                }
                            }
                        }
                        else
                        {
                            // With no item under the pointer, the end of the top level is marked.
                            if (tvPatchBackup.Items.OfType<TreeViewItems>().Count() > 0)
                            {
                                tvPatchBackup.Items.OfType<TreeViewItems>().Last().Highlight = Highlight.DragBottom;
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

        /// https://msdn.microsoft.com/en-us/library/ms752057(v=vs.110).aspx
        private void TvPatchBackupItem_DragOverAbove(object sender, DragEventArgs e)
        {
            // The lock is held only to read Synchronizing. While a sync runs, the drag is left to
            // the tree's handler, which refuses it.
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

                    // The sender is found inside an item; the item is its nearest TreeViewItems
                    // ancestor.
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

                    // Runs the same checks as TvPatchBackupItem_DragOver, but each case marks the
                    // line above the target, except a drop onto the run itself, which is marked
                    // below its last item.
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
                                    int li = _firstIndexDrag + totalDragFiles - 1;
                                    var last = (objParent == null ? tvPatchBackup.Items[li] : objParent.Child[li]) as TreeViewItems;
                                    last.Highlight = Highlight.Down;
                                }
                            }
                            else
                            {
                                // Outside files land above the target when there is only one file
                                // or the target is at the top level. Several over an item inside a
                                // folder are marked at the end of the top level.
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

        /// <summary>
        /// Below-zone counterpart of TvPatchBackupItem_DragOverAbove, marking the line below the
        /// target.
        /// </summary>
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
                        // Before the run's start, the index moves one on. Below item 2, with the
                        // run starting at 3, the index becomes 3, so the drop counts as onto the
                        // run itself, which stays in place.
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
                                    int li = _firstIndexDrag + totalDragFiles - 1;
                                    var last =
                                        (objParent == null ? tvPatchBackup.Items[li] : objParent.Child[li]) as
                                        TreeViewItems;
                                    last.Highlight = Highlight.Down;
                                }
                            }
                            else
                            {
                                // Outside files mark the line below the target when there is only
                                // one file or the target is at the top level; otherwise the end of
                                // the top level is marked.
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

        /// <summary>
        /// Handles a drop on an item itself: pool runs are moved with PoolSort, and other files are
        /// copied in with PoolInsert.
        /// </summary>
        private void TvPatchBackup_OnDrop(object sender, DragEventArgs e)
        {
            try
            {
                // Handled is set first, so no outer element handles this drop too.
                e.Handled = true;
                lock (_property.patchLock)
                {
                    if (_property.Synchronizing)
                    {
                        return;
                    }
                }
                if (e.Data.GetDataPresent(DataFormats.FileDrop))
                {
                    var files = e.Data.GetData(DataFormats.FileDrop) as string[];
                    var allFiles = DragGetFiles(files, TextConst.PatchFilePattern, DragDestination.PatchPool);
                    var totalDragFiles = allFiles.Count;
                    var dragSource = DragGetSource(files, TextConst.PatchFilePattern, DragDestination.PatchPool);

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

                    // In the same parent past the run, the index is reduced because PoolSort
                    // removes the run before inserting. A run of 3 at positions 2 to 4 dropped on
                    // item 7 gets 5; once the run is removed, item 7 sits at 4, so the run lands
                    // just after it.
                    if (dragSource == DragSource.PatchPool && Equals(objParent, _dragParent) && dropIndex > _firstIndexDrag)
                    {
                        dropIndex -= totalDragFiles - 1;
                        if (dropIndex < _firstIndexDrag)
                            dropIndex = _firstIndexDrag;
                    }

                    // A refused drop leaves the pool unchanged.
                    var isDropAllow = IsDropAllow(totalDragFiles, dragSource, objParent,
                        isOneItem, isFolderOneItem, DragIsContinuous(_poolSelectedItems));
                    if (isDropAllow)
                    {
                        switch (dragSource)
                        {
                            case DragSource.PatchPool:
                                // Off any item, the run goes to the end of its target level.
                                if (objNode == null)
                                {
                                    PoolSort(totalDragFiles, _dragParent, _firstIndexDrag, objParent, -1);
                                }
                                else
                                {
                                    // Onto a group folder, when no selected item is a folder, the
                                    // run goes into the folder at its end.
                                    if (objNode.IsFolder && !objNode.IsBackup &&
                                        !_poolSelectedItems.LastOrDefault().IsFolder)
                                    {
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
                                        // Inside a folder, a single file lands at the target's
                                        // place; several files, or a folder, go to the folder's
                                        // end.
                                        if (isOneItem && !isFolderOneItem)
                                            PoolInsert(allFiles, objParent, objParent.Child.IndexOf(objNode));
                                        else
                                            PoolInsert(allFiles, objParent);
                                    }
                                    else
                                    {
                                        // At the top level, a patch or backup target takes the
                                        // files at its place. A group folder takes a single file
                                        // inside it, and anything else at its place.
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
                _clickPoint = Mouse.GetPosition(null);
            }
        }

        /// <summary>
        /// Handles a drop on the line above an item, where the files land before it.
        /// </summary>
        private void TvPatchBackupItem_OnDropAbove(object sender, DragEventArgs e)
        {
            try
            {
                lock (_property.patchLock)
                {
                    if (_property.Synchronizing)
                    {
                        return;
                    }
                }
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

                    // The full count is taken off here. A run of 3 at positions 2 to 4 dropped
                    // above item 7 gets 4, which is where item 7 sits once the run is removed, so
                    // the run lands just before it.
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

        /// <summary>
        /// Handles a drop on the line below an item, where the files land after it.
        /// </summary>
        private void TvPatchBackupItem_OnDropBelow(object sender, DragEventArgs e)
        {
            try
            {
                lock (_property.patchLock)
                {
                    if (_property.Synchronizing)
                    {
                        return;
                    }
                }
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
                        // One past the target. A run of 3 at positions 2 to 4 dropped below item 7
                        // gets 8, then 5 after the reduction below, which is just after item 7's
                        // new place at 4.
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

        /// <summary>
        /// Copies the selected pool items into the list from the first selected row (ListInsert),
        /// or restores a selected backup folder from slot 0.
        /// </summary>
        private void Tv_CopyToDM(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_poolSelectedItems.Count > 0)
                {
                    // A selected list row is needed, except for a single backup folder.
                    if (this.dgPatchClient.SelectedIndex != -1
                        || _poolSelectedItems.Count == 1 && _poolSelectedItems[0].IsBackup)
                    {
                        int firstIndex =
                            this.dgPatchClient.Items.IndexOf(
                                this.dgPatchClient.SelectedItems.OfType<PatchRows>()
                                    .OrderBy(item => this.dgPatchClient.Items.IndexOf(item))
                                    .FirstOrDefault());
                        var files = new List<string>();
                        TreeViewItems item = this._poolSelectedItems[0];
                        StringBuilder s = new StringBuilder();
                        IList collection = null;
                        TreeViewItems parent = item?.Parent as TreeViewItems;
                        if (parent == null)
                            collection = tvPatchBackup.Items;
                        else
                            collection = parent.Child;
                        // Several items are copied, in pool order, into a new stamped group folder
                        // in the pool's temp folder as "0 - name.zptc" and so on. Items whose file
                        // does not parse are skipped.
                        if (this._poolSelectedItems.Count > 1)
                        {
                            List<TreeViewItems> sortedItems = this._poolSelectedItems.OrderBy(i => collection.IndexOf(i))
                                .ToList();
                            _firstIndexDrag = collection.IndexOf(sortedItems[0]);
                            s.Length = 0;
                            s.Append("New Patch Group ");
                            s.Append(DateTime.Now.ToString(" yyyyMMdd HH-mm-ss"));
                            var st = Directory.CreateDirectory(Path.Combine(TextConst.fldTmpPtcPool, s.ToString()));
                            FunctionCommons.Empty(st);
                            var ix = 0;
                            foreach (var treeViewItem in sortedItems)
                            {
                                // As in ListStartDrag, items spread over more places than their
                                // count mark the run as broken (-1).
                                if (_firstIndexDrag + sortedItems.Count <= collection.IndexOf(treeViewItem))
                                    _firstIndexDrag = -1;
                                s.Length = 0;
                                var pi = StaticMethod.GetPatchInformation(treeViewItem.Path);
                                if (pi != null)
                                {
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
                            // A group folder passes its patches on directly. A backup folder
                            // instead stores a flag per child and goes through ListRestoreAll from
                            // slot 0.
                            if (item.IsFolder)
                            {
                                var itemChildrens = item.Items
                                    .Cast<TreeViewItems>().ToList();
                                if (item.IsBackup)
                                {
                                    totalFileBackup = itemChildrens.Count;
                                    _compatibilities = new bool[itemChildrens.Count];
                                    firstIndex = 0;
                                }

                                var f = 0;
                                foreach (var treeViewItem in itemChildrens)
                                {
                                    if (item.IsBackup)
                                    {
                                        _compatibilities[f++] = !treeViewItem.IsIncompatible;
                                    }

                                    files.Add(treeViewItem.Path);
                                }

                                if (item.IsBackup)
                                {
                                    ListRestoreAll(DragGetFiles(files.ToArray(), TextConst.PatchFilePattern,
                                        DragDestination.PatchList));
                                    return;
                                }
                            }
                            else
                            {
                                // A single patch is copied to PATCH.zptc in the pool's temp folder
                                // before it is written to the list.
                                Directory.CreateDirectory(TextConst.fldTmpPtcPool);

                                s.Length = 0;
                                var pi = StaticMethod.GetPatchInformation(item.Path);
                                if (pi != null)
                                {
                                    s.Append(FunctionCommons.RemoveIllegalFilenameChars("PATCH"));
                                    s.Append(".zptc");
                                    var fp = Path.Combine(TextConst.fldTmpPtcPool, s.ToString());
                                    FunctionCommons.SafeCopyFile(item.Path, fp, true);
                                    files.Add(fp);
                                }
                            }
                        }

                        // firstIndex is 0 for a backup, and otherwise the first selected row.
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

        /// <summary>
        /// Opens the pool item last selected or right-clicked.
        /// </summary>
        private void Tv_PropertyMenu(object sender, RoutedEventArgs e)
        {
            try
            {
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

        /// <summary>
        /// Sets the pool menu up each time it opens, closing any pending rename first.
        /// </summary>
        private void TvPatchBackup_ContextMenuOpening(object sender, ContextMenuEventArgs contextMenuEventArgs)
        {
            try
            {
                PoolEndChangeText(true);

                Tv_Property.IsEnabled = _poolSelectedItems.LastOrDefault() != null && lastPoolItem != null;
                Tv_CopyToDMMenu.Header =
                    string.Format(dict["CopyToDeviceMemory"].ToString());
                // Both items start disabled and are enabled below only when something is selected.
                Tv_DeleteMenu.IsEnabled = false;
                Tv_CopyToDMMenu.IsEnabled = false;
                // Undo needs a recorded step, an idle panel and no cell edit.
                Tv_UndoMenu.IsEnabled = !_undoRedo.IsStackUndoEmpty() && !NoUndo && !IsTextChange;

                TreeViewItems refParent = null;

                if (_poolSelectedItems.Count > 0)
                {
                    refParent = _poolSelectedItems[0].Parent as TreeViewItems;

                    // Items inside a backup folder cannot be deleted.
                    Tv_DeleteMenu.IsEnabled = refParent == null || !refParent.IsBackup;

                    // For a backup folder, the copy item becomes Restore All, which needs no
                    // selected list row.
                    if (_poolSelectedItems[0].IsFolder && _poolSelectedItems[0].IsBackup)
                    {
                        Tv_CopyToDMMenu.Header =
                            string.Format(dict["RestoreAlltoDevice"].ToString());
                        Tv_CopyToDMMenu.IsEnabled = _property.IsConnected && !NoAction;
                    }
                    else
                    {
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

        /// <summary>
        /// Keeps the buttons in step with the pool selection and closes any pending rename.
        /// </summary>
        private void TV_Selected(object sender, RoutedEventArgs e)
        {
            try
            {
                this.EnableBackupRestore(true);
                SwitchBackupRestore();
                PoolEndChangeText(true);

                _mouseClickPatchPoolCount++;
            }
            catch (Exception ex)
            {
                FunctionCommons.LogError(ex);
                _interactSys.DisconnectDevice();
            }
        }

        /// <summary>
        /// Clears two levels, the top-level items and their children, which is the pool's full
        /// depth.
        /// </summary>
        private void Tv_ClearHighlight()
        {
            foreach (var itemLevel1 in tvPatchBackup.Items.Cast<TreeViewItems>())
            {
                itemLevel1.Highlight = Highlight.None;
                foreach (var itemLevel2 in itemLevel1.Child)
                    itemLevel2.Highlight = Highlight.None;
            }
        }

        /// <summary>
        /// Adds a new empty group at the top of the pool, with a PoolCreate undo step.
        /// </summary>
        private void Tv_CreateGroup(object sender, RoutedEventArgs e)
        {
            try
            {
                TreeViewItems group = Tv_CreateGroup();
                List<ItemBackup> itemPoolBackup = new List<ItemBackup>();
                itemPoolBackup.Add(new UndoRedoItemPatchPool()
                    {ItemBackup = group, ParentContentBackup = tvPatchBackup});
                if (itemPoolBackup.Count > 0)
                {
                    _undoRedo.InsertUndo(itemPoolBackup, ActionType.PoolCreate);
                }

                tvPatchBackup.Items.Insert(0, group);
                group.IsSelected = true;
                group.BringIntoView();
                tvPatchBackup.RefreshPatchPool();

                CreateSortJson();
            }
            catch (Exception ex)
            {
                HandleCommonException(ex);
            }
        }

        #region Device

        /// <summary>
        /// Set by SwitchBackupRestore when a backup folder holding patches is chosen in the pool.
        /// </summary>
        private bool _restoreAllowed;

        /// <summary>
        /// Raised after ListRefreshUIExecute has bound the refreshed rows; a handler that sets Handled
        /// takes over the selection.
        /// </summary>
        private event EventHandler<CustomEventArgs> ListRefreshUIExecuted
        {
            add { customEventHandler += value; }
            remove { customEventHandler -= value; }
        }

        /// <summary>
        /// Takes the unit's patch layout once it is connected: the slot labels (PatchIndexer), the
        /// numbers the row colours use and the fields a patch's compatibility is checked against. The
        /// stand-in unit of the simulated mode holds as many slots as its dump has files.
        /// </summary>
        public void LoadDevice()
        {
            try
            {
                lock (_property.patchLock)
                {
                    // In simulated mode the slot count follows the dump folder, so ListLoad's
                    // file-count check passes.
                    if (!TextConst.IsRealDevice && Directory.Exists(TextConst.folderPatchDump))
                    {
                        int files = Directory.GetFiles(TextConst.folderPatchDump, TextConst.PatchFilePattern).Length;
                        if (files > 0)
                        {
                            _property.PtcTotalNumberOfPatches = (uint)files;
                        }
                    }
                    indexer.Load(_property);
                    _totalPatch = _property.PtcTotalNumberOfPatches;
                    _numPatchInBank = _property.PtcNumberOfPatchesInABank;
                    // Max(1, ...) avoids dividing by zero when the layout is unset. With 8 patches
                    // per group and 4 per bank, there are 2 banks per group.
                    _numBankInAGroup = _property.PtcNumberOfPatchesInAGroup / Math.Max(1, _numPatchInBank);
                    // Integer division: 200 patches at 8 per group give 25 groups, and so do 202.
                    _numGroup = _totalPatch / Math.Max(1, _property.PtcNumberOfPatchesInAGroup);
                    _deviceCompatibility = new PatchCompatibility
                    {
                        Gen = _property.PtcSupportGen,
                        SupportRegion = _property.PtcSupportRegion,
                        UseUnitNum = _property.PtcUseUnitNum
                    };
                }
            }
            catch (Exception ex)
            {
                HandleCommonException(ex, true);
            }
        }

        /// <summary>
        /// Forgets the unit: its list, slot labels and compatibility, and the row sent to its edit
        /// buffer.
        /// </summary>
        public void UnloadDevice()
        {
            lock (_property.patchLock)
            {
                indexer.UnLoad();
                _deviceCompatibility = null;
                // Reset so the next row selected is sent, even if it sits where the last one did.
                _rowIndexRowBuffer = -1;
                ListPatch.Clear();
            }
            ListRefreshUI();
        }

        /// <summary>
        /// Loads the connected unit's patch list from the dump on the LoadDataPatchList thread
        /// (ListLoad); a load already running is not started twice.
        /// </summary>
        public void DgPatchClient_OnLoaded(object sender, RoutedEventArgs e)
        {
            try
            {
                if (LoadDataPatchList != null || !_property.IsConnected)
                {
                    return;
                }
                // ListLoad builds no rows without a layout, so the layout is read first.
                if (!indexer.IsLoaded)
                {
                    LoadDevice();
                }
                LoadDataPatchList = new Thread(ListLoad) { IsBackground = true };
                LoadDataPatchList.Start();
            }
            catch (Exception ex)
            {
                LoadDataPatchList = null;
                HandleCommonException(ex);
            }
        }

        /// <summary>
        /// Logs the error; with disconnect the link is dropped too, since a failed device job leaves
        /// the unit and the mirror folders out of step until the next connect.
        /// </summary>
        private void HandleCommonException(Exception ex, bool disconnect = false)
        {
            FunctionCommons.LogError(ex);
            // Also reached during construction, possibly before _interactSys is set, hence the
            // null check.
            if (disconnect && _interactSys != null)
            {
                _interactSys.DisconnectDevice();
            }
        }

        /// <summary>
        /// Shown after the running handler has finished, so no edit state is left half done behind
        /// the modal dialog.
        /// </summary>
        private void ShowError(string message)
        {
            Dispatcher.BeginInvoke(new Action(() => MessageDialog.Show(message, false)));
        }

        /// <summary>
        /// Copies a patch file into folderDatabackupTemp under a free name and returns the copy's
        /// path; undo restores from these copies, and UndoRedoImp.Clear empties the folder.
        /// </summary>
        public string CopyFileToTemp(string path)
        {
            Directory.CreateDirectory(TextConst.folderDatabackupTemp);
            // A free name is taken for each copy, so copying the same slot twice keeps both undo
            // copies.
            string temp = FunctionCommons.NonDuplicateFileName(Path.Combine(TextConst.folderDatabackupTemp, Path.GetFileName(path)));
            FunctionCommons.SafeCopyFile(path, temp, true);
            return temp;
        }

        /// <summary>
        /// Copies the patch of list slot index into a backup folder as "index - name.zptc" and returns
        /// its pool item, or null when the file does not parse.
        /// </summary>
        private TreeViewItems CopyFileToPC(int index, string path, string folder)
        {
            var patch = StaticMethod.GetPatchInformation(path);
            if (patch == null)
            {
                return null;
            }
            // The name follows PatchFileFormat, filled with the slot number and the cleaned patch
            // name.
            string target = Path.Combine(folder, string.Format(TextConst.PatchFileFormat, index,
                FunctionCommons.RemoveIllegalFilenameChars(patch.PatchNameStr)));
            FunctionCommons.SafeCopyFile(path, target, true);
            var item = new TreeViewItems(EffectPanel.ListEffect, indexer.Indices());
            item.SetDetail(patch.PatchNameStr, target, IsIncompatible(patch));
            return item;
        }

        private bool IsIncompatible(string path)
        {
            return IsIncompatible(StaticMethod.GetPatchInformation(path));
        }

        /// <summary>
        /// A patch fits the connected unit when it shares a generation bit and a region bit with it
        /// and uses no more units than it has; an unreadable patch does not fit. Without a unit
        /// nothing is incompatible.
        /// </summary>
        private bool IsIncompatible(PatchDataHdr patch)
        {
            var device = _deviceCompatibility;
            if (device == null)
            {
                return false;
            }
            // A unit with generation bits 1 and a patch with bits 2 give 1 & 2 = 0, so the patch
            // does not fit. A patch needing 12 units does not fit a unit that has 10.
            return patch == null || (patch.Gen & device.Gen) == 0 || (patch.SupportRegion & device.SupportRegion) == 0
                   || patch.UseUnitNum > device.UseUnitNum;
        }

        /// <summary>
        /// One colour of ColorPatchList per bank, in turn; every other row (PatchRows.DisplayColor)
        /// takes its lighter shade.
        /// </summary>
        private void SetRowColor(ref PatchRows patch, int i)
        {
            // With 4 patches per bank, rows 0 to 3 take colour 0, rows 4 to 7 take colour 1 and so
            // on, wrapping at the end of ColorPatchList.
            string color = TextConst.ColorPatchList[(int)(i / Math.Max(1, _numPatchInBank) % TextConst.ColorPatchList.Length)];
            patch.CellColor = color;
            // Prefixing B3 to the six-digit colour gives an ARGB colour of the same hue with alpha
            // 179 out of 255.
            patch.CellLightColor = "#B3" + color.TrimStart('#');
        }

        private void AddToDataGrid(PatchRows patch)
        {
            ListPatch.Add(patch);
        }

        #endregion

        #region Buttons, focus and scrolling

        /// <summary>
        /// Backup needs the unit's list; restore needs a backup chosen in the pool
        /// (SwitchBackupRestore). Neither runs while the panel is busy or a cell is edited.
        /// </summary>
        private void EnableBackupRestore(bool enable)
        {
            // enable false turns both buttons off, whatever the state.
            bool ready = enable && _property.IsConnected && !NoAction && !IsTextChange;
            btnBackup.IsEnabled = ready;
            btnRestore.IsEnabled = ready && _restoreAllowed;
        }

        /// <summary>
        /// Restore follows the pool: it works on the last selected backup folder, or on the backup
        /// folder holding the last selected patch (RestoreAll_Click).
        /// </summary>
        private void SwitchBackupRestore()
        {
            var item = _poolSelectedItems.LastOrDefault();
            // A patch stands for its folder; restore needs that folder to be a backup holding at
            // least one patch.
            if (item != null && item.Child.Count == 0)
            {
                item = item.Parent as TreeViewItems;
            }
            _restoreAllowed = item != null && item.IsBackup && item.Child.Count > 0;
            EnableBackupRestore(true);
        }

        /// <summary>
        /// Queues the check on the dispatcher, so code on other threads or inside dialogs can call
        /// it.
        /// </summary>
        public void DispatchSwitchBR()
        {
            Dispatcher.BeginInvoke(new Action(SwitchBackupRestore));
        }

        /// <summary>
        /// Makes the first selected row the grid's current row and brings it into view; with focus
        /// the row takes keyboard focus too, so the keys act on it.
        /// </summary>
        private void UpdateDatagridFocus(DataGrid grid, bool focus = true)
        {
            var item = grid.SelectedItems.Cast<object>().OrderBy(i => grid.Items.IndexOf(i)).FirstOrDefault();
            var column = grid.CurrentColumn ?? grid.Columns.FirstOrDefault();
            if (item == null || column == null)
            {
                return;
            }
            // The first selected row in grid order becomes current, in the current column or
            // otherwise the first column.
            grid.CurrentCell = new DataGridCellInfo(item, column);
            grid.ScrollIntoView(item);
            if (!focus)
            {
                return;
            }
            // Layout is updated first, so the row's container exists before it takes focus.
            grid.UpdateLayout();
            (grid.ItemContainerGenerator.ContainerFromItem(item) as DataGridRow)?.Focus();
        }

        /// <summary>
        /// While a drag is within Distance pixels of the top or bottom edge of the list or the pool,
        /// each drag-over scrolls one line, three once it has stayed there dragToScrollTime.
        /// </summary>
        private void OnDragScroll(object sender, DragEventArgs e)
        {
            var control = sender as FrameworkElement;
            var scroll = control?.GetChild<ScrollViewer>();
            if (scroll == null)
            {
                return;
            }
            // For a control 300 high, the middle band runs from 15 to 285; inside it the timer
            // restarts and nothing scrolls.
            long now = stopwatch.ElapsedMilliseconds;
            double y = e.GetPosition(control).Y;
            if (y >= Distance && y <= control.ActualHeight - Distance)
            {
                dragStartTime = now;
                return;
            }
            // Scrolls three lines once the drag has stayed outside the band for dragToScrollTime
            // since it last left the middle, and one line before that.
            for (int i = now - dragStartTime >= dragToScrollTime ? 3 : 1; i > 0; i--)
            {
                if (y < Distance)
                {
                    scroll.LineUp();
                }
                else
                {
                    scroll.LineDown();
                }
            }
        }

        #endregion

        #region List rows: select, edit, drag and drop

        /// <summary>
        /// Sends the one selected row to the unit's edit buffer; the row sent before it is kept for
        /// undo (ActionType.ListSelect).
        /// </summary>
        private void SelectRow(PatchRows row)
        {
            // Nothing is sent for a placeholder, while the panel is busy, with several rows
            // selected, or when the row is the one last sent.
            if (row == null || row.IsEmpty || NoAction || !_property.IsConnected
                || dgPatchClient.SelectedItems.Count != 1 || ListPatch.IndexOf(row) == _rowIndexRowBuffer)
            {
                return;
            }
            // The row sent before is saved by path and position, so undo can send it back.
            if (IsSendBufferBackup && _rowIndexRowBuffer >= 0 && _rowIndexRowBuffer < ListPatch.Count)
            {
                _undoRedo.InsertUndo(new List<ItemBackup>
                {
                    new UndoRedoSelectPatch
                    {
                        BufferPath = ListPatch[_rowIndexRowBuffer].Path,
                        SelectedIndices = new List<int> { _rowIndexRowBuffer },
                        Client = dgPatchClient
                    }
                }, ActionType.ListSelect);
            }
            // Recorded before the send, so a second click on the same row is skipped even while
            // the first send is under way.
            BackupSendBuffer(row);
            string path = row.Path;
            // The path is read on the UI thread. SelectPatch then runs on a background thread, and
            // a failure drops the link.
            SendBuffer = new Thread(() =>
            {
                try
                {
                    _interactSys.SelectPatch(path);
                }
                catch (Exception ex)
                {
                    HandleCommonException(ex, true);
                }
            }) { IsBackground = true };
            SendBuffer.Start();
        }

        /// <summary>
        /// A press on a row that is already selected keeps the selection, so several rows can be
        /// dragged together; the release then decides (Dg_RowPreviewMouseUp, CellClick).
        /// </summary>
        private void Dg_RowPreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            _dataGridRow = sender as DataGridRow;
            _clickPoint = e.GetPosition(dgPatchClient);
            allowDrag = IsDragPatchRow = true;
            lastClickedRow = _dataGridRow?.Item as PatchRows;
            willDeselect = _dataGridRow != null && _dataGridRow.IsSelected && e.ClickCount == 1
                           && !IsTextChange && !CtrlPressed && !ShiftPressed;
            // Handled stops the grid from narrowing the selection to this row on press.
            if (willDeselect)
            {
                e.Handled = true;
            }
        }

        private void Dg_RowPreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            IsDragPatchRow = false;
            var row = (sender as DataGridRow)?.Item as PatchRows;
            // Only a multi-selection is narrowed here; a single selected row is left to CellClick,
            // which starts an edit.
            if (!willDeselect || row == null || dgPatchClient.SelectedItems.Count <= 1)
            {
                return;
            }
            // No drag followed the press, so the click selects just this row.
            willDeselect = false;
            dgPatchClient.SelectedItem = row;
            SelectRow(row);
        }

        private void Dg_RowMouseMove(object sender, MouseEventArgs e)
        {
            Vector diff = _clickPoint - e.GetPosition(dgPatchClient);
            // A row drag needs a press on a row that has not been released and has moved past the
            // system drag distance, plus an idle panel with a unit and no cell edit.
            if (!IsDragPatchRow || !allowDrag || e.LeftButton != MouseButtonState.Pressed || IsTextChange
                || NoAction || !_property.IsConnected
                || (Math.Abs(diff.X) <= SystemParameters.MinimumHorizontalDragDistance
                    && Math.Abs(diff.Y) <= SystemParameters.MinimumVerticalDragDistance))
            {
                return;
            }
            // Both flags drop, so the release after the drag neither narrows the selection nor
            // sends a row.
            IsDragPatchRow = willDeselect = false;
            try
            {
                ListStartDrag();
            }
            catch (Exception ex)
            {
                HandleCommonException(ex);
            }
        }

        private void DgPatchName_OnClick(object sender, MouseButtonEventArgs e)
        {
            CellClick(sender, e, 1);
        }

        private void DgComment_OnClick(object sender, MouseButtonEventArgs e)
        {
            CellClick(sender, e, 2);
        }

        /// <summary>
        /// A click pressed and released on the one selected row, without a drag, edits the cell.
        /// </summary>
        private void CellClick(object sender, MouseButtonEventArgs e, int index)
        {
            if (!willDeselect || dgPatchClient.SelectedItems.Count != 1)
            {
                return;
            }
            willDeselect = false;
            var cell = sender as DataGridCell;
            if (cell != null)
            {
                // The clicked cell becomes current, so the edit opens on it.
                dgPatchClient.CurrentCell = new DataGridCellInfo(cell);
            }
            ChangePatchnameOrComment(sender, index);
            // The click is consumed only when the edit has started, so the grid does not act on a
            // click that belongs to the text box.
            e.Handled = IsTextChange;
        }

        /// <summary>
        /// Rows dragged within the list are moved; patch files from the pool or from outside go to
        /// the unit from the row under the pointer on. The row shows where they land.
        /// </summary>
        private void Dg_RowDragOver(object sender, DragEventArgs e)
        {
            e.Handled = true;
            dgPatchClient_ClearHighlight();
            var row = (sender as DataGridRow)?.Item as PatchRows;
            var data = e.Data.GetData(DataFormats.FileDrop) as string[];
            var source = DragGetSource(data, TextConst.PatchFilePattern, DragDestination.PatchList);
            // Refused over placeholders, while busy, when no accepted files are dragged, or for a
            // broken run from the list unless non-continuous sorting is allowed.
            if (row == null || NoAction || !_property.IsConnected
                || DragCountFiles(data, TextConst.PatchFilePattern, DragDestination.PatchList) <= 0
                || (source == DragSource.PatchList && _firstIndexDrag == -1 && !Configuration.AllowNonContinuousSortList))
            {
                e.Effects = DragDropEffects.None;
                return;
            }
            OnDragScroll(dgPatchClient, e);
            e.Effects = DragDropEffects.Copy;
            int index = dgPatchClient.Items.IndexOf(row);
            // A list run dragged past its first row is marked below the target; anything else is
            // marked above it.
            row.Highlight = source == DragSource.PatchList && _firstIndexDrag >= 0 && index > _firstIndexDrag
                ? Highlight.DragBottom
                : Highlight.DragTop;
        }

        private void Dg_RowDrop(object sender, DragEventArgs e)
        {
            e.Handled = true;
            try
            {
                dgPatchClient_ClearHighlight();
                var row = (sender as DataGridRow)?.Item as PatchRows;
                var data = e.Data.GetData(DataFormats.FileDrop) as string[];
                var files = DragGetFiles(data, TextConst.PatchFilePattern, DragDestination.PatchList);
                if (row == null || files.Count == 0 || NoAction || !_property.IsConnected)
                {
                    return;
                }
                int target = dgPatchClient.Items.IndexOf(row);
                // Pool and outside files overwrite the slots from the target on.
                if (DragGetSource(data, TextConst.PatchFilePattern, DragDestination.PatchList) != DragSource.PatchList)
                {
                    ListInsert(files, target);
                    return;
                }
                // The dragged rows are the grid's selection, taken in grid order.
                var rows = dgPatchClient.SelectedItems.Cast<PatchRows>().OrderBy(r => dgPatchClient.Items.IndexOf(r)).ToList();
                // ListStartDrag leaves _firstIndexDrag set for a broken run when non-continuous
                // sorting is allowed, so the run is checked here.
                if (_firstIndexDrag >= 0 && dgPatchClient.Items.IndexOf(rows.LastOrDefault()) - _firstIndexDrag == rows.Count - 1)
                {
                    // Dropped below its place, the run ends on the target row; dropped inside
                    // itself, it stays.
                    int to = target > _firstIndexDrag ? Math.Max(_firstIndexDrag, target - rows.Count + 1) : target;
                    // A run of 3 at positions 2 to 4 dropped on row 7 starts at 5, so it ends on
                    // row 7; dropped on row 1, it starts at 1.
                    if (to != _firstIndexDrag)
                    {
                        ListSort(rows.Select(r => r.Path).ToList(), _firstIndexDrag, to);
                    }
                }
                else if (Configuration.AllowNonContinuousSortList)
                {
                    // The rows go where the highlight shows (below the target when it lies past
                    // the first dragged row), counted among the rows that stay.
                    int drop = target > _firstIndexDrag ? target + 1 : target;
                    // Rows 1 and 4 dropped on row 6, with the run starting at 1, give a drop of 7.
                    // Two moved rows lie before it, so the target among the staying rows is 5.
                    ListSort(rows, drop - rows.Count(r => dgPatchClient.Items.IndexOf(r) < drop));
                }
            }
            catch (Exception ex)
            {
                HandleCommonException(ex, true);
            }
        }

        private void DgPatchClient_OnDragLeave(object sender, DragEventArgs e)
        {
            dgPatchClient_ClearHighlight();
        }

        #endregion

        #region Pool

        private void TvPatchBackup_OnSelectionChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // StaticMethod.AllowMultiSelection, subscribed first, has already updated the set.
            _poolSelectedItems = StaticMethod.GetSelectedItems(tvPatchBackup).ToList();
            lastPoolItem = e.NewValue as TreeViewItems;
            SwitchBackupRestore();
        }

        /// <summary>
        /// Notes where a drag may start and which item a double-click would rename; a right click
        /// selects the item under the pointer for the context menu.
        /// </summary>
        private void TvPatchBackup_OnPreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            isClickOnList = false;
            _clickPoint = e.GetPosition(tvPatchBackup);
            // Only a left press may start a drag.
            allowDrag = e.ChangedButton == MouseButton.Left;
            var item = (e.OriginalSource as DependencyObject)?.GetAncestor<TreeViewItems>();
            _patchPoolChangeText = item;
            // A right click on an unselected item selects it, so the menu acts on that item.
            if (item != null && e.ChangedButton == MouseButton.Right)
            {
                if (!_poolSelectedItems.Contains(item))
                {
                    item.IsSelected = true;
                }
                _currentItemRightClick = lastPoolItem = item;
            }
        }

        /// <summary>
        /// Ends a pending pool rename (a double-click waits for its mouse-up): with change the
        /// rename opens, in PatchGroupDialog for a folder or PatchPropertyDialog for a patch.
        /// </summary>
        private void PoolEndChangeText(bool change)
        {
            // The state is cleared before the dialog opens, so a call made while the modal dialog
            // runs finds nothing pending.
            var item = _patchPoolChangeText;
            bool pending = willChangeText;
            willChangeText = false;
            _patchPoolChangeText = null;
            if (change && pending && item != null)
            {
                ShowDialog(item);
            }
        }

        private void ShowDialog(TreeViewItems item)
        {
            Window dialog = item.IsFolder
                ? new PatchGroupDialog(item, this)
                : (Window)new PatchPropertyDialog(item, this, _interactSys);
            dialog.Owner = _window;
            dialog.ShowDialog();
            // Restore availability is checked again once the modal dialog has closed.
            SwitchBackupRestore();
        }

        /// <summary>
        /// Makes a new, empty group folder in the pool ("New Patch Group", numbered when taken).
        /// </summary>
        private TreeViewItems Tv_CreateGroup()
        {
            // Takes a free name when "New Patch Group" is taken, and makes the folder on disk
            // before the item.
            string folder = FunctionCommons.NonDuplicateFileName(Path.Combine(TextConst.folderPatchPool, "New Patch Group"));
            Directory.CreateDirectory(folder);
            var item = new TreeViewItems(EffectPanel.ListEffect, indexer.Indices());
            item.SetDetail(Path.GetFileName(folder), folder, false);
            return item;
        }

        /// <summary>
        /// Deletes the selected pool items, except those inside a backup folder. They are moved to
        /// folderDatabackupTemp so undo (ActionType.PoolDelete) can put them back at their places.
        /// </summary>
        private void Tv_Delete(object sender, RoutedEventArgs e)
        {
            try
            {
                var entries = new List<UndoRedoItemPatchPool>();
                foreach (var item in _poolSelectedItems)
                {
                    var parent = item.Parent as TreeViewItems;
                    // Items inside a backup folder are skipped, and so are items whose folder is
                    // also selected, since moving the folder takes them along.
                    if (parent != null && (parent.IsBackup || _poolSelectedItems.Contains(parent)))
                    {
                        continue;
                    }
                    entries.Add(new UndoRedoItemPatchPool
                    {
                        ItemBackup = item,
                        ParentContentBackup = (object)parent ?? tvPatchBackup,
                        OldPath = item.Path,
                        Index = parent == null ? tvPatchBackup.Items.IndexOf(item) : parent.Child.IndexOf(item)
                    });
                }
                if (entries.Count == 0)
                {
                    return;
                }
                Directory.CreateDirectory(TextConst.folderDatabackupTemp);
                StaticMethod.UnselectAll(tvPatchBackup);
                foreach (var entry in entries)
                {
                    var item = entry.ItemBackup;
                    // Each item moves to a free name in folderDatabackupTemp, from which undo
                    // moves it back.
                    entry.NewPath = FunctionCommons.NonDuplicateFileName(Path.Combine(TextConst.folderDatabackupTemp, Path.GetFileName(item.Path)));
                    if (Directory.Exists(item.Path))
                    {
                        Directory.Move(item.Path, entry.NewPath);
                    }
                    else
                    {
                        File.Move(item.Path, entry.NewPath);
                    }
                    // A child is removed from both its parent's Child list and its Items.
                    var parent = entry.ParentContentBackup as TreeViewItems;
                    if (parent == null)
                    {
                        tvPatchBackup.Items.Remove(item);
                    }
                    else
                    {
                        parent.Child.Remove(item);
                        parent.Items.Remove(item);
                    }
                }
                // Each folder that lost items is refreshed once.
                foreach (var parent in entries.Select(x => x.ParentContentBackup).OfType<TreeViewItems>().Distinct())
                {
                    parent.Refresh();
                }
                // Undo inserts in list order, so each lower place comes first.
                _undoRedo.InsertUndo(entries.OrderBy(x => x.Index).Cast<ItemBackup>().ToList(), ActionType.PoolDelete);
                CreateSortJson();
                SwitchBackupRestore();
            }
            catch (Exception ex)
            {
                HandleCommonException(ex);
            }
        }

        /// <summary>
        /// Nothing enters or leaves a backup folder but by a reorder inside it. Pool items move only
        /// as one unbroken run of siblings (PoolStartDrag), and folders only among the top-level
        /// items.
        /// </summary>
        private bool IsDropAllow(int count, DragSource source, TreeViewItems parent, bool isOneItem, bool isFolderOneItem, bool isContinuous)
        {
            if (count <= 0)
            {
                return false;
            }
            // Outside or list files may go anywhere except into a backup folder.
            if (source != DragSource.PatchPool)
            {
                return parent == null || !parent.IsBackup;
            }
            // Pool items must form an unbroken run, and they enter a folder only when no folder is
            // among them. A backup folder is involved only for a reorder within it, so a top-level
            // run dropped inside a backup is refused.
            bool backup = (parent != null && parent.IsBackup) || (_dragParent != null && _dragParent.IsBackup);
            return isContinuous && _firstIndexDrag >= 0
                   && !(parent != null && (isFolderOneItem || _poolSelectedItems.Any(i => i.IsFolder)))
                   && (!backup || Equals(parent, _dragParent));
        }

        /// <summary>
        /// Drags the selected pool items as their files, folders as folders; _dragParent and
        /// _firstIndexDrag tell the drop handlers where the run starts (-1: not one run).
        /// </summary>
        private void PoolStartDrag()
        {
            // A copy, so selection changes during the drag do not alter it.
            var items = _poolSelectedItems.ToList();
            _dragParent = items[0].Parent as TreeViewItems;
            IList collection = _dragParent == null ? (IList)tvPatchBackup.Items : _dragParent.Child;
            var sorted = items.OrderBy(i => collection.IndexOf(i)).ToList();
            // Items that are not one run start at -1, which IsDropAllow refuses.
            _firstIndexDrag = DragIsContinuous(items) ? collection.IndexOf(sorted[0]) : -1;
            allowDrag = false;
            try
            {
                var data = new DataObject(DataFormats.FileDrop, sorted.Select(i => i.Path).ToArray());
                // Blocks until the drop ends; the finally then clears the drag state for the next
                // one.
                DragDrop.DoDragDrop(tvPatchBackup, data, DragDropEffects.Copy);
            }
            finally
            {
                _dragParent = null;
                _firstIndexDrag = -1;
                Tv_ClearHighlight();
            }
        }

        /// <summary>
        /// Copies dropped patch files into the pool: into parent (null: the top level) at index (-1:
        /// the end). Rows dragged together from the list arrive as one numbered "New Patch Group"
        /// folder (ListStartDrag); at the top level they become a new group of that name.
        /// </summary>
        private void PoolInsert(List<string> files, TreeViewItems parent, int index = -1)
        {
            try
            {
                if (files.Count == 0)
                {
                    return;
                }
                var created = new List<ItemBackup>();
                // A group is recognised by its folder's name and by all files sharing that folder.
                string groupDir = Path.GetDirectoryName(files[0]);
                // At the top level, several files from one "New Patch Group" folder become one
                // group, with its files in number order; anything else is copied item by item.
                if (parent == null && files.Count > 1 && Path.GetFileName(groupDir).StartsWith("New Patch Group")
                    && files.All(f => Path.GetDirectoryName(f) == groupDir))
                {
                    string folder = FunctionCommons.NonDuplicateFileName(Path.Combine(TextConst.folderPatchPool, Path.GetFileName(groupDir)));
                    Directory.CreateDirectory(folder);
                    var group = new TreeViewItems(EffectPanel.ListEffect, indexer.Indices());
                    group.SetDetail(Path.GetFileName(folder), folder, false);
                    foreach (var file in files.OrderBy(GetFileIndex))
                    {
                        group.AddItemChild(PoolCopy(file, folder));
                    }
                    group.Refresh();
                    tvPatchBackup.Items.Insert(index < 0 ? tvPatchBackup.Items.Count : Math.Min(index, tvPatchBackup.Items.Count), group);
                    created.Add(new UndoRedoItemPatchPool { ItemBackup = group, ParentContentBackup = tvPatchBackup });
                }
                else
                {
                    foreach (var file in files)
                    {
                        var item = PoolCopy(file, parent?.Path ?? TextConst.folderPatchPool);
                        if (parent != null)
                        {
                            // index rises with each file, so the files stay together and in order;
                            // -1 appends each one at the end.
                            parent.InsertItemChildAt(index < 0 ? parent.Child.Count : Math.Min(index++, parent.Child.Count), item);
                        }
                        else
                        {
                            tvPatchBackup.Items.Insert(index < 0 ? tvPatchBackup.Items.Count : Math.Min(index++, tvPatchBackup.Items.Count), item);
                        }
                        created.Add(new UndoRedoItemPatchPool { ItemBackup = item, ParentContentBackup = (object)parent ?? tvPatchBackup });
                    }
                    parent?.Refresh();
                }
                // One PoolCreate step covers every item made here.
                _undoRedo.InsertUndo(created, ActionType.PoolCreate);
                CreateSortJson();
                SwitchBackupRestore();
            }
            catch (Exception ex)
            {
                HandleCommonException(ex);
            }
        }

        /// <summary>
        /// A pool copy of a patch file, named after its patch ("PATCH" when that leaves nothing).
        /// </summary>
        private TreeViewItems PoolCopy(string file, string folder)
        {
            // A file that does not parse still gets an item; its copy is named PATCH.zptc, and it
            // counts as incompatible while a unit is loaded.
            var patch = StaticMethod.GetPatchInformation(file);
            string name = FunctionCommons.RemoveIllegalFilenameChars(patch?.PatchNameStr ?? "");
            // NonDuplicateFileName supplies a free name, so the copy never overwrites an existing
            // file.
            string target = FunctionCommons.NonDuplicateFileName(Path.Combine(folder, (name.Length > 0 ? name : "PATCH") + ".zptc"));
            FunctionCommons.SafeCopyFile(file, target, false);
            var item = new TreeViewItems(EffectPanel.ListEffect, indexer.Indices());
            item.SetDetail(patch?.PatchNameStr ?? name, target, IsIncompatible(patch));
            return item;
        }

        /// <summary>
        /// Moves count pool items, from fromIndex under fromParent (null: the top level), to toIndex
        /// under toParent (-1: the end). Patch files follow their item into its folder; a folder's
        /// file names carry its order (TreeViewItems.Refresh), the sort file the top level's.
        /// </summary>
        private void PoolSort(int count, TreeViewItems fromParent, int fromIndex, TreeViewItems toParent, int toIndex)
        {
            try
            {
                IList from = fromParent == null ? (IList)tvPatchBackup.Items : fromParent.Child;
                // Out-of-range requests do nothing: with 5 items, a fromIndex of 3 and a count of
                // 3 is refused.
                if (count <= 0 || fromIndex < 0 || fromIndex + count > from.Count)
                {
                    return;
                }
                bool same = Equals(fromParent, toParent);
                var root = tvPatchBackup.Items.Cast<TreeViewItems>().ToList();
                // The child lists before the move are saved for undo. Within one parent, the old
                // order is restored; across parents, both lists and the top level are restored.
                var fromBefore = fromParent?.Child.ToList();
                var toBefore = toParent?.Child.ToList();
                // Items are taken from the source, then removed, so toIndex counts positions in
                // the list without them.
                var moved = from.Cast<TreeViewItems>().Skip(fromIndex).Take(count).ToList();
                foreach (var item in moved)
                {
                    if (fromParent == null)
                    {
                        tvPatchBackup.Items.Remove(item);
                    }
                    else
                    {
                        fromParent.Child.Remove(item);
                        fromParent.Items.Remove(item);
                    }
                }
                // A toIndex outside the new list means the end.
                int size = toParent == null ? tvPatchBackup.Items.Count : toParent.Child.Count;
                if (toIndex < 0 || toIndex > size)
                {
                    toIndex = size;
                }
                for (int i = 0; i < moved.Count; i++)
                {
                    var item = moved[i];
                    // Moving to another parent moves the patch file into that folder under a free
                    // name. Folders are not files, so their paths stay the same.
                    if (!same && File.Exists(item.Path))
                    {
                        string target = FunctionCommons.NonDuplicateFileName(
                            Path.Combine(toParent?.Path ?? TextConst.folderPatchPool, Path.GetFileName(item.Path)));
                        FunctionCommons.SafeCopyFile(item.Path, target, false);
                        File.Delete(item.Path);
                        item.Path = target;
                    }
                    if (toParent == null)
                    {
                        tvPatchBackup.Items.Insert(toIndex + i, item);
                    }
                    else
                    {
                        toParent.InsertItemChildAt(toIndex + i, item);
                    }
                }
                fromParent?.Refresh();
                // Each parent is refreshed once; within one parent a single refresh is enough.
                if (!same)
                {
                    toParent?.Refresh();
                }
                if (same)
                {
                    _undoRedo.InsertUndo(new List<ItemBackup>
                    {
                        new UndoRedoItemPatchPool { ParentContentBackup = (object)fromParent ?? tvPatchBackup, ListSort = fromBefore ?? root }
                    }, fromParent == null ? ActionType.PoolSortRoot : ActionType.PoolSortGroup);
                }
                else
                {
                    _undoRedo.InsertUndo(new List<ItemBackup>
                    {
                        new UndoRedoSortPatchPool
                        {
                            FromParentContentBackup = fromParent,
                            ToParentContentBackup = toParent,
                            Count = count,
                            FromIndex = fromIndex,
                            ToIndex = toIndex,
                            ListSortTree = root,
                            FromParentListSort = fromBefore,
                            ToParentListSort = toBefore
                        }
                    }, ActionType.PoolSort);
                }
                CreateSortJson();
                SwitchBackupRestore();
            }
            catch (Exception ex)
            {
                HandleCommonException(ex);
            }
        }

        /// <summary>
        /// Stored in the pool folder. PoolReload lists only patch files there, so the sort file
        /// never appears as an item.
        /// </summary>
        private static string SortFilePath
        {
            get { return Path.Combine(TextConst.folderPatchPool, "PatchPoolSort.json"); }
        }

        /// <summary>
        /// Saves the pool's order, its top level and each folder's patches, and the model of each
        /// backup, to the sort file that PoolReload reads.
        /// </summary>
        public void CreateSortJson()
        {
            try
            {
                // One SortObject per top-level item, each with its children, in tree order.
                var sort = new SortJson { Sorts = tvPatchBackup.Items.OfType<TreeViewItems>().Select(ToSortObject).ToList() };
                _javaScriptConverter.MaxJsonLength = maxJsonLength;
                Directory.CreateDirectory(TextConst.folderPatchPool);
                File.WriteAllText(SortFilePath, _javaScriptConverter.Serialize(sort));
            }
            catch (Exception ex)
            {
                HandleCommonException(ex);
            }
        }

        /// <summary>
        /// Recursive: a folder's entry carries its children's paths, which PoolItem reads as the
        /// folder's order.
        /// </summary>
        private static SortObject ToSortObject(TreeViewItems item)
        {
            return new SortObject
            {
                Path = item.Path,
                Model = item.Model,
                IsFolder = item.IsFolder,
                SubItem = item.Child.Select(ToSortObject).ToList()
            };
        }

        /// <summary>
        /// Builds the pool from its folders: groups and patches in folderPatchPool, backups in
        /// folderPatchBackup, in the order of the sort file; items it does not list follow by name.
        /// </summary>
        public void PoolReload()
        {
            // Runs only on the dispatcher; from another thread it queues itself and returns.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(PoolReload));
                return;
            }
            try
            {
                Directory.CreateDirectory(TextConst.folderPatchPool);
                Directory.CreateDirectory(TextConst.folderPatchBackup);
                List<SortObject> sorts = null;
                // A missing or unreadable sort file leaves sorts null, and the pool is then
                // ordered by number and name alone.
                try
                {
                    if (File.Exists(SortFilePath))
                    {
                        sorts = _javaScriptConverter.Deserialize<SortJson>(File.ReadAllText(SortFilePath))?.Sorts;
                    }
                }
                catch (Exception ex)
                {
                    FunctionCommons.LogError(ex);
                }
                // The backup folder is kept out of the pool folder's listing because its backups
                // are listed separately; Distinct drops paths found twice.
                var paths = Directory.GetDirectories(TextConst.folderPatchPool)
                    .Where(d => !SamePath(d, TextConst.folderPatchBackup))
                    .Concat(Directory.GetDirectories(TextConst.folderPatchBackup))
                    .Concat(Directory.GetFiles(TextConst.folderPatchPool, TextConst.PatchFilePattern))
                    .Distinct();
                // Each path finds its own entry in the sort file, which gives a folder its order
                // and model.
                var items = SortPaths(paths, sorts).Select(p => PoolItem(p, sorts?.FirstOrDefault(s => SamePath(s.Path, p)))).ToList();
                StaticMethod.UnselectAll(tvPatchBackup);
                _poolSelectedItems = new List<TreeViewItems>();
                lastPoolItem = null;
                StaticMethod.RefreshPatchPool(items, tvPatchBackup);
            }
            catch (Exception ex)
            {
                HandleCommonException(ex);
            }
            finally
            {
                // Set even on failure, so the pool does not keep NoAction on.
                poolLoaded = true;
                SwitchBackupRestore();
            }
        }

        /// <summary>
        /// Builds a pool item from disk; sort is the path's own entry in the sort file, or null.
        /// </summary>
        private TreeViewItems PoolItem(string path, SortObject sort)
        {
            var item = new TreeViewItems(EffectPanel.ListEffect, indexer.Indices());
            // A path that is not a folder is a patch, named after its patch, or after its file
            // name when the patch name is unavailable.
            if (!Directory.Exists(path))
            {
                var patch = StaticMethod.GetPatchInformation(path);
                item.SetDetail(patch?.PatchNameStr ?? Path.GetFileNameWithoutExtension(path), path, IsIncompatible(patch));
                return item;
            }
            item.SetDetail(Path.GetFileName(path), path, false);
            item.Model = sort?.Model;
            // Only patch files directly in the folder become children, in the order its sort entry
            // gives.
            foreach (var file in SortPaths(Directory.GetFiles(path, TextConst.PatchFilePattern), sort?.SubItem))
            {
                item.Child.Add(PoolItem(file, null));
            }
            item.Refresh();
            return item;
        }

        private static IEnumerable<string> SortPaths(IEnumerable<string> paths, List<SortObject> sorts)
        {
            // Listed paths come first, in sort-file order; the rest follow by number prefix, then
            // by name ignoring case. With B and A listed, the paths A, B, "3 - C" and "1 - D" come
            // out as B, A, "1 - D", "3 - C".
            var order = sorts?.Select(s => s.Path).ToList() ?? new List<string>();
            return paths.OrderBy(p =>
                {
                    int i = order.FindIndex(o => SamePath(o, p));
                    return i < 0 ? int.MaxValue : i;
                })
                .ThenBy(GetFileIndex)
                .ThenBy(p => p, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A plain case-insensitive compare with no path normalisation, so a folder path with a
        /// trailing separator differs from the same path without one.
        /// </summary>
        private static bool SamePath(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        #endregion
    }
}
