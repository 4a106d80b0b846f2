using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using SYDALIX.Common;
using SYDALIX.Common.InterfaceCommon;
using SYDALIX.Core;
using SYDALIX.Core.Helper;
using SYDALIX.Core.ObjectComponent;
using SYDALIX.Core.PatchFile;
using SYDALIX.EffectManageAppUI.Properties;
using SYDALIX.EffectManageAppUI.Utilities;
using SYDALIX.Framework.Common;
using SYDALIX.Framework.Constant;
using SYDALIX.Framework.Constant.EventsArgs;
using SYDALIX.Framework.IConnect.DM_MessageConnector;
using SYDALIX.EffectManageAppUI.Patches;
using SYDALIX.EffectManageAppUI.UndoRedo;
using ItemBackup = SYDALIX.EffectManageAppUI.UndoRedo.ItemBackup;

namespace SYDALIX.EffectManageAppUI
{
    /// <summary>
    /// Interaction logic for PatchPanel.xaml
    /// </summary>
    public partial class PatchPanel : UserControl
    {
        /// <summary>
        /// Property
        /// </summary>
        public bool NoAction
        {
            // Actions are blocked while an action is flagged, while the list is loading, while the
            // list is empty or null, or until the pool has loaded.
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
                    // The button refresh is posted to the UI thread because these setters can be
                    // called from worker threads.
                    Dispatcher.BeginInvoke(new Action(() => EnableBackupRestore(true)));
                }
            }
        }

        public bool NoUndo
        {
            // Unlike NoAction, undo stays allowed with an empty list, so an emptied list can still
            // be brought back.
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

        private void BackupAll_Click(object sender, RoutedEventArgs e)
        {
            // A backup during device synchronisation would read a list that is still changing, so
            // the click is ignored. The lock only guards the flag check, not the copy that
            // follows.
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
                string folder_Inside = string.Format(basename, device, now.ToString("yyyyMMdd_HH_mm"));
                newItem.Model = device;
                folder = Path.Combine(TextConst.folderPatchBackup, folder_Inside);
                // When a backup made in the same minute already exists, " (1)", " (2)" and so on
                // are tried until a free folder name is found.
                if (Directory.Exists(folder))
                {
                    string name = folder_Inside + " ({0})";
                    int num = 1;
                    while (Directory.Exists(Path.Combine(TextConst.folderPatchBackup, folder_Inside)))
                    {
                        folder_Inside = string.Format(name, num++);
                    }
                }
                // create folder
                folder = Path.Combine(TextConst.folderPatchBackup, folder_Inside);
                newItem.SetDetail(folder_Inside, folder, false);
                Directory.CreateDirectory(folder);

                for (int index = 0; index < ListPatch.Count; index++)
                {
                    PatchDataHdr phdr = Patch.ParserPatchFile(ListPatch[index].Path);
                    // Slots whose file has no parsed header or an empty patch name are left out of
                    // the backup.
                    if (phdr != null && !string.IsNullOrEmpty(phdr.PatchNameStr))
                    {
                        TreeViewItems newChild = CopyFileToPC(index, ListPatch[index].Path, folder);
                        if (newChild != null)
                            newItem.AddItemChild(newChild);
                    }
                }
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
                if (_undoRedoItems.Count > 0)
                    _undoRedo.InsertUndo(new List<ItemBackup>(_undoRedoItems), 3);
                _undoRedoItems.Clear();
                // Refresh runs after the insert so the pool tree reflects the new item before it
                // is reselected and the sort order is saved.
                StaticMethod.RefreshPatchPool(tvPatchBackup.Items.Cast<TreeViewItems>().ToList(), tvPatchBackup);
                // Reselect new item
                newItem.Refresh();
                (newItem).IsSelected = true;
                (newItem).Focus();
                CreateSortJson();
                SwitchBackupRestore();
            }
            catch (Exception ex)
            {
                HandleCommonException(ex, true);
            }
        }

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
                    // When a single patch is selected instead of a backup folder, its parent
                    // folder is restored as a whole. A null parent aborts the restore.
                    if (lastTreeItem.Child.Count == 0)
                    {
                        lastTreeItem = lastTreeItem.Parent as TreeViewItems;
                    }
                    if (lastTreeItem == null)
                        return;
                    totalFileBackup = lastTreeItem.Child.Count;
                    string[] listData = new string[lastTreeItem.Child.Count];
                    // One flag per backup child, in child order, is read later by DragGetFiles to
                    // decide which files go to the device.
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

        private int DragCountFiles(string[] data, string pattern, DragDestination destination)
        {
            return DragGetFiles(data, pattern, destination).Count;
        }

        private List<string> DragGetFiles(string[] data, string pattern, DragDestination destination)
        {
            List<string> output = new List<string>();
            if (data == null)
                return output;
            int i = 0;
            PatchDataHdr phr = null;
            // Files are handled in slot order. For example "3-Clean.x" sorts before "12-Lead.x",
            // and names without a numeric prefix go last.
            foreach (string ite in data.OrderBy(p => GetFileIndex(p)))
            {
                if (File.Exists(ite) && Match(ite, pattern))
                {
                    try
                    {
                        phr = Patch.ParserPatchFile(ite);
                    }
                    catch (Exception ex)
                    {
                        FunctionCommons.LogError(ex, 1);
                        // A file that fails to parse is logged and skipped, so one bad file does
                        // not abort the whole drop.
                        continue;
                    }
                    // Compatibility filtering applies only when files go onto the device list from
                    // outside the temporary list folder. Files from that folder, or dropped onto
                    // other targets, pass through unchecked.
                    if (destination == DragDestination.PatchList && !ite.Contains(TextConst.fldTmpPtcList))
                    {
                        // When RestoreAll has filled _compatibilities, the i-th accepted file
                        // takes its flag by position instead of being re-checked. This only lines
                        // up because both sides are ordered the same way by GetFileIndex.
                        if (_compatibilities != null && i < _compatibilities.Length)
                        {
                            if (_compatibilities[i++])
                                output.Add(ite);
                        }
                        else if (!IsIncompatible(phr))
                            output.Add(ite);
                    }
                    else
                        output.Add(ite);
                }
                else if (Directory.Exists(ite))
                {
                    // Folders outside the pool and temporary locations are ignored entirely.
                    if (ite.Contains(TextConst.folderPatchPool) || ite.Contains(TextConst.fldTmpPtcPool) || ite.Contains(TextConst.fldTmpPtcList))
                    {
                        // A pool folder dropped back onto the pool is kept as one folder entry,
                        // not expanded, so it can be moved as a whole. Other known folders are
                        // expanded into their matching files.
                        if (!(destination == DragDestination.PatchPool && ite.Contains(TextConst.folderPatchPool)))
                        {
                            var listPatch = Directory.GetFiles(ite, pattern).OrderBy(p => GetFileIndex(p)).ToArray();
                            if (destination == DragDestination.PatchList && !ite.Contains(TextConst.fldTmpPtcList))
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
                                    // This shares the counter i with the single-file branch, so
                                    // flags are consumed in the order files are met across all
                                    // dropped entries.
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
                            output.Add(ite);
                    }
                }
            }
            return output;
        }

        /// <summary>
        /// A drag counts as from the list only if every file comes from the temporary list folder,
        /// and as from the pool only if every file comes from a pool location. Anything mixed, or a
        /// null input, is Other.
        /// </summary>
        private DragSource DragGetSource(string[] data, string pattern, DragDestination destination)
        {
            bool listSource = true, poolSource = true;
            if (data == null)
                return DragSource.Other;
            foreach (string item in DragGetFiles(data, pattern, destination))
            {
                if (!item.Contains(TextConst.fldTmpPtcList))
                    listSource = false;
                if (!item.Contains(TextConst.fldTmpPtcPool) && !item.Contains(TextConst.folderPatchPool))
                    poolSource = false;
                if (!listSource && !poolSource)
                    return DragSource.Other;
            }
            // Because the pool and list locations are distinct, at most one of the two flags stays
            // true. If both somehow stay true, for example when nothing survives filtering, the
            // result is Other.
            if (poolSource && !listSource)
                return DragSource.PatchPool;
            return listSource && !poolSource ? DragSource.PatchList : DragSource.Other;
        }

        private static bool DragIsContinuous(List<TreeViewItems> items)
        {
            // An empty or null selection counts as continuous, so callers need no special case for
            // it.
            if (items == null || items.Count == 0)
                return true;
            DependencyObject parent = items[0].Parent;
            // Kiểm tra parent
            if (!items.All(item => ReferenceEquals(parent, item.Parent)))
                return false;
            // Kiểm tra indexOf
            IEnumerable<int> indexes;
            // Only a TreeView or TreeViewItem parent can report child positions; any other parent
            // makes the selection count as not continuous.
            if (parent is TreeView)
                indexes = items.Select(item => (parent as TreeView).Items.IndexOf(item));
            else if (parent is TreeViewItem)
                indexes = items.Select(item => (parent as TreeViewItem).Items.IndexOf(item));
            else
                return false;
            int min = indexes.Min();
            int max = min + indexes.Count() - 1;
            return indexes.All(index => index <= max);
        }

        #region Drag Match
        private static string WildcardToRegex(string pattern)
        {
            // Regex.Escape turns '*' and '?' into "\*" and "\?", so only those escaped forms are
            // swapped for ".*" and ".". Anchoring makes the whole file name match, so "*.x"
            // becomes "^.*\.x$".
            return "^" + Regex.Escape(pattern).Replace("\\*", ".*").Replace("\\?", ".") + "$";
        }

        private static bool Match(string filePath, string wildcard)
        {
            return Regex.IsMatch(Path.GetFileName(filePath), WildcardToRegex(wildcard));
        }

        /// <summary>
        /// Returns the number before the first '-' in the file name, or 10000 when there is no dash
        /// or the prefix is not an integer. This keeps unnumbered files after numbered ones.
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

        private void Scrollbar_PreventRightClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Right)
            {
                e.Handled = true;
            }
        }

        private const int Distance = 15;

        private void Thumb_OnDragDelta(object sender, DragDeltaEventArgs e)
        {

        }

        private void PatchPanel_OnLoaded(object sender, RoutedEventArgs e)
        {

        }

        private void UserControl_SizeChanged(object sender, SizeChangedEventArgs e)
        {
        }

        private SYDALIX.EffectManageAppUI.UndoRedo.IUndoRedo _undoRedo = UndoRedoImp.Create();

        MainWindow _window = null;

        DeviceProperty _property = DeviceProperty.Instance();

        DelayedChangeNotifier<bool> _syncChangeNotifier;

        uint _totalPatch;
        uint _numBankInAGroup;
        uint _numPatchInBank;
        uint _numGroup;

        Point _clickPoint;
        SynchronizationContext _uiContext = null;

        PatchIndexer indexer = new PatchIndexer();

        private void OnPatchDataChanged(uint groupOffset, uint bankOffset, uint patchOffset)
        {
            if (indexer.IsLoaded)
            {
                ListLoad();
            }
        }

        private void OnSynchronizationChanged(bool isSynchronizing)
        {
            // This fires through the delayed notifier. A change to true is reported at once, while
            // a change back to false waits at least 1 s, and at most 10 s, of stable value.
            NoAction = isSynchronizing;
        }

        private void OnRestoreEnded(int count, int total)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                MessageDialog.Show(string.Format(dict["PatchRestore"].ToString(), count, total), false);
                // Scrolling is posted again at idle priority so it runs after the dialog and the
                // list have rendered.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (dgPatchClient.Items.Count > 0)
                        dgPatchClient.ScrollIntoView(dgPatchClient.Items[0]);
                }),
                DispatcherPriority.ApplicationIdle, null);
            }));
        }
        SYDALIX.Core.PatchCompatibility _deviceCompatibility;

        public bool IsEject = false;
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

        void BackupSendBuffer(PatchRows rowCurrent)
        {
            if (rowCurrent == null)
                return;
            //set current index
            _rowIndexRowBuffer = ListPatch.IndexOf(rowCurrent);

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

        public void Undo()
        {
            if (NoUndo)
                return;
            try
            {
                int undoType = _undoRedo.Undo(ref ListPatch, _interactSys, this);
                // Undo types 1 and 2 change the device list, so the list is reordered. Other types
                // touch the pool, so its saved sort order is rewritten.
                if (undoType != 1 && undoType != 2)
                    CreateSortJson();
                else
                    ListReOrder();
            }
            catch (Exception ex)
            {
                HandleCommonException(ex, true);
            }
        }

        public void Eject()
        {
            try
            {
                // All teardown runs under the patch lock so a running synchronisation cannot touch
                // the list while it is cleared. Undo history is dropped because it refers to the
                // ejected device.
                lock (_property.patchLock)
                {
                    LoadingList = true;
                    ListPatch.Clear();
                    ListRefreshUI();
                    _undoRedo.Clear();
                    FunctionCommons.EmptyDirectory(TextConst.folderDatabackupTemp);
                    IsEject = true;
                    UnloadDevice();
                }
                // The pool reload runs after the lock is released.
                PoolReload();
            }
            catch (Exception ex)
            {
                HandleCommonException(ex, true);
            }
        }

        public void Unload()
        {
            ListEndChangeText(_cellIndex, true, true);
            PoolEndChangeText(true);
        }

        readonly object _actionLock = new object();
        bool loadingList = false;

        bool _noAction = false;

        List<PatchRows> _listPatchLocalSelect = new List<PatchRows>(); //store current multi select row   

        List<string> _patchFileDrag = new List<string>();

        List<TreeViewItems> _poolSelectedItems = new List<TreeViewItems>();
        ICommon _interactSys;
        List<ItemBackup> _undoRedoItems;

        public bool _isDragging = false;
        private DataGridRow _dataGridRow;

        private int _firstIndexDrag = 0;

        public bool IsDragPatchRow = false;
        private int _indexPatchRow;
        int _rowIndexRowBuffer = -1;
        int _rowIndexRowBufferEnd = -1;
        int _rowIndexRowBufferCount;

        TreeViewItems _dragParent = null;
        List<int> _listIndexSelect = null;

        bool[] _compatibilities;
        bool _allowListTextChange;
        TreeViewItems _currentItemRightClick;
        TreeViewItems _patchPoolChangeText;
        Patch _patchInfo = new Patch();
        BrushConverter _bc = new BrushConverter();
        int _cellIndex;
        PatchRows _patchRows;
        string _pathChange;
        TextBox _textBoxChangeText;
        string _oldText;
        PatchRows _changeRow;
        int _mouseClickPatchPoolCount;
        JavaScriptSerializer _javaScriptConverter = new JavaScriptSerializer();

        public bool isDraggingPatchList = true;
        bool allowDrag = false;
        long lastTime = 0;
        int timePass = 0;
        long dragStartTime = 0;

        readonly ReferenceWrapper<bool> isDraggingOver = new ReferenceWrapper<bool>();

        private readonly List<PatchRows> emptyListPatch;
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
        private bool willChangeText;
        private bool poolLoaded;
        private TreeViewItems lastPoolItem;
        private bool willDeselect;

        #region PatchClient
        public PatchPanel(SYDALIX.Common.InterfaceCommon.ICommon interactSys, MainWindow owner)
        {
            InitializeComponent();
            DataContext = this;
            emptyListPatch = new List<PatchRows>();
            // Sixteen blank rows keep the grid filled before any device data arrives.
            for (int i = 0; i < 16; i++)
            {
                PatchRows row = new PatchRows(EffectPanel.ListEffect);
                row.Index = i;
                emptyListPatch.Add(row);
            }
            dgPatchClient.ItemsSource = emptyListPatch;

            try
            {
                // The UI context is captured here, so the constructor must run on the UI thread.
                _uiContext = SynchronizationContext.Current;

                StaticMethod.AllowMultiSelection(tvPatchBackup);
                tvPatchBackup.SelectedItemChanged += TvPatchBackup_OnSelectionChanged;

                _interactSys = interactSys;
                _interactSys.PatchDataChanged += OnPatchDataChanged;
                _interactSys.RestoreEnded += OnRestoreEnded;

                _syncChangeNotifier = new DelayedChangeNotifier<bool>();
                _syncChangeNotifier.WaitTime = 1000;
                _syncChangeNotifier.MaxWaitTime = 10000;
                _syncChangeNotifier.NotifyOnChangeOnly = true;
                _syncChangeNotifier.InstantNotifyValues.Add(true);
                _property.SynchronizationChange += new DeviceProperty.SynchronizationHandler(_syncChangeNotifier.Change);
                _syncChangeNotifier.Changed += OnSynchronizationChanged;

                _window = owner;
                // In simulated mode, fixed device properties stand in for values that a real
                // device would report, so the panel can lay out patches without hardware.
                if (!TextConst.IsRealDevice)
                { // If use mini device
                    _property.ComDeviceID = 0x6E;
                    _property.ComDeviceIDFull = 0x6E0000;
                    // With 200 patches, 4 per bank and 8 per group, the layout works out to 50
                    // banks and 25 groups.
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
    }
}
