/*
 * Copies and converts pixel data between System.Drawing bitmaps, WPF bitmap sources and
 * Fei.Imaging RawImage buffers, and adds grayscale, alpha-removal, contrast-stretch and
 * file-saving helpers. Most RawImage routines follow one pattern. They pick a typed read or write
 * accessor from the descriptor's encoding and bit depth, take a raw pointer at the descriptor
 * offset, walk rows by StrideY and pixels by StrideX, and dispose each accessor in a finally or
 * using block. Whole rows are copied through the native memcpy import, while per-pixel conversions
 * move channels through byte-position tables. Several overloads that return a new image allocate
 * it from the source size and format, then fill it with the overload that writes into an existing
 * image.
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
using Fei.Imaging;
using PyramidRenderer.Types;
using Color = System.Drawing.Color;
using PixelFormat = System.Drawing.Imaging.PixelFormat;
using Fei.Logging;

namespace PyramidRenderer.Utils
{
    public static partial class ImageUtilities
    {
        #region Pixel structures

        /// <summary>
        /// Fields are declared blue, green, red, alpha, and a C# struct is laid out sequentially by
        /// default. The struct therefore matches one 4-byte pixel stored in that memory order.
        /// </summary>
        public struct Pbgra32Pixel
        {
            public byte Blue;
            public byte Green;
            public byte Red;
            public byte Alpha;
        }

        /// <summary>
        /// One byte per pixel, matching an 8-bit gray buffer element for element.
        /// </summary>
        public struct Grayscale8Pixel
        {
            public byte Grayscale8;
        }

        /// <summary>
        /// Holds one 16-bit gray sample as a signed short, so sample values above 32767 read back
        /// as negative numbers.
        /// </summary>
        public struct Grayscale16Pixel
        {
            public short Grayscale16;
        }

        #endregion

        /// <summary>
        /// Precision argument passed to Decimal.DoubleEqualsWithPrecision when AreTheSame compares
        /// the file's width and height with the bitmap's.
        /// </summary>
        private const int FloatingPointComparaisonTolerance = 12;

        /// <summary>
        /// Weights for the weighted sum used by the RGB-to-gray helpers below. They add up to 1.0,
        /// so an input with r = g = b comes back at about the same level.
        /// </summary>
        private static class RgbToGrayCoefficients
        {
            private const double red = 0.2126;
            private const double green = 0.7152;
            private const double blue = 0.0722;

            public static double Red { get { return red; } }
            public static double Green { get { return green; } }
            public static double Blue { get { return blue; } }
        }

        /// <summary>
        /// Copies a block of memory from one location to another
        /// </summary>
        /// <param name="dest">The destination of the memory to copy.</param>
        /// <param name="src">The source of the memory to copy.</param>
        /// <param name="count">The count of bytes to copy.</param>
        /// <returns>The original value of destination.</returns>
        [DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr memcpy(IntPtr dest, IntPtr src, UIntPtr count);


        /// <summary>
        /// Deletes a logical pen, brush, font, bitmap, region, or palette, freeing all system resources associated with the object. After the object is deleted, the specified handle is no longer valid.
        /// </summary>
        /// <param name="hObject">Handle to a logical pen, brush, font, bitmap, region, or palette to delete. This function also resets pen pattern brushes.</param>
        /// <returns>If the function succeeds, the return value is nonzero.
        /// If the specified handle is not valid or is currently selected into a DC, the return value is zero.</returns>
        /// <see href="http://stackoverflow.com/questions/21751747/extract-iconfrombitmapsource-c-sharp"/>
        [DllImport("gdi32.dll")]
        public static extern bool DeleteObject(IntPtr hObject);

        /// <summary>
        /// Byte comparison from the C runtime, used by AreTheSame. It returns 0 only when the first
        /// count bytes of both blocks are equal.
        /// </summary>
        [DllImport("msvcrt.dll")]
        private static extern unsafe int memcmp(byte* b1, byte* b2, int count);


        /// <summary>
        /// Returns properly aligned stride (width of a row in bytes)
        /// </summary>
        public static int GetStride(int width, int pixelSize)
        {
            // Rounds the row size up to the next multiple of 4 bytes by adding 3 and clearing the
            // two low bits. For example, width 5 at 3 bytes per pixel gives 15 + 3 = 18, and 18 &
            // ~3 = 16.
            return ((width * pixelSize) + 3) & ~3;
        }

        /// <summary>
        /// Returns properly aligned stride (width of a row in bytes)
        /// </summary>
        public static int GetStride(this int width, System.Windows.Media.PixelFormat format)
        {
            // Extension on int that turns bits per pixel into bytes per pixel and reuses the
            // aligned overload. Two formats with the same bit count get the same stride whatever
            // their channel layout.
            switch (format.BitsPerPixel)
            {
                case 8:
                    return GetStride(width, 1);
                case 16:
                    return GetStride(width, 2);
                case 24:
                    // Bgr24 or Rgb24 at width 5 gives 15 bytes, padded to 16.
                    return GetStride(width, 3);
                case 32:
                    // Four bytes per pixel is already a multiple of 4, so no rounding is needed.
                    return width * 4;
                default:
                    // Deeper formats such as Rgb48 and Rgba64 throw here, even though
                    // GetRawImageEncoding accepts them.
                    throw new NotSupportedException();
            }
        }



        /// <summary>
        /// Gets the encoding and bits per pixel matching for a given pixel format.
        /// </summary>
        /// <param name="pixelFormat">Pixel format</param>
        /// <param name="encoding">Encoding</param>
        /// <param name="bits">Bits per pixel. Note that WPF has only per pixel bits, no per channel bits - so we can only identify the PixelFormat 's encoding but not its bit distribution</param>
        public static void GetRawImageEncoding(System.Windows.Media.PixelFormat pixelFormat, out RawImage.Encoding encoding, out int bits)
        {
            // Exact match against a fixed set of WPF formats. Anything else, including Bgr32,
            // Pbgra32 and Indexed8, throws NotSupportedException. The bits output is the
            // whole-pixel size, for example 48 for Rgb48.
            if (pixelFormat == System.Windows.Media.PixelFormats.Gray8) { encoding = RawImage.Encoding.Gray; bits = 8; }
            else if (pixelFormat == System.Windows.Media.PixelFormats.Gray16) { encoding = RawImage.Encoding.Gray; bits = 16; }
            else if (pixelFormat == System.Windows.Media.PixelFormats.Rgb24) { encoding = RawImage.Encoding.RGB; bits = 24; }
            else if (pixelFormat == System.Windows.Media.PixelFormats.Bgr24) { encoding = RawImage.Encoding.BGR; bits = 24; }
            else if (pixelFormat == System.Windows.Media.PixelFormats.Rgb48) { encoding = RawImage.Encoding.RGB; bits = 48; }
            else if (pixelFormat == System.Windows.Media.PixelFormats.Bgra32) { encoding = RawImage.Encoding.BGRA; bits = 32; }
            else if (pixelFormat == System.Windows.Media.PixelFormats.Rgba64) { encoding = RawImage.Encoding.RGBA; bits = 64; }
            else throw new NotSupportedException();
        }

        /// <summary>
        /// Converts drawing PixelFormat descriptors to Fei.Imaging.RawImage 's Encoding and bits. Note that different PixelFormat fields 
        /// may have the same encoding (i.e. BGR8) but different number of bits (i.e. 24 or 32).
        /// </summary>
        /// <param name="pixelFormat">Pixel format - resembles also the number of bits per pixel</param>
        /// <param name="encoding">Encoding field</param>
        /// <param name="bits">Bits</param>
        public static void GetRawImageEncoding(PixelFormat pixelFormat, out RawImage.Encoding encoding, out int bits)
        {
            // Maps each System.Drawing layout to the encoding of its bytes in memory:
            // Format24bppRgb stores blue first, so it becomes BGR, and Format32bppArgb becomes
            // BGRA. Format8bppIndexed is treated as 8-bit gray, so any palette on the bitmap is
            // ignored.
            switch (pixelFormat)
            {
                case PixelFormat.Format24bppRgb: encoding = RawImage.Encoding.BGR; bits = 24; break;
                case PixelFormat.Format32bppArgb: encoding = RawImage.Encoding.BGRA; bits = 32; break;
                case PixelFormat.Format8bppIndexed: encoding = RawImage.Encoding.Gray; bits = 8; break;
                case PixelFormat.Format16bppGrayScale: encoding = RawImage.Encoding.Gray; bits = 16; break;
                default:
                    throw new NotSupportedException(string.Format("PixelFormat {0} is not supported.", pixelFormat));
            }
        }

        /// <summary>
        /// Converts from System.Drawing.Bitmap to Fei.Imaging.RawImage (new Image)
        /// </summary>
        /// <param name="srcImage">Source Bitmap</param>
        /// <returns>New Image with copied pixels from the Bitmap</returns>
        public static RawImage Bitmap2RawImage(Bitmap srcImage)
        {
            RawImage.Encoding encoding;
            int bits;
            // The new image takes its size, encoding and bit depth from the bitmap, so the copy
            // overload below gets a destination whose encoding matches the bitmap's format.
            GetRawImageEncoding(srcImage.PixelFormat, out encoding, out bits);
            RawImage img = new RawImage(srcImage.Width, srcImage.Height, encoding, bits, RawImage.Access.ReadWrite);
            Bitmap2RawImage(srcImage, img);
            return img;
        }

        /// <summary>
        /// Copies the pixels from the Bitmap image to the RawImage (i.e. "Copy" or "Demosaic"). Note that both images must have the same size and pixelFormat compatible encoding and bits - do not rely on this method for image format conversions
        /// </summary>
        /// <param name="srcImage">Source Bitmap</param>
        /// <param name="destImage">Destination RawImage</param>
        public static unsafe void Bitmap2RawImage(Bitmap srcImage, RawImage destImage)
        {
            // Only one of the three accessors is opened, chosen by the destination encoding. The
            // outer finally disposes whichever one is non-null, even when the format checks throw.
            RawImage.WriteAccessor<Color> rgba = null;
            RawImage.WriteAccessor<ushort> grayscale16 = null;
            RawImage.WriteAccessor<byte> grayscale8 = null;
            try
            {
                // Source byte positions of each channel, with -1 marking a channel the source
                // lacks. ChannelSwapping selects the per-pixel colour loop; gray sources take the
                // row-copy path instead.
                int iR = -1, iG = -1, iB = -1, iA = -1;
                int bytesPerPixel;
                bool ChannelSwapping = false;
                switch (srcImage.PixelFormat)
                {
                    case PixelFormat.Format24bppRgb:
                        // Source bytes 0, 1 and 2 go to destination positions jR, jG and jB. A BGR
                        // or BGRA destination keeps them in place, while an RGB or RGBA
                        // destination exchanges bytes 0 and 2.
                        iR = 0; iG = 1; iB = 2; bytesPerPixel = 3;
                        ChannelSwapping = true;
                        break;
                    case PixelFormat.Format32bppArgb:
                        iR = 0; iG = 1; iB = 2; iA = 3;
                        bytesPerPixel = 4;
                        ChannelSwapping = true;
                        break;
                    // Gray sources need no channel work and are copied one row at a time.
                    case PixelFormat.Format16bppGrayScale:
                        bytesPerPixel = 2;
                        break;
                    case PixelFormat.Format8bppIndexed:
                        bytesPerPixel = 1;
                        break;
                    default:
                        throw new NotSupportedException(string.Format("PixelFormat {0} is not supported.", srcImage.PixelFormat));
                }

                IntPtr dest;
                // Destination byte positions for the values read from source positions iR, iG and
                // iB. jA stays -1 for 24-bit destinations, so alpha is not written there.
                int jR = -1, jG = -1, jB = -1, jA = -1;
                bool DemosaicingNeeded = false;

                if (destImage.Descriptor.Encoding == RawImage.Encoding.BGRA && destImage.Descriptor.Bits == 32)
                {
                    // The Color accessor is used only to obtain a byte pointer at the descriptor
                    // offset. Pixels are written through raw bytes, never as Color values.
                    rgba = destImage.GetWriteAccess<Color>();
                    dest = rgba.Ptr(destImage.Descriptor.Offset);
                    // Same positions as the source, so the three colour bytes keep their order and
                    // alpha goes to byte 3.
                    jR = 0; jG = 1; jB = 2; jA = 3;
                    DemosaicingNeeded = true;
                }
                else if (destImage.Descriptor.Encoding == RawImage.Encoding.RGBA && destImage.Descriptor.Bits == 32)
                {
                    rgba = destImage.GetWriteAccess<Color>();
                    dest = rgba.Ptr(destImage.Descriptor.Offset);
                    // Positions 0 and 2 are exchanged relative to the source; green and alpha keep
                    // their places.
                    jR = 2; jG = 1; jB = 0; jA = 3;
                    DemosaicingNeeded = true;
                }
                else if (destImage.Descriptor.Encoding == RawImage.Encoding.RGB && destImage.Descriptor.Bits == 24)
                {
                    rgba = destImage.GetWriteAccess<Color>();
                    dest = rgba.Ptr(destImage.Descriptor.Offset);
                    jR = 2; jG = 1; jB = 0;
                    DemosaicingNeeded = true;
                }
                else if (destImage.Descriptor.Encoding == RawImage.Encoding.BGR && destImage.Descriptor.Bits == 24)
                {
                    rgba = destImage.GetWriteAccess<Color>();
                    dest = rgba.Ptr(destImage.Descriptor.Offset);
                    jR = 0; jG = 1; jB = 2;
                    DemosaicingNeeded = true;
                }
                else if (destImage.Descriptor.Encoding == RawImage.Encoding.Gray && destImage.Descriptor.Bits == 8)
                {
                    // Gray destinations are filled with memcpy row by row, so only a start pointer
                    // is needed.
                    grayscale8 = destImage.GetWriteAccess<byte>();
                    dest = grayscale8.Ptr(destImage.Descriptor.Offset);
                }
                else if (destImage.Descriptor.Encoding == RawImage.Encoding.Gray && destImage.Descriptor.Bits == 16)
                {
                    grayscale16 = destImage.GetWriteAccess<ushort>();
                    dest = grayscale16.Ptr(destImage.Descriptor.Offset);
                }
                else
                {
                    throw new ArgumentException("Unsupported pixel format", "subImage");
                }

                // Rejects colour-to-gray and gray-to-colour pairs. For gray pairs, the source
                // bytes per pixel must equal the destination StrideX, because memcpy copies each
                // row with no per-pixel conversion.
                if (ChannelSwapping != DemosaicingNeeded || (!ChannelSwapping && !DemosaicingNeeded && bytesPerPixel != destImage.Descriptor.StrideX))
                {
                    throw new ArgumentException(string.Format("Incompatible pixelFormats: src: {0} dest: {1}/{2}",
                        srcImage.PixelFormat, destImage.Descriptor.Encoding, destImage.Descriptor.Bits));
                }

                // Locks in the bitmap's own format, so GDI+ hands over its stored bytes unchanged.
                // The matching UnlockBits runs in the inner finally even if the copy throws.
                BitmapData bitmapData = srcImage.LockBits(new Rectangle(0, 0, srcImage.Width, srcImage.Height),
                                                  ImageLockMode.ReadOnly, srcImage.PixelFormat);
                try
                {
                    int srcStride = bitmapData.Stride;
                    int destStride = destImage.Descriptor.StrideY;
                    byte* src = (byte*)bitmapData.Scan0.ToPointer();
                    byte* dst = (byte*)dest.ToPointer();
                    int destStrideX = destImage.Descriptor.StrideX;

                    // For each pixel, the loop reads three channel bytes and takes alpha from byte
                    // iA, or 255 when the source has none. It writes them to the destination
                    // positions, then moves the source by its pixel size and the destination by
                    // its StrideX. A 24-bit bitmap copied into a 32-bit BGRA image therefore comes
                    // out opaque.
                    if (ChannelSwapping)
                        for (int i = 0; i < bitmapData.Height; i++)
                        {
                            byte* lsrc = src;
                            byte* ldest = dst;
                            for (int j = 0; j < srcImage.Width; j++)
                            {
                                byte r = lsrc[iR], g = lsrc[iG], b = lsrc[iB], a;
                                if (iA >= 0) a = lsrc[iA]; else a = 255;
                                ldest[jR] = r; ldest[jG] = g; ldest[jB] = b;
                                if (jA >= 0) ldest[jA] = a;
                                lsrc += bytesPerPixel;
                                ldest += destStrideX;
                            }
                            // Rows advance by each side's own stride. The bitmap stride is padded
                            // to a multiple of 4 bytes, and the destination StrideY can differ
                            // from it.
                            src += srcStride;
                            dst += destStride;
                        }
                    else
                        for (int i = 0; i < bitmapData.Height; i++)
                        {
                            // Copies Width * bytesPerPixel bytes per row, so padding bytes at the
                            // end of each destination row are not touched.
                            memcpy((IntPtr)dst, (IntPtr)src, new UIntPtr((uint)(srcImage.Width * bytesPerPixel)));
                            src += srcStride;
                            dst += destStride;
                        }

                }
                finally
                {
                    srcImage.UnlockBits(bitmapData);
                }
            }
            catch (Exception)
            {
                // Logs, then rethrows the original exception; accessor disposal still runs in the
                // finally below.
                Log.Write(@"Exception thrown when copying Bitmap to RawImage");
                throw;
            }
            finally
            {
                if (rgba != null)
                {
                    ((IDisposable)rgba).Dispose(); rgba = null;
                }
                if (grayscale16 != null)
                {
                    ((IDisposable)grayscale16).Dispose(); grayscale16 = null;
                }
                if (grayscale8 != null)
                {
                    ((IDisposable)grayscale8).Dispose(); grayscale8 = null;
                }
            }
        }

        /// <summary>
        /// Creates a RawImage from a System.Windows.Media.Imaging.BitmapSource image. 
        /// </summary>
        /// <param name="srcImage">Source image</param>
        /// <returns>New RawImage</returns>
        public static RawImage BitmapSource2RawImage(System.Windows.Media.Imaging.BitmapSource srcImage)
        {
            RawImage.Encoding encoding;
            int bits;
            // Encoding and bit depth come from the source format, so unsupported WPF formats throw
            // before any image is allocated.
            GetRawImageEncoding(srcImage.Format, out encoding, out bits);
            RawImage img = new RawImage(srcImage.PixelWidth, srcImage.PixelHeight, encoding, bits, RawImage.Access.ReadWrite);
            BitmapSource2RawImage(srcImage, img);
            return img;
        }

        /// <summary>
        /// Copies the pixels from the BitmapSource into the RawImage. Both images must have the same size and pixelFormat
        /// </summary>
        /// <param name="srcImage">Source image</param>
        /// <param name="destImage">Destination image</param>
        public static void BitmapSource2RawImage(System.Windows.Media.Imaging.BitmapSource srcImage, RawImage destImage)
        {
            RawImage.WriteAccessor<System.Drawing.Color> rgba = null;
            RawImage.WriteAccessor<ushort> gray16 = null;
            RawImage.WriteAccessor<byte> gray8 = null;

            try
            {
                IntPtr dest;
                // Only the destination format is checked here; the source format is never compared
                // against it. A 32-bit RGBA destination is not accepted and throws.
                if (destImage.Descriptor.Encoding == RawImage.Encoding.BGRA && destImage.Descriptor.Bits == 32)
                {
                    rgba = destImage.GetWriteAccess<System.Drawing.Color>();
                    dest = rgba.Ptr(destImage.Descriptor.Offset);
                }
                else if ((destImage.Descriptor.Encoding == RawImage.Encoding.RGB || destImage.Descriptor.Encoding == RawImage.Encoding.BGR) && destImage.Descriptor.Bits == 24
                    || destImage.Descriptor.Encoding == RawImage.Encoding.RGB && destImage.Descriptor.Bits == 48
                    || destImage.Descriptor.Encoding == RawImage.Encoding.RGBA && destImage.Descriptor.Bits == 64)
                {
                    // Three-byte, six-byte and eight-byte colour layouts share this branch. The
                    // Color accessor type only supplies the pointer, and CopyPixels writes the
                    // bytes.
                    rgba = destImage.GetWriteAccess<System.Drawing.Color>();
                    dest = rgba.Ptr(destImage.Descriptor.Offset);
                }
                else if (destImage.Descriptor.Encoding == RawImage.Encoding.Gray && destImage.Descriptor.Bits == 8)
                {
                    gray8 = destImage.GetWriteAccess<byte>();
                    dest = gray8.Ptr(destImage.Descriptor.Offset);
                }
                else if (destImage.Descriptor.Encoding == RawImage.Encoding.Gray && destImage.Descriptor.Bits == 16)
                {
                    gray16 = destImage.GetWriteAccess<ushort>();
                    dest = gray16.Ptr(destImage.Descriptor.Offset);
                }
                else
                {
                    throw new ArgumentException("Unsupported pixel format", "subImage");
                }
                // CopyPixels with Int32Rect.Empty copies the whole source, row by row, at the
                // destination StrideY. It writes the source's own bytes without converting, so the
                // source format must already match the destination layout. It also throws if
                // StrideY * Height cannot hold the image.
                int destStride = destImage.Descriptor.StrideY;
                int bufferSize = destStride * destImage.Descriptor.Height;
                srcImage.CopyPixels(Int32Rect.Empty, dest, bufferSize, destStride);

            }
            catch (Exception)
            {
                Log.Write(@"Exception thrown when copying BitmapSource to RawImage");
                throw;
            }
            finally
            {
                if (rgba != null)
                {
                    ((IDisposable)rgba).Dispose(); rgba = null;
                }
                if (gray16 != null)
                {
                    ((IDisposable)gray16).Dispose(); gray16 = null;
                }
                if (gray8 != null)
                {
                    ((IDisposable)gray8).Dispose(); gray8 = null;
                }
            }


        }

        /// <summary>
        /// Copies a sub-image from another image to a new image.
        /// </summary>
        /// <param name="srcImage">Source image</param>
        /// <param name="subRect">Sub-image that will be extracted from the source image</param>
        /// <returns>New image containing the "extracted" copy of the source sub-image</returns>
        public static RawImage CopySubImage(RawImage srcImage, System.Drawing.Rectangle subRect)
        {
            // The destination is sized to the rectangle and shares the source's encoding and bits,
            // so the copy overload finds the same byte layout on both sides.
            RawImage img = new RawImage(subRect.Width, subRect.Height, srcImage.Descriptor.Encoding, srcImage.Descriptor.Bits, RawImage.Access.ReadWrite);
            CopySubImage(srcImage, subRect, img);
            return img;
        }

        public static RawImage CopySubImage(RawImage srcImage, System.Drawing.Rectangle srcRect, System.Drawing.Size destSize)
        {
            RawImage img = new RawImage(destSize.Width, destSize.Height, srcImage.Descriptor.Encoding, srcImage.Descriptor.Bits, RawImage.Access.ReadWrite);
            // The source rectangle is clipped to the destination size. For example, a 100x80
            // rectangle into a 64x64 size copies 64x64 pixels. When destSize is larger, the area
            // outside the copied block is left as allocated.
            CopySubImage(srcImage, new System.Drawing.Rectangle(srcRect.X, srcRect.Y, Math.Min(srcRect.Width, destSize.Width), Math.Min(srcRect.Height, destSize.Height)), img);
            return img;
        }

        /// <summary>
        /// Copies the pixels from the source image into the destination image
        /// </summary>
        /// <param name="subRect">Identifies the sub-image to copy from the source image</param>
        /// <param name="srcImage">Source image</param>
        /// <param name="destImage">Destination image - must have the same pixelFormat with identical bits</param>
        public static unsafe void CopySubImage(RawImage srcImage, System.Drawing.Rectangle subRect, RawImage destImage)
        {
            // Up to one read accessor and one write accessor are opened. The finally block
            // disposes each one that is non-null.
            RawImage.ReadAccessor<System.Drawing.Color> csrc = null;
            RawImage.ReadAccessor<ushort> gsrc16 = null;
            RawImage.ReadAccessor<byte> gsrc8 = null;
            RawImage.WriteAccessor<System.Drawing.Color> cdest = null;
            RawImage.WriteAccessor<ushort> gdest16 = null;
            RawImage.WriteAccessor<byte> gdest8 = null;
            try
            {
                IntPtr dest;
                // BGRA and RGBA share one branch, because the copy moves bytes without looking at
                // channel order.
                if ((destImage.Descriptor.Encoding == RawImage.Encoding.BGRA || destImage.Descriptor.Encoding == RawImage.Encoding.RGBA) && destImage.Descriptor.Bits == 32)
                {
                    cdest = destImage.GetWriteAccess<System.Drawing.Color>();
                    dest = cdest.Ptr(destImage.Descriptor.Offset);
                }
                else if ((destImage.Descriptor.Encoding == RawImage.Encoding.RGB || destImage.Descriptor.Encoding == RawImage.Encoding.BGR) && destImage.Descriptor.Bits == 24)
                {
                    cdest = destImage.GetWriteAccess<System.Drawing.Color>();
                    dest = cdest.Ptr(destImage.Descriptor.Offset);
                }
                else if (destImage.Descriptor.Encoding == RawImage.Encoding.Gray && destImage.Descriptor.Bits == 8)
                {
                    gdest8 = destImage.GetWriteAccess<byte>();
                    dest = gdest8.Ptr(destImage.Descriptor.Offset);
                }
                else if (destImage.Descriptor.Encoding == RawImage.Encoding.Gray && destImage.Descriptor.Bits == 16)
                {
                    gdest16 = destImage.GetWriteAccess<ushort>();
                    dest = gdest16.Ptr(destImage.Descriptor.Offset);
                }
                else
                {
                    throw new ArgumentException("Unsupported pixel format", "destImage");
                }

                IntPtr src;
                if ((srcImage.Descriptor.Encoding == RawImage.Encoding.BGRA || srcImage.Descriptor.Encoding == RawImage.Encoding.RGBA) && srcImage.Descriptor.Bits == 32)
                {
                    csrc = srcImage.GetReadAccess<System.Drawing.Color>();
                    // The start pointer is the source offset plus X pixels of StrideX bytes and Y
                    // rows of StrideY bytes. X = 10 and Y = 2 with StrideX 4 and StrideY 4096
                    // start 10*4 + 2*4096 = 8232 bytes past the offset.
                    src = csrc.Ptr(srcImage.Descriptor.Offset + subRect.X * srcImage.Descriptor.StrideX + subRect.Y * srcImage.Descriptor.StrideY);
                }
                else if ((srcImage.Descriptor.Encoding == RawImage.Encoding.RGB || srcImage.Descriptor.Encoding == RawImage.Encoding.BGR) && srcImage.Descriptor.Bits == 24)
                {
                    csrc = srcImage.GetReadAccess<System.Drawing.Color>();
                    src = csrc.Ptr(srcImage.Descriptor.Offset + subRect.X * srcImage.Descriptor.StrideX + subRect.Y * srcImage.Descriptor.StrideY);
                }
                else if (srcImage.Descriptor.Encoding == RawImage.Encoding.Gray && srcImage.Descriptor.Bits == 8)
                {
                    gsrc8 = srcImage.GetReadAccess<byte>();
                    src = gsrc8.Ptr(srcImage.Descriptor.Offset + subRect.X * srcImage.Descriptor.StrideX + subRect.Y * srcImage.Descriptor.StrideY);
                }
                else if (srcImage.Descriptor.Encoding == RawImage.Encoding.Gray && srcImage.Descriptor.Bits == 16)
                {
                    gsrc16 = srcImage.GetReadAccess<ushort>();
                    src = gsrc16.Ptr(srcImage.Descriptor.Offset + subRect.X * srcImage.Descriptor.StrideX + subRect.Y * srcImage.Descriptor.StrideY);
                }
                else
                {
                    throw new ArgumentException("Unsupported pixel format", "srcImage");
                }

                // Row length comes from the source StrideX, so pixels are never converted and the
                // destination must use the same pixel size. The caller must keep the rectangle
                // inside the source and inside the destination's size, since nothing here checks
                // it.
                int srcBytesPerPixel = srcImage.Descriptor.StrideX;
                int srcScanWidth = srcImage.Descriptor.StrideY;
                int destScanWidth = destImage.Descriptor.StrideY;
                byte* lsrc = (byte*)src.ToPointer(), ldest = (byte*)dest.ToPointer();
                for (int h = 0; h < subRect.Height; h++)
                {
                    // One memcpy per row of Width * StrideX bytes. Each image then advances by its
                    // own StrideY, so the destination can have a different row pitch.
                    memcpy((IntPtr)ldest, (IntPtr)lsrc, new UIntPtr((uint)(subRect.Width * srcBytesPerPixel)));
                    lsrc += srcScanWidth;
                    ldest += destScanWidth;
                }
            }
            catch (Exception)
            {
                Log.Write(@"Exception thrown when copying BitmapSource to RawImage");
                throw;
            }
            finally
            {
                if (cdest != null)
                {
                    ((IDisposable)cdest).Dispose(); cdest = null;
                }
                if (gdest16 != null)
                {
                    ((IDisposable)gdest16).Dispose(); gdest16 = null;
                }
                if (gdest8 != null)
                {
                    ((IDisposable)gdest8).Dispose(); gdest8 = null;
                }
                if (csrc != null)
                {
                    ((IDisposable)csrc).Dispose(); csrc = null;
                }
                if (gsrc16 != null)
                {
                    ((IDisposable)gsrc16).Dispose(); gsrc16 = null;
                }
                if (gsrc8 != null)
                {
                    ((IDisposable)gsrc8).Dispose(); gsrc8 = null;
                }
            }
        }

        /// <summary>
        /// Same source addressing as the RawImage overload above. The destination is an ImageBuffer
        /// whose Buffer pointer and Stride are used directly, so no destination accessor is needed.
        /// </summary>
        public static void CopySubImage(RawImage srcImage, System.Drawing.Rectangle subRect, ImageBuffer destImageBuffer)
        {
            RawImage.ReadAccessor<System.Drawing.Color> csrc = null;
            RawImage.ReadAccessor<ushort> gsrc16 = null;
            RawImage.ReadAccessor<byte> gsrc8 = null;
            try
            {
                IntPtr src;
                if ((srcImage.Descriptor.Encoding == RawImage.Encoding.BGRA || srcImage.Descriptor.Encoding == RawImage.Encoding.RGBA) && srcImage.Descriptor.Bits == 32)
                {
                    csrc = srcImage.GetReadAccess<System.Drawing.Color>();
                    src = csrc.Ptr(srcImage.Descriptor.Offset + subRect.X * srcImage.Descriptor.StrideX + subRect.Y * srcImage.Descriptor.StrideY);
                }
                else if ((srcImage.Descriptor.Encoding == RawImage.Encoding.RGB || srcImage.Descriptor.Encoding == RawImage.Encoding.BGR) && srcImage.Descriptor.Bits == 24)
                {
                    csrc = srcImage.GetReadAccess<System.Drawing.Color>();
                    src = csrc.Ptr(srcImage.Descriptor.Offset + subRect.X * srcImage.Descriptor.StrideX + subRect.Y * srcImage.Descriptor.StrideY);
                }
                else if (srcImage.Descriptor.Encoding == RawImage.Encoding.Gray && srcImage.Descriptor.Bits == 8)
                {
                    gsrc8 = srcImage.GetReadAccess<byte>();
                    src = gsrc8.Ptr(srcImage.Descriptor.Offset + subRect.X * srcImage.Descriptor.StrideX + subRect.Y * srcImage.Descriptor.StrideY);
                }
                else if (srcImage.Descriptor.Encoding == RawImage.Encoding.Gray && srcImage.Descriptor.Bits == 16)
                {
                    gsrc16 = srcImage.GetReadAccess<ushort>();
                    src = gsrc16.Ptr(srcImage.Descriptor.Offset + subRect.X * srcImage.Descriptor.StrideX + subRect.Y * srcImage.Descriptor.StrideY);
                }
                else
                {
                    throw new ArgumentException("Unsupported pixel format", "srcImage");
                }


                // Copying starts at the first byte of the buffer, so the sub-image lands at its
                // top-left corner.
                IntPtr dest = destImageBuffer.Buffer;

                int srcBytesPerPixel = srcImage.Descriptor.StrideX;
                int srcStride = srcImage.Descriptor.StrideY;

                // The buffer stride must be at least Width * StrideX bytes, and the buffer must
                // have at least subRect.Height rows, for the copy to stay inside it.
                int destScanWidth = destImageBuffer.Stride;

                // Pointer arithmetic is done on long values that are turned back into IntPtr for
                // each memcpy. This lets the method run without the unsafe keyword.
                long lsrc = (long)src, ldest = (long)dest;
                for (int h = 0; h < subRect.Height; h++)
                {
                    memcpy((IntPtr)ldest, (IntPtr)lsrc, new UIntPtr((uint)(subRect.Width * srcBytesPerPixel)));
                    lsrc += srcStride;
                    ldest += destScanWidth;
                }
            }
            catch (Exception)
            {
                Log.Write(@"Exception thrown when copying RawImage to ImageBuffer");
                throw;
            }
            finally
            {
                if (csrc != null)
                {
                    ((IDisposable)csrc).Dispose(); csrc = null;
                }
                if (gsrc16 != null)
                {
                    ((IDisposable)gsrc16).Dispose(); gsrc16 = null;
                }
                if (gsrc8 != null)
                {
                    ((IDisposable)gsrc8).Dispose(); gsrc8 = null;
                }
            }
        }

        public static unsafe void PasteImage(RawImage destImage, System.Drawing.Point position, RawImage srcImage)
        {
            // Encoding and bit depth must match exactly, because rows are copied byte for byte.
            // The whole source is written with its top-left corner at position.
            if (srcImage.Descriptor.Bits != destImage.Descriptor.Bits || srcImage.Descriptor.Encoding != destImage.Descriptor.Encoding)
                throw new NotSupportedException("Both images must have the same pixelFormat.");

            RawImage.ReadAccessor<System.Drawing.Color> csrc = null;
            RawImage.ReadAccessor<ushort> gsrc16 = null;
            RawImage.ReadAccessor<byte> gsrc8 = null;
            RawImage.WriteAccessor<System.Drawing.Color> cdest = null;
            RawImage.WriteAccessor<ushort> gdest16 = null;
            RawImage.WriteAccessor<byte> gdest8 = null;

            try
            {
                IntPtr dest;
                if (destImage.Descriptor.Encoding == RawImage.Encoding.BGRA && destImage.Descriptor.Bits == 32)
                {
                    cdest = destImage.GetWriteAccess<System.Drawing.Color>();
                    // The destination start is shifted by position.X pixels and position.Y rows.
                    // BGRA and RGBA get separate branches here but are handled identically.
                    dest = cdest.Ptr(destImage.Descriptor.Offset + position.X * destImage.Descriptor.StrideX + position.Y * destImage.Descriptor.StrideY);
                }
                else if (destImage.Descriptor.Encoding == RawImage.Encoding.RGBA && destImage.Descriptor.Bits == 32)
                {
                    cdest = destImage.GetWriteAccess<System.Drawing.Color>();
                    dest = cdest.Ptr(destImage.Descriptor.Offset + position.X * destImage.Descriptor.StrideX + position.Y * destImage.Descriptor.StrideY);
                }
                else if (destImage.Descriptor.Encoding == RawImage.Encoding.RGB && destImage.Descriptor.Bits == 24)
                {
                    cdest = destImage.GetWriteAccess<System.Drawing.Color>();
                    dest = cdest.Ptr(destImage.Descriptor.Offset + position.X * destImage.Descriptor.StrideX + position.Y * destImage.Descriptor.StrideY);
                }
                else if (destImage.Descriptor.Encoding == RawImage.Encoding.BGR && destImage.Descriptor.Bits == 24)
                {
                    cdest = destImage.GetWriteAccess<System.Drawing.Color>();
                    dest = cdest.Ptr(destImage.Descriptor.Offset + position.X * destImage.Descriptor.StrideX + position.Y * destImage.Descriptor.StrideY);
                }
                else if (destImage.Descriptor.Encoding == RawImage.Encoding.Gray && destImage.Descriptor.Bits == 8)
                {
                    gdest8 = destImage.GetWriteAccess<byte>();
                    dest = gdest8.Ptr(destImage.Descriptor.Offset + position.X * destImage.Descriptor.StrideX + position.Y * destImage.Descriptor.StrideY);
                }
                else if (destImage.Descriptor.Encoding == RawImage.Encoding.Gray && destImage.Descriptor.Bits == 16)
                {
                    gdest16 = destImage.GetWriteAccess<ushort>();
                    dest = gdest16.Ptr(destImage.Descriptor.Offset + position.X * destImage.Descriptor.StrideX + position.Y * destImage.Descriptor.StrideY);
                }
                else
                {
                    throw new ArgumentException("Unsupported pixel format", "destImage");
                }

                IntPtr src;
                if (srcImage.Descriptor.Encoding == RawImage.Encoding.BGRA && srcImage.Descriptor.Bits == 32)
                {
                    csrc = srcImage.GetReadAccess<System.Drawing.Color>();
                    // The whole source is pasted, so its pointer starts at the descriptor offset
                    // with no rectangle offset.
                    src = csrc.Ptr(srcImage.Descriptor.Offset);
                }
                else if (srcImage.Descriptor.Encoding == RawImage.Encoding.RGBA && srcImage.Descriptor.Bits == 32)
                {
                    csrc = srcImage.GetReadAccess<System.Drawing.Color>();
                    src = csrc.Ptr(srcImage.Descriptor.Offset);
                }
                else if (srcImage.Descriptor.Encoding == RawImage.Encoding.RGB && srcImage.Descriptor.Bits == 24)
                {
                    csrc = srcImage.GetReadAccess<System.Drawing.Color>();
                    src = csrc.Ptr(srcImage.Descriptor.Offset);
                }
                else if (srcImage.Descriptor.Encoding == RawImage.Encoding.BGR && srcImage.Descriptor.Bits == 24)
                {
                    csrc = srcImage.GetReadAccess<System.Drawing.Color>();
                    src = csrc.Ptr(srcImage.Descriptor.Offset);
                }
                else if (srcImage.Descriptor.Encoding == RawImage.Encoding.Gray && srcImage.Descriptor.Bits == 8)
                {
                    gsrc8 = srcImage.GetReadAccess<byte>();
                    src = gsrc8.Ptr(srcImage.Descriptor.Offset);
                }
                else if (srcImage.Descriptor.Encoding == RawImage.Encoding.Gray && srcImage.Descriptor.Bits == 16)
                {
                    gsrc16 = srcImage.GetReadAccess<ushort>();
                    src = gsrc16.Ptr(srcImage.Descriptor.Offset);
                }
                else
                {
                    throw new ArgumentException("Unsupported pixel format", "srcImage");
                }

                int srcBytesPerPixel = srcImage.Descriptor.StrideX;
                int srcScanWidth = srcImage.Descriptor.StrideY;
                int destScanWidth = destImage.Descriptor.StrideY;

                byte* lsrc = (byte*)src.ToPointer(), ldest = (byte*)dest.ToPointer();
                // Copies the source's Height rows of Width * StrideX bytes each. The source must
                // fit in the destination from position onward, because rows are not clipped.
                for (int h = 0; h < srcImage.Descriptor.Height; h++)
                {
                    memcpy((IntPtr)ldest, (IntPtr)lsrc, new UIntPtr((uint)(srcImage.Descriptor.Width * srcBytesPerPixel)));
                    lsrc += srcScanWidth;
                    ldest += destScanWidth;
                }
            }
            catch (Exception)
            {
                Log.Write(@"Exception thrown when copying BitmapSource to RawImage");
                throw;
            }
            finally
            {
                if (cdest != null)
                {
                    ((IDisposable)cdest).Dispose(); cdest = null;
                }
                if (gdest16 != null)
                {
                    ((IDisposable)gdest16).Dispose(); gdest16 = null;
                }
                if (gdest8 != null)
                {
                    ((IDisposable)gdest8).Dispose(); gdest8 = null;
                }
                if (csrc != null)
                {
                    ((IDisposable)csrc).Dispose(); csrc = null;
                }
                if (gsrc16 != null)
                {
                    ((IDisposable)gsrc16).Dispose(); gsrc16 = null;
                }
                if (gsrc8 != null)
                {
                    ((IDisposable)gsrc8).Dispose(); gsrc8 = null;
                }
            }
        }


        /// <summary>
        /// Converts 32bit BGRA image into 24-bit RGB image containing the same pixels but without the Alpha channel
        /// by creating a new image and copying all pixels from the original image.
        /// </summary>
        /// <param name="srcImage">Original 32-bit BGRA image</param>
        /// <returns>New 24-bit RGB image</returns>
        public static RawImage Convert32BGRATo24RGB(RawImage srcImage)
        {
            // The new image has the source size, 24-bit RGB encoding and read-write access.
            RawImage img = new RawImage(srcImage.Descriptor.Size, RawImage.Encoding.RGB, 24, RawImage.Access.ReadWrite);
            Convert32BGRATo24RGB(srcImage, img);
            return img;
        }

        /// <summary>
        /// Copies 32-bit BGRA channel image into 24-bit RGB image.
        /// Note that the destination image must be a 24-bit RGB image with same sizes as the original.
        /// </summary>
        /// <param name="srcImage">Original 32-bit BGRA image</param>
        /// <param name="destImage">Destination 24-bit RGB image</param>
        public static unsafe void Convert32BGRATo24RGB(RawImage srcImage, RawImage destImage)
        {
            // Only the source is validated. The destination must be 24-bit RGB with at least the
            // source's width and height, because the loop writes 3 bytes per source pixel.
            if (srcImage.Descriptor.Encoding != RawImage.Encoding.BGRA || srcImage.Descriptor.Bits != 32)
                throw new ArgumentException(string.Format("The input image must be 32-bit BGRA, instead, it is {0}-bit {1}", srcImage.Descriptor.Bits, srcImage.Descriptor.Encoding));

            using (RawImage.ReadAccessor<System.Drawing.Color> Src = srcImage.GetReadAccess<System.Drawing.Color>())
            {
                using (RawImage.ReadAccessor<System.Drawing.Color> Dest = destImage.GetReadAccess<System.Drawing.Color>())
                {
                    int srcStride = srcImage.Descriptor.StrideY;
                    int destStride = destImage.Descriptor.StrideY;
                    int srcOffset = srcImage.Descriptor.Offset;
                    int destOffset = destImage.Descriptor.Offset;

                    // Row pointers are rebuilt from running offsets at the start of each row.
                    // Padding differences between the two images are thus absorbed by StrideY,
                    // while pixels inside a row move at fixed 4-byte and 3-byte steps.
                    for (int i = 0; i < srcImage.Descriptor.Height; i++)
                    {
                        byte* src = (byte*)Src.Ptr(srcOffset).ToPointer();
                        byte* dest = (byte*)Dest.Ptr(destOffset).ToPointer();
                        for (int j = 0; j < srcImage.Descriptor.Width; j++)
                        {
                            byte b = src[0], g = src[1], r = src[2], a = src[3];
                            // Each colour is scaled by alpha/255 before alpha is dropped, which is
                            // the same as placing the pixel over black. For example, b = 200 with
                            // a = 128 gives 200 * 128 / 255 = 100 in integer arithmetic, and a
                            // fully transparent pixel becomes black.
                            b = (byte)(b * a / 255);
                            g = (byte)(g * a / 255);
                            r = (byte)(r * a / 255);

                            // Written in R, G, B order, the reverse of the source's B, G, R.
                            dest[0] = r;
                            dest[1] = g;
                            dest[2] = b;
                            src += 4;
                            dest += 3;
                        }
                        srcOffset += srcStride;
                        destOffset += destStride;
                    }
                }
            }
        }

        public static RawImage Convert24RGBTo32BGRA(RawImage srcImage)
        {
            // The new image has the source size, 32-bit BGRA encoding and read-write access.
            RawImage img = new RawImage(srcImage.Descriptor.Size, RawImage.Encoding.BGRA, 32, RawImage.Access.ReadWrite);
            Convert24RGBTo32BGRA(srcImage, img);
            return img;
        }

        /// <summary>
        /// Copies 24-bit RGB channe image into 32-bit BGRA image.
        /// Note that the destination image must be a 32-bit BGRA image with same sizes as the original.
        /// </summary>
        /// <param name="srcImage">Original 24-bit RGB image</param>
        /// <param name="destImage">Destination 32-bit BGRA image</param>
        public static unsafe void Convert24RGBTo32BGRA(RawImage srcImage, RawImage destImage)
        {
            // Only the source is validated. The destination must be 32-bit BGRA with at least the
            // source's width and height, because the loop writes 4 bytes per source pixel.
            if (srcImage.Descriptor.Encoding != RawImage.Encoding.RGB || srcImage.Descriptor.Bits != 24)
                throw new ArgumentException(string.Format("The input image must be 24-bit RGB, instead, it is {0}-bit {1}", srcImage.Descriptor.Bits, srcImage.Descriptor.Encoding));

            using (RawImage.ReadAccessor<System.Drawing.Color> Src = srcImage.GetReadAccess<System.Drawing.Color>())
            {
                using (RawImage.ReadAccessor<System.Drawing.Color> Dest = destImage.GetReadAccess<System.Drawing.Color>())
                {
                    int srcStride = srcImage.Descriptor.StrideY;
                    int destStride = destImage.Descriptor.StrideY;
                    int srcOffset = srcImage.Descriptor.Offset;
                    int destOffset = destImage.Descriptor.Offset;

                    for (int i = 0; i < srcImage.Descriptor.Height; i++)
                    {
                        byte* src = (byte*)Src.Ptr(srcOffset).ToPointer();
                        byte* dest = (byte*)Dest.Ptr(destOffset).ToPointer();
                        for (int j = 0; j < srcImage.Descriptor.Width; j++)
                        {
                            // Channels are stored in reverse as B, G, R, and alpha byte 3 is set
                            // to 255, so every output pixel is opaque.
                            byte r = src[0], g = src[1], b = src[2];

                            dest[0] = b;
                            dest[1] = g;
                            dest[2] = r;
                            dest[3] = 255;
                            src += 3;
                            dest += 4;
                        }
                        srcOffset += srcStride;
                        destOffset += destStride;
                    }
                }
            }
        }
        /// <summary>
        /// Performes removal of the Alpha channel in-place when the original pixels have PixelFormat=Bgra32.
        /// </summary>
        /// <param name="image">Bgra32 bitmap that is modified in place.</param>
        public static unsafe void CutAlphaFrom32BGRA(WriteableBitmap image)
        {
            // Only Bgra32 is accepted; Pbgra32 and every other format throw before the buffer is
            // locked.
            if (image.Format != PixelFormats.Bgra32)
                throw new ArgumentException("Unsupported pixel format: " + image.Format, "srcImage");

            // Lock gives direct access to the back buffer. Marking the whole image dirty before
            // Unlock makes WPF pick up the changed pixels.
            image.Lock();
            byte* src, pBuffer = (byte*)image.BackBuffer.ToPointer();
            int h = image.PixelHeight;
            int w = image.PixelWidth;
            // Rows advance by BackBufferStride, which can include padding; pixels inside a row are
            // 4 bytes apart.
            int destStride = image.BackBufferStride;
            for (int i = 0; i < h; i++)
            {
                src = pBuffer;

                for (int j = 0; j < w; j++)
                {
                    byte b = src[0], g = src[1], r = src[2], a = src[3];
                    // Same premultiply-by-alpha as Convert32BGRATo24RGB, after which alpha is
                    // forced to 255. A pixel (b, g, r, a) = (200, 100, 50, 128) becomes (100, 50,
                    // 25, 255).
                    b = (byte)(b * a / 255);
                    g = (byte)(g * a / 255);
                    r = (byte)(r * a / 255);

                    src[0] = b; src[1] = g; src[2] = r; src[3] = 255;

                    src += 4;
                }
                pBuffer += destStride;
            }
            image.AddDirtyRect(new Int32Rect(0, 0, image.PixelWidth, image.PixelHeight));

            image.Unlock();
        }
        /// <summary>
        /// Converts a RawImage to another encoding and bit depth one pixel at a time, passing
        /// through an 8-bit r, g, b, a value. Both sides accept 32-bit RGBA or BGRA, 24-bit RGB or
        /// BGR, and 8-bit or 16-bit gray. Any other combination throws NotSupportedException before
        /// an image is allocated. The caller owns the returned image only on success; on a failure
        /// inside the loop the new image is disposed first.
        /// </summary>
        public static unsafe RawImage Recode(RawImage srcImage, RawImage.Encoding encoding, int bits)
        {
            RawImage destImage;
            RawImage.ReadAccessor<System.Drawing.Color> rgbaSource = null;
            RawImage.ReadAccessor<byte> grayscale8Source = null;
            RawImage.ReadAccessor<ushort> grayscale16Source = null;
            RawImage.WriteAccessor<System.Drawing.Color> rgbaDestination = null;
            RawImage.WriteAccessor<byte> grayscale8Destination = null;
            RawImage.WriteAccessor<ushort> grayscale16Destination = null;

            // Source channel positions. iA = -1 means the source has no alpha, and alpha then
            // defaults to 255.
            int iR = -1, iG = -1, iB = -1, iA = -1;
            bool srcIsGray = false;
            if (srcImage.Descriptor.Encoding == RawImage.Encoding.RGBA && srcImage.Descriptor.Bits == 32)
            {
                iR = 0; iG = 1; iB = 2; iA = 3;
            }
            else if (srcImage.Descriptor.Encoding == RawImage.Encoding.BGRA && srcImage.Descriptor.Bits == 32)
            {
                iR = 2; iG = 1; iB = 0; iA = 3;
            }
            else if (srcImage.Descriptor.Encoding == RawImage.Encoding.RGB && srcImage.Descriptor.Bits == 24)
            {
                iR = 0; iG = 1; iB = 2;
            }
            else if (srcImage.Descriptor.Encoding == RawImage.Encoding.BGR && srcImage.Descriptor.Bits == 24)
            {
                iR = 2; iG = 1; iB = 0;
            }
            else if (srcImage.Descriptor.Encoding == RawImage.Encoding.Gray && (srcImage.Descriptor.Bits == 8 || srcImage.Descriptor.Bits == 16))
            {
                srcIsGray = true;
            }
            else
                throw new NotSupportedException(string.Format("Source image encoding {0} with bit depth {1} is not supported", srcImage.Descriptor.Encoding, srcImage.Descriptor.Bits));

            // Destination positions, using the same convention; _a = -1 means alpha is not
            // written.
            int _r = -1, _g = -1, _b = -1, _a = -1;
            bool destIsGray = false;
            if (encoding == RawImage.Encoding.BGRA && bits == 32)
            {
                _r = 2; _g = 1; _b = 0; _a = 3;
            }
            else if (encoding == RawImage.Encoding.RGBA && bits == 32)
            {
                _r = 0; _g = 1; _b = 2; _a = 3;
            }
            else if (encoding == RawImage.Encoding.RGB && bits == 24)
            {
                _r = 0; _g = 1; _b = 2;
            }
            else if (encoding == RawImage.Encoding.BGR && bits == 24)
            {
                _r = 2; _g = 1; _b = 0;
            }
            else if (encoding == RawImage.Encoding.Gray && (bits == 8 || bits == 16))
            {
                destIsGray = true;
            }
            else
                throw new NotSupportedException(string.Format("Destination image encoding {0} with bit depth {1} is not supported", encoding, bits));

           
            // Allocated only after both formats are accepted, so a rejected request leaves nothing
            // to dispose.
            destImage = new RawImage(srcImage.Descriptor.Size, encoding, bits, RawImage.Access.ReadWrite);
            try
            {
                // Exactly one source accessor and one destination accessor are opened, chosen by
                // the gray flags and bit depth.
                if (!srcIsGray)
                    rgbaSource = srcImage.GetReadAccess<System.Drawing.Color>();
                else
                    if (srcImage.Descriptor.Bits == 8)
                        grayscale8Source = srcImage.GetReadAccess<byte>();
                    else
                        grayscale16Source = srcImage.GetReadAccess<ushort>();

                if (!destIsGray)
                    rgbaDestination = destImage.GetWriteAccess<System.Drawing.Color>();
                else
                    if (destImage.Descriptor.Bits == 8)
                        grayscale8Destination = destImage.GetWriteAccess<byte>();
                    else
                        grayscale16Destination = destImage.GetWriteAccess<ushort>();

                int offsetsrc = srcImage.Descriptor.Offset;
                int strideSrc = srcImage.Descriptor.StrideY;
                int offsetdest = destImage.Descriptor.Offset;
                int strideDest = destImage.Descriptor.StrideY;
                for (int i = 0; i < srcImage.Descriptor.Height; i++)
                {
                    byte* plsrc;
                    // Each row start is taken from a running offset; inside the row, the pointers
                    // advance by StrideX.
                    if (!srcIsGray)
                        plsrc = (byte*)rgbaSource.Ptr(offsetsrc).ToPointer();
                    else
                        plsrc = (byte*)(srcImage.Descriptor.Bits == 8 ? grayscale8Source.Ptr(offsetsrc).ToPointer() : grayscale16Source.Ptr(offsetsrc).ToPointer());

                    byte* pldest;
                    if (!destIsGray)
                        pldest = (byte*)rgbaDestination.Ptr(offsetdest).ToPointer();
                    else
                        pldest = (byte*)(destImage.Descriptor.Bits == 8 ? grayscale8Destination.Ptr(offsetdest).ToPointer() : grayscale16Destination.Ptr(offsetdest).ToPointer());

                    for (int j = 0; j < srcImage.Descriptor.Width; j++)
                    {
                        byte r = 0;
                        byte g = 0;
                        byte b = 0;
                        byte a = 255;

                        if (!srcIsGray)
                        {
                            r = plsrc[iR];
                            g = plsrc[iG];
                            b = plsrc[iB];
                            if (iA != -1) a = plsrc[iA];
                        }
                        else
                            if (srcImage.Descriptor.Bits == 8)
                        {
                            // 8-bit gray is copied into all three channels, and alpha keeps its
                            // default of 255.
                            r = *plsrc;
                            g = r;
                            b = r;
                        }
                        else
                        {
                            ushort* g16 = (ushort*)plsrc;
                            // 16-bit gray is reduced to 8 bits by Grayscale16BitToRgb, which
                            // divides by 256. A sample of 51200 becomes 200 in all three channels.
                            byte convertedValue = Grayscale16BitToRgb(*g16);
                            r = convertedValue;
                            g = convertedValue;
                            b = convertedValue;
                        }

                        // Colour destinations receive the channels at their positions, and alpha
                        // only when the destination has one. Going from 32 to 24 bits therefore
                        // drops alpha without premultiplying, unlike Convert32BGRATo24RGB. Gray
                        // destinations get the weighted sum instead: pure red (255, 0, 0) gives 54
                        // at 8 bits and 13878 at 16 bits.
                        if (!destIsGray)
                        {
                            pldest[_r] = r;
                            pldest[_g] = g;
                            pldest[_b] = b;
                            if (_a != -1) pldest[_a] = a;
                        }
                        else
                            if (destImage.Descriptor.Bits == 8)
                        {
                            *pldest = RgbTo8BitGrayscale(r, g, b);
                        }
                        else
                        {
                            ushort* g16 = (ushort*)pldest;
                            *g16 = RgbTo16BitGreyscale(r, g, b);
                        }

                        // Each pointer steps by its own image's StrideX, so a 24-bit source can
                        // feed a 32-bit destination in the same loop.
                        plsrc += srcImage.Descriptor.StrideX;
                        pldest += destImage.Descriptor.StrideX;
                    }
                    offsetsrc += strideSrc;
                    offsetdest += strideDest;
                }
            }
            catch (Exception)
            {
                Log.Write(@"Exception thrown when recoding RawImage");
                // The half-filled image is disposed before rethrowing, so a failed call returns
                // nothing the caller must release.
                if (destImage != null) { destImage.Dispose(); destImage = null; }
                throw;
            }
            finally
            {
                if (rgbaDestination != null)
                {
                    ((IDisposable)rgbaDestination).Dispose(); rgbaDestination = null;
                }
                if (grayscale8Destination != null)
                {
                    ((IDisposable)grayscale8Destination).Dispose(); grayscale8Destination = null;
                }
                if (grayscale16Destination != null)
                {
                    ((IDisposable)grayscale16Destination).Dispose(); grayscale16Destination = null;
                }
                if (rgbaSource != null)
                {
                    ((IDisposable)rgbaSource).Dispose(); rgbaSource = null;
                }
                if (grayscale16Source != null)
                {
                    ((IDisposable)grayscale16Source).Dispose(); grayscale16Source = null;
                }
                if (grayscale8Source != null)
                {
                    ((IDisposable)grayscale8Source).Dispose(); grayscale8Source = null;
                }
            }

            return destImage;
        }

        /// <summary>
        /// Weighted sum of the colour's R, G and B, truncated to a byte; alpha is ignored, and
        /// (255, 0, 0) gives 54.
        /// </summary>
        public static byte RgbTo8BitGrayscale(Color color)
        {
            return (byte)((color.R * RgbToGrayCoefficients.Red) + (color.G * RgbToGrayCoefficients.Green) + (color.B * RgbToGrayCoefficients.Blue));
        }

        public static byte RgbTo8BitGrayscale(byte r, byte g, byte b)
        {
            return (byte)((r * RgbToGrayCoefficients.Red) + (g * RgbToGrayCoefficients.Green) + (b * RgbToGrayCoefficients.Blue));
        }

        /// <summary>
        /// Same gray level as RgbTo8BitGrayscale, returned as an opaque Color with equal R, G and
        /// B; the input alpha is not carried over.
        /// </summary>
        public static Color RgbTo8BitGrayscaleColor(Color color)
        {
            byte val = (byte)((color.R * RgbToGrayCoefficients.Red) + (color.G * RgbToGrayCoefficients.Green) + (color.B * RgbToGrayCoefficients.Blue));
            return Color.FromArgb(val, val, val);

        }

        public static Color RgbTo8BitGrayscaleColor(byte r, byte g, byte b)
        {
            byte val = (byte)((r * RgbToGrayCoefficients.Red) + (g * RgbToGrayCoefficients.Green) + (b * RgbToGrayCoefficients.Blue));
            return Color.FromArgb(val, val, val);

        }

        /// <summary>
        /// Keeps the 8-bit-scale gray value as a double and multiplies it by 256 before truncating,
        /// so the fraction survives. (255, 0, 0) gives 54.213 * 256 = 13878, and white reaches only
        /// about 65280, not 65535.
        /// </summary>
        public static ushort RgbTo16BitGreyscale(byte r, byte g, byte b)
        {
            double res = (r * RgbToGrayCoefficients.Red) + (g * RgbToGrayCoefficients.Green) + (b * RgbToGrayCoefficients.Blue);
            return (ushort)(res * 256);
        }

        /// <summary>
        /// Inverse scaling of RgbTo16BitGreyscale: divides by 256 and truncates. 65535 gives 255,
        /// and 13878 gives 54.
        /// </summary>
        public static byte Grayscale16BitToRgb(ushort value)
        {
            return (byte)(value / 256.0);
        }

        /// <summary>
        /// Stretches the contrast of a 16-bit image across the whole scale and converts the result to an 8-bit grayscale image.
        /// Images of any other bit depth are returned unchanged.
        /// </summary>
        /// <param name="bitmapSource">Image bitmap source, in 16 bit pixel format.</param>
        /// <param name="min">Minimum pixel value mapped to black.</param>
        /// <param name="max">Maximum pixel value mapped to white. When 0, minimum and maximum are taken from the image.</param>
        /// <returns>
        /// Gray8 image with contrast redistributed across the whole scale using histogram stretch.
        /// </returns>
        public static unsafe BitmapSource Recode(BitmapSource bitmapSource, ushort min, ushort max)
        {
            // Only 16-bit formats are processed; any other bit depth is returned as the same
            // object.
            if (bitmapSource.Format.BitsPerPixel == 16)
            {
                // Works on a WriteableBitmap copy, so the caller's bitmap is left unchanged.
                WriteableBitmap bit = new WriteableBitmap(bitmapSource);
                bit.Lock();

                // A max of 0 selects the automatic range. One full pass finds the darkest and
                // brightest samples, and those replace both arguments.
                if (max <= 0)
                {
                    min = ushort.MaxValue;
                    max = 0;

                    for (int y = 0; y < bitmapSource.PixelHeight; y++)
                        for (int x = 0; x < bitmapSource.PixelWidth; x++)
                        {
                            // Each sample address is BackBuffer + y * BackBufferStride + x * 2,
                            // recomputed for every pixel.
                            byte* pointer = (byte*)bit.BackBuffer.ToPointer();
                            pointer += y * bit.BackBufferStride;
                            pointer += x * 2;
                            ushort value = *((ushort*)pointer);
                            if (value > max)
                                max = value;
                            if (value < min)
                                min = value;
                        }
                }

                // Each sample is mapped linearly with (value - min) / diff * 65535, and results
                // outside 0..65535 are clamped. For example, min 1000, max 5000 and value 3000
                // give 2000 / 4000 * 65535 = 32767.
                ushort diff = (ushort)(max - min);
                for (int y = 0; y < bitmapSource.PixelHeight; y++)
                    for (int x = 0; x < bitmapSource.PixelWidth; x++)
                    {
                        byte* pointer = (byte*)bit.BackBuffer.ToPointer();
                        pointer += y * bit.BackBufferStride;
                        pointer += x * 2;
                        ushort value = *((ushort*)pointer);

                        // value - min is computed as int, so a sample below min gives a negative
                        // result that the clamp turns into 0.
                        double calc = (double)(value - min) / diff * ushort.MaxValue;

                        if (calc > ushort.MaxValue) value = ushort.MaxValue;
                        else
                            if (calc < 0) value = 0;
                        else
                            value = (ushort)calc;
                        *((ushort*)pointer) = value;
                    }
                // Marks the whole image as changed before Unlock, so the format conversion below
                // reads the stretched pixels.
                bit.AddDirtyRect(new Int32Rect(0, 0, bitmapSource.PixelWidth, bitmapSource.PixelHeight));
                bit.Unlock();

                // Convert to 8 bit grayscale

                bitmapSource = bit;
                // WPF converts the stretched 16-bit bitmap to Gray8, and that converted bitmap is
                // what the method returns.
                FormatConvertedBitmap fcb = new FormatConvertedBitmap();
                fcb.BeginInit();
                fcb.Source = bitmapSource;
                fcb.DestinationFormat = PixelFormats.Gray8;
                fcb.EndInit();

                bitmapSource = fcb;
            }
            return bitmapSource;
        }


        public static void PasteBitmap(WriteableBitmap destBitmap, BitmapSource srcBitmap, System.Drawing.Point position)
        {
            // Formats must match, because pixels move as raw bytes. The source is copied into a
            // temporary ImageBuffer, then written into destBitmap at position; the using block
            // frees the buffer.
            if (srcBitmap.Format != destBitmap.Format)
                throw new ArgumentException("Both bitmaps must have the same pixelFormat!");

            using (ImageBuffer b = new ImageBuffer(srcBitmap.PixelHeight, srcBitmap.PixelWidth, srcBitmap.Format))
            {
                Int32Rect srcRect = new Int32Rect(0, 0, srcBitmap.PixelWidth, srcBitmap.PixelHeight);
                srcBitmap.CopyPixels(srcRect, b.Buffer, b.Size, b.Stride);
                destBitmap.WritePixels(new Int32Rect(position.X, position.Y, srcBitmap.PixelWidth, srcBitmap.PixelHeight), b.Buffer, b.Size, b.Stride);
            }
        }

        /// <summary>
        /// Reads 4 bytes per pixel (blue, green, red, then an unused fourth byte) from the locked
        /// bitmap and writes them to raster as R, G, B. Alpha is dropped without premultiplying.
        /// The bitmap must store 4 bytes per pixel, and raster must hold at least the aligned Rgb24
        /// stride times the height.
        /// </summary>
        public static unsafe void Convert32BGRATo24RGBRaster(Bitmap bitmap, byte[] raster)
        {
            BitmapData bitmapData = bitmap.LockBits(
                new Rectangle(0, 0, bitmap.Width, bitmap.Height),
                ImageLockMode.ReadOnly, bitmap.PixelFormat);
            try
            {
                byte* pBitmapBuffer = (byte*)bitmapData.Scan0.ToPointer();
                // Rgb24 has 24 bits per pixel, so the raster stride is width * 3 rounded up to a
                // multiple of 4. Width 5 gives 16, leaving the last byte of each raster row
                // unwritten.
                int rasterStride = GetStride(bitmap.Width, System.Windows.Media.PixelFormats.Rgb24);
                for (int i = 0, j = 0; i < bitmap.Height; i++, pBitmapBuffer += bitmapData.Stride, j += rasterStride)
                {
                    int rasterIndex = j;
                    byte* p = pBitmapBuffer;

                    for (int k = 0; k < bitmap.Width; k++)
                    {
                        byte b = p[0], g = p[1], r = p[2];
                        raster[rasterIndex] = r;
                        raster[rasterIndex+1] = g;
                        raster[rasterIndex+2] = b;
                        p += 4;
                        rasterIndex += 3;
                    }
                }
            }
            finally
            {
                // The bits are unlocked in finally even when an index outside raster throws.
                bitmap.UnlockBits(bitmapData);
            }
        }

        public static byte[] Convert32BGRATo24RGBRaster(Bitmap bitmap)
        {
            // Allocates exactly stride times height bytes. A new byte array starts zeroed, so row
            // padding stays 0.
            byte[] raster = new byte[GetStride(bitmap.Width, System.Windows.Media.PixelFormats.Rgb24) * bitmap.Height];

            Convert32BGRATo24RGBRaster(bitmap, raster);
            return raster;
        }
        /// <summary>
        /// First converts to Gray8, then reuses those gray bytes as palette indexes of an Indexed8
        /// bitmap. Its palette maps index 0 to fully transparent and every other index i to opaque
        /// gray (i, i, i). The result looks like the gray image, except that pure black pixels
        /// become transparent.
        /// </summary>
        public static BitmapSource ConvertToTransparentGrayscale(BitmapSource bitmapSource)
        {
            bitmapSource = new FormatConvertedBitmap(bitmapSource, PixelFormats.Gray8, null, 0);
            WriteableBitmap grayscaleBitmap = new WriteableBitmap(
                bitmapSource.PixelWidth,
                bitmapSource.PixelHeight,
                bitmapSource.DpiX, bitmapSource.DpiY,
                PixelFormats.Indexed8, ConvertPalette(CreateTransparentGrayscalePalette()));

            // Gray8 has one byte per pixel, so the stride is the unpadded width. The same array
            // and stride serve both the copy out of the Gray8 source and the write into the
            // Indexed8 bitmap, which also uses one byte per pixel.
            int stride = bitmapSource.PixelWidth * (bitmapSource.Format.BitsPerPixel / 8);
            byte[] pixels = new byte[stride * bitmapSource.PixelHeight];

            bitmapSource.CopyPixels(pixels, stride, 0);
            grayscaleBitmap.WritePixels(new Int32Rect(0, 0,
                bitmapSource.PixelWidth, bitmapSource.PixelHeight), pixels, stride, 0);
            return grayscaleBitmap;
        }

        /// <summary>
        /// Cached palette built on the first call. Later calls return the same instance, so a
        /// change made by one caller is seen by every later caller.
        /// </summary>
        private static ColorPalette transparentGrayscalePalette;
        public static ColorPalette CreateTransparentGrayscalePalette()
        {
            // Built only once. The palette instance is taken from a disposed 1x1 indexed bitmap,
            // because ColorPalette has no public constructor.
            if (transparentGrayscalePalette == null)
            {
                // Create Bitmap object - its pixelFormat
                // Indexed = 8 bits per pixel - acts as 8-bit grayscale
                using (Bitmap b = new Bitmap(1, 1, PixelFormat.Format8bppIndexed))
                {
                    // Get the palette from Bitmap object
                    transparentGrayscalePalette = b.Palette;
                }
                // Index 0 gets alpha 0, so it is see-through; indexes 1 to 255 are opaque grays at
                // their own level.
                transparentGrayscalePalette.Entries[0] = Color.FromArgb(0, 0, 0, 0);
                for (int i = 1; i < 256; i++)
                {
                    transparentGrayscalePalette.Entries[i] = Color.FromArgb(255, i, i, i);
                }
            }

            return transparentGrayscalePalette;
        }

        /// <summary>
        /// Same two-step copy as ConvertToTransparentGrayscale, but into a plain Gray8
        /// WriteableBitmap. The result is a writable gray copy with the source's DPI.
        /// </summary>
        public static BitmapSource ConvertToGrayscale(BitmapSource bitmapSource)
        {
            bitmapSource = new FormatConvertedBitmap(bitmapSource, PixelFormats.Gray8, null, 0);
            WriteableBitmap grayscaleBitmap = new WriteableBitmap(
                bitmapSource.PixelWidth,
                bitmapSource.PixelHeight,
                bitmapSource.DpiX, bitmapSource.DpiY,
                PixelFormats.Gray8, null);

            int stride = bitmapSource.PixelWidth * (bitmapSource.Format.BitsPerPixel / 8);
            byte[] pixels = new byte[stride * bitmapSource.PixelHeight];
            bitmapSource.CopyPixels(pixels, stride, 0);
            grayscaleBitmap.WritePixels(new Int32Rect(0, 0, bitmapSource.PixelWidth, bitmapSource.PixelHeight), pixels, stride, 0);

            return grayscaleBitmap;
        }

        private static ColorPalette grayscalePalette;
        public static ColorPalette CreateGrayscalePalette()
        {
            // Cached like the transparent palette, but all 256 entries are opaque grays. GetBitmap
            // assigns it to Gray8 images that become Format8bppIndexed bitmaps, so index i
            // displays as gray level i.
            if (grayscalePalette == null)
            {
                ColorPalette palette;
                // Create Bitmap object - its pixelFormat
                // Indexed = 8 bits per pixel - acts as 8-bit grayscale
                using (Bitmap b = new Bitmap(1, 1, PixelFormat.Format8bppIndexed))
                {
                    // Get the palette from Bitmap object
                    palette = b.Palette;
                }

                for (int i = 0; i < 256; i++)
                {
                    palette.Entries[i] = Color.FromArgb(255, i, i, i);
                }
                grayscalePalette = palette;
            }

            return grayscalePalette;
        }

        /// <summary>
        /// Contrast-stretches a Gray16, Gray8 or Indexed8 image in a WriteableBitmap copy; any
        /// other format is returned unchanged. normalizedMin and normalizedMax give the range as
        /// fractions of full scale. A normalizedMax of 0 or less switches to the image's own
        /// darkest and brightest sample. The result stays in the source format; unlike the 16-bit
        /// Recode, nothing is converted to Gray8.
        /// </summary>
        public static unsafe BitmapSource StretchHistogram(BitmapSource bitmapSource, double normalizedMin, double normalizedMax)
        {
            if (bitmapSource.Format == PixelFormats.Gray16)
            {

                WriteableBitmap bit = new WriteableBitmap(bitmapSource);
                bit.Lock();
                ushort min, max;
                if (normalizedMax <= 0)
                {
                    min = ushort.MaxValue;
                    max = 0;
                    for (int y = 0; y < bitmapSource.PixelHeight; y++)
                        for (int x = 0; x < bitmapSource.PixelWidth; x++)
                        {
                            byte* pointer = (byte*)bit.BackBuffer.ToPointer();
                            pointer += y * bit.BackBufferStride;
                            pointer += x * 2;
                            ushort value = *((ushort*)pointer);
                            if (value > max)
                                max = value;
                            if (value < min)
                                min = value;
                        }
                }
                else
                {
                    // Fractions are scaled to 16-bit levels and truncated, so 0.1 and 0.9 give
                    // 6553 and 58981.
                    min = (ushort)(ushort.MaxValue * normalizedMin);
                    max = (ushort)(ushort.MaxValue * normalizedMax);
                }
                ushort diff = (ushort)(max - min);
                for (int y = 0; y < bitmapSource.PixelHeight; y++)
                    for (int x = 0; x < bitmapSource.PixelWidth; x++)
                    {
                        byte* pointer = (byte*)bit.BackBuffer.ToPointer();
                        pointer += y * bit.BackBufferStride;
                        pointer += x * 2;
                        ushort value = *((ushort*)pointer);

                        // Same linear map and clamping as the 16-bit Recode: (value - min) / diff
                        // * 65535.
                        double calc = (double)(value - min) / diff * ushort.MaxValue;

                        if (calc > ushort.MaxValue) value = ushort.MaxValue;
                        else
                            if (calc < 0) value = 0;
                        else
                            value = (ushort)calc;
                        *((ushort*)pointer) = value;
                    }
                bit.AddDirtyRect(new Int32Rect(0, 0, bitmapSource.PixelWidth, bitmapSource.PixelHeight));
                bit.Unlock();
                return bit;
            }
            else if (bitmapSource.Format == PixelFormats.Gray8 || bitmapSource.Format == PixelFormats.Indexed8)
            {
                // Indexed8 is stretched on its raw index bytes. This matches the displayed
                // brightness only when the palette is an ordered gray ramp.
                WriteableBitmap bit = new WriteableBitmap(bitmapSource);
                bit.Lock();
                byte min, max;
                if (normalizedMax <= 0)
                {
                    min = byte.MaxValue;
                    max = 0;
                    for (int y = 0; y < bitmapSource.PixelHeight; y++)
                        for (int x = 0; x < bitmapSource.PixelWidth; x++)
                        {
                            byte* pointer = (byte*)bit.BackBuffer.ToPointer();
                            pointer += y * bit.BackBufferStride;
                            pointer += x;
                            byte value = *pointer;
                            if (value > max)
                                max = value;
                            if (value < min)
                                min = value;

                        }
                }
                else
                {
                    // 0.1 and 0.9 give byte levels 25 and 229.
                    min = (byte)(byte.MaxValue * normalizedMin);
                    max = (byte)(byte.MaxValue * normalizedMax);
                }
                byte diff = (byte)(max - min);
                for (int y = 0; y < bitmapSource.PixelHeight; y++)
                    for (int x = 0; x < bitmapSource.PixelWidth; x++)
                    {
                        byte* pointer = (byte*)bit.BackBuffer.ToPointer();
                        pointer += y * bit.BackBufferStride;
                        pointer += x;
                        byte value = *pointer;

                        // With min 25 and max 229, diff is 204, so a value of 127 maps to 102 /
                        // 204 * 255 = 127.5 and is stored as 127.
                        double calc = (double)(value - min) / diff * byte.MaxValue;

                        if (calc > byte.MaxValue) value = byte.MaxValue;
                        else
                            if (calc < 0) value = 0;
                        else
                            value = (byte)calc;
                        *pointer = value;
                    }
                bit.AddDirtyRect(new Int32Rect(0, 0, bitmapSource.PixelWidth, bitmapSource.PixelHeight));
                bit.Unlock();
                return bit;
            }
            return bitmapSource;
        }

        public static void SaveToFile(BitmapSource bitmap, string filename)
        {
            BitmapEncoder be = null;
            // The encoder is chosen from the lower-cased extension, and TIFF is written
            // uncompressed. Any other extension throws before the file is touched.
            switch (Path.GetExtension(filename).ToLower())
            {
                case ".png":
                    be = new PngBitmapEncoder();
                    break;
                case ".tif":
                case ".tiff":
                    be = new TiffBitmapEncoder() { Compression = TiffCompressOption.None };
                    break;
                case ".bmp":
                    be = new BmpBitmapEncoder();
                    break;
                case ".jpeg":
                case ".jpg":
                    be = new JpegBitmapEncoder();
                    break;
                default:
                    throw new Exception("Unknown image format.");
            }
            if (be != null)
            {
                be.Frames.Add(BitmapFrame.Create(bitmap));
                // Up to 4 attempts. Each failed attempt waits 2 seconds, and the fourth failure
                // rethrows its exception. FileMode.Create overwrites an existing file.
                int retry = 4;
                bool success = false;
                while (!success && retry > 0)
                    try
                    {
                        using (FileStream fs = new FileStream(filename, FileMode.Create))
                        {
                            be.Save(fs);
                            success = true;
                        }
                    }
                    catch
                    {
                        retry--;
                        if (retry <= 0) throw;
                        Thread.Sleep(2000);
                    }
            }
        }
    }
}
