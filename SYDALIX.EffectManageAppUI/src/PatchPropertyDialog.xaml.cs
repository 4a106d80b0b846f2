/*
 * Edits the name and comment of one patch, opened either from a row of the patch list or from an
 * item in the patch pool tree, and shows which effect occupies each unit of that patch. Each
 * constructor reads the patch, fills the two text boxes, records their starting values and builds
 * the effect list from the patch file's type entries. Text edits run through byte-length limiting
 * and validation that enable or disable OK. On OK, an undo entry is pushed before the device
 * interface rewrites the name or comment, and a tree item is refreshed afterwards; the dialog
 * closes whether or not saving succeeds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using SYDALIX.Common.InterfaceCommon;
using SYDALIX.Core.ObjectComponent;
using SYDALIX.EffectManageAppUI.UndoRedo;
using System.IO;
using System.Windows.Controls;
using SYDALIX.Core.PatchFile;
using SYDALIX.Framework.Common;
using SYDALIX.Framework.Constant;
using System.Windows.Threading;
using ValidationError = SYDALIX.Framework.Constant.ValidationError;

namespace SYDALIX.EffectManageAppUI
{
    /// <summary>
    /// Interaction logic for PatchPropertyDialog.xaml
    /// </summary>
    public partial class PatchPropertyDialog : CommonWindow
    {
        /// <summary>
        /// Device interface that writes the new name and comment into the patch file, and that is
        /// told to disconnect when saving fails.
        /// </summary>
        private ICommon _interactSys;
        /// <summary>
        /// Entries for the single undo step pushed by Ok_OnClick; rebuilt each time OK saves a
        /// change.
        /// </summary>
        private List<ItemBackup> _undoRedoItems;
        /// <summary>
        /// Undo stack that receives the snapshot taken before a rename or comment change.
        /// </summary>
        private IUndoRedo _undoRedo = UndoRedoImp.Create();
        /// <summary>
        /// Supplies the list of effect models searched by FindEffect.
        /// </summary>
        private Effecter _effecter = new Effecter();
        private PatchPanel _patchPanel;
        /// <summary>
        /// Starting values of the two text boxes; OK writes to the device only the fields that
        /// differ from these.
        /// </summary>
        private readonly string _oldName;
        private readonly string _oldComment;
        /// <summary>
        /// Device state read by GetListEffect: the connection flag and the number of units per
        /// patch.
        /// </summary>
        DeviceProperty _property = DeviceProperty.Instance();
        /// <summary>
        /// Guards imeActive, which the composition handlers write and TxtComment_OnTextChanged
        /// reads.
        /// </summary>
        private readonly object imeLock = new object();
        private readonly object commentLock = new object();
        /// <summary>
        /// True while an input method composition is in progress in the comment box, so length
        /// limiting waits until the text is committed.
        /// </summary>
        private bool imeActive;

        /// <summary>
        /// The list-row constructor sets this; when it is non-null, Ok_OnClick takes the list
        /// branch.
        /// </summary>
        public PatchRows rowSelect { get; set; }

        /// <summary>
        /// The pool-tree constructor sets this; Ok_OnClick refreshes this item's label after
        /// saving.
        /// </summary>
        public TreeViewItems TreeViewItems { get; set; }

        /// <summary>
        /// Init patch property dialog
        /// </summary>
        /// <param name="rowSelect"></param>
        /// <param name="interactSys"></param>
        public PatchPropertyDialog(PatchRows rowSelect, PatchPanel patchPanel,ICommon interactSys)
        {
            InitializeComponent();
            try
            {
                _interactSys = interactSys;
                this.rowSelect = rowSelect;
                // name
                txtPatchName.Text = rowSelect.PatchName.Split('\0')[0];
                // The name is cut at the first NUL so the padding of a fixed-width field is
                // dropped, for example "LEAD\0\0\0" becomes "LEAD".
                _oldName = txtPatchName.Text;
                // comment
                txtComment.Text = rowSelect.Comment.Split('\0')[0];
                _oldComment = txtComment.Text;
                // list effect
                // When the device is not connected, GetListEffect returns an empty array and the
                // list stays blank.
                lbEffect.ItemsSource = GetListEffect(rowSelect.Path);

                _patchPanel = patchPanel;
                txtPatchName.Focus();
                txtPatchName.SelectAll();

                // Pressing Enter in the dialog triggers OK.
                BtnOk.IsDefault = true;

            }
            catch (Exception ex)
            {
                // Any failure while filling the fields is only logged; the constructor returns
                // normally with whatever was set before the error.
                LogProvider.Instance.WriteLog(ex);
            }
        }

        /// <summary>
        /// Init patch property dialog
        /// </summary>
        /// <param name="TreeViewItems"></param>
        /// <param name="interactSys"></param>
        public PatchPropertyDialog(TreeViewItems TreeViewItems, PatchPanel patchPanel, ICommon interactSys)
        {
            InitializeComponent();
            try
            {

                _patchPanel = patchPanel;
                _interactSys = interactSys;
                this.TreeViewItems = TreeViewItems;

                var patch = new Patch();
                // Reads the name and both language comments directly from the patch file at the
                // tree item's path.
                PatchDataHdr patchData = Patch.ParserPatchFile(TreeViewItems.Path);
                string comment = "";
                // The comment shown matches the UI language, and Ok_OnClick writes it back to the
                // same language slot through its isEnglish flag.
                if (FunctionCommons.IsJpLangCurrent())
                {
                    comment = new string(patchData.TextCkJapanesePatch.Str).Split('\0')[0]; 
                }
                else
                {
                    comment = new string(patchData.TextCkEnglishPatch.Str).Split('\0')[0]; 
                }
                txtPatchName.Text = patchData.PatchNameStr;
                _oldName = txtPatchName.Text;
                txtComment.Text = comment; 
                _oldComment = txtComment.Text;
                lbEffect.ItemsSource = GetListEffect(TreeViewItems.Path);

                txtPatchName.Focus();
                txtPatchName.SelectAll();

                BtnOk.IsDefault = true;

            }
            catch (Exception ex)
            {
                LogProvider.Instance.WriteLog(ex);
            }
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
            // Leaving by Cancel clears the panel's row-drag flag, whereas the title-bar exit sets
            // it.
            _patchPanel.IsDragPatchRow = false;
        }

        /// <summary>
        /// get list effect + offset
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        private string[] GetListEffect(string path)
        {
            // Without a connected device the unit count is not used, and an empty list is
            // returned.
            if (!_property.IsConnected)
            {
                return new string[0];
            }
            string[] result = null;
            try
            {
                // parse patch file
                Patch patch = new Patch();
                PatchDataHdr patchData = Patch.ParserPatchFile(path);

                // get categoty id of list effect
                List<uint> listCategoryId = patchData.Type;

                // One entry per unit the device uses; slots beyond the file's type list are filled
                // after the loop.
                result = new string[_property.PtcUseUnitNum];

                // get list all effect
                List<ALLZDLModel> listModels = _effecter.ALLZDLModel;
                // Name of the most recent named entry, repeated by entries of type 1; if a type 1
                // entry comes first it shows "()".
                string lastName = "";
                // find effect for categoty id
                for (int i = 0; i < listCategoryId.Count; i++)
                {
                    // Worked example with four units and types [0, id of "Comp", 1]: the result is
                    // "(1)", "Comp", "(Comp)", "(4)", where numbers are 1-based positions.
                    if (listCategoryId[i] == 0)   // NONE
                    {
                        result[i] = string.Format("({0})", i + 1);
                    }
                    else if (listCategoryId[i] == 1) // SAME AS below
                    {
                        result[i] = string.Format("({0})", lastName);
                    }
                    else
                    {
                        // The category byte is the type's top byte.
                        byte catId = (byte)(listCategoryId[i] >> 24);
                        // For example, type 0x05000010 gives category byte 0x05; any category
                        // listed as internal is shown as built in without searching the model
                        // list.
                        if (MidiConstants.InternalCategories.Contains(catId))
                        {
                            lastName = "BUILT IN EFFECT";
                            result[i] = string.Format("{0}", lastName);
                        }
                        else
                        {
                            // Other effects are matched on the full 32-bit type, not only the
                            // category byte.
                            var effect = FindEffect(listCategoryId[i], listModels);
                            if (effect == null)
                            {
                                lastName = "UNKNOWN";
                                result[i] = string.Format("{0}", "UNKNOWN");
                            }
                            else
                            {
                                lastName = effect.Effectname;
                                result[i] = string.Format("{0}", lastName);
                            }
                        }
                    }
                }
                // fill remaining positions (XX)
                for (int i = listCategoryId.Count; i < result.Length; i++)
                {
                    result[i] = string.Format("({0})", i + 1);
                }

            }
            catch (Exception ex)
            {
                // If the file lists more types than PtcUseUnitNum, or parsing fails, the error is
                // logged; the caller then gets the partly filled array, or null if parsing failed
                // before it was allocated.
                LogProvider.Instance.WriteLog(ex);
            }

            return result;
        }

        /// <summary>
        /// Searches every pool of every model in list order and returns the first pool whose id
        /// equals the type, or null when none does.
        /// </summary>
        private EffectPool FindEffect(uint id, List<ALLZDLModel> models)
        {
            foreach (ALLZDLModel model in models)
            {
                foreach (EffectPool effect in model.ListEffectPools)
                {
                    if (id == effect.id)
                    {
                        return effect;
                    }
                }
            }

            return null;
        }

        private void Ok_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                bool isEnglish = false;
                string path = "";
                string newName = "";
                string newComment = "";

                newName = txtPatchName.Text;
                newComment = txtComment.Text;

                // When both fields are unchanged, nothing is saved and no undo entry is made; the
                // finally block just closes the dialog.
                if (!newName.Equals(_oldName) || !newComment.Equals(_oldComment))
                {
                    if (rowSelect != null)
                    {
                        _undoRedoItems = new List<ItemBackup>();
                        // The snapshot is a clone of the row with its list position, taken before
                        // any file change, so undo can put the old row back in place.
                        _undoRedoItems.Add(new UndoRedoItemPatchList()
                        {
                            Index = PatchPanel.ListPatch.IndexOf(rowSelect),
                            Row = (PatchRows)rowSelect.Clone(),
                            IsEnglish = !FunctionCommons.IsJpLangCurrent()
                        });

                        if (_undoRedoItems.Count > 0)
                        {
                            _undoRedo.InsertUndo(new List<ItemBackup>(_undoRedoItems), ActionType.ListChange);
                        }

                        // isEnglish is true when the current language is not Japanese. It is passed
                        // as-is to UpdatePatchComment.
                        isEnglish = !FunctionCommons.IsJpLangCurrent();

                        // The row's file is copied over any file of the same name in the
                        // patch-effect folder, and that copy, not the row's own path, is what gets
                        // edited below.
                        FileInfo f = new FileInfo(rowSelect.Path);
                        path = Path.Combine(TextConst.FolderPatchEffect, f.Name);
                        f.CopyTo(path, true);
                    }
                    else
                    {
                        _undoRedoItems = new List<ItemBackup>();

                        // A temporary copy of the unmodified pool file is kept as the undo entry's
                        // OldPath.
                        string tempFile = _patchPanel.CopyFileToTemp(TreeViewItems.Path);

                        object parent;
                        int idx = 0;
                        // Top-level items sit directly in the TreeView, so their index comes from
                        // tvPatchBackup; nested items are found in their parent's Child list, and
                        // idx stays 0 if the parent is not a TreeViewItems.
                        if (TreeViewItems.Parent.GetType() == typeof(TreeView))
                        {
                            parent = _patchPanel.tvPatchBackup;
                            idx = _patchPanel.tvPatchBackup.Items.IndexOf(TreeViewItems);
                        }
                        else
                        {
                            parent = TreeViewItems.Parent as TreeViewItems;
                            TreeViewItems itemParents = parent as TreeViewItems;
                            if (itemParents != null)
                                idx = itemParents.Child.IndexOf(TreeViewItems);
                        }

                        _undoRedoItems.Add(new UndoRedoItemPatchPool()
                        {
                            ItemBackup = TreeViewItems,
                            ParentContentBackup = parent,
                            OldPath = tempFile,
                            Index = idx
                        });

                        if (_undoRedoItems.Count > 0)
                        {
                            _undoRedo.InsertUndo(new List<ItemBackup>(_undoRedoItems), ActionType.PoolChangeNamePatch);
                        }

                        isEnglish = !FunctionCommons.IsJpLangCurrent();
                        path = TreeViewItems.Path;
                    }

                    // Each field is written only when it changed, so editing just the comment
                    // leaves the stored name untouched.
                    if (!newName.Equals(_oldName))
                    {
                        _interactSys.UpdatePatchName(path, newName);
                    }

                    if (!newComment.Equals(_oldComment))
                    {
                        _interactSys.UpdatePatchComment(path, newComment, isEnglish);
                    }

                    // The item's label is updated with the new name, and a backup parent renumbers
                    // its children.
                    if (TreeViewItems != null)
                    {
                        TreeViewItems.SetDetail(newName, TreeViewItems.Path, TreeViewItems.IsIncompatible);

                        TreeViewItems parentItem = TreeViewItems.Parent as TreeViewItems;
                        if (parentItem != null && parentItem.IsBackup)
                        {
                            parentItem.Reindex();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A failed save is logged and the device is disconnected; the finally block then
                // closes the dialog either way.
                LogProvider.Instance.WriteLog(ex);
                _interactSys.DisconnectDevice();
            }
            finally
            {
                Close();
            }

        }

        private void PatchPropertyDialog_OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
        }

        private void TxtPatchName_OnTextChanged(object sender, TextChangedEventArgs e)
        {
            ValidateContent();
        }

        private void ExitButton_OnPreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            Close();
            // Leaving by the title-bar exit sets the drag flag, whereas Cancel clears it.
            if (_patchPanel != null)
            {
                _patchPanel.IsDragPatchRow = true;
            }
        }

        private void WindowCloseOnEsc_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                Close();
            }
        }

        /// <summary>
        /// The comment is checked first, and an invalid comment disables OK without checking the
        /// name; OK ends enabled only when the comment is not Invalid and the name validates as
        /// ValidPatchName.
        /// </summary>
        private void ValidateContent()
        {
            try
            {

                var patchName = txtPatchName.Text;
                var comment = txtComment.Text;

                // Check comment
                comment = txtComment.Text;
                if (FunctionCommons.ValidateComment(comment) == ValidationError.Invalid)
                {
                    BtnOk.IsEnabled = false;
                    return;
                }
                else
                {
                    BtnOk.IsEnabled = true;
                }

                // Check patch name
                patchName = txtPatchName.Text;
                var nameBytes = TextConst.TextEncoding.GetByteCount(patchName);
                if (FunctionCommons.ValidatePatchName(patchName) != ValidationError.ValidPatchName)
                {
                    BtnOk.IsEnabled = false;
                    return;
                }
                else
                {
                    BtnOk.IsEnabled = true;
                }

            }
            catch (Exception ex)
            {
                LogProvider.Instance.WriteLog(ex);
            }
        }

        private void TxtComment_OnTextChanged(object sender, TextChangedEventArgs e)
        {
            var self = sender as TextBox;
            // While a composition is active, limiting and validation are both skipped; they run
            // when the committed text raises TextChanged again.
            lock (imeLock)
            {
                if (imeActive)
                {
                    return;
                }
            }

            lock (commentLock)
            {
                try
                {
                    foreach (var change in e.Changes) // Only one change
                    {
                        // Length is counted in bytes of TextConst.TextEncoding, so multi-byte
                        // characters use up the limit faster than single-byte ones.
                        if (TextConst.TextEncoding.GetByteCount(self.Text) > Configuration.CommentMaxLength)
                        {
                            var oldCaret = self.CaretIndex;
                            // The whole inserted chunk is removed, not just the overflow, so a
                            // paste that would cross the limit leaves the box as it was. Setting
                            // Text raises TextChanged again on the same thread, which the
                            // re-entrant lock allows.
                            self.Text = self.Text.Remove(change.Offset, change.AddedLength);
                            // Caret placement is queued on the dispatcher so it runs after the
                            // text replacement, putting the caret where the rejected input began.
                            this.Dispatcher.BeginInvoke(new Action(() =>
                                                                {
                                                                    self.CaretIndex = change.Offset;
                                                                    FunctionCommons.LogDebugFormat("{0} vs {1}", self.CaretIndex, change.Offset);
                                                                }));
                        }
                    }
                }
                catch (Exception ex)
                {
                    FunctionCommons.LogError(ex);
                    var oldCaret = self.CaretIndex;
                    // Fallback when removal fails: trailing characters are dropped one at a time
                    // until the byte count fits, then the old caret position is restored.
                    while (TextConst.TextEncoding.GetByteCount(self.Text) > Configuration.CommentMaxLength)
                    {
                        self.Text = self.Text.Remove(self.Text.Length - 1);
                    }
                    self.CaretIndex = oldCaret;
                }
            }
            ValidateContent();
        }

        private void txtComment_Loaded(object sender, RoutedEventArgs e)
        {
            var txt = sender as TextBox;
            if (txt != null)
            {
                // Composition events are attached through TextCompositionManager once the box is
                // loaded, so imeActive follows IME start, update and commit.
                TextCompositionManager.AddPreviewTextInputHandler(txt, this.txtComment_PreviewTextInput);
                TextCompositionManager.AddPreviewTextInputStartHandler(txt, this.txtComment_PreviewTextInputStart);
                TextCompositionManager.AddPreviewTextInputUpdateHandler(txt, this.txtComment_PreviewTextInputUpdate);
            }
        }

        void txtComment_PreviewTextInputStart(object sender, TextCompositionEventArgs e)
        {
            lock (imeLock)
                imeActive = true;
        }

        void txtComment_PreviewTextInputUpdate(object sender, TextCompositionEventArgs e)
        {
            // An update with empty composition text means the composition was cleared without
            // committing, so limiting resumes.
            lock (imeLock)
                if (e.TextComposition.CompositionText.Length == 0)
                    imeActive = false;
        }

        void txtComment_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Text is being committed, so the TextChanged that follows is subject to the limit.
            lock (imeLock)
                imeActive = false;
        }

     

        private void Image_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var self = sender as UIElement;
            // Capture makes the matching button-up arrive here even if the pointer has moved off
            // the image.
            if (self != null) { self.CaptureMouse(); }
        }

        private void Image_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            var self = sender as UIElement;
            if (self == null) { return; }
            // Closes only when the press started on this image and capture was kept, so a release
            // over it after pressing elsewhere does nothing.
            if (self.IsMouseCaptured)
            {
                Close();
            }
            self.ReleaseMouseCapture();
        }
    }
}
