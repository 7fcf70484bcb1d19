using System;
using System.Windows.Forms.VisualStyles;

namespace ComponentOwl.BetterListView
{
	/// <summary>
	/// Visual state of an item, combined from focus, hot tracking, selection and drop highlight.
	/// </summary>
	[Flags]
	public enum BetterListViewItemState
	{
		Normal = 0,
		Selected = 1,
		Focused = 2,
		Hot = 4,
		DropHighlight = 8
	}

	/// <summary>
	/// Visual state of a group header.
	/// </summary>
	[Flags]
	public enum BetterListViewGroupState
	{
		Normal = 0,
		Focused = 1,
		Hot = 2
	}

	/// <summary>
	/// Visual state of a column header.
	/// </summary>
	public enum BetterListViewColumnHeaderState
	{
		Normal = 0,
		Hot = 1,
		Pressed = 2,
		Sorted = 3
	}

	/// <summary>
	/// State and look of an item expand button; None when expand buttons are not shown.
	/// </summary>
	public enum BetterListViewItemExpandButtonState
	{
		None = 0,
		Collapsed = 1,
		CollapsedHot = 2,
		Expanded = 3,
		ExpandedHot = 4
	}

	/// <summary>
	/// State of a group expand button.
	/// </summary>
	public enum BetterListViewGroupExpandButtonState
	{
		CollapsedNormal = 0,
		CollapsedHot = 1,
		CollapsedPressed = 2,
		ExpandedNormal = 3,
		ExpandedHot = 4,
		ExpandedPressed = 5
	}

	/// <summary>
	/// Look of an item as resolved from its state, the control focus and the hide-selection mode.
	/// </summary>
	internal enum ItemLayoutInfo
	{
		Normal = 0,
		Hot,
		Focused,
		HotFocused,
		/// <summary>Selected item drawn while drawing is disabled.</summary>
		Selected,
		SelectedActive,
		SelectedFocused,
		SelectedHot,
		SelectedHotFocused,
		SelectedInactive,
		SelectedHotInactive,
		DropTarget,
		DropTargetSelected
	}

	/// <summary>
	/// Look of a group header.
	/// </summary>
	internal enum GroupDrawBounds
	{
		None = 0,
		Focused,
		CollapsedHot,
		CollapsedHotFocused,
		CollapsedSelected,
		CollapsedSelectedHot,
		CollapsedSelectedDisabled,
		CollapsedSelectedDisabledHot,
		ExpandedHot,
		ExpandedHotFocused,
		ExpandedSelected,
		ExpandedSelectedFocused,
		ExpandedSelectedHot,
		ExpandedSelectedHotFocused,
		ExpandedSelectedDisabled,
		ExpandedSelectedDisabledHot
	}

	/// <summary>
	/// Look of a group expand button; the Highlight variants are drawn on a selected header.
	/// </summary>
	internal enum ExpandButtonImage
	{
		None = 0,
		CollapsedNormal,
		CollapsedHot,
		CollapsedPressed,
		CollapsedNormalHighlight,
		CollapsedHotHighlight,
		CollapsedPressedHighlight,
		ExpandedNormal,
		ExpandedHot,
		ExpandedPressed
	}

	/// <summary>
	/// Look of a column header background: position of the column (first, middle, last) and its state.
	/// </summary>
	internal enum ColumnHeaderBrushes
	{
		None = 0,
		FirstNormal,
		FirstHot,
		FirstPressed,
		FirstSorted,
		MiddleNormal,
		MiddleHot,
		MiddlePressed,
		MiddleSorted,
		LastNormal,
		LastHot,
		LastPressed,
		LastSorted,
		UnusedBackground
	}

	/// <summary>
	/// Parts of the item selection to paint.
	/// </summary>
	[Flags]
	internal enum ItemDrawFlags
	{
		/// <summary>Fill and frame the whole selection bounds.</summary>
		FullOuterBounds = 1,
		/// <summary>Add the light inner frame inside the outer one.</summary>
		FullInnerBounds = 2,
		/// <summary>Draw the focus rectangle on a focused item.</summary>
		FocusRectangle = 4
	}

	/// <summary>
	/// State information of a column header: its state and sort order.
	/// </summary>
	public struct BetterListViewColumnHeaderStateInfo : IEquatable<BetterListViewColumnHeaderStateInfo>
	{
		public static readonly BetterListViewColumnHeaderStateInfo Empty = new BetterListViewColumnHeaderStateInfo();

		private readonly BetterListViewColumnHeaderState columnHeaderState;
		private readonly BetterListViewSortOrder sortOrder;
		private readonly bool isSet;

		public BetterListViewColumnHeaderStateInfo(BetterListViewColumnHeaderState columnHeaderState, BetterListViewSortOrder sortOrder)
		{
			this.columnHeaderState = columnHeaderState;
			this.sortOrder = sortOrder;
			this.isSet = true;
		}

		public BetterListViewColumnHeaderState ColumnHeaderState
		{
			get { return columnHeaderState; }
		}

		public BetterListViewSortOrder SortOrder
		{
			get { return sortOrder; }
		}

		public bool IsEmpty
		{
			get { return !isSet; }
		}

		public bool Equals(BetterListViewColumnHeaderStateInfo other)
		{
			return isSet == other.isSet && columnHeaderState == other.columnHeaderState && sortOrder == other.sortOrder;
		}

