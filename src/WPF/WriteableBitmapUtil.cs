/*
 * Halves a WPF WriteableBitmap in each dimension by averaging each 2×2 block of source pixels into
 * one destination pixel. The public extension allocates the smaller bitmap, locks it, and hands
 * raw back-buffer pointers and byte strides to a dispatcher. The dispatcher picks an 8-bit, 16-bit
 * or per-byte multi-channel loop by bytes per pixel. Each loop maps every destination pixel to a
 * source block and writes the truncated mean of its four samples.
 */
using System.Runtime.CompilerServices;
using System.Windows.Media.Imaging;

namespace System.Windows.Media.Imaging
{
    public static class WriteableBitmapUtil
    {
        /// <summary>
        /// Returns a new bitmap of PixelWidth/2 by PixelHeight/2 with the same format and DPI, so
        /// odd sizes drop the last column or row: a 101×51 source gives 50×25. The source is only
        /// read. zeroIsTransparent matters only for 8- and 16-bit formats, where any zero sample in
        /// a block yields zero.
        /// </summary>
        public static unsafe WriteableBitmap BilinearShrinkHalfSize(this WriteableBitmap bmp, bool zeroIsTransparent = false)
        {
            // Whole bytes per pixel, which selects the loop below; for example Gray16 gives 2 and
            // Bgra32 gives 4.
            int pixelSizeBytes = bmp.Format.BitsPerPixel / 8;

            WriteableBitmap shrunkBitmap = new WriteableBitmap(bmp.PixelWidth / 2, bmp.PixelHeight / 2, bmp.DpiX, bmp.DpiY, bmp.Format, null);

            // The back buffer may only be written while locked. The finally block runs Unlock even
            // if the copy throws, and the dirty rectangle added before unlocking marks the whole
            // bitmap as changed so WPF re-renders it.
            shrunkBitmap.Lock();
            try
            { 
                BilinearShrinkHalfSize((byte*)(void*)bmp.BackBuffer, (byte*)(void*)shrunkBitmap.BackBuffer, bmp.PixelWidth, bmp.PixelHeight, pixelSizeBytes, bmp.BackBufferStride, shrunkBitmap.BackBufferStride, zeroIsTransparent);
                shrunkBitmap.AddDirtyRect(new Int32Rect(0, 0, shrunkBitmap.PixelWidth, shrunkBitmap.PixelHeight));
            }
            finally
            {
                shrunkBitmap.Unlock();
            }

            return shrunkBitmap;
        }
        /// <summary>
        /// Routes on bytes per pixel: 1 and 2 are handled as a single grayscale channel, and every
        /// other size goes to the per-byte channel loop, which takes no zeroIsTransparent argument.
        /// </summary>
        private static unsafe void BilinearShrinkHalfSize(byte* srcPixels, byte* dstPixels, int widthSource, int heightSource, int pixelSizeBytes, int srcStride, int dstStride, bool zeroIsTransparent = false)
        {
            if (pixelSizeBytes == 1)
            {
                BilinearShrinkHalfSize8bit(srcPixels, dstPixels, widthSource, heightSource, srcStride, dstStride, zeroIsTransparent);
            }
            else if (pixelSizeBytes == 2)
            { 
                BilinearShrinkHalfSize16bit((ushort*)srcPixels, (ushort*)dstPixels, widthSource, heightSource, srcStride, dstStride, zeroIsTransparent);
            }
            else
            {
                BilinearShrinkHalfSizeColor(srcPixels, dstPixels, widthSource, heightSource, pixelSizeBytes, srcStride, dstStride);
            }
        }

