/*
 * A WPF TreeViewItem subclass for a patch file or folder node that builds its own header as a
 * horizontal StackPanel holding a colour rectangle, a label, and an optional status label or
 * image. SetDetail(name, status, …), Paint and NotNew serve status-driven trees (new, loaded,
 * removed). SetDetail(name, path, …) with RePaint serves file trees and marks warnings through
 * StaticMethod.IsPatchWarning. Children are kept both in the WPF Items collection and in the Child
 * list; AddItemChild and InsertItemChildAt change both together. Refresh rebuilds Items from
 * Child, drops missing files, labels backup patches with dock names and renames files to "index -
 * name" through a temporary folder, while Reindex only relabels.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Controls;
using System.IO;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Text;
using System.Linq;
using SYDALIX.Core.PatchFile;
using SYDALIX.Core.Helper;
using SYDALIX.Framework.Common;
using SYDALIX.Framework.Constant;

namespace SYDALIX.Core.ObjectComponent
{
    public class TreeViewItems : TreeViewItem, ICloneable, INotifyPropertyChanged
    {
        /// <summary>
        /// Each alias has the same underlying value as its counterpart. So the switch in SetDetail
        /// handles Normal as Loaded and Disable as Removed, and Nothing falls to the default branch
        /// like None.
        /// </summary>
        public enum StatusItems
        {
            /// <summary>
            /// New Item
            /// </summary>
            New = 0,
            /// <summary>
            /// Don't say anything
            /// </summary>
            None = 1,
            /// <summary>
            /// Item was loaded
            /// </summary>
            Loaded = 2,
            /// <summary>
            /// Item was removed
            /// </summary>
            Removed = 3,
            // The effect tree's names for the same states
            Normal = Loaded,
            Nothing = None,
            Disable = Removed
        }

        public enum Warning
        {
            /// <summary>
            /// Show Warning
            /// </summary>
            Warning,
            /// <summary>
            /// Don't say anything
            /// </summary>
            None
        }

        /// <summary>
        /// Size of the colour rectangle drawn before leaf labels, in WPF device-independent units.
        /// </summary>
        private const int WidthRectangle = 12;
        private const int HeightRectangle = 6;
        /// <summary>
        /// Replaced with a new panel on every Paint or RePaint call and then assigned to Header.
        /// </summary>
        public StackPanel Stack;
        private Label lblStatus;
        /// <summary>
        /// Null when the parameterless constructor is used, which turns off all warning-icon
        /// checks.
        /// </summary>
        private List<EffectRows> _effectList;
        /// <summary>
        /// Dock labels handed out in order, one to each compatible backup patch, by Refresh and
        /// Reindex.
        /// </summary>
        private string[] _dock;
        private string _model;
        private bool _removed;
        private bool _edittingText;
        private Highlight _highlight;
        
        public int Index { get; set; }
        public List<TreeViewItems> Child { get; set; }
        public bool IsFolder { get; set; }
        public string Dock { get; set; }
        public string HeaderName
        {
            get; 
            set;
        }

        public string Status { get; set; }
        public string Path { get; set; }
        public bool IsIncompatible { get; set; }
        public bool IsBackup { get; set; }
        public string Model
        {
            get { return _model; }
            set
            {
                _model = value;
            }
        }

        public string color { get; set; }

        public bool IsNew { get; set; }

        public bool IsRemoved
        {
            get { return _removed; }
            set
            {
                var oldValue = _removed;
                _removed = value;
                if (!object.Equals(oldValue, value))
                {
                    NotifyPropertyChanged("IsRemoved");
                    // The header label exists only after Paint or RePaint. Once it does, removed
                    // items turn yellow at once and others go back to grey.
                    if (lblContent != null)
                        lblContent.Foreground = (_removed) ? Brushes.Yellow : (Brush)_bc.ConvertFrom("#999999");
                }
            }
        }

        public bool IsEdittingText
        {
            get { return _edittingText; }
            set
            {
                var oldValue = _edittingText;
                _edittingText = value;
                if (!object.Equals(oldValue, value))
                    NotifyPropertyChanged("IsEdittingText");
            }
        }

        public uint id { get; set; }

        public Highlight Highlight
        {
            get { return _highlight; }
            set
            {
                var oldValue = _highlight;
                _highlight = value;

                if (oldValue != value)
                    NotifyPropertyChanged("Highlight");
            }
        }

        /// <summary>
        /// Leaves _effectList and _dock null; only Child is created.
        /// </summary>
        public TreeViewItems()
        {
            Child = new List<TreeViewItems>();
        }

        private System.Windows.Media.BrushConverter _bc = new System.Windows.Media.BrushConverter();

        /// <summary>
        /// Its IsConnected flag decides whether Refresh and Reindex add dock labels.
        /// </summary>
        private DeviceProperty _property = DeviceProperty.Instance();

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="effectList"></param>
        /// <param name="dock"></param>
        public TreeViewItems(List<EffectRows> effectList, string[] dock)
            : this()
        {
            _effectList = effectList;
            _dock = dock;
        }

        public void SetDetail(string name, string path, bool isIncompatible)
        {
            // A WPF Label treats a single underscore as an access-key marker, so "a_b" is stored
            // as "a__b" in order to display "a_b".
            name = name.Replace("_", "__");
            HeaderName = name;
            Path = path;
            IsIncompatible = isIncompatible;
            // Both checks read Path, so Path must be assigned before them.
            SetIsBackup();
            SetIsFolder();
            if (_effectList!=null && StaticMethod.IsPatchWarning(Path, _effectList))
                RePaint("warning.png");                
            else
                RePaint("");
        }

        public void SetDetail(string name, StatusItems status, string color)
        {
            name = name.Replace("_", "__");
            HeaderName = name;
            // None and its alias Nothing land in the default branch. Only Removed sets IsRemoved,
            // which also recolours an existing label through the IsRemoved setter.
            switch (status)
            {
                case StatusItems.New:
                    Status = "- NEW";
                    IsNew = true;
                    IsRemoved = false;
                    break;
                case StatusItems.Loaded:
                    Status = "";
                    IsNew = false;
                    IsRemoved = false;
                    break;
                case StatusItems.Removed:
                    Status = "";
                    IsNew = false;
                    IsRemoved = true;
                    break;
                default :
                    Status = "";
                    IsNew = false;
                    IsRemoved = false;
                    break;
            }
            // A leaf always gets a colour rectangle here, so color must be a string that
            // BrushConverter can parse.
            Paint(color, true);
        }

        /// <summary>
        /// Only path strings change; no file is moved. Each direct child keeps its file name under
        /// this node's path. For example, Path "C:\b" with child "C:\a\x.prog" gives "C:\b\x.prog".
        /// </summary>
        public void ChangePathForChild()
        {
            FileInfo fileInfo;
            for (int i = 0; i < Child.Count; i++)
            {
                fileInfo = new FileInfo(Child[i].Path);
                Child[i].Path = Path + "\\" + fileInfo.Name;
            }
        }

        /// <summary>
        /// This overload leaves IsNew and IsRemoved untouched and draws no colour rectangle.
        /// </summary>
        public void SetDetail(string name, StatusItems status)
        {
            name = name.Replace("_", "__");
            HeaderName = name;
            if (status == StatusItems.New)
            {
                Status = "- NEW";
            }
            else if (status == StatusItems.Loaded)
            {
                Status = "";
            }
            else
            {
                Status = "";
            }
            // isPaint is false, so no rectangle is drawn and only the label and status are
            // rebuilt.
            Paint("#FFF7941D", false);
        }

        private void SetIsFolder()
        {
            // A path that is not an existing file, including a missing or null path, is treated as
            // a folder.
            if (File.Exists(Path))
                IsFolder = false;
            else
                IsFolder = true;
        }

        private void SetIsBackup()
        {
            // For a file, the parent folder's parent is compared; for a folder, its own parent. So
            // "backup\dock\x.prog" and the folder "backup\dock" both match when "backup" equals
            // TextConst.folderPatchBackup exactly. IsBackup is only ever set here, never cleared.
            var path = System.IO.Path.GetDirectoryName(Path);
            if (File.Exists(Path))
                path = System.IO.Path.GetDirectoryName(path);
            if (string.CompareOrdinal(path, TextConst.folderPatchBackup) == 0)
                IsBackup = true;
        }
        public void AddItemChild(TreeViewItems item)
        {
            // Refresh walks Child and rebuilds Items from it, so both collections must keep the
            // same order.
            Items.Add(item);
            Child.Add(item);
        }

        public void InsertItemChildAt(int index, TreeViewItems item)
        {
            Items.Insert(index, item);
            Child.Insert(index, item);
        }

        /// <summary>
        /// Clears the new state and repaints with a rectangle, so the label changes from white to
        /// grey, or to yellow if removed.
        /// </summary>
        public void NotNew(string color)
        {
            Status = "";
            IsNew = false;
            Paint(color, true);
            if (!IsNew && Child.Count == 0)
            {
                lblContent.Foreground = this.IsRemoved ? Brushes.Yellow : (Brush)_bc.ConvertFrom("#999999");
                lblContent.FontWeight = FontWeights.Bold;
            }
        }

        /// <summary>
        /// The header is rebuilt from scratch, and lblContent is replaced, so label references held
        /// from before go stale. A new leaf shows white bold text. Any other node shows yellow if
        /// removed and grey otherwise.
        /// </summary>
        public void Paint(string color, bool isPaint)
        {
            Stack = new StackPanel();
            Stack.Orientation = Orientation.Horizontal;
            lblContent = new Label();
            lblContent.Content = HeaderName;
            if (IsNew && Child.Count == 0)
            {
                lblContent.Foreground = Brushes.White;
                lblContent.FontWeight = FontWeights.Bold;
            }
            else
            {
                lblContent.Foreground = this.IsRemoved ? Brushes.Yellow : (Brush)_bc.ConvertFrom("#999999");
                lblContent.FontWeight = FontWeights.Bold;
            }

            var rect = new Rectangle();
            if (Child.Count == 0)
            {
                if (isPaint)
                {
                    // Throws if color cannot be parsed as a brush.
                    rect.Fill = new BrushConverter().ConvertFrom(color) as Brush;
                    rect.Width = WidthRectangle;
                    rect.Height = HeightRectangle;
                    rect.Stroke = new SolidColorBrush(Colors.Gray);
                    Stack.Children.Add(rect);
                }
            }
            Stack.Children.Add(lblContent);
            // The status label, such as "- NEW", is shown only on nodes that have children. A new
            // leaf shows its state only through the white label.
            if (string.IsNullOrEmpty(Status) == false && Child.Count > 0)
            {
                lblStatus = new Label();
                lblStatus.Content = Status;
                var converter = new BrushConverter();
                lblStatus.Foreground = (Brush)converter.ConvertFromString("#F3E34C");
                var padding = lblStatus.Padding;
                padding.Left = 0;
                lblStatus.Padding = padding;
                Stack.Children.Add(lblStatus);
            }
            Header = Stack;
        }

        public void RePaint(string imagePath)
        {
            // An existing file with no logical parent yet gets its left margin shifted by -6.
            if(File.Exists(Path) && Parent == null)
            {
                Margin = new Thickness(-6,3,3,0);
            }
            Stack = new StackPanel();
            Stack.Orientation = Orientation.Horizontal;

            // Only nodes backed by an existing file get the fixed orange rectangle; folders get
            // none.
            if (File.Exists(Path))
            {
                var rect = new Rectangle();
                rect.Fill = new BrushConverter().ConvertFrom("#FFF7941D") as Brush;
                rect.Width = WidthRectangle;
                rect.Height = HeightRectangle;
                rect.Stroke = new SolidColorBrush(Colors.Gray);
                Stack.Children.Add(rect);
            }
            lblContent = new Label();
            lblContent.Content = HeaderName;
            // Incompatible patch files are dimmed to dark grey. Folders keep the default colour
            // even when marked incompatible.
            if (IsIncompatible && !IsFolder)
                lblContent.Foreground = _bc.ConvertFrom("#404040") as Brush;
            Stack.Children.Add(lblContent);
            if (!string.IsNullOrEmpty(imagePath))
            {
                // imagePath is a file name inside the application's Resource folder, loaded as a
                // pack URI, for example "warning.png".
                Image image =
                        new Image() { Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(@"pack://application:,,,/Resource/" + imagePath)) };
                image.Width = 20;
                image.Height = 20;
                Stack.Children.Add(image);
            }
            Header = Stack;
        }

        public Label lblContent { get; set; }

        /// <summary>
        ///     <para>Refresh and Rename all item for patches backup by config DOCK_X (X = 00, 01, 0x, NA)</para>
        ///     <para>Must be effect config DOCK_X is exists!</para>
        ///     <para>Adding only patch(*.prog) file and incompatible patch  in Patch backup control.</para>
        /// </summary>
        public void Refresh()
        {
            try
            {
                // Items is cleared first and then refilled in Child order, so only children whose
                // files still exist come back.
                Items.Clear();
                string header;
                PatchDataHdr patch;
                int i = 0;
                TreeViewItems item;
                // creates a temporary directory for modifying file names in the process
                DirectoryInfo tempDir = Directory.CreateDirectory(System.IO.Path.Combine(TextConst.folderTemp, DateTime.Now.ToString("HHmmss")));
                // holds values for renaming. Stored in dictionary to avoid sequential names clashing in special cases
                Dictionary<string, string> toRename = new Dictionary<string, string>();
                // Each file whose number prefix differs from its position is moved into the
                // temporary folder under its final name. Only after the loop are the files moved
                // to their real paths, so a rename never lands on a file that has not yet moved
                // out of the way.
                for (int ioffset = 0; ioffset < Child.Count; ioffset++)
                {
                    item = Child[ioffset];
                    // Missing files are neither re-added to Items nor renamed. They leave Child
                    // too, so Child keeps mirroring Items and later numbers leave no gap.
                    if (!File.Exists(Child[ioffset].Path))
                    {
                        Child.RemoveAt(ioffset);
                        ioffset--;
                        continue;
                    }
                    patch = StaticMethod.GetPatchInformation(Child[ioffset].Path);
                    // i counts only labelled patches, so incompatible patches do not use up a dock
                    // label. For example, with _dock {"00","01"} and three compatible patches, the
                    // third gets its plain name.
                    if (IsBackup && !Child[ioffset].IsIncompatible && (_dock != null) && (i < _dock.Length) && (_property.IsConnected))
                    {
                        header = string.Format("{0}: {1}", _dock[i], patch.PatchNameStr);
                        i++;
                    }
                    else
                    {
                        header = patch.PatchNameStr;
                    }

                    // Every underscore is doubled, as in SetDetail: "a_b_c" becomes "a__b__c".
                    header = header.Replace("_", "__");
                    item.HeaderName = header;
                    if ((_effectList!=null) && (StaticMethod.IsPatchWarning(Child[ioffset].Path, _effectList)))
                        item.RePaint("warning.png");
                    else
                        item.RePaint(""); 

                    // update patch index in the file name if exist
                    FileInfo newItem = new FileInfo(Child[ioffset].Path);
                    string name      = newItem.Name;
                    string path      = newItem.Directory.FullName;
                    string oldpath   = null;
                    string newpath   = null;
                    int fileIndex = -1;
                    StringBuilder builder = new StringBuilder();


                    // The text before the first '-' must parse as an integer after trimming. "12 -
                    // Lead.prog" gives 12, while "My-Patch.prog" fails. A failed TryParse sets
                    // fileIndex to 0, hence the reset to -1 below.
                    bool hasIndex = name.Contains('-') && int.TryParse(name.Split('-')[0].Trim(), out fileIndex);
                    if (!hasIndex)
                        fileIndex = -1;
                    // A file whose prefix already matches its position is neither moved nor
                    // recorded.
                    bool skipIndex = hasIndex && fileIndex == ioffset;

                    if (!skipIndex)
                    {
                        builder.Append(ioffset);
                        builder.Append(" - ");
                        if (fileIndex == -1)
                            builder.Append(name);
                        else
                            builder.Append(name.Substring(name.IndexOf('-') + 2));

                        name = builder.ToString();
                        oldpath = System.IO.Path.Combine(path, name);
                        newpath = System.IO.Path.Combine(tempDir.FullName, name);
                        File.Move(newItem.FullName, newpath);
                        toRename.Add(newpath, oldpath);
                        // The child points at its final path now, before the file is moved back
                        // there after the loop.
                        Child[ioffset].Path = oldpath;
                    }

                    // necessary to have separate item otherwise items will get misplaced following clear
                    Items.Add(item);

                }

                // allows sequential rename in special situation where patch 1 is actually moved to patch2 (such as delete)
                foreach (KeyValuePair<string, string> kp in toRename)
                {
                    // Any file already at the final path is deleted first, so the move cannot fail
                    // because the target exists.
                    if (File.Exists(kp.Value)) File.Delete(kp.Value);
                    File.Move(kp.Key, kp.Value);
                }
                // The temporary folder is deleted recursively, along with anything left inside it.
                tempDir.Delete(true);
            }
            catch (Exception ex)
            {
                FunctionCommons.LogError(ex, 1);
                // Logs, then rethrows a new exception with the same message and the original as
                // InnerException.
                throw new Exception(ex.Message, ex);
                
            }    
        }

        /// <summary>
        ///     <para>Reindex current patch and rename patch.</para>
        ///     <para>Only patch(*.prog) is exist and incompatible patch(+_*.prog) is indexed in DOCK_X.</para>
        /// </summary>
        public void Reindex()
        {
            // Does nothing unless this is a backup node with items, dock labels and a connected
            // device. Unlike Refresh, it renames no files and removes nothing from Child.
            if (!IsBackup || Items.Count <= 0 || _dock == null || !_property.IsConnected)
                return;
            int i = 0;
            // Missing files are skipped without using up a dock label. Non-TreeViewItems entries
            // are ignored by OfType.
            foreach (var item in Items.OfType<TreeViewItems>())
            {
                if (!File.Exists(item.Path))
                    continue;
                if ((!item.IsIncompatible) && (i < _dock.Length))
                {
                    PatchDataHdr patch = StaticMethod.GetPatchInformation(item.Path);
                    string header = string.Format("{0}: {1}", _dock[i++], patch.PatchNameStr).Replace("_", "__");
                    // Only items whose header actually changes are repainted, which also refreshes
                    // their warning icon.
                    if (!object.Equals(item.HeaderName, header))
                    {
                        item.HeaderName = header;
                        if ((_effectList != null) && (StaticMethod.IsPatchWarning(item.Path, _effectList)))
                            item.RePaint("warning.png");
                        else
                            item.RePaint("");
                    }
                }
            }
        }

        #region ICloneable Members

        public object Clone()
        {
            // This is a shallow copy. The Child list, effect list, dock array and header controls
            // are shared with the original.
            return MemberwiseClone();
        }

        #endregion

        #region Implemention

        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Only works out the file path matching this item's current position; nothing is renamed.
        /// Folders, nodes with children and missing files get Path back unchanged.
        /// </summary>
        public string NewPath()
        {
            try
            {
                if (!IsFolder && Child.Count <= 0 && File.Exists(Path))
                {
                    PatchDataHdr patch = Patch.ParserPatchFile(Path);
                    int index;
                    if (Parent is TreeViewItems)
                    {
                        TreeViewItems parent = (TreeViewItems)Parent;
                        index = parent.Child.IndexOf(this);
                    }
                    else
                    {
                        // If Parent is neither a TreeViewItems nor a TreeView, for example null,
                        // this cast throws. The catch logs the error and Path is returned.
                        TreeView treeView = (TreeView)Parent;
                        index = treeView.Items.IndexOf(this);
                    }
                    string dir = new FileInfo(Path).Directory.FullName;
                    // The index comes from the parent's Child list or from the TreeView's Items.
                    // Characters not allowed in file names are removed from the patch name before
                    // formatting.
                    string name = string.Format(TextConst.PatchFileFormat, index, FunctionCommons.RemoveIllegalFilenameChars(patch.PatchNameStr));
                    return System.IO.Path.Combine(dir, name);
                }
            }
            catch (Exception ex)
            {
                FunctionCommons.LogError(ex, 1);
            }
            return Path;
        }
        #endregion Implemention
    }
}
