/*
 * Rename dialog for a patch group folder. The constructor shows the current name and, for backup
 * items, the device model, and typing enables OK only for a valid folder name. OK checks the new
 * name and probes that the folder can be created. It then moves the directory, records an undo
 * entry, updates the tree item and asks the panel to rebuild its sort data. The dialog closes
 * after OK except when validation shows a message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SYDALIX.Core;
using SYDALIX.EffectManageAppUI.UndoRedo;
using SYDALIX.Framework.Common;
using SYDALIX.Framework.Constant;
using ObjectComponent = SYDALIX.Core.ObjectComponent;

// ReSharper disable once CheckNamespace
namespace SYDALIX.EffectManageAppUI
{
    /// <summary>
    /// Interaction logic for PatchGroupDialog.xaml
    /// </summary>
    public partial class PatchGroupDialog : CommonWindow
    {
        private ObjectComponent.TreeViewItems _items;
        private PatchPanel _patchPanel;
        private List<ItemBackup> _undoRedoItems;
        private string _oldText;
        private IUndoRedo _undoRedo = UndoRedoImp.Create();

        public PatchGroupDialog(ObjectComponent.TreeViewItems items, PatchPanel patchPanel)
        {
            InitializeComponent();
            try
            {
                _items = items;
                _patchPanel = patchPanel;
                // Double underscores in the header are shown as single ones. _oldText stores this
                // displayed form, which later decides whether the name changed.
                TxtPatchName.Text = _items.HeaderName.Replace("__", "_");
                _oldText = TxtPatchName.Text;
                if (_items.IsBackup)
                {
                    lblDeviceName.Content = _items.Model;
                }
                else
                {
                    lblDeviceName.Visibility = Visibility.Collapsed;
                    lblTitleDeviceName.Visibility = Visibility.Collapsed;
                }
                TxtPatchName.Focus();
                TxtPatchName.SelectAll();
                lblPatchNum.Content = _items.Child.Count;
            }
            catch (Exception ex)
            {
                // Any failure while filling the fields is only logged, and the dialog still opens.
                LogProvider.Instance.WriteLog(ex, LogLevels.Error);
            }
        }

        private void BtnCancel_OnClick(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void BtnOK_OnClick(object sender, RoutedEventArgs e)
        {
            var canClose = true;
            try
            {
                // Trailing dots are dropped, so "Drums.." is treated as "Drums". An unchanged or
                // read-only name returns here, and the finally block still closes the dialog.
                var newName = TxtPatchName.Text.TrimEnd('.');
                if (TxtPatchName.IsReadOnly || _oldText.Equals(newName))
                    return;

                var parentPath = new DirectoryInfo(_items.Path).Parent.FullName;
                var newPath = Path.Combine(parentPath, newName);
                var displayName = newName;
                var nameWithoutDots = newName.Trim().Replace(".", string.Empty);
                // A name made only of dots and spaces, such as ". .", is invalid even if the other
                // checks pass.
                var isValid = !string.IsNullOrEmpty(nameWithoutDots)
                              && FunctionCommons.IsFolderNameValid(newName)
                              && !string.IsNullOrEmpty(FunctionCommons.RemoveIllegalFilenameChars(newName));
                var isExist = Directory.Exists(newPath);

                // Case-only change: renaming "Drums" to "drums" on a file system that ignores case
                // finds the group's own folder. Only the item details are updated, and no
                // directory is moved.
                if (isExist && string.Compare(newName, _oldText, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    _items.SetDetail(newName, newPath, _items.IsIncompatible);
                    return;
                }

                if (!isExist)
                {
                    try
                    {
                        // Creating and deleting the folder probes whether the path is usable; any
                        // failure marks the name invalid.
                        var testFolder = Directory.CreateDirectory(newPath);
                        testFolder.Delete();
                    }
                    catch (Exception ex)
                    {
                        FunctionCommons.LogError(ex, 1);
                        isValid = false;
                    }
                }

                // Either message keeps the dialog open so the user can correct the name.
                if (!isValid || isExist)
                {
                    if (isValid)
                        MessageDialog.Show(dict["ExistGroup"].ToString(), false);
                    else
                        MessageDialog.Show(dict["InvalidGroupName"].ToString(), false);
                    canClose = false;
                    return;
                }

                if (newPath.Equals(_items.Path))
                    return;

                if (Directory.Exists(newPath))
                {
                    // Appends a counter until a free path is found; for an existing "Drums" this
                    // tries "Drums (1)", then "Drums (2)". The path and the display name use the
                    // same index, because it is incremented only after both are formatted.
                    var pathFormat = newPath + " ({0})";
                    var nameFormat = newName + " ({0})";
                    var index = 1;
                    while (Directory.Exists(newPath) && !newPath.Equals(_items.Path))
                    {
                        newPath = string.Format(pathFormat, index);
                        displayName = string.Format(nameFormat, index++);
                    }
                }

                if (newPath.Equals(_items.Path))
                    return;

                // The undo entry is recorded only after the move, so a failed move leaves none.
                Directory.Move(_items.Path, newPath);
                _undoRedoItems = new List<ItemBackup>();
                _undoRedoItems.Add(new UndoRedoItemPatchPool
                {
                    ItemBackup = _items,
                    OldPath = _items.Path,
                    NewPath = newPath
                });
                if (_undoRedoItems.Count > 0)
                    _undoRedo.InsertUndo(new List<ItemBackup>(_undoRedoItems), ActionType.PoolChangeNameGroup);

                // The item takes the display name and the new path, its children are updated, and
                // the dialog drops its reference before the panel rebuilds its sort data.
                _items.SetDetail(displayName, newPath, _items.IsIncompatible);
                _items.ChangePathForChild();
                _items = null;
                _patchPanel.CreateSortJson();
            }
            catch (Exception ex)
            {
                // Errors are logged and the dialog still closes, because canClose is still true.
                LogProvider.Instance.WriteLog(ex, LogLevels.Error);
            }
            finally
            {
                if (canClose)
                    Close();
            }
        }

        private void TxtPatchName_OnTextChanged(object sender, TextChangedEventArgs e)
        {
            var text = TxtPatchName.Text;
            var nameWithoutDots = text.Trim().Replace(".", string.Empty);
            // Runs the same checks as OK but on the untrimmed text, so a name with trailing dots
            // enables the button, while "..." leaves it disabled.
            var isValid = !string.IsNullOrEmpty(nameWithoutDots)
                          && FunctionCommons.IsFolderNameValid(text)
                          && !string.IsNullOrEmpty(FunctionCommons.RemoveIllegalFilenameChars(text));
            btnOK.IsEnabled = text.Length > 0 && isValid;
        }

        private void WindowCloseOnEsc_KeyDown(object sender, KeyEventArgs e)
        {
            var senderElement = sender as UIElement;
            if (e.Key == Key.Escape && senderElement != null)
                Close();
        }

        private void ExitButton_OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            var senderElement = sender as UIElement;
            if (senderElement != null)
                senderElement.CaptureMouse();
        }

        /// <summary>
        /// Closes only when the press began on this button, since capture is taken in the down
        /// handler.
        /// </summary>
        private void ExitButton_OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            var senderElement = sender as UIElement;
            if (senderElement == null)
                return;
            if (senderElement.IsMouseCaptured)
                Close();

            senderElement.ReleaseMouseCapture();
        }
    }
}