        private static unsafe void BilinearShrinkHalfSize16bit(ushort* srcPixels, ushort* dstPixels, int widthSource, int heightSource, int srcStride, int dstStride, bool zeroIsTransparent = false)
        {
            // Destination size uses integer halving, and the step is the source-to-destination
            // ratio, exactly 2 for even sizes. For a width of 7, the destination width is 3 and
            // xStep is about 2.33, so x = 2 maps to source column 4.
            int widthDest = widthSource / 2;
            int heightDest = heightSource / 2;

            float xStep = (float)widthSource / (float)widthDest;
            float yStep = (float)heightSource / (float)heightDest;

            // All four weights are 0.5, so the two stages compute ((a+b)/2 + (c+d)/2)/2, the plain
            // mean of the block.
            float filter1 = 0.5f;
            float filter2 = 0.5f;

            float yFilter1 = 0.5f;
            float yFilter2 = 0.5f;

            float rtop;
            float rbottom;
            float finalValue;

            int x1, x2, y1, y2;

            ushort a, b, c, d;

            x1 = 0;
            y1 = 0;
            y2 = 0;

            a = b = c = d = 0;

            int pixelIndex = 0, destIndex = 0;

            // The strides are in bytes while the pointers step in 2-byte ushorts, so both strides
            // are halved to index by element.
            int srcPixelStride = srcStride >> 1;

            for (int y = 0; y < heightDest; y++)
            {
                // Each destination row starts at its own stride offset, so any padding at the end
                // of a row is skipped rather than written.
                destIndex = y * (dstStride >> 1);
                for (int x = 0; x < widthDest; x++)
                {
                    x1 = (int)(x * xStep);

                    y1 = (int)(y * yStep);

                    x2 = x1 + 1;
                    // Keeps the right-hand neighbour inside the row when x1 lands on the last
                    // column; the same sample is then used twice.
                    if(x2 >= widthSource)
                    {
                        x2 = x1; // same column
                    }

                    y2 = y1 + 1;
                    if (y2 >= heightSource)
                    {
                        y2 = y1; // same row
                    }

                    pixelIndex = y1 * srcPixelStride + x1;
                    a = srcPixels[pixelIndex];

                    pixelIndex = y1 * srcPixelStride + x2;
                    b = srcPixels[pixelIndex];

                    pixelIndex = y2 * srcPixelStride + x1;
                    c = srcPixels[pixelIndex];

                    pixelIndex = y2 * srcPixelStride + x2;
                    d = srcPixels[pixelIndex];

                    if (zeroIsTransparent)
                    {
                        // A zero anywhere in the block writes zero and skips averaging; destIndex
                        // is still advanced, so later pixels stay in their columns.
                        if (a == 0 || b == 0 || c == 0 || d == 0)
                        {
                            dstPixels[destIndex++] = 0;
                            continue;
                        }
                    }

                    rtop = (yFilter1 * (float)a) + (filter1 * (float)b);
                    rbottom = (yFilter1 * (float)c) + (filter1 * (float)d);

                    finalValue = (yFilter2 * rtop) + (filter2 * rbottom);

                    // The cast truncates toward zero: samples 10, 11, 10 and 10 average 10.25 and
                    // store 10. The mean never exceeds the largest sample, so it fits back into
                    // the sample type.
                    dstPixels[destIndex++] = (ushort)finalValue;
                }
            }
        }

        /// <summary>
        /// Same algorithm as the 16-bit loop but on bytes, so the byte strides index the buffers
        /// directly.
        /// </summary>
        private static unsafe void BilinearShrinkHalfSize8bit(byte* srcPixels, byte* dstPixels, int widthSource, int heightSource, int srcStride, int dstStride, bool zeroIsTransparent = false)
        {
            int widthDest = widthSource / 2;
            int heightDest = heightSource / 2;

            float xStep = (float)widthSource / (float)widthDest;
            float yStep = (float)heightSource / (float)heightDest;

            float filter1 = 0.5f;
            float filter2 = 0.5f;

            float yFilter1 = 0.5f;
            float yFilter2 = 0.5f;

            float rtop;
            float rbottom;
            float finalValue;

            int x1, x2, y1, y2;

            byte a, b, c, d;

            x1 = 0;
            y1 = 0;
            y2 = 0;

            a = b = c = d = 0;

            int pixelIndex = 0, destIndex = 0;

            for (int y = 0; y < heightDest; y++)
            {
                destIndex = y * dstStride;
                for (int x = 0; x < widthDest; x++)
                {
                    x1 = (int)(x * xStep);
                     
                    y1 = (int)(y * yStep);

                    x2 = x1 + 1;
                    if (x2 >= widthSource)
                    {
                        x2 = x1; // same column
                    }

                    y2 = y1 + 1;
                    if (y2 >= heightSource)
                    {
                        y2 = y1; // same row
                    }

                    pixelIndex = y1 * srcStride + x1;
                    a = srcPixels[pixelIndex++];

                    pixelIndex = y1 * srcStride + x2;
                    b = srcPixels[pixelIndex++];

                    pixelIndex = y2 * srcStride + x1;
                    c = srcPixels[pixelIndex++];

                    pixelIndex = y2 * srcStride + x2;
                    d = srcPixels[pixelIndex++];

                    if (zeroIsTransparent)
                    {
                        if (a == 0 || b == 0 || c == 0 || d == 0)
                        {
                            dstPixels[destIndex++] = 0;
                            continue;
                        }
                    }

                    rtop = (yFilter1 * (float)a) + (filter1 * (float)b);
                    rbottom = (yFilter1 * (float)c) + (filter1 * (float)d);

                    finalValue = (yFilter2 * rtop) + (filter2 * rbottom);

                    dstPixels[destIndex++] = (byte)finalValue;
                }
            }
        }

