using System;
using System.Drawing;
using System.Windows.Forms;

namespace ComponentOwl.BetterListView
{
	/// <summary>Horizontal alignment of text or image within its area.</summary>
	public enum TextAlignmentHorizontal
	{
		/// <summary>The layout's default alignment is used.</summary>
		Default,
		Left,
		Center,
		Right
	}

	/// <summary>Vertical alignment of text or image within its area.</summary>
	public enum TextAlignmentVertical
	{
		/// <summary>The layout's default alignment is used.</summary>
		Default,
		Top,
		Middle,
		Bottom
	}

	/// <summary>Border drawn around item images.</summary>
	public enum BetterListViewImageBorderType
	{
		None,
		Solid
	}

	/// <summary>Which kind of layout property has changed.</summary>
	public enum LayoutPropertyKind
	{
		/// <summary>A property that changes the size or placement of elements.</summary>
		Bounds,
		/// <summary>A property that only needs elements to be drawn again after a new layout.</summary>
		Refresh
	}

	/// <summary>
	/// Extent of laid out elements: the number of elements on one line (row or column of the grid) and the size they
	/// take.
	/// </summary>
	public struct LayoutExtent
	{
		public static readonly LayoutExtent Empty = new LayoutExtent(0, 0, 0);

		private readonly int lineLength;
		private readonly int width;
		private readonly int height;

		public LayoutExtent(int lineLength, int width, int height)
		{
			this.lineLength = lineLength;
			this.width = width;
			this.height = height;
		}

		/// <summary>Number of elements on one line; at least 1 for a non-empty extent.</summary>
		public int LineLength
		{
			get { return lineLength; }
		}

		public int Width
		{
			get { return width; }
		}

		public int Height
		{
			get { return height; }
		}

		public bool IsEmpty
		{
			get { return lineLength == 0 && width == 0 && height == 0; }
		}
	}

	/// <summary>
	/// Metrics of the area a layout fills: the size available for content (the page), whether scroll bars are needed or
	/// forced and, once items are placed, their common height. Results of group and item placement use it too.
	/// </summary>
	public struct LayoutMetrics
	{
		/// <summary>No layout has been made yet: layout is suspended until the next one.</summary>
		public static readonly LayoutMetrics Empty = new LayoutMetrics(false, false, false, false, Size.Empty, 0, true);

		private readonly bool hScrollNeeded;
		private readonly bool vScrollNeeded;
		private readonly bool hScrollForced;
		private readonly bool vScrollForced;
		private readonly Size contentSize;
		private readonly int itemHeight;
		private readonly bool isSuspended;

		public LayoutMetrics(bool hScrollNeeded, bool vScrollNeeded, bool hScrollForced, bool vScrollForced, Size contentSize)
			: this(hScrollNeeded, vScrollNeeded, hScrollForced, vScrollForced, contentSize, 0, false)
		{
		}

		public LayoutMetrics(Size contentSize, int itemHeight)
			: this(false, false, false, false, contentSize, itemHeight, false)
		{
		}

		private LayoutMetrics(bool hScrollNeeded, bool vScrollNeeded, bool hScrollForced, bool vScrollForced, Size contentSize, int itemHeight, bool isSuspended)
		{
			this.hScrollNeeded = hScrollNeeded;
			this.vScrollNeeded = vScrollNeeded;
			this.hScrollForced = hScrollForced;
			this.vScrollForced = vScrollForced;
			this.contentSize = contentSize;
			this.itemHeight = itemHeight;
			this.isSuspended = isSuspended;
		}

		public bool HScrollNeeded
		{
			get { return hScrollNeeded; }
		}

		public bool VScrollNeeded
		{
			get { return vScrollNeeded; }
		}

		public bool HScrollForced
		{
			get { return hScrollForced; }
		}

		public bool VScrollForced
		{
			get { return vScrollForced; }
		}

		/// <summary>Size available for the content.</summary>
		public Size ContentSize
		{
			get { return contentSize; }
		}

		/// <summary>Size of one page of content (the visible content area).</summary>
		public Size PageSize
		{
			get { return contentSize; }
		}

		/// <summary>Common height of items; 0 when every item keeps its own measured height.</summary>
		public int ItemHeight
		{
			get { return itemHeight; }
		}

		/// <summary>Whether layout waits for the next measurement (nothing has been measured).</summary>
		public bool IsSuspended
		{
			get { return isSuspended; }
		}

		/// <summary>Whether there is nothing to lay out.</summary>
		public bool IsEmpty
		{
			get { return isSuspended; }
		}

		/// <summary>Whether the content area is too small to hold even one page, so nothing is laid out.</summary>
		public bool ForceSinglePage
		{
			get { return contentSize.Width <= 0 || contentSize.Height <= 0; }
		}
	}

	/// <summary>
	/// Common measure of the column headers computed before each header is sized: the height of the header content
	/// (the tallest text, image or sort glyph).
	/// </summary>
	public struct ColumnSizing
	{
		public static readonly ColumnSizing Empty = new ColumnSizing();

		private readonly int contentHeight;
		private readonly bool isValid;

		public ColumnSizing(int contentHeight)
		{
			this.contentHeight = contentHeight;
			isValid = true;
		}

		public int ContentHeight
		{
			get { return contentHeight; }
		}

		public bool IsEmpty
		{
			get { return !isValid; }
		}
	}

	/// <summary>
	/// Size of images in a layout: images larger than <see cref="Maximum"/> are scaled down; equal minimum and maximum
	/// give every image the same frame.
	/// </summary>
	public struct BetterListViewImageSize
	{
		public static readonly BetterListViewImageSize Empty = new BetterListViewImageSize(Size.Empty, Size.Empty);

