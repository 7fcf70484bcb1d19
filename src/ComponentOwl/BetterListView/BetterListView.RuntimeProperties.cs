namespace ComponentOwl.BetterListView
{
	using ComponentOwl.BetterListView.Collections;
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.Collections.ObjectModel;
	using System.ComponentModel;
	using System.Windows.Forms;

	#region BetterListView

	public partial class BetterListView : BetterListViewBase, IEnumerable<BetterListViewItem>
	{
		/// <summary>
		/// Gets the index of the column that is associated with the lowest visible boundary of this <see cref="BetterListView"/> control (read-only).
		/// </summary>
		/// <seealso cref="BetterListViewColumnHeader.Index"/>
		/// <seealso cref="BetterListView.BottomColumn"/>
		/// <value>The zero-based index of the <b>BetterListViewColumnHeader</b> that is associated with the lowest visible boundary of this control or -1 if no columns are associated with such boundaries.</value>
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public int BottomColumnIndex
		{
			get
			{
				var column = BottomColumn;

				// No boundary column gives -1 rather than throwing.
				if (column == null) return -1;
				return column.Index;
			}
		}

		/// <summary>
		/// Gets the group that is associated with the lowest visible boundary of this <see cref="BetterListView"/> control (read-only).
		/// </summary>
		/// <seealso cref="BetterListViewGroup"/>
		/// <value>The <b>BetterListViewGroup</b> that is associated with the lowest visible boundary of this control or <c>null</c> if no groups are associated with such boundaries.</value>
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public BetterListViewGroup BottomGroup
		{
			get
			{
				if (groupRange.IsEmpty) return null;

				BetterListViewGroup group = groups[groupRange.End];
				// The default group is never reported as a boundary group. The caller sees null
				// here and -1 from BottomGroupIndex, even when the range is not empty.
				if (ReferenceEquals(group, defaultGroup)) return null;

				return group;
			}
		}

		/// <summary>
		/// Gets the index of the group that is associated with the lowest visible boundary of this <see cref="BetterListView"/> control (read-only).
		/// </summary>
		/// <seealso cref="BetterListViewGroup.Index"/>
		/// <seealso cref="BetterListView.BottomGroup"/>
		/// <value>The zero-based index of the <b>BetterListViewGroup</b> that is associated with the lowest visible boundary of this control or -1 if no groups are associated with such boundaries.</value>
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public int BottomGroupIndex
		{
			get
			{
				BetterListViewGroup group = BottomGroup;

				if (group == null) return -1;
				return group.Index;
			}
		}

		/// <summary>
		/// Gets the item that is associated with the lowest visible boundary of this <see cref="BetterListView"/> control (read-only).
		/// </summary>
		/// <seealso cref="BetterListViewItem"/>
		/// <value>The <b>BetterListViewItem</b> that is associated with the lowest visible boundary of this control or <c>null</c> if no items are associated with such boundaries.</value>
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public BetterListViewItem BottomItem
		{
			get
			{
				if (itemRange.IsEmpty) return null;
				// itemRange is inclusive and indexes visibleItems, not Items. For example, Start 3
				// and End 7 cover five visible items, and the returned item's Index may differ
				// from 7.
				return visibleItems[itemRange.End];
			}
		}

		/// <summary>
		/// Gets the index of the item that is associated with the lowest visible boundary of this <see cref="BetterListView"/> control (read-only).
		/// </summary>
		/// <seealso cref="BetterListViewItem.Index"/>
		/// <seealso cref="BetterListView.BottomItem"/>
		/// <value>The zero-based index of the <b>BetterListViewItem</b> that is associated with the lowest visible boundary of this control or -1 if no items are associated with such boundaries.</value>
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public int BottomItemIndex
		{
			get
			{
				var item = BottomItem;

				// -1 when no item lies at the bottom boundary, including when the control has no
				// items.
				if (item == null) return -1;
				return item.Index;
			}
		}

		/// <summary>
		/// Gets whether item checkboxes are visible (read-only).
		/// </summary>
		/// <value>Returns <c>true</c> if <see cref="CheckBoxes"/> value is not equal to <see cref="BetterListViewCheckBoxes.Hide"/>, <c>false</c> otherwise.</value>
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public bool CheckBoxesVisible
		{
			get
			{
				return CheckBoxes != BetterListViewCheckBoxes.Hide;
			}
		}

		/// <summary>
		/// Gets the currently checked items in the control (read-only).
		/// </summary>
		/// <seealso cref="BetterListViewCheckedIndexCollection"/>
		/// <value>A <see cref="BetterListViewCheckedIndexCollection"/> containing the indices of the checked items in the <b>BetterListView</b> control.</value>
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public BetterListViewCheckedIndexCollection CheckedIndices
		{
			get
			{
				return checkedIndices;
			}
		}

		/// <summary>
		/// Gets the collection containing the currently checked items in the control (read-only).
		/// </summary>
		/// <seealso cref="BetterListViewCheckedItemCollection"/>
		/// <value>A <see cref="BetterListViewCheckedItemCollection"/> containing the checked <see cref="BetterListViewItem"/>s in the <b>BetterListView</b> control.</value>
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public BetterListViewCheckedItemCollection CheckedItems
		{
			get
			{
				return checkedItems;
			}
		}

		/// <summary>
		/// Gets or sets whether to display column headers when in Details view.
		/// </summary>
		/// <remarks>This property is a boolean-based adapter for <see cref="ColumnsDisplayMode"/> property.</remarks>
		/// <value>Returns <c>true</c> if <see cref="Columns"/> collection contains at least one column that is not hidden and <see cref="ColumnsDisplayMode"/> is not set to <see cref="BetterListViewColumnHeaderDisplayMode.NeverShow"/> (with <see cref="BetterListViewColumnHeaderDisplayMode.ShowDetails"/> requiring the Details view).</value>
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public bool ColumnsVisible
		{
			get
			{
				// NeverShow is checked first, so it hides headers whatever the view or column
				// count.
				if (ColumnsDisplayMode == BetterListViewColumnHeaderDisplayMode.NeverShow) return false;
				if (Columns.Count == 0) return false;
				// Setting this to true stores ShowDetails, so reading it back outside the Details
				// view still yields false. For example, in the LargeIcon view, `ColumnsVisible =
				// true` followed by a read returns false.
				if ((ColumnsDisplayMode == BetterListViewColumnHeaderDisplayMode.ShowDetails) && (View != BetterListViewView.Details)) return false;

				// Columns exist but all may be hidden for this control; the property is true only
				// when at least one header's style here is not Hidden.
				foreach (BetterListViewColumnHeader header in Columns)
				{
					if (header.GetEffectiveStyle(this) == BetterListViewColumnHeaderStyle.Hidden) continue;
					return true;
				}

				return false;
			}
			set
			{
				// True never forces headers in every view; it maps to ShowDetails, and false maps
				// to NeverShow.
				ColumnsDisplayMode = value ? BetterListViewColumnHeaderDisplayMode.ShowDetails : BetterListViewColumnHeaderDisplayMode.NeverShow;
			}
		}

		/// <summary>
		/// Gets or sets the current mouse cursor.
		/// </summary>
		/// <seealso cref="Control.Cursor"/>
		/// <value>The <see cref="Cursor"/> value.</value>
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public override Cursor Cursor
		{
			get
			{
				return base.Cursor;
			}
			set
			{
				// The value is kept in the cursor field before it goes to the base control, so the
				// field always holds the last cursor set through this property.
				cursor = value;
				base.Cursor = value;
			}
		}

		/// <summary>
		/// Gets or sets the group which is currently focused.
		/// </summary>
		/// <value>The <see cref="BetterListViewGroup"/> object currently focused or <c>null</c> if there is no focused object.</value>
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public BetterListViewGroup FocusedGroup
		{
			get
			{
				SelectionTarget focus = CurrentFocus;

				if (focus.IsEmpty) return null;
				return focus.Element as BetterListViewGroup;
			}
			set
			{
				// A pending label edit is finished before the equality check, so assigning the
				// already-focused group still ends the edit.
				FinishLabelEdit(true);
				if (ReferenceEquals(FocusedGroup, value)) return;

				// A null group, a detached group or a group owned by another control clears the
				// focus instead of throwing.
				SelectionTarget newFocus = ((value == null) || (value.OwnerCollection == null) || (value.OwnerCollection.OwnerControl == null) || !ReferenceEquals(value.OwnerCollection.OwnerControl, this)) ? SelectionTarget.Empty : new SelectionTarget(value);
				SetFocusedElement(newFocus, BetterListViewSelectionChangeMode.UserCode);

				RefreshView();
			}
		}

		/// <summary>
		/// Gets or sets the item which is currently focused.
		/// </summary>
		/// <value>The <see cref="BetterListViewItem"/> object currently focused or <c>null</c> if there is no focused object.</value>
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public BetterListViewItem FocusedItem
		{
			get
			{
				SelectionTarget focus = CurrentFocus;

				if (focus.IsEmpty) return null;
				return focus.Element as BetterListViewItem;
			}
			set
			{
				FinishLabelEdit(true);
				if (ReferenceEquals(FocusedItem, value)) return;

				// Besides ownership, the item must be Selectable. Otherwise focus is cleared.
				// Focus lands on column 0.
				SelectionTarget newFocus = ((value == null) || (value.OwnerCollection == null) || !value.Selectable || (value.OwnerCollection.OwnerControl == null) || !ReferenceEquals(value.OwnerCollection.OwnerControl, this)) ? SelectionTarget.Empty : new SelectionTarget(value, 0);
				SetFocusedElement(newFocus, BetterListViewSelectionChangeMode.UserCode);

				RefreshView();
			}
		}

		/// <summary>
		/// Gets or sets the sub-item which is currently focused.
		/// </summary>
		/// <value>The <see cref="BetterListViewSubItem"/> object currently focused or <c>null</c> if there is no focused object.</value>
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public BetterListViewSubItem FocusedSubItem
		{
			get
			{
				SelectionTarget focus = CurrentFocus;

				if (focus.IsEmpty) return null;
				BetterListViewItem item = CurrentFocus.Element as BetterListViewItem;

				// When focus is on a group, there is no sub-item to return.
				if (item == null) return null;
				return item.SubItems[CurrentFocus.ColumnIndex];
			}
			set
			{
				FinishLabelEdit(true);
				if (ReferenceEquals(FocusedSubItem, value)) return;

				// The sub-item's Index becomes the focused column, and its owning Item becomes the
				// focused element.
				SelectionTarget newFocus = ((value == null) || (value.OwnerCollection == null) || (value.OwnerCollection.OwnerControl == null) || !ReferenceEquals(value.OwnerCollection.OwnerControl, this)) ? SelectionTarget.Empty : new SelectionTarget(value.Item, value.Index);
				SetFocusedElement(newFocus, BetterListViewSelectionChangeMode.UserCode);

				RefreshView();
			}
		}

		/// <summary>
		/// Gets or sets an <see cref="ImageList"/> currently associated with the control based on the <see cref="View"/> mode.
		/// </summary>
		/// <value>An instance of the <see cref="ImageList"/> but <c>null</c> if there is no image list available.</value>
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public ImageList ImageListCurrent
		{
			get
			{
				ImageList imageList;
				// A view with no image list of its own uses the main image list.
				if (imageListsByView.TryGetValue(View, out imageList)) return imageList;
				return ImageList;
			}
			set
			{
				// The setter changes only the image list for the current View. The lists of the
				// other views stay as they were.
				SetImageListItems(View, value);
			}
		}

		/// <summary>
		/// Gets or sets the location of the insertion mark in the control.
		/// </summary>
		/// <value>The <see cref="BetterListViewInsertionMark"/> object but <c>null</c> if there is no mark available.</value>
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public BetterListViewInsertionMark InsertionMark
		{
			get
			{
				return insertionMark;
			}
			set
			{
				FinishLabelEdit(true);
				// The view is refreshed only when SetInsertionMark reports a change. The label
				// edit is finished either way.
				if (!SetInsertionMark(value)) return;

				RefreshView();
			}
		}

		/// <summary>
		/// Gets whether this control contains more than 0 currently selected items (read-only).
		/// </summary>
		/// <value>Returns <c>true</c> if there are any selected items, <c>false</c> otherwise.</value>
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public bool IsAnythingSelected
		{
			get
			{
				// Counts entries in the selection map. It needs no enumeration of Items.
				return CurrentSelection.Items.Count > 0;
			}
		}

		/// <summary>
		/// Gets whether the <see cref="BetterListViewSelectedIndexCollection"/> and <see cref="BetterListViewSelectedItemCollection"/> change of <see cref="SelectedIndices"/> and <see cref="SelectedItems"/> respectively is currently suspended.
		/// </summary>
		/// <seealso cref="SuppressSelectionChanged"/>
		/// <value>Returns <c>true</c> if selection change event handling is suspended, <c>false</c> otherwise.</value>
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public bool IsSelectionChangedSuspended
		{
			get
			{
				return selectionChangedSuspendCount != 0;
			}
		}

		/// <summary>
		/// Gets whether the sort operation is currently suspended.
		/// </summary>
		/// <seealso cref="SuspendSort"/>
		/// <value>Returns <c>true</c> if sort operation is suspended, <c>false</c> otherwise.</value>
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public bool IsSortSuspended
		{
			get
			{
				return sortSuspendCount != 0;
			}
		}

		/// <summary>
		/// Gets or sets a <see cref="BetterListViewItemComparer"/> to use when the sorted items are compared.
		/// </summary>
		/// <value>An instance of <see cref="BetterListViewItemComparer"/> class but never <c>null</c>.</value>
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public BetterListViewItemComparer ItemComparer
		{
			get
			{
				return itemComparer;
			}
			set
			{
				// Null is replaced by a new default comparer, which keeps the getter from ever
				// returning null.
				BetterListViewItemComparer comparer = value ?? new BetterListViewItemComparer();
				// Assigning the instance already in use returns early and does not re-sort, even
				// if that comparer's state has changed since.
				if (ReferenceEquals(itemComparer, comparer)) return;

				this.itemComparer = comparer;
				// While sorting is suspended, the new comparer is stored but the items keep their
				// current order.
				if (!IsSortSuspended) Sort();
			}
		}

		/// <summary>
		/// [SHOULD BE USED BY DERIVED CLASSES ONLY]
		/// Gets the <see cref="BetterListViewLayoutColumns"/> layout information.
		/// </summary>
		/// <seealso cref="BetterListViewLayoutColumns"/>
		/// <value>An instance of the <see cref="BetterListViewLayoutColumns"/> returned by <see cref="BetterListViewBase.LayoutColumns"/>.</value>
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public BetterListViewLayoutColumns LayoutColumns
		{
			get
			{
				return layoutColumns;
			}
		}

		/// <summary>
		/// Gets the layout of groups based on the <see cref="ViewInternal"/> property.
		/// </summary>
		/// <value>An instance of the <see cref="BetterListViewLayoutGroups"/> but <c>null</c> if there is no group layout for the current view.</value>
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public BetterListViewLayoutGroups LayoutGroupsCurrent
		{
			get
			{
				BetterListViewLayoutGroups layout;
				// A view without a group layout yields null, so callers must handle the missing
				// case.
				if (layoutGroupsByView.TryGetValue(ViewInternal, out layout)) return layout;
				return null;
			}
		}

		/// <summary>
		/// [SHOULD BE USED BY DERIVED CLASSES ONLY]
		/// Gets the <see cref="BetterListViewLayoutGroupsHorizontal"/> layout information.
		/// </summary>
		/// <seealso cref="BetterListViewLayoutGroupsHorizontal"/>
		/// <value>An instance of the <see cref="BetterListViewLayoutGroupsHorizontal"/> returned by <see cref="BetterListViewBase.LayoutGroupsHorizontal"/>.</value>
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public BetterListViewLayoutGroupsHorizontal LayoutGroupsHorizontal
		{
			get
			{
				return layoutGroupsHorizontal;
			}
		}

		/// <summary>
		/// [SHOULD BE USED BY DERIVED CLASSES ONLY]
		/// Gets the <see cref="BetterListViewLayoutGroupsVertical"/> layout information.
		/// </summary>
		/// <seealso cref="BetterListViewLayoutGroupsVertical"/>
		/// <value>An instance of the <see cref="BetterListViewLayoutGroupsVertical"/> returned by <see cref="BetterListViewBase.LayoutGroupsVertical"/>.</value>
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public BetterListViewLayoutGroupsVertical LayoutGroupsVertical
		{
			get
			{
				return layoutGroupsVertical;
			}
		}

		/// <summary>
		/// Gets the layout of items based on the <see cref="ViewInternal"/> property.
		/// </summary>
		/// <value>An instance of one of the specialized <see cref="BetterListViewLayoutItems"/> layouts class.</value>
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public BetterListViewLayoutItems LayoutItemsCurrent
		{
			get
			{
				// Unlike LayoutGroupsCurrent, this has no fallback, so a layout must be registered
				// for every ViewInternal value.
				return layoutItemsByView[ViewInternal];
			}
		}

		/// <summary>
		/// Gets the layout of items for the <b>Details</b> view.
		/// </summary>
		/// <value>The <see cref="BetterListViewLayoutItems"/> instance used for the <b>Details</b> view.</value>
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public BetterListViewLayoutItems LayoutItemsDetails
		{
			get
			{
				return layoutItemsByView[BetterListViewViewInternal.Details];
			}
		}

		/// <summary>
		/// Gets the layout of items for the <b>DetailsColumns</b> view.
		/// </summary>
		/// <value>The <see cref="BetterListViewLayoutItems"/> instance used for the <b>DetailsColumns</b> view.</value>
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public BetterListViewLayoutItems LayoutItemsDetailsColumns
		{
			get
			{
				return layoutItemsByView[BetterListViewViewInternal.DetailsColumns];
			}
		}

		/// <summary>
		/// Gets the layout of items for the <b>LargeIcon</b> view.
		/// </summary>
		/// <value>The <see cref="BetterListViewLayoutItems"/> instance used for the <b>LargeIcon</b> view.</value>
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public BetterListViewLayoutItems LayoutItemsLargeIcon
		{
			get
			{
				return layoutItemsByView[BetterListViewViewInternal.LargeIcon];
			}
		}

		/// <summary>
		/// Gets the layout of items for the <b>List</b> view.
		/// </summary>
		/// <value>The <see cref="BetterListViewLayoutItems"/> instance used for the <b>List</b> view.</value>
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public BetterListViewLayoutItems LayoutItemsList
		{
			get
			{
				return layoutItemsByView[BetterListViewViewInternal.List];
			}
		}

		/// <summary>
		/// Gets the layout of items for the <b>SmallIcon</b> view.
		/// </summary>
		/// <value>The <see cref="BetterListViewLayoutItems"/> instance used for the <b>SmallIcon</b> view.</value>
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public BetterListViewLayoutItems LayoutItemsSmallIcon
		{
			get
			{
				return layoutItemsByView[BetterListViewViewInternal.SmallIcon];
			}
		}

		/// <summary>
		/// Gets the layout of items for the <b>Thumbnails</b> view.
		/// </summary>
		/// <value>The <see cref="BetterListViewLayoutItems"/> instance used for the <b>Thumbnails</b> view.</value>
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public BetterListViewLayoutItems LayoutItemsThumbnails
		{
			get
			{
				return layoutItemsByView[BetterListViewViewInternal.Thumbnails];
			}
		}

		/// <summary>
		/// Gets the layout of items for the <b>Tile</b> view.
		/// </summary>
		/// <value>The <see cref="BetterListViewLayoutItems"/> instance used for the <b>Tile</b> view.</value>
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public BetterListViewLayoutItems LayoutItemsTile
		{
			get
			{
				return layoutItemsByView[BetterListViewViewInternal.Tile];
			}
		}

		/// <summary>
		/// Gets a collection containing the indexes of the selected items in the control (read-only).
		/// </summary>
		/// <seealso cref="BetterListViewSelectedIndexCollection"/>
		/// <value>A <see cref="BetterListViewSelectedIndexCollection"/> containing the indexes of the selected items in the <b>BetterListView</b> control.</value>
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public BetterListViewSelectedIndexCollection SelectedIndices
		{
			get
			{
				return selectedIndices;
			}
		}

		/// <summary>
		/// Gets the collection containing the currently selected items in the control (read-only).
		/// </summary>
		/// <seealso cref="BetterListViewSelectedItemCollection"/>
		/// <value>A <see cref="BetterListViewSelectedItemCollection"/> containing the selected <see cref="BetterListViewItem"/>s in the <b>BetterListView</b> control.</value>
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public BetterListViewSelectedItemCollection SelectedItems
		{
			get
			{
				return selectedItems;
			}
		}

		/// <summary>
		/// Gets or sets the <see cref="BetterListViewItem.Value"/> of the first selected item that has a value.
		/// </summary>
		/// <value>An instance of <see cref="BetterListViewItem.Value"/> but <c>null</c> if there is no selection.</value>
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public object SelectedValue
		{
			get
			{
				// Returns the first non-null Value in the selection map's key order, which need
				// not match the visual order of items.
				foreach (var item in SelectedItemKeys)
				{
					object value = item.Value;

					if (value != null) return value;
				}

				return null;
			}
			set
			{
				foreach (var item in Items)
				{
					object valueThis = item.Value;

					if (valueThis == null) continue;
					// Matching is by Equals, so a separately boxed number or an equal but distinct
					// string matches too.
					if (!Equals(value, valueThis)) continue;

					// Only the first item in Items order whose Value matches is selected, even
					// when several items share that Value.
					SelectedItemKeys = new BetterListViewItem[] { item };
					return;
				}

				// Clears the selection when nothing matches, including when value is null, because
				// items with a null Value are skipped.
				SelectedItemKeys = new BetterListViewItem[0];
			}
		}

		/// <summary>
		/// Gets or sets a collection containing the <see cref="BetterListViewItem.Value"/> of the currently selected items.
		/// </summary>
		/// <value>An instance of <see cref="ReadOnlyCollection&lt;T>"/>, where T is <see cref="BetterListViewItem.Value"/>. Never returns null.</value>
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public ReadOnlyCollection<object> SelectedValues
		{
			get
			{
				List<object> valueList = new List<object>();

				foreach (var item in SelectedItemKeys)
				{
					object value = item.Value;

					if (value == null) continue;
					valueList.Add(value);
				}

				return valueList.AsReadOnly();
			}
			set
			{
				// Matching goes through the set's Contains, and every item whose Value is in the set
				// gets selected.
				Set<object> valueSet = new Set<object>(value);
				BetterListViewItemSet set = new BetterListViewItemSet();

				foreach (var item in Items)
				{
					object valueThis = item.Value;

					if (valueThis == null) continue;
					if (!valueSet.Contains(valueThis)) continue;

					set.Add(item);
				}

				// Items missing from the built set are deselected, so an empty value list clears
				// the selection.
				SelectedItemKeys = set;
			}
		}

		/// <summary>
		/// Gets or sets a <see cref="BetterListViewSortList"/> to use when the control's <see cref="Items"/> collection is sorted automatically.
		/// </summary>
		/// <seealso cref="BetterListViewSortList"/>
		/// <value>An instance of <see cref="BetterListViewSortList"/> object but <c>null</c> if <see cref="Items"/> are unsorted.</value>
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public BetterListViewSortList SortList
		{
			get
			{
				// The getter returns a copy. Changes to it have no effect until the list is
				// assigned back through the setter.
				return (BetterListViewSortList)sortList.Clone();
			}
			set
			{
				if (value != null)
				{
					// The assigned list is copied, so later changes the caller makes to its own
					// instance do not reach the control.
					this.sortList = (BetterListViewSortList)value.Clone();
					// The copy is updated against the current Columns before RebuildSort uses it.
					this.sortList.ForceUpdate(Columns);

					RebuildSort(false, false);
					RefreshView();
					return;
				}

				// Null removes sorting rather than storing a null sort list.
				Unsort();
			}
		}

		/// <summary>
		/// Gets or sets the currently assigned BetterListView object text.
		/// </summary>
		/// <value>A text that identifies this particular <b>BetterListView</b> object.</value>
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public override string Text
		{
			get
			{
				return base.Text;
			}
			set
			{
				base.Text = value;
			}
		}

		/// <summary>
		/// Gets the column that is associated with the highest visible boundary of this <see cref="BetterListView"/> control (read-only).
		/// </summary>
		/// <seealso cref="BetterListViewColumnHeader"/>
		/// <value>The <b>BetterListViewColumnHeader</b> that is associated with the highest visible boundary of this control or <c>null</c> if no columns are associated with such boundaries.</value>
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public BetterListViewColumnHeader TopColumn
		{
			get
			{
				if (columnRange.IsEmpty) return null;
				return columnHeaders[columnRange.Start];
			}
		}

		/// <summary>
		/// Gets the index of the column that is associated with the highest visible boundary of this <see cref="BetterListView"/> control (read-only).
		/// </summary>
		/// <seealso cref="BetterListViewColumnHeader.Index"/>
		/// <seealso cref="BetterListView.TopColumn"/>
		/// <value>The zero-based index of the <b>BetterListViewColumnHeader</b> that is associated with the highest visible boundary of this control or -1 if no columns are associated with such boundaries.</value>
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public int TopColumnIndex
		{
			get
			{
				var column = TopColumn;

				if (column == null) return -1;
				return column.Index;
			}
		}

		/// <summary>
		/// Gets the group that is associated with the highest visible boundary of this <see cref="BetterListView"/> control (read-only).
		/// </summary>
		/// <seealso cref="BetterListViewGroup"/>
		/// <value>The <b>BetterListViewGroup</b> that is associated with the highest visible boundary of this control or <c>null</c> if no groups are associated with such boundaries.</value>
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public BetterListViewGroup TopGroup
		{
			get
			{
				if (groupRange.IsEmpty) return null;

				BetterListViewGroup group = groups[groupRange.Start];
				// Same rule as BottomGroup: the default group at the top boundary reads as null.
				if (ReferenceEquals(group, defaultGroup)) return null;

				return group;
			}
		}

		/// <summary>
		/// Gets the index of the group that is associated with the highest visible boundary of this <see cref="BetterListView"/> control (read-only).
		/// </summary>
		/// <seealso cref="BetterListViewGroup.Index"/>
		/// <seealso cref="BetterListView.TopGroup"/>
		/// <value>The zero-based index of the <b>BetterListViewGroup</b> that is associated with the highest visible boundary of this control or -1 if no groups are associated with such boundaries.</value>
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public int TopGroupIndex
		{
			get
			{
				BetterListViewGroup group = TopGroup;

				if (group == null) return -1;
				return group.Index;
			}
		}

		/// <summary>
		/// Gets the item that is associated with the highest visible boundary of this <see cref="BetterListView"/> control (read-only).
		/// </summary>
		/// <seealso cref="BetterListViewItem"/>
		/// <value>The <b>BetterListViewItem</b> that is associated with the highest visible boundary of this control or <c>null</c> if no items are associated with such boundaries.</value>
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public BetterListViewItem TopItem
		{
			get
			{
				if (itemRange.IsEmpty) return null;
				return visibleItems[itemRange.Start];
			}
		}

		/// <summary>
		/// Gets the index of the item that is associated with the highest visible boundary of this <see cref="BetterListView"/> control (read-only).
		/// </summary>
		/// <seealso cref="BetterListViewItem.Index"/>
		/// <seealso cref="BetterListView.TopItem"/>
		/// <value>The zero-based index of the <b>BetterListViewItem</b> that is associated with the highest visible boundary of this control or -1 if no items are associated with such boundaries.</value>
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public int TopItemIndex
		{
			get
			{
				var item = TopItem;

				if (item == null) return -1;
				return item.Index;
			}
		}

		/// <summary>
		/// Gets a list of columns currently visible in this <see cref="BetterListView"/> control (read-only).
		/// </summary>
		/// <seealso cref="BetterListViewColumnHeader"/>
		/// <value>A <b>ReadOnlyCollection</b> containg <b>BetterListViewColumnHeader</b>. Never returns null.</value>
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public ReadOnlyCollection<BetterListViewColumnHeader> VisibleColumns
		{
			get
			{
				// A non-null cache is returned as is, so cachedColumnHeaders must be set back to
				// null whenever columnRange or column visibility changes.
				ReadOnlyCollection<BetterListViewColumnHeader> visibleColumnsCurrent = cachedColumnHeaders;
				if (visibleColumnsCurrent != null) return visibleColumnsCurrent;

				// An empty range caches an empty list, so the getter never returns null.
				if (columnRange.IsEmpty)
				{
					this.cachedColumnHeaders = new ReadOnlyCollection<BetterListViewColumnHeader>(new BetterListViewColumnHeader[0]);
					return cachedColumnHeaders;
				}

				// This is only the range size. Columns whose Visible is false are skipped below,
				// so the list can be shorter than its capacity.
				List<BetterListViewColumnHeader> values = new List<BetterListViewColumnHeader>(columnRange.End - columnRange.Start + 1);

				for (int index = columnRange.Start; index <= columnRange.End; index++)
				{
					BetterListViewColumnHeader column = columnHeaders[index];
					if (!column.Visible) continue;

					values.Add(column);
				}

				this.cachedColumnHeaders = values.AsReadOnly();
				return cachedColumnHeaders;
			}
		}

		/// <summary>
		/// Gets a list of groups that are currently visible in this <see cref="BetterListView"/> control (read-only).
		/// </summary>
		/// <seealso cref="BetterListViewGroup"/>
		/// <value>A <b>ReadOnlyCollection</b> containg <b>BetterListViewGroup</b>. Never returns null.</value>
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public ReadOnlyCollection<BetterListViewGroup> VisibleGroups
		{
			get
			{
				// The cached list is returned until cachedGroups is set back to null, so it
				// reflects groupRange as of the first read after that reset.
				ReadOnlyCollection<BetterListViewGroup> visibleGroupsCurrent = cachedGroups;
				if (visibleGroupsCurrent != null) return visibleGroupsCurrent;

				if (groupRange.IsEmpty)
				{
					this.cachedGroups = new ReadOnlyCollection<BetterListViewGroup>(new BetterListViewGroup[0]);
					return cachedGroups;
				}

				List<BetterListViewGroup> values = new List<BetterListViewGroup>(groupRange.End - groupRange.Start + 1);

				for (int index = groupRange.Start; index <= groupRange.End; index++)
				{
					// Unlike TopGroup and BottomGroup, this list keeps the default group when it
					// lies within the range.
					values.Add(groups[index]);
				}

				this.cachedGroups = values.AsReadOnly();
				return cachedGroups;
			}
		}

		/// <summary>
		/// Gets a list of items that are currently visible in this <see cref="BetterListView"/> control (read-only).
		/// </summary>
		/// <seealso cref="BetterListViewItem"/>
		/// <value>A <b>ReadOnlyCollection</b> containg <b>BetterListViewItem</b>. Never returns null.</value>
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public ReadOnlyCollection<BetterListViewItem> VisibleItems
		{
			get
			{
				// The cached list is returned until cachedItems is set back to null, so a stale
				// cache would outlive any change to itemRange or visibleItems.
				ReadOnlyCollection<BetterListViewItem> visibleItemsCurrent = cachedItems;
				if (visibleItemsCurrent != null) return visibleItemsCurrent;

				if (itemRange.IsEmpty)
				{
					this.cachedItems = new ReadOnlyCollection<BetterListViewItem>(new BetterListViewItem[0]);
					return cachedItems;
				}

				// The capacity counts both ends of the inclusive range. For example, Start 2 and
				// End 4 give 3.
				List<BetterListViewItem> values = new List<BetterListViewItem>(itemRange.End - itemRange.Start + 1);

				for (int index = itemRange.Start; index <= itemRange.End; index++)
				{
					values.Add(visibleItems[index]);
				}

				this.cachedItems = values.AsReadOnly();
				return cachedItems;
			}
		}

		internal ICollection<BetterListViewItem> SelectedItemKeys
		{
			get
			{
				return CurrentSelection.Items.Keys;
			}
			set
			{
				// A null collection is rejected, while an empty one clears the selection.
				ArgumentGuard.NotNull(value, ResourceStrings.Get(31339));

				SelectionSnapshot selection = CurrentSelection;
				// The snapshot is updated from the requested items and then applied as a user-code
				// change, so the refresh comes after the selection is set.
				selection.SetItems(GetSelectedGroups(value), value);

				this.SetSelection(selection, BetterListViewSelectionChangeMode.UserCode);
				RefreshView();
			}
		}
	}

	#endregion
}
