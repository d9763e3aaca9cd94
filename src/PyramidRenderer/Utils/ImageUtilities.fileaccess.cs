/*
 * Moves images between System.Drawing bitmaps, WPF bitmap sources, ImageBuffer memory and raw byte
 * arrays, and reads or compares image files. Most transfers lock the GDI+ bitmap bits, pass Scan0
 * and the stride to a WPF create or copy call, then unlock them. Pixel formats and palettes are
 * translated through the ConvertPixelFormat and ConvertPalette helpers. Both GetImageParameters
 * overloads read only the first decoded frame and return false with zeroed outputs when the file
 * does not exist.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Fei.Logging;
using PixelFormat = System.Drawing.Imaging.PixelFormat;
using Decimal = PyramidRenderer.Types.Decimal;

namespace PyramidRenderer.Utils
{
    public static partial class ImageUtilities
    {
        /// <summary>
        /// Goes through a GDI HBITMAP rather than locking bits. The handle created by GetHbitmap is
        /// released with DeleteObject in finally, whether or not CreateBitmapSourceFromHBitmap
        /// succeeds.
        /// </summary>
        public static BitmapSource GetBitmapSourceWrapper(Bitmap sourceBitmap)
        {
            IntPtr hBitmap = sourceBitmap.GetHbitmap();
            try
            {
                return System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(
                    hBitmap, IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            }
            finally
            {
                DeleteObject(hBitmap);
            }
        }

        public static BitmapSource GetBitmapSource(System.Drawing.Image sourceImage)
        {
            // The cast throws when the Image is not a Bitmap. BitmapSource.Create copies the
            // locked bytes, so the bits are unlocked as soon as it returns. Resolution is fixed at
            // 96 DPI, and indexed formats become Gray8 with no palette.
            Bitmap sourceBitmap = (Bitmap)sourceImage;
            BitmapData bitmapData = sourceBitmap.LockBits(
                new Rectangle(0, 0, sourceImage.Width, sourceImage.Height),
                ImageLockMode.ReadOnly, sourceImage.PixelFormat);
            try
            {
                return BitmapSource.Create(bitmapData.Width, bitmapData.Height, 96, 96,
                    ConvertPixelFormat(bitmapData.PixelFormat), null,
                    bitmapData.Scan0, bitmapData.Stride * bitmapData.Height, bitmapData.Stride);
            }
            finally
            {
                sourceBitmap.UnlockBits(bitmapData);
            }
        }

        public static BitmapSource GetBitmapSource(ImageBuffer imageBuffer)
        {
            // Wraps the buffer's bytes with its own format, size and stride, at 96 DPI and with no
            // palette.
            return BitmapSource.Create(imageBuffer.Width, imageBuffer.Height, 96, 96,
                imageBuffer.Format, null, imageBuffer.Buffer, imageBuffer.Size, imageBuffer.Stride);
        }

        public static Bitmap GetBitmap(BitmapSource bitmapSource)
        {
            // The target format comes from ConvertPixelFormat, so Gray8 and Indexed8 sources
            // become Format8bppIndexed, and unsupported formats throw before any copying.
            Bitmap bitmap = new Bitmap(bitmapSource.PixelWidth, bitmapSource.PixelHeight, ConvertPixelFormat(bitmapSource.Format));
            BitmapData bitmapData = bitmap.LockBits(
                new Rectangle(0, 0, bitmap.Width, bitmap.Height),
                ImageLockMode.ReadWrite, bitmap.PixelFormat);
            bitmapSource.CopyPixels(Int32Rect.Empty, bitmapData.Scan0, bitmapData.Stride * bitmap.Height, bitmapData.Stride);
            bitmap.UnlockBits(bitmapData);
            // A Format8bppIndexed bitmap is shown through its palette. The source palette is used
            // when present, and a Gray8 source without one gets the cached gray ramp.
            ColorPalette palette = ConvertPalette(bitmapSource.Palette) ?? (bitmapSource.Format == PixelFormats.Gray8 ? CreateGrayscalePalette() : null);
            if (palette != null)
                bitmap.Palette = palette;
            return bitmap;
        }

        public static Bitmap GetBitmapFromRgbaPixels(byte[] rgbaPixels, int width, int height)
        {
            // new Bitmap(width, height) uses Format32bppArgb. The array is therefore read as 4
            // bytes per pixel in blue, green, red, alpha order and must hold at least stride *
            // height bytes.
            Bitmap bitmap = new Bitmap(width, height);
            CopyToBitmap(rgbaPixels, bitmap);
            return bitmap;
        }

        public static void CopyToBitmap(BitmapSource bitmapSource, Bitmap bitmap)
        {
            BitmapData bitmapData = bitmap.LockBits(
                new Rectangle(0, 0, bitmap.Width, bitmap.Height),
                ImageLockMode.ReadWrite, bitmap.PixelFormat);
            // The bitmap must already have the source's size and a matching byte layout, because
            // CopyPixels copies without converting.
            bitmapSource.CopyPixels(Int32Rect.Empty, bitmapData.Scan0, bitmapData.Stride * bitmap.Height, bitmapData.Stride);
            bitmap.UnlockBits(bitmapData);
            ColorPalette palette = ConvertPalette(bitmapSource.Palette);
            if (palette != null)
                bitmap.Palette = palette;
        }

        public static void CopyToBitmap(byte[] rgbaPixels, Bitmap bitmap)
        {
            BitmapData bitmapData = bitmap.LockBits(
                new Rectangle(0, 0, bitmap.Width, bitmap.Height),
                ImageLockMode.ReadWrite, bitmap.PixelFormat);
            // Copies exactly Stride * Height bytes, so the array must be at least that long and
            // use the bitmap's padded row layout.
            Marshal.Copy(rgbaPixels, 0, bitmapData.Scan0, bitmapData.Stride * bitmap.Height);
            bitmap.UnlockBits(bitmapData);
        }

        public static void CopyToBitmapSource(Bitmap bitmap, System.Windows.Media.Imaging.WriteableBitmap bitmapSource)
        {
            BitmapData bitmapData = bitmap.LockBits(
                new Rectangle(0, 0, bitmap.Width, bitmap.Height),
                ImageLockMode.ReadOnly, bitmap.PixelFormat);
            try
            {
                // The WriteableBitmap must share the bitmap's byte layout and be at least its
                // size; the bits are unlocked in finally.
                bitmapSource.WritePixels(
                    new Int32Rect(0, 0, bitmap.Width, bitmap.Height), bitmapData.Scan0, (bitmapData.Stride * bitmapData.Height), bitmapData.Stride);
            }
            finally
            {
                bitmap.UnlockBits(bitmapData);
            }
        }


        /// <summary>
        /// Gets image parameters from image file. The file is opened and closed after reading attributes.
        /// </summary>
        public static bool GetImageParameters(string fullPath, out int pixelWidth, out int pixelHeight, out System.Windows.Media.PixelFormat pixelFormat)
        {
            if (File.Exists(fullPath))
            {
                // Up to three attempts. An IOException such as a sharing violation is logged and
                // retried after 250 ms, and the third one is rethrown. Other exceptions propagate
                // at once.
                int tryCount = 3;
                for (int i = 0; i < tryCount; i++)
                {
                    try
                    {
                        using (Stream imageStreamSource = new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                        {
                            BitmapDecoder decoder = BitmapDecoder.Create(imageStreamSource, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.Default);
                            // Only the first frame is read, so a multi-frame file reports that
                            // frame's size and format.
                            pixelWidth = decoder.Frames[0].PixelWidth;
                            pixelHeight = decoder.Frames[0].PixelHeight;
                            pixelFormat = decoder.Frames[0].Format;
                            return true;
                        }
                    }
                    catch (IOException) // sharing violation or similar conditions
                    {
                        if (i == tryCount - 1)
                            throw;
                        Log.Write("Failed to access file: " + fullPath + ".");
                        Thread.Sleep(250);
                    }
                }
            }
            pixelWidth = 0;
            pixelHeight = 0;
            // A missing file gives zero size and UndefinedPixelFormat instead of an exception.
            pixelFormat = UndefinedPixelFormat;
            return false;
        }

        /// <summary>
        /// Gets image parameters from image file. The file is opened and closed after reading attributes.
        /// </summary>
        public static bool GetImageParameters(string fullPath, out int pixelWidth, out int pixelHeight, out PixelFormat pixelFormat)
        {
            if (File.Exists(fullPath))
            {
                // Unlike the WPF-format overload, there is no retry here; the decoded format is
                // passed through Utilities.ConvertPixelFormat.
                using (Stream imageStreamSource = new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    BitmapDecoder decoder = BitmapDecoder.Create(imageStreamSource, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.Default);
                    pixelWidth = decoder.Frames[0].PixelWidth;
                    pixelHeight = decoder.Frames[0].PixelHeight;
                    pixelFormat = Utilities.ConvertPixelFormat(decoder.Frames[0].Format);
                    return true;
                }
            }
            else
            {
                pixelWidth = 0;
                pixelHeight = 0;
                pixelFormat = PixelFormat.Undefined;
                return false;
            }
        }


        public static unsafe bool AreTheSame(string imageFilePath, BitmapSource bitmap)
        {
            using (ImageFileHelper sourceFile = new ImageFileHelper(imageFilePath))
            {
                // Sizes are compared with Decimal.DoubleEqualsWithPrecision using
                // FloatingPointComparaisonTolerance, and formats must be equal. Any mismatch
                // returns false before pixels are read.
                if (!Decimal.DoubleEqualsWithPrecision(sourceFile.PixelWidth, bitmap.PixelWidth, FloatingPointComparaisonTolerance) || !Decimal.DoubleEqualsWithPrecision(sourceFile.PixelHeight, bitmap.PixelHeight, FloatingPointComparaisonTolerance) || sourceFile.PixelFormat != bitmap.Format)
                    return false;

                // The file is checked part by part. Each part's rectangle is cropped from bitmap
                // into a new ImageBuffer, and memcmp compares the part's byte count, returning
                // false at the first difference. Both buffers must share the same row layout for
                // the bytes to line up.
                foreach (ImageFileHelper.ImagePart part in sourceFile.GetImageParts())
                {
                    using (ImageBuffer secondImage = ImageBuffer.FromBitmapSource(new CroppedBitmap(bitmap, new Int32Rect(part.Rect.X, part.Rect.Y, part.Rect.Width, part.Rect.Height))))
                    {
                        byte* p1 = (byte*)part.ImageBuffer.Buffer.ToPointer(), p2 = (byte*)secondImage.Buffer.ToPointer();
                        if (memcmp(p1, p2, part.ImageBuffer.Size) != 0)
                            return false;
                    }
                }
            }
            return true;
        }

    }
}
