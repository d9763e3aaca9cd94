/*
 * A tile image provider that works only in 16-bit grayscale (Gray16), both in memory and on disk.
 * Its three conversion hooks perform no conversion: each checks that the incoming image already
 * has the expected format and returns the same instance, or throws ArgumentException.
 */
using System;
using System.Linq;
using System.Drawing;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

using PyramidRenderer.Various;
using PyramidRenderer.Utils;

using Size = System.Drawing.Size;

namespace PyramidRenderer
{
	public class Gray16TileImageProvider : PerseusTileImageProvider
	{
		#region Contructor
		/// <summary>
		/// The constructors only forward to the base class and differ in the cache argument they
		/// pass on.
		/// </summary>
		public Gray16TileImageProvider(string fileSystemLocation, Size tileSize, string filePathTemplate, bool keepTopmost = false ) :
			base(fileSystemLocation, tileSize, filePathTemplate, keepTopmost)
		{
		}

		public Gray16TileImageProvider(string fileSystemLocation, Size tileSize, string filePathTemplate, long cacheSize, bool keepTopmost = false ) :
			base(fileSystemLocation, tileSize, filePathTemplate, cacheSize, keepTopmost)
		{
		}

		public Gray16TileImageProvider( string fileSystemLocation, Size tileSize, string filePathTemplate, PerseusBitmapCache cache, bool keepTopmost = false ) :
			base(fileSystemLocation, tileSize, filePathTemplate, cache, keepTopmost)
		{
		}
		#endregion

		#region Format management
		/// <summary>
		/// The image format requested and handled by this image provider.
		/// </summary>
		public override PixelFormat Format
		{
			get { return PixelFormats.Gray16; }
		}

		/// <summary>
		/// The image format written to / read from disk
		/// If possible will be the same as Format.
		/// </summary>
		public override PixelFormat DiskPixelFormat
		{
			get { return PixelFormats.Gray16; }
		}

		/// <summary>
		/// A drawn image must already be Gray16. There is no conversion path, so for example a
		/// Bgra32 image from a drawing surface is rejected rather than converted.
		/// </summary>
		public override BitmapSource ConvertDrawnImageToOwnFormat( BitmapSource sourceImage )
		{
			if ( sourceImage.Format != this.Format )
			{
				throw new ArgumentException( "Unsupported pixel format: " + sourceImage.Format, "sourceImage" );
			}
			return sourceImage;
		}

		protected override BitmapSource ConvertLoadedImageToOwnFormat( BitmapSource sourceImage )
		{
			if ( sourceImage.Format != this.Format )
			{
				throw new ArgumentException( "Unsupported pixel format: " + sourceImage.Format, "sourceImage" );
			}
			return sourceImage;
		}

		/// <summary>
		/// Compares against DiskPixelFormat rather than Format. Both are Gray16 here, so the two
		/// checks agree unless a subclass overrides one of them.
		/// </summary>
		protected override BitmapSource ConvertSavedImageToDiskFormat( BitmapSource sourceImage )
		{
			if ( sourceImage.Format != this.DiskPixelFormat )
			{
				throw new ArgumentException( "Unsupported pixel format: " + sourceImage.Format, "sourceImage" );
			}
			return sourceImage;
		}
		#endregion
	}
}
