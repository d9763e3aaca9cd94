/*
 * Reads an MRC image stack: the constructor reads the width, height, mode, Nz and extended-header
 * size from fixed byte offsets, and the mode decides the pixel format. GetImageStripes then seeks
 * to one image in the stack and yields it in horizontal stripes. Each stripe is read into a shared
 * byte buffer and copied upside down into a shared ImageBuffer. Both buffers are kept between
 * calls and grow only when too small. Progress is updated after each stripe and raises
 * ProgressChanged. Dispose releases the ImageBuffer.
 */
using PyramidRenderer.Types;
using Fei.Logging;
using System.Windows.Media;
using System.Drawing;
using System.IO;
using System;
using System.Collections.Generic;

namespace PyramidRenderer.Utils
{
    public class MrcFileHelper : IDisposable
    {
        /// <summary>
        /// Passed as the precision argument to Decimal.DoubleEqualsWithPrecision, so that nearly
        /// equal progress values do not raise ProgressChanged.
        /// </summary>
        private const int FloatingPointComparaisonTolerance = 2;
        public const int HeaderNxOffset = 0;
        public const int HeaderNyOffset = 4;
        public const int HeaderNzOffset = 8;
        public const int HeaderModeOffset = 12;
        public const int HeaderNextOffset = 92;

        /// <summary>
        /// Image data begins after this fixed 1024-byte header, followed by ExtendedHeaderBlockSize
        /// bytes of extended header.
        /// </summary>
        public const int ExtendedHeaderBlockOffset = 1024;
        public const int ExtendedHeaderSize = 128;

        private MrcHeader header;

        private readonly string filePath;

        private PixelFormat? pixelFormat;

        // Buffer for reading files from disk
        private byte[] buffer;

        // Ouput image
        private ImageBuffer imageBuffer;

        /// <summary>
        /// Reads the header at once, so a missing or unreadable file fails here and not at the
        /// first stripe.
        /// </summary>
        public MrcFileHelper(string filePath)
        {
            this.filePath = filePath;
            this.ReadHeaders();
        }

        /// <summary>
        /// Because this is an iterator, none of its checks run and the file is not opened until
        /// enumeration starts. Every yielded ImagePart wraps the same ImageBuffer, so each stripe
        /// must be used before the next one is requested.
        /// </summary>
        public IEnumerable<ImageFileHelper.ImagePart> GetImageStripes(int imageIndex, int stripeHeight)
        {
            this.ThrowIfNotSupportedEncoding();

            FileStream fs = null;
            BinaryReader reader = null;
            try
            {
                fs = new FileStream(this.filePath, FileMode.Open, FileAccess.Read);
                reader = new BinaryReader(fs);
                int bytesPerPixel = this.pixelFormat.Value.BitsPerPixel / 8;
                this.ThrowIfInvalidDimensions(bytesPerPixel);
                int strideY = this.header.Width * bytesPerPixel;
                long imageSize = (long)strideY * this.header.Height;
                // Rejects negative indices. It also rejects any index for which 1024 + extended
                // header + (index + 1) * imageSize would overflow a long. Dividing the remaining
                // headroom by (index + 1) tests this without doing the overflowing multiplication.
                if (imageIndex < 0 || (imageIndex > 0 && imageSize > (long.MaxValue - ExtendedHeaderBlockOffset - this.header.ExtendedHeaderBlockSize) / (imageIndex + 1L)))
                {
                    throw new Exception($"Mrc image index {imageIndex} is out of range.");
                }
                // Example: a Gray16 image 100 pixels wide has a 200-byte row. With a height of 50,
                // imageSize is 10000, so image 2 starts at 1024 + extended header + 20000.
                long startSourceY = (long)ExtendedHeaderBlockOffset + this.header.ExtendedHeaderBlockSize + imageIndex * imageSize;
                if (startSourceY + imageSize > fs.Length)
                {
                    throw new Exception($"Mrc image {imageIndex} lies outside of the file.");
                }
                fs.Position = startSourceY;

                // Sized to the larger of the stripe height and the whole image height, so a
                // request for a stripe taller than the image still has room.
                long bufferSize = (long)Math.Max(stripeHeight, this.header.Height) * strideY;
                if (bufferSize > int.MaxValue)
                {
                    throw new Exception("Mrc image is too large to be read.");
                }
                // GetOrCreateBuffer stores the array in this.buffer and returns it as well, so the
                // read below into this.buffer and the copy from readBuffer use the same array.
                byte[] readBuffer = this.GetOrCreateBuffer((int)bufferSize);

                int readStripesHeight = 0;
                // The last stripe may be shorter. Example: height 50 with stripeHeight 20 reads
                // 20, 20, then 10 rows, and the loop stops when rowsToRead reaches 0.
                int rowsToRead = Math.Min(this.header.Height - readStripesHeight, stripeHeight);
                while (rowsToRead > 0)
                {
                    reader.Read(this.buffer, 0, rowsToRead * strideY);
                    readStripesHeight += rowsToRead;

                    // The y coordinate counts from the bottom. For the 50-row example, the three
                    // stripes are placed at y 30, 10 and 0, so the file's first rows end up at the
                    // bottom of the region.
                    yield return this.CreateImagePart(readBuffer, 0, this.header.Height - readStripesHeight, this.header.Width, rowsToRead, strideY);

                    this.Progress = (double)readStripesHeight / this.header.Height;
                    rowsToRead = Math.Min(this.header.Height - readStripesHeight, stripeHeight);
                }
                // Forces progress to 1 after the last stripe, whatever intermediate value the
                // tolerance check last let through.
                this.Progress = 1;
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                    reader.Dispose();
                }
                if (fs != null)
                {
                    fs.Close();
                    fs.Dispose();
                }
            }
        }

