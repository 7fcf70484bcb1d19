using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Forms.VisualStyles;

namespace ComponentOwl.BetterListView
{
	/// <summary>
	/// How items are measured and placed in one view. The control keeps one derived layout for each internal view;
	/// they differ in orientation, image size, text lines, item size and spacing.
	/// </summary>
	public abstract class BetterListViewLayoutItems : BetterListViewLayoutBase
	{
		/// <summary>Expand button dimension (and level indent) used when the control's Indent is the default.</summary>
		internal const int DefaultCollapseButtonDimension = 16;

		/// <summary>Gap between check box, image and text.</summary>
		protected const int ContentGap = 3;

		private int itemWidth;
		private int itemHeight;
		private Size emptyTextSize;
		private BetterListViewImageSize[] subItemImageSizes = new BetterListViewImageSize[0];
		private TextAlignmentVertical defaultTextAlignmentVertical = TextAlignmentVertical.Middle;
		private BetterListViewImageBorderType imageBorderType = BetterListViewImageBorderType.None;
		private int imageBorderThickness;
		private Color imageBorderColor = Color.Empty;
		private int collapseButtonDimension = DefaultCollapseButtonDimension;
		private Size lastPageSize;

		protected BetterListViewLayoutItems(BetterListView listView)
			: base(listView)
		{
		}

		// Defaults set by the view layouts without notifying the control.
		protected void InitializeItems(int width, int height, TextAlignmentVertical alignmentVertical, BetterListViewImageBorderType borderType, int borderThickness)
		{
			itemWidth = width;
			itemHeight = height;
			defaultTextAlignmentVertical = alignmentVertical;
			imageBorderType = borderType;
			imageBorderThickness = borderThickness;
		}

		// Most views place items in rows that follow one another downwards.
		public override bool OrientationVertical
		{
			get { return true; }
		}

		/// <summary>Whether neighbouring items in a line follow one another downwards (rows of Details, columns of List).</summary>
		public virtual bool DirectionVertical
		{
			get { return false; }
		}

		/// <summary>Whether items touch each other, so a selection frame is shared with the neighbours.</summary>
		public virtual bool SingleBoundary
		{
			get { return false; }
		}

		/// <summary>Fixed item width; 0 lets the content decide.</summary>
		public int ItemWidth
		{
			get { return itemWidth; }
			set
			{
				ArgumentGuard.IsTrue(value >= 0, "ItemWidth cannot be negative.");
				SetProperty(ref itemWidth, value, LayoutPropertyKind.Bounds);
			}
		}

		/// <summary>Fixed item height; 0 lets the content decide.</summary>
		public int ItemHeight
		{
			get { return itemHeight; }
			set
			{
				ArgumentGuard.IsTrue(value >= 0, "ItemHeight cannot be negative.");
				SetProperty(ref itemHeight, value, LayoutPropertyKind.Bounds);
			}
		}

		/// <summary>Smallest size of an item text (the height is set from the fonts while measuring).</summary>
		public Size EmptyTextSize
		{
			get { return emptyTextSize; }
			set { emptyTextSize = value; }
		}

		/// <summary>Image sizes of the columns (index = sub-item index); set from the images while measuring.</summary>
		public BetterListViewImageSize[] SubItemImageSizes
		{
			get { return subItemImageSizes; }
			set { subItemImageSizes = value ?? new BetterListViewImageSize[0]; }
		}

		public TextAlignmentVertical DefaultTextAlignmentVertical
		{
			get { return defaultTextAlignmentVertical; }
			set { SetProperty(ref defaultTextAlignmentVertical, value, LayoutPropertyKind.Refresh); }
		}

		public BetterListViewImageBorderType ImageBorderType
		{
			get { return imageBorderType; }
			set { SetProperty(ref imageBorderType, value, LayoutPropertyKind.Bounds); }
		}

		public int ImageBorderThickness
		{
			get { return imageBorderThickness; }
			set
			{
				ArgumentGuard.IsTrue(value >= 0, "ImageBorderThickness cannot be negative.");
				SetProperty(ref imageBorderThickness, value, LayoutPropertyKind.Bounds);
			}
		}

