/*
 * Draws the visible parts of the list control. PaintColors mixes a colour into a background by a 0
 * to 1 amount and builds the shared fills, soft-cornered frames, focus rectangles and text flags.
 * BackgroundPainter uses those for the background and sorted column band, grid lines, the drag
 * rectangle, column headers, group bands and headers, item cell colours, item selection and item
 * content. Each method reads precomputed bounds from its arguments and returns early when they are
 * empty or too small, and looks are picked by switching on state values to choose a base colour
 * and blend amounts. Brushes, pens and bitmaps are disposed, and changed clips and smoothing modes
 * are put back before returning.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Windows.Forms.VisualStyles;
using ContentAlignment = System.Drawing.ContentAlignment;

namespace ComponentOwl.BetterListView
{
	/// <summary>
	/// Colours of the looks, derived from the system colours and the control's back colour.
	/// </summary>
	internal static class PaintColors
	{
		/// <summary>
		/// Mixes the colour into the background: amount 1 gives the colour, 0 the background.
		/// </summary>
		public static Color Blend(Color color, Color background, float amount)
		{
			// An empty background means none was given, so the window colour stands in.
			if (background.IsEmpty)
				background = SystemColors.Window;

			// Amounts outside 0 to 1 are clamped, so callers can pass any float.
			amount = Math.Max(0f, Math.Min(1f, amount));

			// Each channel is a weighted mean and the result is opaque, whatever the alpha of the
			// inputs: (0, 120, 215) over white at 0.24 gives (194, 223, 245).
			return Color.FromArgb(
				(int)Math.Round(color.R * amount + background.R * (1f - amount)),
				(int)Math.Round(color.G * amount + background.G * (1f - amount)),
				(int)Math.Round(color.B * amount + background.B * (1f - amount)));
		}

		public static void Fill(Graphics graphics, Color color, Rectangle bounds)
		{
			using (Brush brush = new SolidBrush(color))
			{
				graphics.FillRectangle(brush, bounds);
			}
		}

		/// <summary>
		/// Fill and frame of a highlighted area (hot, selected, drop target) over the background.
		/// </summary>
		public static void FillHighlight(Graphics graphics, Rectangle bounds, Color baseColor, Color background, float fill, float frame, bool innerFrame)
		{
			// Nothing is drawn for empty or inverted bounds.
			if (bounds.Width <= 0 || bounds.Height <= 0)
				return;

			Color colorFill = Blend(baseColor, background, fill);

			// The gradient runs from colorFill lightened 35% toward white down to colorFill
			// itself. It spans a pixel beyond the fill at top and bottom, so the first and last
			// rows do not take the wrapped colour of the brush's tiling.
			using (Brush brush = new LinearGradientBrush(new Rectangle(bounds.X, bounds.Y - 1, bounds.Width, bounds.Height + 2),
				Blend(Color.White, colorFill, 0.35f), colorFill, LinearGradientMode.Vertical))
			{
				graphics.FillRectangle(brush, bounds);
			}

			// The frame amount blends its own colour, so a frame of 0 draws no frame.
			if (frame > 0f)
				DrawFrame(graphics, bounds, Blend(baseColor, background, frame));

			// The inner frame is a translucent white line one pixel in. Subtracting 3 from the
			// size covers x + 1 to Right - 2 because DrawRectangle adds a pixel. Bounds of 4 or
			// less have no room for it.
			if (innerFrame && bounds.Width > 4 && bounds.Height > 4)
			{
				using (Pen pen = new Pen(Color.FromArgb(112, Color.White)))
				{
					graphics.DrawRectangle(pen, bounds.X + 1, bounds.Y + 1, bounds.Width - 3, bounds.Height - 3);
				}
			}
		}

		/// <summary>
		/// One pixel frame inside the bounds, with the corner pixels left out (slightly rounded look).
		/// </summary>
		public static void DrawFrame(Graphics graphics, Rectangle bounds, Color color)
		{
			if (bounds.Width <= 0 || bounds.Height <= 0)
				return;

			using (Pen pen = new Pen(color))
			{
				// Under 3 pixels there are no corners to skip, so a plain rectangle is drawn.
				if (bounds.Width < 3 || bounds.Height < 3)
				{
					graphics.DrawRectangle(pen, bounds.X, bounds.Y, bounds.Width - 1, bounds.Height - 1);
					return;
				}

				// Each side stops a pixel short of the corners: bounds at x 0 with width 10 give a
				// top line from 1 to 8, leaving pixels 0 and 9 blank.
				graphics.DrawLine(pen, bounds.Left + 1, bounds.Top, bounds.Right - 2, bounds.Top);
				graphics.DrawLine(pen, bounds.Left + 1, bounds.Bottom - 1, bounds.Right - 2, bounds.Bottom - 1);
				graphics.DrawLine(pen, bounds.Left, bounds.Top + 1, bounds.Left, bounds.Bottom - 2);
				graphics.DrawLine(pen, bounds.Right - 1, bounds.Top + 1, bounds.Right - 1, bounds.Bottom - 2);
			}
		}

		/// <summary>
		/// Dotted focus rectangle inside the bounds.
		/// </summary>
		public static void DrawFocus(Graphics graphics, Rectangle bounds, Color background)
		{
			// The focus rectangle sits one pixel inside, so it needs bounds wider and taller than
			// 2.
			if (bounds.Width <= 2 || bounds.Height <= 2)
				return;

			ControlPaint.DrawFocusRectangle(graphics, new Rectangle(bounds.X + 1, bounds.Y + 1, bounds.Width - 2, bounds.Height - 2),
				SystemColors.ControlText, background.IsEmpty ? SystemColors.Window : background);
		}

		/// <summary>
		/// Default horizontal alignment maps to left, and any vertical value other than top or
		/// bottom maps to vertical centre.
		/// </summary>
		public static TextFormatFlags AlignmentFlags(TextAlignmentHorizontal horizontal, TextAlignmentVertical vertical)
		{
			TextFormatFlags flags;

			switch (horizontal)
			{
				case TextAlignmentHorizontal.Center:
					flags = TextFormatFlags.HorizontalCenter;
					break;
				case TextAlignmentHorizontal.Right:
					flags = TextFormatFlags.Right;
					break;
				default:
					flags = TextFormatFlags.Left;
					break;
			}

			switch (vertical)
			{
				case TextAlignmentVertical.Top:
					flags |= TextFormatFlags.Top;
					break;
				case TextAlignmentVertical.Bottom:
					flags |= TextFormatFlags.Bottom;
					break;
				default:
					flags |= TextFormatFlags.VerticalCenter;
					break;
			}

			return flags;
		}
	}

	/// <summary>
	/// Paints the control: background, column headers, group headers and backgrounds, item backgrounds,
	/// selection and content, grid lines and the drag selection, for the control's Draw... methods.
	/// </summary>
	internal static class BackgroundPainter
	{
		/// <summary>
		/// Gap between the header's top and bottom edges and the ends of its vertical separator
		/// lines.
		/// </summary>
		private const int HeaderSeparatorMargin = 3;
		/// <summary>
		/// Gap kept between the group header line and the text, image, expand button and header
		/// edges.
		/// </summary>
		private const int GroupLineGap = 8;

		#region Background

		/// <summary>
		/// Fills the background, highlights the first sorted column (in Details view, when the event asks for it)
		/// and draws the background image with its layout, alignment and opacity.
		/// </summary>
		public static void PaintBackground(BetterListViewDrawBackgroundEventArgs eventArgs, Image backgroundImage, ContentAlignment alignment, ImageLayout imageLayout, byte opacity, Color backColor, Color sortedColumnColor, bool enabled)
		{
			Graphics graphics = eventArgs.Graphics;
			Rectangle bounds = eventArgs.Bounds;

			if (bounds.Width <= 0 || bounds.Height <= 0)
				return;

			// A disabled control shows its background toward the system control colour.
			Color background = enabled ? backColor : PaintColors.Blend(SystemColors.Control, backColor, 0.5f);

			PaintColors.Fill(graphics, background, bounds);

			// The sorted band uses the column header's horizontal span over the full height of the
			// background. A column at left 100 and width 80 in bounds 0, 0, 500, 300 gives a band
			// at 100, 0, 80, 300. Disabled controls show it blended 40% into the background.
			if (eventArgs.DrawSortedColumn && eventArgs.ColumnHeaderBounds != null && !sortedColumnColor.IsEmpty)
			{
				Rectangle column = eventArgs.ColumnHeaderBounds.BoundsOuter;
				Rectangle band = Rectangle.Intersect(bounds, new Rectangle(column.Left, bounds.Top, column.Width, bounds.Height));

				if (band.Width > 0 && band.Height > 0)
					PaintColors.Fill(graphics, enabled ? sortedColumnColor : PaintColors.Blend(sortedColumnColor, background, 0.4f), band);
			}

			// Zero opacity skips the image.
			if (backgroundImage != null && opacity != 0)
				DrawBackgroundImage(graphics, backgroundImage, bounds, alignment, imageLayout, opacity, enabled);
		}

		private static void DrawBackgroundImage(Graphics graphics, Image image, Rectangle bounds, ContentAlignment alignment, ImageLayout imageLayout, byte opacity, bool enabled)
		{
			Size size = image.Size;

			if (size.Width <= 0 || size.Height <= 0)
				return;

			// The Clip getter returns a copy, which the finally block puts back and disposes, so
			// the clip narrowed here does not leak into later painting.
			Region clip = graphics.Clip;

			try
			{
				graphics.IntersectClip(bounds);

				switch (imageLayout)
				{
					case ImageLayout.Tile:
						// The tile is faded beforehand: a texture brush ignores image attributes under Mono.
						using (Bitmap tile = new Bitmap(size.Width, size.Height))
						{
							using (Graphics tileGraphics = Graphics.FromImage(tile))
								ImageHelper.DrawImageDirect(tileGraphics, image, new Rectangle(Point.Empty, size), enabled, opacity);

							using (TextureBrush brush = new TextureBrush(tile))
							{
								brush.WrapMode = WrapMode.Tile;
								// Moving the brush origin to the bounds corner starts the tiles
								// there rather than at the surface origin.
								brush.TranslateTransform(bounds.Left, bounds.Top);
								graphics.FillRectangle(brush, bounds);
							}
						}
						break;

					case ImageLayout.Stretch:
						ImageHelper.DrawImageDirect(graphics, image, bounds, enabled, opacity);
						break;

					// Zoom and Center both centre the image and ignore the alignment argument;
					// Center keeps the image's own size.
					case ImageLayout.Zoom:
						Size zoomed = ImageHelper.FitSize(size, bounds.Size);
						ImageHelper.DrawImageDirect(graphics, image, new Rectangle(AlignedLocation(bounds, zoomed, ContentAlignment.MiddleCenter), zoomed), enabled, opacity);
						break;

					case ImageLayout.Center:
						ImageHelper.DrawImageDirect(graphics, image, new Rectangle(AlignedLocation(bounds, size, ContentAlignment.MiddleCenter), size), enabled, opacity);
						break;

					default:
						// Native size, placed by the alignment.
						ImageHelper.DrawImageDirect(graphics, image, new Rectangle(AlignedLocation(bounds, size, alignment), size), enabled, opacity);
						break;
				}
			}
			finally
			{
				graphics.Clip = clip;
				clip.Dispose();
			}
		}

		private static Point AlignedLocation(Rectangle bounds, Size size, ContentAlignment alignment)
		{
			int x;
			int y;

			switch (alignment)
			{
				case ContentAlignment.TopCenter:
				case ContentAlignment.MiddleCenter:
				case ContentAlignment.BottomCenter:
					// Centring uses integer division: bounds at left 0 with width 100 and an image
					// 31 wide put it at x 34. An image larger than the bounds gets a negative
					// offset and is trimmed by the clip.
					x = bounds.Left + (bounds.Width - size.Width) / 2;
					break;
				case ContentAlignment.TopRight:
				case ContentAlignment.MiddleRight:
				case ContentAlignment.BottomRight:
					x = bounds.Right - size.Width;
					break;
				// Left alignments and any other value start at the left edge; the vertical switch
				// below treats Top values and others the same way, at the top.
				default:
					x = bounds.Left;
					break;
			}

			switch (alignment)
			{
				case ContentAlignment.MiddleLeft:
				case ContentAlignment.MiddleCenter:
				case ContentAlignment.MiddleRight:
					y = bounds.Top + (bounds.Height - size.Height) / 2;
					break;
				case ContentAlignment.BottomLeft:
				case ContentAlignment.BottomCenter:
				case ContentAlignment.BottomRight:
					y = bounds.Bottom - size.Height;
					break;
				default:
					y = bounds.Top;
					break;
			}

			return new Point(x, y);
		}

		/// <summary>
		/// Draws the grid lines of the Details view: a vertical line at the right edge of each visible column and,
		/// for grid line settings beyond vertical ones, a horizontal line under each displayed item.
		/// </summary>
		public static void DrawGridLines(Graphics graphics, BetterListViewGridLines gridLines, IList<BetterListViewColumnHeader> columnHeaders, AnchorState columnRange, IList<BetterListViewItem> items, AnchorState itemRange, Rectangle contentBounds, Point offset, Color color)
		{
			if (gridLines == BetterListViewGridLines.None || contentBounds.Width <= 0 || contentBounds.Height <= 0)
				return;

			// An empty colour falls back to the system control colour.
			using (Pen pen = new Pen(color.IsEmpty ? SystemColors.Control : color))
			{
				if ((gridLines & BetterListViewGridLines.Vertical) == BetterListViewGridLines.Vertical && !columnRange.IsEmpty)
				{
					// Vertical lines stop at the group header bands, which are drawn later over them.
					GraphicsState state = graphics.Save();
					// The control is found through the first column header; with no headers no
					// group band is cut out.
					BetterListView listView = columnHeaders.Count != 0 ? columnHeaders[0].ListView : null;

					if (listView != null && listView.ShowGroups)
					{
						// Each displayed group's header band is removed from the clip, and the
						// default group's band only when its header is shown.
						foreach (BetterListViewGroup group in listView.Groups)
							ExcludeGroupHeader(graphics, group, offset);

						if (listView.ShowDefaultGroupHeader)
							ExcludeGroupHeader(graphics, listView.DefaultGroup, offset);
					}

					// The range is clamped at 0 and at the last header, so a negative start or an
					// end past the list stays within the headers.
					for (int index = Math.Max(columnRange.Start, 0); index <= columnRange.End && index < columnHeaders.Count; index++)
					{
						BetterListViewElementBounds bounds = ((IBetterListViewLayoutElementDisplayable)columnHeaders[index]).LayoutBounds;

						if (bounds == null || bounds.BoundsOuter.Width <= 0)
							continue;

						// The line sits on the column's last pixel moved by the scroll offset: a
						// right edge of 160 with offset -40 draws at x 119, and only inside the
						// content area.
						int x = bounds.BoundsOuter.Right - 1 + offset.X;

						if (x >= contentBounds.Left && x < contentBounds.Right)
							graphics.DrawLine(pen, x, contentBounds.Top, x, contentBounds.Bottom - 1);
					}

					// Restoring drops the excluded header bands, so the horizontal lines and later
					// drawing are not clipped by them.
					graphics.Restore(state);
				}

				// This tests for anything but exactly Vertical, so horizontal lines are drawn for
				// the other settings, including ones that also set the vertical flag.
				if (gridLines != BetterListViewGridLines.Vertical && !itemRange.IsEmpty)
				{
					for (int index = Math.Max(itemRange.Start, 0); index <= itemRange.End && index < items.Count; index++)
					{
						BetterListViewItem item = items[index];

						// Only items in the Displayed state get a line; their layout bounds are
						// read after this check.
						if (((IBetterListViewStateElement)item).State != ElementState.Displayed)
							continue;

						BetterListViewElementBounds bounds = ((IBetterListViewLayoutElementDisplayable)item).LayoutBounds;
						// Each line runs along the item's bottom pixel row, shifted by the
						// vertical scroll offset.
						int y = bounds.BoundsOuter.Bottom - 1 + offset.Y;

						if (y >= contentBounds.Top && y < contentBounds.Bottom)
							graphics.DrawLine(pen, contentBounds.Left, y, contentBounds.Right - 1, y);
					}
				}
			}
		}

		private static void ExcludeGroupHeader(Graphics graphics, BetterListViewGroup group, Point offset)
		{
			if (((IBetterListViewStateElement)group).State != ElementState.Displayed)
				return;

			// The cast expects group bounds; their selection rectangle is the header band, shifted
			// by the same offset as the lines.
			Rectangle header = ((BetterListViewGroupBounds)((IBetterListViewLayoutElementDisplayable)group).LayoutBounds).BoundsSelection;
			header.Offset(offset);
			graphics.ExcludeClip(header);
		}

		/// <summary>
		/// Draws the rectangle of a mouse drag selection: a translucent fill with a frame.
		/// </summary>
		public static void DrawDragSelection(Graphics graphics, Rectangle rectangle)
		{
			// A drag to the left or up gives a negative size, which is flipped: X 50 with width
			// -30 becomes X 20 with width 30.
			if (rectangle.Width < 0)
				rectangle = new Rectangle(rectangle.Right, rectangle.Top, -rectangle.Width, rectangle.Height);

			if (rectangle.Height < 0)
				rectangle = new Rectangle(rectangle.Left, rectangle.Bottom, rectangle.Width, -rectangle.Height);

			// Only a drag with no size at all is skipped; a zero width or height alone still draws
			// a line.
			if (rectangle.Width == 0 && rectangle.Height == 0)
				return;

			Color highlight = SystemColors.Highlight;

			// The fill is the highlight colour at alpha 64, so items show through it.
			PaintColors.Fill(graphics, Color.FromArgb(64, highlight), rectangle);

			using (Pen pen = new Pen(highlight))
			{
				// Width and height minus one, never below zero, keep the frame inside the fill
				// because DrawRectangle adds a pixel.
				graphics.DrawRectangle(pen, rectangle.X, rectangle.Y, Math.Max(rectangle.Width - 1, 0), Math.Max(rectangle.Height - 1, 0));
			}
		}

		#endregion

		#region Column headers

		/// <summary>
		/// Fills a column header background with the look chosen for its position and state.
		/// </summary>
		public static void DrawColumnHeaderBackground(Graphics graphics, Rectangle bounds, ColumnHeaderBrushes brushes)
		{
			if (brushes == ColumnHeaderBrushes.None || bounds.Width <= 0 || bounds.Height <= 0)
				return;

			BetterListViewColumnHeaderState state;

			// The First, Middle and Last variants of a look share one state; every other value,
			// including the unused area, fills as Normal.
			switch (brushes)
			{
				case ColumnHeaderBrushes.FirstHot:
				case ColumnHeaderBrushes.MiddleHot:
				case ColumnHeaderBrushes.LastHot:
					state = BetterListViewColumnHeaderState.Hot;
					break;
				case ColumnHeaderBrushes.FirstPressed:
				case ColumnHeaderBrushes.MiddlePressed:
				case ColumnHeaderBrushes.LastPressed:
					state = BetterListViewColumnHeaderState.Pressed;
					break;
				case ColumnHeaderBrushes.FirstSorted:
				case ColumnHeaderBrushes.MiddleSorted:
				case ColumnHeaderBrushes.LastSorted:
					state = BetterListViewColumnHeaderState.Sorted;
					break;
				default:
					state = BetterListViewColumnHeaderState.Normal;
					break;
			}

			FillColumnHeader(graphics, bounds, state);

			// The area right of the last column gets the fill and bottom line but no separators.
			if (brushes == ColumnHeaderBrushes.UnusedBackground)
				return;

			// Separator on the right edge; every column but the first has a light edge on its left, which
			// together with the neighbour's separator gives the raised divider.
			using (Pen pen = new Pen(PaintColors.Blend(SystemColors.ControlDark, SystemColors.Window, 0.6f)))
			{
				// With the 3 pixel margin, a 24 pixel high header gets a separator from Top + 3 to
				// Top + 20.
				graphics.DrawLine(pen, bounds.Right - 1, bounds.Top + HeaderSeparatorMargin, bounds.Right - 1, bounds.Bottom - 1 - HeaderSeparatorMargin);
			}

			if (brushes != ColumnHeaderBrushes.FirstNormal && brushes != ColumnHeaderBrushes.FirstHot && brushes != ColumnHeaderBrushes.FirstPressed && brushes != ColumnHeaderBrushes.FirstSorted)
			{
				using (Pen pen = new Pen(SystemColors.Window))
				{
					graphics.DrawLine(pen, bounds.Left, bounds.Top + HeaderSeparatorMargin, bounds.Left, bounds.Bottom - 1 - HeaderSeparatorMargin);
				}
			}

			if (state == BetterListViewColumnHeaderState.Pressed)
			{
				// Pressed headers look sunken.
				using (Pen pen = new Pen(PaintColors.Blend(SystemColors.ControlDark, SystemColors.Window, 0.5f)))
				{
					graphics.DrawLine(pen, bounds.Left, bounds.Top, bounds.Right - 1, bounds.Top);
					graphics.DrawLine(pen, bounds.Left, bounds.Top, bounds.Left, bounds.Bottom - 1);
				}
			}
		}

		/// <summary>
		/// Fills the header row right of the last column.
		/// </summary>
		public static void DrawColumnHeaderUnusedArea(Graphics graphics, Rectangle bounds, ColumnHeaderBrushes brushes)
		{
			// The unused area shares the header routine, which stops after the fill when given
			// UnusedBackground.
			DrawColumnHeaderBackground(graphics, bounds, brushes);
		}

		private static void FillColumnHeader(Graphics graphics, Rectangle bounds, BetterListViewColumnHeaderState state)
		{
			Color window = SystemColors.Window;
			Color highlight = SystemColors.Highlight;
			Color top;
			Color bottom;

			switch (state)
			{
				// Hot and Sorted darken toward the bottom, while Pressed is darker at the top than
				// at the bottom, turning the gradient around.
				case BetterListViewColumnHeaderState.Hot:
					top = PaintColors.Blend(highlight, window, 0.10f);
					bottom = PaintColors.Blend(highlight, window, 0.22f);
					break;
				case BetterListViewColumnHeaderState.Pressed:
					top = PaintColors.Blend(highlight, window, 0.32f);
					bottom = PaintColors.Blend(highlight, window, 0.20f);
					break;
				case BetterListViewColumnHeaderState.Sorted:
					top = PaintColors.Blend(highlight, window, 0.05f);
					bottom = PaintColors.Blend(highlight, SystemColors.Control, 0.12f);
					break;
				// Normal runs from the window colour to a 70% blend of the control colour.
				default:
					top = window;
					bottom = PaintColors.Blend(SystemColors.Control, window, 0.7f);
					break;
			}

			using (Brush brush = new LinearGradientBrush(new Rectangle(bounds.X, bounds.Y - 1, bounds.Width, bounds.Height + 2), top, bottom, LinearGradientMode.Vertical))
			{
				graphics.FillRectangle(brush, bounds);
			}

			// Every state gets the same darker line along the bottom row.
			using (Pen pen = new Pen(PaintColors.Blend(SystemColors.ControlDark, window, 0.5f)))
			{
				graphics.DrawLine(pen, bounds.Left, bounds.Bottom - 1, bounds.Right - 1, bounds.Bottom - 1);
			}
		}

		/// <summary>
		/// Draws the column header content: image, text and sort glyph. A pressed header shows its content shifted
		/// by a pixel; a disabled control draws it greyed out.
		/// </summary>
		public static void DrawColumnHeader(BetterListViewDrawColumnHeaderEventArgs eventArgs, ImageList imageList, BetterListViewSortOrder sortOrder, bool enabled, int maximumTextLines)
		{
			Graphics graphics = eventArgs.Graphics;
			BetterListViewColumnHeader columnHeader = eventArgs.ColumnHeader;
			BetterListViewColumnHeaderBounds bounds = eventArgs.ColumnHeaderBounds;

			// The one pixel shift is applied alike to the image, text and sort glyph bounds.
			int shift = eventArgs.ColumnHeaderStateInfo.ColumnHeaderState == BetterListViewColumnHeaderState.Pressed ? 1 : 0;

			Image image = ImageHelper.GetElementImage(columnHeader, imageList);

			if (image != null && !bounds.BoundsImage.IsEmpty)
			{
				Rectangle boundsImage = bounds.BoundsImage;
				boundsImage.Offset(shift, shift);
				ImageHelper.DrawImage(graphics, columnHeader, image, boundsImage, TextAlignmentHorizontal.Center, enabled, false);
			}

			string text = columnHeader.Text;

			if (!string.IsNullOrEmpty(text) && !bounds.BoundsText.IsEmpty)
			{
				Rectangle boundsText = bounds.BoundsText;
				boundsText.Offset(shift, shift);

				Color color = enabled ? columnHeader.ForeColor : SystemColors.GrayText;
				TextFormatFlags flags = PaintColors.AlignmentFlags(columnHeader.AlignHorizontal, TextAlignmentVertical.Middle) |
					TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding | TextFormatFlags.PreserveGraphicsClipping;

				// More than one allowed line wraps words; otherwise the text is a single line.
				// Both end with an ellipsis when cut.
				flags |= maximumTextLines > 1 ? (TextFormatFlags.WordBreak | TextFormatFlags.EndEllipsis) : (TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);

				TextRenderer.DrawText(graphics, text, columnHeader.Font, boundsText, color, flags);
			}

			// No glyph is drawn for sort orders other than ascending and descending, even when
			// bounds were reserved for one.
			if (!bounds.BoundsSortGlyph.IsEmpty && (sortOrder == BetterListViewSortOrder.Ascending || sortOrder == BetterListViewSortOrder.Descending))
			{
				Rectangle boundsGlyph = bounds.BoundsSortGlyph;
				boundsGlyph.Offset(shift, shift);
				DrawSortGlyph(graphics, boundsGlyph, sortOrder == BetterListViewSortOrder.Ascending, enabled);
			}
		}

		private static void DrawSortGlyph(Graphics graphics, Rectangle bounds, bool ascending, bool enabled)
		{
			// The width is capped by the layout's glyph size and made odd so the tip falls on a
			// whole pixel: 10 becomes 9, giving a height of 5. Under 3 nothing is drawn.
			int width = Math.Min(bounds.Width, BetterListViewLayoutColumns.SortGlyphSize.Width);

			if ((width & 1) == 0)
				width--;

			if (width < 3)
				return;

			int height = width / 2 + 1;
			int x = bounds.Left + (bounds.Width - width) / 2;
			int y = bounds.Top + (bounds.Height - height) / 2;

			// Ascending points up with the tip at the top; descending points down with the tip at
			// the bottom.
			Point[] points = ascending
				? new Point[] { new Point(x, y + height), new Point(x + width / 2, y), new Point(x + width, y + height) }
				: new Point[] { new Point(x, y), new Point(x + width, y), new Point(x + width / 2, y + height) };

			using (Brush brush = new SolidBrush(enabled ? PaintColors.Blend(SystemColors.ControlText, SystemColors.Window, 0.55f) : SystemColors.GrayText))
			{
				// Anti-aliasing is switched on for the triangle only, and the previous mode is put
				// back afterwards.
				SmoothingMode mode = graphics.SmoothingMode;
				graphics.SmoothingMode = SmoothingMode.AntiAlias;
				graphics.FillPolygon(brush, points);
				graphics.SmoothingMode = mode;
			}
		}

		#endregion

		#region Groups

		/// <summary>
		/// Draws the band behind a group header: a light gradient of the group text colour fading into the
		/// control background, so that each group stands out from the one above it.
		/// </summary>
		public static void DrawGroupBackground(Graphics graphics, BetterListViewGroup group, BetterListViewGroupBounds bounds)
		{
			Rectangle band = bounds.BoundsSelection;

			if (band.Width <= 0 || band.Height <= 0)
				return;

			BetterListView listView = group.ListView;
			// A group not in a list uses the window colour as background.
			Color background = listView != null ? listView.BackColor : SystemColors.Window;
			Color fore = group.ForeColor;

			// The band starts at 6% of the group text colour on the left and fades to the
			// background on the right. The gradient is a pixel wider on each side so its ends do
			// not wrap into the band.
			using (Brush brush = new LinearGradientBrush(new Rectangle(band.X - 1, band.Y, band.Width + 2, band.Height), PaintColors.Blend(fore, background, 0.06f), background, LinearGradientMode.Horizontal))
			{
				graphics.FillRectangle(brush, band);
			}
		}

		/// <summary>
		/// Draws a group header: the highlight of its look, the expand button, the image, the header text and the
		/// line that runs beside the text.
		/// </summary>
		public static void DrawGroupHeader(BetterListViewDrawGroupEventArgs eventArgs, ImageList imageList, TextAlignmentHorizontal textAlignment, TextAlignmentHorizontal imageAlignment, GroupDrawBounds look, ExpandButtonImage expandButton, Color backColor, bool enabled)
		{
			Graphics graphics = eventArgs.Graphics;
			BetterListViewGroup group = eventArgs.Group;
			BetterListViewGroupBounds bounds = eventArgs.GroupBounds;
			Rectangle boundsHeader = bounds.BoundsSelection;

			// The highlight is drawn first, so the button, image and text lie on top of it.
			DrawGroupHighlight(graphics, boundsHeader, look, backColor);

			if (expandButton != ExpandButtonImage.None && !bounds.BoundsExpandButton.IsEmpty)
				DrawGroupExpandButton(graphics, bounds.BoundsExpandButton, expandButton, backColor, enabled);

			Image image = ImageHelper.GetElementImage(group, imageList);

			if (image != null && !bounds.BoundsImage.IsEmpty)
				ImageHelper.DrawImage(graphics, group, image, bounds.BoundsImage, imageAlignment, enabled, false);

			string text = group.Header;
			Rectangle boundsText = bounds.BoundsText;

			// Without room for text, the lines beside it are not drawn either.
			if (boundsText.Width <= 0 || boundsText.Height <= 0)
				return;

			Color color = enabled ? group.ForeColor : SystemColors.GrayText;
			Font font = group.Font;
			TextFormatFlags flags = PaintColors.AlignmentFlags(textAlignment, TextAlignmentVertical.Middle) |
				TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding | TextFormatFlags.PreserveGraphicsClipping;

			int textWidth = 0;

			if (!string.IsNullOrEmpty(text))
			{
				TextRenderer.DrawText(graphics, text, font, boundsText, color, flags);
				// The measured width is capped at the text bounds, since longer text ends in an
				// ellipsis there.
				textWidth = Math.Min(TextRenderer.MeasureText(graphics, text, font, boundsText.Size, flags).Width, boundsText.Width);
			}

			// The line beside the text runs to the header's far edge on the free side(s) of the text.
			int textLeft;

			// The text's left edge follows its alignment: text 60 wide centred in bounds at left
			// 40 and width 200 starts at 110.
			switch (textAlignment)
			{
				case TextAlignmentHorizontal.Center:
					textLeft = boundsText.Left + (boundsText.Width - textWidth) / 2;
					break;
				case TextAlignmentHorizontal.Right:
					textLeft = boundsText.Right - textWidth;
					break;
				default:
					textLeft = boundsText.Left;
					break;
			}

			int y = boundsText.Top + boundsText.Height / 2;
			Color lineColor = PaintColors.Blend(color, backColor, 0.35f);

			// Left and centred text get a line on the right, running from a gap after the text (no
			// gap when there is no text) to a gap before the header's right edge. With the text
			// above, the line starts at 178.
			if (textAlignment != TextAlignmentHorizontal.Right)
				DrawGroupLine(graphics, textLeft + textWidth + (textWidth != 0 ? GroupLineGap : 0), boundsHeader.Right - GroupLineGap, y, lineColor, backColor, true);

			// Centred and right-aligned text also get a line on the left. It starts a gap inside
			// the header, moves past an image or expand button that lies left of the text, and
			// ends a gap before the text.
			if (textAlignment == TextAlignmentHorizontal.Center || textAlignment == TextAlignmentHorizontal.Right)
			{
				int left = boundsHeader.Left + GroupLineGap;

				if (!bounds.BoundsImage.IsEmpty && bounds.BoundsImage.Right <= textLeft)
					left = Math.Max(left, bounds.BoundsImage.Right + GroupLineGap);

				if (!bounds.BoundsExpandButton.IsEmpty && bounds.BoundsExpandButton.Right <= textLeft)
					left = Math.Max(left, bounds.BoundsExpandButton.Right + GroupLineGap);

				DrawGroupLine(graphics, left, textLeft - GroupLineGap, y, lineColor, backColor, false);
			}
		}

		private static void DrawGroupLine(Graphics graphics, int left, int right, int y, Color color, Color backColor, bool fadeRight)
		{
			// Lines shorter than 2 pixels are dropped.
			if (right - left < 2)
				return;

			Rectangle rectangle = new Rectangle(left, y, right - left, 1);
			// The far end fades to 15% of the line colour, so both lines are strongest next to the
			// text: the right one fades rightward, the left one leftward.
			Color faded = PaintColors.Blend(color, backColor, 0.15f);

			using (Brush brush = new LinearGradientBrush(new Rectangle(left - 1, y, right - left + 2, 1), fadeRight ? color : faded, fadeRight ? faded : color, LinearGradientMode.Horizontal))
			{
				graphics.FillRectangle(brush, rectangle);
			}
		}

		private static void DrawGroupHighlight(Graphics graphics, Rectangle bounds, GroupDrawBounds look, Color backColor)
		{
			// Looks not listed below, such as Focused alone, keep fill at 0 and get no highlight,
			// only the focus rectangle when it applies.
			if (look == GroupDrawBounds.None || bounds.Width <= 0 || bounds.Height <= 0)
				return;

			Color baseColor = SystemColors.Highlight;
			float fill = 0f;
			float frame = 0f;

			// A collapsed group hides its items, so its header highlight is a shade stronger.
			switch (look)
			{
				case GroupDrawBounds.ExpandedHot:
				case GroupDrawBounds.ExpandedHotFocused:
					fill = 0.08f; frame = 0.30f;
					break;
				case GroupDrawBounds.CollapsedHot:
				case GroupDrawBounds.CollapsedHotFocused:
					fill = 0.12f; frame = 0.38f;
					break;
				case GroupDrawBounds.ExpandedSelected:
				case GroupDrawBounds.ExpandedSelectedFocused:
					fill = 0.22f; frame = 0.60f;
					break;
				case GroupDrawBounds.CollapsedSelected:
					fill = 0.28f; frame = 0.68f;
					break;
				case GroupDrawBounds.ExpandedSelectedHot:
				case GroupDrawBounds.ExpandedSelectedHotFocused:
					fill = 0.30f; frame = 0.72f;
					break;
				case GroupDrawBounds.CollapsedSelectedHot:
					fill = 0.36f; frame = 0.80f;
					break;
				case GroupDrawBounds.ExpandedSelectedDisabled:
					baseColor = SystemColors.GrayText; fill = 0.12f; frame = 0.30f;
					break;
				case GroupDrawBounds.CollapsedSelectedDisabled:
					baseColor = SystemColors.GrayText; fill = 0.16f; frame = 0.36f;
					break;
				case GroupDrawBounds.ExpandedSelectedDisabledHot:
					baseColor = SystemColors.GrayText; fill = 0.18f; frame = 0.42f;
					break;
				case GroupDrawBounds.CollapsedSelectedDisabledHot:
					baseColor = SystemColors.GrayText; fill = 0.22f; frame = 0.48f;
					break;
			}

			// Disabled (grey) looks have no inner frame.
			if (fill > 0f)
				PaintColors.FillHighlight(graphics, bounds, baseColor, backColor, fill, frame, baseColor == SystemColors.Highlight);

			// Only these five looks draw the dotted focus rectangle.
			if (look == GroupDrawBounds.Focused || look == GroupDrawBounds.ExpandedHotFocused || look == GroupDrawBounds.CollapsedHotFocused ||
				look == GroupDrawBounds.ExpandedSelectedFocused || look == GroupDrawBounds.ExpandedSelectedHotFocused)
				PaintColors.DrawFocus(graphics, bounds, backColor);
		}

		/// <summary>
		/// Draws the group expand button: a chevron pointing up on an expanded group (click collapses) and down on
		/// a collapsed one, on a rounded plate when hot or pressed. Highlight variants, drawn on a selected header,
		/// use a stronger chevron and a light plate.
		/// </summary>
		private static void DrawGroupExpandButton(Graphics graphics, Rectangle bounds, ExpandButtonImage look, Color backColor, bool enabled)
		{
			// Only the three collapsed highlight looks set highlight, so those always draw the
			// collapsed chevron.
			bool expanded = look == ExpandButtonImage.ExpandedNormal || look == ExpandButtonImage.ExpandedHot || look == ExpandButtonImage.ExpandedPressed;
			bool hot = look == ExpandButtonImage.CollapsedHot || look == ExpandButtonImage.ExpandedHot || look == ExpandButtonImage.CollapsedHotHighlight;
			bool pressed = look == ExpandButtonImage.CollapsedPressed || look == ExpandButtonImage.ExpandedPressed || look == ExpandButtonImage.CollapsedPressedHighlight;
			bool highlight = look == ExpandButtonImage.CollapsedNormalHighlight || look == ExpandButtonImage.CollapsedHotHighlight || look == ExpandButtonImage.CollapsedPressedHighlight;

			// The plate is a square of at most 16 pixels centred in the bounds; below 5 pixels
			// nothing is drawn.
			int size = Math.Min(Math.Min(bounds.Width, bounds.Height), 16);

			if (size < 5)
				return;

			Rectangle plate = new Rectangle(bounds.Left + (bounds.Width - size) / 2, bounds.Top + (bounds.Height - size) / 2, size, size);

			// A plate appears only on an enabled, hot or pressed button. On a selected header it
			// is a window-coloured plate with a highlight frame; otherwise it is a
			// highlight-tinted plate with its gradient frame.
			if (enabled && (hot || pressed))
			{
				if (highlight)
				{
					PaintColors.FillHighlight(graphics, plate, SystemColors.Window, backColor, pressed ? 0.55f : 0.75f, 0f, false);
					PaintColors.DrawFrame(graphics, plate, PaintColors.Blend(SystemColors.Highlight, backColor, pressed ? 0.9f : 0.7f));
				}
				else
					PaintColors.FillHighlight(graphics, plate, SystemColors.Highlight, backColor, pressed ? 0.30f : 0.14f, pressed ? 0.70f : 0.50f, false);
			}

			// Colour order: grey when disabled, then the strong highlight mix, then a darker mix
			// for hot or pressed, then a lighter resting mix.
			Color color;

			if (!enabled)
				color = SystemColors.GrayText;
			else if (highlight)
				color = PaintColors.Blend(SystemColors.Highlight, SystemColors.ControlText, 0.6f);
			else if (hot || pressed)
				color = PaintColors.Blend(SystemColors.ControlText, backColor, 0.85f);
			else
				color = PaintColors.Blend(SystemColors.ControlText, backColor, 0.5f);

			// A 16 pixel plate gives half 4; pressed moves the centre one pixel right and down.
			int half = Math.Max(2, size / 4);
			int cx = plate.Left + plate.Width / 2 + (pressed ? 1 : 0);
			int cy = plate.Top + plate.Height / 2 + (pressed ? 1 : 0);
			// Expanded: ^ (apex above), collapsed: v (apex below).
			int edge = expanded ? cy + half / 2 : cy - half / 2;
			// At cy 8 with half 4, expanded gives ends at y 10 and the tip at y 5, so the chevron
			// points up; collapsed mirrors this, with ends at 6 and the tip at 11.
			int apex = expanded ? cy - half / 2 - 1 : cy + half / 2 + 1;
			Point[] chevron = { new Point(cx - half, edge), new Point(cx, apex), new Point(cx + half, edge) };

			// Highlight chevrons use a 2 pixel pen, the others 1.6.
			using (Pen pen = new Pen(color, highlight ? 2f : 1.6f))
			{
				SmoothingMode mode = graphics.SmoothingMode;
				graphics.SmoothingMode = SmoothingMode.AntiAlias;
				graphics.DrawLines(pen, chevron);
				graphics.SmoothingMode = mode;
			}
		}

		#endregion

		#region Items

		/// <summary>
		/// Fills the cells of an item with the back colours of its sub-items (the whole item when columns are not
		/// shown). Cells without a back colour keep the control background.
		/// </summary>
		public static void DrawItemBackground(Graphics graphics, BetterListViewItem item, BetterListViewItemBounds bounds, int columnCount)
		{
			// An item without sub-items has nothing to colour.
			if (item.SubItems.Count == 0)
				return;

			// Without columns, the whole outer bounds take the first sub-item's back colour.
			if (columnCount <= 0)
			{
				Color color = item.SubItems[0].BackColor;

				if (!color.IsEmpty && !bounds.BoundsOuter.IsEmpty)
					PaintColors.Fill(graphics, color, bounds.BoundsOuter);

				return;
			}

			// Cells are painted only where column, sub-item and cell bounds all exist: 3 columns,
			// 2 sub-items and 3 cell bounds paint 2 cells.
			int count = Math.Min(Math.Min(columnCount, item.SubItems.Count), bounds.SubItemBounds.Count);

			for (int index = 0; index < count; index++)
			{
				Color color = item.SubItems[index].BackColor;
				Rectangle cell = bounds.SubItemBounds[index].BoundsCell;

				if (color.IsEmpty || cell.Width <= 0 || cell.Height <= 0)
					continue;

				PaintColors.Fill(graphics, color, cell);
			}
		}

		/// <summary>
		/// Draws the selection of an item in the look resolved for it: hot, focused, selected (active, focused,
		/// inactive, disabled) or drop target. The flags choose the fill of the whole bounds, the light inner frame
		/// and the focus rectangle; a focused column index above zero puts the focus rectangle on that cell.
		/// </summary>
		public static void DrawItemSelection(Graphics graphics, BetterListViewItemBounds bounds, ItemLayoutInfo look, Color backColor, ItemDrawFlags flags, int focusedColumnIndex)
		{
			Rectangle rectangle = bounds.BoundsSelection;

			if (rectangle.Width <= 0 || rectangle.Height <= 0)
				return;

			bool outer = (flags & ItemDrawFlags.FullOuterBounds) == ItemDrawFlags.FullOuterBounds;
			bool inner = (flags & ItemDrawFlags.FullInnerBounds) == ItemDrawFlags.FullInnerBounds;
			bool focusRectangle = (flags & ItemDrawFlags.FocusRectangle) == ItemDrawFlags.FocusRectangle;

			Color highlight = SystemColors.Highlight;
			Color inactive = SystemColors.ControlDark;
			Color baseColor = highlight;
			float fill = 0f;
			float frame = 0f;
			bool focused = false;

			// The look picks a base colour (highlight, dark control colour when inactive, grey
			// text colour for Selected), fill and frame amounts, and whether the focus rectangle
			// may be drawn. Drop targets use nearly full strength.
			switch (look)
			{
				case ItemLayoutInfo.Hot:
					fill = 0.10f; frame = 0.35f;
					break;
				case ItemLayoutInfo.HotFocused:
					fill = 0.10f; frame = 0.40f; focused = true;
					break;
				case ItemLayoutInfo.Focused:
					frame = 0.30f; focused = true;
					break;
				case ItemLayoutInfo.SelectedActive:
					fill = 0.24f; frame = 0.62f;
					break;
				case ItemLayoutInfo.SelectedFocused:
					fill = 0.24f; frame = 0.70f; focused = true;
					break;
				case ItemLayoutInfo.SelectedHot:
					fill = 0.32f; frame = 0.75f;
					break;
				case ItemLayoutInfo.SelectedHotFocused:
					fill = 0.32f; frame = 0.80f; focused = true;
					break;
				case ItemLayoutInfo.SelectedInactive:
					baseColor = inactive; fill = 0.20f; frame = 0.45f;
					break;
				case ItemLayoutInfo.SelectedHotInactive:
					baseColor = inactive; fill = 0.28f; frame = 0.55f;
					break;
				case ItemLayoutInfo.Selected:
					baseColor = SystemColors.GrayText; fill = 0.14f; frame = 0.30f;
					break;
				case ItemLayoutInfo.DropTarget:
					fill = 0.85f; frame = 1f;
					break;
				case ItemLayoutInfo.DropTargetSelected:
					fill = 1f; frame = 1f;
					break;
				// Any other look draws nothing, not even a focus rectangle.
				default:
					return;
			}

			// The gradient fill needs FullOuterBounds and a fill amount; otherwise only the frame
			// is drawn, as for the Focused look with its 30% frame.
			if (outer && fill > 0f)
				PaintColors.FillHighlight(graphics, rectangle, baseColor, backColor, fill, frame, inner);
			else if (frame > 0f)
				PaintColors.DrawFrame(graphics, rectangle, PaintColors.Blend(baseColor, backColor, frame));

			if (focused && focusRectangle)
			{
				Rectangle focus = rectangle;

				// A focused column beyond the first moves the focus rectangle to that cell,
				// trimmed to the selection bounds, or to the whole cell when they do not overlap.
				// Column 0 keeps the whole selection rectangle.
				if (focusedColumnIndex > 0 && focusedColumnIndex < bounds.SubItemBounds.Count)
				{
					Rectangle cell = bounds.SubItemBounds[focusedColumnIndex].BoundsCell;

					if (cell.Width > 0 && cell.Height > 0)
						focus = Rectangle.Intersect(cell, rectangle).IsEmpty ? cell : Rectangle.Intersect(cell, rectangle);
				}

				PaintColors.DrawFocus(graphics, focus, backColor);
			}
		}

		/// <summary>
		/// Draws the content of an item: the expand button, then for each shown sub-item its check box, image (with
		/// the image border) and text with the search highlight. The text of the sub-item under label edit is left
		/// out, as the editor covers it.
		/// </summary>
		public static void DrawItem(BetterListViewDrawItemEventArgs eventArgs, ImageList imageList, BetterListViewImageBorderType imageBorderType, int imageBorderThickness, Color imageBorderColor, Color colorSearchHighlight, Color colorSearchHighlightBorder, Color colorSearchHighlightText, TextAlignmentHorizontal textAlignmentHorizontal, TextAlignmentVertical textAlignmentVertical, ItemLayoutInfo look, BetterListViewItemExpandButtonState expandButtonState, CheckBoxState[] checkBoxStates, int columnCount, bool enabled, bool fullRow, int labelEditIndex, bool cacheImages)
		{
			Graphics graphics = eventArgs.Graphics;
			BetterListViewItem item = eventArgs.Item;
			BetterListViewItemBounds bounds = eventArgs.ItemBounds;
			BetterListView listView = item.ListView;

			// An item outside a list falls back to window colours.
			Color backColor = listView != null ? listView.BackColor : SystemColors.Window;
			Color foreColor = listView != null ? listView.ForeColor : SystemColors.WindowText;
			bool itemEnabled = enabled && item.Enabled;
			bool dropTarget = look == ItemLayoutInfo.DropTarget || look == ItemLayoutInfo.DropTargetSelected;

			// The expand button needs a state, reserved bounds, permission to show it and at least
			// one child item.
			if (expandButtonState != BetterListViewItemExpandButtonState.None && !bounds.BoundsExpandButton.IsEmpty && item.AllowShowExpandButton && item.ChildItems.Count != 0)
				DrawItemExpandButton(graphics, bounds.BoundsExpandButton, expandButtonState, backColor, itemEnabled);

			int count = Math.Min(Math.Min(columnCount, item.SubItems.Count), bounds.SubItemBounds.Count);

			for (int index = 0; index < count; index++)
			{
				BetterListViewSubItem subItem = item.SubItems[index];
				BetterListViewSubItemBounds subItemBounds = bounds.SubItemBounds[index];

				// Column 0 takes the check box appearance and state from the item; later columns
				// take them from their sub-item.
				BetterListViewCheckBoxAppearance checkBoxAppearance = index == 0 ? item.CheckBoxAppearance : subItem.CheckBoxAppearance;

				if (checkBoxAppearance != BetterListViewCheckBoxAppearance.Hide && !subItemBounds.BoundsCheckBox.IsEmpty)
				{
					// Appearance None shows the check box greyed: it cannot be checked.
					CheckState checkState = index == 0 ? item.CheckState : subItem.CheckState;
					// A disabled item or appearance None gets the disabled form of its check
					// state. Otherwise the given state for that column is used, or the plain
					// enabled state when the array is null or too short. With two states given,
					// column 2 uses that fallback.
					CheckBoxState checkBoxState = !itemEnabled || checkBoxAppearance == BetterListViewCheckBoxAppearance.None ? ToCheckBoxState(checkState, false) :
						checkBoxStates != null && index < checkBoxStates.Length ? checkBoxStates[index] : ToCheckBoxState(checkState, true);

					DrawCheckBox(graphics, subItemBounds.BoundsCheckBox, checkBoxState);
				}

				// The item's image is its first sub-item's.
				Image image = ImageHelper.GetElementImage(subItem, imageList);

				if (image != null && !subItemBounds.BoundsImage.IsEmpty)
				{
					ImageHelper.DrawImage(graphics, subItem, image, subItemBounds.BoundsImage, TextAlignmentHorizontal.Center, itemEnabled, cacheImages);

					if (imageBorderType != BetterListViewImageBorderType.None)
					{
						// Without a frame rectangle, the image bounds are grown by the thickness
						// on each side: 16 by 16 with thickness 2 gives a 20 by 20 frame.
						Rectangle frame = subItemBounds.BoundsImageFrame.IsEmpty ? Rectangle.Inflate(subItemBounds.BoundsImage, imageBorderThickness, imageBorderThickness) : subItemBounds.BoundsImageFrame;
						ImageHelper.DrawImageBorder(graphics, frame, imageBorderType, imageBorderThickness, imageBorderColor);
					}
				}

				string text = subItem.Text;
				Rectangle boundsText = subItemBounds.BoundsText;

				// Check box and image are already drawn, so skipping here leaves out only the
				// text: for the sub-item under label edit, for empty text and for empty text
				// bounds.
				if (index == labelEditIndex || string.IsNullOrEmpty(text) || boundsText.Width <= 0 || boundsText.Height <= 0)
					continue;

				Font font = subItem.Font;
				Color color;

				// Text colour order: grey when disabled, highlight text for a drop target's first
				// cell (every cell on full row), else the sub-item colour or the control's fore
				// colour.
				if (!itemEnabled)
					color = SystemColors.GrayText;
				else if (dropTarget && (index == 0 || fullRow))
					// Text inside the strong drop target highlight.
					color = SystemColors.HighlightText;
				else
					color = subItem.ForeColor.IsEmpty ? foreColor : subItem.ForeColor;

				// A sub-item's Default alignment defers to the control-wide alignment passed in.
				TextAlignmentHorizontal alignment = subItem.AlignHorizontal == TextAlignmentHorizontal.Default ? textAlignmentHorizontal : subItem.AlignHorizontal;
				// Text bounds that hold two lines of the font allow wrapping: with a font 15 high,
				// bounds 30 high wrap and 29 do not.
				bool multiLine = boundsText.Height >= 2 * font.Height;
				TextFormatFlags flags = PaintColors.AlignmentFlags(alignment, textAlignmentVertical) |
					TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis | TextFormatFlags.PreserveGraphicsClipping |
					(multiLine ? TextFormatFlags.WordBreak : TextFormatFlags.SingleLine);

				TextRenderer.DrawText(graphics, text, font, boundsText, color, flags);

				BetterListViewSearchHighlight searchHighlight = item.SearchHighlight;

				// The search highlight is drawn only on the matching column of an enabled item,
				// and only for single line text, where its measured position holds.
				if (itemEnabled && !searchHighlight.IsEmpty && searchHighlight.ColumnIndex == index && !multiLine)
					DrawSearchHighlight(graphics, text, font, boundsText, flags, searchHighlight.Index, searchHighlight.Length, colorSearchHighlight, colorSearchHighlightBorder, colorSearchHighlightText);
			}
		}

		/// <summary>
		/// Marks the matched part of a single line text: a filled, framed box behind it and the part drawn again
		/// in the highlight text colour, clipped to the box.
		/// </summary>
		private static void DrawSearchHighlight(Graphics graphics, string text, Font font, Rectangle bounds, TextFormatFlags flags, int start, int length, Color fill, Color border, Color textColor)
		{
			// Invalid ranges draw nothing, and an overlong match is cut to the text: start 5 and
			// length 10 in an 8 character text leave 3.
			if (start < 0 || length <= 0 || start >= text.Length)
				return;

			length = Math.Min(length, text.Length - start);

			TextFormatFlags measureFlags = TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding | TextFormatFlags.SingleLine;
			// The match width is measured as the difference of two prefixes, so it uses the same
			// layout as the full text.
			int textWidth = TextRenderer.MeasureText(graphics, text, font, Size.Empty, measureFlags).Width;
			int prefixWidth = start == 0 ? 0 : TextRenderer.MeasureText(graphics, text.Substring(0, start), font, Size.Empty, measureFlags).Width;
			int partWidth = TextRenderer.MeasureText(graphics, text.Substring(0, start + length), font, Size.Empty, measureFlags).Width - prefixWidth;
			int lineHeight = font.Height;

			int left;

			// Text wider than its bounds starts at the left edge and ends in an ellipsis, so left
			// is used then, as for left alignment. Centred text 80 wide in bounds at left 10 and
			// width 200 starts at 70.
			if (textWidth >= bounds.Width || (flags & (TextFormatFlags.HorizontalCenter | TextFormatFlags.Right)) == 0)
				left = bounds.Left;
			else if ((flags & TextFormatFlags.HorizontalCenter) != 0)
				left = bounds.Left + (bounds.Width - textWidth) / 2;
			else
				left = bounds.Right - textWidth;

			int top;

			// Vertical placement of the single line follows the same flags as the first drawing.
			if ((flags & TextFormatFlags.Bottom) != 0)
				top = bounds.Bottom - lineHeight;
			else if ((flags & TextFormatFlags.VerticalCenter) != 0)
				top = bounds.Top + (bounds.Height - lineHeight) / 2;
			else
				top = bounds.Top;

			// The box pads the match by a pixel on each side and is clipped to the bounds widened
			// one pixel sideways: left 70, prefix 20 and match 30 give a box at x 89, 32 wide.
			Rectangle box = Rectangle.Intersect(new Rectangle(left + prefixWidth - 1, top, partWidth + 2, lineHeight), Rectangle.Inflate(bounds, 1, 0));

			if (box.Width <= 0 || box.Height <= 0)
				return;

			// An empty fill colour falls back to yellow blended 60% into the window colour.
			PaintColors.Fill(graphics, fill.IsEmpty ? PaintColors.Blend(Color.Yellow, SystemColors.Window, 0.6f) : fill, box);

			if (!border.IsEmpty)
			{
				using (Pen pen = new Pen(border))
				{
					graphics.DrawRectangle(pen, box.X, box.Y, box.Width - 1, box.Height - 1);
				}
			}

			Region clip = graphics.Clip;

			try
			{
				// The text is drawn again with the same bounds and flags so the glyphs land on the
				// first drawing. It is clipped to the box interior, so only the match shows the
				// highlight text colour and the border stays.
				graphics.IntersectClip(Rectangle.Inflate(box, -1, -1));
				TextRenderer.DrawText(graphics, text, font, bounds, textColor.IsEmpty ? SystemColors.ControlText : textColor, flags | TextFormatFlags.PreserveGraphicsClipping);
			}
			finally
			{
				graphics.Clip = clip;
				clip.Dispose();
			}
		}

		/// <summary>
		/// Unchecked and any other value map to the unchecked states.
		/// </summary>
		private static CheckBoxState ToCheckBoxState(CheckState checkState, bool enabled)
		{
			switch (checkState)
			{
				case CheckState.Checked:
					return enabled ? CheckBoxState.CheckedNormal : CheckBoxState.CheckedDisabled;
				case CheckState.Indeterminate:
					return enabled ? CheckBoxState.MixedNormal : CheckBoxState.MixedDisabled;
				default:
					return enabled ? CheckBoxState.UncheckedNormal : CheckBoxState.UncheckedDisabled;
			}
		}

		/// <summary>
		/// Draws a check box in the state: with visual styles through the check box renderer, otherwise with
		/// ControlPaint (pressed sunken, disabled greyed, hot with a highlight frame).
		/// </summary>
		private static void DrawCheckBox(Graphics graphics, Rectangle bounds, CheckBoxState state)
		{
			// The box is a square of at most 13 pixels centred in the bounds; below 6 nothing is
			// drawn.
			int size = Math.Min(Math.Min(bounds.Width, bounds.Height), 13);

			if (size < 6)
				return;

			Rectangle box = new Rectangle(bounds.Left + (bounds.Width - size) / 2, bounds.Top + (bounds.Height - size) / 2, size, size);

			// With visual styles, the renderer draws at the box corner in its own glyph size.
			if (Application.RenderWithVisualStyles && VisualStyleRenderer.IsSupported)
			{
				CheckBoxRenderer.DrawCheckBox(graphics, box.Location, state);
				return;
			}

			// Unchecked normal keeps the default normal state; mixed states draw through the mixed
			// box, and hot ones add a highlight frame afterwards.
			ButtonState buttonState = ButtonState.Normal;
			bool mixed = false;
			bool hot = false;

			switch (state)
			{
				case CheckBoxState.CheckedNormal: buttonState = ButtonState.Checked; break;
				case CheckBoxState.CheckedHot: buttonState = ButtonState.Checked; hot = true; break;
				case CheckBoxState.CheckedPressed: buttonState = ButtonState.Checked | ButtonState.Pushed; break;
				case CheckBoxState.CheckedDisabled: buttonState = ButtonState.Checked | ButtonState.Inactive; break;
				case CheckBoxState.MixedNormal: buttonState = ButtonState.Checked; mixed = true; break;
				case CheckBoxState.MixedHot: buttonState = ButtonState.Checked; mixed = true; hot = true; break;
				case CheckBoxState.MixedPressed: buttonState = ButtonState.Checked | ButtonState.Pushed; mixed = true; break;
				case CheckBoxState.MixedDisabled: buttonState = ButtonState.Checked | ButtonState.Inactive; mixed = true; break;
				case CheckBoxState.UncheckedHot: hot = true; break;
				case CheckBoxState.UncheckedPressed: buttonState = ButtonState.Pushed; break;
				case CheckBoxState.UncheckedDisabled: buttonState = ButtonState.Inactive; break;
			}

			// Every fallback box is drawn flat.
			buttonState |= ButtonState.Flat;

			if (mixed)
				ControlPaint.DrawMixedCheckBox(graphics, box, buttonState);
			else
				ControlPaint.DrawCheckBox(graphics, box, buttonState);

			if (hot)
			{
				using (Pen pen = new Pen(SystemColors.Highlight))
				{
					graphics.DrawRectangle(pen, box.X, box.Y, box.Width - 1, box.Height - 1);
				}
			}
		}

		/// <summary>
		/// Draws the item expand button: an outlined triangle pointing right when collapsed, a filled one pointing
		/// down-right when expanded; hot buttons use the highlight colour.
		/// </summary>
		private static void DrawItemExpandButton(Graphics graphics, Rectangle bounds, BetterListViewItemExpandButtonState state, Color backColor, bool enabled)
		{
			// The glyph is at most 9 pixels and needs at least 4.
			int size = Math.Min(Math.Min(bounds.Width, bounds.Height), 9);

			if (size < 4)
				return;

			bool expanded = state == BetterListViewItemExpandButtonState.Expanded || state == BetterListViewItemExpandButtonState.ExpandedHot;
			bool hot = state == BetterListViewItemExpandButtonState.CollapsedHot || state == BetterListViewItemExpandButtonState.ExpandedHot;

			int cx = bounds.Left + bounds.Width / 2;
			int cy = bounds.Top + bounds.Height / 2;
			int half = size / 2;

			Color color;

			if (!enabled)
				color = SystemColors.GrayText;
			else if (hot)
				color = SystemColors.Highlight;
			else
				color = PaintColors.Blend(SystemColors.ControlText, backColor, expanded ? 0.6f : 0.45f);

			SmoothingMode mode = graphics.SmoothingMode;
			graphics.SmoothingMode = SmoothingMode.AntiAlias;

			// At centre 10 with half 4, expanded fills the triangle (13, 7), (13, 13), (7, 13) in
			// the lower right; collapsed outlines (8, 6), (12, 10), (8, 14), pointing right.
			if (expanded)
			{
				Point[] triangle = { new Point(cx + half - 1, cy - half + 1), new Point(cx + half - 1, cy + half - 1), new Point(cx - half + 1, cy + half - 1) };

				using (Brush brush = new SolidBrush(color))
				{
					graphics.FillPolygon(brush, triangle);
				}
			}
			else
			{
				int w = half;
				Point[] triangle = { new Point(cx - w / 2, cy - half), new Point(cx - w / 2 + w, cy), new Point(cx - w / 2, cy + half) };

				// A hot collapsed button is filled with a light highlight tint under its outline.
				if (hot && enabled)
				{
					using (Brush brush = new SolidBrush(PaintColors.Blend(SystemColors.Highlight, backColor, 0.25f)))
					{
						graphics.FillPolygon(brush, triangle);
					}
				}

				using (Pen pen = new Pen(color))
				{
					graphics.DrawPolygon(pen, triangle);
				}
			}

			// The previous smoothing mode is put back.
			graphics.SmoothingMode = mode;
		}

		#endregion
	}
}
