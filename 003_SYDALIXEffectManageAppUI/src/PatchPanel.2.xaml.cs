#define LOG_TEXTBOX
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using SYDALIX.Core;
using SYDALIX.Core.Helper;
using SYDALIX.Core.ObjectComponent;
using SYDALIX.EffectManageAppUI.ModelContext;
using SYDALIX.EffectManageAppUI.UndoRedo;
using SYDALIX.Framework.Common;
using SYDALIX.Common;
using SYDALIX.Framework.Constant;
using SYDALIX.Framework.Constant.Management;
using SYDALIX.Framework.Object;
using System.Runtime.CompilerServices;

namespace SYDALIX.EffectManageAppUI
{
	/// <summary>
	/// Interaction logic for PatchPanel.xaml
	/// </summary>
	public partial class PatchPanel
	{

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

		private void txtComment_PreviewTextInputStart( object sender, TextCompositionEventArgs e )
		{
			lock ( imeLock ) {
				imeActive = true;
			}
		}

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
			lock ( _property.patchLock ) {
				if ( _property.Synchronizing ) {
					return;
				}
			}
		}

		private void Dg_RowDoubleClick( object sender, MouseButtonEventArgs e )
		{
			lock ( _property.patchLock ) {
				if ( _property.Synchronizing ) {
					return;
				}
			}
		}

