using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using SYDALIX.Core.ObjectComponent;
using SYDALIX.Core.PatchFile;
using SYDALIX.Framework.Common;
using SYDALIX.Framework.Constant;

namespace SYDALIX.Core.Helper
{
    /// <summary>
    /// File helpers for the patch folders and tree helpers for the WPF views.
    /// </summary>
    public static class StaticMethod
    {
        /// <summary>
        /// The selected items of each multi-selection tree; nested so that the file helpers load
        /// without the WPF assemblies.
        /// </summary>
        private static class Selections
        {
            public static readonly ConditionalWeakTable<TreeView, List<TreeViewItems>> Table =
                new ConditionalWeakTable<TreeView, List<TreeViewItems>>();
        }

        #region Files

        /// <summary>
        /// With deleteRoot the folder goes with its content; otherwise only the content goes and
        /// the folder stays. A missing folder is left alone.
        /// </summary>
        public static void DeleteFolder(string path, bool deleteRoot)
        {
            var dir = new DirectoryInfo(path);
            if (!dir.Exists)
            {
                return;
            }
            if (deleteRoot)
            {
                dir.Delete(true);
            }
            else
            {
                FunctionCommons.Empty(dir);
            }
        }

        public static void DeleteFile(string path)
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }

        /// <summary>
        /// Copies the files matching pattern into dest (created when missing), overwriting, and the
        /// subfolders too when copySubDirs is set.
        /// </summary>
        public static void DirectoryCopy(string source, string dest, string pattern, bool copySubDirs)
        {
            var dir = new DirectoryInfo(source);
            Directory.CreateDirectory(dest);
            foreach (var file in dir.GetFiles(pattern))
            {
                FunctionCommons.SafeCopyFile(file.FullName, Path.Combine(dest, file.Name), true);
            }
            if (copySubDirs)
            {
                foreach (var sub in dir.GetDirectories())
                {
                    DirectoryCopy(sub.FullName, Path.Combine(dest, sub.Name), pattern, true);
                }
            }
        }

        /// <summary>
        /// A patch slot label such as "A:1:2" made fit for a file name: characters a file name
        /// cannot hold, the separator ':' among them, become '_'.
        /// </summary>
        public static string FormatString(string text)
        {
            var invalid = Path.GetInvalidFileNameChars();
            return new string(text.Select(c => c == ':' || invalid.Contains(c) ? '_' : c).ToArray());
        }

        /// <summary>
        /// The parsed patch, or null when the file cannot be read or parsed.
        /// </summary>
        public static PatchDataHdr GetPatchInformation(string path)
        {
            try
            {
                return Patch.ParserPatchFile(path);
            }
            catch (Exception ex)
            {
                FunctionCommons.LogError(ex, 1);
                return null;
            }
        }

        /// <summary>
        /// True when the patch uses an effect the unit does not hold loaded: a slot type that is
        /// not empty (0), not "same as before" (1), not built in and not in effectList unremoved.
        /// </summary>
        public static bool IsPatchWarning(string path, List<EffectRows> effectList)
        {
            var patch = GetPatchInformation(path);
            return patch != null && patch.Type.Any(t => t > 1
                && !MidiConstants.InternalCategories.Contains((byte)(t >> 24))
                && !effectList.Any(e => e.id == t && !e.IsRemove));
        }

        #endregion

        #region Trees

        /// <summary>
        /// Lets the tree hold several selected items (GetSelectedItems): Ctrl adds or removes the
        /// newly selected item, Shift takes the run of siblings from the last selected one, any
        /// other selection replaces the set. Items in the set get the highlight background.
        /// </summary>
        public static void AllowMultiSelection(TreeView treeView)
        {
            var selected = GetSelectedItems(treeView);
            treeView.SelectedItemChanged += (sender, e) =>
            {
                var item = e.NewValue as TreeViewItems;
                var anchor = selected.LastOrDefault();
                var parent = item == null ? null : ItemsControl.ItemsControlFromItemContainer(item);
                var run = new List<TreeViewItems>();
                if (item != null && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
                {
                    run.AddRange(selected.Where(i => i != item));
                    if (!selected.Contains(item) || run.Count == 0)
                    {
                        run.Add(item);
                    }
                }
                else if (item != null && anchor != null && Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)
                         && parent != null && parent == ItemsControl.ItemsControlFromItemContainer(anchor))
                {
                    int from = parent.Items.IndexOf(anchor), to = parent.Items.IndexOf(item), step = from < to ? 1 : -1;
                    for (int i = from; i != to + step; i += step)
                    {
                        if (parent.Items[i] is TreeViewItems t)
                        {
                            run.Add(t);
                        }
                    }
                }
                else if (item != null)
                {
                    run.Add(item);
                }
                foreach (var i in selected.Except(run))
                {
                    i.ClearValue(Control.BackgroundProperty);
                }
                foreach (var i in run)
                {
                    i.Background = SystemColors.HighlightBrush;
                }
                selected.Clear();
                selected.AddRange(run);
            };
        }