        /// <summary>
        /// Each field is read after an explicit seek to its own offset, so the order of these reads
        /// does not matter. An unsupported mode is not rejected here: it leaves pixelFormat null,
        /// and the reading methods fail later.
        /// </summary>
        private void ReadHeaders()
        {
            FileStream fs = null;
            BinaryReader reader = null;
            try
            {
                fs = new FileStream(this.filePath, FileMode.Open, FileAccess.Read);
                reader = new BinaryReader(fs);
                this.header = new MrcHeader();

                fs.Position = MrcFileHelper.HeaderNxOffset;
                this.header.Width = reader.ReadInt32();

                fs.Position = MrcFileHelper.HeaderNyOffset;
                this.header.Height = reader.ReadInt32();

                fs.Position = MrcFileHelper.HeaderModeOffset;
                this.header.Mode = reader.ReadInt32();

                fs.Position = MrcFileHelper.HeaderNzOffset;
                this.header.Nz = reader.ReadInt32();

                fs.Position = MrcFileHelper.HeaderNextOffset;
                this.header.ExtendedHeaderBlockSize = reader.ReadInt32();

                pixelFormat = MrcModeToPixelFormat(this.header.Mode);
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                    reader.Dispose();
                }
                if (fs != null)
                {
                    fs.Close();
                    fs.Dispose();
                }
            }
        }

        private void ThrowIfNotSupportedEncoding()
        {
            if (!this.pixelFormat.HasValue)
            {
                throw new Exception($"Mrc image mode {this.header.Mode} is not supported.");
            }
        }

        /// <summary>
        /// Also checks that a single row in bytes fits in an int, because strideY is an int.
        /// </summary>
        private void ThrowIfInvalidDimensions(int bytesPerPixel)
        {
            if (this.header.Width <= 0 || this.header.Height <= 0 || this.header.ExtendedHeaderBlockSize < 0
                || (long)this.header.Width * bytesPerPixel > int.MaxValue)
            {
                throw new Exception($"Mrc header values are invalid (width {this.header.Width}, height {this.header.Height}, extended header {this.header.ExtendedHeaderBlockSize}).");
            }
        }

        /// <summary>
        /// Reuses the current array whenever it is large enough, even if it is larger. On
        /// OutOfMemoryException it logs, forces a garbage collection and tries once more; a second
        /// failure propagates to the caller.
        /// </summary>
        private byte[] GetOrCreateBuffer(int bufferSize)
        {
            if (this.buffer != null && this.buffer.Length >= bufferSize)
            {
                return this.buffer;
            }
            try
            {
                this.buffer = new byte[bufferSize];
            }
            catch (OutOfMemoryException)
            {
                Log.Write("OutOfMemoryException while trying to create a new buffer.", LogSeverity.Warning);
                GC.Collect();
                this.buffer = new byte[bufferSize];
            }
            return this.buffer;
        }

        /// <summary>
        /// Reuses the current ImageBuffer when it is at least as wide and tall and has the same
        /// format, so the returned buffer can be larger than requested. Note that the ImageBuffer
        /// constructor takes height before width.
        /// </summary>
        private ImageBuffer GetOrCreateImageBuffer(int width, int height, PixelFormat format)
        {
            // If an image already exists and has the right size, return it
            if (this.imageBuffer != null && this.imageBuffer.Width >= width && this.imageBuffer.Height >= height && this.imageBuffer.Format == format)
            {
                return this.imageBuffer;
            }
            // Otherwise create a new one
            try
            {
                this.imageBuffer = new ImageBuffer(height, width, format);
            }
            catch (OutOfMemoryException)
            {
                Log.Write("OutOfMemoryException while trying to create a new ImageBuffer.", LogSeverity.Warning);
                GC.Collect();
                this.imageBuffer = new ImageBuffer(height, width, format);
            }

            return this.imageBuffer;
        }

        /// <summary>
        /// Modes 1 and 6 both map to Gray16. Any mode not listed returns null, which
        /// ThrowIfNotSupportedEncoding turns into an exception.
        /// </summary>
        private PixelFormat? MrcModeToPixelFormat(int mrcMode)
        {
            switch (mrcMode)
            {
                case 0:
                    return PixelFormats.Gray8;
                case 1:
                    return PixelFormats.Gray16;
                case 2:
                    return PixelFormats.Gray32Float;
                case 6:
                    return PixelFormats.Gray16;
                    // RGB
                case 16:
                    return PixelFormats.Rgb24;
                default:
                    return null;
            }
        }

        private ImageFileHelper.ImagePart CreateImagePart(byte[] buffer, int x, int y, int width, int height, int stride)
        {
            this.ThrowIfNotSupportedEncoding();

            var partBuffer = this.GetOrCreateImageBuffer(width, height, this.pixelFormat.Value);

            // Copy pixels from buffer to image
            IntPtr destPtr = partBuffer.Buffer; // Dest bitmap location data

            var region = new Rectangle(x, y, width, height);
            // Copies source rows last-first, so each stripe is flipped vertically in the
            // destination. The destination advances by partBuffer.Stride, which can exceed stride
            // when a larger buffer is being reused.
            for (int line = height - 1; line >= 0; line--)
            {
                System.Runtime.InteropServices.Marshal.Copy(buffer, line * stride, destPtr, stride);
                destPtr += partBuffer.Stride; // Get new dest rectangle line pointer
            }

            // Create the ImagePart
            return new ImageFileHelper.ImagePart(region, partBuffer);
        }

        public int PixelWidth => this.header.Width;
        public int PixelHeight => this.header.Height;
        /// <summary>
        /// Calling Value on a null Nullable throws, so reading this for an unsupported mode fails.
        /// </summary>
        public System.Windows.Media.PixelFormat PixelFormat => this.pixelFormat.Value;

        private double progress;
        public double Progress
        {
            get
            {
                return this.progress;
            }
            private set
            {
                // Stores the value and raises ProgressChanged only when the new value differs from
                // the stored one at the configured precision.
                if(!PyramidRenderer.Types.Decimal.DoubleEqualsWithPrecision(this.progress, value, FloatingPointComparaisonTolerance))
                {
                    this.progress = value;
                    this.OnProgressChanged();
                }
            }
        }

        public event EventHandler ProgressChanged;
        private void OnProgressChanged()
        {
            ProgressChanged?.Invoke(this, EventArgs.Empty);
        }

        private struct MrcHeader
        {
            public int Width;
            public int Height;
            public int Nz;
            public int Mode;
            public int ExtendedHeaderBlockSize;
        }

        #region IDisposable Support
        private bool disposedValue = false; // To detect redundant calls

        /// <summary>
        /// Only the ImageBuffer is released here. The byte buffer is managed memory and is left to
        /// the garbage collector.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    imageBuffer?.Dispose();
                }
                disposedValue = true;
            }
        }
        
        public void Dispose()
        {
            // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
