using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace ComponentOwl.BetterListView
{
	/// <summary>
	/// Layout of column headers: measures each header (text, image, sort glyph) and places the headers side by side in
	/// one row, relative to the items origin.
	/// </summary>
	public class BetterListViewLayoutColumns : BetterListViewLayoutBase
	{
		/// <summary>Size of the sort glyph drawn in sorted column headers.</summary>
		internal static readonly Size SortGlyphSize = new Size(9, 5);

		/// <summary>Width of the area around a header's right edge that resizes the column.</summary>
		internal const int BorderWidth = 4;

		private const int ContentGap = 4;

		public BetterListViewLayoutColumns(BetterListView listView)
			: base(listView)
		{
			InitializeDefaults(new Padding(5, 3, 5, 3), 0, 1, TextAlignmentHorizontal.Left);
		}

		public override bool OrientationVertical
		{
			get { return true; }
		}

		/// <summary>
		/// Computes the measures shared by all headers: the content height (the tallest text or image) and whether sort
		/// glyphs take space. Empty when there is no header to measure.
		/// </summary>
		internal ColumnSizing Calculate(IList<BetterListViewColumnHeader> columnHeaders, Graphics graphics, BetterListViewSortList sortList, ImageList imageList, bool allSortKeysUndefined)
		{
			if (columnHeaders.Count == 0)
			{
				return ColumnSizing.Empty;
			}

			int textHeight = MinimumTextHeight;
			Size imageSizeMax = Size.Empty;

			foreach (BetterListViewColumnHeader columnHeader in columnHeaders)
			{
				int lines = GetTextLines(columnHeader, graphics, sortList);
				textHeight = Math.Max(textHeight, TextMeasurer.GetTextHeight(graphics, columnHeader.Font, lines));

				Size frame = GetImageFrame(ImageSize, ImageHelper.GetElementImage(columnHeader, imageList));
				imageSizeMax = new Size(Math.Max(imageSizeMax.Width, frame.Width), Math.Max(imageSizeMax.Height, frame.Height));
			}

			// Sort glyphs take height only when some column can be sorted.
			int glyphHeight = allSortKeysUndefined ? 0 : SortGlyphSize.Height;
			return new ColumnSizing(Math.Max(Math.Max(textHeight, imageSizeMax.Height), glyphHeight));
		}

		/// <summary>Measures one header: its size (width from the column, height from the shared measures) and content sizes.</summary>
		internal void CalcColumnSize(BetterListViewColumnHeader columnHeader, Graphics graphics, ImageList imageList, BetterListViewSortList sortList, ColumnSizing sizing)
		{
			BetterListViewColumnHeaderBounds bounds = (BetterListViewColumnHeaderBounds)((IBetterListViewLayoutElementDisplayable)columnHeader).LayoutBounds;
			int width = columnHeader.Visible ? Math.Max(columnHeader.Width, 0) : 0;
			// Without a header band (HeaderStyle None) the columns still give the cells their places, with no height.
			int height = ListView != null && ListView.HeaderStyle == BetterListViewHeaderStyle.None ? 0 : sizing.ContentHeight + LayoutPadding.Vertical;

			bounds.Reset();
			bounds.SortGlyphVisible = sortList != null && sortList.Contains(columnHeader.Index) && ListView.Columns.SortGlyphsVisible;
			bounds.ImageSize = GetImageFrame(ImageSize, ImageHelper.GetElementImage(columnHeader, imageList));
			bounds.TextSize = TextMeasurer.MeasureText(graphics, columnHeader.Text, columnHeader.Font);

			int lines = GetTextLines(columnHeader, graphics, sortList);
			if (lines > 1)
			{
				bounds.TextSize = new Size(bounds.TextSize.Width, TextMeasurer.GetTextHeight(graphics, columnHeader.Font, lines));
			}

			Arrange(bounds, columnHeader, new Rectangle(0, 0, width, height));
		}

		/// <summary>
		/// Places the headers from first to last side by side, all of the height of the tallest one. Returns the number
		/// of headers, their total width and the header height.
		/// </summary>
		internal LayoutExtent CalcHeightsAndOffsets(IList<BetterListViewColumnHeader> columnHeaders, int first, int last, Size contentSize)
		{
			// The headers keep their own widths; the content size does not stretch them.
			return Place(columnHeaders, first, last);
		}

		/// <summary>Places the headers again after their widths changed.</summary>
		internal void Update(IList<BetterListViewColumnHeader> columnHeaders, int first, int last)
		{
			foreach (BetterListViewColumnHeader columnHeader in columnHeaders)
			{
				BetterListViewColumnHeaderBounds bounds = (BetterListViewColumnHeaderBounds)((IBetterListViewLayoutElementDisplayable)columnHeader).LayoutBounds;
				int width = columnHeader.Visible ? Math.Max(columnHeader.Width, 0) : 0;

				if (bounds.BoundsOuter.Width != width)
				{
					Rectangle outer = new Rectangle(bounds.BoundsOuter.Left, bounds.BoundsOuter.Top, width, bounds.BoundsOuter.Height);
					bounds.BoundsOuter = outer;
				}
			}

			Place(columnHeaders, first, last);
		}

		private LayoutExtent Place(IList<BetterListViewColumnHeader> columnHeaders, int first, int last)
		{
			if (columnHeaders.Count == 0 || first > last)
			{
				return LayoutExtent.Empty;
			}

			int height = 0;

			for (int index = 0; index < columnHeaders.Count; index++)
			{
				height = Math.Max(height, ((IBetterListViewLayoutElementDisplayable)columnHeaders[index]).LayoutBounds.BoundsOuter.Height);
			}

			// Offsets always start at the first header, so a partial range still lands where it belongs.
			int x = 0;

			for (int index = 0; index < columnHeaders.Count; index++)
			{
				BetterListViewColumnHeader columnHeader = columnHeaders[index];
				BetterListViewColumnHeaderBounds bounds = (BetterListViewColumnHeaderBounds)((IBetterListViewLayoutElementDisplayable)columnHeader).LayoutBounds;
				int width = bounds.BoundsOuter.Width;

				if (index >= first && index <= last)
				{
					Arrange(bounds, columnHeader, new Rectangle(x, 0, width, height));
				}

				x += width;
			}

			return new LayoutExtent(columnHeaders.Count, x, height);
		}

		/// <summary>Sets the header's outer bounds and arranges image, text and sort glyph within them.</summary>
		private void Arrange(BetterListViewColumnHeaderBounds bounds, BetterListViewColumnHeader columnHeader, Rectangle outer)
		{
			bounds.BoundsOuter = outer;
			bounds.BoundsOuterExtended = outer;
			bounds.BoundsSpacing = outer;
			Rectangle inner = Deflate(outer, LayoutPadding);

			bounds.BoundsInner = inner;
			bounds.BoundsBorder = new Rectangle(outer.Right - BorderWidth, outer.Top, BorderWidth * 2, outer.Height);

			int left = inner.Left;
			int right = inner.Right;
			int middle = inner.Top + (inner.Height >> 1);

			if (bounds.SortGlyphVisible && right - left >= SortGlyphSize.Width)
			{
				bounds.BoundsSortGlyph = new Rectangle(right - SortGlyphSize.Width, middle - (SortGlyphSize.Height >> 1), SortGlyphSize.Width, SortGlyphSize.Height);
				right -= SortGlyphSize.Width + ContentGap;
			}
			else
			{
				bounds.BoundsSortGlyph = Rectangle.Empty;
			}

			if (!bounds.ImageSize.IsEmpty && right - left > 0)
			{
				int frameWidth = Math.Min(bounds.ImageSize.Width, right - left);
				Rectangle frame = new Rectangle(left, middle - (bounds.ImageSize.Height >> 1), frameWidth, bounds.ImageSize.Height);
				bounds.BoundsImageFrame = frame;
				Image image = ImageHelper.GetElementImage(columnHeader, ListView != null ? ListView.ImageListColumns : null);
				bounds.BoundsImage = image != null ? BetterListViewImageSize.Fit(frame, image.Size, columnHeader.AlignHorizontalImage, columnHeader.AlignVerticalImage) : Rectangle.Empty;
				left += frameWidth + ContentGap;
			}
			else
			{
				bounds.BoundsImageFrame = Rectangle.Empty;
				bounds.BoundsImage = Rectangle.Empty;
			}

			int textWidth = Math.Max(right - left, 0);
			int textHeight = Math.Min(bounds.TextSize.Height, inner.Height);
			bounds.BoundsText = new Rectangle(left, middle - (textHeight >> 1), textWidth, textHeight);
			bounds.IsTextShrunk = bounds.TextSize.Width > textWidth;
		}

		/// <summary>Preferred width of a header: padding, image, text and sort glyph.</summary>
		internal int MeasureColumnHeaderWidth(BetterListViewColumnHeader columnHeader, Graphics graphics, ImageList imageList, bool sortGlyphVisible)
		{
			int width = LayoutPadding.Horizontal + TextMeasurer.MeasureText(graphics, columnHeader.Text, columnHeader.Font).Width;
			Size frame = GetImageFrame(ImageSize, ImageHelper.GetElementImage(columnHeader, imageList));

			if (!frame.IsEmpty)
			{
				width += frame.Width + ContentGap;
			}

			if (sortGlyphVisible)
			{
				width += SortGlyphSize.Width + ContentGap;
			}

			return width;
		}

		/// <summary>Whether the headers are wider or taller than the given size.</summary>
		internal void CheckOverflows(IList<BetterListViewColumnHeader> columnHeaders, Size size, ref bool overflowX, ref bool overflowY)
		{
			int width = 0;
			int height = 0;

			foreach (BetterListViewColumnHeader columnHeader in columnHeaders)
			{
				Rectangle outer = ((IBetterListViewLayoutElementDisplayable)columnHeader).LayoutBounds.BoundsOuter;
				width = Math.Max(width, outer.Right);
				height = Math.Max(height, outer.Bottom);
			}

			overflowX = width > size.Width;
			overflowY = height > size.Height;
		}

		/// <summary>Range of headers that show in the columns area (client coordinates) with the headers moved by the origin.</summary>
		internal AnchorState GetVisibleRange(IList<BetterListViewColumnHeader> columnHeaders, Rectangle columnsArea, Point origin, int first, int last)
		{
			if (columnHeaders.Count == 0 || columnsArea.Width <= 0)
			{
				return AnchorState.Empty;
			}

			int indexFirst = -1;
			int indexLast = -1;

			for (int index = 0; index < columnHeaders.Count; index++)
			{
				Rectangle outer = ((IBetterListViewLayoutElementDisplayable)columnHeaders[index]).LayoutBounds.BoundsOuter;
				int left = outer.Left + origin.X;
				int right = outer.Right + origin.X;

				if (right > columnsArea.Left && left < columnsArea.Right)
				{
					if (indexFirst == -1)
					{
						indexFirst = index;
					}

					indexLast = index;
				}
			}

			return indexFirst == -1 ? AnchorState.Empty : new AnchorState(indexFirst, indexLast);
		}

		/// <summary>Lines the header text needs within the column width, at most <see cref="BetterListViewLayoutBase.MaximumTextLines"/>.</summary>
		private int GetTextLines(BetterListViewColumnHeader columnHeader, Graphics graphics, BetterListViewSortList sortList)
		{
			if (MaximumTextLines <= 1 || string.IsNullOrEmpty(columnHeader.Text))
			{
				return 1;
			}

			int available = columnHeader.Width - LayoutPadding.Horizontal;
			bool shrunk;
			Size size = TextMeasurer.MeasureText(graphics, columnHeader.Text, columnHeader.Font, Math.Max(available, 1), MaximumTextLines, out shrunk);
			return CountLines(size.Height, TextMeasurer.GetTextHeight(graphics, columnHeader.Font, 1));
		}
	}
}
