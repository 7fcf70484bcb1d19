using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Forms;

namespace ComponentOwl.BetterListView
{
	#region Columns

	public class BetterListViewColumnClickEventArgs : CancelEventArgs
	{
		public BetterListViewColumnClickEventArgs(BetterListViewColumnHeader columnHeader)
		{
			ColumnHeader = columnHeader;
		}

		public BetterListViewColumnHeader ColumnHeader { get; }
	}

	public class BetterListViewColumnClickedEventArgs : EventArgs
	{
		public BetterListViewColumnClickedEventArgs(BetterListViewColumnHeader columnHeader)
		{
			ColumnHeader = columnHeader;
		}

		public BetterListViewColumnHeader ColumnHeader { get; }
	}

	public class BetterListViewColumnReorderEventArgs : CancelEventArgs
	{
		public BetterListViewColumnReorderEventArgs(BetterListViewColumnHeader columnHeader, int indexOld, int indexNew)
		{
			ColumnHeader = columnHeader;
			IndexOld = indexOld;
			IndexNew = indexNew;
		}

		public BetterListViewColumnHeader ColumnHeader { get; }

		public int IndexOld { get; }

		/// <summary>
		/// Index the column is inserted at, counted before it is taken from its old place.
		/// </summary>
		public int IndexNew { get; }
	}

	public class BetterListViewColumnReorderedEventArgs : EventArgs
	{
		public BetterListViewColumnReorderedEventArgs(BetterListViewColumnHeader columnHeader, int indexOld, int indexNew)
		{
			ColumnHeader = columnHeader;
			IndexOld = indexOld;
			IndexNew = indexNew;
		}

		public BetterListViewColumnHeader ColumnHeader { get; }

		public int IndexOld { get; }

		/// <summary>
		/// The insertion slot of ColumnReorder (counted before the column was taken from its old place), not the
		/// column's final index.
		/// </summary>
		public int IndexNew { get; }
	}

	public class BetterListViewColumnWidthChangedEventArgs : EventArgs
	{
		public BetterListViewColumnWidthChangedEventArgs(BetterListViewColumnHeader columnHeader, BetterListViewColumnWidthChangeSource columnWidthChangeSource)
		{
			ColumnHeader = columnHeader;
			ColumnWidthChangeSource = columnWidthChangeSource;
		}

		public BetterListViewColumnHeader ColumnHeader { get; }

		public BetterListViewColumnWidthChangeSource ColumnWidthChangeSource { get; }
	}

	/// <summary>
	/// Raised before a column width changes; a handler may cancel or change the new width.
	/// </summary>
	public class BetterListViewColumnWidthChangingEventArgs : CancelEventArgs
	{
		public BetterListViewColumnWidthChangingEventArgs(BetterListViewColumnHeader columnHeader, int newWidth, BetterListViewColumnWidthChangeSource columnWidthChangeSource)
		{
			ColumnHeader = columnHeader;
			NewWidth = newWidth;
			ColumnWidthChangeSource = columnWidthChangeSource;
		}

		public BetterListViewColumnHeader ColumnHeader { get; }

		public int NewWidth { get; set; }

		public BetterListViewColumnWidthChangeSource ColumnWidthChangeSource { get; }
	}

	#endregion

	#region Groups and items

	public class BetterListViewGroupCollapseEventArgs : EventArgs
	{
		public BetterListViewGroupCollapseEventArgs(BetterListViewGroup group)
		{
			Group = group;
		}

		public BetterListViewGroup Group { get; }
	}

	// Kept apart from the collapse class: OnElementPropertyChanged tells the events apart by type.
	public class BetterListViewGroupExpandEventArgs : EventArgs
	{
		public BetterListViewGroupExpandEventArgs(BetterListViewGroup group)
		{
			Group = group;
		}

		public BetterListViewGroup Group { get; }
	}

	public class BetterListViewItemCollapseEventArgs : EventArgs
	{
		public BetterListViewItemCollapseEventArgs(BetterListViewItem item)
		{
			Item = item;
		}

