using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace ComponentOwl.BetterListView
{
	/// <summary>
	/// Details view: one item per row, rows one under another. With columns each sub-item takes the cell of its column;
	/// the first cell holds the level indentation, expand button and check box.
	/// </summary>
	internal class DetailsLayout : BetterListViewLayoutItems
	{
		public DetailsLayout(BetterListView listView)
			: base(listView)
		{
			InitializeDefaults(new Padding(3, 1, 3, 1), 0, 1, TextAlignmentHorizontal.Left);
		}

		public override bool DirectionVertical
		{
			get { return true; }
		}

		public override bool SingleBoundary
		{
			get { return true; }
		}

		protected override void MeasureItemCore(ItemContext context, BetterListViewItemBounds bounds)
		{
			BetterListViewItem item = context.Item;
			IList<BetterListViewColumnHeader> columns = context.ColumnHeaders;
			bool hasColumns = columns != null && columns.Count != 0;
			// The shown headers leave out hidden columns; a sub-item belongs to the column of its index.
			int cellCount = hasColumns ? Math.Min(item.SubItems.Count, ListView.Columns.Count) : Math.Min(item.SubItems.Count, 1);
			int dimension = CollapseButtonDimension;
			int indentation = context.GroupPadding.Width + context.LevelIndent;
			int expandWidth = context.ExpandButtonSpace ? dimension : 0;

			// Row height: the tallest cell, or the fixed item height.
			int height = ItemHeight;

			if (height <= 0)
			{
				height = EmptyTextSize.Height + LayoutPadding.Vertical;

				for (int index = 0; index < cellCount; index++)
				{
					if (!hasColumns || IsShown(columns, ListView.Columns[index]))
					{
						height = Math.Max(height, MeasureRowContentHeight(context, index, index == 0));
					}
				}
			}

			int rowLeft;
			int rowRight;
			int firstCellRight;

			if (hasColumns)
			{
				Rectangle first = ((IBetterListViewLayoutElementDisplayable)columns[0]).LayoutBounds.BoundsOuter;
				rowLeft = first.Left;
				rowRight = rowLeft;

				foreach (BetterListViewColumnHeader column in columns)
				{
					rowRight = Math.Max(rowRight, ((IBetterListViewLayoutElementDisplayable)column).LayoutBounds.BoundsOuter.Right);
				}

				firstCellRight = first.Right;
			}
			else
			{
				// Without columns the item starts at its placement origin and spans the content width.
				rowLeft = 0;
				int measured = indentation + expandWidth + MeasureRowContentWidth(context, 0, true);
				int available = context.ContentSize.Width - context.GroupPadding.Width;
				rowRight = ListView != null && ListView.AutoSizeItemsInDetailsView ? Math.Max(available, measured) : measured;
				firstCellRight = rowRight;
				indentation = context.LevelIndent;
			}

			int hiddenLeft = rowLeft;
			int indentLeft = rowLeft + indentation;
			int contentLeft = indentLeft + expandWidth;
			int middle = height >> 1;

			if (context.ExpandButtonSpace && context.ShowExpandButton)
			{
				int size = Math.Min(dimension, height);
				bounds.BoundsExpandButton = new Rectangle(indentLeft + ((dimension - size) >> 1), middle - (size >> 1), size, size);
			}

			for (int index = 0; index < cellCount; index++)
			{
				Rectangle cell;

				if (hasColumns)
				{
					BetterListViewColumnHeader columnHeader = ListView.Columns[index];
					Rectangle column = ((IBetterListViewLayoutElementDisplayable)columnHeader).LayoutBounds.BoundsOuter;

					// A hidden column has no header bounds: its cell is empty, after the shown cell before it.
					if (IsShown(columns, columnHeader))
					{
						cell = new Rectangle(column.Left, 0, column.Width, height);
						hiddenLeft = column.Right;
					}
					else
					{
						cell = new Rectangle(hiddenLeft, 0, 0, height);
					}
				}
				else
				{
					cell = new Rectangle(rowLeft, 0, rowRight - rowLeft, height);
				}

				// The first cell's content starts after the indentation and expand button.
				ArrangeRowContent(context, bounds.SubItemBounds[index], index, cell, index == 0 ? contentLeft + LayoutPadding.Left : cell.Left, index == 0);
			}

			Rectangle outer = new Rectangle(contentLeft, 0, Math.Max(rowRight - contentLeft, 0), height);
			SetItemBounds(bounds, new Rectangle(rowLeft, 0, Math.Max(rowRight - rowLeft, 0), height), outer, Deflate(outer, LayoutPadding), new Rectangle(contentLeft, 0, Math.Max((context.FullRowSelect ? rowRight : firstCellRight) - contentLeft, 0), height));
		}

		private static bool IsShown(IList<BetterListViewColumnHeader> columns, BetterListViewColumnHeader column)
		{
			int index = ((IBetterListViewLayoutElementDisplayable)column).LayoutIndex;
			return index >= 0 && index < columns.Count && ReferenceEquals(columns[index], column);
		}

		protected override LayoutExtent PlaceCore(IList<BetterListViewItem> items, int first, int last, Point origin, Size area)
		{
			bool hasColumns = ListView != null && ListView.ColumnHeaderList.Count != 0;
			int y = origin.Y;
			int width = 0;
			int spacing = ElementSpacing;

			for (int index = first; index <= last; index++)
			{
				BetterListViewItem item = items[index];
				BetterListViewElementBounds bounds = ((IBetterListViewLayoutElementDisplayable)item).LayoutBounds;

				// With columns the cells stay under their columns; group padding is part of the first cell's indentation.
				int x = hasColumns ? bounds.BoundsSpacing.Left : origin.X;
				MoveTo(item, x, y, Size.Empty);

				y += bounds.BoundsSpacing.Height + spacing;
				width = Math.Max(width, bounds.BoundsSpacing.Right - origin.X);
			}

			int count = last - first + 1;
			return new LayoutExtent(1, width, y - origin.Y - (count > 0 ? spacing : 0));
		}
	}

	/// <summary>
	/// Details view with column headers; also measures cells for auto-sizing columns.
	/// </summary>
	internal class DetailsColumnsLayout : DetailsLayout
	{
		public DetailsColumnsLayout(BetterListView listView)
			: base(listView)
		{
		}
	}

	/// <summary>
	/// Items in one row each (check box, image, text) of a common width.
	/// </summary>
	internal abstract class RowItemsLayout : BetterListViewLayoutItems
	{
		protected RowItemsLayout(BetterListView listView)
			: base(listView)
		{
		}

		protected override void MeasureItemCore(ItemContext context, BetterListViewItemBounds bounds)
		{
			int width = ItemWidth > 0 ? ItemWidth : Math.Max(MeasureRowContentWidth(context, 0, true), EmptyTextSize.Width + LayoutPadding.Horizontal);
			int height = ItemHeight > 0 ? ItemHeight : Math.Max(MeasureRowContentHeight(context, 0, true), EmptyTextSize.Height + LayoutPadding.Vertical);
			Rectangle cell = new Rectangle(0, 0, width, height);
			BetterListViewSubItemBounds subBounds = bounds.SubItemBounds[0];

			ArrangeRowContent(context, subBounds, 0, cell, 0, true);

			int selectionLeft = !subBounds.BoundsImageFrame.IsEmpty ? subBounds.BoundsImageFrame.Left : subBounds.BoundsText.Left;
			SetItemBounds(bounds, cell, subBounds.BoundsOuter, subBounds.BoundsInner, new Rectangle(selectionLeft, 0, Math.Max(cell.Right - selectionLeft, 0), height));
		}
	}

	/// <summary>
	/// List view: items in columns, filled from top to bottom and then left to right; scrolls horizontally.
	/// </summary>
	internal class ListLayout : RowItemsLayout
	{
		public ListLayout(BetterListView listView)
			: base(listView)
		{
			InitializeDefaults(new Padding(2, 1, 4, 1), 0, 1, TextAlignmentHorizontal.Left);
		}

		public override bool OrientationVertical
		{
			get { return false; }
		}

		public override bool DirectionVertical
		{
			get { return true; }
		}
	}

	/// <summary>
	/// SmallIcon view: small items in rows, filled from left to right and then top to bottom.
	/// </summary>
	internal class SmallIconLayout : RowItemsLayout
	{
		public SmallIconLayout(BetterListView listView)
			: base(listView)
		{
			InitializeDefaults(new Padding(2, 1, 4, 1), 2, 1, TextAlignmentHorizontal.Left);
		}
	}

	/// <summary>
	/// Items with the image on top and the text under it, wrapped to a few lines; placed in a grid of rows.
	/// </summary>
	internal abstract class IconItemsLayout : BetterListViewLayoutItems
	{
		private readonly int defaultTextWidth;

		protected IconItemsLayout(BetterListView listView, int defaultTextWidth)
			: base(listView)
		{
			this.defaultTextWidth = defaultTextWidth;
			InitializeItems(0, 0, TextAlignmentVertical.Top, BetterListViewImageBorderType.None, 0);
		}

		protected override void MeasureItemCore(ItemContext context, BetterListViewItemBounds bounds)
		{
			BetterListViewSubItem subItem = context.Item.SubItems[0];
			BetterListViewSubItemBounds subBounds = bounds.SubItemBounds[0];
			Padding padding = LayoutPadding;
			int border = ImageBorderType != BetterListViewImageBorderType.None ? ImageBorderThickness : 0;

			Image image;
			Size frameSize = GetImageFrame(context, 0, out image);
			Size frameOuter = frameSize.IsEmpty ? Size.Empty : new Size(frameSize.Width + 2 * border, frameSize.Height + 2 * border);

			int width = ItemWidth > 0 ? ItemWidth : Math.Max(Math.Max(frameOuter.Width, defaultTextWidth), EmptyTextSize.Width) + padding.Horizontal;
			int textWidth = Math.Max(width - padding.Horizontal, 1);
			int lineHeight = GetLineHeight(context, subItem);

			bool isShrunk;
			Size textSize = TextMeasurer.MeasureText(context.Graphics, subItem.Text, subItem.Font, textWidth, MaximumTextLines, out isShrunk);
			int lines = CountLines(textSize.Height, lineHeight);
			int textHeight = Math.Max(lines * lineHeight, EmptyTextSize.Height);

			int y = padding.Top;
			Rectangle cell;

			if (ItemHeight > 0)
			{
				cell = new Rectangle(0, 0, width, ItemHeight);
			}
			else
			{
				cell = new Rectangle(0, 0, width, padding.Vertical + frameOuter.Height + (frameOuter.IsEmpty ? 0 : ContentGap) + textHeight);
			}

			if (!frameOuter.IsEmpty)
			{
				Rectangle frame = new Rectangle((width - frameSize.Width) >> 1, y + border, Math.Min(frameSize.Width, textWidth), frameSize.Height);
				subBounds.BoundsImageFrame = frame;
				subBounds.BoundsImage = FitImage(frame, image, subItem);
				y += frameOuter.Height + ContentGap;
			}

			if (context.CheckBoxSpace && context.ShowCheckBox)
			{
				subBounds.BoundsCheckBox = new Rectangle(padding.Left, padding.Top, context.CheckBoxSize.Width, context.CheckBoxSize.Height);
			}

			textHeight = Math.Max(Math.Min(textHeight, cell.Bottom - padding.Bottom - y), 0);
			subBounds.BoundsText = new Rectangle(padding.Left, y, textWidth, textHeight);
			subBounds.IsTextShrunk = isShrunk;
			subBounds.BoundsCell = cell;
			subBounds.BoundsSpacing = cell;
			subBounds.BoundsOuter = cell;
			subBounds.BoundsOuterExtended = cell;
			subBounds.BoundsInner = new Rectangle(padding.Left, padding.Top, textWidth, Math.Max(cell.Height - padding.Vertical, 0));

			SetItemBounds(bounds, cell, cell, subBounds.BoundsInner, cell);
		}
	}

	/// <summary>
	/// LargeIcon view: large images with up to two lines of text under them.
	/// </summary>
	internal class LargeIconLayout : IconItemsLayout
	{
		public LargeIconLayout(BetterListView listView)
			: base(listView, 64)
		{
			InitializeDefaults(new Padding(4, 4, 4, 4), 4, 2, TextAlignmentHorizontal.Center);
		}
	}

	/// <summary>
	/// Thumbnails view: image frames of one fixed size with a border, text under them.
	/// </summary>
	internal class ThumbnailsLayout : IconItemsLayout
	{
		public ThumbnailsLayout(BetterListView listView)
			: base(listView, 96)
		{
			InitializeDefaults(new Padding(6, 6, 6, 6), 6, 2, TextAlignmentHorizontal.Center);
			InitializeImages(false, new BetterListViewImageSize(new Size(96, 96)));
			InitializeItems(0, 0, TextAlignmentVertical.Top, BetterListViewImageBorderType.Solid, 1);
		}
	}

	/// <summary>
	/// Tile view: tiles of a common size with the image on the left and the texts of the item and its sub-items in
	/// lines on the right.
	/// </summary>
	internal class TileLayout : BetterListViewLayoutItems
	{
		public TileLayout(BetterListView listView)
			: base(listView)
		{
			// The default 48 px tile holds three lines of the default font (14 px under Mono) inside its padding.
			InitializeDefaults(new Padding(4, 3, 4, 3), 4, 1, TextAlignmentHorizontal.Left);
			InitializeItems(216, 48, TextAlignmentVertical.Middle, BetterListViewImageBorderType.None, 0);
		}

		protected override void MeasureItemCore(ItemContext context, BetterListViewItemBounds bounds)
		{
			BetterListViewItem item = context.Item;
			Padding padding = LayoutPadding;

			Image image;
			Size frameSize = GetImageFrame(context, 0, out image);
			int frameHeight = ItemHeight - padding.Vertical;

			// A fixed tile height limits the image frame; FitImage scales the image into it.
			if (ItemHeight > 0 && frameHeight > 0 && frameSize.Height > frameHeight)
			{
				frameSize = new Size(Math.Max(frameSize.Width * frameHeight / frameSize.Height, 1), frameHeight);
			}

			int lineCount = item.SubItems.Count;
			int[] lineHeights = new int[lineCount];
			int textHeight = 0;

			for (int index = 0; index < lineCount; index++)
			{
				lineHeights[index] = GetLineHeight(context, item.SubItems[index]) * (index == 0 ? MaximumTextLines : 1);
				textHeight += lineHeights[index];
			}

			int contentHeight = Math.Max(Math.Max(textHeight, frameSize.Height), context.CheckBoxSpace ? context.CheckBoxSize.Height : 0);
			int width = ItemWidth > 0 ? ItemWidth : padding.Horizontal + frameSize.Width + ContentGap + MeasureRowContentWidth(context, 0, true);
			int height = ItemHeight > 0 ? ItemHeight : contentHeight + padding.Vertical;
			Rectangle cell = new Rectangle(0, 0, width, height);
			int middle = height >> 1;
			int left = padding.Left;

			BetterListViewSubItemBounds first = bounds.SubItemBounds[0];

			if (context.CheckBoxSpace)
			{
				left = PlaceCheckBox(context, first, left, middle);
			}

			if (!frameSize.IsEmpty)
			{
				Rectangle frame = new Rectangle(left, middle - (frameSize.Height >> 1), frameSize.Width, frameSize.Height);
				first.BoundsImageFrame = frame;
				first.BoundsImage = FitImage(frame, image, item.SubItems[0]);
				left += frameSize.Width + ContentGap;
			}

			int textWidth = Math.Max(width - padding.Right - left, 0);
			int y = middle - (Math.Min(textHeight, height - padding.Vertical) >> 1);

			for (int index = 0; index < lineCount; index++)
			{
				BetterListViewSubItem subItem = item.SubItems[index];
				BetterListViewSubItemBounds subBounds = bounds.SubItemBounds[index];
				int lineHeight = Math.Max(Math.Min(lineHeights[index], height - padding.Bottom - y), 0);
				Rectangle line = new Rectangle(left, y, textWidth, lineHeight);
				bool isShrunk;

				TextMeasurer.MeasureText(context.Graphics, subItem.Text, subItem.Font, textWidth, index == 0 ? MaximumTextLines : 1, out isShrunk);
				subBounds.BoundsText = line;
				subBounds.IsTextShrunk = isShrunk || lineHeight < lineHeights[index];
				subBounds.BoundsCell = index == 0 ? cell : line;
				subBounds.BoundsOuter = index == 0 ? cell : line;
				subBounds.BoundsOuterExtended = subBounds.BoundsOuter;
				subBounds.BoundsSpacing = subBounds.BoundsOuter;
				subBounds.BoundsInner = line;
				y += lineHeights[index];
			}

			SetItemBounds(bounds, cell, cell, Deflate(cell, padding), cell);
		}
	}
}
