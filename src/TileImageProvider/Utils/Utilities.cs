/*
 * Converts between WPF imaging and System.Drawing. Pixel formats, colors and palettes are mapped
 * in both directions. Pixels are copied between BitmapSource and Bitmap through buffers locked
 * with LockBits, and a converted palette is attached whenever one exists. Polygon overlap and
 * containment are tested by turning corner arrays into closed, filled PathGeometry figures and
 * using WPF's fill hit-testing.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Linq;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Drawing;
using System.Drawing.Imaging;

using PyramidRenderer;

namespace PyramidRenderer
{
	public static class Utilities
	{
		public static System.Windows.Media.PixelFormat ConvertPixelFormat(System.Drawing.Imaging.PixelFormat drawingPixelFormat)
		{
			switch (drawingPixelFormat)
			{
				// GDI+ names 32-bit formats by channel order within a little-endian word.
				// Format32bppArgb is stored in memory as B, G, R, A, which matches WPF's Bgra32.
				case System.Drawing.Imaging.PixelFormat.Format32bppPArgb:
					return PixelFormats.Pbgra32;
				case System.Drawing.Imaging.PixelFormat.Format32bppArgb:
					return PixelFormats.Bgra32;
				case System.Drawing.Imaging.PixelFormat.Format32bppRgb:
					return PixelFormats.Bgr32;
				case System.Drawing.Imaging.PixelFormat.Format24bppRgb:
					return PixelFormats.Bgr24;
				// Both indexed cases map to Gray8, so an indexed bitmap's palette colors are not
				// carried by the format itself.
				case System.Drawing.Imaging.PixelFormat.Indexed:
					return PixelFormats.Gray8;
				case System.Drawing.Imaging.PixelFormat.Format8bppIndexed:
					return PixelFormats.Gray8;
				case System.Drawing.Imaging.PixelFormat.Format16bppGrayScale:
					return PixelFormats.Gray16;
				default:
					throw new ArgumentException("Unsupported pixel format: " + drawingPixelFormat.ToString(), nameof(drawingPixelFormat));
			}
		}

		public static System.Drawing.Imaging.PixelFormat ConvertPixelFormat(this System.Windows.Media.PixelFormat pixelFormat)
		{
			if (pixelFormat == PixelFormats.Pbgra32)
			{
				return System.Drawing.Imaging.PixelFormat.Format32bppPArgb;
			}

			if (pixelFormat == PixelFormats.Bgra32)
			{
				return System.Drawing.Imaging.PixelFormat.Format32bppArgb;
			}

			if (pixelFormat == PixelFormats.Bgr32)
			{
				return System.Drawing.Imaging.PixelFormat.Format32bppRgb;
			}

			if (pixelFormat == PixelFormats.Bgr24)
			{
				return System.Drawing.Imaging.PixelFormat.Format24bppRgb;
			}

			// Gray8 and Indexed8 both map to Format8bppIndexed. GetBitmap then gives a Gray8
			// source without a palette a grayscale palette.
			if (pixelFormat == PixelFormats.Indexed8)
			{
				return System.Drawing.Imaging.PixelFormat.Format8bppIndexed;
			}

			if (pixelFormat == PixelFormats.Gray8)
			{
				return System.Drawing.Imaging.PixelFormat.Format8bppIndexed;
			}

			if (pixelFormat == PixelFormats.Gray16)
			{
				return System.Drawing.Imaging.PixelFormat.Format16bppGrayScale;
			}

			throw new ArgumentException("Unsupported pixel format: " + pixelFormat.ToString(), "drawingPixelFormat");
		}

		/// <summary>
		/// Neither ConvertPixelFormat overload returns Bgr101010, so this marker can never be
		/// mistaken for a mapped result.
		/// </summary>
		public static System.Windows.Media.PixelFormat UndefinedPixelFormat => PixelFormats.Bgr101010; // I don't know another way to say "this format is not supported"

		public static System.Drawing.Color ConvertColor(System.Windows.Media.Color color)
		{
			return System.Drawing.Color.FromArgb(color.A, color.R, color.G, color.B);
		}

		public static System.Windows.Media.Color ConvertColor(System.Drawing.Color color)
		{
			return System.Windows.Media.Color.FromArgb(color.A, color.R, color.G, color.B);
		}

		public static System.Drawing.Imaging.ColorPalette ConvertPalette(System.Windows.Media.Imaging.BitmapPalette palette)
		{
			// A null palette or one with no colors gives null, which the bitmap copiers treat as
			// "keep the bitmap's own palette".
			if (palette == null || palette.Colors.Count == 0)
				return null;

			System.Drawing.Imaging.ColorPalette dwPal;
			// The palette is taken from a throwaway 256-entry bitmap. Any entries past the WPF
			// palette's count keep that bitmap's default colors.
			using (var bmp = new System.Drawing.Bitmap(1, 1, System.Drawing.Imaging.PixelFormat.Format8bppIndexed))
			{
				dwPal = bmp.Palette;
			}

			for (var i = 0; i < palette.Colors.Count; i++)
			{
				dwPal.Entries[i] = ConvertColor(palette.Colors[i]);
			}

			return dwPal;
		}

		public static BitmapPalette ConvertPalette(this System.Drawing.Imaging.ColorPalette palette)
		{
			// A null palette or one with no entries gives null; otherwise each GDI+ entry becomes
			// one WPF color, in the same order.
			if (palette == null || palette.Entries.Length == 0)
				return null;

			IList<System.Windows.Media.Color> wpfColors = new List<System.Windows.Media.Color>();
			for (var i = 0; i < palette.Entries.Length; i++)
			{
				wpfColors.Add(ConvertColor(palette.Entries[i]));
			}

			return new BitmapPalette(wpfColors);
		}

		public static System.Windows.Media.Imaging.BitmapSource GetBitmapSource(this Image sourceImage)
		{
			// The whole image is locked in its own format. BitmapSource.Create copies the buffer,
			// so the bits can be unlocked in the finally block after it returns. DPI is always 96.
			var bitmapData = ((Bitmap)sourceImage).LockBits(new Rectangle(0, 0, sourceImage.Width, sourceImage.Height), ImageLockMode.ReadOnly, sourceImage.PixelFormat);
			try
			{
				return System.Windows.Media.Imaging.BitmapSource.Create(bitmapData.Width, bitmapData.Height, 96, 96, ConvertPixelFormat(bitmapData.PixelFormat), null, bitmapData.Scan0, bitmapData.Stride * bitmapData.Height, bitmapData.Stride);
			}
			finally
			{
				((Bitmap)sourceImage).UnlockBits(bitmapData);
			}
		}

		public static System.Drawing.Bitmap GetBitmap(this System.Windows.Media.Imaging.BitmapSource bitmapSource)
		{
			// Int32Rect.Empty copies the whole source. The GDI+ stride and buffer size are used,
			// so each source row lands at GDI+'s row offset and no format conversion takes place.
			var bitmap = new System.Drawing.Bitmap(bitmapSource.PixelWidth, bitmapSource.PixelHeight, ConvertPixelFormat(bitmapSource.Format));
			var data = bitmap.LockBits(new System.Drawing.Rectangle(0, 0, bitmap.Width, bitmap.Height), ImageLockMode.ReadWrite, bitmap.PixelFormat);
			bitmapSource.CopyPixels(Int32Rect.Empty, data.Scan0, data.Stride * bitmap.Height, data.Stride);
			bitmap.UnlockBits(data);

			// A palette on the source takes priority. A Gray8 source without one gets a grayscale
			// palette so its indexed pixels show as gray levels. Otherwise the default palette is
			// kept.
			var palette = ConvertPalette(bitmapSource.Palette) ?? (bitmapSource.Format == PixelFormats.Gray8 ? Utils.ImageUtilities.CreateGrayscalePalette() : null);
			if (palette != null)
				bitmap.Palette = palette;

			return bitmap;
		}

		public static void CopyToBitmap(this System.Windows.Media.Imaging.BitmapSource bitmapSource, System.Drawing.Bitmap bitmap)
		{
			// The target is locked in its own format and receives raw bytes, so its size and pixel
			// layout must already match the source. Its palette is replaced only when the source
			// has one.
			var data = bitmap.LockBits(new System.Drawing.Rectangle(0, 0, bitmap.Width, bitmap.Height), ImageLockMode.ReadWrite, bitmap.PixelFormat);
			bitmapSource.CopyPixels(Int32Rect.Empty, data.Scan0, data.Stride * bitmap.Height, data.Stride);
			bitmap.UnlockBits(data);

			var palette = ConvertPalette(bitmapSource.Palette);
			if (palette != null)
				bitmap.Palette = palette;
		}

		public static bool ArePolygonsIntersecting(PointF[] a, PointF[] b)
		{
			var aCorners = a.Select((item) => new System.Windows.Point(item.X, item.Y)).ToArray();
			var bCorners = b.Select((item) => new System.Windows.Point(item.X, item.Y)).ToArray();
			return Internal_ArePolygonsIntersecting(aCorners, bCorners);
		}

		public static bool ArePolygonsIntersecting(System.Windows.Point[] a, System.Windows.Point[] b)
		{
			return Internal_ArePolygonsIntersecting(a, b);
		}

		public static bool DoesPolygonContainPoint(System.Windows.Point point, System.Windows.Point[] polygon)
		{
			var pathGeo = GetPathGeometry(polygon);
			return pathGeo.FillContains(point);
		}

		private static bool Internal_ArePolygonsIntersecting(System.Windows.Point[] polygon1, System.Windows.Point[] polygon2)
		{
			var aPathGeo = GetPathGeometry(polygon1);
			var bPathGeo = GetPathGeometry(polygon2);
			// FillContainsWithDetail returns Empty only when the two fills share no area. Any
			// other result, whether overlap or containment in either direction, counts as
			// intersecting.
			return !(aPathGeo.FillContainsWithDetail(bPathGeo) == IntersectionDetail.Empty);
		}

		private static PathGeometry GetPathGeometry(System.Windows.Point[] polygonCorners)
		{
			// The figure starts at the first corner and is closed back to it. An empty corner
			// array throws when index 0 is read.
			var segments = new List<PathSegment>() { new PolyLineSegment(polygonCorners, true) };
			return new PathGeometry()
			{
				Figures = { new PathFigure(polygonCorners[0], segments, true) }
			};
		}

		public static bool IsPolygonAFullyContainedInPolygonB(System.Windows.Point[] polygonA, System.Windows.Point[] polygonB)
		{
			var aPathGeo = GetPathGeometry(polygonA);
			var bPathGeo = GetPathGeometry(polygonB);

			// True only when B's fill contains the whole of A's fill.
			return bPathGeo.FillContains(aPathGeo);
		}
	}
}
