/*
 * Serves 16-bit grayscale tiles in which the pixel value zero marks transparency. A drawn image in
 * the provider's own format is copied with every sample raised by one and capped at 65535, so no
 * drawn pixel is left at zero. Half-size shrinking passes the zero-is-transparent flag to
 * BilinearShrinkHalfSize. Each constructor passes its arguments straight to the base provider.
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
	public class TransparentGray16TileImageProvider : Gray16TileImageProvider
	{
		#region Constants

		/// <summary>
		/// Fixed flag handed to BilinearShrinkHalfSize; it is the only use of this constant in the
		/// class.
		/// </summary>
		private const bool zeroIsTransparent = true;

		#endregion

		#region Constructors

		public TransparentGray16TileImageProvider(string fileSystemLocation, System.Drawing.Size tileSize, string filePathTemplate,
			bool keepTopmost = false)
			: base(fileSystemLocation, tileSize, filePathTemplate, keepTopmost)
		{
		}

		public TransparentGray16TileImageProvider(string fileSystemLocation, System.Drawing.Size tileSize, string filePathTemplate,
			long cacheSize, bool keepTopmost = false)
			: base(fileSystemLocation, tileSize, filePathTemplate, cacheSize, keepTopmost)
		{
		}

		public TransparentGray16TileImageProvider(string fileSystemLocation, System.Drawing.Size tileSize, string filePathTemplate,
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

		public override BitmapSource ConvertDrawnImageToOwnFormat(BitmapSource sourceImage)
		{
			// Only the provider's own Format is accepted, because the copy below changes sample
			// values but never the pixel layout.
			if (sourceImage.Format != Format) 
			{
				throw new ArgumentException("Unsupported pixel format: " + sourceImage.Format.ToString(), nameof(sourceImage));
			}

			return CopyToTransparent(sourceImage);
		}

		protected BitmapSource CopyToTransparent(BitmapSource sourceImage)
		{
			if (sourceImage.Format != Format)
			{
				throw new ArgumentException("Source bitmap must be " + Format.ToString());
			}

			// GetStride is given the pixel width and format; halving its result turns it into a
			// count of ushort elements per row, since each Gray16 sample takes two bytes.
			var stride = sourceImage.PixelWidth.GetStride(sourceImage.Format);
			var arrayStride = stride / 2;

			// Sized as whole rows times height, which matches the byte buffer CopyPixels fills at
			// that stride.
			var pixels = new ushort[arrayStride * sourceImage.PixelHeight];
			sourceImage.CopyPixels(pixels, stride, 0);
			for (var i = 0; i < arrayStride * sourceImage.PixelHeight; i++)
			{
				// The sum is computed as an int, so it cannot wrap. For example, 0 becomes 1, 1000
				// becomes 1001, and 65535 stays 65535 because of the Math.Min cap.
				pixels[i] = (ushort) Math.Min(1 + pixels[i], ushort.MaxValue);
				
			}

			// The new bitmap keeps the source's size and DPI, and WritePixels reuses the same byte
			// stride.
			var wb = new WriteableBitmap(sourceImage.PixelWidth, sourceImage.PixelHeight, sourceImage.DpiX, sourceImage.DpiY, PixelFormats.Gray16, null);
			wb.WritePixels(new Int32Rect(0, 0, sourceImage.PixelWidth, sourceImage.PixelHeight), pixels, stride, 0);
			return wb;
		}

		#endregion

	}
}
