using System;
using System.Drawing;

namespace ComponentOwl.BetterListView
{
	/// <summary>
	/// Parts of the control and of its elements at a point (combined).
	/// </summary>
	[Flags]
	public enum BetterListViewHitTestLocations
	{
		None = 0,
		ColumnArea = 0x1,
		ContentArea = 0x2,
		ColumnHeader = 0x4,
		ColumnHeaderBorder = 0x8,
		ColumnHeaderImage = 0x10,
		ColumnHeaderText = 0x20,
		ColumnHeaderSortGlyph = 0x40,
		Item = 0x80,
		ItemExpandButton = 0x100,
		ItemImage = 0x200,
		ItemText = 0x400,
		ItemSelection = 0x800,
		SubItem = 0x1000,
		SubItemCheckBox = 0x2000,
		SubItemImage = 0x4000,
		SubItemText = 0x8000,
		Group = 0x10000,
		GroupExpandButton = 0x20000,
		GroupImage = 0x40000,
		GroupText = 0x80000
	}

	/// <summary>
	/// Where a point lies within the bounds of an element: Other for any point inside, with Bottom or Right when it
	/// lies in the lower or right half, and VCenter or HCenter when it lies in the middle band.
	/// </summary>
	[Flags]
	public enum BetterListViewHitPart
	{
		Undefined = 0,
		Other = 0x1,
		Top = 0x2,
		Bottom = 0x4,
		Right = 0x8,
		VCenter = 0x10,
		HCenter = 0x20
	}

	/// <summary>
	/// Result of a hit test: the elements at a point, where each was hit, and their visual states.
	/// ItemDisplay is the item displayed at the point; ItemSelection is the selectable item there.
	/// </summary>
	public struct BetterListViewHitTestInfo : IEquatable<BetterListViewHitTestInfo>
	{
		public static readonly BetterListViewHitTestInfo Empty = new BetterListViewHitTestInfo(
			Point.Empty, BetterListViewHitTestLocations.None,
			BetterListViewColumnHeaderStateInfo.Empty, BetterListViewItemStateInfo.Empty, BetterListViewGroupStateInfo.Empty,
			null, BetterListViewHitPart.Undefined, null, BetterListViewHitPart.Undefined, null, BetterListViewHitPart.Undefined,
			null, BetterListViewHitPart.Undefined, null, BetterListViewHitPart.Undefined);

		private readonly Point location;
		private readonly BetterListViewHitTestLocations locations;
		private readonly BetterListViewColumnHeaderStateInfo columnHeaderStateInfo;
		private readonly BetterListViewItemStateInfo itemStateInfo;
		private readonly BetterListViewGroupStateInfo groupStateInfo;
		private readonly BetterListViewColumnHeader columnHeader;
		private readonly BetterListViewHitPart columnHeaderPart;
		private readonly BetterListViewItem itemDisplay;
		private readonly BetterListViewHitPart itemPartDisplay;
		private readonly BetterListViewItem itemSelection;
		private readonly BetterListViewHitPart itemPartSelection;
		private readonly BetterListViewSubItem subItem;
		private readonly BetterListViewHitPart subItemPart;
		private readonly BetterListViewGroup group;
		private readonly BetterListViewHitPart groupPart;

		public BetterListViewHitTestInfo(
			Point location,
			BetterListViewHitTestLocations locations,
			BetterListViewColumnHeaderStateInfo columnHeaderStateInfo,
			BetterListViewItemStateInfo itemStateInfo,
			BetterListViewGroupStateInfo groupStateInfo,
			BetterListViewColumnHeader columnHeader,
			BetterListViewHitPart columnHeaderPart,
			BetterListViewItem itemDisplay,
			BetterListViewHitPart itemPartDisplay,
			BetterListViewItem itemSelection,
			BetterListViewHitPart itemPartSelection,
			BetterListViewSubItem subItem,
			BetterListViewHitPart subItemPart,
			BetterListViewGroup group,
			BetterListViewHitPart groupPart)
		{
			this.location = location;
			this.locations = locations;
			this.columnHeaderStateInfo = columnHeaderStateInfo;
			this.itemStateInfo = itemStateInfo;
			this.groupStateInfo = groupStateInfo;
			this.columnHeader = columnHeader;
			this.columnHeaderPart = columnHeaderPart;
			this.itemDisplay = itemDisplay;
			this.itemPartDisplay = itemPartDisplay;
			this.itemSelection = itemSelection;
			this.itemPartSelection = itemPartSelection;
			this.subItem = subItem;
			this.subItemPart = subItemPart;
			this.group = group;
			this.groupPart = groupPart;
		}

