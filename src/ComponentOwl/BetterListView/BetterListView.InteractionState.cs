using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace ComponentOwl.BetterListView
{
	/// <summary>
	/// What the user is doing with the control at the moment: the base state of <see cref="InteractionState"/>.
	/// The "Before" states are entered when a mouse button or key goes down and wait for its release.
	/// </summary>
	internal enum BetterListViewState
	{
		Normal = 0,
		ColumnBeforeClick,
		ColumnBeforeResize,
		ColumnResize,
		ColumnReorder,
		GroupBeforeExpand,
		GroupBeforeSelection,
		ItemBeforeCheckKeyboard,
		ItemBeforeCheckMouse,
		ItemBeforeDrag,
		ItemDrag,
		ItemBeforeExpand,
		ItemBeforeLabelEdit,
		ItemBeforeSelection,
		ItemSelection,
		LabelEditInit,
		LabelEdit
	}

	/// <summary>
	/// The control's interaction state (its SelectionState property): the base state and the data of each
	/// kind of interaction. It is a value: callers copy it, change the copy and commit it with SetSelectionState,
	/// which compares the old and new values to repaint what changed.
	/// </summary>
	internal struct InteractionState : IEquatable<InteractionState>
	{
		public static readonly InteractionState Empty = new InteractionState
		{
			State = BetterListViewState.Normal,
			ColumnReorder = ColumnReorderState.Empty,
			ColumnResize = ColumnResizeState.Empty,
			CheckBox = CheckBoxToggleState.Empty,
			DragControllerState = ItemGroupDragState.Empty,
			DragSelection = global::SelectionState.Empty,
			ItemEdit = EditContext.Empty
		};

		public BetterListViewState State { get; set; }

		/// <summary>Column header pressed (ColumnBeforeClick) and then dragged to a new position (ColumnReorder).</summary>
		public ColumnReorderState ColumnReorder { get; set; }

		/// <summary>Column header border pressed (ColumnBeforeResize) and dragged (ColumnResize).</summary>
		public ColumnResizeState ColumnResize { get; set; }

		/// <summary>Check box toggle waiting for the release of the mouse button or the Space key.</summary>
		public CheckBoxToggleState CheckBox { get; set; }

		/// <summary>Items dragged from this control or dragged over it.</summary>
		public ItemGroupDragState DragControllerState { get; set; }

		/// <summary>Item selection by mouse: the click location and the selection when the button went down.</summary>
		public global::SelectionState DragSelection { get; set; }

		/// <summary>Label edit in progress.</summary>
		public EditContext ItemEdit { get; set; }

		/// <summary>The mouse button press that started the current state also gave the control the focus,
		/// so a label edit is not started by that click unless LabelEditActivation has ClickThrough.</summary>
		public bool GotFocusOnClick { get; set; }

		/// <summary>Names of the interaction parts that hold data, for diagnostics.</summary>
		public string Info
		{
			get
			{
				List<string> parts = new List<string>();
				if (!ColumnReorder.IsEmpty) parts.Add("ColumnReorder");
				if (!ColumnResize.IsEmpty) parts.Add("ColumnResize");
				if (!CheckBox.IsEmpty) parts.Add("CheckBox");
				if (!DragControllerState.IsEmpty) parts.Add("Drag");
				if (!DragSelection.IsEmpty) parts.Add("DragSelection");
				if (!ItemEdit.IsEmpty) parts.Add("ItemEdit");
				return parts.Count == 0 ? "None" : string.Join(", ", parts.ToArray());
			}
		}

		public bool Equals(InteractionState other)
		{
			return State == other.State &&
				GotFocusOnClick == other.GotFocusOnClick &&
				ColumnReorder.Equals(other.ColumnReorder) &&
				ColumnResize.Equals(other.ColumnResize) &&
				CheckBox.Equals(other.CheckBox) &&
				DragControllerState.Equals(other.DragControllerState) &&
				DragSelection.Equals(other.DragSelection) &&
				ItemEdit.Equals(other.ItemEdit);
		}

		public override bool Equals(object obj)
		{
			return obj is InteractionState && Equals((InteractionState)obj);
		}

		public override int GetHashCode()
		{
			return (int)State ^ ColumnReorder.GetHashCode() ^ ColumnResize.GetHashCode() ^ ItemEdit.GetHashCode();
		}

		public static bool operator ==(InteractionState left, InteractionState right)
		{
			return left.Equals(right);
		}

		public static bool operator !=(InteractionState left, InteractionState right)
		{
			return !left.Equals(right);
		}

		public override string ToString()
		{
			return State + " (" + Info + ")";
		}
	}

	/// <summary>
	/// A column header pressed with the mouse and possibly dragged to another position.
	/// Owns the image of the dragged header, drawn under the mouse while reordering.
	/// </summary>
	internal struct ColumnReorderState : IDisposable
	{
		public static readonly ColumnReorderState Empty = new ColumnReorderState();

		public ColumnReorderState(BetterListViewColumnHeader columnHeader, MouseButtons button, Point startLocation, int scrollPositionHorizontal)
			: this()
		{
			ColumnHeader = columnHeader;
			Button = button;
			StartLocation = startLocation;
			ScrollPositionHorizontal = scrollPositionHorizontal;
			TargetIndex = columnHeader.Index;
		}

		public BetterListViewColumnHeader ColumnHeader { get; set; }

		/// <summary>Mouse button that pressed the header.</summary>
		public MouseButtons Button { get; set; }

		/// <summary>Mouse location (client coordinates) where the header was pressed.</summary>
		public Point StartLocation { get; set; }

		/// <summary>Horizontal scroll position when the header was pressed.</summary>
		public int ScrollPositionHorizontal { get; set; }

		/// <summary>Image of the dragged header.</summary>
		public Bitmap ColumnImage { get; set; }

		/// <summary>Index where the header would be dropped.</summary>
		public int TargetIndex { get; set; }

		public bool IsEmpty
		{
			get { return ColumnHeader == null; }
		}

		public void Dispose()
		{
			if (ColumnImage != null)
			{
				ColumnImage.Dispose();
				ColumnImage = null;
			}
		}
	}

	/// <summary>
	/// A column header border pressed with the mouse and dragged to change the column width.
	/// </summary>
	internal struct ColumnResizeState
	{
		public static readonly ColumnResizeState Empty = new ColumnResizeState();

		public ColumnResizeState(BetterListViewColumnHeader columnHeader, MouseButtons button, Point startLocation, int startWidth)
			: this()
		{
			ColumnHeader = columnHeader;
			Button = button;
			StartLocation = startLocation;
			StartWidth = startWidth;
			Width = startWidth;
		}

		public BetterListViewColumnHeader ColumnHeader { get; set; }

		/// <summary>Mouse button that pressed the border.</summary>
		public MouseButtons Button { get; set; }

		/// <summary>Mouse location (client coordinates) where the border was pressed.</summary>
		public Point StartLocation { get; set; }

		public int StartWidth { get; set; }

		/// <summary>Column width that follows the mouse.</summary>
		public int Width { get; set; }

		/// <summary>The width has already been applied to the column while dragging, so the release
		/// does not apply it again and no guide line is drawn.</summary>
		public bool Resized { get; set; }

		public bool IsEmpty
		{
			get { return ColumnHeader == null; }
		}
	}

	/// <summary>
	/// A check box toggle waiting for the release of the mouse button or the Space key: the sub-item whose check box
	/// is toggled and the items whose check state changes with it.
	/// </summary>
	internal struct CheckBoxToggleState
	{
		public static readonly CheckBoxToggleState Empty = new CheckBoxToggleState();

		public CheckBoxToggleState(BetterListViewSubItem subItem, BetterListViewReadOnlyItemSet items)
			: this()
		{
			SubItem = subItem;
			Items = items;
		}

		public BetterListViewSubItem SubItem { get; set; }

		public BetterListViewReadOnlyItemSet Items { get; set; }

		public bool IsEmpty
		{
			get { return SubItem == null; }
		}
	}

	/// <summary>
	/// Items dragged by drag and drop: where they come from, the dragged items and the element under the mouse
	/// (auto-expand of items and groups waits while it stays the same). StartItem and BoundsStartingPosition hold
	/// the item pressed before the drag starts and its bounds at that time.
	/// </summary>
	internal struct ItemGroupDragState
	{
		public static readonly ItemGroupDragState Empty = new ItemGroupDragState();

		public ItemGroupDragState(BetterListViewDragDropType dragType, BetterListViewItemCollection items)
			: this(dragType, items, null)
		{
		}

		public ItemGroupDragState(BetterListViewDragDropType dragType, BetterListViewItemCollection items, BetterListViewElementBase hitElement)
			: this()
		{
			DragType = dragType;
			Items = items;
			HitElement = hitElement;
		}

		public ItemGroupDragState(BetterListViewItem startItem, Rectangle boundsStartingPosition, BetterListViewItemCollection items)
			: this(BetterListViewDragDropType.FromCurrentListView, items, null)
		{
			StartItem = startItem;
			BoundsStartingPosition = boundsStartingPosition;
		}

		public BetterListViewDragDropType DragType { get; set; }

		public BetterListViewItemCollection Items { get; set; }

		public BetterListViewElementBase HitElement { get; set; }

		public BetterListViewItem StartItem { get; set; }

		public Rectangle BoundsStartingPosition { get; set; }

		public bool IsEmpty
		{
			get { return Items == null; }
		}
	}

	/// <summary>
	/// A label edit: the edited sub-item and the control that edits it.
	/// </summary>
	internal struct EditContext
	{
		public static readonly EditContext Empty = new EditContext();

		public EditContext(BetterListViewSubItem subItem, IBetterListViewEmbeddedControl embeddedControl)
			: this()
		{
			SubItem = subItem;
			EmbeddedControl = embeddedControl;
		}

		public BetterListViewSubItem SubItem { get; set; }

		public IBetterListViewEmbeddedControl EmbeddedControl { get; set; }

		/// <summary>Text in the editor, or null before the editor exists.</summary>
		public string Value
		{
			get { return EmbeddedControl != null ? EmbeddedControl.LabelText : null; }
		}

		public bool IsEmpty
		{
			get { return SubItem == null; }
		}
	}
}