        /// <summary>
        /// The live list of items selected in the tree, the last selected one last.
        /// </summary>
        public static List<TreeViewItems> GetSelectedItems(TreeView treeView)
        {
            return Selections.Table.GetValue(treeView, t => new List<TreeViewItems>());
        }

        /// <summary>
        /// Clears the selection, the several-item one too.
        /// </summary>
        public static void UnselectAll(TreeView treeView)
        {
            if (treeView.SelectedItem is TreeViewItem item)
            {
                item.IsSelected = false;
            }
            var selected = GetSelectedItems(treeView);
            foreach (var i in selected)
            {
                i.ClearValue(Control.BackgroundProperty);
            }
            selected.Clear();
        }

        /// <summary>
        /// Puts the top level of the pool tree in the order of items, dropping what items does not
        /// hold, and redraws it. Only items out of place move, so the others keep their selection.
        /// </summary>
        public static void RefreshPatchPool(List<TreeViewItems> items, TreeView treeView)
        {
            for (int i = 0; i < items.Count; i++)
            {
                if (i < treeView.Items.Count && Equals(treeView.Items[i], items[i]))
                {
                    continue;
                }
                treeView.Items.Remove(items[i]);
                treeView.Items.Insert(i, items[i]);
            }
            while (treeView.Items.Count > items.Count)
            {
                treeView.Items.RemoveAt(items.Count);
            }
            treeView.Items.Refresh();
        }

        public static void RefreshPatchPool(this TreeView treeView)
        {
            RefreshPatchPool(treeView.Items.OfType<TreeViewItems>().ToList(), treeView);
        }

        /// <summary>
        /// After the layout has run, scrolls the expanded item's last child and then the item into
        /// view, and clears the caller's re-entry flag.
        /// </summary>
        public static void TreeViewItem_BringIntoView(object sender, RoutedEventArgs e, Dispatcher dispatcher, ReferenceWrapper<bool> expanding)
        {
            var item = e.OriginalSource as TreeViewItem ?? sender as TreeViewItem;
            dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                try
                {
                    if (item != null && item.Items.Count > 0)
                    {
                        (item.ItemContainerGenerator.ContainerFromIndex(item.Items.Count - 1) as FrameworkElement)?.BringIntoView();
                    }
                    item?.BringIntoView();
                }
                finally
                {
                    expanding.Value = false;
                }
            }));
        }

        public static bool IsTopItem(this TreeViewItem item, TreeView treeView)
        {
            return treeView.Items.Count > 0 && Equals(treeView.Items[0], item);
        }

        /// <summary>
        /// True when nothing shows below the item: it has no expanded children and it and each of
        /// its parents is the last of its siblings.
        /// </summary>
        public static bool IsBottomItem(this TreeViewItem item)
        {
            if (item.IsExpanded && item.Items.Count > 0)
            {
                return false;
            }
            for (ItemsControl parent; (parent = ItemsControl.ItemsControlFromItemContainer(item)) != null; item = (TreeViewItem)parent)
            {
                if (parent.Items.IndexOf(item) != parent.Items.Count - 1)
                {
                    return false;
                }
                if (!(parent is TreeViewItem))
                {
                    break;
                }
            }
            return true;
        }

        #endregion

        #region Visual tree

        private static DependencyObject GetParent(DependencyObject element)
        {
            return (element is Visual || element is Visual3D ? VisualTreeHelper.GetParent(element) : null)
                   ?? LogicalTreeHelper.GetParent(element);
        }

        /// <summary>
        /// The element holding keyboard focus when it is this element or inside it, else null.
        /// </summary>
        public static DependencyObject GetFocusedElement(this DependencyObject element)
        {
            return element is UIElement ui && ui.IsKeyboardFocusWithin ? Keyboard.FocusedElement as DependencyObject : null;
        }

        /// <summary>
        /// The element itself or its nearest parent of type T.
        /// </summary>
        public static T GetAncestor<T>(this DependencyObject element) where T : DependencyObject
        {
            while (element != null && !(element is T))
            {
                element = GetParent(element);
            }
            return element as T;
        }

        /// <summary>
        /// The first visual descendant of type T, depth first.
        /// </summary>
        public static T GetChild<T>(this DependencyObject element) where T : DependencyObject
        {
            return FindChild<T>(element, null);
        }

        /// <summary>
        /// The first visual descendant of type T named childName (any name when it is empty),
        /// depth first.
        /// </summary>
        public static T FindChild<T>(DependencyObject parent, string childName) where T : DependencyObject
        {
            for (int i = 0; parent != null && i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is T found && (string.IsNullOrEmpty(childName) || (child as FrameworkElement)?.Name == childName))
                {
                    return found;
                }
                var inner = FindChild<T>(child, childName);
                if (inner != null)
                {
                    return inner;
                }
            }
            return null;
        }

        #endregion
    }
}
