/*
 * Drag-and-drop support for the list control, plus helpers that pick column header drawing state
 * and brushes. OnDragEnter sorts each drag as reordering, from this list or external, and stores
 * the dragged items in the shared SelectionState through SetSelectionState. OnDragOver uses that
 * stored state to refresh the effect and insertion mark, track the hovered element and run the
 * auto-expand timer. OnDragDrop either moves the items (remove from old owners, regroup, insert,
 * then map old to new addresses) or raises ItemDrop, and then restores selection and focus.
 * OnDragLeave and OnQueryContinueDrag return the state to Normal, and every handler reports
 * exceptions through OnDragDropException instead of letting them propagate.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using ComponentOwl.BetterListView.Collections;

namespace ComponentOwl.BetterListView
{
	public partial class BetterListView : BetterListViewBase, IEnumerable<BetterListViewItem>
	{
		///////////////////////////////////////////////////////////////////////////////
		// DRAG&DROP EVENT-HANDLERS

		protected override void OnDragEnter ( DragEventArgs drgevent )
		{
			// In the designer or when ReadOnly, drag events are ignored and the interaction state
			// is left unchanged.
			if ( DesignMode ) return;
			if ( ReadOnly ) return;

			try
			{
				// Changes made to this state take effect only when SetSelectionState is called
				// further down.
				InteractionState state = SelectionState;

				// Drag controller state
				state.State = BetterListViewState.ItemDrag;

				// Check if dragging from itself
				BetterListViewItemDragData data = null;
				// Only DataObject payloads that carry BetterListViewItemDragData are recognized.
				// Any other payload leaves data null, so the drag is treated as external with no
				// items.
				if ( drgevent.Data is DataObject )
				{
					if ( drgevent.Data.GetDataPresent( typeof( BetterListViewItemDragData ) ) )
					{
						data = ( BetterListViewItemDragData ) drgevent.Data.GetData( typeof( BetterListViewItemDragData ) );
					}
				}

				// Check whether the drag started in this control
				bool isFromThisControl = ( ( data != null ) && ( data.DragSourceID.Equals( this.DragSourceID, StringComparison.Ordinal ) ) );

				// Type of drag-n-drop
				BetterListViewDragDropType dragType;
				// Reordering needs reordering to be allowed and the items to come from this
				// control. For example, a drag from this same control with ItemReorderMode
				// Disabled becomes FromCurrentListView.
				if ( ( ItemReorderMode != BetterListViewItemReorderMode.Disabled ) &&
					( data != null ) &&
					( isFromThisControl == true ) )
				{
					dragType = BetterListViewDragDropType.Reordering;
				}
				else
				{
					dragType = ( isFromThisControl ) ? ( BetterListViewDragDropType.FromCurrentListView ) : ( BetterListViewDragDropType.FromExternalListView );
				}

				// Data
				if ( data != null )
				{
					// The dragged items are stored here so that later handlers, such as the
					// auto-expand check and the drop itself, can read them from SelectionState.
					state.DragControllerState = new ItemGroupDragState( dragType, data.Items );

					// Auto-collapse items
					if ( ( dragType == BetterListViewDragDropType.Reordering ) && ( ( ItemReorderOptions & BetterListViewItemReorderOptions.AutoCollapse ) != 0 ) )
					{
						try
						{
							// BeginUpdate and EndUpdate(true) group the collapse of every dragged
							// item into one layout update.
							BeginUpdate( );
							foreach ( BetterListViewItem item in data.Items )
							{
								item.IsExpanded = false;
							}
						}
						finally
						{
							EndUpdate( true );
						}
					}
				}
				else
				{
					// Drags without item data get an empty collection, not null, so code that
					// reads DragControllerState.Items can enumerate it.
					state.DragControllerState = new ItemGroupDragState( dragType, new BetterListViewItemCollection( ) );
				}

				// Commit state
				SetSelectionState( state );

				// Hit test and feedback run after the state is committed, because
				// UpdateDragFeedback reads the drag type from SelectionState.
				UpdateHitTest( HitTest( ) );
				UpdateDragFeedback( drgevent );

				// Refresh and call base
				RefreshView( );
				base.OnDragEnter( drgevent );
			}
			catch ( Exception ex )
			{
				BetterListViewDragDropExceptionEventArgs exe = new BetterListViewDragDropExceptionEventArgs( ex );
				OnDragDropException( exe );
				if ( exe.ShowExceptionDialog ) ShowDragDropError( ex );
			}
		}

		protected override void OnDragOver ( DragEventArgs drgevent )
		{
			if ( DesignMode ) return;
			if ( ReadOnly ) return;
			try
			{
				UpdateDragFeedback( drgevent );

				// DragEventArgs gives screen coordinates, so the point is converted to client
				// coordinates before any hit testing.
				Point clientPoint = PointToClient( new Point( drgevent.X, drgevent.Y ) );

				if ( drgevent.Data is DataObject )
				{
					if ( drgevent.Data.GetDataPresent( typeof( BetterListViewItemDragData ) ) )
					{
						// ItemDrag is raised on every DragOver that carries this control's item
						// payload, with the client-space point.
						OnItemDrag( new BetterListViewItemDragEventArgs( ( BetterListViewItemDragData ) drgevent.Data.GetData( typeof( BetterListViewItemDragData ) ), clientPoint ) );
					}
				}

				BetterListViewElementBase elem = GetItemAt( clientPoint );
				// An item under the cursor wins. A group is used only when no item is hit, so a
				// null result means empty space.
				if ( elem == null ) elem = GetGroupAt( clientPoint );
				// The state is rebuilt and the expand timer restarted only when the hovered
				// element changes. Staying over one element does not reset the auto-expand delay.
				if ( !ReferenceEquals( elem, SelectionState.DragControllerState.HitElement ) )
				{
					InteractionState state = SelectionState;
					// The new drag state keeps the drag type and items and only replaces the hit
					// element.
					state.DragControllerState = new ItemGroupDragState( state.DragControllerState.DragType, state.DragControllerState.Items, elem );
					SetSelectionState( state );
					RestartDragExpandTimer( );
				}

				UpdateHitTest( HitTest( ) );
				RefreshView( );
				base.OnDragOver( drgevent );
			}
			catch ( Exception ex )
			{
				BetterListViewDragDropExceptionEventArgs exe = new BetterListViewDragDropExceptionEventArgs( ex );
				OnDragDropException( exe );
				if ( exe.ShowExceptionDialog ) ShowDragDropError( ex );
			}
		}

		protected override void OnDragDrop ( DragEventArgs drgevent )
		{
			if ( DesignMode ) return;
			if ( ReadOnly ) return;

			try
			{
				// ReorderItems event is invoked at the end
				// Store its instance here if it is created.
				BetterListViewItemReorderEventArgs reorderEventArgs = null;

				// Selection to be restored after the drop
				SelectionSnapshot selection = CurrentSelection;

				// Drop location
				BetterListViewInsertionLocation info = GetDropInfo( drgevent.X, drgevent.Y, false );
				// The drop location is resolved twice. The first pass finds the hovered item, and
				// the second asks for insertion-mark placement only if that item's display mode
				// (which may be custom per item) is InsertionMark.
				BetterListViewItem hoverItem = !info.IsEmpty ? GetItemFromAddress( info.Address ) : null;
				info = GetDropInfo( drgevent.X, drgevent.Y, GetDropDisplayForItem( hoverItem ) == BetterListViewDragDropDisplay.InsertionMark );

				// The timer is stopped so that no pending auto-expand fires after the drop.
				StopDragExpandTimer( );

				try
				{
					// These calls are paired with ResumeSelectionChanged and EndUpdate in the
					// finally block, so they are undone even when an exception is thrown.
					BeginUpdate( );
					SuppressSelectionChanged( );

					// Yeah! It is valid
					if ( !info.IsEmpty )
					{
						// Reordering drags move items. Every other drag only raises ItemDrop for
						// the item at the drop address.
						if ( SelectionState.DragControllerState.DragType == BetterListViewDragDropType.Reordering )
						{
							BetterListViewItemDragData dataItems = ( BetterListViewItemDragData ) drgevent.Data.GetData( typeof( BetterListViewItemDragData ) );

							BetterListViewCheckItemReorderEventArgs checkReorder = new BetterListViewCheckItemReorderEventArgs( drgevent.Data, drgevent.KeyState, drgevent.X, drgevent.Y, drgevent.AllowedEffect, drgevent.Effect, dataItems.Items, info, ItemReorderOptions );
							OnCheckItemReorder( checkReorder );
							// A handler of CheckItemReorder can veto the move. If it does, no item
							// moves, but the state and selection are still restored below.
							if ( checkReorder.IsValid )
							{
								BetterListViewItemCollection insertRangeDataItems = new BetterListViewItemCollection( );

								// Keep hierarchy
								if ( ( ItemReorderOptions & BetterListViewItemReorderOptions.KeepItemHierarchy ) == BetterListViewItemReorderOptions.KeepItemHierarchy )
								{
									// Determine the top items
									foreach ( BetterListViewItem currentItem in dataItems.Items )
									{
										// Assume is top item
										bool hasDraggedAncestor = false;

										// Go up by hierarchy and try to find any of the collection that have been selected
										for ( BetterListViewItem scannedItem = currentItem.ParentItem; scannedItem != null; scannedItem = scannedItem.ParentItem )
										{
											if ( dataItems.Items.Contains( scannedItem ) )
											{
												hasDraggedAncestor = true;
												break;
											}
										}

										// Add item to valid items, if this item is indeed at top level
										if ( hasDraggedAncestor == false ) insertRangeDataItems.Add( currentItem );
									}
								}
								else
								{
									// Without KeepItemHierarchy, every dragged item, including
									// dragged descendants, is inserted separately at the target
									// level.
									insertRangeDataItems.AddRange( dataItems.Items );
								}

								// Original addresses of the items
								BetterListViewAddress[] itemsOriginalAddresses = new BetterListViewAddress[insertRangeDataItems.Count];
								for ( int i = 0; i < insertRangeDataItems.Count; i++ )
								{
									itemsOriginalAddresses[i] = insertRangeDataItems[i].Address;
								}

								// Separating the items per old item owners
								Dictionary<BetterListViewItemCollection, List<BetterListViewItem>> itemOwnership = new Dictionary<BetterListViewItemCollection, List<BetterListViewItem>>( );
								foreach ( BetterListViewItem item in insertRangeDataItems )
								{
									BetterListViewItemCollection owner = ( BetterListViewItemCollection ) item.OwnerCollection;
									if ( owner != null )
									{
										if ( itemOwnership.TryGetValue( owner, out List<BetterListViewItem> items ) )
										{
											items.Add( item );
										}
										else
										{
											itemOwnership.Add( owner, new List<BetterListViewItem>( new BetterListViewItem[] { item } ) );
										}
									}
								}

								// Translating the drop location into the new items' address
								BetterListViewAddress targetAddress = GetAddressFromLocation( info );
								// A group index of -1 in the target resolves to the default group
								// here, because useDefaultGroup is true.
								BetterListViewGroup targetGroup = GetGroupByAddress( targetAddress, true );
								BetterListViewAddress newItemAddress;
								BetterListViewItemCollection newOwnerCollection;
								// When dropping onto a group, items go to index 0 under the parent
								// of the group's first filtered item, or to the top level if the
								// group shows no items. The owner collection is Items in both
								// cases.
								if ( targetAddress.IsGroup )
								{
									// Render the group items
									ReadOnlyCollection<BetterListViewItem> targetGroupItems = targetGroup.GetFilteredItems( this );

									// Take the parent if exists
									if ( targetGroupItems.Count != 0 )
									{
										newItemAddress = new BetterListViewAddress( 0, targetGroupItems[0].ParentItem.Address );
									}
									else
									{
										newItemAddress = new BetterListViewAddress( 0, null );
									}
									newOwnerCollection = Items;
								}
								else
								{
									// When dropping between items, the new owner is the target
									// parent's ChildItems, or the top-level Items when the target
									// has no parent.
									BetterListViewItem targetParentItem = targetAddress.ParentAddress != null ? 
										this.GetItemFromAddress( targetAddress.ParentAddress ) : null;
									newOwnerCollection = targetParentItem != null ? 
										targetParentItem.ChildItems : Items;
									// Each dragged item that sits in the target collection before
									// the target index lowers the index by one, because its
									// removal shifts later items up. Dragging items at indices 1
									// and 2 to index 5 in the same collection gives insertion
									// index 3.
									int skewing = 0;
									foreach ( BetterListViewItem dragItem in dataItems.Items )
									{
										if ( ReferenceEquals( dragItem.OwnerCollection, newOwnerCollection ) )
											if ( dragItem.Index < targetAddress.Index )
												skewing--;
									}
									newItemAddress = new BetterListViewAddress( targetAddress.Index + skewing, targetAddress.ParentAddress );
								}

								// Perform true items reordering
								if ( this.ItemReorderMode == BetterListViewItemReorderMode.Enabled )
								{
									// A data-bound list cannot be reordered this way. The
									// exception is caught below and reported through
									// OnDragDropException.
									if ( dataSource != null )
									{
										throw new InvalidOperationException( ResourceStrings.Get( 12533 ) );
									}

									foreach ( BetterListViewItemCollection ownerCollection in itemOwnership.Keys )
									{
										// Unsort runs at most once, before any removal, when any
										// owner collection has a null _group.
										if ( ownerCollection._group == null )
										{
											Unsort( );
											break;
										}
									}

									// Removing the items from the old collections' owners
									foreach ( KeyValuePair<BetterListViewItemCollection, List<BetterListViewItem>> kv in itemOwnership )
									{
										BetterListViewItemCollection ownerCollection = kv.Key;
										List<BetterListViewItem> ownerItems = kv.Value;

										// Removal happens before insertion, so the insertion
										// index, already adjusted by skewing, refers to the
										// shortened collection.
										ownerCollection.RemoveRange( ownerItems );
									}

									// reset group
									if ( ( ItemReorderOptions & BetterListViewItemReorderOptions.KeepGroups ) == 0 )
									{
										if ( newItemAddress.Level == 0 )
										{
											if ( ReferenceEquals( targetGroup, defaultGroup ) )
											{
												// Ungroup items by reordering
												foreach ( BetterListViewItem item in insertRangeDataItems )
												{
													item.Group = null;
												}
											}
											else
											{
												GroupItemCollection groupItems = ( GroupItemCollection ) targetGroup.Items;
												// _initManualCallback is switched off while the
												// groups are assigned and then set back to its
												// earlier value.
												bool _originalInitManualCallback = groupItems._initManualCallback;
												groupItems._initManualCallback = false;
												foreach ( BetterListViewItem item in insertRangeDataItems )
												{
													item.Group = targetGroup;
												}
												groupItems._initManualCallback = _originalInitManualCallback;
											}
										}
										else
										{
											// Ungroup items by merging into hierarchy
											foreach ( BetterListViewItem item in insertRangeDataItems )
											{
												item.Group = null;
											}
										}
									}

									// Insert the new items
									newOwnerCollection.InsertRange( newItemAddress.Index, insertRangeDataItems );

									// Keep only the selected items that are still contained in the list
									BetterListViewItemSet targetSet = new BetterListViewItemSet( );
									// The earlier selection is reduced to the items still
									// contained in the list after the move.
									foreach ( BetterListViewItem item in selection.Items.Keys )
									{
										if ( Contains( item ) ) targetSet.Add( item );
									}

									// The selection snapshot is rebuilt with groups derived from
									// the surviving items.
									selection = new SelectionSnapshot( GetSelectedGroups( targetSet ), targetSet, null );
								}

								// Calculating addresses change dictionary
								Dictionary<BetterListViewAddress, BetterListViewAddress> addressChanges = new Dictionary<BetterListViewAddress, BetterListViewAddress>( );
								// The address map is built in both Enabled and Custom mode, and it
								// uses the same mapping rule (hierarchical or flat) as the
								// insertion.
								if ( ( ItemReorderOptions & BetterListViewItemReorderOptions.KeepItemHierarchy ) == BetterListViewItemReorderOptions.KeepItemHierarchy )
								{
									MapAddressesHierarchical( newItemAddress, itemsOriginalAddresses, insertRangeDataItems, addressChanges );
								}
								else
								{
									// The offset is passed by ref through the recursion, so items
									// and their flattened descendants receive consecutive indices.
									int offset = 0;
									MapAddressesFlat( newItemAddress, itemsOriginalAddresses, insertRangeDataItems, addressChanges, ref offset );
								}

								reorderEventArgs = new BetterListViewItemReorderEventArgs( drgevent.Data, drgevent.KeyState, drgevent.X, drgevent.Y, drgevent.AllowedEffect, drgevent.Effect, new Collections.ReadOnlyDictionary<BetterListViewAddress, BetterListViewAddress>( addressChanges ), insertRangeDataItems, targetAddress, newItemAddress );
								// ItemReorder is raised inside the update block. ItemReordered is
								// raised with the same args only after EndUpdate.
								OnItemReorder( reorderEventArgs );
								// In Custom mode the handler may have moved items itself, so the
								// selection is read again after it returns.
								if ( this.ItemReorderMode == BetterListViewItemReorderMode.Custom )
								{
									selection = CurrentSelection;
								}
							}
						}
						else
						{
							BetterListViewItemDropEventArgs dropEventArgs = new BetterListViewItemDropEventArgs( drgevent.Data, drgevent.KeyState, drgevent.X, drgevent.Y, drgevent.AllowedEffect, drgevent.Effect, GetItemFromAddress( info.Address ), info.DropPart );
							OnItemDrop( dropEventArgs );
						}
					}

					// The insertion mark is cleared only if it was displayed for the hovered item,
					// which is decided by the same per-item rule used above.
					if ( GetDropDisplayForItem( hoverItem ) == BetterListViewDragDropDisplay.InsertionMark )
					{
						insertionMark = BetterListViewInsertionMark.Empty;
						this.Invalidate( BetterListViewInvalidationLevel.None, BetterListViewInvalidationFlags.Draw );
					}

					// Restore state
					InteractionState state = SelectionState;
					state.State = BetterListViewState.Normal;

					BetterListViewItem firstSelectedItem = null;
					// The first selected item in enumeration order receives focus. With nothing
					// selected, focus is cleared.
					if ( selection.Items.Count != 0 )
					{
						foreach ( BetterListViewItem item in selection.Items.Keys )
						{
							firstSelectedItem = item;
							break;
						}
					}
					SelectionTarget focusTarget =
						firstSelectedItem != null ?
						new SelectionTarget( firstSelectedItem, 0 ) :
						SelectionTarget.Empty;

					// Commit state BEFORE calling user-events (because they might change it!)
					SetSelectionState( state );

					// Focus is set before selection, and both use the DragDrop change mode while
					// selection-changed notifications are still suppressed.
					SetFocusedElement( focusTarget, BetterListViewSelectionChangeMode.DragDrop );
					SetSelection( selection, BetterListViewSelectionChangeMode.DragDrop );
				}
				finally
				{
					// Runs on both success and failure, so selection-changed suppression and the
					// update batch never remain active.
					ResumeSelectionChanged( );
					EndUpdate( );
				}

				// ItemReordered is raised only for reorder drops that passed validation, and only
				// after the view update has ended.
				if ( reorderEventArgs != null ) OnItemReordered( reorderEventArgs );

				base.OnDragDrop( drgevent );
			}
			catch ( Exception ex )
			{
				// For drops, the reported exception wraps the original with diagnostic text. The
				// dialog still shows the original exception.
				StringBuilder exMessage = new StringBuilder( );
				AppendDiagnostics( ref exMessage );

				BetterListViewDragDropExceptionEventArgs exe = new BetterListViewDragDropExceptionEventArgs( new ApplicationException( exMessage.ToString( ), ex ) );
				OnDragDropException( exe );
				if ( exe.ShowExceptionDialog ) ShowDragDropError( ex );
			}
		}

		///////////////////////////////////////////////////////////////////////////////
		// PROTECTED METHODS

		protected override void OnDragLeave ( EventArgs e )
		{
			if ( DesignMode ) return;
			if ( ReadOnly ) return;

			try
			{
				// Leaving the control cancels any pending auto-expand.
				StopDragExpandTimer( );

				// GetDropDisplay passes no item, so only the control-wide display setting decides
				// whether a mark has to be cleared here.
				if ( GetDropDisplay( ) == BetterListViewDragDropDisplay.InsertionMark )
				{
					insertionMark = BetterListViewInsertionMark.Empty;
					this.Invalidate( BetterListViewInvalidationLevel.None, BetterListViewInvalidationFlags.Draw );
				}

				InteractionState state = SelectionState;

				// Reset state
				state.State = BetterListViewState.Normal;

				// Clear hit test information
				BetterListViewHitTestInfo hitTestInfo = BetterListViewHitTestInfo.Empty;

				// Commit state
				SetSelectionState( state );
				// An empty hit test clears any hover highlighting left over from the drag.
				UpdateHitTest( hitTestInfo );

				RefreshView( );
				base.OnDragLeave( e );
			}
			catch ( Exception ex )
			{
				BetterListViewDragDropExceptionEventArgs exe = new BetterListViewDragDropExceptionEventArgs( ex );
				OnDragDropException( exe );
				if ( exe.ShowExceptionDialog ) ShowDragDropError( ex );
			}
		}

		///////////////////////////////////////////////////////////////////////////////
		// Localizied Drag & Drop

		protected override void OnQueryContinueDrag ( QueryContinueDragEventArgs qcdevent )
		{
			if ( DesignMode ) return;
			if ( ReadOnly ) return;

			try
			{
				// A control with AllowDrop false receives no DragDrop or DragLeave, so the drag
				// started here is reset when Escape is pressed or the mouse buttons are no longer
				// exactly the left button.
				if ( !AllowDrop )
				{
					if ( ( qcdevent.EscapePressed ) || ( Control.MouseButtons != MouseButtons.Left ) )
					{
						// Clear local state
						InteractionState state = SelectionState;

						// Reset state
						state.State = BetterListViewState.Normal;

						// Commit state
						SetSelectionState( state );

						RefreshView( );
					}
				}
				base.OnQueryContinueDrag( qcdevent );
			}
			catch ( Exception ex )
			{
				BetterListViewDragDropExceptionEventArgs exe = new BetterListViewDragDropExceptionEventArgs( ex );
				OnDragDropException( exe );
				if ( exe.ShowExceptionDialog ) ShowDragDropError( ex );
			}
		}

		///////////////////////////////////////////////////////////////////////////////
		// PRIVATE METHODS

		private static void ShowDragDropError( Exception exception )
		{
			// Shows the full exception text, including the stack trace, under a resource-string
			// title.
			MessageBox.Show( exception.ToString( ), ResourceStrings.Get( 12408 ), MessageBoxButtons.OK, MessageBoxIcon.Hand );
		}

		/// <summary>
		/// Gives every original address a consecutive index under the target's parent, and each
		/// item's children follow it in depth-first order. With target index 3, items A (children
		/// A0 and A1) and B map to 3, 4, 5 and 6. Addresses already in the map are skipped and do
		/// not use up an index.
		/// </summary>
		private static void MapAddressesFlat ( BetterListViewAddress targetAddress, BetterListViewAddress[] origAddresses, BetterListViewItemCollection items, Dictionary<BetterListViewAddress, BetterListViewAddress> mapAddrs, ref int iterOffset )
		{
			for ( int i = 0; i < origAddresses.Length; i++ )
			{
				BetterListViewAddress origAddress = origAddresses[i];
				if ( !mapAddrs.ContainsKey( origAddress ) )
				{
					BetterListViewAddress newAddress = new BetterListViewAddress( targetAddress.Index + iterOffset, targetAddress.ParentAddress );
					mapAddrs.Add( origAddress, newAddress );
					iterOffset++;

					BetterListViewItem item = items[i];
					BetterListViewItemCollection childItems = item.ChildItems;
					if ( childItems.Count != 0 )
					{
						BetterListViewAddress[] origChildAddresses = new BetterListViewAddress[childItems.Count];
						for ( int j = 0; j < childItems.Count; j++ )
						{
							// Child addresses are rebuilt as position j under the parent's
							// original address. This matches the address of each child before the
							// move.
							origChildAddresses[j] = new BetterListViewAddress( j, origAddress );
						}
						MapAddressesFlat( targetAddress, origChildAddresses, childItems, mapAddrs, ref iterOffset );
					}
				}
			}
		}

		/// <summary>
		/// Keeps the tree shape. The i-th top item maps to target index plus i, and its children
		/// map under the new address starting at 0, so (0, A) becomes (0, (2, P)) when A moves to
		/// (2, P). A skipped duplicate still uses up its index slot.
		/// </summary>
		private static void MapAddressesHierarchical ( BetterListViewAddress targetAddress, BetterListViewAddress[] origAddresses, BetterListViewItemCollection items, Dictionary<BetterListViewAddress, BetterListViewAddress> mapAddrs )
		{
			for ( int i = 0; i < origAddresses.Length; i++ )
			{
				BetterListViewAddress origAddress = origAddresses[i];
				if ( !mapAddrs.ContainsKey( origAddress ) )
				{
					BetterListViewAddress newAddress = new BetterListViewAddress( targetAddress.Index + i, targetAddress.ParentAddress );
					mapAddrs.Add( origAddress, newAddress );
					BetterListViewItem item = items[i];
					BetterListViewItemCollection childItems = item.ChildItems;
					if ( childItems.Count != 0 )
					{
						BetterListViewAddress childrenAddress = new BetterListViewAddress( 0, newAddress );
						BetterListViewAddress[] origChildAddresses = new BetterListViewAddress[childItems.Count];
						for ( int j = 0; j < childItems.Count; j++ )
						{
							origChildAddresses[j] = new BetterListViewAddress( j, origAddress );
						}
						MapAddressesHierarchical( childrenAddress, origChildAddresses, childItems, mapAddrs );
					}
				}
			}
		}

		/// <summary>
		/// Each tick of the timer calls OnDragExpandTimerTick, which expands the hovered element.
		/// The interval is set in RestartDragExpandTimer.
		/// </summary>
		private void InitializeDragExpandTimer ( )
		{
			dragExpandTimer = new Timer( );
			dragExpandTimer.Tick += new EventHandler( OnDragExpandTimerTick );
		}

		/// <summary>
		/// Uses only the control-wide settings, because no item is passed.
		/// </summary>
		private BetterListViewDragDropDisplay GetDropDisplay ( )
		{
			return GetDropDisplayForItem( null );
		}

		/// <summary>
		/// Returns None when no item drag is in progress. External drags use the item's
		/// CustomDropDisplayExternal unless it is Default. Internal drags and reorders use
		/// CustomDropDisplayInternal in the same way, and both otherwise fall back to the
		/// control-wide property. An unknown drag type throws.
		/// </summary>
		private BetterListViewDragDropDisplay GetDropDisplayForItem ( BetterListViewItem item )
		{
			if ( SelectionState.State != BetterListViewState.ItemDrag )
			{
				return BetterListViewDragDropDisplay.None;
			}

			switch ( SelectionState.DragControllerState.DragType )
			{
				case BetterListViewDragDropType.FromExternalListView:
					if ( ( item == null ) || ( item.CustomDropDisplayExternal == BetterListViewDragDropDisplay.Default ) )
					{
						return ItemDropDisplayExternal;
					}
					else
					{
						return item.CustomDropDisplayExternal;
					}
				case BetterListViewDragDropType.FromCurrentListView:
				case BetterListViewDragDropType.Reordering:
					if ( ( item != null ) && ( item.CustomDropDisplayInternal != BetterListViewDragDropDisplay.Default ) )
					{
						return item.CustomDropDisplayInternal;
					}
					else
					{
						return ItemDropDisplayInternal;
					}
				default:
					throw new ApplicationException( String.Format( ResourceStrings.Get( 12360 ), SelectionState.DragControllerState.DragType ) );
			}
		}

		/// <summary>
		/// Redraws only when the mark actually changes, so repeated DragOver calls at one spot do
		/// not repaint. The result tells whether a change happened.
		/// </summary>
		private bool SetInsertionMark ( BetterListViewInsertionMark newInsertionMark )
		{
			if ( newInsertionMark != insertionMark )
			{
				insertionMark = newInsertionMark;
				Invalidate( BetterListViewInvalidationLevel.None, BetterListViewInvalidationFlags.Draw );
				return true;
			}
			return false;
		}

		private void UpdateDragFeedback ( DragEventArgs e )
		{
			bool isReordering = SelectionState.DragControllerState.DragType == BetterListViewDragDropType.Reordering;

			var userArgs = new BetterListViewDragDropEffectSettingEventArgs( e.Data, e.KeyState, e.X, e.Y, e.AllowedEffect, e.Effect, isReordering, true );
			OnDragDropEffectSetting( userArgs );

			// If the handler leaves the effect at None during a reorder with Enabled mode, Move is
			// forced so that reordering still works without a handler.
			if ( userArgs.Effect == DragDropEffects.None && isReordering && ( ItemReorderMode == BetterListViewItemReorderMode.Enabled ) )
				e.Effect = DragDropEffects.Move;
			else
				e.Effect = userArgs.Effect;

			var dropInfo = GetDropInfo( e.X, e.Y, true );
			var hoverItem = !dropInfo.IsEmpty ? GetItemFromAddress( dropInfo.Address ) : null;

			// An insertion mark is drawn only when some effect is allowed, the hovered item uses
			// InsertionMark display, and the location is not empty. Otherwise the mark is cleared
			// only if the handler asked for it through UpdateInsertionMark.
			if ( e.Effect != DragDropEffects.None &&
				GetDropDisplayForItem( hoverItem ) == BetterListViewDragDropDisplay.InsertionMark &&
				!dropInfo.IsEmpty )
			{
				var isValid = false;
				// For reorders, the mark's validity comes from CheckItemReorder, the same check
				// the drop uses. Other drags are always marked valid.
				if ( isReordering )
				{
					var dataItems = ( BetterListViewItemDragData ) e.Data.GetData( typeof( BetterListViewItemDragData ) );

					var checkReorder = new BetterListViewCheckItemReorderEventArgs( e.Data, e.KeyState, e.X, e.Y,
						e.AllowedEffect, e.Effect, dataItems.Items, dropInfo, ItemReorderOptions );
					OnCheckItemReorder( checkReorder );
					isValid = checkReorder.IsValid;
				}
				else isValid = true;

				SetInsertionMark( new BetterListViewInsertionMark( dropInfo, Color.Empty, isValid ) );
			}
			else if ( userArgs.UpdateInsertionMark )
			{
				SetInsertionMark( BetterListViewInsertionMark.Empty );
			}

			// When the source allows Scroll, auto-scroll is started once, if it is not already
			// running, and Scroll is added to the effect. Otherwise any running auto-scroll is
			// stopped.
			if ( ( e.AllowedEffect & DragDropEffects.Scroll ) == DragDropEffects.Scroll )
			{
				if ( AllowAutoScroll && AutoScrollEnabled == false )
				{
					AutoScrollStart( BetterListViewAutoScrollMode.Inside );
					e.Effect |= DragDropEffects.Scroll;
				}
			}
			else
			{
				if ( AutoScrollEnabled ) AutoScrollStop( );
			}
		}

		/// <summary>
		/// In a vertical layout a hit on the Bottom part means After, and in a horizontal layout a
		/// hit on the Right part means After. Every other hit part gives Before.
		/// </summary>
		private BetterListViewDropPart GetDropPart ( bool isVertical, BetterListViewHitPart hitPart )
		{
			if ( isVertical )
			{
				return ( hitPart & BetterListViewHitPart.Bottom ) == BetterListViewHitPart.Bottom ? BetterListViewDropPart.After : BetterListViewDropPart.Before;
			}

			return ( hitPart & BetterListViewHitPart.Right ) == BetterListViewHitPart.Right ? BetterListViewDropPart.After : BetterListViewDropPart.Before;
		}

		private void RestartDragExpandTimer ( )
		{
			dragExpandTimer.Stop( );
			// An AutoExpandDelay of 0 expands at once instead of starting the timer.
			if ( AutoExpandDelay != 0 )
			{
				dragExpandTimer.Interval = AutoExpandDelay;
				dragExpandTimer.Start( );
			}
			else
			{
				ExpandItemUnderCursor( );
			}
		}

		private void StopDragExpandTimer ( )
		{
			dragExpandTimer.Stop( );
		}

		private void OnDragExpandTimerTick ( object sender, EventArgs e )
		{
			// The timer is stopped first, so each restart produces at most one expansion.
			StopDragExpandTimer( );
			ExpandItemUnderCursor( );
		}

		private void ExpandItemUnderCursor ( )
		{
			// Acts only while a drag is still in progress and reads the current mouse position,
			// not the position when the timer started.
			if ( SelectionState.State != BetterListViewState.ItemDrag ) return;

			Point p = PointToClient( MousePosition );

			BetterListViewItem hitItem = GetItemAt( p );

			if ( hitItem != null )
			{
				// The item must still be the recorded hit element. The CheckAutoExpand handler can
				// then refuse, and it is told whether AutoCollapse is active.
				if ( ReferenceEquals( hitItem, SelectionState.DragControllerState.HitElement ) )
				{
					BetterListViewCheckAutoExpandEventArgs e = new BetterListViewCheckAutoExpandEventArgs( SelectionState.DragControllerState.Items, hitItem, ( ItemReorderOptions & BetterListViewItemReorderOptions.AutoCollapse ) == BetterListViewItemReorderOptions.AutoCollapse );
					OnCheckAutoExpand( e );
					if ( e.IsValid )
					{
						hitItem.IsExpanded = true;
					}
				}
			}

			BetterListViewGroup hitGroup = GetGroupAt( p );
			if ( hitGroup != null )
			{
				// A group under the cursor expands without any check event, as long as it is the
				// recorded hit element.
				if ( ReferenceEquals( hitGroup, SelectionState.DragControllerState.HitElement ) )
				{
					hitGroup.IsExpanded = true;
				}
			}
		}

		/// <summary>
		/// OnDragDrop calls this with useDefaultGroup true to resolve the group of the drop target.
		/// </summary>
		private BetterListViewGroup GetGroupByAddress ( BetterListViewAddress address, bool useDefaultGroup )
		{
			// A group index of -1 means no group. It maps to the default group when useDefaultGroup is
			// set. An out-of-range index gives null.
			int groupIndex = address.IndexGroup;
			if ( groupIndex == -1 )
			{
				if ( useDefaultGroup ) return defaultGroup;
				return null;
			}
			if ( groupIndex < 0 || groupIndex >= this.Groups.Count ) return null;
			return Groups[groupIndex];
		}

		private void DrawColumnHeaderBackgroundInternal ( Graphics g, BetterListViewColumnHeader columnHeader, BetterListViewColumnHeaderBounds bounds )
		{
			// Hit locations are passed only to the header that the hit test reports. Every other
			// header is drawn with no hit locations.
			BetterListViewColumnHeaderStateInfo stateInfo = GetColumnHeaderState( columnHeader,
				ReferenceEquals( HitTestResult.ColumnHeader, columnHeader ) ?
				HitTestResult.Locations :
				BetterListViewHitTestLocations.None );
			OnDrawColumnHeaderBackground( new BetterListViewDrawColumnHeaderBackgroundEventArgs( g, columnHeader, bounds, stateInfo ) );
		}

		private void DrawColumnHeaderInternal ( Graphics g, BetterListViewColumnHeader columnHeader, BetterListViewColumnHeaderBounds bounds )
		{
			// Uses the same header state rule as the background, for the header's foreground
			// drawing.
			BetterListViewColumnHeaderStateInfo stateInfo = GetColumnHeaderState( columnHeader,
				ReferenceEquals( HitTestResult.ColumnHeader, columnHeader ) ?
				HitTestResult.Locations :
				BetterListViewHitTestLocations.None );
			OnDrawColumnHeader( new BetterListViewDrawColumnHeaderEventArgs( g, columnHeader, bounds, stateInfo ) );
		}

		/// <summary>
		/// Picks the brush set from the column position (first at index 0, last at Count - 1,
		/// otherwise middle) and the header state. A disabled control uses the Normal brush of that
		/// position. A state outside the four listed leaves None.
		/// </summary>
		private void GetColumnHeaderStyle ( int columnIndex, BetterListViewColumnHeaderStateInfo stateInfo, out ColumnHeaderBrushes style )
		{
			style = ColumnHeaderBrushes.None;

			// first column
			if ( columnIndex == 0 )
			{
				if ( Enabled == false )
				{
					style = ColumnHeaderBrushes.FirstNormal;
					return;
				}
				switch ( stateInfo.ColumnHeaderState )
				{
					case BetterListViewColumnHeaderState.Normal:
						style = ColumnHeaderBrushes.FirstNormal;
						return;
					case BetterListViewColumnHeaderState.Hot:
						style = ColumnHeaderBrushes.FirstHot;
						return;
					case BetterListViewColumnHeaderState.Pressed:
						style = ColumnHeaderBrushes.FirstPressed;
						return;
					case BetterListViewColumnHeaderState.Sorted:
						style = ColumnHeaderBrushes.FirstSorted;
						return;
				}
				return;
			}

			// last column
			if ( columnIndex == Columns.Count - 1 )
			{
				if ( Enabled == false )
				{
					style = ColumnHeaderBrushes.LastNormal;
					return;
				}
				switch ( stateInfo.ColumnHeaderState )
				{
					case BetterListViewColumnHeaderState.Normal:
						style = ColumnHeaderBrushes.LastNormal;
						return;
					case BetterListViewColumnHeaderState.Hot:
						style = ColumnHeaderBrushes.LastHot;
						return;
					case BetterListViewColumnHeaderState.Pressed:
						style = ColumnHeaderBrushes.LastPressed;
						return;
					case BetterListViewColumnHeaderState.Sorted:
						style = ColumnHeaderBrushes.LastSorted;
						return;
				}
				return;
			}

			// middle column
			if ( Enabled == false )
			{
				style = ColumnHeaderBrushes.MiddleNormal;
				return;
			}
			switch ( stateInfo.ColumnHeaderState )
			{
				case BetterListViewColumnHeaderState.Normal:
					style = ColumnHeaderBrushes.MiddleNormal;
					return;
				case BetterListViewColumnHeaderState.Hot:
					style = ColumnHeaderBrushes.MiddleHot;
					return;
				case BetterListViewColumnHeaderState.Pressed:
					style = ColumnHeaderBrushes.MiddlePressed;
					return;
				case BetterListViewColumnHeaderState.Sorted:
					style = ColumnHeaderBrushes.MiddleSorted;
					return;
			}
		}
	}
}
