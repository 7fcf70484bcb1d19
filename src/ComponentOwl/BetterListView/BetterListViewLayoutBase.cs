using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace ComponentOwl.BetterListView
{
	/// <summary>
	/// Base of the layouts that measure and place column headers, groups and items. A changed property that affects
	/// the layout is reported to the control through OnLayoutPropertyChanged.
	/// </summary>
	public abstract class BetterListViewLayoutBase
	{
		private readonly BetterListView listView;

		private bool autoSizeImages = true;
		private bool autoSizeText = true;
		private BetterListViewImageSize imageSize;
		private int minimumTextHeight;
		private int maximumTextLines = 1;
		private Padding layoutPadding;
		private int elementSpacing;
		private TextAlignmentHorizontal defaultTextAlignmentHorizontal = TextAlignmentHorizontal.Left;

		protected BetterListViewLayoutBase(BetterListView listView)
		{
			this.listView = listView;
		}

		internal BetterListView ListView
		{
			get { return listView; }
		}

		/// <summary>Whether the image size follows the largest image of the elements.</summary>
		public bool AutoSizeImages
		{
			get { return autoSizeImages; }
			set { SetProperty(ref autoSizeImages, value, LayoutPropertyKind.Bounds); }
		}

		/// <summary>Whether the text height follows the largest font of the elements.</summary>
		public bool AutoSizeText
		{
			get { return autoSizeText; }
			set { SetProperty(ref autoSizeText, value, LayoutPropertyKind.Bounds); }
		}

		/// <summary>Size of element images. The control sets it while measuring when <see cref="AutoSizeImages"/> is on.</summary>
		public BetterListViewImageSize ImageSize
		{
			get { return imageSize; }
			set { imageSize = value; }
		}

		/// <summary>Smallest height of element text. The control sets it while measuring when <see cref="AutoSizeText"/> is on.</summary>
		public int MinimumTextHeight
		{
			get { return minimumTextHeight; }
			set { minimumTextHeight = Math.Max(value, 0); }
		}

		/// <summary>Largest number of lines an element text may wrap to.</summary>
		public int MaximumTextLines
		{
			get { return maximumTextLines; }
			set
			{
				ArgumentGuard.IsTrue(value >= 1, "MaximumTextLines must be at least 1.");
				SetProperty(ref maximumTextLines, value, LayoutPropertyKind.Bounds);
			}
		}

		/// <summary>Space around the content of each element (for groups: around the items of the group).</summary>
		public Padding LayoutPadding
		{
			get { return layoutPadding; }
			set { SetProperty(ref layoutPadding, value, LayoutPropertyKind.Bounds); }
		}

		/// <summary>Space between neighbouring elements.</summary>
		public int ElementSpacing
		{
			get { return elementSpacing; }
			set
			{
				ArgumentGuard.IsTrue(value >= 0, "ElementSpacing cannot be negative.");
				SetProperty(ref elementSpacing, value, LayoutPropertyKind.Bounds);
			}
		}

		/// <summary>Alignment of text whose own alignment is Default.</summary>
		public TextAlignmentHorizontal DefaultTextAlignmentHorizontal
		{
			get { return defaultTextAlignmentHorizontal; }
			set { SetProperty(ref defaultTextAlignmentHorizontal, value, LayoutPropertyKind.Refresh); }
		}

		/// <summary>Whether the elements follow one another downwards (and the content scrolls vertically).</summary>
		public abstract bool OrientationVertical { get; }

		/// <summary>Sets a property's field and, when its value changes, tells the control.</summary>
		protected void SetProperty<T>(ref T field, T value, LayoutPropertyKind kind)
		{
			if (EqualityComparer<T>.Default.Equals(field, value)) return;
			field = value;

			if (listView != null)
			{
				listView.OnLayoutPropertyChanged(this, kind);
			}
		}

		// Defaults set by derived layouts without notifying the control.
		protected void InitializeDefaults(Padding padding, int spacing, int textLines, TextAlignmentHorizontal alignment)
		{
			layoutPadding = padding;
			elementSpacing = spacing;
			maximumTextLines = textLines;
			defaultTextAlignmentHorizontal = alignment;
		}

		protected void InitializeImages(bool autoSize, BetterListViewImageSize size)
		{
			autoSizeImages = autoSize;
			imageSize = size;
		}

		/// <summary>Frame of an image of the given size: the image size limits scale it down, fixed sizes keep the frame.</summary>
		internal static Size GetImageFrame(BetterListViewImageSize sizes, Image image)
		{
			// Every element gets the frame of the largest image, so texts stay aligned.
			if (sizes.IsFixed || !sizes.IsEmpty)
			{
				return sizes.Maximum;
			}

			return image != null ? image.Size : Size.Empty;
		}

		/// <summary>Lines of the given height that a text of the given height takes, from 1 to <see cref="MaximumTextLines"/>.</summary>
		protected int CountLines(int textHeight, int lineHeight)
		{
			lineHeight = Math.Max(lineHeight, 1);
			return Math.Max(1, Math.Min(maximumTextLines, (textHeight + lineHeight - 1) / lineHeight));
		}

		/// <summary>The rectangle without the padding (never of negative size).</summary>
		protected static Rectangle Deflate(Rectangle rectangle, Padding padding)
		{
			return new Rectangle(rectangle.Left + padding.Left, rectangle.Top + padding.Top, Math.Max(rectangle.Width - padding.Horizontal, 0), Math.Max(rectangle.Height - padding.Vertical, 0));
		}

		internal static TextAlignmentHorizontal Resolve(TextAlignmentHorizontal alignment, TextAlignmentHorizontal defaultAlignment)
		{
			return alignment == TextAlignmentHorizontal.Default ? defaultAlignment : alignment;
		}

		internal static int GetFontHeight(Graphics graphics, Font font, Dictionary<int, int> cache)
		{
			if (font == null)
			{
				return 0;
			}

			if (cache == null)
			{
				return TextMeasurer.GetTextHeight(graphics, font, 1);
			}

			int hash = font.GetHashCode();
			int height;

			if (!cache.TryGetValue(hash, out height))
			{
				height = TextMeasurer.GetTextHeight(graphics, font, 1);
				cache.Add(hash, height);
			}

			return height;
		}

		/// <summary>Range of the elements whose bounds moved by the offset meet the area.</summary>
		internal static AnchorState GetVisibleRange<T>(IList<T> elements, Rectangle area, Point offset, bool extended)
		{
			if (elements.Count == 0 || area.Width <= 0 || area.Height <= 0)
			{
				return AnchorState.Empty;
			}

			area.Offset(-offset.X, -offset.Y);

			int indexFirst = -1;
			int indexLast = -1;

			// Elements are placed in order, but grids wrap; a linear pass keeps the result exact.
			for (int index = 0; index < elements.Count; index++)
			{
				BetterListViewElementBounds bounds = ((IBetterListViewLayoutElementDisplayable)elements[index]).LayoutBounds;
				Rectangle rectangle = extended ? bounds.BoundsSpacing : bounds.BoundsOuter;

				if (rectangle.Width <= 0 && rectangle.Height <= 0)
				{
					continue;
				}

				if (rectangle.IntersectsWith(area) || (rectangle.Width == 0 && rectangle.Left >= area.Left && rectangle.Left < area.Right && rectangle.Top < area.Bottom && rectangle.Bottom > area.Top))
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

		/// <summary>Element from first to last whose extended bounds are nearest to the point; null for an empty range.</summary>
		internal static T GetNearest<T>(IList<T> elements, Point location, int first, int last) where T : class
		{
			T nearest = null;
			long distanceNearest = long.MaxValue;

			for (int index = Math.Max(first, 0); index <= Math.Min(last, elements.Count - 1); index++)
			{
				long distance = Distance(((IBetterListViewLayoutElementDisplayable)elements[index]).LayoutBounds.BoundsOuterExtended, location);

				if (distance < distanceNearest)
				{
					distanceNearest = distance;
					nearest = elements[index];
				}
			}

			return nearest;
		}

		/// <summary>Distance from a point to a rectangle (0 inside), squared.</summary>
		private static long Distance(Rectangle rectangle, Point point)
		{
			long dx = point.X < rectangle.Left ? rectangle.Left - point.X : (point.X >= rectangle.Right ? point.X - rectangle.Right + 1 : 0);
			long dy = point.Y < rectangle.Top ? rectangle.Top - point.Y : (point.Y >= rectangle.Bottom ? point.Y - rectangle.Bottom + 1 : 0);
			return dx * dx + dy * dy;
		}
	}
}