		public Color ImageBorderColor
		{
			get { return imageBorderColor; }
			set { SetProperty(ref imageBorderColor, value, LayoutPropertyKind.Refresh); }
		}

		/// <summary>What a resize of the control requires from this layout: new element bounds and positions.</summary>
		internal BetterListViewInvalidationInfo InvalidationInfo
		{
			get { return new BetterListViewInvalidationInfo(BetterListViewInvalidationLevel.ElementBounds, BetterListViewInvalidationFlags.Position | BetterListViewInvalidationFlags.Draw, Rectangle.Empty); }
		}

		/// <summary>Image size of the given column.</summary>
		public BetterListViewImageSize GetColumnImageSize(int columnIndex)
		{
			if (AutoSizeImages && columnIndex >= 0 && columnIndex < subItemImageSizes.Length)
			{
				return subItemImageSizes[columnIndex];
			}

			return ImageSize;
		}

		/// <summary>Number of lines the text of the sub-item may take.</summary>
		public int GetMaximumTextLines(BetterListViewSubItem subItem)
		{
			return subItem == null || subItem.Index == 0 ? MaximumTextLines : 1;
		}

		#region Indentation

		/// <summary>Size of the expand button square, which is also the indentation of one level.</summary>
		internal int CalcCollapseButtonDimension(Graphics graphics, int indent)
		{
			int dimension = indent >= 0 ? indent : Math.Max(DefaultCollapseButtonDimension, ListView != null ? TextMeasurer.GetTextHeight(graphics, ListView.Font, 1) : 0);
			collapseButtonDimension = dimension;
			return dimension;
		}

		/// <summary>Indentation of the given item level.</summary>
		internal int CalcLevelIndent(int level, int collapseButtonDimension)
		{
			return Math.Max(level, 0) * collapseButtonDimension;
		}

		/// <summary>Horizontal offset of the content of an item at the given level.</summary>
		internal int GetChildItemOffset(Graphics graphics, int indent, int level)
		{
			return LayoutPadding.Left + CalcLevelIndent(level, CalcCollapseButtonDimension(graphics, indent));
		}

		/// <summary>Indentation (level indent and expand button) of the deepest laid out item.</summary>
		internal int MaximumIndentationWidth(Graphics graphics, int indent)
		{
			int dimension = CalcCollapseButtonDimension(graphics, indent);
			int levelMax = 0;

			if (ListView != null)
			{
				foreach (BetterListViewItem item in ListView.ItemList)
				{
					levelMax = Math.Max(levelMax, item.Level);
				}
			}

			return CalcLevelIndent(levelMax, dimension) + dimension;
		}

		/// <summary>Indentation of an item at the given level, at most the deepest one.</summary>
		internal int CalculateSubItemIndentationWidth(int level, int maximumIndentationWidth)
		{
			return Math.Min(CalcLevelIndent(level, collapseButtonDimension) + collapseButtonDimension, maximumIndentationWidth);
		}

		#endregion

		#region Measuring

		/// <summary>
		/// Prepares measuring of the given items: returns the metrics they are measured with (content size and common
		/// item height), or Empty when there is nothing to measure.
		/// </summary>
		internal LayoutMetrics PlaceItems(IList<BetterListViewItem> items, Graphics graphics, Size contentSize, IList<BetterListViewColumnHeader> columnHeaders, bool expandButtonsEnabled, bool checkBoxesVisible, int indent)
		{
			if (items.Count == 0 || graphics == null)
			{
				return LayoutMetrics.Empty;
			}

			CalcCollapseButtonDimension(graphics, indent);
			return new LayoutMetrics(contentSize, itemHeight);
		}

