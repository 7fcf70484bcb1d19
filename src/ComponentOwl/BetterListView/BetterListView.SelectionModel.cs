using System;
using System.Collections.Generic;
using System.Text;
using ComponentOwl.BetterListView.Collections;

namespace ComponentOwl.BetterListView
{
	/// <summary>
	/// What caused a selection or focus change.
	/// </summary>
	public enum BetterListViewSelectionChangeMode
	{
		Undefined = 0,
		UserCode,
		Keyboard,
		MouseButton,
		MouseDragSelection,
		MouseDragSelectionEnd,
		DragDrop,
		Collapse,
		DataBinding,
		PropertyChanged
	}

	/// <summary>
	/// Direction of keyboard navigation from the focused element.
	/// </summary>
	public enum BetterListViewTargetElement
	{
		Up,
		Down,
		Left,
		Right,
		PageUp,
		PageDown,
		Home,
		End
	}

	/// <summary>
	/// How a selection change applies to the target element (ApplySelectionChange).
	/// </summary>
	[Flags]
	internal enum SelectionFlags
	{
		/// <summary>Move the focus to the element.</summary>
		UpdateFocus = 1,
		/// <summary>The new selection replaces the old one.</summary>
		Replace = 2,
		/// <summary>The change covers the elements from the anchor to the element.</summary>
		Range = 4,
		/// <summary>The element is added to the selection.</summary>
		Add = 8,
		/// <summary>The element is removed from the selection.</summary>
		Remove = 16,
		/// <summary>The element becomes the anchor of later range selections.</summary>
		SetAnchor = 32,
		/// <summary>The text typed for keyboard search starts over.</summary>
		ResetSearch = 64
	}

	/// <summary>
	/// Inclusive range of indices (of visible columns, groups or items), or empty.
	/// </summary>
	public struct AnchorState : IEquatable<AnchorState>
	{
		public static readonly AnchorState Empty = new AnchorState();

		private readonly int start;
		private readonly int end;
		private readonly bool isSet;

		public AnchorState(int start, int end)
		{
			this.start = Math.Min(start, end);
			this.end = Math.Max(start, end);
			this.isSet = true;
		}

		public int Start
		{
			get { return start; }
		}

		public int End
		{
			get { return end; }
		}

		/// <summary>Number of indices in the range.</summary>
		public int Count
		{
			get { return isSet ? end - start + 1 : 0; }
		}

		public bool IsEmpty
		{
			get { return !isSet; }
		}

		public bool Equals(AnchorState other)
		{
			return isSet == other.isSet && start == other.start && end == other.end;
		}

		public override bool Equals(object obj)
		{
			return obj is AnchorState && Equals((AnchorState)obj);
		}

		public override int GetHashCode()
		{
			return isSet ? (start * 397) ^ end : -1;
		}

		public override string ToString()
		{
			return isSet ? string.Format("{0}..{1}", start, end) : "Empty";
		}
	}

	/// <summary>
	/// The element that has the focus: a group, or an item with the index of its focused column
	/// (0 for the item itself, -1 for a group).
	/// </summary>
	internal struct SelectionTarget : IEquatable<SelectionTarget>
	{
		public static readonly SelectionTarget Empty = new SelectionTarget();

		private readonly BetterListViewElementBase element;
		private readonly int columnIndex;

		public SelectionTarget(BetterListViewItem item, int columnIndex)
		{
			this.element = item;
			this.columnIndex = columnIndex;
		}

		public SelectionTarget(BetterListViewGroup group)
		{
			this.element = group;
			this.columnIndex = -1;
		}

		public BetterListViewElementBase Element
		{
			get { return element; }
		}

		public int ColumnIndex
		{
			get { return columnIndex; }
		}

		public bool IsEmpty
		{
			get { return element == null; }
		}

		public bool Equals(SelectionTarget other)
		{
			return ReferenceEquals(element, other.element) && columnIndex == other.columnIndex;
		}

		public override bool Equals(object obj)
		{
			return obj is SelectionTarget && Equals((SelectionTarget)obj);
		}

		public override int GetHashCode()
		{
			return (element == null ? 0 : element.GetHashCode()) ^ columnIndex;
		}

		public static bool operator ==(SelectionTarget left, SelectionTarget right)
		{
			return left.Equals(right);
		}

