using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace ComponentOwl.BetterListView
{
	/// <summary>
	/// Resolves element images from their Image, ImageIndex and ImageKey and the image lists,
	/// draws images (scaled, disabled, framed), the control border and the insertion marks.
	/// </summary>
	internal static class ImageHelper
	{
		/// <summary>
		/// Images taken out of an image list. ImageList.Images[i] hands out a new copy on every call,
		/// so the copies are kept per list and taken again only when the list changes.
		/// </summary>
		private sealed class ImageListImages
		{
			public int Count;
			public Size ImageSize;
			public Image[] Images;
		}

		/// <summary>
		/// Scaled (or disabled) copy of an element image, kept while CacheImages is on.
		/// </summary>
		private sealed class ScaledImage
		{
			public Image Source;
			public Size Size;
			public bool Enabled;
			public Image Image;
		}

		private static readonly ConditionalWeakTable<ImageList, ImageListImages> imageListImages = new ConditionalWeakTable<ImageList, ImageListImages>();
		private static readonly ConditionalWeakTable<object, ScaledImage> scaledImages = new ConditionalWeakTable<object, ScaledImage>();

		/// <summary>
		/// Returns the image itself when set; otherwise the image list's image by key, then by index; null when none.
		/// </summary>
		public static Image ResolveImage(Image image, int imageIndex, string imageKey, ImageList imageList)
		{
			if (image != null)
				return image;

			if (imageList == null)
				return null;

			int count = imageList.Images.Count;

			if (!string.IsNullOrEmpty(imageKey))
			{
				int keyIndex = imageList.Images.IndexOfKey(imageKey);

				if (keyIndex >= 0)
					return GetListImage(imageList, keyIndex);
			}

			if (imageIndex >= 0 && imageIndex < count)
				return GetListImage(imageList, imageIndex);

			return null;
		}

		/// <summary>
		/// Returns the image of an item, sub-item, column header or group, resolved against the image list.
		/// </summary>
		public static Image GetElementImage(BetterListViewElementBase element, ImageList imageList)
		{
			if (element == null)
				return null;

			return ResolveImage(element.Image, element.ImageIndex, element.ImageKey, imageList);
		}

		/// <summary>
		/// Drops the cached scaled image of the element.
		/// </summary>
		public static void ClearCache(object element)
		{
			if (element == null)
				return;

			ScaledImage scaled;

			if (scaledImages.TryGetValue(element, out scaled))
			{
				scaledImages.Remove(element);
				scaled.Image.Dispose();
			}
		}

		/// <summary>
		/// Draws the element's image fitted into the bounds (keeping its aspect ratio), placed horizontally by the
		/// alignment and centered vertically, greyed out when not enabled. With cache on, a scaled or greyed copy is
		/// kept on the element for later paints.
		/// </summary>
		public static void DrawImage(Graphics graphics, object element, Image image, Rectangle bounds, TextAlignmentHorizontal alignment, bool enabled, bool cache)
		{
			if (image == null || bounds.Width <= 0 || bounds.Height <= 0)
				return;

			Size size = FitSize(image.Size, bounds.Size);
			Rectangle target = BetterListViewImageSize.Align(bounds, size, alignment, TextAlignmentVertical.Middle);

			if (enabled && size == image.Size)
			{
				graphics.DrawImage(image, target.X, target.Y, size.Width, size.Height);
				return;
			}

			if (cache && element != null)
			{
				ScaledImage scaled;

				if (!scaledImages.TryGetValue(element, out scaled) || !ReferenceEquals(scaled.Source, image) || scaled.Size != size || scaled.Enabled != enabled)
				{
					if (scaled != null)
					{
						scaledImages.Remove(element);
						scaled.Image.Dispose();
					}

					scaled = new ScaledImage();
					scaled.Source = image;
					scaled.Size = size;
					scaled.Enabled = enabled;
					scaled.Image = CreateScaledImage(image, size, enabled);
					scaledImages.Add(element, scaled);
				}

				graphics.DrawImage(scaled.Image, target.X, target.Y, size.Width, size.Height);
				return;
			}

			DrawImageDirect(graphics, image, target, enabled, 255);
		}

		/// <summary>
		/// Draws the image into the rectangle with the given opacity (0-255), greyed out when not enabled.
		/// </summary>
		public static void DrawImageDirect(Graphics graphics, Image image, Rectangle target, bool enabled, byte opacity)
		{
			if (enabled && opacity == 255)
			{
				InterpolationMode mode = graphics.InterpolationMode;
				graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
				graphics.DrawImage(image, target);
				graphics.InterpolationMode = mode;
				return;
			}

			using (ImageAttributes attributes = CreateAttributes(enabled, opacity))
			{
				graphics.DrawImage(image, target, 0, 0, image.Width, image.Height, GraphicsUnit.Pixel, attributes);
			}
		}

		/// <summary>
		/// Color matrix giving the opacity and, for a disabled look, a faded grayscale.
		/// </summary>
		public static ImageAttributes CreateAttributes(bool enabled, byte opacity)
		{
			float alpha = opacity / 255f;
			ColorMatrix matrix;

			if (enabled)
			{
				matrix = new ColorMatrix();
				matrix.Matrix33 = alpha;
			}
			else
			{
				// Grayscale by luminance, lightened and half transparent.
				const float r = 0.299f, g = 0.587f, b = 0.114f;

				matrix = new ColorMatrix(new float[][]
				{
					new float[] { r, r, r, 0, 0 },
					new float[] { g, g, g, 0, 0 },
					new float[] { b, b, b, 0, 0 },
					new float[] { 0, 0, 0, alpha * 0.5f, 0 },
					new float[] { 0.2f, 0.2f, 0.2f, 0, 1 }
				});
			}

			ImageAttributes attributes = new ImageAttributes();
			attributes.SetColorMatrix(matrix);

			return attributes;
		}

		/// <summary>
		/// Draws a frame of the given thickness inside the bounds.
		/// </summary>
		public static void DrawImageBorder(Graphics graphics, Rectangle bounds, BetterListViewImageBorderType borderType, int thickness, Color color)
		{
			if (borderType == BetterListViewImageBorderType.None || thickness <= 0 || bounds.Width <= 0 || bounds.Height <= 0)
				return;

			using (Brush brush = new SolidBrush(color.IsEmpty ? SystemColors.ControlDark : color))
			{
				int t = Math.Min(thickness, Math.Min(bounds.Width, bounds.Height) / 2 + 1);

				graphics.FillRectangle(brush, bounds.Left, bounds.Top, bounds.Width, t);
				graphics.FillRectangle(brush, bounds.Left, bounds.Bottom - t, bounds.Width, t);
				graphics.FillRectangle(brush, bounds.Left, bounds.Top + t, t, bounds.Height - 2 * t);
				graphics.FillRectangle(brush, bounds.Right - t, bounds.Top + t, t, bounds.Height - 2 * t);
			}
		}

		/// <summary>
		/// Draws the control border, one pixel inside the rectangle.
		/// </summary>
		public static void DrawBorder(Graphics graphics, Rectangle bounds)
		{
			if (bounds.Width <= 0 || bounds.Height <= 0)
				return;

			ControlPaint.DrawBorder(graphics, bounds, SystemColors.ControlDark, ButtonBorderStyle.Solid);
		}

		/// <summary>
		/// Draws an insertion mark: a two pixel line of the given length starting at the location, with short
		/// bars across both ends. Horizontal marks lie between items; vertical ones between items in horizontal
		/// layouts and between column headers during column reordering.
		/// </summary>
		public static void DrawInsertionMark(Graphics graphics, Point location, int length, bool isHorizontal, Color color, bool isEnabled)
		{
			if (length <= 0)
				return;

			Color markColor = isEnabled ? color : PaintColors.Blend(SystemColors.GrayText, color, 0.6f);

			using (Brush brush = new SolidBrush(markColor))
			{
				const int barLength = 7;

				if (isHorizontal)
				{
					int y = location.Y - 1;

					graphics.FillRectangle(brush, location.X, y, length, 2);
					graphics.FillRectangle(brush, location.X, y - barLength / 2 + 1, 2, barLength);
					graphics.FillRectangle(brush, location.X + length - 2, y - barLength / 2 + 1, 2, barLength);
				}
				else
				{
					int x = location.X - 1;

					graphics.FillRectangle(brush, x, location.Y, 2, length);
					graphics.FillRectangle(brush, x - barLength / 2 + 1, location.Y, barLength, 2);
					graphics.FillRectangle(brush, x - barLength / 2 + 1, location.Y + length - 2, barLength, 2);
				}
			}
		}

		/// <summary>
		/// Size of the image scaled to fit the area with its aspect ratio kept.
		/// </summary>
		public static Size FitSize(Size image, Size area)
		{
			if (image.Width <= 0 || image.Height <= 0 || area.Width <= 0 || area.Height <= 0)
				return Size.Empty;

			if (image == area)
				return image;

			double scale = Math.Min((double)area.Width / image.Width, (double)area.Height / image.Height);

			return new Size(Math.Max(1, (int)Math.Round(image.Width * scale)), Math.Max(1, (int)Math.Round(image.Height * scale)));
		}

		private static Image GetListImage(ImageList imageList, int index)
		{
			ImageListImages images;

			if (!imageListImages.TryGetValue(imageList, out images))
			{
				images = new ImageListImages();
				imageListImages.Add(imageList, images);
			}

			int count = imageList.Images.Count;

			if (images.Images == null || images.Count != count || images.ImageSize != imageList.ImageSize)
			{
				if (images.Images != null)
					foreach (Image image in images.Images)
						if (image != null)
							image.Dispose();

				images.Images = new Image[count];
				images.Count = count;
				images.ImageSize = imageList.ImageSize;
			}

			Image result = images.Images[index];

			if (result == null)
			{
				result = imageList.Images[index];
				images.Images[index] = result;
			}

			return result;
		}

		private static Image CreateScaledImage(Image image, Size size, bool enabled)
		{
			Bitmap bitmap = new Bitmap(size.Width, size.Height, PixelFormat.Format32bppArgb);

			using (Graphics graphics = Graphics.FromImage(bitmap))
			{
				graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
				graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
				DrawImageDirect(graphics, image, new Rectangle(Point.Empty, size), enabled, 255);
			}

			return bitmap;
		}
	}
}
