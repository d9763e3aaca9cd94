/*
 * Wraps a block of unmanaged pixel memory together with its height, width, stride and pixel
 * format. The memory is either allocated here with AllocHGlobal or adopted from a pointer the
 * caller passes in. FromBitmapSource allocates a buffer and copies pixels into it, and
 * ToBitmapSource passes the wrapper on to ImageUtilities. The TryConvertTo methods reinterpret the
 * same memory in place, and Dispose or the finalizer frees only memory this class allocated.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace PyramidRenderer.Utils
{
	public class ImageBuffer : IDisposable
	{
		public static ImageBuffer FromBitmapSource (BitmapSource srcBitmap)
		{
			// The constructor takes height before width, the reverse of Int32Rect's order.
			ImageBuffer result = new ImageBuffer (srcBitmap.PixelHeight, srcBitmap.PixelWidth, srcBitmap.Format);
			Int32Rect rect = new Int32Rect (0, 0, srcBitmap.PixelWidth, srcBitmap.PixelHeight);
			srcBitmap.CopyPixels (rect, result.Buffer, result.Size, result.Stride);
			return result;
		}

		public ImageBuffer (int height, int width, PixelFormat format)
		{
			this.height = height;
			this.width = width;
			this.format = format;
			this.stride = ImageUtilities.GetStride (width, format);
			this.buffer = Marshal.AllocHGlobal (height * stride);
			this.bufferFromOutside = false;
		}

		public ImageBuffer (IntPtr buffer, int stride, int height, int width, PixelFormat format)
		{
			this.buffer = buffer;
			this.stride = stride;
			this.height = height;
			this.width = width;
			this.format = format;
			this.bufferFromOutside = true;
		}

		public bool CanBeConvertedTo (int height, int width, PixelFormat format)
		{
			if (bufferFromOutside) {
				return false;
			}
			int newStride = ImageUtilities.GetStride (width, format);
			int newSize = newStride * height;
			// Only the total byte count must match, so rows are reinterpreted under the new width,
			// not moved.
			return Size == newSize;
		}

		public bool CanBeConvertedTo (PixelFormat format)
		{
			if (bufferFromOutside) {
				return false;
			}
			// Stride and size are left unchanged, so only the format label switches.
			return this.format.BitsPerPixel == format.BitsPerPixel;
		}

		public bool TryConvertTo (int height, int width, PixelFormat format)
		{
			if (!CanBeConvertedTo (height, width, format)) {
				return false;
			}
			this.height = height;
			this.width = width;
			this.format = format;
			this.stride = ImageUtilities.GetStride (width, format);
			return true;
		}

		public bool TryConvertTo (PixelFormat format)
		{
			if (!CanBeConvertedTo (format)) {
				return false;
			}
			this.format = format;
			return true;
		}

		public BitmapSource ToBitmapSource ()
		{
			return ImageUtilities.GetBitmapSource (this);
		}

		#region Properties

		public int Height => height;

		public int Width => width;

		public int Stride => stride;

		public PixelFormat Format => format;

		public IntPtr Buffer => buffer;

		public int Size => height * stride;

		#endregion

		#region Members

		private int height;
		private int width;
		private int stride;
		private PixelFormat format;
		private IntPtr buffer;

		/// <summary>
		/// Caller-supplied memory is never converted or freed here.
		/// </summary>
		private bool bufferFromOutside;
		#endregion

		#region IDisposable Members
		public void Dispose ()
		{
			if (!disposed) {
				OnDispose (true);
				disposed = true;
				GC.SuppressFinalize (this);
			}
		}

		protected virtual void OnDispose (bool disposing)
		{
			if (buffer != IntPtr.Zero && !bufferFromOutside) {
				Marshal.FreeHGlobal (buffer);
			}
			// Zeroing after the free makes any later OnDispose call skip FreeHGlobal.
			buffer = IntPtr.Zero;
		}

		/// <summary>
		/// This runs only when Dispose was skipped, because Dispose suppresses finalization.
		/// </summary>
		~ImageBuffer ()
		{
			OnDispose (false);
		}

		private bool disposed;
		#endregion
	}
}