		private void DgPatchClient_OnPreviewKeyDown( object sender, KeyEventArgs e )
		{
			if ( NoAction || !_property.IsConnected ) {
				e.Handled = true;
				return;
			}
			PatchRows patch = dgPatchClient.CurrentItem as PatchRows;
			// When not editing, arrow keys, Return, Tab, Left and Right are swallowed, so the
			// keyboard cannot move the grid selection. F2 starts inline editing of the current
			// row.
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
				if ( e.Key == Key.Return ) {
					// While editing, Return commits the name cell (column 1) directly. For the
					// comment cell it commits only together with Ctrl, so a plain Return can enter
					// a new line in the comment.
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

		private void dgPatchClient_Drop( object sender, DragEventArgs e )
		{
			if ( NoAction || !_property.IsConnected ) {
				e.Handled = true;
				e.Effects = DragDropEffects.None;
			}
		}

		#endregion Event

		private void dgPatchClient_ClearHighlight()
		{
			foreach ( PatchRows row in dgPatchClient.Items.Cast<PatchRows>() ) {
				row.Highlight = Highlight.None;
			}
		}

		private void ListStartDrag()
		{
			_firstIndexDrag = -1;
			int count = dgPatchClient.SelectedItems.Count;
			DataObject data = null;
			string[] fileNames = null;
			if(count > 1)
			{
				var selectedPatch = dgPatchClient.SelectedItems.Cast<PatchRows>().OrderBy(row => row.Index);
				_firstIndexDrag = selectedPatch.First().Index;
				StringBuilder sb = new StringBuilder("New Patch Group ");
				sb.Append( DateTime.Now.ToString( " yyyyMMdd HH-mm-ss" ) );
				// The group folder name carries a timestamp, so each multi-row drag gets its own
				// folder. Files are prefixed with a running number so their order is kept.
				DirectoryInfo directory = Directory.CreateDirectory( Path.Combine(TextConst.fldTmpPtcList, sb.ToString() ) );
				FunctionCommons.Empty( directory );
				int fileIndex = 0;
				foreach ( PatchRows os in selectedPatch ) {
					// If the sorted selection is not contiguous and non-contiguous sorting is
					// disabled, `_firstIndexDrag` is set to -1. This marks the drag as unusable
					// for reordering within the list.
					if ( !Configuration.AllowNonContinuousSortList && _firstIndexDrag + count <= dgPatchClient.Items.IndexOf( os ) )
						_firstIndexDrag = -1;
					sb.Length = 0;
					sb.Append( fileIndex++ );
					sb.Append( " - " );
					sb.Append(os.PatchName);
					sb.Append( ".zptc" );
					FileInfo sourceFileName = new FileInfo( os.Path );
					string destFileName = Path.Combine( directory.FullName, sb.ToString() );
					FunctionCommons.SafeCopyFile( sourceFileName.FullName, destFileName, true );
				}
				fileNames = new [] {directory.FullName};
			}
			else if(count > 0)
			{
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
					FunctionCommons.LogError(ae);
					// If the patch name still gives an invalid path, the file falls back to a
					// fixed file name.
					name = "PATCH.zptc";
					targetFileName = Path.Combine(TextConst.fldTmpPtcList, name);
					FunctionCommons.SafeCopyFile( patch.Path, targetFileName, true );
				}
				fileNames = new[] { targetFileName };
			}

			if ( fileNames != null ) {
				data = new DataObject( DataFormats.FileDrop, fileNames );
				DragDrop.DoDragDrop( dgPatchClient, data, DragDropEffects.Copy );

				// Clears the data for the next dragging.
				allowDrag = false;
				lastTime = stopwatch.ElapsedMilliseconds;
				dragStartTime = lastTime;
			}
		}

		private void ListSort( List<string> paths, int fromIndex, int toIndex )
		{
			FunctionCommons.LogDebugMethodStart();
			LoadingList = true;
			var unlocked = false;
			try {
				PatchRows[] listPatchCopy = null;
				lock ( _property.patchLock ) {
					listPatchCopy = ListPatch.ToArray();
				}
				_undoRedoItems = new List<ItemBackup>();
				var count = paths.Count;
				// Clamps the target so the moved block never runs past the last row. Example: 10
				// rows, count 3, toIndex 9 gives toIndex 7, so rows 7..9 receive the moved paths.
				if ( toIndex + count >= this.dgPatchClient.Items.Count ) {
					toIndex = this.dgPatchClient.Items.Count - count;
				}
				// Moving down shifts the rows between the source and the target up by count. Each
				// row takes the path held count places below it, so row t becomes row t+count.
				if ( fromIndex < toIndex ) {
					for ( int t = fromIndex; t < toIndex; t++ ) {
						var os1 = listPatchCopy[t];
						var f = new FileInfo( os1.Path );
						_undoRedoItems.Add( new UndoRedoItemPatchList {
							Index = t,
							Row = (PatchRows)os1.Clone(),
							PathTemp = CopyFileToTemp(os1.Path),
							Path = os1.Path
						} );
						// Only Path is reassigned while the row objects stay in place. The undo
						// entry above is taken first, so the old path and a temp copy of its file
						// are kept before they are overwritten.
						listPatchCopy[t].Path = listPatchCopy[t + count].Path;
						FunctionCommons.LogDebugMethod( string.Format("Path at {0}: {1}", t, listPatchCopy[t].Path ) );
					}
				}
				else if ( fromIndex > toIndex ) {
					// Moving up walks from the bottom of the old block towards the target so every
					// row still reads an unmodified source. Example: fromIndex 5, toIndex 2, count
					// 2 visits t=6,5,4,3 and copies from 4,3,2,1.
					for ( int t = fromIndex + count - 1; t > toIndex + count - 1; t-- ) {
						var os1 = listPatchCopy[t];
						var f = new FileInfo( os1.Path );
						_undoRedoItems.Add( new UndoRedoItemPatchList {
							Index = t,
							Row = (PatchRows)os1.Clone(),
							PathTemp = CopyFileToTemp(os1.Path),
							Path = os1.Path
						} );
						listPatchCopy[t].Path = listPatchCopy[t - count].Path;
						FunctionCommons.LogDebugMethod( string.Format("Path at {0}: {1}", t, listPatchCopy[t].Path ) );

					}
				}
				// The dragged paths are written into the target block last, after the shifting
				// loops. This is why `paths` must hold the moved rows' original paths in order.
				for ( int t = 0; t < count; t++ ) {
					var os1 = listPatchCopy[toIndex + t];
					var f = new FileInfo( os1.Path );
					_undoRedoItems.Add( new UndoRedoItemPatchList {
						Index = toIndex + t,
						Row = (PatchRows)os1.Clone(),
						PathTemp = CopyFileToTemp(os1.Path),
						Path = os1.Path
					} );
					listPatchCopy[toIndex + t].Path = paths[t];
				}
				dgPatchClient.UnselectAll();
				for ( int t = 0; t < count; t++ ) {
					if ( toIndex + t >= dgPatchClient.Items.Count ) {
						break;
					}
					dgPatchClient.SelectedItems.Add( this.dgPatchClient.Items[toIndex + t] );
				}

				if ( _undoRedoItems.Count > 0 ) {
					// A copy of the list is passed to InsertUndo because `_undoRedoItems` is a
					// field that a later sort replaces.
					_undoRedo.InsertUndo( new List<ItemBackup>(_undoRedoItems), (int)EctrlType.Patchlist );
				}
				ListReOrder();
				unlocked = true;
			} finally {
				// LoadingList stays true on success because ListReOrder is expected to clear it
				// when its work finishes. Only an exception before that point resets it here.
				if (!unlocked)
					LoadingList = false;
			}
		}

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
				// Rows are matched by reference against the snapshot, so every item must come from
				// the current ListPatch. An item not found gives -1, and Min() then breaks the
				// range.
				var rows = from row in items select Array.IndexOf( listPatchCopy, row );
				var minIndex = rows.Min();
				// The affected range spans both the original positions and the target block. Every
				// row whose path may change is backed up for undo and reordered.
				if ( minIndex > toIndex ) {
					minIndex = toIndex;
				}
				var maxIndex = rows.Max();
				if ( maxIndex < toIndex + count - 1 ) {
					maxIndex = toIndex + count - 1;
				}
				var undoRedoItems = new List<ItemBackup>();
				for ( int t = minIndex; t <= maxIndex; t++ ) {
					var os1 = listPatchCopy[t];
					undoRedoItems.Add( new UndoRedoItemPatchList {
						Index = t,
						Row = (PatchRows)os1.Clone(),
						PathTemp = CopyFileToTemp(os1.Path),
						Path = os1.Path
					} );
				}
				if ( undoRedoItems.Count > 0 ) {
					_undoRedo.InsertUndo( undoRedoItems, (int)EctrlType.Patchlist );
				}

				// `Except` compares by reference and removes duplicates. It yields the remaining
				// paths in their current order, and the moved paths are then spliced in at
				// toIndex. Example: rows A B C D E, items B and D, toIndex 0 gives B D A C E.
				var pathList = listPatchCopy.Except( items ).Select( row => row.Path ).ToList();
				pathList.InsertRange( toIndex, items.Select( row => row.Path ) );
				for ( int t = minIndex; t <= maxIndex; t++ ) {
					listPatchCopy[t].Path = pathList[t];
				}

				ListReOrder( minIndex, maxIndex );
				EventHandler<CustomEventArgs> onUIRefreshed = null;
				// Selection is restored only after the UI refresh raised by ListReOrder, because
				// selecting before that would target rows that are about to be rebound. The
				// handler removes itself so it runs once.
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

		
		private void ListRestoreAll( List<string> paths )
		{
			if ( NoAction ) {
				return;
			}
			// An empty or null list leaves NoAction unchanged. Past this point NoAction is set to
			// true and the method itself never resets it.
			if(paths == null || paths.Count <= 0)
			{
				return;
			}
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
			// At most one file per existing row is restored, and any extra paths are ignored.
			if ( max > paths.Count ){ 
				max = paths.Count; 
			}

			string[] tmpPaths = new string[max];
			var pathsDic = new Dictionary<string, string>();
			restoreCounter = 0;
			foreach ( string path in paths ) {
				// Each incoming file takes the existing file name of the row at the same position,
				// so the device slot order is kept. The dictionary is keyed by destination, and
				// later duplicates would overwrite earlier ones.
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
			// The restore files are registered and the multi-dump is started before the files are
			// copied into place, and the undo snapshot is also taken before the copy. The copy
			// then overwrites the files listed here.
			_interactSys.AddRestoreFiles( restoredPaths, totalFileBackup );
			_interactSys.StartMultiPatchDump();
			{
				var undoRedoItems = new List<ItemBackup>();

				{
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
						_undoRedo.InsertUndo( new List<ItemBackup>(undoRedoItems), (int)EctrlType.Patchlist );
					}

					foreach ( var pair in pathsDic ) {
						FunctionCommons.SafeCopyFile( pair.Value, pair.Key, true );
					}
					this._compatibilities = null;
				}
			}
		}

		private void ListInsert( List<string> paths, int toIndex )
		{
			FileInfo _objFile = null;
			string _destinationPath = "";
			int max = toIndex;
			var undoRedoItems = new List< ItemBackup>(paths.Count);
			// Incompatible files are dropped before the clamp, so they do not take a slot. This
			// also makes the IsIncompatible check inside the loop below redundant.
			paths = paths.Where(path => !IsIncompatible(path)).ToList();
			// Ignore paths, the list of path will put the end of list
			var count = dgPatchClient.Items.Count;
			// Paths that would spill past the last row are discarded. Example: 10 rows, toIndex 8,
			// 4 paths keeps only the first 2.
			if(toIndex + paths.Count > count)
			{
				paths.RemoveRange(count - toIndex, toIndex + paths.Count - count);
			}
			// Be prepared for sending multiple dumps
			if(paths.Count > 1)
				_interactSys.StartMultiPatchDump();

			dgPatchClient.UnselectAll();
			var itemsInList = dgPatchClient.Items;
			for (int t = 0; t < paths.Count; t++)
			{
				dgPatchClient.SelectedItems.Add(itemsInList[t + toIndex]);
			}
			foreach ( string path in paths ) {
				if (!IsIncompatible(path))
				{
					var patch = ListPatch[max];
					_objFile = new FileInfo( patch.Path );
					// The inserted file overwrites the existing file of the slot at `max` and
					// reuses that file's name. Nothing is shifted, so later rows keep their
					// contents.
					_destinationPath = Path.Combine( TextConst.FolderPatchEffect, _objFile.Name );

					undoRedoItems.Add( new UndoRedoItemPatchList {
						Index = max,
						Row = (PatchRows)patch.Clone(),
						PathTemp = CopyFileToTemp(patch.Path),
						Path = patch.Path
					} );

					FunctionCommons.SafeCopyFile( path, _destinationPath, true );
					max++;
					if ( max >= ListPatch.Count ) {
						break;
					}
				}
			}
			if(undoRedoItems.Count > 0)
				_undoRedo.InsertUndo(new List<ItemBackup>(undoRedoItems), (int)EctrlType.Patchlist);
		}

		private void ChangePatchnameOrComment( object sender, int index )
		{
			try {
				DataGridCell cell = sender as DataGridCell;
				DataGridRow ItemRow = DataGridRow.GetRowContainingElement( cell );
				if ( ItemRow == null ) {
					return;
				}
				// Inline editing starts from a click only on a row that is already selected, and
				// only when no local-list selection exists.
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
			if ( _cellIndex == -1 ) {
				_cellIndex = dgPatchClient.CurrentColumn.DisplayIndex;
			}
			// Only display column 1 (name) and display column 2 (comment) are editable. Any other
			// column aborts, and the finally block resets `_cellIndex` to -1.
			if ( _cellIndex != 1 && _cellIndex != 2 ) {
				return;
			}
			_patchRows = dgPatchClient.CurrentItem as PatchRows;
			if ( _patchRows != null && _patchRows.IsEmpty ) {
				return;
			}
			try {
				_pathChange = ( (PatchRows)dgPatchClient.CurrentItem ).Path;
				String texBoxType = _cellIndex == 1
					? "txtPatchName"
					: "txtComment";
				DataGridRow ItemRow = dgPatchClient.ItemContainerGenerator.ContainerFromItem( _patchRows ) as DataGridRow;
				// The current item may have no generated container, for example when virtualized
				// or scrolled away. In that case the selected item is tried instead.
				if ( ItemRow == null && dgPatchClient.SelectedItem != null ) {
					_patchRows = dgPatchClient.SelectedItem as PatchRows;
					if ( _patchRows != null )
						ItemRow = dgPatchClient.ItemContainerGenerator.ContainerFromItem( _patchRows ) as DataGridRow;
				}

				DataGridCell cell = null;
				if ( ItemRow != null ) {
					_textBoxChangeText = StaticMethod.FindChild<TextBox>( ItemRow, texBoxType );
					if(_textBoxChangeText != null)
					{
						System.Windows.DependencyObject parentObject = System.Windows.Media.VisualTreeHelper.GetParent(_textBoxChangeText);
						// The cell is found by walking up from the text box, because its
						// background has to be changed while editing.
						while(parentObject != null && !(parentObject is DataGridCell))
						{
							parentObject = System.Windows.Media.VisualTreeHelper.GetParent(parentObject);
						}
						cell = parentObject as DataGridCell;
					}
				}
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
				if ( _textBoxChangeText != null ) {
					// If the editor was already located when the exception happened, the device is
					// disconnected. This avoids leaving a half-started edit bound to it.
					_interactSys.DisconnectDevice();
				}
				IsTextChange = false;
			} finally {
				// Any path that did not reach IsTextChange = true clears the edit state. This
				// includes early returns inside the try block and the case where no text box was
				// found, so a later start is not blocked by the re-entry check.
				if ( !IsTextChange ) {
					_textBoxChangeText = null;
					_cellIndex = -1;
					_pathChange = null;
					_changeRow = null;
				}
			}
		}
	}
}
