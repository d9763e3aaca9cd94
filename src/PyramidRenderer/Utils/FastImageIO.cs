/*
 * Loads, saves, copies and clears System.Drawing bitmaps by moving whole pixel buffers instead of
 * touching pixels one by one. Loading decodes the first frame with a WPF decoder, picks a GDI+
 * format from the frame's bits per pixel, locks the new bitmap and has the frame copy its pixels
 * (optionally a sub-rectangle) straight into the locked buffer. Saving goes the other way: the
 * locked GDI+ buffer feeds a WPF BitmapSource, which is handed to an encoder chosen by file
 * extension. Copying and clearing call native memory routines on locked buffers. Only 8-, 16-, 24-
 * and 32-bit formats are mapped; other formats throw ArgumentException.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Runtime.InteropServices;

using Drawing = System.Drawing;
using Imaging = System.Drawing.Imaging;

namespace PyramidRenderer.Utils {
	public static class FastImageIO {

		#region Import kernel 32.dll

		/// <summary>
		/// Native byte fill used by ClearImage to write one value over a whole locked pixel buffer.
		/// </summary>
		[DllImport("kernel32.dll", EntryPoint = "RtlFillMemory")]
		static extern void FillMemory(IntPtr destination, uint length, byte fill);

		/// <summary>
		/// Native block copy used by CopyImage to move a whole locked buffer in one call.
		/// </summary>
		[DllImport("Kernel32.dll", EntryPoint = "RtlMoveMemory")]
		static extern void CopyMemory(IntPtr destination, IntPtr source, int length);

		#endregion

		public static Drawing.Bitmap LoadImage(string path) {
			// An empty rectangle tells LoadPartialImage to take the whole first frame.
			return LoadPartialImage(path, Drawing.Rectangle.Empty);
		}

		/// <summary>
		/// rectCut is in source pixel coordinates; when it is not empty the returned bitmap has
		/// rectCut's size and holds only that region. The file is opened read-only with read
		/// sharing and closed before returning.
		/// </summary>
		public static Drawing.Bitmap LoadPartialImage(string path, Drawing.Rectangle rectCut) {

			using (var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read)) {

        // PreservePixelFormat keeps the file's own format, so the bit depth seen by
        // CreateTargetBitmap is the stored one.
        var decoder = BitmapDecoder.Create(file, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.Default);
        // Only frame 0 is read; further frames, such as extra TIFF pages, are ignored.
        var frame = decoder.Frames[0];

				int width;
				int height;

				if (rectCut.IsEmpty) {
					width = frame.PixelWidth;
					height = frame.PixelHeight;
				}
				else {
					width = rectCut.Width;
					height = rectCut.Height;
				}

				// prepare target bitmap
				Drawing.Bitmap target = CreateTargetBitmap(width, height, frame.Format);

				// The GDI+ stride (rows padded to a multiple of 4 bytes) is passed to CopyPixels
				// so each row lands where GDI+ expects it; for example a 3-pixel 24bpp row holds 9
				// bytes but has a stride of 12.
				Imaging.BitmapData targetData = target.LockBits(new Drawing.Rectangle(0, 0, target.Width, target.Height), Imaging.ImageLockMode.ReadWrite, target.PixelFormat);
				int stride = targetData.Stride;
				if (rectCut.IsEmpty) {
					// Buffer size is stride times height; Int32Rect.Empty copies the whole frame.
					frame.CopyPixels(Int32Rect.Empty, targetData.Scan0, stride * height, stride);
				}
				else {
					// The region is read at rectCut's X and Y in the source frame and written at
					// the target's origin.
					frame.CopyPixels(new Int32Rect(rectCut.X, rectCut.Y, width, height), targetData.Scan0, stride * height, stride);
				}
				target.UnlockBits(targetData);

				return target;

			}
		}

    public static void SaveImage(Drawing.Bitmap image, string path) {

      // Mapping the format first makes an unsupported format throw before anything is locked or
      // written.
      var pixelFormat = ConvertPixelFormat(image.PixelFormat);

      var sourceData = image.LockBits(new Drawing.Rectangle(0, 0, image.Width, image.Height), Imaging.ImageLockMode.ReadOnly, image.PixelFormat);
      var stride = sourceData.Stride;

      // Resolution is fixed at 96 dpi and no palette is passed, so 8bpp indexed pixels are written
      // as Gray8 levels and any custom palette is not stored.
      var source = BitmapSource.Create(image.Width, image.Height, 96, 96, pixelFormat, null, sourceData.Scan0, stride * image.Height, stride);

      image.UnlockBits(sourceData);

      // An unknown extension throws here, before the output file is created.
      var encoder = GetBitmapEncoder(Path.GetExtension(path));
      encoder.Frames.Add(BitmapFrame.Create(source));
      // FileMode.Create truncates an existing file of the same name.
      using (var file = new FileStream(path, FileMode.Create)) {
        encoder.Save(file);
      }
    }


		/// <summary>
		/// Allocates a bitmap of the same size and format and copies Stride times Height bytes in
		/// one block, which relies on both bitmaps having the same stride because width and format
		/// match. Locking on srcBitmap serializes this with other CopyImage calls on the same
		/// source.
		/// </summary>
		public static Drawing.Bitmap CopyImage(Drawing.Bitmap srcBitmap) {

			lock (srcBitmap) {

				Drawing.Bitmap destBitmap = new Drawing.Bitmap(srcBitmap.Width, srcBitmap.Height, srcBitmap.PixelFormat);

				Imaging.BitmapData srcData = srcBitmap.LockBits(new Drawing.Rectangle(0, 0, srcBitmap.Width, srcBitmap.Height), Imaging.ImageLockMode.ReadOnly, srcBitmap.PixelFormat);
				Imaging.BitmapData tarData = destBitmap.LockBits(new Drawing.Rectangle(0, 0, destBitmap.Width, destBitmap.Height), Imaging.ImageLockMode.WriteOnly, destBitmap.PixelFormat);
				CopyMemory(tarData.Scan0, srcData.Scan0, srcData.Stride * srcData.Height);
				srcBitmap.UnlockBits(srcData);
				destBitmap.UnlockBits(tarData);

				// every Bitmap created has a empty palette. So only set the palette if it has been set yet.
				if (srcBitmap.Palette.Entries.Length != 0) { destBitmap.Palette = srcBitmap.Palette; }

				return destBitmap;

			}

		}

		/// <summary>
		/// Reuses destBitmap only when it exists and matches width, height and format; otherwise a
		/// new bitmap is made and returned, so callers must keep the return value. Example: a
		/// 256x256 destination for a 512x512 source is replaced, not resized.
		/// </summary>
		public static Drawing.Bitmap CopyImage(Drawing.Bitmap srcBitmap, Drawing.Bitmap destBitmap) {

			lock (srcBitmap) {

				if (destBitmap == null ||
						destBitmap.Width != srcBitmap.Width ||
						destBitmap.Height != srcBitmap.Height ||
						destBitmap.PixelFormat != srcBitmap.PixelFormat) {
					destBitmap = new System.Drawing.Bitmap(srcBitmap.Width, srcBitmap.Height, srcBitmap.PixelFormat);
				}

				Imaging.BitmapData srcData = srcBitmap.LockBits(new Drawing.Rectangle(0, 0, srcBitmap.Width, srcBitmap.Height), Imaging.ImageLockMode.ReadOnly, srcBitmap.PixelFormat);
				Imaging.BitmapData tarData = destBitmap.LockBits(new Drawing.Rectangle(0, 0, destBitmap.Width, destBitmap.Height), Imaging.ImageLockMode.WriteOnly, destBitmap.PixelFormat);
				CopyMemory(tarData.Scan0, srcData.Scan0, srcData.Stride * srcData.Height);
				srcBitmap.UnlockBits(srcData);
				destBitmap.UnlockBits(tarData);

				// every Bitmap created has a empty palette. So only set the palette if it has been set yet.
				if (srcBitmap.Palette.Entries.Length != 0) { destBitmap.Palette = srcBitmap.Palette; }

				return destBitmap;

			}

		}

		/// <summary>
		/// Zeroes every byte, giving palette index 0 for indexed images and transparent black for
		/// 32bpp ARGB.
		/// </summary>
		public static void ClearImage(Drawing.Bitmap destBitmap) {

			if (destBitmap == null) { throw new ArgumentException(); }

			Imaging.BitmapData tarData = destBitmap.LockBits(new Drawing.Rectangle(0, 0, destBitmap.Width, destBitmap.Height), Imaging.ImageLockMode.WriteOnly, destBitmap.PixelFormat);
			// Stride times height covers the row padding as well.
			FillMemory(tarData.Scan0, (uint)(tarData.Stride * tarData.Height), 0x00);
			destBitmap.UnlockBits(tarData);

		}

		#region Helpers

		#region Create Bitmaps

		/// <summary>
		/// Chooses the GDI+ format by bit depth alone: every 8-bit source becomes an indexed bitmap
		/// with a gray ramp, 16-bit becomes 16bpp grayscale, 24-bit RGB and 32-bit ARGB.
		/// </summary>
		private static Drawing.Bitmap CreateTargetBitmap(int width, int height, PixelFormat pixelFormat) {

			Drawing.Bitmap target;
			switch (pixelFormat.BitsPerPixel) {
				case 8:
					target = new Drawing.Bitmap(width, height, Imaging.PixelFormat.Format8bppIndexed);
					// The Palette getter returns a copy, so edited entries only take effect once
					// assigned back below.
					var palette = target.Palette;
					Drawing.Color[] entries = palette.Entries;
					// Entry i is gray (i,i,i), so an index equals its gray level, e.g. index 128
					// shows as RGB 128,128,128.
					for (int i = 0; i < 256; i++)
						entries[i] = Drawing.Color.FromArgb(i, i, i);
					target.Palette = palette;
					break;
				case 16:
					target = new Drawing.Bitmap(width, height, Imaging.PixelFormat.Format16bppGrayScale);
					break;
				case 24:
					target = new Drawing.Bitmap(width, height, Imaging.PixelFormat.Format24bppRgb);
					break;
				case 32:
					target = new Drawing.Bitmap(width, height, Imaging.PixelFormat.Format32bppArgb);
					break;
				default:
					throw new ArgumentException("Pixel format not supported.");
			}

			return target;

		}


    #endregion

    #region Convert PixelFormat

    /// <summary>
    /// Maps the four GDI+ formats CreateTargetBitmap produces to WPF formats with the same byte
    /// order; GDI+ stores 24bpp RGB as B,G,R, hence Bgr24.
    /// </summary>
    private static System.Windows.Media.PixelFormat ConvertPixelFormat(Imaging.PixelFormat pixelFormat) {

      System.Windows.Media.PixelFormat ret;

      switch (pixelFormat) {
        case Imaging.PixelFormat.Format8bppIndexed:
          ret = PixelFormats.Gray8;
          break;
        case Imaging.PixelFormat.Format16bppGrayScale:
          ret = PixelFormats.Gray16;
          break;
        case Imaging.PixelFormat.Format24bppRgb:
          ret = PixelFormats.Bgr24;
          break;
        case Imaging.PixelFormat.Format32bppArgb:
          ret = PixelFormats.Bgra32;
          break;

        default:
          throw new ArgumentException("Pixel format not supported.");
      }

      return ret;

    }

    #endregion

    #region Get BitmapEncoder

    /// <summary>
    /// Matches the lower-cased extension; TIFF is written uncompressed and JPEG at quality 100, and
    /// ".tiff" or any unlisted extension throws.
    /// </summary>
    private static BitmapEncoder GetBitmapEncoder(string extension) {

      BitmapEncoder ret;

      switch (Path.GetExtension(extension).ToLower()) {

        case ".gif":
          ret = new GifBitmapEncoder();
          break;

        case ".png":
          ret = new PngBitmapEncoder();
          break;

        case ".tif":
          ret = new TiffBitmapEncoder { Compression = TiffCompressOption.None };
          break;

        case ".jpg":
        case ".jpeg":
          ret = new JpegBitmapEncoder {  QualityLevel = 100 };
          break;

        case ".bmp":
          ret = new BmpBitmapEncoder();
          break;

        case ".wdp":
          ret = new WmpBitmapEncoder();
          break;

        default:
          throw new ArgumentException("Image format not supported.");

      }

      return ret;
    }
    #endregion

    #endregion

  }
}
