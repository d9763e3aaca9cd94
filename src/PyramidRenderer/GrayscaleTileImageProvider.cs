/*
 * A tile image provider that keeps tiles as 8-bit grayscale in memory and writes them to disk as
 * Gray8 or Bgra32. Drawn and loaded Bgra32 images are reduced to Gray8 through WPF's
 * FormatConvertedBitmap, while Gray8 and Indexed8 images pass through unchanged and any other
 * format is rejected. If no disk format is defined yet, the first saved image fixes it. GDI+
 * bitmaps created or converted here are given a shared 256-entry palette in which index i is the
 * gray level i.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

using ImageUtilities = PyramidRenderer.Utils.ImageUtilities;

using PyramidRenderer.Various;

using Size = System.Drawing.Size;
using Color = System.Drawing.Color;
using PixelFormat = System.Windows.Media.PixelFormat;

namespace PyramidRenderer
{
	public class GrayscaleTileImageProvider : PerseusTileImageProvider
	{
		#region Constructor
		public GrayscaleTileImageProvider(string fileSystemLocation, Size tileSize, string filePathTemplate, bool keepTopmost = false ) :
			base(fileSystemLocation, tileSize, filePathTemplate, keepTopmost)
		{
		}

		public GrayscaleTileImageProvider(string fileSystemLocation, Size tileSize, string filePathTemplate, long cacheSize, bool keepTopmost = false ) :
			base(fileSystemLocation, tileSize, filePathTemplate, cacheSize, keepTopmost)
		{
		}

		public GrayscaleTileImageProvider( string fileSystemLocation, Size tileSize, string filePathTemplate, PerseusBitmapCache cache, bool keepTopmost = false ) :
			base(fileSystemLocation, tileSize, filePathTemplate, cache, keepTopmost)
		{
		}
		#endregion

		public override void SaveImage( Bitmap image, int level, int column, int row )
		{
			base.SaveImage( image, level, column, row );
		}

		#region Format management
		/// <summary>
		/// The image format requested and handled by this image provider.
		/// </summary>
		public override PixelFormat Format
		{
			get { return PixelFormats.Gray8; }
		}

		/// <summary>
		/// Static, so it is shared by all instances. It is built on first use by
		/// CreateGrayscalePalette, and bitmaps created here are assigned this same object.
		/// </summary>
		private static ColorPalette palette = null;

		public override Bitmap CreateImage( Size size )
		{
			Bitmap image = new Bitmap( size.Width, size.Height, ImageUtilities.ConvertPixelFormat( this.Format ) );
			// The palette is set so that the 8-bit pixel values display as gray levels 0–255.
			image.Palette = CreateGrayscalePalette();
			return image;
		}

		public override BitmapSource ConvertDrawnImageToOwnFormat( BitmapSource sourceImage )
		{
			// Only Bgra32 is converted. Indexed8 is returned as is, together with whatever palette
			// it carries.
			if ( sourceImage.Format == PixelFormats.Bgra32 )
			{
				// convert to Gray8
				return CopyImageTo8bpp( sourceImage );
			}
			else if ( sourceImage.Format == PixelFormats.Gray8 )
			{
				return sourceImage;
			}
			else if ( sourceImage.Format == PixelFormats.Indexed8 )
			{
				return sourceImage;
			}
			else
			{
				throw new ArgumentException( "Unsupported pixel format.", "sourceImage" );
			}
		}

		protected override BitmapSource ConvertLoadedImageToOwnFormat( BitmapSource sourceImage )
		{
			if ( sourceImage.Format == PixelFormats.Bgra32 )
			{
				// convert to Gray8
				return CopyImageTo8bpp( sourceImage );
			}
			else if ( sourceImage.Format == PixelFormats.Gray8 )
			{
				return sourceImage;
			}
			else if ( sourceImage.Format == PixelFormats.Indexed8 )
			{
				return sourceImage;
			}
			else
			{
				throw new ArgumentException( "Unsupported pixel format.", "sourceImage" );
			}
		}

		protected override BitmapSource ConvertSavedImageToDiskFormat( BitmapSource sourceImage )
		{
			// The first image saved while the disk format is undefined fixes that format. Later
			// saves then take the branch for that format.
			if ( this.DiskPixelFormat == ImageUtilities.UndefinedPixelFormat )
			{
				this.DiskPixelFormat = sourceImage.Format;
			}

			if ( this.DiskPixelFormat == PixelFormats.Gray8 )
			{
				return sourceImage;
			}
			else if ( this.DiskPixelFormat == PixelFormats.Bgra32 )
			{
				// Images are widened to Bgra32 when the disk format is 32 bpp.
				return ConvertImageTo32bpp( sourceImage );
			}
			else
			{
				throw new ArgumentException( "Unsupported pixel format.", "sourceImage" );
			}
		}

		/// <summary>
		/// Generates a grey scale color palette.
		/// </summary>
		public virtual ColorPalette CreateGrayscalePalette()
		{
			// The palette is built on the first call. Later calls return the same cached object.
			if ( palette == null )
			{
				ColorPalette grayscalePalette;
				// ColorPalette has no public constructor, so a palette is taken from a throwaway
				// 1x1 indexed bitmap. The Palette getter returns a copy, so the palette stays
				// usable after the bitmap is disposed.
				using ( var bitmap = new Bitmap( 1, 1, System.Drawing.Imaging.PixelFormat.Format8bppIndexed ) )
				{
					grayscalePalette = bitmap.Palette;
				}

				for ( int i = 0; i < 256; ++i )
				{
					// Entry i is opaque gray (i, i, i). For example, index 128 maps to RGB
					// 128,128,128.
					grayscalePalette.Entries[i] = Color.FromArgb( 255, i, i, i );
				}
				palette = grayscalePalette;
			}
			return palette;
		}

		public virtual BitmapSource CopyImageToIndexed8( BitmapSource bitmapSource )
		{
			// Returns the Gray8 result of the BitmapSource overload of CopyImageTo8bpp.
			return CopyImageTo8bpp( bitmapSource );
		}

		public virtual unsafe Bitmap CopyImageTo8bpp( Bitmap srcBitmap )
		{
			// Locks the source so that concurrent callers do not call LockBits on the same bitmap
			// twice; GDI+ throws when a bitmap is already locked.
			lock ( srcBitmap )
			{
				if ( srcBitmap.PixelFormat != System.Drawing.Imaging.PixelFormat.Format32bppArgb )
				{
					throw new ArgumentException( "Source bitmap must be Format32bppArgb" );
				}

				Bitmap trgBitmap = new Bitmap( srcBitmap.Width, srcBitmap.Height, System.Drawing.Imaging.PixelFormat.Format8bppIndexed );
				BitmapData srcData = srcBitmap.LockBits( new Rectangle( 0, 0, srcBitmap.Width, srcBitmap.Height ),
						ImageLockMode.ReadOnly, srcBitmap.PixelFormat );
				BitmapData trgData = trgBitmap.LockBits( new Rectangle( 0, 0, trgBitmap.Width, trgBitmap.Height ),
						ImageLockMode.WriteOnly, trgBitmap.PixelFormat );

				byte* srcDataPointer = (byte*)srcData.Scan0.ToPointer();
				byte* trgDataPointer = (byte*)trgData.Scan0.ToPointer();

				for ( int j = 0; j < srcBitmap.Height; j++ )
				{
					for ( int i = 0; i < srcBitmap.Width; i++ )
					{
						// Source rows are addressed through Stride because rows may be padded.
						// Each pixel is 4 bytes in memory order B, G, R, A, so *srcPixel is the
						// blue byte. The output therefore equals the gray level only when R = G =
						// B; for example, (A=255, R=G=B=90) gives 90.
						byte* srcPixel = srcDataPointer + (j * srcData.Stride) + (i * 4);
						// The target row offset uses the target stride, which for 8 bpp is the
						// width rounded up to a multiple of 4. For example, a width of 10 gives a
						// stride of 12.
						trgDataPointer[(j * trgData.Stride) + i] = *srcPixel;
					}
				}

				srcBitmap.UnlockBits( srcData );
				trgBitmap.UnlockBits( trgData );

				// The palette is assigned after both bitmaps are unlocked.
				trgBitmap.Palette = CreateGrayscalePalette();

				return trgBitmap;
			}
		}

		public virtual BitmapSource CopyImageTo8bpp( BitmapSource bitmapSource )
		{
			// FormatConvertedBitmap performs the colour-to-gray conversion. The pixels are then
			// copied into a new WriteableBitmap, so the result holds its own decoded data rather
			// than a conversion chain.
			FormatConvertedBitmap formatConverted = new FormatConvertedBitmap( bitmapSource, PixelFormats.Gray8, null, 0 );

			// Gray8 has 8 bits per pixel, so the stride equals the width. For example, 256 pixels
			// give 256 bytes per row with no padding.
			int rawStride = formatConverted.PixelWidth * (formatConverted.Format.BitsPerPixel / 8);
			byte[] rawImage = new byte[rawStride * formatConverted.PixelHeight];

			// Copy source pixels
			formatConverted.CopyPixels( rawImage, rawStride, 0 );

			// write pixels on a fresh WriteableBitmap
			WriteableBitmap convertedBitmapSource = new WriteableBitmap( bitmapSource.PixelWidth, bitmapSource.PixelHeight, bitmapSource.DpiX, bitmapSource.DpiY, PixelFormats.Gray8, null );

			convertedBitmapSource.WritePixels( new Int32Rect( 0, 0, bitmapSource.PixelWidth, bitmapSource.PixelHeight ), rawImage, rawStride, 0 );
			return convertedBitmapSource;
		}

		public virtual BitmapSource ConvertImageTo32bpp( BitmapSource bitmapSource )
		{
			// Unlike CopyImageTo8bpp, this returns the FormatConvertedBitmap itself, so the
			// conversion runs when its pixels are read. Source and DestinationFormat must be set
			// between BeginInit and EndInit when the parameterless constructor is used.
			FormatConvertedBitmap formatConverted = new FormatConvertedBitmap( );
			formatConverted.BeginInit( );
			formatConverted.Source = bitmapSource;
			formatConverted.DestinationFormat = PixelFormats.Bgra32;
			formatConverted.EndInit( );
			return formatConverted;
		}
		#endregion Format management
	}
}
