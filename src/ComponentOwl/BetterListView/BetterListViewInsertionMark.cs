using System;
using System.Drawing;

namespace ComponentOwl.BetterListView
{
	/// <summary>
	/// Where dropped items go relative to the target element.
	/// </summary>
	public enum BetterListViewDropPart
	{
		/// <summary>Before the target element.</summary>
		Before,
		/// <summary>After the target element.</summary>
		After,
		/// <summary>As the first child of the target element.</summary>
		Inside,
		/// <summary>On the target element itself (it is highlighted, no insertion mark is shown).</summary>
		On
	}

	/// <summary>
	/// Where the data of a drag and drop comes from.
	/// </summary>
	public enum BetterListViewDragDropType
	{
		/// <summary>Items of this control moved within it (item reorder).</summary>
		Reordering,
		/// <summary>Items of this control, not reordered.</summary>
		FromCurrentListView,
		/// <summary>Data from another control or application.</summary>
		FromExternalListView
	}

	/// <summary>
	/// How the drop target is shown while dragging.
	/// </summary>
	public enum BetterListViewDragDropDisplay
	{
		/// <summary>The control's setting applies (for an item: the control's ItemDropDisplay).</summary>
		Default,
		/// <summary>The target is not shown.</summary>
		None,
		/// <summary>The target item is highlighted.</summary>
		Highlight,
		/// <summary>An insertion mark shows where the items go.</summary>
		InsertionMark
	}

	/// <summary>
	/// Drop location: the address of the target element, the drop part relative to it and the item level that the
	/// dropped items get (-1 when not given). Offset moves the start of the insertion mark along its line.
	/// </summary>
	public struct BetterListViewInsertionLocation : IEquatable<BetterListViewInsertionLocation>
	{
		public static readonly BetterListViewInsertionLocation Empty = new BetterListViewInsertionLocation();

		private readonly BetterListViewAddress address;
		private readonly BetterListViewDropPart dropPart;
		private readonly int level;
		private readonly int offset;

		public BetterListViewInsertionLocation(BetterListViewAddress address, BetterListViewDropPart dropPart)
			: this(address, dropPart, -1, 0)
		{
		}

		public BetterListViewInsertionLocation(BetterListViewAddress address, BetterListViewDropPart dropPart, int level)
			: this(address, dropPart, level, 0)
		{
		}

		public BetterListViewInsertionLocation(BetterListViewAddress address, BetterListViewDropPart dropPart, int level, int offset)
		{
			this.address = address;
			this.dropPart = dropPart;
			this.level = level;
			this.offset = offset;
		}

		public BetterListViewAddress Address
		{
			get { return address; }
		}

		public BetterListViewDropPart DropPart
		{
			get { return dropPart; }
		}

		public int Level
		{
			get { return level; }
		}

		public int Offset
		{
			get { return offset; }
		}

		public bool IsEmpty
		{
			get { return address == null; }
		}

		public bool Equals(BetterListViewInsertionLocation other)
		{
			return Equals(address, other.address) && dropPart == other.dropPart && level == other.level && offset == other.offset;
		}

		public override bool Equals(object obj)
		{
			return obj is BetterListViewInsertionLocation && Equals((BetterListViewInsertionLocation)obj);
		}

		public override int GetHashCode()
		{
			return (address == null ? 0 : address.GetHashCode()) ^ ((int)dropPart << 8) ^ level;
		}

		public static bool operator ==(BetterListViewInsertionLocation left, BetterListViewInsertionLocation right)
		{
			return left.Equals(right);
		}

		public static bool operator !=(BetterListViewInsertionLocation left, BetterListViewInsertionLocation right)
		{
			return !left.Equals(right);
		}

		public override string ToString()
		{
			return IsEmpty ? "Empty" : string.Format("{0} {1} (level {2})", dropPart, address, level);
		}
	}

	/// <summary>
	/// Insertion mark shown while dragging items: its location, colour (empty for the control's colour) and
	/// whether the drop there is allowed (a disabled mark is drawn differently).
	/// </summary>
	public struct BetterListViewInsertionMark : IEquatable<BetterListViewInsertionMark>
	{
		/// <summary>Colour of an insertion mark when neither the mark nor the control sets one.</summary>
		public static readonly Color DefaultColor = SystemColors.HotTrack;

		/// <summary>No insertion mark; its colour is the default one.</summary>
		public static readonly BetterListViewInsertionMark Empty = new BetterListViewInsertionMark(BetterListViewInsertionLocation.Empty, DefaultColor, false);

		private readonly BetterListViewInsertionLocation insertionLocation;
		private readonly Color color;
		private readonly bool enabled;

		public BetterListViewInsertionMark(BetterListViewInsertionLocation insertionLocation, Color color, bool enabled)
		{
			this.insertionLocation = insertionLocation;
			this.color = color;
			this.enabled = enabled;
		}

		public BetterListViewInsertionLocation InsertionLocation
		{
			get { return insertionLocation; }
		}

		public Color Color
		{
			get { return color; }
		}

		public bool Enabled
		{
			get { return enabled; }
		}

		/// <summary>The mark is drawn at the far side of the target item (dropping after it).</summary>
		public bool ShowAfterItem
		{
			get { return insertionLocation.DropPart == BetterListViewDropPart.After; }
		}

		public bool IsEmpty
		{
			get { return insertionLocation.IsEmpty; }
		}

		public bool Equals(BetterListViewInsertionMark other)
		{
			return insertionLocation == other.insertionLocation && color == other.color && enabled == other.enabled;
		}

		public override bool Equals(object obj)
		{
			return obj is BetterListViewInsertionMark && Equals((BetterListViewInsertionMark)obj);
		}

		public override int GetHashCode()
		{
			return insertionLocation.GetHashCode() ^ color.GetHashCode() ^ (enabled ? 1 : 0);
		}

		public static bool operator ==(BetterListViewInsertionMark left, BetterListViewInsertionMark right)
		{
			return left.Equals(right);
		}

		public static bool operator !=(BetterListViewInsertionMark left, BetterListViewInsertionMark right)
		{
			return !left.Equals(right);
		}

		public override string ToString()
		{
			return IsEmpty ? "Empty" : insertionLocation.ToString();
		}
	}
}
