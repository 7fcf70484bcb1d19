using System;
using System.Drawing;

namespace ComponentOwl.BetterListView
{
	/// <summary>
	/// Data of DrawBackground: the content area and, when a sorted column is highlighted, that
	/// column's bounds.
	/// </summary>
	public class BetterListViewDrawBackgroundEventArgs : EventArgs
	{
		public BetterListViewDrawBackgroundEventArgs(Graphics graphics, Rectangle bounds, BetterListViewColumnHeaderBounds columnHeaderBounds)
		{
			Graphics = graphics;
			Bounds = bounds;
			ColumnHeaderBounds = columnHeaderBounds;
			// Only a highlighted sorted column has bounds to draw.
			DrawSortedColumn = columnHeaderBounds != null;
		}

		public Graphics Graphics { get; }

		public Rectangle Bounds { get; }

		/// <summary>
		/// Bounds of the highlighted sorted column, or null.
		/// </summary>
		public BetterListViewColumnHeaderBounds ColumnHeaderBounds { get; }

		public bool DrawSortedColumn { get; set; }
	}

	public class BetterListViewDrawColumnHeaderEventArgs : EventArgs
	{
		public BetterListViewDrawColumnHeaderEventArgs(Graphics graphics, BetterListViewColumnHeader columnHeader, BetterListViewColumnHeaderBounds columnHeaderBounds, BetterListViewColumnHeaderStateInfo columnHeaderStateInfo)
		{
			Graphics = graphics;
			ColumnHeader = columnHeader;
			ColumnHeaderBounds = columnHeaderBounds;
			ColumnHeaderStateInfo = columnHeaderStateInfo;
		}

		public Graphics Graphics { get; }

		public BetterListViewColumnHeader ColumnHeader { get; }

		public BetterListViewColumnHeaderBounds ColumnHeaderBounds { get; }

		public BetterListViewColumnHeaderStateInfo ColumnHeaderStateInfo { get; }
	}

	/// <summary>
	/// The header background is drawn from the same data as the header.
	/// </summary>
	public class BetterListViewDrawColumnHeaderBackgroundEventArgs : BetterListViewDrawColumnHeaderEventArgs
	{
		public BetterListViewDrawColumnHeaderBackgroundEventArgs(Graphics graphics, BetterListViewColumnHeader columnHeader, BetterListViewColumnHeaderBounds columnHeaderBounds, BetterListViewColumnHeaderStateInfo columnHeaderStateInfo)
			: base(graphics, columnHeader, columnHeaderBounds, columnHeaderStateInfo)
		{
		}
	}

	public class BetterListViewDrawDragSelectionEventArgs : EventArgs
	{
		public BetterListViewDrawDragSelectionEventArgs(Graphics graphics, Rectangle selectionRectangle)
		{
			Graphics = graphics;
			SelectionRectangle = selectionRectangle;
		}

		public Graphics Graphics { get; }

		public Rectangle SelectionRectangle { get; }
	}

	public class BetterListViewDrawGroupBackgroundEventArgs : EventArgs
	{
		public BetterListViewDrawGroupBackgroundEventArgs(Graphics graphics, BetterListViewGroup group, BetterListViewGroupBounds groupBounds)
		{
			Graphics = graphics;
			Group = group;
			GroupBounds = groupBounds;
		}

		public Graphics Graphics { get; }

		public BetterListViewGroup Group { get; }

		public BetterListViewGroupBounds GroupBounds { get; }
	}

	public class BetterListViewDrawGroupEventArgs : BetterListViewDrawGroupBackgroundEventArgs
	{
		public BetterListViewDrawGroupEventArgs(Graphics graphics, BetterListViewGroup group, BetterListViewGroupBounds groupBounds, BetterListViewGroupStateInfo groupStateInfo)
			: base(graphics, group, groupBounds)
		{
			GroupStateInfo = groupStateInfo;
		}

		public BetterListViewGroupStateInfo GroupStateInfo { get; }
	}

	public class BetterListViewDrawInsertionMarkEventArgs : EventArgs
	{
		public BetterListViewDrawInsertionMarkEventArgs(Graphics graphics, BetterListViewInsertionLocation insertionLocation, Point location, int length, bool isHorizontal, Color color, bool isEnabled)
		{
			Graphics = graphics;
			InsertionLocation = insertionLocation;
			Location = location;
			Length = length;
			IsHorizontal = isHorizontal;
			Color = color;
			IsEnabled = isEnabled;
		}

		public Graphics Graphics { get; }

		/// <summary>
		/// Drop location the mark stands for.
		/// </summary>
		public BetterListViewInsertionLocation InsertionLocation { get; }

		/// <summary>
		/// Start point of the mark's line.
		/// </summary>
		public Point Location { get; }

		public int Length { get; }

		public bool IsHorizontal { get; }

		public Color Color { get; }

		public bool IsEnabled { get; }
	}

	public class BetterListViewDrawItemBackgroundEventArgs : EventArgs
	{
		public BetterListViewDrawItemBackgroundEventArgs(Graphics graphics, BetterListViewItem item, BetterListViewItemBounds itemBounds)
		{
			Graphics = graphics;
			Item = item;
			ItemBounds = itemBounds;
		}

		public Graphics Graphics { get; }

		public BetterListViewItem Item { get; }

		public BetterListViewItemBounds ItemBounds { get; }
	}

	public class BetterListViewDrawItemEventArgs : BetterListViewDrawItemBackgroundEventArgs
	{
		public BetterListViewDrawItemEventArgs(Graphics graphics, bool drawEnabled, bool drawFocused, BetterListViewItem item, BetterListViewItemBounds itemBounds, BetterListViewItemStateInfo itemStateInfo)
			: base(graphics, item, itemBounds)
		{
			DrawEnabled = drawEnabled;
			DrawFocused = drawFocused;
			ItemStateInfo = itemStateInfo;
			DrawSelection = true;
		}

		/// <summary>
		/// Whether the item is drawn as enabled (the control's Enabled when drawn).
		/// </summary>
		public bool DrawEnabled { get; }

		/// <summary>
		/// Whether the item is drawn as in a focused control.
		/// </summary>
		public bool DrawFocused { get; }

		public BetterListViewItemStateInfo ItemStateInfo { get; }

		/// <summary>
		/// Whether the selection is painted under the item; an override of OnDrawItem can turn it off.
		/// </summary>
		public bool DrawSelection { get; set; }
	}
}