		public BetterListViewItem Item { get; }
	}

	public class BetterListViewItemExpandEventArgs : EventArgs
	{
		public BetterListViewItemExpandEventArgs(BetterListViewItem item)
		{
			Item = item;
		}

		public BetterListViewItem Item { get; }
	}

	public class BetterListViewItemActivateEventArgs : EventArgs
	{
		public BetterListViewItemActivateEventArgs(BetterListViewItem item, BetterListViewItemActivationSource activationSource)
		{
			Item = item;
			ActivationSource = activationSource;
		}

		public BetterListViewItem Item { get; }

		public BetterListViewItemActivationSource ActivationSource { get; }
	}

	public class BetterListViewItemMouseHoverEventArgs : EventArgs
	{
		public BetterListViewItemMouseHoverEventArgs(BetterListViewItem item)
		{
			Item = item;
		}

		public BetterListViewItem Item { get; }
	}

	/// <summary>
	/// Raised before item text is formatted for display; a handler adjusts the item itself.
	/// </summary>
	public class BetterListViewFormatItemEventArgs : EventArgs
	{
		public BetterListViewFormatItemEventArgs(BetterListViewItem item)
		{
			Item = item;
		}

		public BetterListViewItem Item { get; }
	}

	#endregion

	#region Check boxes

	/// <summary>
	/// Raised before a check box click or key changes check states. CurrentValue holds one state
	/// per item of Items for a group check from the item column, otherwise only the clicked one.
	/// </summary>
	public class BetterListViewItemCheckEventArgs : CancelEventArgs
	{
		public BetterListViewItemCheckEventArgs(BetterListViewItem item, BetterListViewSubItem subItem, BetterListViewItemCollection items, ReadOnlyCollection<CheckState> currentValue, CheckState newValue, BetterListViewCheckStateChangeMode checkStateChangeMode)
		{
			Item = item;
			SubItem = subItem;
			Items = items;
			CurrentValue = currentValue;
			NewValue = newValue;
			CheckStateChangeMode = checkStateChangeMode;
		}

		/// <summary>
		/// Item whose check box was used.
		/// </summary>
		public BetterListViewItem Item { get; }

		/// <summary>
		/// Sub-item whose check box was used; index 0 stands for the item's own check box.
		/// </summary>
		public BetterListViewSubItem SubItem { get; }

		public BetterListViewItemCollection Items { get; }

		public ReadOnlyCollection<CheckState> CurrentValue { get; }

		public CheckState NewValue { get; }

		public BetterListViewCheckStateChangeMode CheckStateChangeMode { get; }
	}

	/// <summary>
	/// Raised after a check box click or key has changed check states; same data as ItemCheck.
	/// </summary>
	public class BetterListViewCheckedItemsChangedEventArgs : EventArgs
	{
		public BetterListViewCheckedItemsChangedEventArgs(BetterListViewItem item, BetterListViewSubItem subItem, BetterListViewItemCollection items, ReadOnlyCollection<CheckState> previousValue, CheckState newValue, BetterListViewCheckStateChangeMode checkStateChangeMode)
		{
			Item = item;
			SubItem = subItem;
			Items = items;
			PreviousValue = previousValue;
			NewValue = newValue;
			CheckStateChangeMode = checkStateChangeMode;
		}

		public BetterListViewItem Item { get; }

		public BetterListViewSubItem SubItem { get; }

		public BetterListViewItemCollection Items { get; }

		/// <summary>
		/// States before the change, laid out as ItemCheck's CurrentValue.
		/// </summary>
		public ReadOnlyCollection<CheckState> PreviousValue { get; }

		public CheckState NewValue { get; }

		public BetterListViewCheckStateChangeMode CheckStateChangeMode { get; }
	}

	public class BetterListViewItemCheckedEventArgs : EventArgs
	{
		public BetterListViewItemCheckedEventArgs(BetterListViewItem item)
		{
			Item = item;
		}

		public BetterListViewItem Item { get; }
	}

	#endregion

	#region Selection and focus