		public static bool operator !=(SelectionTarget left, SelectionTarget right)
		{
			return !left.Equals(right);
		}

		public override string ToString()
		{
			return IsEmpty ? "Empty" : string.Format("{0} [{1}]", element, columnIndex);
		}
	}

	/// <summary>
	/// Selected items with the address each had when it was selected (the address reports where a removed item was).
	/// </summary>
	internal sealed class SelectionItemMap : Dictionary<BetterListViewItem, BetterListViewAddress>
	{
		public SelectionItemMap(IEnumerable<BetterListViewItem> items)
		{
			foreach (BetterListViewItem item in items)
			{
				if (item != null && !ContainsKey(item))
				{
					Add(item, item.Address);
				}
			}
		}

		/// <summary>The selected items (an ICollection, so callers can test Contains).</summary>
		public new ICollection<BetterListViewItem> Keys
		{
			get { return base.Keys; }
		}

		/// <summary>True when both maps hold the same items.</summary>
		public bool EqualsContent(SelectionItemMap other)
		{
			if (other == null || other.Count != Count)
			{
				return false;
			}

			foreach (BetterListViewItem item in Keys)
			{
				if (!other.ContainsKey(item))
				{
					return false;
				}
			}

			return true;
		}

		public string ToString(bool multiline)
		{
			StringBuilder builder = new StringBuilder();

			foreach (KeyValuePair<BetterListViewItem, BetterListViewAddress> pair in this)
			{
				if (builder.Length != 0)
				{
					builder.Append(multiline ? Environment.NewLine : ", ");
				}

				builder.Append(pair.Key).Append(" @ ").Append(pair.Value);
			}

			return builder.ToString();
		}
	}

	/// <summary>
	/// The selection of the control: the selected items (with their addresses), the groups whose items are all
	/// selected, and the anchor of range selections. A value: SetSelection compares the old and new snapshot.
	/// </summary>
	internal struct SelectionSnapshot : IEquatable<SelectionSnapshot>
	{
		public static readonly SelectionSnapshot Empty = new SelectionSnapshot(new BetterListViewGroup[0], new BetterListViewItem[0], null);

		private ReadOnlySet<BetterListViewGroup> groups;
		private SelectionItemMap items;

		public SelectionSnapshot(IEnumerable<BetterListViewGroup> groups, IEnumerable<BetterListViewItem> items, BetterListViewElementBase anchor)
			: this()
		{
			SetItems(groups, items);
			Anchor = anchor;
		}

		/// <summary>Groups whose items are all selected.</summary>
		public ReadOnlySet<BetterListViewGroup> Groups
		{
			get { return groups; }
		}

		/// <summary>Selected items and their addresses.</summary>
		public SelectionItemMap Items
		{
			get { return items; }
		}

		/// <summary>Element from which range selections (Shift) start.</summary>
		public BetterListViewElementBase Anchor { get; set; }

		public bool IsEmpty
		{
			get { return items.Count == 0 && groups.Count == 0 && Anchor == null; }
		}

		/// <summary>Replaces the selected groups and items.</summary>
		public void SetItems(IEnumerable<BetterListViewGroup> groups, IEnumerable<BetterListViewItem> items)
		{
			this.groups = new ReadOnlySet<BetterListViewGroup>(groups);
			this.items = new SelectionItemMap(items);
		}

		public bool Equals(SelectionSnapshot other)
		{
			if (!ReferenceEquals(Anchor, other.Anchor))
			{
				return false;
			}

			if (ReferenceEquals(items, other.items) && ReferenceEquals(groups, other.groups))
			{
				return true;
			}

			if (items == null || other.items == null || groups == null || other.groups == null)
			{
				return false;
			}

			return items.EqualsContent(other.items) && groups.EqualsContent(other.groups);
		}

		public override bool Equals(object obj)
		{
			return obj is SelectionSnapshot && Equals((SelectionSnapshot)obj);
		}

		public override int GetHashCode()
		{
			return (items == null ? 0 : items.Count) ^ (groups == null ? 0 : groups.Count << 16);
		}

		public static bool operator ==(SelectionSnapshot left, SelectionSnapshot right)
		{
			return left.Equals(right);
		}

		public static bool operator !=(SelectionSnapshot left, SelectionSnapshot right)
		{
			return !left.Equals(right);
		}
	}
}