		/// <summary>Measures an item (see <see cref="CalcItemSize"/>) without a font height cache.</summary>
		internal void MeasureItem(BetterListViewItem item, Graphics graphics, ImageList imageList, IList<BetterListViewColumnHeader> columnHeaders, bool fullRowSelect, bool expandButtonSpace, bool showExpandButton, bool checkBoxSpace, bool showCheckBox, Size groupPadding, LayoutMetrics itemLayout, ReadOnlyCollection<int> levelOffsets)
		{
			CalcItemSize(item, graphics, imageList, columnHeaders, fullRowSelect, expandButtonSpace, showExpandButton, checkBoxSpace, showCheckBox, groupPadding, itemLayout, levelOffsets, null, -1);
		}

		/// <summary>
		/// Measures an item and its sub-items: the bounds are left on the item with the item's top left corner at the
		/// origin (in Details view, horizontally at the column positions). Placement moves them later.
		/// </summary>
		internal void CalcItemSize(BetterListViewItem item, Graphics graphics, ImageList imageList, IList<BetterListViewColumnHeader> columnHeaders, bool fullRowSelect, bool expandButtonSpace, bool showExpandButton, bool checkBoxSpace, bool showCheckBox, Size groupPadding, LayoutMetrics itemLayout, ReadOnlyCollection<int> levelOffsets, Dictionary<int, int> fontHeightCache, int draggedColumn)
		{
			// Handlers of FormatItem may change texts, fonts and images, so they run before the item is measured.
			// Changes they make are only collected here; the control processes them after this layout pass.
			if (ListView != null)
			{
				try
				{
					ListView.BeginUpdate();
					ListView.OnFormatItem(new BetterListViewFormatItemEventArgs(item));
				}
				finally
				{
					ListView.EndUpdate(true);
				}
			}

			BetterListViewItemBounds bounds = (BetterListViewItemBounds)((IBetterListViewLayoutElementDisplayable)item).LayoutBounds;
			ItemContext context = new ItemContext();
			context.Item = item;
			context.Graphics = graphics;
			context.ImageList = imageList;
			context.ColumnHeaders = columnHeaders;
			context.FullRowSelect = fullRowSelect;
			context.ExpandButtonSpace = expandButtonSpace;
			context.ShowExpandButton = showExpandButton;
			context.CheckBoxSpace = checkBoxSpace;
			context.ShowCheckBox = showCheckBox;
			context.GroupPadding = groupPadding;
			context.ContentSize = itemLayout.ContentSize;
			context.FontHeightCache = fontHeightCache;
			context.LevelIndent = levelOffsets != null && levelOffsets.Count != 0 ? levelOffsets[Math.Min(Math.Max(item.Level, 0), levelOffsets.Count - 1)] : 0;
			context.CheckBoxSize = checkBoxSpace ? GetCheckBoxSize(graphics) : Size.Empty;

			BetterListViewSubItemBounds[] subItemBounds = new BetterListViewSubItemBounds[Math.Max(item.SubItems.Count, 1)];

			for (int index = 0; index < subItemBounds.Length; index++)
			{
				subItemBounds[index] = new BetterListViewSubItemBounds();
			}

			bounds.Reset();
			bounds.SetSubItemBounds(subItemBounds);
			MeasureItemCore(context, bounds);
		}

		/// <summary>Fills the bounds of the item (origin at 0, 0).</summary>
		protected abstract void MeasureItemCore(ItemContext context, BetterListViewItemBounds bounds);

		/// <summary>Data of one item measurement.</summary>
		protected class ItemContext
		{
			public BetterListViewItem Item;
			public Graphics Graphics;
			public ImageList ImageList;
			public IList<BetterListViewColumnHeader> ColumnHeaders;
			public bool FullRowSelect;
			public bool ExpandButtonSpace;
			public bool ShowExpandButton;
			public bool CheckBoxSpace;
			public bool ShowCheckBox;
			public Size GroupPadding;
			public Size ContentSize;
			public Dictionary<int, int> FontHeightCache;
			public int LevelIndent;
			public Size CheckBoxSize;
		}

		internal static Size GetCheckBoxSize(Graphics graphics)
		{
			return graphics != null ? CheckBoxRenderer.GetGlyphSize(graphics, CheckBoxState.UncheckedNormal) : new Size(13, 13);
		}