        /// <summary>
        /// Averages each byte of a pixel as a separate channel, so the result follows the format's
        /// byte order (for Bgra32: blue, green, red, alpha) without interpreting it. The first
        /// three bytes are processed for every pixel, the fourth only when pixels are wider than
        /// three bytes.
        /// </summary>
        private static unsafe void BilinearShrinkHalfSizeColor(byte* srcPixels, byte* dstPixels, int widthSource, int heightSource, int pixelSizeBytes, int srcStride, int dstStride)
        {
            int widthDest = widthSource / 2;
            int heightDest = heightSource / 2;

            float xStep = (float)widthSource / (float)widthDest;
            float yStep = (float)heightSource / (float)heightDest;

            float filter1 = 0.5f;
            float filter2 = 0.5f;

            float yFilter1 = 0.5f;
            float yFilter2 = 0.5f;

            float rtop;
            float rbottom;
            float finalValue;

            int x1, x2, y1, y2;

            byte a_0, a_1, a_2, a_3;
            byte b_0, b_1, b_2, b_3;
            byte c_0, c_1, c_2, c_3;
            byte d_0, d_1, d_2, d_3;

            x1 = 0;
            y1 = 0;
            y2 = 0;

            a_0 = a_1 = a_2 = a_3 = 0;
            b_0 = b_1 = b_2 = b_3 = 0;
            c_0 = c_1 = c_2 = c_3 = 0;
            d_0 = d_1 = d_2 = d_3 = 0;

            int pixelIndex = 0, destIndex = 0;

            for (int y = 0; y < heightDest; y++)
            {
                destIndex = y * dstStride;
                for (int x = 0; x < widthDest; x++)
                {
                    x1 = (int)(x * xStep);
                    x2 = x1 + 1;

                    if (x2 >= widthSource)
                    {
                        x2 = x1; // same column
                    }

                    y1 = (int)(y * yStep);

                    y2 = y1 + 1;
                    if (y2 >= heightSource)
                    {
                        y2 = y1; // same row
                    }

                    // A pixel's byte offset is its row times the stride plus its column times the
                    // pixel size. For 4-byte pixels at column 5, row 2, with a stride of 400, that
                    // is 820.
                    pixelIndex = y1 * srcStride + x1 * pixelSizeBytes;
                    a_0 = srcPixels[pixelIndex++];
                    a_1 = srcPixels[pixelIndex++];
                    a_2 = srcPixels[pixelIndex++];
                    // Three-byte formats have no fourth channel, so this read is skipped to stay
                    // within the pixel.
                    if (pixelSizeBytes > 3)
                    {
                        a_3 = srcPixels[pixelIndex++];
                    }

                    pixelIndex = y1 * srcStride + x2 * pixelSizeBytes;
                    b_0 = srcPixels[pixelIndex++];
                    b_1 = srcPixels[pixelIndex++];
                    b_2 = srcPixels[pixelIndex++];
                    if (pixelSizeBytes > 3)
                    {
                        b_3 = srcPixels[pixelIndex++];
                    }

                    pixelIndex = y2 * srcStride + x1 * pixelSizeBytes;
                    c_0 = srcPixels[pixelIndex++];
                    c_1 = srcPixels[pixelIndex++];
                    c_2 = srcPixels[pixelIndex++];
                    if (pixelSizeBytes > 3)
                    {
                        c_3 = srcPixels[pixelIndex++];
                    }

                    pixelIndex = y2 * srcStride + x2 * pixelSizeBytes;
                    d_0 = srcPixels[pixelIndex++];
                    d_1 = srcPixels[pixelIndex++];
                    d_2 = srcPixels[pixelIndex++];
                    if (pixelSizeBytes > 3)
                    {
                        d_3 = srcPixels[pixelIndex++];
                    }

                    // Channel 0 of the four samples is averaged with the same 0.5 weights as the
                    // grayscale loops. Channels 1 and 2 follow the same pattern and are written in
                    // order, advancing destIndex one byte each.
                    rtop = (yFilter1 * (float)a_0) + (filter1 * (float)b_0);
                    rbottom = (yFilter1 * (float)c_0) + (filter1 * (float)d_0);

                    finalValue = (yFilter2 * rtop) + (filter2 * rbottom);

                    dstPixels[destIndex++] = (byte)finalValue;

                    rtop = (yFilter1 * (float)a_1) + (filter1 * (float)b_1);
                    rbottom = (yFilter1 * (float)c_1) + (filter1 * (float)d_1);

                    finalValue = (yFilter2 * rtop) + (filter2 * rbottom);

                    dstPixels[destIndex++] = (byte)finalValue;

                    rtop = (yFilter1 * (float)a_2) + (filter1 * (float)b_2);
                    rbottom = (yFilter1 * (float)c_2) + (filter1 * (float)d_2);

                    finalValue = (yFilter2 * rtop) + (filter2 * rbottom);

                    dstPixels[destIndex++] = (byte)finalValue;

                    // The fourth channel is written only for pixels wider than three bytes, so
                    // destIndex advances by three or four bytes per pixel.
                    if (pixelSizeBytes > 3)
                    {
                        rtop = (yFilter1 * (float)a_3) + (filter1 * (float)b_3);
                        rbottom = (yFilter1 * (float)c_3) + (filter1 * (float)d_3);

                        finalValue = (yFilter2 * rtop) + (filter2 * rbottom);

                        dstPixels[destIndex++] = (byte)finalValue;
                    }
                }
            }
        }
    }
}
