// Stand-in for the vendor imaging library Fei.Imaging (not available): an uncompressed
// image in pinned memory, with the descriptor and accessors ImageUtilities uses.
using System;
using System.Runtime.InteropServices;

namespace Fei.Imaging
{
	public class RawImage : IDisposable
	{
		public enum Encoding { Gray, RGB, BGR, RGBA, BGRA, Index, Ordinal }

		public enum Access { ReadWrite }

		/// <summary>
		/// Layout of the pixels: StrideX is the size of one pixel in bytes, StrideY of one row.
		/// </summary>
		public class DescriptorData
		{
			public Encoding Encoding { get; internal set; }
			public int Bits { get; internal set; }
			public int Offset { get; internal set; }
			public int StrideX { get; internal set; }
			public int StrideY { get; internal set; }
			public int Width { get; internal set; }
			public int Height { get; internal set; }
			public System.Drawing.Size Size { get { return new System.Drawing.Size(Width, Height); } }
		}

		/// <summary>
		/// Read access to the pixel memory.
		/// </summary>
		public class ReadAccessor<T> : IDisposable
		{
			private readonly RawImage image;

			internal ReadAccessor(RawImage image)
			{
				this.image = image;
			}

			/// <summary>
			/// Address of the byte at the given offset from the start of the pixel memory.
			/// </summary>
			public IntPtr Ptr(int byteOffset)
			{
				return image.Ptr(byteOffset);
			}

			public void Dispose()
			{
			}
		}

		/// <summary>
		/// Write access to the pixel memory.
		/// </summary>
		public class WriteAccessor<T> : ReadAccessor<T>
		{
			internal WriteAccessor(RawImage image) : base(image)
			{
			}
		}

		private byte[] pixels;
		private GCHandle handle;

		public RawImage(int width, int height, Encoding encoding, int bits, Access access)
		{
			int bytesPerPixel = (bits + 7) / 8;
			Descriptor = new DescriptorData
			{
				Encoding = encoding,
				Bits = bits,
				Offset = 0,
				StrideX = bytesPerPixel,
				StrideY = width * bytesPerPixel,
				Width = width,
				Height = height
			};
			pixels = new byte[Descriptor.StrideY * height];
			handle = GCHandle.Alloc(pixels, GCHandleType.Pinned);
		}

		public RawImage(System.Drawing.Size size, Encoding encoding, int bits, Access access)
			: this(size.Width, size.Height, encoding, bits, access)
		{
		}

		public DescriptorData Descriptor { get; }

		public ReadAccessor<T> GetReadAccess<T>()
		{
			return new ReadAccessor<T>(this);
		}

		public WriteAccessor<T> GetWriteAccess<T>()
		{
			return new WriteAccessor<T>(this);
		}

		private IntPtr Ptr(int byteOffset)
		{
			if (pixels == null)
				throw new ObjectDisposedException(nameof(RawImage));
			return handle.AddrOfPinnedObject() + byteOffset;
		}

		public void Dispose()
		{
			if (pixels != null)
			{
				handle.Free();
				pixels = null;
			}
		}
	}
}
