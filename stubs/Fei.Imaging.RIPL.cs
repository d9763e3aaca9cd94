// Stand-in for the vendor image processing library RIPL (Fei.Imaging, not available):
// the recoding and normalisation that ImageUtilities asks of it.
using System;

namespace Fei.Imaging
{
	public class RIPL
	{
		public RIPL()
		{
			Conversions = new ConversionOperations();
			Basic = new BasicOperations();
		}

		public ConversionOperations Conversions { get; }

		public BasicOperations Basic { get; }

		public class ConversionOperations
		{
			/// <summary>
			/// A new image with the pixels of the given one in another encoding and depth:
			/// a lower depth keeps the high bits, colour becomes gray by luminance.
			/// </summary>
			public RawImage Recode(RawImage image, int bits, RawImage.Encoding encoding)
			{
				var result = new RawImage(image.Descriptor.Size, encoding, bits, RawImage.Access.ReadWrite);
				Layout.Check(result);
				for (int y = 0; y < image.Descriptor.Height; y++)
				{
					for (int x = 0; x < image.Descriptor.Width; x++)
					{
						ushort r, g, b, a;
						Layout.Read(image, x, y, out r, out g, out b, out a);
						Layout.Write(result, x, y, r, g, b, a);
					}
				}
				return result;
			}
		}

		public class BasicOperations
		{
			/// <summary>
			/// A new gray image whose intensities are stretched so that the <paramref name="low"/>
			/// and <paramref name="high"/> fractions of the histogram map to the ends of the range.
			/// </summary>
			public RawImage Normalize(RawImage image, double low, double high)
			{
				if (image.Descriptor.Encoding != RawImage.Encoding.Gray)
					throw new NotSupportedException("Only gray images can be normalized.");

				int max = (1 << image.Descriptor.Bits) - 1;
				var histogram = new long[max + 1];
				for (int y = 0; y < image.Descriptor.Height; y++)
					for (int x = 0; x < image.Descriptor.Width; x++)
						histogram[Layout.ReadGray(image, x, y)]++;

				int lowValue = Percentile(histogram, low, image.Descriptor.Width * (long)image.Descriptor.Height);
				int highValue = Percentile(histogram, high, image.Descriptor.Width * (long)image.Descriptor.Height);
				double scale = highValue > lowValue ? (double)max / (highValue - lowValue) : 0;

				var result = new RawImage(image.Descriptor.Size, RawImage.Encoding.Gray, image.Descriptor.Bits, RawImage.Access.ReadWrite);
				for (int y = 0; y < image.Descriptor.Height; y++)
				{
					for (int x = 0; x < image.Descriptor.Width; x++)
					{
						double value = Math.Round((Layout.ReadGray(image, x, y) - lowValue) * scale);
						Layout.WriteGray(result, x, y, (int)Math.Max(0, Math.Min(max, value)));
					}
				}
				return result;
			}

			private static int Percentile(long[] histogram, double fraction, long count)
			{
				long target = (long)Math.Ceiling(fraction * count);
				long sum = 0;
				for (int value = 0; value < histogram.Length; value++)
				{
					sum += histogram[value];
					if (sum >= target && sum > 0)
						return value;
				}
				return histogram.Length - 1;
			}
		}

		/// <summary>
		/// Pixel access by layout: gray 8/16 bits, RGB/BGR 24 bits, RGBA/BGRA 32 bits.
		/// Colour channels are read and written as 16-bit values.
		/// </summary>
		private static class Layout
		{
			public static void Check(RawImage image)
			{
				ChannelIndices(image, out _, out _, out _, out _);
			}

			public static unsafe int ReadGray(RawImage image, int x, int y)
			{
				using (var access = image.GetReadAccess<byte>())
				{
					byte* p = Pixel(access, image, x, y);
					return image.Descriptor.Bits == 16 ? *(ushort*)p : *p;
				}
			}

			public static unsafe void WriteGray(RawImage image, int x, int y, int value)
			{
				using (var access = image.GetWriteAccess<byte>())
				{
					byte* p = Pixel(access, image, x, y);
					if (image.Descriptor.Bits == 16)
						*(ushort*)p = (ushort)value;
					else
						*p = (byte)value;
				}
			}

			public static unsafe void Read(RawImage image, int x, int y, out ushort r, out ushort g, out ushort b, out ushort a)
			{
				int ir, ig, ib, ia;
				ChannelIndices(image, out ir, out ig, out ib, out ia);
				if (ir < 0)
				{
					int gray = ReadGray(image, x, y);
					r = g = b = (ushort)(image.Descriptor.Bits == 16 ? gray : gray * 257);
					a = ushort.MaxValue;
					return;
				}
				using (var access = image.GetReadAccess<byte>())
				{
					byte* p = Pixel(access, image, x, y);
					r = (ushort)(p[ir] * 257);
					g = (ushort)(p[ig] * 257);
					b = (ushort)(p[ib] * 257);
					a = ia < 0 ? ushort.MaxValue : (ushort)(p[ia] * 257);
				}
			}

			public static unsafe void Write(RawImage image, int x, int y, ushort r, ushort g, ushort b, ushort a)
			{
				int ir, ig, ib, ia;
				ChannelIndices(image, out ir, out ig, out ib, out ia);
				if (ir < 0)
				{
					int luminance = (int)Math.Round(0.2126 * r + 0.7152 * g + 0.0722 * b);
					WriteGray(image, x, y, image.Descriptor.Bits == 16 ? luminance : luminance >> 8);
					return;
				}
				using (var access = image.GetWriteAccess<byte>())
				{
					byte* p = Pixel(access, image, x, y);
					p[ir] = (byte)(r >> 8);
					p[ig] = (byte)(g >> 8);
					p[ib] = (byte)(b >> 8);
					if (ia >= 0)
						p[ia] = (byte)(a >> 8);
				}
			}

			private static unsafe byte* Pixel(RawImage.ReadAccessor<byte> access, RawImage image, int x, int y)
			{
				var d = image.Descriptor;
				return (byte*)access.Ptr(d.Offset + y * d.StrideY + x * d.StrideX);
			}

			private static void ChannelIndices(RawImage image, out int r, out int g, out int b, out int a)
			{
				var d = image.Descriptor;
				r = g = b = a = -1;
				if (d.Encoding == RawImage.Encoding.Gray && (d.Bits == 8 || d.Bits == 16))
					return;
				if (d.Encoding == RawImage.Encoding.RGB && d.Bits == 24) { r = 0; g = 1; b = 2; return; }
				if (d.Encoding == RawImage.Encoding.BGR && d.Bits == 24) { r = 2; g = 1; b = 0; return; }
				if (d.Encoding == RawImage.Encoding.RGBA && d.Bits == 32) { r = 0; g = 1; b = 2; a = 3; return; }
				if (d.Encoding == RawImage.Encoding.BGRA && d.Bits == 32) { r = 2; g = 1; b = 0; a = 3; return; }
				throw new NotSupportedException(string.Format("Encoding {0} with {1} bits is not supported.", d.Encoding, d.Bits));
			}
		}
	}
}