	public class BetterListViewFocusedItemChangedEventArgs : EventArgs
	{
		public BetterListViewFocusedItemChangedEventArgs(BetterListViewGroup groupOld, BetterListViewItem itemOld, int columnIndexOld, BetterListViewGroup groupNew, BetterListViewItem itemNew, int columnIndexNew)
		{
			GroupOld = groupOld;
			ItemOld = itemOld;
			ColumnIndexOld = columnIndexOld;
			GroupNew = groupNew;
			ItemNew = itemNew;
			ColumnIndexNew = columnIndexNew;
		}

		/// <summary>
		/// Group focused before, or null when an item or nothing had focus.
		/// </summary>
		public BetterListViewGroup GroupOld { get; }

		public BetterListViewItem ItemOld { get; }

		/// <summary>
		/// Focused column of ItemOld, or -1 without an item.
		/// </summary>
		public int ColumnIndexOld { get; }

		public BetterListViewGroup GroupNew { get; }

		public BetterListViewItem ItemNew { get; }

		public int ColumnIndexNew { get; }
	}

	public class BetterListViewItemSelectionChangedEventArgs : EventArgs
	{
		public BetterListViewItemSelectionChangedEventArgs(bool isSelected, BetterListViewItem item, BetterListViewAddress address, int itemIndex)
		{
			IsSelected = isSelected;
			Item = item;
			Address = address;
			ItemIndex = itemIndex;
		}

		public bool IsSelected { get; }

		public BetterListViewItem Item { get; }

		public BetterListViewAddress Address { get; }

		/// <summary>
		/// Index of the item in its owner collection.
		/// </summary>
		public int ItemIndex { get; }
	}

	public class BetterListViewSelectedItemsChangedEventArgs : EventArgs
	{
		public BetterListViewSelectedItemsChangedEventArgs(BetterListViewSelectionChangeMode selectionChangeMode, BetterListViewItemCollection selectedItemsNew, BetterListViewItemCollection selectedItemsOld)
		{
			SelectionChangeMode = selectionChangeMode;
			SelectedItemsNew = selectedItemsNew;
			SelectedItemsOld = selectedItemsOld;
		}

		public BetterListViewSelectionChangeMode SelectionChangeMode { get; }

		public BetterListViewItemCollection SelectedItemsNew { get; }

		public BetterListViewItemCollection SelectedItemsOld { get; }
	}

	public class BetterListViewHitTestChangedEventArgs : EventArgs
	{
		public BetterListViewHitTestChangedEventArgs(BetterListViewHitTestInfo hitTestInfoOld, BetterListViewHitTestInfo hitTestInfoNew)
		{
			HitTestInfoOld = hitTestInfoOld;
			HitTestInfoNew = hitTestInfoNew;
		}

		public BetterListViewHitTestInfo HitTestInfoOld { get; }

		public BetterListViewHitTestInfo HitTestInfoNew { get; }
	}

	#endregion

	#region Sorting and searching

	public class BetterListViewBeforeItemSortEventArgs : CancelEventArgs
	{
		public BetterListViewBeforeItemSortEventArgs(BetterListViewSortList sortList, bool columnClicked)
		{
			SortList = sortList;
			ColumnClicked = columnClicked;
		}

		/// <summary>
		/// Sort list before the change.
		/// </summary>
		public BetterListViewSortList SortList { get; }

		/// <summary>
		/// Whether the sort comes from a column header click.
		/// </summary>
		public bool ColumnClicked { get; }
	}

	public class BetterListViewAfterItemSortEventArgs : EventArgs
	{
		public BetterListViewAfterItemSortEventArgs(bool columnClicked, BetterListViewSortList sortList)
		{
			ColumnClicked = columnClicked;
			SortList = sortList;
		}

		public bool ColumnClicked { get; }

		public BetterListViewSortList SortList { get; }
	}

	public class BetterListViewItemSearchEventArgs : EventArgs
	{
		public BetterListViewItemSearchEventArgs(BetterListViewItemCollection items, string queryString, bool selectionChanged, BetterListViewItemSearchSource searchSource)
		{
			Matches = items;
			QueryString = queryString;
			SelectionChanged = selectionChanged;
			SearchSource = searchSource;
		}

