using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace ComponentOwl.BetterListView
{
	/// <summary>
	/// Ultimate ListView control replacement.
	/// </summary>
	public partial class BetterListView : BetterListViewBase, IEnumerable<BetterListViewItem>
	{
		#region Events

		/// <summary>
		/// Internally used by <see cref="BetterListViewElementCollection{T}"/> objects.
		/// <para><see cref="BetterListView"/> handles element additions and removals, implementing this method.</para>
		/// </summary>
		/// <param name="collection">The collection whose content has changed.</param>
		/// <param name="changeInfo">Structure that describes the sender collection change.</param>
		internal override void OnCollectionChanged(BetterListViewElementCollectionBase collection, BetterListViewElementCollectionChangeInfo changeInfo)
		{
			// Marshal the call to the thread that owns the control.
			if (InvokeRequired)
			{ BeginInvoke(new CollectionChangedHandler(OnCollectionChanged), new object[] { collection, changeInfo }); return; }

			// These checks run after marshalling, so with a cross-thread call they throw on the UI
			// thread, not in the caller.
			ArgumentGuard.NotNull(collection, ResourceStrings.Get(20223));
			ArgumentGuard.NotNull(changeInfo, ResourceStrings.Get(26861));

			// Copy data into local variables, so there is no need to call properties repeatedly.
			var _focusedElement_ = CurrentFocus;
			// Selection and focus are captured before anything changes. The blocks below edit
			// these snapshots, and the snapshots are applied once at the end through
			// SetFocusedElement and SetSelection.
			var _selection_ = CurrentSelection;
			var _columns_ = collection as BetterListViewColumnHeaderCollection;
			var _groups_ = collection as BetterListViewGroupCollection;
			var _items_ = collection as BetterListViewItemCollection;
			var _subItems_ = collection as BetterListViewSubItemCollection;

			// BeginUpdate is paired with EndUpdate in the finally block, so the update count is
			// restored even if one of the steps below throws.
			try
			{
				BeginUpdate();

				#region Column Collection

				if (_columns_ != null)
				{
					// Sorting list keeps index of previously sorted columns. Changes in columns may invalidate them.
					sortList.Clear();

					// Propagate the column change to the data binding.
					bindingMemberInfos = BuildDisplayMembers(displayMemberInfo);
					ApplyListChange(ListChangedType.PropertyDescriptorChanged, -1);

					// Column changes alter every item's sub-item layout, so all items are marked
					// for layout, not only those on screen.
					foreach (BetterListViewItem _item_ in this)
						((IBetterListViewStateElement)_item_).SetState(BetterListViewElementState.ClearDirty);

					// Update everything.
					Invalidate(BetterListViewInvalidationLevel.Setup,
						BetterListViewInvalidationFlags.Position | BetterListViewInvalidationFlags.Draw);
				}

				#endregion

				#region Group Collection

				if (_groups_ != null)
				{
					// Deselect items contained in the removed groups.
					if (changeInfo.ChangeType == BetterListViewElementCollectionChangeType.Remove)
					{
						SelectionSnapshot _current_selection_ = CurrentSelection;
						// The selection is copied so the items of removed groups can be dropped
						// before the result is applied.
						BetterListViewItemSet _new_selection_ = new BetterListViewItemSet(_current_selection_.Items.Keys);

						// Remove items of each removed group.
						foreach (KeyValuePair<BetterListViewElementBase, int> _pair_ in changeInfo.Elements)
						{
							BetterListViewGroup _group_ = (BetterListViewGroup)_pair_.Key;
							_new_selection_.RemoveRange(_group_.GetAllItems(this));
						}

						// The selected groups are computed for the new set and passed along with
						// it.
						_selection_.SetItems(GetSelectedGroups(_new_selection_), _new_selection_);
					}

					// Reset check lists.
					checkedIndices.Reset();
					checkedItems.Reset();
					_selection_.Anchor = null;

					// Update everything.
					Invalidate(BetterListViewInvalidationLevel.Setup,
						BetterListViewInvalidationFlags.Position | BetterListViewInvalidationFlags.Draw);
				}

				#endregion

				#region Items Collection

				if (_items_ != null)
				{
					List<BetterListViewElementBase> _added_items_ = new List<BetterListViewElementBase>();
					List<BetterListViewElementBase> _removed_items_ = new List<BetterListViewElementBase>();

					// Collect added items.
					if (changeInfo.ChangeType == BetterListViewElementCollectionChangeType.Add)
						_added_items_.AddRange(changeInfo.Elements.Keys);

					// Resort if new items are added or if one is set.
					if (changeInfo.ChangeType == BetterListViewElementCollectionChangeType.Add ||
						changeInfo.ChangeType == BetterListViewElementCollectionChangeType.Set)
					{
						// Resorting runs only for a collection with no Owner, only when at least
						// one column is in the sort list, and only when sorting is neither
						// suspended nor virtual. A collection with an Owner is instead handled by
						// marking that Owner for layout in the switch below.
						if (_items_.Owner == null && sortList.Count != 0 && SortOnCollectionChange && !IsSortSuspended && !SortVirtual)
							RebuildSort(false, false);
					}

					// Collect replaced items.
					if (changeInfo.ChangeType == BetterListViewElementCollectionChangeType.Set)
					{
						// The code takes a Set change to hold exactly two elements, with the
						// replaced item first and the new item second. It places them in the
						// removed and added lists in that order, so the expand-button checks below
						// look at the right item.
						BetterListViewElementBase[] _items_change_ = new BetterListViewElementBase[2];
						changeInfo.Elements.Keys.CopyTo(_items_change_, 0);

						_added_items_.Add(_items_change_[1]);
						_removed_items_.Add(_items_change_[0]);
					}

					// Collect removed items.
					if (changeInfo.ChangeType == BetterListViewElementCollectionChangeType.Remove)
						_removed_items_.AddRange(changeInfo.Elements.Keys);

					// Update selection.
					if (changeInfo.ChangeType == BetterListViewElementCollectionChangeType.Remove ||
						changeInfo.ChangeType == BetterListViewElementCollectionChangeType.Set)
					{
						// The new selection starts from all currently selected items. Removed or
						// replaced items are then dropped from it.
						BetterListViewItemSet _new_selection_ = new BetterListViewItemSet(CurrentSelection.Items.Keys);

						foreach (KeyValuePair<BetterListViewElementBase, int> _pair_ in changeInfo.Elements)
						{
							BetterListViewItem _item_ = (BetterListViewItem)_pair_.Key;
							_new_selection_.Remove(_item_);

							// Remove from selection all descendants too.
							foreach (BetterListViewItem _descendant_ in _item_)
								_new_selection_.Remove(_descendant_);
						}

						_selection_.SetItems(GetSelectedGroups(_new_selection_), _new_selection_);
					}

					// Add some overhead for ShowItemExpandButtons.
					if (_added_items_.Count != 0 && ShowItemExpandButtons && !expandButtonsEnabled)
					{
						bool _expand_buttons_needed_ = false;

						foreach (BetterListViewItem _item_ in _added_items_)
						{
							if (_item_.ChildItems.Count != 0)
							{ _expand_buttons_needed_ = true; break; }
						}

						if (_expand_buttons_needed_)
							foreach (BetterListViewItem _item_ in this)
								((IBetterListViewStateElement)_item_).SetState(BetterListViewElementState.ClearDirty);
					}

					// Remove overhead for ShowItemExpandButtons.
					if (_removed_items_.Count != 0 && ShowItemExpandButtons && expandButtonsEnabled)
					{
						bool _child_items_removed_ = false;

						foreach (BetterListViewItem _item_ in _removed_items_)
						{
							if (_item_.ChildItems.Count != 0)
							{ _child_items_removed_ = true; break; }
						}

						if (_child_items_removed_)
							foreach (BetterListViewItem _item_ in this)
								((IBetterListViewStateElement)_item_).SetState(BetterListViewElementState.ClearDirty);
					}

					// Reset lists that depend on DisplayIndex members in whole items' hierarchy.
					selectedIndices.Reset();
					selectedItems.Reset();
					checkedIndices.Reset();
					checkedItems.Reset();

					// Reset group lists.
					defaultGroup.ResetItems();

					foreach (BetterListViewGroup _group_ in Groups)
						_group_.ResetItems();

					// Reset remaining properties.
					_selection_.Anchor = null;

					// Update everything.
					Invalidate(BetterListViewInvalidationLevel.Setup,
						BetterListViewInvalidationFlags.Position | BetterListViewInvalidationFlags.Draw);

					// Push item changes to the data source.
					if (!_items_.IsInternalUpdate && _items_.Owner == null)
						SyncItemChangesToData(changeInfo);
				}

				#endregion

				#region SubItem Collection

				if (_subItems_ != null)
				{
					// Resort if one of the sorted columns is affected.
					bool _sorted_column_changed_ = false;

					// The sort list holds column indices, which are compared with sub-item indices
					// here. Only a change in a sorted column triggers a resort.
					foreach (BetterListViewSubItem _sub_item_ in _subItems_)
					{
						if (sortList.Contains(_sub_item_.Index))
						{ _sorted_column_changed_ = true; break; }
					}

					((IBetterListViewStateElement)_subItems_.Item).SetState(BetterListViewElementState.ClearDirty);

					if (_sorted_column_changed_ && SortOnCollectionChange && !IsSortSuspended)
						RebuildSort(false, false);

					// Update control.
					Invalidate(BetterListViewInvalidationLevel.Setup,
						BetterListViewInvalidationFlags.Position | BetterListViewInvalidationFlags.Draw);

					// Update data source.
					if (_subItems_.Item.Level == 0 && !dataSyncInProgress && currencyManager != null)
					{
						for (int i = 0; i < Math.Min(_subItems_.Count, Columns.Count); i++)
							DataUpdateSubItemToSource(currencyManager, bindingMemberInfos, _subItems_[i]);
					}
				}

				#endregion

				switch (changeInfo.ChangeType)
				{
					case BetterListViewElementCollectionChangeType.Add:
					{
						#region Item Added

						if (_items_ != null)
						{
							// The Owner item's layout depends on its child list, so it is marked
							// for layout when children are added.
							if (_items_.Owner != null)
								((IBetterListViewStateElement)_items_.Owner).SetState(BetterListViewElementState.ClearDirty);

							foreach (BetterListViewItem _item_ in changeInfo.Elements.Keys)
							{
								// Reset item state so that it will be updated if needed.
								((IBetterListViewStateElement)_item_).SetState(BetterListViewElementState.MarkDirty);

								// Clear cached members.
								_item_.ResetCache();

								// Also do the same for child items.
								foreach (BetterListViewItem _child_item_ in _item_)
								{
									((IBetterListViewStateElement)_child_item_).SetState(BetterListViewElementState.MarkDirty);
									_child_item_.ResetCache();
								}
							}
						}

						#endregion

						#region Sub Item Added

						else if (_subItems_ != null)
						{
							foreach (BetterListViewSubItem _sub_item_ in _subItems_)
								_sub_item_.ResetCache();
						}

						#endregion

						#region Column or Group Added

						else if (_columns_ != null || _groups_ != null)
						{
							foreach (BetterListViewElementBase _element_ in changeInfo.Elements.Keys)
								((IBetterListViewStateElement)_element_).SetState(BetterListViewElementState.MarkDirty);
						}

						#endregion

						break;
					}

					case BetterListViewElementCollectionChangeType.Remove:
					{
						#region Item Removed

						if (_items_ != null)
						{
							if (_items_.Owner != null)
								((IBetterListViewStateElement)_items_.Owner).SetState(BetterListViewElementState.ClearDirty);
						}

						#endregion

						break;
					}

					case BetterListViewElementCollectionChangeType.Set:
					{
						#region Item Replaced

						if (_items_ != null)
						{
							foreach (BetterListViewItem _item_ in changeInfo.Elements.Keys)
							{
								// Only items that now belong to this control are marked. The item
								// that was replaced no longer does.
								if (ReferenceEquals(_item_.ListView, this))
								{
									// Reset item state so that it will be updated if needed.
									((IBetterListViewStateElement)_item_).SetState(BetterListViewElementState.MarkDirty);

									// Also do the same for child items.
									foreach (BetterListViewItem _child_item_ in _item_)
										((IBetterListViewStateElement)_child_item_).SetState(BetterListViewElementState.MarkDirty);
								}
							}
						}

						#endregion

						#region Column or Group Replaced

						else if (_columns_ != null || _groups_ != null)
						{
							foreach (BetterListViewElementBase _element_ in changeInfo.Elements.Keys)
							{
								// As with items, only replaced columns or groups that are owned by
								// this control are marked.
								if (ReferenceEquals(_element_.OwnerCollection.OwnerControl, this))
									((IBetterListViewStateElement)_element_).SetState(BetterListViewElementState.MarkDirty);
							}
						}

						#endregion

						break;
					}
				}

				// Clear the focused element if it no longer belongs to this control.
				if (!_focusedElement_.IsEmpty)
				{
					// ColumnIndex -1 or 0 means the focus is on a group or an item itself. A higher
					// index is a sub-item index, so focus on index 2 of an item that now has only
					// 2 sub-items is cleared.
					if (_focusedElement_.ColumnIndex == -1 || _focusedElement_.ColumnIndex == 0)
					{
						BetterListViewElementBase _element_ = _focusedElement_.Element;

						BetterListViewGroup _group_ = _element_ as BetterListViewGroup;
						if (_group_ != null && !ReferenceEquals(_group_.ListView, this))
							_focusedElement_ = SelectionTarget.Empty;

						BetterListViewItem _item_ = _element_ as BetterListViewItem;
						if (_item_ != null && !ReferenceEquals(_item_.ListView, this))
							_focusedElement_ = SelectionTarget.Empty;
					}
					else
					{
						BetterListViewItem _item_ = (BetterListViewItem)_focusedElement_.Element;

						if (_focusedElement_.ColumnIndex >= _item_.SubItems.Count ||
							!ReferenceEquals(_item_.SubItems[_focusedElement_.ColumnIndex].ListView, this))
							_focusedElement_ = SelectionTarget.Empty;
					}
				}

				// Reset hit test information.
				UpdateHitTest(BetterListViewHitTestInfo.Empty);

				// Update other elements that depend on selection.
				SetFocusedElement(_focusedElement_, BetterListViewSelectionChangeMode.UserCode);
				// Focus is applied before selection, with both coming from the updated snapshots.
				SetSelection(_selection_, BetterListViewSelectionChangeMode.UserCode);

				// Notify accessibility clients about the reordering.
				AccessibilityNotifyClients(AccessibleEvents.Reorder, 0);
			}
			finally
			{ EndUpdate(); }
		}

		/// <summary>
		/// Internally used by <see cref="ComponentOwl.BetterListView.BetterListViewElementBase"/> objects.
		/// <para><see cref="BetterListView"/> handles <see cref="BetterListViewElementBase"/> object property changes, implementing this method.</para>
		/// </summary>
		/// <param name="collection">The collection of the sender <see cref="BetterListViewElementBase"/>.</param>
		/// <param name="elementPropertyType">Specifies which property of the sender element has changed.</param>
		/// <param name="element">The element that has raised this event.</param>
		/// <param name="oldValue">If applicable, the old value of the property.</param>
		/// <param name="eventArgs">Some data related to the event raised.</param>
		internal override void OnElementPropertyChanged(BetterListViewElementCollectionBase collection, ElementPropertyKind elementPropertyType,
			BetterListViewElementBase element, object oldValue, EventArgs eventArgs)
		{
			// Marshal the call to the thread that owns the control.
			if (InvokeRequired)
			{ BeginInvoke(new ElementPropertyChangedHandler(OnElementPropertyChanged), new object[] { collection, elementPropertyType, element, oldValue, eventArgs }); return; }

			// The default group is not contained in any collection.
			if (!ReferenceEquals(element, defaultGroup))
				ArgumentGuard.NotNull(collection, ResourceStrings.Get(20223));

			// Copy data into local variables, so there is no need to call properties repeatedly.
			var _focusedElement_ = CurrentFocus;
			var _selection_ = CurrentSelection;

			// Process property change actions.
			BetterListViewSelectionChangeMode _change_mode_ = BetterListViewSelectionChangeMode.Undefined;

			// Categorize the element.
			var _columnHeader_ = element as BetterListViewColumnHeader;
			var _item_ = element as BetterListViewItem;
			var _subItem_ = element as BetterListViewSubItem;
			var _group_ = element as BetterListViewGroup;

			switch (elementPropertyType)
			{
				#region Draw

				// An element that is not currently displayed has no bounds to repaint, so the
				// whole control is redrawn instead.
				case ElementPropertyKind.Draw:
				{
					// Invalidate only the element if it is displayed.

					if (_columnHeader_ != null && ((IBetterListViewStateElement)_columnHeader_).State == ElementState.Displayed)
						_columnHeader_.Invalidate();
					else if (_item_ != null && ((IBetterListViewStateElement)_item_).State == ElementState.Displayed)
						_item_.Invalidate();
					else if (_subItem_ != null && ((IBetterListViewStateElement)_subItem_.Item).State == ElementState.Displayed)
						_subItem_.Item.Invalidate();
					else if (_group_ != null && ((IBetterListViewStateElement)_group_).State == ElementState.Displayed)
						_group_.Invalidate();
					else
						Invalidate(BetterListViewInvalidationLevel.None, BetterListViewInvalidationFlags.Draw);

					break;
				}

				#endregion

				#region Item Check

				case ElementPropertyKind.ItemChecked:
				{
					// Update cache.
					BetterListViewItemCheckedEventArgs _e_ = (BetterListViewItemCheckedEventArgs)eventArgs;

					checkedIndices.Reset();
					checkedItems.Reset();

					// Invalidate the element if it is displayed.
					if (((IBetterListViewStateElement)_e_.Item).State == ElementState.Displayed)
						_e_.Item.Invalidate();

					// Fire ItemChecked event.
					OnItemChecked(_e_);

					break;
				}

				#endregion

				#region Collapse / Expand

				case ElementPropertyKind.ItemCollapsed:
				{
					// The focused item is read before the collapse is handled, so focus can move
					// to the collapsed item or group if it was on a descendant.
					BetterListViewItem _original_element_ = !_focusedElement_.IsEmpty ? _focusedElement_.Element as BetterListViewItem : null;

					if (_item_ != null)
					{
						#region Deselect Item

						// Deselect descendants of the collapsed item.
						if (_selection_.Items.Count != 0 && CollapsedItemUnselection != BetterListViewUnselectionBehavior.None)
						{
							// Store selected descendants in a set.
							ComponentOwl.BetterListView.Collections.Set<BetterListViewItem> _collapsing_items_desc_selected_ = new ComponentOwl.BetterListView.Collections.Set<BetterListViewItem>();

							foreach (BetterListViewItem _collapsing_item_in_ in _item_)
							{
								if (_collapsing_item_in_.Selected)
									_collapsing_items_desc_selected_.Add(_collapsing_item_in_);
							}

							// Do not continue if there is nothing to be deselected.
							if (_collapsing_items_desc_selected_.Count != 0)
							{
								// Copy currently selected items into a set without the selected descendants.
								var _new_selection_ = new ComponentOwl.BetterListView.Collections.Set<BetterListViewItem>(_selection_.Items.Keys);
								_new_selection_.ExceptWith(_collapsing_items_desc_selected_);

								// When unselection behavior is SelectParent, select the collapsed item.
								if (CollapsedItemUnselection == BetterListViewUnselectionBehavior.SelectParent && ((IBetterListViewStateElement)_item_).IsSelectable)
									_new_selection_.Add(_item_);

								_selection_.SetItems(GetSelectedGroups(_new_selection_), _new_selection_);
							}
						}

						// Move focus to the collapsed item if one of its descendants is focused.
						if (_original_element_ != null && !ReferenceEquals(_original_element_, _item_))
						{
							foreach (BetterListViewItem _item_in_ in _item_)
							{
								if (ReferenceEquals(_item_in_, _original_element_))
								{
									// ColumnIndex 0 targets the item itself, not one of its sub-items.
									_focusedElement_ = new SelectionTarget(_item_, 0);
									break;
								}
							}
						}

						((IBetterListViewStateElement)_item_).SetState(BetterListViewElementState.ClearDirty);

						#endregion
					}
					else if (_group_ != null && _original_element_ != null)
					{
						#region Update Focus

						// Move focus to the collapsed group if one of its items is focused.
						foreach (BetterListViewItem _item_in_ in _group_)
						{
							if (ReferenceEquals(_item_in_, _original_element_))
							{
								_focusedElement_ = new SelectionTarget(_group_);
								break;
							}
						}

						#endregion
					}

					// Update selection mode.
					_change_mode_ = BetterListViewSelectionChangeMode.Collapse;

					// Update control & control data.
					Invalidate(BetterListViewInvalidationLevel.Setup,
						BetterListViewInvalidationFlags.Position | BetterListViewInvalidationFlags.Draw);

					break;
				}

				#endregion

				#region Text / Sort Key

				case ElementPropertyKind.SubItemText2:
				case ElementPropertyKind.SortKey:
				{
					if (_columnHeader_ != null)
					{
						if (!IsSortSuspended) RebuildSort(false, false);
					}
					else
					{
						// Calculate index and owner list level, and reset layout.
						int _index_;
						int _level_;

						if (_item_ != null)
						{ _index_ = 0; _level_ = _item_.Level; ((IBetterListViewStateElement)_item_).SetState(BetterListViewElementState.ClearDirty); }
						else if (_subItem_ != null)
						{ _index_ = _subItem_.Index; _level_ = _subItem_.Item.Level; ((IBetterListViewStateElement)_subItem_.Item).SetState(BetterListViewElementState.ClearDirty); }
						else
						{ _index_ = -1; _level_ = 0; }

						// A text or sort-key change resorts only for a top-level element in a
						// sorted column while sorting is not suspended. Other changes only trigger
						// a relayout.
						if (_index_ != -1 && _level_ == 0 && sortList.Contains(_index_) && !IsSortSuspended)
							RebuildSort(false, false);
						else
							Invalidate(BetterListViewInvalidationLevel.Setup,
								BetterListViewInvalidationFlags.Position | BetterListViewInvalidationFlags.Draw);
					}

					// Update data source.
					if (elementPropertyType == ElementPropertyKind.SubItemText2)
						if (_subItem_ != null && _subItem_.Item.Level == 0 && _subItem_.Index < Columns.Count && !dataSyncInProgress && currencyManager != null)
							DataUpdateSubItemToSource(currencyManager, bindingMemberInfos, _subItem_);

					break;
				}

				#endregion

				#region Group Changed

				case ElementPropertyKind.GroupChanged:
				{
					// Reset group lists.
					defaultGroup.ResetItems();
					Invalidate(BetterListViewInvalidationLevel.Setup,
						BetterListViewInvalidationFlags.Position | BetterListViewInvalidationFlags.Draw);
					break;
				}

				#endregion

				#region Item Style

				case ElementPropertyKind.ItemStyle:
				{
					((IBetterListViewStateElement)_item_).SetState(BetterListViewElementState.ClearDirty);
					Invalidate(BetterListViewInvalidationLevel.Setup,
						BetterListViewInvalidationFlags.Position | BetterListViewInvalidationFlags.Draw);
					break;
				}

				#endregion

				#region Visual Only

				case ElementPropertyKind.VisualOnly:
				{
					Invalidate(BetterListViewInvalidationLevel.None,
						BetterListViewInvalidationFlags.Draw);

					break;
				}

				#endregion

				#region Measure Changed

				case ElementPropertyKind.MeasureChanged:
				{
					if (_columnHeader_ != null)
					{
						((IBetterListViewStateElement)_columnHeader_).SetState(BetterListViewElementState.ClearDirty);

						// In details view, column changes affect all items.
						if (View == BetterListViewView.Details)
						{
							foreach (BetterListViewItem _child_item_ in this)
								((IBetterListViewStateElement)_child_item_).SetState(BetterListViewElementState.ClearDirty);
						}
					}
					else if (_item_ != null)
						((IBetterListViewStateElement)_item_).SetState(BetterListViewElementState.ClearDirty);
					else if (_subItem_ != null)
						((IBetterListViewStateElement)_subItem_.Item).SetState(BetterListViewElementState.ClearDirty);
					else if (_group_ != null)
						((IBetterListViewStateElement)_group_).SetState(BetterListViewElementState.ClearDirty);

					Invalidate(BetterListViewInvalidationLevel.MeasureElements,
						BetterListViewInvalidationFlags.Position | BetterListViewInvalidationFlags.Draw);

					break;
				}

				#endregion

				#region Image

				case ElementPropertyKind.ImageChanged:
				{
					#region Get Images

					int _index_;

					if (_subItem_ != null)
					{
						_index_ = _subItem_.DisplayIndex;
						// A sub-item with DisplayIndex -1 leaves the whole method here. Nothing
						// below runs for that change: no layout work, no events and no
						// RefreshView.
						if (_index_ == -1) return;
					}
					else
					{
						_index_ = -1;
					}

					ImageList _imageList_ = ImageListCurrent;
					Image _oldImage_;

					// The old value can be an Image, an image index or an image key. It is
					// resolved against the current image list so the old size can be compared. Any
					// other type throws.
					if (oldValue == null)
					{
						_oldImage_ = null;
					}
					else
					{
						int _oldImageIndex_;
						string _oldImageKey_;

						if (oldValue is Image)
						{ _oldImage_ = (Image)oldValue; _oldImageIndex_ = -1; _oldImageKey_ = string.Empty; }
						else if (oldValue is int)
						{ _oldImage_ = null; _oldImageIndex_ = (int)oldValue; _oldImageKey_ = string.Empty; }
						else if (oldValue is string)
						{ _oldImage_ = null; _oldImageIndex_ = -1; _oldImageKey_ = (string)oldValue; }
						else
							throw new ApplicationException(string.Format(ResourceStrings.Get(20194), oldValue.GetType().FullName));

						_oldImage_ = ImageHelper.ResolveImage(_oldImage_, _oldImageIndex_, _oldImageKey_, _imageList_);
					}

					Size _oldSize_ = _oldImage_ != null ? _oldImage_.Size : Size.Empty;
					Image _newImage_ = ImageHelper.GetElementImage(element, _imageList_);
					Size _newSize_ = _newImage_ != null ? _newImage_.Size : Size.Empty;

					#endregion

					#region Get Layout Variables

					bool _autoSize_; BetterListViewImageSize _imageSize_;
					IBetterListViewStateElement _stateElement_; IBetterListViewLayoutElementDisplayable _displayElement_;
					bool _imageFrameEmpty_;

					if (_item_ != null)
					{
						BetterListViewLayoutItems _layout_ = LayoutItemsCurrent;
						_autoSize_ = _layout_.AutoSizeImages; _imageSize_ = _layout_.ImageSize;
						_stateElement_ = _item_; _displayElement_ = _item_;
						_imageFrameEmpty_ = ((BetterListViewItemBounds)_displayElement_.LayoutBounds).SubItemBounds[0].BoundsImageFrame.IsEmpty;
					}
					else if (_subItem_ != null)
					{
						BetterListViewLayoutItems _layout_ = LayoutItemsCurrent;
						_autoSize_ = _layout_.AutoSizeImages; _imageSize_ = _layout_.GetColumnImageSize(_subItem_.Index);
						_stateElement_ = _subItem_.Item; _displayElement_ = _subItem_.Item;
						ReadOnlyCollection<BetterListViewSubItemBounds> _subItemBounds_ = ((BetterListViewItemBounds)_displayElement_.LayoutBounds).SubItemBounds;
						// A sub-item index past the laid-out sub-item bounds counts as an empty
						// frame, which forces a full re-measure instead of indexing out of range.
						_imageFrameEmpty_ = _index_ < _subItemBounds_.Count ? _subItemBounds_[_index_].BoundsImageFrame.IsEmpty : true;
					}
					else if (_columnHeader_ != null)
					{
						BetterListViewLayoutColumns _layout_ = LayoutColumns;
						_autoSize_ = _layout_.AutoSizeImages; _imageSize_ = _layout_.ImageSize;
						_stateElement_ = _columnHeader_; _displayElement_ = _columnHeader_;
						_imageFrameEmpty_ = ((BetterListViewColumnHeaderBounds)_displayElement_.LayoutBounds).BoundsImageFrame.IsEmpty;
					}
					else if (_group_ != null)
					{
						BetterListViewLayoutGroups _layout_ = LayoutGroupsCurrent;
						_autoSize_ = _layout_.AutoSizeImages; _imageSize_ = _layout_.ImageSize;
						_stateElement_ = _group_; _displayElement_ = _group_;
						_imageFrameEmpty_ = ((BetterListViewGroupBounds)_displayElement_.LayoutBounds).BoundsImageFrame.IsEmpty;
					}
					else
					{
						throw new ApplicationException(string.Format(ResourceStrings.Get(20164), element.GetType().FullName));
					}

					#endregion

					#region Actions

					// Three outcomes. If the old and new image sizes match, only the element's
					// area is repainted. If images auto-size, the image size is not fixed, or the
					// frame is empty, the element is measured again. Otherwise the new image is
					// fitted into the existing frame without a relayout. For example, 16x16
					// replaced by 16x16 only repaints.
					if (_oldSize_ == _newSize_)
					{
						// Invalidate element.
						if (_stateElement_.State == ElementState.Displayed)
						{
							Rectangle _rectangle_ = _displayElement_.LayoutBounds.BoundsSpacing;
							_rectangle_.Offset(ContentOffset);
							Invalidate(BetterListViewInvalidationLevel.None, BetterListViewInvalidationFlags.Draw, _rectangle_);
						}
					}
					else if (_autoSize_ || !_imageSize_.IsFixed || _imageFrameEmpty_)
					{
						// Relayout element.
						_stateElement_.SetState(BetterListViewElementState.ClearDirty);
						Invalidate(BetterListViewInvalidationLevel.MeasureElements,
							BetterListViewInvalidationFlags.Position | BetterListViewInvalidationFlags.Draw);
					}
					else if (_stateElement_.State == ElementState.NeedsLayout || _stateElement_.State == ElementState.Displayed)
					{
						#region Re-Measure Image

						if (_item_ != null)
						{
							// Update element's image.
							BetterListViewSubItemBounds _boundsSubItem_ = ((BetterListViewItemBounds)_displayElement_.LayoutBounds).SubItemBounds[0];
							_boundsSubItem_.BoundsImage = BetterListViewImageSize.Fit(_boundsSubItem_.BoundsImageFrame, _newSize_,
								_item_.AlignHorizontalImage, _item_.AlignVerticalImage);
						}
						else if (_subItem_ != null)
						{
							// Update element's image.
							BetterListViewSubItemBounds _boundsSubItem_ = ((BetterListViewItemBounds)_displayElement_.LayoutBounds).SubItemBounds[_index_];
							_boundsSubItem_.BoundsImage = BetterListViewImageSize.Fit(_boundsSubItem_.BoundsImageFrame, _newSize_,
								_subItem_.AlignHorizontalImage, _subItem_.AlignVerticalImage);
						}
						else if (_columnHeader_ != null)
						{
							// Update element's image.
							BetterListViewColumnHeaderBounds _columnHeaderBounds_ = (BetterListViewColumnHeaderBounds)_displayElement_.LayoutBounds;
							_columnHeaderBounds_.BoundsImage = BetterListViewImageSize.Fit(_columnHeaderBounds_.BoundsImageFrame, _newSize_,
								_columnHeader_.AlignHorizontalImage, _columnHeader_.AlignVerticalImage);
						}
						else
						{
							// Update element's image.
							BetterListViewGroupBounds _groupBounds_ = (BetterListViewGroupBounds)_displayElement_.LayoutBounds;
							_groupBounds_.BoundsImage = BetterListViewImageSize.Fit(_groupBounds_.BoundsImageFrame, _newSize_,
								_group_.HeaderAlignmentHorizontalImage, _group_.HeaderAlignmentVerticalImage);
						}

						if (_stateElement_.State == ElementState.Displayed)
						{
							Rectangle _rectangle_ = _displayElement_.LayoutBounds.BoundsSpacing;
							_rectangle_.Offset(ContentOffset);
							Invalidate(BetterListViewInvalidationLevel.None, BetterListViewInvalidationFlags.Draw, _rectangle_);
						}

						#endregion
					}

					#endregion

					break;
				}

				#endregion

				#region Measure Elements

				case ElementPropertyKind.MeasureElements:
				{
					if (_columnHeader_ != null)
						((IBetterListViewStateElement)_columnHeader_).SetState(BetterListViewElementState.ClearDirty);
					else if (_item_ != null)
						((IBetterListViewStateElement)_item_).SetState(BetterListViewElementState.ClearDirty);
					else if (_subItem_ != null)
						((IBetterListViewStateElement)_subItem_.Item).SetState(BetterListViewElementState.ClearDirty);
					else if (_group_ != null)
						((IBetterListViewStateElement)_group_).SetState(BetterListViewElementState.ClearDirty);
					else
						throw new ApplicationException(string.Format(ResourceStrings.Get(20164), element.GetType().FullName));

					Invalidate(BetterListViewInvalidationLevel.MeasureElements,
						BetterListViewInvalidationFlags.Position | BetterListViewInvalidationFlags.Draw);

					break;
				}

				#endregion

				#region Layout Changed

				case ElementPropertyKind.LayoutChanged:
				{
					Invalidate(BetterListViewInvalidationLevel.Setup,
						BetterListViewInvalidationFlags.Position | BetterListViewInvalidationFlags.Draw);
					break;
				}

				#endregion

				#region Item Title

				case ElementPropertyKind.ItemTitle:
				{
					if (_item_ != null)
					{
						// Reset layout.
						((IBetterListViewStateElement)_item_).SetState(BetterListViewElementState.ClearDirty);
					}

					Invalidate(BetterListViewInvalidationLevel.Setup,
						BetterListViewInvalidationFlags.Position | BetterListViewInvalidationFlags.Draw);

					break;
				}

				#endregion

				#region Default

				default:
				{
					// Each property kind must be handled above. Any other kind throws.
					throw new ApplicationException(string.Format(ResourceStrings.Get(20153), elementPropertyType));
				}

				#endregion
			}

			#region Fire Events

			// Events are raised only after the control state has been updated, so handlers see the
			// new layout and check state.
			if (_columnHeader_ != null)
			{
				// Fire ColumnWidthChanged event.
				BetterListViewColumnWidthChangedEventArgs _columnWidthChangedArgs_ = eventArgs as BetterListViewColumnWidthChangedEventArgs;
				if (_columnWidthChangedArgs_ != null) OnColumnWidthChanged(_columnWidthChangedArgs_);
			}

			if (_item_ != null)
			{
				// Fire ItemCollapse event.
				BetterListViewItemCollapseEventArgs _itemCollapseArgs_ = eventArgs as BetterListViewItemCollapseEventArgs;
				if (_itemCollapseArgs_ != null) OnItemCollapse(_itemCollapseArgs_);

				// Fire ItemExpand event.
				BetterListViewItemExpandEventArgs _itemExpandArgs_ = eventArgs as BetterListViewItemExpandEventArgs;
				if (_itemExpandArgs_ != null) OnItemExpand(_itemExpandArgs_);
			}

			if (_group_ != null)
			{
				// Fire GroupCollapse event.
				BetterListViewGroupCollapseEventArgs _groupCollapseArgs_ = eventArgs as BetterListViewGroupCollapseEventArgs;
				if (_groupCollapseArgs_ != null) OnGroupCollapse(_groupCollapseArgs_);

				// Fire GroupExpand event.
				BetterListViewGroupExpandEventArgs _groupExpandArgs_ = eventArgs as BetterListViewGroupExpandEventArgs;
				if (_groupExpandArgs_ != null) OnGroupExpand(_groupExpandArgs_);
			}

			#endregion

			// Update other elements that depend on selection.
			if (_change_mode_ != BetterListViewSelectionChangeMode.Undefined)
			{
				SetFocusedElement(_focusedElement_, _change_mode_);
				SetSelection(_selection_, _change_mode_);
			}

			// Update scroll ranges.
			RefreshView();
		}

		/// <summary>
		/// Internally used by <see cref="ComponentOwl.BetterListView.BetterListViewLayoutBase"/> objects.
		/// <para><see cref="BetterListView"/> handles <see cref="BetterListViewLayoutBase"/> object property changes, implementing this method.</para>
		/// </summary>
		/// <param name="layout">The one of <see cref="BetterListViewLayoutBase"/> objects that have raised the event.</param>
		/// <param name="layoutPropertyType">Specifies which property of the layout has changed.</param>
		internal override void OnLayoutPropertyChanged(BetterListViewLayoutBase layout, LayoutPropertyKind layoutPropertyType)
		{
			// The layout is required. The cast below decides which set of elements is reset.
			ArgumentGuard.NotNull(layout, ResourceStrings.Get(26574));

			BetterListViewLayoutColumns _columns_ = layout as BetterListViewLayoutColumns;
			BetterListViewLayoutItems _items_ = layout as BetterListViewLayoutItems;
			BetterListViewLayoutGroups _groups_ = layout as BetterListViewLayoutGroups;

			// Reset the states needing layout calculations.
			if (layoutPropertyType == LayoutPropertyKind.Bounds ||
				layoutPropertyType == LayoutPropertyKind.Refresh)
			{
				#region BetterListViewLayoutColumns

				if (_columns_ != null)
				{
					foreach (BetterListViewColumnHeader _column_ in Columns)
					{
						((IBetterListViewStateElement)_column_).SetState(BetterListViewElementState.ClearDirty);
						_column_.ResetCache();
					}
				}

				#endregion

				#region BetterListViewLayoutItems

				else if (_items_ != null)
				{
					foreach (BetterListViewItem _item_ in this)
					{
						((IBetterListViewStateElement)_item_).SetState(BetterListViewElementState.ClearDirty);
						_item_.ResetCache();
					}
				}

				#endregion

				#region BetterListViewLayoutGroups

				else if (_groups_ != null)
				{
					((IBetterListViewStateElement)defaultGroup).SetState(BetterListViewElementState.ClearDirty);
					defaultGroup.ResetCache();

					// And the other groups.
					foreach (BetterListViewGroup _group_ in Groups)
					{
						((IBetterListViewStateElement)_group_).SetState(BetterListViewElementState.ClearDirty);
						_group_.ResetCache();
					}
				}

				#endregion
			}

			// Groups are marked for layout whatever property changed, on top of the cache reset
			// above.
			if (_groups_ != null)
			{
				foreach (BetterListViewGroup _group_ in Groups)
				{ ((IBetterListViewStateElement)_group_).SetState(BetterListViewElementState.ClearDirty); }
			}

			// Items are marked for layout after any layout change, including changes to the column
			// and group layouts.
			foreach (BetterListViewItem _item_ in this)
				((IBetterListViewStateElement)_item_).SetState(BetterListViewElementState.ClearDirty);

			// Process the event with the base method.
			base.OnLayoutPropertyChanged(layout, layoutPropertyType);
		}

		/// <summary>
		/// Releases the unmanaged resources used by the <see cref="BetterListView"/> and optionally releases the managed resources.
		/// </summary>
		/// <param name="disposing"><b>true</b> to release both managed and unmanaged resources; <b>false</b> to release only unmanaged resources.</param>
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				try
				{
					// Selection events are suppressed before the lists are cleared, so the clears
					// do not raise one selection change after another while the control is being
					// disposed.
					BeginUpdate();

					// Suspend event firing.
					SuppressSelectionChanged();

					// Detach from data source.
					DataSource = null;

					// Clear the elements.
					columnHeaderCollection.Clear();
					groupCollection.Clear();
					itemCollection.Clear();
				}
				finally
				{
					// Resume notifying events.
					ResumeSelectionChanged();
					// End update without refreshing ListView.
					// ListView will be destroyed, so there is no need to refresh.
					EndUpdate(true);
				}

				// The tooltip is released only after the update block has ended.
				DisposeToolTip();
			}

			// Continue and release internal disposable elements.
			base.Dispose(disposing);
		}

		/// <summary>
		/// Raises the <see cref="E:ComponentOwl.BetterListView.BetterListViewBase.GotFocus"/> event.
		/// </summary>
		/// <param name="e">An <see cref="T:System.EventArgs"/> object that contains the event data.</param>
		protected override void OnGotFocus(EventArgs e)
		{
			// Raise GotFocus event.
			base.OnGotFocus(e);

			// Update drawing to enable / disable selection colors.
			Invalidate(BetterListViewInvalidationLevel.None, BetterListViewInvalidationFlags.Draw);

			RefreshView();
		}

		/// <summary>
		/// Raises the <see cref="E:ComponentOwl.BetterListView.BetterListViewBase.LostFocus"/> event.
		/// </summary>
		/// <param name="e">An <see cref="T:System.EventArgs"/> object that contains the event data.</param>
		protected override void OnLostFocus(EventArgs e)
		{
			// The interaction state is changed and then written back with SetSelectionState.
			InteractionState _state_ = SelectionState;

			// Disable insertion mark.
			if (_state_.State == BetterListViewState.ItemDrag)
				SetInsertionMark(BetterListViewInsertionMark.Empty);

			// Finish item selection.
			if (_state_.State == BetterListViewState.ItemSelection)
				RaiseSelectedItemsChanged(_state_.DragSelection.InitialItems);

			// Reset states.
			_state_.State = BetterListViewState.Normal;
			SetSelectionState(_state_);

			Invalidate(BetterListViewInvalidationLevel.None, BetterListViewInvalidationFlags.Draw);

			RefreshView();

			// Raise LostFocus event.
			base.OnLostFocus(e);
		}

		private void FinishLabelEditHandler(object sender, EventArgs e)
		{
			FinishLabelEdit(true);
		}

		#endregion

		#region Methods

		// Public

		/// <summary>
		/// Gets an enumerator that iterates through the <see cref="BetterListView"/>.
		/// </summary>
		/// <returns>An enumerator that can be used to iterate through the <see cref="BetterListView"/>.</returns>
		public IEnumerator<BetterListViewItem> GetEnumerator()
		{
			// An empty list passes null as the start item. Otherwise enumeration starts from the
			// first top-level item.
			return new ItemEnumerator(itemCollection.Count != 0 ? itemCollection[0] : null);
		}

		// Internal

		internal void RefreshDataBinding()
		{
			UpdateDataSource(dataSource, bindingMemberInfos[0], false);
		}

		#endregion

		#region Interface Implementations

		#region IEnumerable Members

		/// <summary>
		/// Gets an enumerator that iterates through the <see cref="BetterListView"/> items.
		/// </summary>
		/// <returns>An <see cref="System.Collections.IEnumerator"/> that can be used to iterate through the <see cref="BetterListView"/> items.</returns>
		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			// This is the non-generic form, needed for IEnumerable, and it shares the generic
			// enumerator.
			return GetEnumerator();
		}

		#endregion

		#endregion
	}
}
