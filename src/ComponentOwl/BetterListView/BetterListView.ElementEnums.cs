using System;

/// <summary>
/// Layout state of an element (item, group or column header) in its control.
/// An element starts in NeedsMeasure; Measure and Arrange bring it to NeedsLayout (it has bounds in
/// the current layout); Display and Hide move it between NeedsLayout and Displayed as it enters and
/// leaves the visible range. ClearDirty and MarkDirty send it back to NeedsMeasure.
/// </summary>
internal enum ElementState
{
	/// <summary>The element has to be measured before it is laid out.</summary>
	NeedsMeasure,

	/// <summary>The element has its size but no place in the layout yet.</summary>
	Measured,

	/// <summary>The element is measured and placed, but not in the visible range.</summary>
	NeedsLayout,

	/// <summary>The element is measured, placed and in the visible range.</summary>
	Displayed
}

namespace ComponentOwl.BetterListView
{
	/// <summary>
	/// Change of an element's layout state (see <see cref="IBetterListViewStateElement.SetState"/>).
	/// </summary>
	internal enum BetterListViewElementState
	{
		/// <summary>The measured data are stale: measure again.</summary>
		ClearDirty,

		/// <summary>The element (newly) belongs to a control: measure it.</summary>
		MarkDirty,

		/// <summary>The element has been measured and placed (by measuring in place).</summary>
		Measure,

		/// <summary>The element has been measured and placed (by the layout pass).</summary>
		Arrange,

		/// <summary>The element entered the visible range.</summary>
		Display,

		/// <summary>The element left the visible range.</summary>
		Hide
	}

	/// <summary>
	/// Kind of an element's property change reported to the control.
	/// </summary>
	internal enum ElementPropertyKind
	{
		/// <summary>Only the element needs repainting.</summary>
		Draw,

		/// <summary>The check state of an item changed.</summary>
		ItemChecked,

		/// <summary>An item or group was collapsed or expanded.</summary>
		ItemCollapsed,

		/// <summary>Text of a sub-item (or column header) changed.</summary>
		SubItemText2,

		/// <summary>Sort key of a sub-item or column header changed.</summary>
		SortKey,

		/// <summary>An item moved to another group.</summary>
		GroupChanged,

		/// <summary>A property of an item that affects its layout changed.</summary>
		ItemStyle,

		/// <summary>The whole control needs repainting.</summary>
		VisualOnly,

		/// <summary>Size of the element changed.</summary>
		MeasureChanged,

		/// <summary>Image, image index or image key changed (the old value is passed).</summary>
		ImageChanged,

		/// <summary>The element has to be measured again.</summary>
		MeasureElements,

		/// <summary>The layout of the control changed.</summary>
		LayoutChanged,

		/// <summary>A title (group header) changed.</summary>
		ItemTitle
	}

	/// <summary>Check box shown by an item or sub-item.</summary>
	public enum BetterListViewCheckBoxAppearance
	{
		/// <summary>A check box (three states where the control allows them).</summary>
		CheckBox,

		/// <summary>The check box is drawn but cannot be checked.</summary>
		None,

		/// <summary>No check box is drawn.</summary>
		Hide
	}

	/// <summary>Check boxes of the control.</summary>
	public enum BetterListViewCheckBoxes
	{
		Hide,
		TwoState,
		ThreeState
	}

	/// <summary>Behaviour and look of a column header.</summary>
	public enum BetterListViewColumnHeaderStyle
	{
		/// <summary>The header is drawn but does not react to clicks.</summary>
		None,

		/// <summary>The header is not shown.</summary>
		Hidden,

		/// <summary>The header can be clicked.</summary>
		Clickable,

		/// <summary>A click sorts by the column.</summary>
		Sortable,

		/// <summary>A click sorts by the column; a click on a descending column removes its sorting.</summary>
		Unsortable
	}

	/// <summary>What determines the width of an auto-resized column.</summary>
	[Flags]
	public enum BetterListViewColumnHeaderAutoResizeStyle
	{
		None = 0,
		HeaderSize = 1,
		ColumnContent = 2
	}

	/// <summary>When column headers are shown.</summary>
	public enum BetterListViewColumnHeaderDisplayMode
	{
		/// <summary>In Details view only.</summary>
		ShowDetails,

		/// <summary>Never.</summary>
		NeverShow
	}

	/// <summary>Origin of a column width change.</summary>
	public enum BetterListViewColumnWidthChangeSource
	{
		Code,
		UserInterface,
		ResizeMouse
	}

	/// <summary>How group headers react to the mouse and keyboard.</summary>
	[Flags]
	public enum BetterListViewGroupHeaderBehavior
	{
		MouseHighlight = 1,
		MouseFocus = 2,
		MouseSelect = 4,
		KeyboardFocus = 8,
		KeyboardSelectAndFocus = 16 | KeyboardFocus,
		All = MouseHighlight | MouseFocus | MouseSelect | KeyboardSelectAndFocus
	}

	/// <summary>What activated an item.</summary>
	public enum BetterListViewItemActivationSource
	{
		Mouse,
		Keyboard,
		Accessibility
	}

	/// <summary>Whether items can be reordered by drag and drop.</summary>
	public enum BetterListViewItemReorderMode
	{
		Disabled,
		Enabled,

		/// <summary>The ItemReorder handler moves the items.</summary>
		Custom
	}

	/// <summary>Options of item reordering.</summary>
	[Flags]
	public enum BetterListViewItemReorderOptions
	{
		None = 0,

		/// <summary>Items may be dropped inside another item, becoming its children.</summary>
		AllowCreateChild = 1,

		/// <summary>Dragged items with children are collapsed.</summary>
		AutoCollapse = 2,

		/// <summary>Items keep their groups.</summary>
		KeepGroups = 4,

		/// <summary>Moved items keep their child items under them.</summary>
		KeepItemHierarchy = 8,

		/// <summary>Items move only among their siblings.</summary>
		SameParentOnly = 16
	}

	/// <summary>Reasons why an item reorder is not allowed.</summary>
	[Flags]
	public enum BetterListViewItemReorderInvalidationReasons
	{
		None = 0,
		NoSourceItems = 1,
		NotTopLevel = 2,
		AnotherGroup = 4,
		NotSameParent = 8,
		PutInItself = 16
	}

	/// <summary>Whether sub-items take focus.</summary>
	public enum BetterListViewSubItemFocusBehavior
	{
		None,

		/// <summary>Items that allow selecting their children focus sub-items.</summary>
		Auto,

		All
	}

	/// <summary>Sort order of a column.</summary>
	public enum BetterListViewSortOrder
	{
		/// <summary>The column is not sorted.</summary>
		None,
		Ascending,
		Descending
	}

	/// <summary>What items are sorted by in a column.</summary>
	public enum BetterListViewSortKey
	{
		/// <summary>The column does not sort.</summary>
		Undefined,

		/// <summary>The sub-items' text.</summary>
		Text
	}
}