		protected int CollapseButtonDimension
		{
			get { return collapseButtonDimension; }
		}

		/// <summary>Height of one line of the sub-item text, never below the layout's smallest text height.</summary>
		protected int GetLineHeight(ItemContext context, BetterListViewSubItem subItem)
		{
			return Math.Max(Math.Max(GetFontHeight(context.Graphics, subItem.Font, context.FontHeightCache), MinimumTextHeight), AutoSizeText ? 0 : EmptyTextSize.Height);
		}

		protected Size GetImageFrame(ItemContext context, int columnIndex, out Image image)
		{
			BetterListViewSubItem subItem = context.Item.SubItems[columnIndex];
			image = ImageHelper.GetElementImage(subItem, context.ImageList);
			return GetImageFrame(GetColumnImageSize(columnIndex), image);
		}

		protected static Rectangle FitImage(Rectangle frame, Image image, BetterListViewSubItem subItem)
		{
			return image != null ? BetterListViewImageSize.Fit(frame, image.Size, subItem.AlignHorizontalImage, subItem.AlignVerticalImage) : Rectangle.Empty;
		}

		/// <summary>Sets the measured bounds of an item: the area it takes (spacing and extended bounds), its own, content and selection bounds.</summary>
		protected static void SetItemBounds(BetterListViewItemBounds bounds, Rectangle area, Rectangle outer, Rectangle inner, Rectangle selection)
		{
			bounds.BoundsSpacing = area;
			bounds.BoundsOuterExtended = area;
			bounds.BoundsOuter = outer;
			bounds.BoundsInner = inner;
			bounds.BoundsSelection = selection;
		}

		/// <summary>Places the check box (if shown) at the left, centered on the middle; returns the left of what follows it.</summary>
		protected static int PlaceCheckBox(ItemContext context, BetterListViewSubItemBounds subBounds, int left, int middle)
		{
			if (context.ShowCheckBox)
			{
				subBounds.BoundsCheckBox = new Rectangle(left, middle - (context.CheckBoxSize.Height >> 1), context.CheckBoxSize.Width, context.CheckBoxSize.Height);
			}

			return left + context.CheckBoxSize.Width + ContentGap;
		}

		/// <summary>
		/// Lays out one row content of a sub-item within <paramref name="cell"/>: check box, image and text one after
		/// another, vertically centered.
		/// </summary>
		protected void ArrangeRowContent(ItemContext context, BetterListViewSubItemBounds subBounds, int columnIndex, Rectangle cell, int contentLeft, bool withCheckBox)
		{
			BetterListViewSubItem subItem = context.Item.SubItems[columnIndex];
			Rectangle inner = Deflate(cell, LayoutPadding);
			int left = Math.Max(contentLeft, inner.Left);
			int right = Math.Max(inner.Right, left);
			int middle = inner.Top + (inner.Height >> 1);

			subBounds.BoundsCell = cell;
			subBounds.BoundsSpacing = cell;
			subBounds.BoundsOuterExtended = cell;

			// The sub-item (and a hit on it) starts with its check box.
			int outerLeft = Math.Min(left, right);
			subBounds.BoundsOuter = new Rectangle(outerLeft, cell.Top, Math.Max(cell.Right - outerLeft, 0), cell.Height);

			if (withCheckBox && context.CheckBoxSpace)
			{
				left = PlaceCheckBox(context, subBounds, left, middle);
			}

			subBounds.BoundsInner = new Rectangle(Math.Min(left, right), inner.Top, Math.Max(right - left, 0), inner.Height);

			Image image;
			Size frameSize = GetImageFrame(context, columnIndex, out image);

			if (!frameSize.IsEmpty)
			{
				Rectangle frame = new Rectangle(left, middle - (frameSize.Height >> 1), Math.Max(Math.Min(frameSize.Width, right - left), 0), frameSize.Height);
				subBounds.BoundsImageFrame = frame;
				subBounds.BoundsImage = FitImage(frame, image, subItem);
				left += frame.Width + ContentGap;
			}

			int textHeight = GetLineHeight(context, subItem);
			int available = Math.Max(right - left, 0);
			Size textSize = TextMeasurer.MeasureText(context.Graphics, subItem.Text, subItem.Font);

			subBounds.BoundsText = new Rectangle(Math.Min(left, right), middle - (textHeight >> 1), available, textHeight);
			subBounds.IsTextShrunk = textSize.Width > available;
		}

