/*
 * Serves 8-bit indexed grayscale tiles whose index zero is transparent. A static palette maps
 * entry 0 to fully transparent black and entries 1 to 255 to opaque grays. Each time FastImageIO
 * clears or copies a GDI+ bitmap, entry 0 of that bitmap's palette is set to transparent again.
 * Drawn WPF images in Bgra32, Gray8 or Indexed8 are turned into Gray8, with every zero byte raised
 * to one. That way drawn black stays visible and only pixels never drawn show through. Half-size
 * shrinking passes the zero-is-transparent flag to BilinearShrinkHalfSize.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PyramidRenderer.Utils;
using PyramidRenderer.Various;

namespace PyramidRenderer
{
	public class TransparentGrayscaleTileImageProvider : GrayscaleTileImageProvider
	{
		#region Constants

		private const bool zeroIsTransparent = true;

		#endregion

		#region Static Fields

		/// <summary>
		/// Built on the first call to CreateGrayscalePalette and then shared by every instance of
		/// this class, because it is static.
		/// </summary>
		private static System.Drawing.Imaging.ColorPalette palette;

		#endregion

		#region Constructors

		public TransparentGrayscaleTileImageProvider(string fileSystemLocation, System.Drawing.Size tileSize, string filePathTemplate,
			bool keepTopmost = false)
			: base(fileSystemLocation, tileSize, filePathTemplate, keepTopmost)
		{
		}

		public TransparentGrayscaleTileImageProvider(string fileSystemLocation, System.Drawing.Size tileSize, string filePathTemplate,
			long cacheSize, bool keepTopmost = false)
			: base(fileSystemLocation, tileSize, filePathTemplate, cacheSize, keepTopmost)
		{
		}

		public TransparentGrayscaleTileImageProvider(string fileSystemLocation, System.Drawing.Size tileSize, string filePathTemplate,
			PerseusBitmapCache cache, bool keepTopmost = false)
			: base(fileSystemLocation, tileSize, filePathTemplate, cache, keepTopmost)
		{
		}

		#endregion

		#region Overrides of TileImageProvider

		protected override WriteableBitmap VirtualBilinearShrinkHalfSize(WriteableBitmap bitmapSource)
		{
			return bitmapSource.BilinearShrinkHalfSize(zeroIsTransparent);
		}

		private void CorrectPalette(Bitmap image)
		{
			// In GDI+ the Palette getter returns a copy, so the change only takes effect when the
			// edited palette is assigned back to the image.
			var p = image.Palette;
			p.Entries[0] = System.Drawing.Color.FromArgb(0, 0, 0, 0);
			image.Palette = p;
		}

		/// <summary>Clears existing image.</summary>
		protected override void ClearImage(Bitmap image)
		{
			FastImageIO.ClearImage(image);
			// The correction runs after FastImageIO has finished, so the cleared image ends with a
			// transparent entry 0.
			CorrectPalette(image);
		}

		/// <summary>Copies image, converting it to suitable format.</summary>
		protected override Bitmap CopyImage(Bitmap srcImage)
		{
			var newImage = FastImageIO.CopyImage(srcImage);
			// The fix is applied to the copy, so the source bitmap's palette is left as it was.
			CorrectPalette(newImage);
			return newImage;
		}

		/// <summary>Copies image, if dest size and format do not match source</summary>
		protected override Bitmap CopyImage(Bitmap srcImage, Bitmap destImage)
		{
			// The palette fix is applied to whichever bitmap FastImageIO returns.
			var newImage = FastImageIO.CopyImage(srcImage, destImage);
			CorrectPalette(newImage);
			return newImage;
		}

		/// <summary>Creates a fake grayscale palette.</summary>
		public override ColorPalette CreateGrayscalePalette()
		{
			// Later calls return the same ColorPalette object, so changing its entries changes
			// them for every instance.
			if (palette == null)
			{
				ColorPalette transparentPalette;
				// ColorPalette has no public constructor, so a throwaway 1x1 8bpp indexed bitmap
				// supplies a 256-entry palette to fill in.
				using (var bitmap = new Bitmap(1, 1, System.Drawing.Imaging.PixelFormat.Format8bppIndexed))
				{
					transparentPalette = bitmap.Palette;
				}

				transparentPalette.Entries[0] = System.Drawing.Color.FromArgb(0, 0, 0, 0);

				// Each index maps to an opaque gray of the same level; for example, index 128
				// becomes (255, 128, 128, 128).
				for (var i = 1; i < 256; i++)
				{
					transparentPalette.Entries[i] = System.Drawing.Color.FromArgb(255, i, i, i);
				}
				palette = transparentPalette;
			}

			return palette;
		}

		public override BitmapSource ConvertDrawnImageToOwnFormat(BitmapSource sourceImage)
		{
			// Bgra32 is first reduced to Gray8, while Gray8 and Indexed8 are copied byte for byte.
			// Any other format throws.
			if (sourceImage.Format == PixelFormats.Bgra32)
			{
				return CopyImageToTransparent8bpp(sourceImage);
			}

			if (sourceImage.Format == PixelFormats.Gray8)
			{
				return CopyImageToTransparent(sourceImage);
			}

			if (sourceImage.Format == PixelFormats.Indexed8)
			{
				return CopyImageToTransparent(sourceImage);
			}

			throw new ArgumentException($"Unsupported pixel format: {sourceImage.Format.ToString()}", nameof(sourceImage));
		}

		protected override BitmapSource ConvertLoadedImageToOwnFormat(BitmapSource sourceImage)
		{
			return base.ConvertLoadedImageToOwnFormat(sourceImage);
		}

		public virtual BitmapSource CopyImageToTransparent(BitmapSource bitmapSource)
		{
			if (bitmapSource.Format != PixelFormats.Gray8 && bitmapSource.Format != PixelFormats.Indexed8)
			{
				throw new ArgumentException("Source bitmap must be Gray8");
			}

			// Both accepted formats have 8 bits per pixel, so the stride here equals the pixel
			// width, with no row padding.
			var stride = bitmapSource.PixelWidth * (bitmapSource.Format.BitsPerPixel / 8);

			var pixels = new byte[stride * bitmapSource.PixelHeight];
			bitmapSource.CopyPixels(pixels, stride, 0);
			for (var i = 0; i < stride * bitmapSource.PixelHeight; i++)
			{
				// Only zero is changed, to 1, so no drawn pixel lands on the transparent palette
				// entry; every other value is kept as it is.
				if (pixels[i] == 0)
				{
					pixels[i] = 1;
				}
			}

			// The output is always Gray8, so an Indexed8 source has its index bytes read as gray
			// levels and its palette is not carried over.
			var wb = new WriteableBitmap(bitmapSource.PixelWidth, bitmapSource.PixelHeight, bitmapSource.DpiX, bitmapSource.DpiY, PixelFormats.Gray8, null);
			wb.WritePixels(new Int32Rect(0, 0, bitmapSource.PixelWidth, bitmapSource.PixelHeight), pixels, stride, 0);
			return wb;
		}

		public BitmapSource CopyImageToTransparent8bpp(BitmapSource bitmapSource)
		{
			if (bitmapSource.Format != PixelFormats.Bgra32)
			{
				throw new ArgumentException("Source bitmap must be Bgra32");
			}

			// The Bgra32 source is converted to Gray8 before the bytes are read. After that, the
			// same zero-to-one lift as in CopyImageToTransparent is applied.
			var srcImage = new FormatConvertedBitmap(bitmapSource, PixelFormats.Gray8, null, 1.0);
			var stride = srcImage.PixelWidth * (srcImage.Format.BitsPerPixel / 8);

			var pixels = new byte[stride * srcImage.PixelHeight];
			srcImage.CopyPixels(pixels, stride, 0);
			for (var i = 0; i < stride * srcImage.PixelHeight; i++)
			{
				if (pixels[i] == 0)
				{
					pixels[i] = 1;
				}
			}

			var wb = new WriteableBitmap(bitmapSource.PixelWidth, bitmapSource.PixelHeight, bitmapSource.DpiX, bitmapSource.DpiY, PixelFormats.Gray8, null);
			wb.WritePixels(new Int32Rect(0, 0, bitmapSource.PixelWidth, bitmapSource.PixelHeight), pixels, stride, 0);
			return wb;
		}

		#endregion


	}
}