		private readonly Size minimum;
		private readonly Size maximum;

		public BetterListViewImageSize(Size size)
			: this(size, size)
		{
		}

		public BetterListViewImageSize(Size minimum, Size maximum)
		{
			this.minimum = minimum;
			this.maximum = new Size(Math.Max(minimum.Width, maximum.Width), Math.Max(minimum.Height, maximum.Height));
		}

		/// <summary>Largest size of an image; larger images are scaled down.</summary>
		public Size Maximum
		{
			get { return maximum; }
		}

		/// <summary>Whether every image gets the same frame, whatever its own size.</summary>
		public bool IsFixed
		{
			get { return minimum == maximum && !minimum.IsEmpty; }
		}

		public bool IsEmpty
		{
			get { return maximum.Width == 0 || maximum.Height == 0; }
		}

		/// <summary>
		/// Places an image of the given size into the frame: scaled down with its aspect ratio kept when it does not
		/// fit, then aligned.
		/// </summary>
		public static Rectangle Fit(Rectangle frame, Size imageSize, TextAlignmentHorizontal alignHorizontal, TextAlignmentVertical alignVertical)
		{
			if (frame.Width <= 0 || frame.Height <= 0 || imageSize.Width <= 0 || imageSize.Height <= 0)
			{
				return new Rectangle(frame.Location, Size.Empty);
			}

			return Align(frame, Scale(imageSize, frame.Size), alignHorizontal, alignVertical);
		}

		/// <summary>Places a size that fits into the frame by the alignments (Default centers).</summary>
		internal static Rectangle Align(Rectangle frame, Size size, TextAlignmentHorizontal alignHorizontal, TextAlignmentVertical alignVertical)
		{
			int x;
			int y;

			switch (alignHorizontal)
			{
				case TextAlignmentHorizontal.Left:
					x = frame.Left;
					break;
				case TextAlignmentHorizontal.Right:
					x = frame.Right - size.Width;
					break;
				default:
					x = frame.Left + ((frame.Width - size.Width) >> 1);
					break;
			}

			switch (alignVertical)
			{
				case TextAlignmentVertical.Top:
					y = frame.Top;
					break;
				case TextAlignmentVertical.Bottom:
					y = frame.Bottom - size.Height;
					break;
				default:
					y = frame.Top + ((frame.Height - size.Height) >> 1);
					break;
			}

			return new Rectangle(x, y, size.Width, size.Height);
		}

		private static Size Scale(Size size, Size limit)
		{
			if (limit.Width <= 0 || limit.Height <= 0 || (size.Width <= limit.Width && size.Height <= limit.Height))
			{
				return size;
			}

			double ratio = Math.Min((double)limit.Width / size.Width, (double)limit.Height / size.Height);
			return new Size(Math.Max(1, (int)(size.Width * ratio)), Math.Max(1, (int)(size.Height * ratio)));
		}
	}

	/// <summary>
	/// Measures text the way the control draws it (GDI text through <see cref="TextRenderer"/>).
	/// </summary>
	public static class TextMeasurer
	{
		public const TextFormatFlags FormatSingleLine = TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding | TextFormatFlags.SingleLine;
		public const TextFormatFlags FormatMultiLine = TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding | TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl;

		/// <summary>Height of the given number of text lines in the font.</summary>
		public static int GetTextHeight(Graphics graphics, Font font, int lines)
		{
			if (font == null || lines <= 0)
			{
				return 0;
			}

			int lineHeight = Measure(graphics, "Ag", font, int.MaxValue, FormatSingleLine).Height;

			return Math.Max(lineHeight, font.Height) * lines;
		}

		/// <summary>Size of the text on one line, without limits.</summary>
		public static Size MeasureText(Graphics graphics, string text, Font font)
		{
			if (string.IsNullOrEmpty(text) || font == null)
			{
				return Size.Empty;
			}

			return Measure(graphics, text, font, int.MaxValue, FormatSingleLine);
		}

		/// <summary>
		/// Size of the text when it may take at most <paramref name="maxWidth"/> pixels and <paramref name="maxLines"/>
		/// lines; <paramref name="isShrunk"/> tells whether it had to be cut.
		/// </summary>
		public static Size MeasureText(Graphics graphics, string text, Font font, int maxWidth, int maxLines, out bool isShrunk)
		{
			isShrunk = false;

			if (string.IsNullOrEmpty(text) || font == null)
			{
				return Size.Empty;
			}

			Size single = MeasureText(graphics, text, font);

			if (maxWidth <= 0 || single.Width <= maxWidth)
			{
				return single;
			}

			if (maxLines <= 1)
			{
				isShrunk = true;
				return new Size(maxWidth, single.Height);
			}

			Size wrapped = Measure(graphics, text, font, maxWidth, FormatMultiLine);
			int maxHeight = GetTextHeight(graphics, font, 1) * maxLines;

			if (wrapped.Height > maxHeight || wrapped.Width > maxWidth)
			{
				isShrunk = true;
			}

			return new Size(Math.Min(wrapped.Width, maxWidth), Math.Min(wrapped.Height, maxHeight));
		}

		private static Size Measure(Graphics graphics, string text, Font font, int maxWidth, TextFormatFlags flags)
		{
			Size proposed = new Size(maxWidth, int.MaxValue);
			return graphics != null ? TextRenderer.MeasureText(graphics, text, font, proposed, flags) : TextRenderer.MeasureText(text, font, proposed, flags);
		}
	}
}