		/// <summary>Width the content of a sub-item needs on one row (check box, image, text and padding).</summary>
		protected int MeasureRowContentWidth(ItemContext context, int columnIndex, bool withCheckBox)
		{
			BetterListViewSubItem subItem = context.Item.SubItems[columnIndex];
			int width = LayoutPadding.Horizontal + TextMeasurer.MeasureText(context.Graphics, subItem.Text, subItem.Font).Width;
			Image image;
			Size frameSize = GetImageFrame(context, columnIndex, out image);

			if (!frameSize.IsEmpty)
			{
				width += frameSize.Width + ContentGap;
			}

			if (withCheckBox && context.CheckBoxSpace)
			{
				width += context.CheckBoxSize.Width + ContentGap;
			}

			return width;
		}

		/// <summary>Height a sub-item needs on one row.</summary>
		protected int MeasureRowContentHeight(ItemContext context, int columnIndex, bool withCheckBox)
		{
			BetterListViewSubItem subItem = context.Item.SubItems[columnIndex];
			Image image;
			int height = Math.Max(GetLineHeight(context, subItem), GetImageFrame(context, columnIndex, out image).Height);

			if (withCheckBox && context.CheckBoxSpace)
			{
				height = Math.Max(height, context.CheckBoxSize.Height);
			}

			return height + LayoutPadding.Vertical;
		}

		/// <summary>Preferred width of a cell in Details view (used to auto-size columns), at most the given width (0: no limit).</summary>
		internal int LayoutItemSubItemDetailsMeasure(Graphics graphics, BetterListViewItem item, ImageList imageList, int columnIndex, bool showExpandButtons, bool checkBoxesVisible, int maximumWidth)
		{
			ItemContext context = new ItemContext();
			context.Item = item;
			context.Graphics = graphics;
			context.ImageList = imageList;
			context.CheckBoxSpace = checkBoxesVisible && columnIndex == 0;
			context.CheckBoxSize = context.CheckBoxSpace ? GetCheckBoxSize(graphics) : Size.Empty;

			int width = MeasureRowContentWidth(context, columnIndex, columnIndex == 0);

			if (columnIndex == 0 && showExpandButtons)
			{
				width += collapseButtonDimension;
			}

			return maximumWidth > 0 ? Math.Min(width, maximumWidth) : width;
		}

		#endregion

		#region Placement

		/// <summary>Places the items from first to last in an area of the given page size; returns their extent.</summary>
		internal LayoutExtent LayoutItems(IList<BetterListViewItem> items, int first, int last, Size pageSize)
		{
			lastPageSize = pageSize;
			return LayoutItemsAt(items, first, last, Point.Empty, pageSize);
		}

		/// <summary>Places the items again with the last page size (after positions were invalidated).</summary>
		internal void Update(IList<BetterListViewItem> items, BetterListViewColumnHeaderBounds columnBounds, int first, int last, int commonItemHeight, Size offset)
		{
			Size pageSize = lastPageSize;

			if (pageSize.Width <= 0 || pageSize.Height <= 0)
			{
				pageSize = ListView != null ? ListView.BoundsContent.Size : Size.Empty;
			}

			LayoutItemsAt(items, first, last, new Point(offset.Width, offset.Height), pageSize);
		}