		public override bool Equals(object obj)
		{
			return obj is BetterListViewColumnHeaderStateInfo && Equals((BetterListViewColumnHeaderStateInfo)obj);
		}

		public override int GetHashCode()
		{
			return isSet ? ((int)columnHeaderState * 397) ^ sortOrder.GetHashCode() : 0;
		}

		public static bool operator ==(BetterListViewColumnHeaderStateInfo left, BetterListViewColumnHeaderStateInfo right)
		{
			return left.Equals(right);
		}

		public static bool operator !=(BetterListViewColumnHeaderStateInfo left, BetterListViewColumnHeaderStateInfo right)
		{
			return !left.Equals(right);
		}

		public override string ToString()
		{
			return IsEmpty ? "Empty" : string.Format("{0}, {1}", columnHeaderState, sortOrder);
		}
	}

	/// <summary>
	/// State information of an item: item state, expand button state and the check box state of each sub-item.
	/// </summary>
	public struct BetterListViewItemStateInfo : IEquatable<BetterListViewItemStateInfo>
	{
		public static readonly BetterListViewItemStateInfo Empty = new BetterListViewItemStateInfo();

		private static readonly CheckBoxState[] noCheckBoxStates = new CheckBoxState[0];

		private readonly BetterListViewItemState itemState;
		private readonly BetterListViewItemExpandButtonState expandButtonState;
		private readonly CheckBoxState[] checkBoxStates;
		private readonly bool isSet;

		public BetterListViewItemStateInfo(BetterListViewItemState itemState, BetterListViewItemExpandButtonState expandButtonState, CheckBoxState[] checkBoxStates)
		{
			this.itemState = itemState;
			this.expandButtonState = expandButtonState;
			this.checkBoxStates = checkBoxStates;
			this.isSet = true;
		}

		public BetterListViewItemState ItemState
		{
			get { return itemState; }
		}

		public BetterListViewItemExpandButtonState ExpandButtonState
		{
			get { return expandButtonState; }
		}

		/// <summary>
		/// Check box state of each sub-item, by sub-item index.
		/// </summary>
		public CheckBoxState[] CheckBoxStates
		{
			get { return checkBoxStates ?? noCheckBoxStates; }
		}

		public bool IsEmpty
		{
			get { return !isSet; }
		}

		public bool Equals(BetterListViewItemStateInfo other)
		{
			if (isSet != other.isSet || itemState != other.itemState || expandButtonState != other.expandButtonState)
				return false;

			CheckBoxState[] a = CheckBoxStates;
			CheckBoxState[] b = other.CheckBoxStates;

			if (a.Length != b.Length)
				return false;

			for (int i = 0; i < a.Length; i++)
				if (a[i] != b[i])
					return false;

			return true;
		}

		public override bool Equals(object obj)
		{
			return obj is BetterListViewItemStateInfo && Equals((BetterListViewItemStateInfo)obj);
		}

		public override int GetHashCode()
		{
			if (!isSet)
				return 0;

			int hash = ((int)itemState * 397) ^ (int)expandButtonState;

			foreach (CheckBoxState state in CheckBoxStates)
				hash = (hash * 31) ^ (int)state;

			return hash;
		}

		public static bool operator ==(BetterListViewItemStateInfo left, BetterListViewItemStateInfo right)
		{
			return left.Equals(right);
		}

		public static bool operator !=(BetterListViewItemStateInfo left, BetterListViewItemStateInfo right)
		{
			return !left.Equals(right);
		}

		public override string ToString()
		{
			return IsEmpty ? "Empty" : string.Format("{0}, {1}", itemState, expandButtonState);
		}
	}

	/// <summary>
	/// State information of a group: group state and expand button state.
	/// </summary>
	public struct BetterListViewGroupStateInfo : IEquatable<BetterListViewGroupStateInfo>
	{
		public static readonly BetterListViewGroupStateInfo Empty = new BetterListViewGroupStateInfo();

		private readonly BetterListViewGroupState groupState;
		private readonly BetterListViewGroupExpandButtonState expandButtonState;
		private readonly bool isSet;

		public BetterListViewGroupStateInfo(BetterListViewGroupState groupState, BetterListViewGroupExpandButtonState expandButtonState)
		{
			this.groupState = groupState;
			this.expandButtonState = expandButtonState;
			this.isSet = true;
		}

		public BetterListViewGroupState GroupState
		{
			get { return groupState; }
		}

		public BetterListViewGroupExpandButtonState ExpandButtonState
		{
			get { return expandButtonState; }
		}

		public bool IsEmpty
		{
			get { return !isSet; }
		}

		public bool Equals(BetterListViewGroupStateInfo other)
		{
			return isSet == other.isSet && groupState == other.groupState && expandButtonState == other.expandButtonState;
		}

		public override bool Equals(object obj)
		{
			return obj is BetterListViewGroupStateInfo && Equals((BetterListViewGroupStateInfo)obj);
		}

		public override int GetHashCode()
		{
			return isSet ? ((int)groupState * 397) ^ (int)expandButtonState : 0;
		}

		public static bool operator ==(BetterListViewGroupStateInfo left, BetterListViewGroupStateInfo right)
		{
			return left.Equals(right);
		}

		public static bool operator !=(BetterListViewGroupStateInfo left, BetterListViewGroupStateInfo right)
		{
			return !left.Equals(right);
		}

		public override string ToString()
		{
			return IsEmpty ? "Empty" : string.Format("{0}, {1}", groupState, expandButtonState);
		}
	}
}