		public BetterListViewHitTestLocations Locations
		{
			get { return locations; }
		}

		public BetterListViewColumnHeaderStateInfo ColumnHeaderStateInfo
		{
			get { return columnHeaderStateInfo; }
		}

		public BetterListViewItemStateInfo ItemStateInfo
		{
			get { return itemStateInfo; }
		}

		public BetterListViewGroupStateInfo GroupStateInfo
		{
			get { return groupStateInfo; }
		}

		public BetterListViewColumnHeader ColumnHeader
		{
			get { return columnHeader; }
		}

		public BetterListViewHitPart ColumnHeaderPart
		{
			get { return columnHeaderPart; }
		}

		public BetterListViewItem ItemDisplay
		{
			get { return itemDisplay; }
		}

		public BetterListViewHitPart ItemPartDisplay
		{
			get { return itemPartDisplay; }
		}

		public BetterListViewItem ItemSelection
		{
			get { return itemSelection; }
		}

		public BetterListViewHitPart ItemPartSelection
		{
			get { return itemPartSelection; }
		}

		public BetterListViewSubItem SubItem
		{
			get { return subItem; }
		}

		public BetterListViewHitPart SubItemPart
		{
			get { return subItemPart; }
		}

		public BetterListViewGroup Group
		{
			get { return group; }
		}

		public BetterListViewHitPart GroupPart
		{
			get { return groupPart; }
		}

		/// <summary>True when nothing was hit.</summary>
		public bool IsEmpty
		{
			get
			{
				return locations == BetterListViewHitTestLocations.None && columnHeader == null && itemDisplay == null &&
					itemSelection == null && subItem == null && group == null;
			}
		}

		/// <summary>
		/// Two results are equal when they hit the same elements in the same locations and states; the point and the
		/// HitPart of each element (which third of it the point is in) are left out, so moving within one is no change.
		/// </summary>
		public bool Equals(BetterListViewHitTestInfo other)
		{
			return locations == other.locations &&
				ReferenceEquals(columnHeader, other.columnHeader) &&
				ReferenceEquals(itemDisplay, other.itemDisplay) &&
				ReferenceEquals(itemSelection, other.itemSelection) &&
				ReferenceEquals(subItem, other.subItem) &&
				ReferenceEquals(group, other.group) &&
				Equals(columnHeaderStateInfo, other.columnHeaderStateInfo) &&
				Equals(itemStateInfo, other.itemStateInfo) &&
				Equals(groupStateInfo, other.groupStateInfo);
		}

		public override bool Equals(object obj)
		{
			return obj is BetterListViewHitTestInfo && Equals((BetterListViewHitTestInfo)obj);
		}

		public override int GetHashCode()
		{
			return (int)locations ^ (itemDisplay == null ? 0 : itemDisplay.GetHashCode()) ^ (columnHeader == null ? 0 : columnHeader.GetHashCode());
		}

		public static bool operator ==(BetterListViewHitTestInfo left, BetterListViewHitTestInfo right)
		{
			return left.Equals(right);
		}

		public static bool operator !=(BetterListViewHitTestInfo left, BetterListViewHitTestInfo right)
		{
			return !left.Equals(right);
		}

		public override string ToString()
		{
			return string.Format("{0} at {1}", locations, location);
		}
	}
}