/// <summary>
/// Item selection by mouse: where the button went down (with the scroll offset of that moment, so the drag
/// rectangle stays fixed to the content while scrolling), the items selected at that time and how a drag
/// rectangle combines with them (Invert with Control, Add with Shift). SelectedItems and DeselectedItems hold
/// the items whose selection the pending click changes, FocusedItemOld and FocusedItemNew the focus change.
/// </summary>
internal struct SelectionState
{
	public static readonly SelectionState Empty = new SelectionState();

	public SelectionState(System.Drawing.Point startLocation, System.Drawing.Point startScrollOffset, ComponentOwl.BetterListView.BetterListViewReadOnlyItemSet initialItems, bool invert, bool add)
		: this()
	{
		StartLocation = startLocation;
		StartScrollOffset = startScrollOffset;
		InitialItems = initialItems;
		Invert = invert;
		Add = add;
		SelectedItems = new ComponentOwl.BetterListView.BetterListViewReadOnlyItemSet();
		DeselectedItems = new ComponentOwl.BetterListView.BetterListViewReadOnlyItemSet();
	}

	public System.Drawing.Point StartLocation { get; set; }

	public System.Drawing.Point StartScrollOffset { get; set; }

	public ComponentOwl.BetterListView.BetterListViewReadOnlyItemSet InitialItems { get; set; }

	public bool Invert { get; set; }

	public bool Add { get; set; }

	public ComponentOwl.BetterListView.SelectionFlags SelectAction { get; set; }

	public ComponentOwl.BetterListView.BetterListViewSelectionChangeMode SelectReason { get; set; }

	public ComponentOwl.BetterListView.BetterListViewReadOnlyItemSet SelectedItems { get; set; }

	public ComponentOwl.BetterListView.BetterListViewReadOnlyItemSet DeselectedItems { get; set; }

	public ComponentOwl.BetterListView.BetterListViewItem FocusedItemOld { get; set; }

	public ComponentOwl.BetterListView.BetterListViewItem FocusedItemNew { get; set; }

	public bool IsEmpty
	{
		get { return InitialItems == null; }
	}
}
