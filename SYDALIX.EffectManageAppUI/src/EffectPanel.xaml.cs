/*
 * Manages a panel that pairs a tree of effects available on the server side with a data grid of
 * effects held on the connected device, and keeps the two in step. Effects reach the grid by drag
 * and drop or the Add button, which call _interactSys.UpdateFileZT2 with an id and a code and then
 * reload the grid from Effecter. Removing, restoring and favoriting also go through _interactSys,
 * while the tree's New and Removed marks are updated to match. DeviceProperty supplies connection
 * state, the file counter, the free-space figure and a lock held during row drags. Sorting
 * rebuilds the grid from listSorted and applies an EffectSorter whose last sort key is always the
 * category column.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using SYDALIX.Common.InterfaceCommon;
using SYDALIX.Core.Helper;
using SYDALIX.Core.ObjectComponent;
using SYDALIX.EffectManageAppUI.Models;
using SYDALIX.Framework.Common;
using SYDALIX.Framework.Constant;

namespace SYDALIX.EffectManageAppUI
{
    public partial class EffectPanel : UserControl
    {
        /// <summary>
        /// Bound from XAML through DataContext. This collection also holds the blank placeholder
        /// rows, so its count is never below the placeholder count after a reset.
        /// </summary>
        public ObservableCollection<EffectRows> EffectList
        {
            get { return effectList; }
        }

        /// <summary>
        /// Static, so every panel instance shares it. It holds only the real device rows added
        /// through AddToDataGrid, never the placeholders, and several guards treat a count of zero
        /// as having nothing to act on.
        /// </summary>
        public static List<EffectRows> ListEffect = new List<EffectRows>();
        /// <summary>
        /// The last row set fetched from the device in LoadToDataGrid; SortDataGrid(Column, bool)
        /// rebuilds both lists from a copy of it.
        /// </summary>
        private List<EffectRows> listSorted = new List<EffectRows>();

        /// <summary>
        /// Both sort arrows are loaded once per type and shared; SetSortIcon assigns them to the
        /// header images.
        /// </summary>
        private static readonly System.Windows.Media.Imaging.BitmapImage iconSortAsc = LoadBitmapFromResource("Resource\\sort-up.png");
        private static readonly System.Windows.Media.Imaging.BitmapImage iconSortDes = LoadBitmapFromResource("Resource\\sort-down.png");
        /// <summary>
        /// Shared device state read for connection status, the file counters, free space and the
        /// patch lock.
        /// </summary>
        private readonly DeviceProperty _property = DeviceProperty.Instance();

        /// <summary>
        /// Static list of top-level model folders built by LoadEffectToServer; the recursive tree
        /// helpers start from it.
        /// </summary>
        public static List<TreeViewItems> ListEffectServer = new List<TreeViewItems>();
        /// <summary>
        /// Working copy of listSorted used while the grid is rebuilt.
        /// </summary>
        private List<EffectRows> listNew = new List<EffectRows>();

        /// <summary>
        /// True from the start of a tree drag until the button is released or the drop is handled.
        /// </summary>
        private bool _isDragging;

        /// <summary>
        /// Tree item captured when a drag or an add starts; DgEffectClient_Drop checks it before
        /// adding.
        /// </summary>
        private TreeViewItems _effectServerSelect;
        /// <summary>
        /// Created in the constructor before InitializeComponent, so the EffectList getter has a
        /// collection once bindings run.
        /// </summary>
        private readonly ObservableCollection<EffectRows> effectList;
        /// <summary>
        /// Exactly 16 blank rows built once and reused for padding; the same instances also fill
        /// the grid after every reset.
        /// </summary>
        private readonly List<EffectRows> emptyListEffect;
        private ICommon _interactSys;
        private EffectRows rowAdd;
        private DataGridRow _rowSelect;
        private Point clickPoint;
        private BitmapImage image;
        private uint _totalFileEffect = 0;
        private Effecter effecter = new Effecter();
        /// <summary>
        /// Localized texts are read from it by key for dialogs, menus and labels; a missing key
        /// throws, which the surrounding handlers catch and log.
        /// </summary>
        public ResourceDictionary dict = new ResourceDictionary();
        private Window _window;
        /// <summary>
        /// Last sorted column, set by SetSortIcon and reused by LoadToDataGrid so a reload keeps
        /// the same sort.
        /// </summary>
        private Column column;
        /// <summary>
        /// Direction for the next sort; DgEffectClient_Sorting sets it and LoadToDataGrid reuses
        /// it.
        /// </summary>
        private bool ascending = true;
        private Dictionary<int, ListSortDirection> columnSortDict = new Dictionary<int, ListSortDirection>();

        /// <summary>
        /// Each value stands for a grid display index in SortDataGrid and SetSortIcon: Category 0,
        /// Name 1, Use 3, Favorite 4. Comment has no index of its own.
        /// </summary>
        private enum Column : int
        {
            Category,
            Use,
            Favorite,
            Name,
            Comment
        }

        #region Constructor
        /// <summary>
        /// Wires the device interface, fills the grid with 16 placeholders and builds the tree
        /// without device status, because the tree is built before any connection is checked.
        /// </summary>
        public EffectPanel(ICommon interactSys, Window window)
        {
            effectList = new ObservableCollection<EffectRows>();
            InitializeComponent();

            // set bind data vao datagrid
            DataContext = this;

            _interactSys = interactSys;
            // Any patch change leads to a full recount of the Use column.
            _interactSys.PatchDataChanged += OnPatchDataChanged;
            btAdd.IsEnabled = false;
            // The placeholder list and the bound collection get the same 16 instances, so
            // ListClear can put back exactly these rows.
            emptyListEffect = new List<EffectRows>();
            for (int i = 0; i < 16; i++)
            {
                var row = new EffectRows();
                emptyListEffect.Add(row);
                effectList.Add(row);
            }
            // Passing false gives every tree leaf the plain Nothing status, whatever the device
            // holds.
            LoadEffectToServer(false);
            _window = window;

            // Without a real device the file counter starts at 100, while CheckFileLimit caps it
            // at 255.
            if (!TextConst.IsRealDevice)
            {
                _property.CurrentNumberOfFiles = 100;
            }
        }

        /// <summary>
        /// All three arguments are ignored; the whole grid is recounted for whatever patch changed.
        /// </summary>
        private void OnPatchDataChanged(uint groupNo, uint bankNo, uint patchNo)
        {
            ListUpdateUse();
        }
        #endregion

        #region Drag list effect server
        /// <summary>
        /// Set when a scrollbar receives a mouse press, so dragging the scrollbar thumb does not
        /// start an effect drag; it is cleared when the left button is up.
        /// </summary>
        private bool _isScrollFocus = false;

        /// <summary>
        /// Starts a drag on the first mouse move with the left button down. DoDragDrop blocks until
        /// the drop ends, so the flag stops a second drag from starting during it.
        /// </summary>
        private void TvEffectServer_MouseMove(object sender, MouseEventArgs e)
        {
            try
            {
                // drag effect server
                if (e.LeftButton == MouseButtonState.Pressed)
                {
                    // Only one drag per button press: later moves are ignored until the button is
                    // released and the else branch resets the flags.
                    if (!_isDragging && !_isScrollFocus)
                    {
                        _isDragging = true;
                        _effectServerSelect = (TreeViewItems) TvEffectServer.SelectedItem;
                        // The same custom format string is checked in Dg_OnPreviewDragOver, and
                        // the payload must stay a TreeViewItems for the drop to be accepted.
                        var data = new DataObject("TORLETOR Guitar Lab", _effectServerSelect);
                        // Folders cannot be dragged, and leaves only when the Add button is
                        // enabled, so dragging follows the same rule as the button.
                        if (_effectServerSelect.Child.Count == 0 && btAdd.IsEnabled)
                        {
                            DragDrop.DoDragDrop(TvEffectServer, data, DragDropEffects.Copy);
                        }
                        else
                        {
                            // The drag is refused, so the captured item is dropped and a later
                            // move can try again.
                            _isDragging = false;
                            _effectServerSelect = null;
                        }
                    }
                }
                else
                {
                    // Left button up: all drag state is cleared, including the scrollbar flag.
                    _isDragging = false;
                    _effectServerSelect = null;
                    _isScrollFocus = false;
                }
            }
            catch (Exception ex)
            {
                LogProvider.Instance.WriteLog(ex, LogLevels.Error);
            }
        }
        #endregion
        #region Change position effect client
        private void DgEffectClient_MouseEnter(object sender, MouseEventArgs e)
        {
        }
        /// <summary>
        /// Without a connection or with no real rows the drop is swallowed. Otherwise the item
        /// captured when the drag began decides whether an add happens, although AddNewEffect reads
        /// the tree's current selection again.
        /// </summary>
        private void DgEffectClient_Drop(object sender, DragEventArgs e)
        {
            if (!_property.IsConnected || ListEffect.Count <= 0)
            {
                e.Handled = true;
                return;
            }
            try
            {
                _isDragging = false;
                // The field is null when the drag began somewhere other than the tree, so such
                // drops add nothing.
                if (_effectServerSelect != null)
                {
                    AddNewEffect();
                }
            }
            catch (Exception ex)
            {
                LogProvider.Instance.WriteLog(ex, LogLevels.Error);
            }
        }
        #endregion
        #region EffectContextMenu
        /// <summary>
        /// Opens the confirmation dialog for the selected row; ChangeFavoriteEffect returns at once
        /// on a null row.
        /// </summary>
        private void FavoritesItem_OnClick(object sender, RoutedEventArgs e)
        {
            var effectRow = DgEffectClient.SelectedItem as EffectRows;
            ChangeFavoriteEffect(effectRow);
        }

        /// <summary>
        /// Asks for confirmation before toggling the removed state of the selected row. The text
        /// differs by state: restoring names the effect, removing also shows how many units use it.
        /// </summary>
        protected void Remove_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                var effectRow = DgEffectClient.SelectedItem as EffectRows;
                if (effectRow == null) return;
                DialogComfirm dialog = new DialogComfirm();
                var message = "";
                message += effectRow.IsRemove
                    ? string.Format(dict["Effect_RestoreDialog"].ToString(), effectRow.EffectName)
                    : string.Format(dict["Effect_Delete"].ToString(), effectRow.EffectName) + "\n"
                      + string.Format(dict["UnitUseProperty"].ToString(), effectRow.Use);
                dialog.SetLabel(message);
                // The dialog's default choice follows the row's removed state.
                dialog.SetDefault(effectRow.IsRemove);
                dialog.Owner = _window;
                dialog.ShowDialog();
                // RemoveOrActiveEffect acts on every selected row, not only the one named in the
                // dialog.
                if (dialog.IsConfirm)
                {
                    RemoveOrActiveEffect(true);
                    EnableButtonLoadDevice(true);
                }
            }
            catch (Exception ex)
            {
                LogProvider.Instance.WriteLog(ex, LogLevels.Error);
            }
        }

        /// <summary>
        /// Shows the property dialog for a real, non-dummy row; the dialog labels are filled from
        /// the row and from localized texts.
        /// </summary>
        private void menuItemProperty_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var row = DgEffectClient.SelectedItem as EffectRows;
                // Empty placeholders and the dummy effect have no properties to show.
                if (row == null || row.IsEmpty || 
                    row.id == MidiConstants.DummyEffectID) return;
                var effInforWindow = new PropertyEffectPanel();
                effInforWindow.SetLabel6(string.Format(dict["EffectName"].ToString() + " :"));
                effInforWindow.SetLabel7(string.Format(dict["Category"].ToString() + " :"));
                effInforWindow.SetLabel4(row.comment);
                effInforWindow.SetLabel3(string.Format(dict["UnitUseProperty"].ToString(), row.Use));
                effInforWindow.SetLabel5(dict["Version"].ToString() + " :    " + row.version);
                effInforWindow.SetLabel(row.EffectName);
                effInforWindow.SetLabel1(row.category);
                effInforWindow.Owner = _window;
                effInforWindow.ShowDialog();
            }
            catch (Exception ex)
            {
                LogProvider.Instance.WriteLog(ex, LogLevels.Error);
            }
        }
        #endregion
        #region Click DataRow
        /// <summary>
        /// Double-clicking a real row opens the same property dialog as the context menu item.
        /// </summary>
        private void Dg_RowDoubleClick(object sender, MouseButtonEventArgs e)
        {
            try
            {
                var row = DgEffectClient.SelectedItem as EffectRows;
                if (row == null || row.IsEmpty || 
                    row.id == MidiConstants.DummyEffectID) return;
                var effInforWindow = new PropertyEffectPanel();
                effInforWindow.SetLabel6(string.Format(dict["EffectName"].ToString() + " :"));
                effInforWindow.SetLabel7(string.Format(dict["Category"].ToString() + " :"));
                effInforWindow.SetLabel4(row.comment);
                effInforWindow.SetLabel3(string.Format(dict["UnitUseProperty"].ToString(), row.Use));
                effInforWindow.SetLabel5(dict["Version"] + " :    " + row.version);
                effInforWindow.SetLabel(row.EffectName);
                effInforWindow.SetLabel1(row.category);
                effInforWindow.Owner = _window;
                effInforWindow.ShowDialog();
            }
            catch (Exception ex)
            {
                LogProvider.Instance.WriteLog(ex, LogLevels.Error);
            }
        }
        #endregion
        /// <summary>
        /// Marks every drag-over as handled, so the grid's own handling never runs. Data without
        /// the custom format, or whose payload is not a TreeViewItems, gets no effect; otherwise
        /// e.Effects is left as the drag source offered it.
        /// </summary>
        private void Dg_OnPreviewDragOver(object sender, DragEventArgs e)
        {
            e.Handled = true;
            try
            {
                if (!e.Data.GetDataPresent("TORLETOR Guitar Lab"))
                {
                    e.Effects = DragDropEffects.None;
                    return;
                }


                object data = e.Data.GetData("TORLETOR Guitar Lab");
                if (data == null || !(data is TreeViewItems))
                {
                    e.Effects = DragDropEffects.None;
                    return;
                }

                FunctionCommons.LogDebugFormat("FOO: " + data.GetType());
            }
            catch (Exception)
            {
                e.Effects = DragDropEffects.None;
            }
        }

        /// <summary>
        /// A click on a row's image restores a removed effect. The file-count and file-size limits
        /// are checked first, and both show a message and stop when exceeded.
        /// </summary>
        private void Image_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (!CheckFileLimit())
                {
                    MessageDialog.Show(string.Format(dict[("LimitedFiles")].ToString()), false);
                    return;
                }

                var dp = sender as DependencyObject;
                if (dp == null) return;
                var rowDataGrid = dp.GetAncestor<DataGridRow>();
                if (rowDataGrid == null) return;
                var effectRow = rowDataGrid.Item as EffectRows;
                // The effect file is looked up by the row's id, and its size on disk is compared
                // with the device's free space.
                var fileEffect = effecter.GetAnEffectPool(effectRow.id).filename;
                long file_length = new FileInfo(fileEffect).Length;
                if (!CheckFileSizeLimit(file_length))
                {
                    MessageDialog.Show(string.Format(dict[("LimitedFileSize")].ToString()), false);
                    return;
                }

                // Only a single click on a removed row acts; other clicks stop after the limit
                // checks.
                if (effectRow != null && effectRow.IsRemove && e.ClickCount == 1)
                {

                    if (effectRow.IsRemove)
                    {
                        EffectPool effectpool = null;
                        // The first pool with the row's id, across every model, supplies the
                        // version shown after the restore; with no match nothing changes.
                        foreach (var zdlModel in effecter.ALLZDLModel)
                        {
                            effectpool = zdlModel.ListEffectPools.FirstOrDefault(eff => eff.id == effectRow.id);
                            if (effectpool != null) break;
                        }
                        if (effectpool == null) return;                        
                        effectRow.version = effectpool.version;
                    }
                    // The row is restored here. Code 2 is the same one AddNewEffect sends for an
                    // id already listed, and the file counter grows by one.
                    effectRow.IsRemove = !effectRow.IsRemove;
                    _interactSys.UpdateFileZT2(effectRow.id, 2);
                    _property.CurrentNumberOfFiles = _property.CurrentNumberOfFiles + 1;
                    // The tree mirrors the grid, so the matching leaf loses its Removed mark and
                    // the Add button is checked again.
                    SetTreeViewRemoved(ListEffectServer, effectRow.id, false);
                    EnableButtonLoadDevice(true);

                }
            }
            catch (Exception ex)
            {
                LogProvider.Instance.WriteLog(ex, LogLevels.Error);
            }
        }
        #region common
        /// <summary>
        /// Shows the context menu only for real rows while connected. The row with id 1,
        /// placeholders and the dummy effect hide it, and any error during setup also hides it.
        /// </summary>
        private void EffectContextMenu_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            try
            {
                EffectContextMenu.Visibility = Visibility.Visible;
                EffectContextMenu.IsOpen = true;
                var row = DgEffectClient.SelectedItem as EffectRows;
                if (row != null)
                {
                    // With no row selected this check is skipped and the menu can still open, but
                    // all three items are disabled below.
                    if (row.id == 1 || row.IsEmpty || 
                        row.id == MidiConstants.DummyEffectID)
                    {
                        EffectContextMenu.Visibility = Visibility.Hidden;
                        EffectContextMenu.IsOpen = false;
                        return;
                    }
                }
                if (!_property.IsConnected)
                {
                    EffectContextMenu.Visibility = Visibility.Hidden;
                    EffectContextMenu.IsOpen = false;
                    return;
                }
                // The favourite text offers the opposite of the row's current state; with no row
                // the Off text is shown.
                string favoriteHeader = row != null && !row.IsFavorite
                    ? string.Format(dict["FavouriteON"].ToString())
                    : string.Format(dict["FavouriteOff"].ToString());
                menuItemFavorit.Header = favoriteHeader;

                string restoreHeader = row != null && row.IsRemove
                    ? string.Format(dict["RestoreConext"].ToString())
                    : string.Format(dict["RemoveConext"].ToString());
                menuItemName.Header = restoreHeader;

                // All three items share the same condition: a real, non-dummy row while connected.
                menuItemFavorit.IsEnabled = row != null && _property.IsConnected
                                            && !row.IsEmpty && row.id != MidiConstants.DummyEffectID;
                menuItemName.IsEnabled = row != null && _property.IsConnected
                                            && !row.IsEmpty && row.id != MidiConstants.DummyEffectID;
                menuItemProperty.IsEnabled = row != null && _property.IsConnected
                                             && !row.IsEmpty && row.id != MidiConstants.DummyEffectID;
            }
            catch (Exception)
            {
                EffectContextMenu.Visibility = Visibility.Hidden;
                EffectContextMenu.IsOpen = false;
            }
        }

        /// <summary>
        /// Marks the scrollbar as pressed so TvEffectServer_MouseMove does not read the press as a
        /// drag.
        /// </summary>
        private void Scollbar_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            _isScrollFocus = true;
        }

        /// <summary>
        /// Each row as it is realized gets a DragOver handler, so a drag hovering over it selects
        /// it and autoscrolls.
        /// </summary>
        private void DgEffectClient_LoadingRow(object sender, DataGridRowEventArgs e)
        {
            e.Row.DragOver += MyRow_DragOver;
        }

        /// <summary>
        /// While a drag passes over a row, that row is selected and the grid scrolls by one line
        /// when the pointer is in the top tenth or below the top 80 percent of the viewport.
        /// </summary>
        private void MyRow_DragOver(object sender, DragEventArgs e)
        {
            var row = (DataGridRow)sender;
            DgEffectClient.SelectedItem = row.Item;

            DependencyObject container = DgEffectClient;
            // Walks down the first-child chain of the visual tree until it reaches the grid's
            // ScrollViewer; the template must put one on that chain.
            while (!(container is ScrollViewer))
            {
                container = VisualTreeHelper.GetChild(container, 0);
            }
            var verScroll = (ScrollViewer)container;
            var position = e.GetPosition(verScroll);
            double h = verScroll.ActualHeight * 0.1;
            double marginV = verScroll.ActualHeight * 0.8;

            // position.Y is measured from the viewport's top edge, like these bounds.
            // Example: with a 400-pixel viewport, h is 40 and marginV is 320.
            if (position.Y < h)
            {
                verScroll.ScrollToVerticalOffset(verScroll.VerticalOffset - 0.001);
                verScroll.LineUp();
            }
            if (position.Y > marginV)
            {
                verScroll.ScrollToVerticalOffset(verScroll.VerticalOffset + 0.001);
                verScroll.LineDown();
            }
        }

        /// <summary>
        /// On every tree selection change the Add button is checked again and the info area is
        /// filled. A folder clears the info, a leaf shows its name with type, its comment and its
        /// version.
        /// </summary>
        private void tvSelect_Item(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            try
            {
                _effectServerSelect = (TreeViewItems)TvEffectServer.SelectedItem;
                EnableButtonLoadDevice(true);
                if (_effectServerSelect != null)
                {
                    var effPool = effecter.GetAnEffectPool(_effectServerSelect.id);
                    var children = _effectServerSelect.Child;
                    if (children.Count > 0)
                    {
                        ClearEffectComment();
                        return;
                    }

                    i1.Content = _effectServerSelect.HeaderName + " [ " + effPool.type + " ]";

                    // The Japanese comment is shown only when the current language is Japanese.
                    i2.Text = FunctionCommons.IsJpLangCurrent() ? effPool.commentjp : effPool.comment;
                    i4.Content = "Version: " + effPool.version;
                }
            }
            catch (Exception ex)
            {
                // If the lookup fails, the Add button is turned off so a broken selection cannot
                // be added.
                EnableButtonLoadDevice(false);
                LogProvider.Instance.WriteLog(ex, LogLevels.Error);
            }            
        }

        /// <summary>
        /// Guard flag shared with StaticMethod.TreeViewItem_BringIntoView as a wrapper object, so
        /// the helper sees the same flag.
        /// </summary>
        private readonly ReferenceWrapper<bool> expanding = new ReferenceWrapper<bool>();

        /// <summary>
        /// The flag is set before the helper is called. While it stays true, further BringIntoView
        /// events pass through without calling the helper again.
        /// </summary>
        private void TreeViewItem_BringIntoView(object sender, RoutedEventArgs e)
        {
            if (!expanding.Value)
            {
                expanding.Value = true;
                StaticMethod.TreeViewItem_BringIntoView(sender, e, Dispatcher, expanding);
            }
        }
        #endregion
        #region add New Effect
        /// <summary>
        /// Adds the tree's current selection to the device. Unlike the other handlers, errors are
        /// rethrown as a new Exception whose message carries the original text.
        /// </summary>
        private void BtAddNewEffect(object sender, RoutedEventArgs e)
        {
            try
            {
                _effectServerSelect = (TreeViewItems)TvEffectServer.SelectedItem;
                if (_effectServerSelect != null)
                {
                    AddNewEffect();
                }
            }
            catch (Exception ex)
            {
                throw new Exception("BtAddNewEffect: " + ex);
            }
        }
        #endregion

        #region Drag&Select item TreeView

        /// <summary>
        /// Runs after every layout pass, so the tree never gets a horizontal scrollbar, even after
        /// its items change.
        /// </summary>
        private void TvEffectServer_LayoutUpdated(object sender, EventArgs e)
        {
            ScrollViewer.SetHorizontalScrollBarVisibility(TvEffectServer, ScrollBarVisibility.Disabled);
        }
        #endregion

        /// <summary>
        /// Swallows keys that would move focus off the tree or past its ends: Tab, Right on an item
        /// with no items, Left on a collapsed top-level item, Up on the top item and Down on the
        /// bottom item.
        /// </summary>
        private void TvEffectServer_OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                var selectedItem = TvEffectServer.SelectedItem as TreeViewItems;
                if (selectedItem != null)
                {
                    if (e.Key == Key.Tab
                        || (e.Key == Key.Right && (selectedItem.Items == null || selectedItem.Items.Count <= 0))
                        || (e.Key == Key.Left && (TvEffectServer.Equals(selectedItem.Parent) && !selectedItem.IsExpanded))
                        || (e.Key == Key.Up && selectedItem.IsTopItem(TvEffectServer))
                        || (e.Key == Key.Down && selectedItem.IsBottomItem()))
                    {
                        e.Handled = true;
                    }
                }
            }
            catch (Exception ex)
            {
                LogProvider.Instance.WriteLog(ex, LogLevels.Error);
            }
        }
        /// <summary>
        /// Double-clicks on tree items are swallowed, so they do not toggle expansion a second time
        /// after the mouse-up toggle.
        /// </summary>
        private void TvEffectServerItem_OnMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
        }

        /// <summary>
        /// A left-button release on a folder toggles its expansion; every mouse-up is marked
        /// handled.
        /// </summary>
        private void TvEffectServerItem_OnMouseUp(object sender, MouseButtonEventArgs e)
        {
            var selectedItem = TvEffectServer.SelectedItem as TreeViewItems;
            if (selectedItem != null && (selectedItem.Child.Count > 0 &&  e.ChangedButton == MouseButton.Left))
            {
                selectedItem.IsExpanded = !selectedItem.IsExpanded;
            }
            e.Handled = true;
        }
        #region Datagrid Event
        /// <summary>
        /// Blocks Tab, Enter, Left and Right at all times. It also blocks Up on the first row and
        /// Down from the last real row, so the keyboard cannot move into the placeholders. Example:
        /// with 5 effects, Down is blocked from index 4 onward.
        /// </summary>
        private void DgEffectClient_OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (!_property.IsConnected || ListEffect.Count <= 0)
            {
                e.Handled = true;
                return;
            }
            try
            {
                int index = DgEffectClient.SelectedIndex;
                if (e.Key == Key.Tab
                    || e.Key == Key.Enter
                    || (e.Key == Key.Left)
                    || (e.Key == Key.Right)
                    || (e.Key == Key.Up && index == 0)
                    || (e.Key == Key.Down && index >= (ListEffect.Count - 1)))
                {
                    e.Handled = true;
                }
            }
            catch (Exception ex)
            {
                LogProvider.Instance.WriteLog(ex, LogLevels.Error);
            }
        }
        /// <summary>
        /// Records the press point and the row for the drag-distance test in Dg_OnMouseMove.
        /// Presses while disconnected, with no real rows or on a placeholder row are swallowed.
        /// </summary>
        private void Dg_OnPreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            var dg = sender as DataGridRow;
            if (!_property.IsConnected || ListEffect.Count <= 0 || dg == null || ((EffectRows)dg.Item).IsEmpty)
            {
                e.Handled = true;
                return;
            }
            // Measured against the grid, the same reference Dg_OnMouseMove uses, so the two points
            // can be subtracted.
            clickPoint = e.GetPosition(DgEffectClient);
            _rowSelect = dg;
        }
        /// <summary>
        /// Once the left button has moved past the system drag distance on either axis, it starts a
        /// drag that carries no data and allows no effect.
        /// </summary>
        private void Dg_OnMouseMove(object sender, MouseEventArgs e)
        {
            if (!_property.IsConnected || ListEffect.Count <= 0)
            {
                e.Handled = true;
                return;
            }
            Point cMovePoint = e.GetPosition(DgEffectClient);
            // ベクトルを求める
            Vector diff = clickPoint - cMovePoint;

            if (e.LeftButton == MouseButtonState.Pressed
                && (Math.Abs(diff.X) > SystemParameters.MinimumHorizontalDragDistance
                    || Math.Abs(diff.Y) > SystemParameters.MinimumVerticalDragDistance))
            {
                try
                {
                    // DoDragDrop blocks until the drag ends, so the patch lock is held for the
                    // whole drag. Any failure is logged and the device is disconnected.
                    lock (_property.patchLock)
                    {
                        // ドラッグ＆ドロップの開始
                        DragDrop.DoDragDrop(DgEffectClient, new object(), DragDropEffects.None);
                    }
                }
                catch (Exception ex)
                {
                    FunctionCommons.LogError(ex);
                    _interactSys.DisconnectDevice();
                }
            }
        }
       
        #endregion

        #region common

        /// <summary>
        /// Reloads the grid from the device: it clears the real rows, resets to placeholders,
        /// fetches the device's effects and sorts them by the last used column and direction.
        /// </summary>
        public void LoadToDataGrid()
        {
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            try
            {
                // The static list is cleared first, so the Count == 0 test below passes on every
                // call.
                ListEffect.Clear();
                ListClear();
                // When disconnected the grid stays at the 16 placeholders; the finally block still
                // clears the Synchronizing flag.
                if (!_property.IsConnected) return;

                if (ListEffect.Count == 0 )
                {
                    // The first argument is true unless the current language is Japanese.
                    listSorted = effecter.GetEffectDevice(!FunctionCommons.IsJpLangCurrent(), true).ToList();
                    SortDataGrid(column, ascending);
                }
                
            }
            catch (Exception ex)
            {
                LogProvider.Instance.WriteLog("LoadToDataGrid" + ex, LogLevels.Error);
                if (TextConst.IsRealDevice)
                {
                    _interactSys.DisconnectDevice();
                }
            }
            finally
            {
                // Runs on every exit path, including the early return and errors, so Synchronizing
                // never stays set after a load.
                _property.Synchronizing = false;
                stopwatch.Stop();
                FunctionCommons.LogDebugMethod("Time taken: " + stopwatch.ElapsedMilliseconds);
            }
        }
       

        /// <summary>
        /// Posts a background recount of the Use column over every bound row, placeholders
        /// included. Ids missing from the count dictionary get 0; a failure on a real device
        /// disconnects it.
        /// </summary>
        private void ListUpdateUse()
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    var dicEffectUse = effecter.CountEffectUse(TextConst.folderPatchDump);
                    foreach (var effectRow in EffectList)
                    {
                        if (dicEffectUse.ContainsKey(effectRow.id))
                        {
                            effectRow.Use = dicEffectUse[effectRow.id];
                        }
                        else
                        {
                            effectRow.Use = 0;
                        }
                    }
                }
                catch (Exception ex)
                {                    
                    FunctionCommons.LogError(ex);
                    if (TextConst.IsRealDevice)
                    {
                        _interactSys.DisconnectDevice();
                    }
                }
            }), DispatcherPriority.Background);
        }
        /// <summary>
        /// A real row goes into both the bound collection and the static list, so the grid and the
        /// guards stay in step. Placeholders are added to EffectList directly instead.
        /// </summary>
        public void AddToDataGrid(EffectRows row)
        {
            EffectList.Add(row);
            ListEffect.Add(row);

        }
        /// <summary>
        /// Works from the bottom of the tree up. Children are processed before their parent is
        /// tested, so a parent becomes New when any child has a non-empty Status. It also becomes
        /// incompatible and greyed when every child is incompatible. Example: a folder with three
        /// children, all incompatible, is greyed itself.
        /// </summary>
        public void SetNewFolderInTreeView(List<TreeViewItems> list, TreeViewItems parentsItems)
        {
            try
            {
                int incompatible_fol_count = 0;
                int child_count = 0;
                if (list == null || list.Count == 0)
                    return;

                // An empty or null child list returns before any count is compared, so a leaf
                // never changes its own marks here.
                foreach (var item in list)
                {
                    child_count++;
                    SetNewFolderInTreeView(item.Child, item);
                    // The parent is marked only when one exists; the top-level call passes null,
                    // so model folders are only marked from below.
                    if (!string.IsNullOrEmpty(item.Status) && parentsItems != null)
                    {
                        parentsItems.SetDetail(parentsItems.HeaderName, TreeViewItems.StatusItems.New, TextConst.ColorPatchList[0]);
                    }

                    if (item.IsIncompatible)
                    {
                        item.lblContent.Foreground =
                            new BrushConverter().ConvertFrom("#404040") as Brush;
                        incompatible_fol_count++;
                    }
                }

                // With no children both counters stay 0, but the empty-list return above stops
                // that case first.
                if (incompatible_fol_count == child_count)
                {
                    if (parentsItems != null)
                    {
                        parentsItems.IsIncompatible = true;
                        parentsItems.lblContent.Foreground =
                            new BrushConverter().ConvertFrom("#404040") as Brush;
                    }
                    
                }
            }
            catch (Exception ex)
            {
                LogProvider.Instance.WriteLog(ex, LogLevels.Error);
            }
        }
        /// <summary>
        /// Greys each top-level folder none of whose direct children is compatible. A folder with
        /// no children counts as incompatible, because the flag starts true.
        /// </summary>
        private void CheckFolderCompatible(List<TreeViewItems> list)
        {
            foreach (var item in list)
            {
                var incompatible = true;
                foreach (var itemChild in item.Child)
                {
                    if (!itemChild.IsIncompatible)
                    {
                        incompatible = false;
                    }
                }
                if (incompatible)
                {
                    item.lblContent.Foreground =
                        new BrushConverter().ConvertFrom("#404040") as Brush;
                }
            }
        }

        /// <summary>
        /// Walks up from an item. When no sibling still has a non-empty Status, the parent's New
        /// mark is cleared and the same check runs one level higher, until a parent still has a
        /// child with a status.
        /// </summary>
        public void CheckFolderTreeViewIsNew(TreeViewItems item)
        {
            try
            {
                TreeViewItems itemParent = (TreeViewItems)item.Parent;
                if (itemParent != null)
                {
                    bool isNew = false;
                    for (int i = 0; i < itemParent.Child.Count; i++)
                    {
                        if (!"".Equals(itemParent.Child[i].Status))
                        {
                            isNew = true;
                            break;
                        }
                    }
                    if (!isNew)
                    {
                        itemParent.NotNew("Nothing");
                        CheckFolderTreeViewIsNew(itemParent);
                    }
                }
            }
            catch (Exception ex)
            {
                LogProvider.Instance.WriteLog(ex, LogLevels.Error);
            }
        }
        /// <summary>
        /// Adds the tree's selected leaf to the device. The steps are: file-count limit,
        /// connection, leaf check, free-space check, the device update, then a grid reload. After
        /// that come the tree marks, button state, selecting the new row and the file counter.
        /// </summary>
        private void AddNewEffect()
        {
            EffectRows row;
            int index;

            try
            {
                // The count limit is checked before the connection, so the message can appear
                // while disconnected.
                if (!CheckFileLimit())
                {
                    MessageDialog.Show(string.Format(dict[("LimitedFiles")].ToString()), false);                    
                    return;
                }
                if (!_property.IsConnected)
                {
                    return;
                }
                // The selection is read again here, so drops and the button both act on the
                // current tree selection.
                _effectServerSelect = (TreeViewItems)TvEffectServer.SelectedItem;
                var children = _effectServerSelect.Child;
                // A folder cannot be added; only the info area is cleared.
                if (children.Count > 0)
                {
                    ClearEffectComment();
                    return;
                }
                string fileEffect = effecter.GetAnEffectPool(_effectServerSelect.id).filename;
                long file_length = new FileInfo(fileEffect).Length;
                if (!CheckFileSizeLimit(file_length))
                {
                    MessageDialog.Show(string.Format(dict[("LimitedFileSize")].ToString()), false);
                    return;
                }

                uint id = _effectServerSelect.id;
                // An id already in the grid (shown as removed) gets code 2 and keeps the drag
                // state; a new id gets code 1 and clears the drag state.
                if (ListEffect.FirstOrDefault(x => x.id == id) != null)
                {
                    _interactSys.UpdateFileZT2(id, 2);
                }
                else
                {
                    _interactSys.UpdateFileZT2(id, 1);
                    _effectServerSelect = null;
                    _isDragging = false;
                }
                // The reload brings in the changed row; the tree and button updates below depend
                // on the new state.
                LoadToDataGrid();
                SetTreeView(ListEffectServer, id);
                SetTreeViewRemoved(ListEffectServer, id, false);
                // Turned off because the added leaf is no longer New or Removed; the next
                // selection change checks the button again.
                EnableButtonLoadDevice(false);
                row = ListEffect.FirstOrDefault(x => x.id == id);
                index = DgEffectClient.Items.IndexOf(row);
                if (index >= 0)
                {
                    // The grid was just reloaded, so its layout is brought up to date first for the
                    // row to be realized; a row still without a container is left unselected.
                    DgEffectClient.UpdateLayout();
                    DgEffectClient.ScrollIntoView(DgEffectClient.Items[index]);
                    var rowContainer = (DataGridRow)DgEffectClient.ItemContainerGenerator.ContainerFromIndex(index);
                    if (rowContainer != null)
                    {
                        rowContainer.IsSelected = true;
                        rowContainer.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
                    }
                }
                // Incremented only after a successful add. Any exception before this point,
                // including a missing effect file, skips it and on a real device disconnects.
                _property.CurrentNumberOfFiles += 1;
            }
            catch (Exception ex)
            {
                LogProvider.Instance.WriteLog(ex, LogLevels.Error);
                if (TextConst.IsRealDevice)
                {
                    _interactSys.DisconnectDevice();
                }
            }
        }

        /// <summary>
        /// Searches the whole tree and clears the New mark on every item with this id, then lets
        /// CheckFolderTreeViewIsNew clear the marks of folders left with no new children.
        /// </summary>
        public void SetTreeView(List<TreeViewItems> list, uint id)
        {
            foreach (var item in list)
            {
                if (item.id == id)
                {
                    item.NotNew(item.color);
                    item.IsNew = false;
                    CheckFolderTreeViewIsNew(item);
                }
                if (item.Child.Count > 0)
                {
                    SetTreeView(item.Child, id);
                }
            }
        }
        /// <summary>
        /// Sets the Removed flag on the first item with this id at each level, then recurses into
        /// every folder. Within one level only the first match changes.
        /// </summary>
        public void SetTreeViewRemoved(List<TreeViewItems> list, uint id, bool removed)
        {
            var itemRM = list.FirstOrDefault(x => x.id == id);
            if (itemRM != null)
            {
                itemRM.IsRemoved = removed;
            }
            foreach (var item in list.Where(x => x.Child.Count > 0))
            {
                SetTreeViewRemoved(item.Child, id, removed);
            }
        }
        /// <summary>
        /// Toggles the removed state of every selected row. The direction of the counter and the
        /// limit checks follow only the first selected row: restoring checks count and size and
        /// adds one, removing subtracts one.
        /// </summary>
        private void RemoveOrActiveEffect(bool active = true)
        {
            try
            {
                // A false argument does nothing; the only shown caller passes true.
                if (!active)
                {
                    return;
                }
                var selected = this.GetSelectedEffect;
                // With no selection the [0] index throws, and the catch block logs it and
                // disconnects a real device.
                if (selected[0].IsRemove)
                {
                    if (!CheckFileLimit())
                    {
                        MessageDialog.Show(string.Format(dict[("LimitedFiles")].ToString()), false);
                        return;
                    }
                    string fileEffect = effecter.GetAnEffectPool(selected[0].id).filename;
                    long file_length = new FileInfo(fileEffect).Length;
                    if (!CheckFileSizeLimit(file_length))
                    {
                        MessageDialog.Show(string.Format(dict[("LimitedFileSize")].ToString()), false);
                        return;
                    }
                    _property.CurrentNumberOfFiles++;
                }
                else
                {
                    _property.CurrentNumberOfFiles--;
                }
                // Each row flips on its own state, so a mixed selection can move rows in both
                // directions in one call.
                foreach (EffectRows itemSelect in selected)
                {
                    if (itemSelect.IsRemove)
                    {
                        EffectPool effectpool = null;
                        // A restored row takes the version from the first pool with its id; with
                        // no match the loop returns at once and later rows are not changed.
                        foreach (var zdlModel in effecter.ALLZDLModel)
                        {
                            effectpool = zdlModel.ListEffectPools.FirstOrDefault(e => e.id == itemSelect.id);
                            if (effectpool != null) break;
                        }
                        if (effectpool == null) return;
                        itemSelect.version = effectpool.version;
                    }
                    itemSelect.IsRemove = !itemSelect.IsRemove;
                    itemSelect.SetImageFavorites();
                    // Code 0 when the row is now removed, 2 when restored; the tree's Removed mark
                    // is set to match.
                    _interactSys.UpdateFileZT2(itemSelect.id, itemSelect.IsRemove ? 0 : 2);

                    SetTreeViewRemoved(ListEffectServer, itemSelect.id, itemSelect.IsRemove);
                }
                // The first selected row is scrolled to and selected again, so it stays
                // highlighted after the toggle.
                var row = ListEffect.FirstOrDefault(x => x.id == selected[0].id);
                int index = DgEffectClient.Items.IndexOf(row);
                if (index >= 0)
                {
                    DgEffectClient.ScrollIntoView(DgEffectClient.Items[index]);
                    var rowContainer = (DataGridRow)DgEffectClient.ItemContainerGenerator.ContainerFromIndex(index);
                    rowContainer.IsSelected = true;
                }
            }
            catch (Exception ex)
            {
                LogProvider.Instance.WriteLog(ex, LogLevels.Error);
                if (TextConst.IsRealDevice)
                {
                    _interactSys.DisconnectDevice();
                }
            }
        }

        /// <summary>
        /// Copies the grid's selected items into a new list; the list is empty when the grid does
        /// not exist yet.
        /// </summary>
        private List<EffectRows> GetSelectedEffect
        {
            get
            {
                var items = new List<EffectRows>();
                if (DgEffectClient != null)
                    foreach (var item in DgEffectClient.SelectedItems)
                    {
                        items.Add((EffectRows)item);
                    }
                return items;
            }

        }

        /// <summary>
        /// Rebuilds the server tree in three levels: model folder, category folder, effect leaf.
        /// Models with no categories are skipped and effects are sorted by name. It also clears the
        /// static grid list and the info area, then passes marks up through SetNewFolderInTreeView.
        /// </summary>
        public void LoadEffectToServer(bool isconnect = true)
        {
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            FunctionCommons.LogDebugMethodStart();
            try
            {
                // Fetched before anything is cleared, so a failing fetch leaves the old tree in
                // place.
                var allZdl = effecter.GetTreeViewItems(isconnect);
                if (ListEffect.Count > 0)
                {
                    ListEffect.Clear();
                }
                if (TvEffectServer.Items.Count > 0)
                {
                    TvEffectServer.Items.Clear();
                    ClearEffectComment();
                }

                if (ListEffectServer.Count > 0)
                {
                    ListEffectServer.Clear();
                }
                // Always true here, because the tree was just cleared.
                if (TvEffectServer.Items.Count == 0)
                {
                    foreach (var modelEff in allZdl)
                    {
                        var categories = effecter.GetCategoryEffectPool(modelEff.ModelId);
                        if (categories == null || categories.Count <= 0) continue;
                        TreeViewItems child_FolderModel = new TreeViewItems();
                        child_FolderModel.SetDetail(modelEff.ModelName, TreeViewItems.StatusItems.Normal);
                        child_FolderModel.IsExpanded = true;
                        // Sorted once per model; each category then takes its leaves from this
                        // array in name order by matching type.
                        var listEffectPools = modelEff.ListEffectPools.OrderBy(e => e.Effectname).ToArray();
                        foreach (var cat in categories)
                        {
                            TreeViewItems child_FolderCat = new TreeViewItems();
                            child_FolderCat.SetDetail(cat, TreeViewItems.StatusItems.Normal);
                            foreach (var eff in listEffectPools)
                            {
                                if (eff.type != cat) continue;
                                var child_FileCat = new TreeViewItems();
                                child_FileCat.id = eff.id;
                                child_FileCat.color = System.Drawing.ColorTranslator.ToHtml(eff.color);
                                // Status precedence when connected: incompatible, then new, then
                                // removed, otherwise Nothing. An incompatible effect that is also
                                // new shows only as incompatible.
                                if (isconnect)
                                {
                                    if (!eff.IsCompatible)
                                    {
                                        child_FileCat.SetDetail(eff.Effectname, TreeViewItems.StatusItems.Normal, child_FileCat.color);
                                        child_FileCat.IsIncompatible = true;
                                    }
                                    else if (eff.isNew)
                                    {
                                        child_FileCat.SetDetail(eff.Effectname, TreeViewItems.StatusItems.New, child_FileCat.color);
                                    }
                                    else if (eff.IsRemove)
                                    {
                                        child_FileCat.SetDetail(eff.Effectname, TreeViewItems.StatusItems.Disable, child_FileCat.color);
                                    }
                                    else
                                    {
                                        child_FileCat.SetDetail(eff.Effectname, TreeViewItems.StatusItems.Nothing, child_FileCat.color);
                                    }
                                }
                                else
                                {
                                    // Without a connection every leaf is plain, so no New, Removed
                                    // or incompatible marks appear.
                                    child_FileCat.SetDetail(eff.Effectname, TreeViewItems.StatusItems.Nothing, child_FileCat.color);
                                }
                                child_FolderCat.AddItemChild(child_FileCat);
                            }
                            child_FolderModel.AddItemChild(child_FolderCat);
                        }

                        TvEffectServer.Items.Add(child_FolderModel);

                        ListEffectServer.Add(child_FolderModel);
                    }
                    // Run after all folders exist, because it needs the finished children to set
                    // the parents' marks.
                    SetNewFolderInTreeView(ListEffectServer, null);
                    // Compatibility greying uses device data, so it only runs when connected.
                    if (isconnect)
                    {
                        CheckFolderCompatible(ListEffectServer);
                    }
                }
            }
            catch (Exception ex)
            {
                LogProvider.Instance.WriteLog(ex, LogLevels.Error);
                if (TextConst.IsRealDevice)
                {
                    _interactSys.DisconnectDevice();
                }
            }
            finally
            {
                stopwatch.Stop();
                FunctionCommons.LogDebugMethod("Time taken: " + stopwatch.ElapsedMilliseconds);
            }
        }

        public static BitmapImage LoadBitmapFromResource(string filename)
        {
            return new BitmapImage(
                    new Uri("pack://application:,,,/" + Assembly.GetExecutingAssembly().GetName().Name + ";component/" + filename, UriKind.Absolute));
        }
        #endregion

        #region Size Limit File
        /// <summary>
        /// True while the device can take one more file. Example: with a maximum of 255, a count of
        /// 254 passes and 255 fails. Errors count as a failure.
        /// </summary>
        private bool CheckFileLimit()
        {
            try
            {
                // Without a real device the maximum is forced to 255 on every call.
                if (!TextConst.IsRealDevice)
                {
                    _property.FfsInforeadNumberOfFiles = 255;
                    return _property.CurrentNumberOfFiles < _property.FfsInforeadNumberOfFiles;
                }
                return _property.CurrentNumberOfFiles < _property.FfsInforeadNumberOfFiles;
            }
            catch (Exception ex)
            {
                LogProvider.Instance.WriteLog(ex, LogLevels.Error);
                return false;
            }
        }

        /// <summary>
        /// On a real device a file passes when its size is no larger than the reported free space.
        /// Example: 5000 bytes against 4000 free fails; 4000 against 4000 passes.
        /// </summary>
        private bool CheckFileSizeLimit(long size)
        {
            try
            {
                // The simulated device reports no storage figures, so only a real device is checked.
                return !TextConst.IsRealDevice || size <= _property.FDiskfreeFreeSize;
            }
            catch (Exception ex)
            {
                LogProvider.Instance.WriteLog(ex, LogLevels.Error);
                return false;
            }
        }
        #endregion

        /// <summary>
        /// On the first key press the pressed toggle button stops taking focus, so arrow keys do
        /// not stop on expander headers.
        /// </summary>
        private void Expander_OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            var exitem = sender as ToggleButton;
            if (exitem == null) return;
            exitem.Focusable = false;
        }

        #region IconSort
        /// <summary>
        /// Sets all four sortable headers back to the blank image; Comment has no sort image to
        /// reset.
        /// </summary>
        public void ClearImageSort()
        {
            SortCatelogy.Source = LoadBitmapFromResource("Resource\\none-image.png");
            Sortuse.Source = LoadBitmapFromResource("Resource\\none-image.png");
            SortEffectName.Source = LoadBitmapFromResource("Resource\\none-image.png");
            SortFavourite.Source = LoadBitmapFromResource("Resource\\none-image.png");
        }
        #endregion
        #region DGHeader
        /// <summary>
        /// Marks the header click handled only when the grid holds no real rows; with real rows the
        /// click passes on unchanged. The four handlers below follow the same rule.
        /// </summary>
        private void columnHeaderCatelogy_Click(object sender, RoutedEventArgs e)
        {
            if (ListEffect.Count > 0)
                    return;
                e.Handled = true;
        }

        private void columnHeaderInformation_Click(object sender, RoutedEventArgs e)
        {
            if (ListEffect.Count > 0)
                    return;
                e.Handled = true;
        }

        private void columnHeaderStarColor_Click(object sender, RoutedEventArgs e)
        {
            if (ListEffect.Count > 0)
                    return;
                e.Handled = true;
        }

        private void columnHeaderEffectName_Click(object sender, RoutedEventArgs e)
        {
            if (ListEffect.Count > 0)
                    return;
                e.Handled = true;
        }

        private void columnHeaderComment_Click(object sender, RoutedEventArgs e)
        {
            if (ListEffect.Count > 0)
                    return;
                e.Handled = true;
        }
        #endregion
        #region Sort
        /// <summary>
        /// Rebuilds both lists from listSorted, pads to 16 rows with the placeholders and sorts by
        /// the chosen column. Unless the column is category, category ascending is then added as a
        /// second key. Example: Column.Use maps to index 3, so rows sort by column 3, then by
        /// column 0.
        /// </summary>
        private void SortDataGrid(Column sortColumn, bool ascending)
        {
            listNew.Clear();
            int colIndex = 0;
            var sortingDirection = ascending ? System.ComponentModel.ListSortDirection.Ascending
                : System.ComponentModel.ListSortDirection.Descending;

            // Column.Comment has no case, so it keeps the default index 0 and sorts like Category.
            switch (sortColumn)
            {
                case Column.Category:
                    colIndex = 0;
                    break;
                case Column.Use:
                    colIndex = 3;
                    break;
                case Column.Favorite:
                    colIndex = 4;
                    break;
                case Column.Name:
                    colIndex = 1;
                    break;
            }
            listNew = listSorted.ToList();
            EffectList.Clear();
            ListEffect.Clear();
            int rowCount = 0;
            if (listNew.Count > 0)
            {
                foreach (var row in listNew)
                {
                    AddToDataGrid(row);
                    rowCount++;
                }
                // Padding reuses the placeholders from the current row count on. Example: 5 real
                // rows add placeholders 5 to 15, giving 16 rows; 20 real rows add none.
                if (rowCount < emptyListEffect.Count)
                {
                    for (int i = rowCount; i < emptyListEffect.Count; i++)
                    {
                        EffectList.Add(emptyListEffect[i]);
                    }
                }
                _totalFileEffect = (uint)rowCount;
                FunctionCommons.LogDebugFormat("Sorting {0}, direction {1}", sortColumn, sortingDirection);
                // The primary call starts a new key list and shows the header arrow; the later
                // call adds to that list instead.
                SortDataGrid(DgEffectClient, colIndex, sortingDirection, true);

                if (colIndex != 0)
                {
                    SortDataGrid(DgEffectClient, 0, ListSortDirection.Ascending, false);
                }
            }
            else
            {
                // No rows from the device: the grid returns to placeholders only.
                ListClear();
            }
        }

        /// <summary>
        /// If the grid has items when loaded, a reload from the device is posted to the dispatcher;
        /// otherwise the grid is reset to placeholders.
        /// </summary>
        private void DgEffectClient_OnLoaded(object sender, RoutedEventArgs e)
        {
            if (DgEffectClient.Items.Count > 0)
                Dispatcher.BeginInvoke(new Action((() =>
                {
                    LoadToDataGrid();
                })));
            else
            {
                ListClear();
            }
        }

        /// <summary>
        /// Add is enabled only when asked to and connected, with a compatible leaf selected that is
        /// New or Removed. Example: a compatible leaf that is neither new nor removed leaves the
        /// button off.
        /// </summary>
        private void EnableButtonLoadDevice(bool enable)
        {
            var item = TvEffectServer.SelectedItem as TreeViewItems;
            btAdd.IsEnabled = enable && (item != null && ! item.IsIncompatible) && _property.IsConnected &&
                              ((item != null && item.Child.Count == 0) && (item.IsNew || item.IsRemoved));
        }
        /// <summary>
        /// Clears the real rows, puts back the placeholders and blanks the sort arrows.
        /// </summary>
        public void Eject()
        {
            ListEffect.Clear();
            ListClear();
            ClearImageSort();
        }

        /// <summary>
        /// Puts the 16 shared placeholder instances back after clearing, so the grid always shows
        /// the same blank rows.
        /// </summary>
        private void ListClear()
        {
            EffectList.Clear();
            foreach (var row in emptyListEffect)
            {
                EffectList.Add(row);
            }
        }

        /// <summary>
        /// The next direction flips the column's current one: descending or unsorted becomes
        /// ascending. The grid's own sort is not cancelled here, and the custom sort is applied
        /// later through the dispatcher.
        /// </summary>
        private void DgEffectClient_Sorting(object sender, DataGridSortingEventArgs e)
        {
            // Example: a column showing Ascending gives false, so the next sort is descending.
            ascending = e.Column.SortDirection == ListSortDirection.Descending || e.Column.SortDirection == null;
            
            SetSortIcon(e.Column.DisplayIndex, ascending);
            var client = sender as DataGrid;
            if (client != null)
            {
                // SetSortIcon has already updated the column field when this runs. For any column
                // other than Category, only the category ascending key is added to the current
                // sort.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (column != Column.Category)
                    {
                        SortDataGrid(client, 0, ListSortDirection.Ascending, false);
                        return;
                    }
                    SortDataGrid(client, e.Column.DisplayIndex, ascending ? ListSortDirection.Ascending : ListSortDirection.Descending, true);
                }));
                
            }
        }
        #endregion
        
        /// <summary>
        /// Applies a sort through an EffectSorter on the grid's default ListCollectionView. A
        /// primary sort starts a new key list and resets every header's arrow state; otherwise the
        /// key is added to the existing sorter's list or to a copy of the view's sort descriptions.
        /// </summary>
        private void SortDataGrid(DataGrid grid, int columnIndex = 0, ListSortDirection sortDirection = ListSortDirection.Ascending, bool primary = false)
        {
            var column = grid.ColumnFromDisplayIndex(columnIndex);
            var focus = grid.IsKeyboardFocusWithin;
            var dataView = CollectionViewSource.GetDefaultView(grid.ItemsSource) as ListCollectionView;
            SortDescriptionCollection currentSort = null;
            if (primary)
            {
            currentSort = new SortDescriptionCollection();
            }
            else if (dataView.CustomSort is EffectSorter)
            {
                // The existing sorter's own collection is taken and added to, so the new sorter
                // keeps every earlier key.
                var currentSorter = (EffectSorter)dataView.CustomSort;
                currentSort = currentSorter.Descriptions;
            }
            else
            {
                currentSort = new SortDescriptionCollection();
                foreach (var desc in dataView.SortDescriptions)
                {
                    currentSort.Add(desc);
                }
            }
            // The column's SortMemberPath is the key, so a column without one sorts on an empty
            // path.
            currentSort.Add(new SortDescription(column.SortMemberPath, sortDirection)); 
            dataView.CustomSort = new EffectSorter(currentSort);
            if (primary)
            {
            foreach (var dc in grid.Columns)
            {
                dc.SortDirection = null;
            }
            column.SortDirection = sortDirection;
            }
            if (primary)
            {
                SetSortIcon(columnIndex, sortDirection == ListSortDirection.Ascending);
            }
            // After sorting, keyboard focus goes back to the selected row if the grid had focus;
            // otherwise the view scrolls to the top. Both run later at Background priority, after
            // the view has refreshed.
            if (focus && grid.SelectedIndex != -1)
            {
                Dispatcher.BeginInvoke(() => PostRefreshFocus(grid), DispatcherPriority.Background);
            }
            else
            {
                Dispatcher.BeginInvoke(() => ScrollToTop(grid), DispatcherPriority.Background);
            }
           
        }

        /// <summary>
        /// Clears every arrow, then sets the arrow for display index 0, 1, 3 or 4 and records it in
        /// the column field. Any other index clears the arrows and keeps the previous column.
        /// </summary>
        private void SetSortIcon(int columnIndex, bool ascending)
        {
            ClearImageSort();
            switch (columnIndex)
            {
                case 0: column = Column.Category;
                    SortCatelogy.Source = ascending ? iconSortAsc : iconSortDes; break;                
                case 3: column = Column.Use;
                    Sortuse.Source = ascending ? iconSortAsc : iconSortDes; break;
                case 4: column = Column.Favorite;
                    SortFavourite.Source = ascending ? iconSortAsc : iconSortDes; break;
                case 1: column = Column.Name;
                    SortEffectName.Source = ascending ? iconSortAsc : iconSortDes; break;
            }
            FunctionCommons.LogDebugFormat("Last sort column {0}; ascending {1}", column, ascending);
        }
        
        /// <summary>
        /// When the grid grows wider than its DockPanel ancestor, each column that is not
        /// fixed-width becomes a star column weighted by its current width, so they shrink while
        /// keeping their proportions. Example: widths 100 and 300 become 100* and 300*, a ratio of
        /// 1:3. Star rows get the same treatment by height.
        /// </summary>
        private void Grid_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            Grid grid = sender as Grid;
            if (grid == null) return;

            var dockPanel = grid.GetAncestor<DockPanel>();
            if (dockPanel == null) return;

            List<ColumnDefinition> starColumns = new List<ColumnDefinition>();
            List<RowDefinition> starRows = new List<RowDefinition>();
            double widthUsedByNonStarColumns = 0;
            double availableWidth = dockPanel.ActualWidth;

            // Only overflow triggers the change; a grid that fits keeps its definitions.
            if (grid.ActualWidth > dockPanel.ActualWidth)
            {
                foreach (ColumnDefinition column in grid.ColumnDefinitions)
                {
                    if (!column.Width.IsAbsolute)
                    {
                        starColumns.Add(column);
                        widthUsedByNonStarColumns += column.ActualWidth;
                    }
                    else
                        availableWidth -= column.ActualWidth;
                }

                // The conversion is skipped when the flexible columns have no width at all, since
                // zero star weights would leave them nothing to share.
                if (widthUsedByNonStarColumns != 0)
                {
                    foreach (ColumnDefinition column in starColumns)
                    {
                        column.Width = new GridLength(column.ActualWidth, GridUnitType.Star);
                    }
                }
            }

            widthUsedByNonStarColumns = 0;
            availableWidth = dockPanel.ActualHeight;
            // Rows are picked by IsStar rather than by IsAbsolute, so auto-sized rows are not
            // converted.
            if (grid.ActualHeight > dockPanel.ActualHeight)
            {
                foreach (RowDefinition row in grid.RowDefinitions)
                {
                    if (row.Height.IsStar)
                    {
                        starRows.Add(row);
                        widthUsedByNonStarColumns += row.ActualHeight;
                    }
                    else
                        availableWidth -= row.ActualHeight;
                }
                if (widthUsedByNonStarColumns != 0)
                {
                    foreach (RowDefinition row in starRows)
                    {
                        row.Height = new GridLength(row.ActualHeight, GridUnitType.Star);
                    }
                }
            }
        }
        #region Event Scroll Bar
        /// <summary>
        /// Right-button presses on the scrollbar are swallowed; other buttons pass through.
        /// </summary>
        private void Scrollbar_PreventRightClick(object sender, MouseButtonEventArgs e)
        {

            if (e.ChangedButton == MouseButton.Right)
            {
                e.Handled = true;
            }
        }
        #endregion
        #region Refresh SelectItem 
        /// <summary>
        /// Moves keyboard focus into the selected row's container when it has been realized;
        /// otherwise does nothing.
        /// </summary>
        private void PostRefreshFocus(DataGrid grid)
        {
            var item = (DataGridRow)grid.ItemContainerGenerator.ContainerFromIndex(grid.SelectedIndex);
            if (item != null)
            {
                item.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
            }
        }

        /// <summary>
        /// Scrolls to the top only when nothing is selected, so a selected row stays where it is.
        /// </summary>
        private void ScrollToTop(DataGrid grid)
        {
            ScrollViewer sc = grid.GetChild<ScrollViewer>();
            if (sc != null && grid.SelectedIndex < 0)
            {
                sc.ScrollToVerticalOffset(0);
            }
        }
        #endregion

        #region Change Sates Favourite
        /// <summary>
        /// A click on a row's star toggles its favourite state at once, without a dialog.
        /// Placeholders and the dummy effect are ignored.
        /// </summary>
        private void DgStar_OnLeftMouseDown(object sender, MouseButtonEventArgs e)
        {
            DataGridRow dgRow = (sender as DependencyObject).GetAncestor<DataGridRow>();
            if (dgRow == null || dgRow.Item == null || !(dgRow.Item is EffectRows))
            {
                return;
            }
            
            // The second click of a double click is marked handled, so it goes no further up the
            // tree and does not reach the row's double-click handling.
            if (e.ClickCount == 2)
            {
                e.Handled = true;
            }
            EffectRows effRow = (EffectRows)dgRow.Item;
            if (effRow.IsEmpty || effRow.id == MidiConstants.DummyEffectID) 
                return;

            // The toggle is posted at Background priority, so it runs after the current mouse
            // handling ends.
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                this.ChangeFavoriteEffectWithoutDialog(effRow);
            }), DispatcherPriority.Background);
        }

        /// <summary>
        /// Asks for confirmation with text that names the effect and the direction of the change,
        /// then toggles only if the user confirms.
        /// </summary>
        private void ChangeFavoriteEffect(EffectRows effectRow)
        {
            try
            {
                if (effectRow == null) return;
                DialogComfirm dialog = new DialogComfirm();
                var message = "";
                message += effectRow.IsFavorite ? string.Format(dict["TurnOffFavorites"].ToString(), effectRow.EffectName)
                    : string.Format(dict["TurnOnFavorites"].ToString(), effectRow.EffectName);                
                dialog.SetLabel(message);
                dialog.Owner = _window;
                dialog.ShowDialog();
                if (dialog.IsConfirm)
                {
                    ChangeFavoriteEffectWithoutDialog(effectRow);
                }
            }
            catch (Exception ex)
            {
                LogProvider.Instance.WriteLog(ex, LogLevels.Error);
            }            
        }
        
        
        /// <summary>
        /// Writes the new flag to the device list file first (1 to turn on, 0 to turn off), then
        /// flips the local flag and refreshes its image. Afterwards the selected row is scrolled
        /// back into view, posted at Background priority.
        /// </summary>
        private void ChangeFavoriteEffectWithoutDialog(EffectRows effectRow)
        {
            _interactSys.EditFavoriteZdlOnZdlList(Path.Combine(TextConst.FolderPatchEffect, "FLST_SEQ.ZT2"), effectRow.id, effectRow.IsFavorite ? (byte) 0 : (byte) 1);
            effectRow.IsFavorite = !effectRow.IsFavorite;
            effectRow.SetImageFavorites();
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                var row = this.DgEffectClient.SelectedItem as EffectRows;
                if (row != null)
                {
                    this.DgEffectClient.ScrollIntoView(row);
                }
            }), DispatcherPriority.Background);
        }
        #endregion
        #region Clear List
        /// <summary>
        /// Blanks the effect name, comment and version shown for the tree selection.
        /// </summary>
        private void ClearEffectComment()
        {
            i1.Content = "";
            i2.Text = "";
            i4.Content = "";
        }
        #endregion
    }
}