		/// <summary>Whether the items from first to last, placed in the given size, overflow it.</summary>
		internal void CheckOverflows(IList<BetterListViewItem> items, int first, int last, Size size, ref bool widthExceeded, ref bool heightExceeded)
		{
			LayoutExtent extent = LayoutItemsAt(items, first, last, Point.Empty, size);
			widthExceeded = extent.Width > size.Width;
			heightExceeded = extent.Height > size.Height;
		}

		/// <summary>
		/// Places items from first to last starting at the origin, in an area of the given size. Returns the number of
		/// items on one line and the size the items take.
		/// </summary>
		internal LayoutExtent LayoutItemsAt(IList<BetterListViewItem> items, int first, int last, Point origin, Size area)
		{
			first = Math.Max(first, 0);
			last = Math.Min(last, items.Count - 1);

			if (first > last)
			{
				return LayoutExtent.Empty;
			}

			return PlaceCore(items, first, last, origin, area);
		}

		/// <summary>Places the measured items; the default is a grid filled line by line.</summary>
		protected virtual LayoutExtent PlaceCore(IList<BetterListViewItem> items, int first, int last, Point origin, Size area)
		{
			Size cell = GetCellSize(items, first, last);
			int spacing = ElementSpacing;
			int count = last - first + 1;
			int lineLength;

			if (OrientationVertical)
			{
				lineLength = Math.Max(1, (area.Width + spacing) / (cell.Width + spacing));
			}
			else
			{
				lineLength = Math.Max(1, (area.Height + spacing) / (cell.Height + spacing));
			}

			lineLength = Math.Min(lineLength, count);

			for (int index = first; index <= last; index++)
			{
				int position = index - first;
				int line = position / lineLength;
				int column = position % lineLength;
				int x;
				int y;

				if (OrientationVertical)
				{
					x = origin.X + column * (cell.Width + spacing);
					y = origin.Y + line * (cell.Height + spacing);
				}
				else
				{
					x = origin.X + line * (cell.Width + spacing);
					y = origin.Y + column * (cell.Height + spacing);
				}

				MoveTo(items[index], x, y, cell);
			}

			int lines = (count + lineLength - 1) / lineLength;

			if (OrientationVertical)
			{
				return new LayoutExtent(lineLength, lineLength * cell.Width + (lineLength - 1) * spacing, lines * cell.Height + (lines - 1) * spacing);
			}

			return new LayoutExtent(lineLength, lines * cell.Width + (lines - 1) * spacing, lineLength * cell.Height + (lineLength - 1) * spacing);
		}

		/// <summary>Size of one grid cell: the fixed item size, or the largest measured item.</summary>
		protected Size GetCellSize(IList<BetterListViewItem> items, int first, int last)
		{
			int width = 0;
			int height = 0;

			for (int index = first; index <= last; index++)
			{
				Size size = ((IBetterListViewLayoutElementDisplayable)items[index]).LayoutBounds.BoundsSpacing.Size;
				width = Math.Max(width, size.Width);
				height = Math.Max(height, size.Height);
			}

			return new Size(Math.Max(itemWidth > 0 ? itemWidth : width, 1), Math.Max(itemHeight > 0 ? itemHeight : height, 1));
		}

		/// <summary>Moves the measured bounds of an item so that its spacing bounds start at the given point; the spacing bounds take the whole cell.</summary>
		protected static void MoveTo(BetterListViewItem item, int x, int y, Size cell)
		{
			BetterListViewItemBounds bounds = (BetterListViewItemBounds)((IBetterListViewLayoutElementDisplayable)item).LayoutBounds;
			Rectangle spacing = bounds.BoundsSpacing;
			int dx = x - spacing.Left;
			int dy = y - spacing.Top;

			if (dx != 0 || dy != 0)
			{
				bounds.Offset(dx, dy);
			}

			if (!cell.IsEmpty)
			{
				bounds.BoundsSpacing = new Rectangle(x, y, Math.Max(cell.Width, bounds.BoundsSpacing.Width), Math.Max(cell.Height, bounds.BoundsSpacing.Height));
			}
		}

		#endregion

		#region Hit testing and navigation