		/// <summary>
		/// Items found.
		/// </summary>
		public BetterListViewItemCollection Matches { get; }

		public string QueryString { get; }

		/// <summary>
		/// Whether the search moved selection or focus (typing to search).
		/// </summary>
		public bool SelectionChanged { get; }

		public BetterListViewItemSearchSource SearchSource { get; }
	}

	#endregion

	#region Label editing

	/// <summary>
	/// Data of AfterLabelEdit: the edited sub-item, the label and whether the edit was cancelled.
	/// </summary>
	public class BetterListViewLabelEditEventArgs : EventArgs
	{
		public BetterListViewLabelEditEventArgs(bool cancelEdit, string label, BetterListViewSubItem subItem)
		{
			CancelEdit = cancelEdit;
			Label = label;
			SubItem = subItem;
		}

		public bool CancelEdit { get; protected set; }

		public string Label { get; protected set; }

		/// <summary>
		/// Edited sub-item; index 0 stands for the item's own label.
		/// </summary>
		public BetterListViewSubItem SubItem { get; }
	}

	/// <summary>
	/// Data of BeforeLabelEdit and AfterLabelEditCancel, where a handler may cancel the edit or
	/// replace the label; the same instance then goes to AfterLabelEdit.
	/// </summary>
	public class BetterListViewLabelEditCancelEventArgs : BetterListViewLabelEditEventArgs
	{
		public BetterListViewLabelEditCancelEventArgs(bool cancelEdit, string label, BetterListViewSubItem subItem)
			: base(cancelEdit, label, subItem)
		{
		}

		public new bool CancelEdit
		{
			get { return base.CancelEdit; }
			set { base.CancelEdit = value; }
		}

		public new string Label
		{
			get { return base.Label; }
			set { base.Label = value; }
		}
	}

	public class BetterListViewAfterLabelEditEmbeddedControlEventArgs : BetterListViewLabelEditEventArgs
	{
		public BetterListViewAfterLabelEditEmbeddedControlEventArgs(bool cancelEdit, string label, BetterListViewSubItem subItem, IBetterListViewEmbeddedControl embeddedControl)
			: base(cancelEdit, label, subItem)
		{
			EmbeddedControl = embeddedControl;
		}

		/// <summary>
		/// Editor that was used; it is removed and disposed after AfterLabelEdit.
		/// </summary>
		public IBetterListViewEmbeddedControl EmbeddedControl { get; }
	}

	/// <summary>
	/// Data of RequestEmbeddedControl; the handler returns the editor. ControlPlacement may be
	/// replaced to place the editor differently.
	/// </summary>
	public class BetterListViewRequestEmbeddedControlEventArgs : EventArgs
	{
		public BetterListViewRequestEmbeddedControlEventArgs(BetterListViewSubItem subItem, BetterListViewEmbeddedControlPlacement controlPlacement)
		{
			SubItem = subItem;
			ControlPlacement = controlPlacement;
		}

		public BetterListViewSubItem SubItem { get; }

		public BetterListViewEmbeddedControlPlacement ControlPlacement { get; set; }
	}

	#endregion

	#region View and scrolling

	public class BetterListViewViewChangedEventArgs : EventArgs
	{
		public BetterListViewViewChangedEventArgs(BetterListViewView viewOld, BetterListViewView viewNew)
		{
			ViewOld = viewOld;
			ViewNew = viewNew;
		}

		public BetterListViewView ViewOld { get; }

		public BetterListViewView ViewNew { get; }
	}

	public class BetterListViewScrollPropertiesChangedEventArgs : EventArgs
	{
		public BetterListViewScrollPropertiesChangedEventArgs(BetterListViewScrollProperties scrollProperties)
		{
			ScrollProperties = scrollProperties;
		}

		/// <summary>
		/// Properties of the scroll bar that changed.
		/// </summary>
		public BetterListViewScrollProperties ScrollProperties { get; }
	}

	#endregion
}