		/// <summary>Range of items from the list that show in the content area (client coordinates) with bounds moved by the offset.</summary>
		internal AnchorState GetVisibleRange(IList<BetterListViewItem> items, Rectangle contentArea, Point offset, int first, int last)
		{
			return GetVisibleRange(items, contentArea, offset, false);
		}

		/// <summary>Item from first to last whose bounds contain the point (content coordinates); null if none.</summary>
		internal BetterListViewItem GetItemAt(IList<BetterListViewItem> items, Point location, int first, int last)
		{
			first = Math.Max(first, 0);
			last = Math.Min(last, items.Count - 1);

			for (int index = first; index <= last; index++)
			{
				BetterListViewItem item = items[index];

				if (((IBetterListViewLayoutElementDisplayable)item).LayoutBounds.BoundsOuterExtended.Contains(location))
				{
					return item;
				}
			}

			return null;
		}

		/// <summary>Item nearest to the point (content coordinates); null only for an empty list.</summary>
		internal BetterListViewItem GetItemNear(IList<BetterListViewItem> items, Point location)
		{
			return GetItemNear(items, location, 0, items.Count - 1);
		}

		/// <summary>Item from first to last nearest to the point (content coordinates).</summary>
		internal BetterListViewItem GetItemNear(IList<BetterListViewItem> items, Point location, int first, int last)
		{
			return GetNearest(items, location, first, last);
		}

		/// <summary>
		/// Item reached from the item at <paramref name="index"/> (in <paramref name="items"/>) by a navigation key
		/// within the range first to last of one group, whose items lie in lines of <paramref name="lineLength"/> items;
		/// null when the move leaves the range.
		/// </summary>
		internal BetterListViewItem GetTargetItem(IList<BetterListViewItem> items, int index, int lineLength, int pageSize, int first, int last, BetterListViewTargetElement target)
		{
			if (items.Count == 0 || first < 0 || last < first)
			{
				return null;
			}

			lineLength = Math.Max(lineLength, 1);
			pageSize = Math.Max(pageSize, 1);

			// Along a line the neighbour is one step away, across lines lineLength steps.
			int stepAcross = DirectionVertical && OrientationVertical ? 1 : lineLength;
			int position = index - first;
			int targetIndex;

			switch (target)
			{
				case BetterListViewTargetElement.Up:
					targetIndex = OrientationVertical ? index - stepAcross : (position % lineLength != 0 ? index - 1 : -1);
					break;
				case BetterListViewTargetElement.Down:
					targetIndex = OrientationVertical ? index + stepAcross : ((position + 1) % lineLength != 0 ? index + 1 : -1);
					break;
				case BetterListViewTargetElement.Left:
					if (DirectionVertical && OrientationVertical)
					{
						return null;
					}

					targetIndex = OrientationVertical ? (position % lineLength != 0 ? index - 1 : -1) : index - lineLength;
					break;
				case BetterListViewTargetElement.Right:
					if (DirectionVertical && OrientationVertical)
					{
						return null;
					}

					targetIndex = OrientationVertical ? ((position + 1) % lineLength != 0 ? index + 1 : -1) : index + lineLength;
					break;
				case BetterListViewTargetElement.PageUp:
				{
					if (index <= first)
					{
						return null;
					}

					int step = Math.Max(lineLength, (pageSize / lineLength) * lineLength);
					targetIndex = Math.Max(index - step, first + position % lineLength);
					break;
				}
				case BetterListViewTargetElement.PageDown:
				{
					if (index >= last)
					{
						return null;
					}

					int step = Math.Max(lineLength, (pageSize / lineLength) * lineLength);
					targetIndex = Math.Min(index + step, last);
					break;
				}
				case BetterListViewTargetElement.Home:
					targetIndex = first;
					break;
				case BetterListViewTargetElement.End:
					targetIndex = last;
					break;
				default:
					return null;
			}

			if (targetIndex < first || targetIndex > last || targetIndex >= items.Count || targetIndex == index)
			{
				return null;
			}

			return items[targetIndex];
		}

		#endregion
	}
}
