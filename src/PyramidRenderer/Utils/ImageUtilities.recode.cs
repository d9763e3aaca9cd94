using System;
using Fei.Imaging;

namespace PyramidRenderer.Utils
{
    public static partial class ImageUtilities
    {
        /// <summary>
        /// Created on first use, then reused by every conversion in this class.
        /// </summary>
        private static RIPL ripl;
        private static RIPL Ripl
        {
            get
            {
                return ripl ?? (ripl = new RIPL());
            }
        }

        /// <summary>
        /// Determines whether the specified image is of 8bit in Gray encoding.
        /// </summary>
        /// <param name="image">The image.</param>
        public static bool Is8BitGrayscale(RawImage image)
        {
            return image.Descriptor.Encoding == RawImage.Encoding.Gray && image.Descriptor.Bits == 8;
        }

		/// <summary>
		/// Determines whether the specified image is of 32bit RGBA ordering.
		/// </summary>
		/// <param name="image">The image.</param>
		public static bool IsRGBA32Bits(RawImage image)
		{
			return image.Descriptor.Encoding == RawImage.Encoding.RGBA && image.Descriptor.Bits == 32;
		}
		/// <summary>
        /// Creates 8 bit image of the specified image.
        /// </summary>
        /// <param name="image">The image.</param>
        public static RawImage To8BitGrayscale(RawImage image)
        {
            return Ripl.Conversions.Recode(image, 8, RawImage.Encoding.Gray);
        }

        /// <summary>
        /// Creates 16 bit image of the specified image.
        /// </summary>
        /// <param name="image">The image.</param>
        public static RawImage To16BitGrayscale(RawImage image)
        {
            return Ripl.Conversions.Recode(image, 16, RawImage.Encoding.Gray);
        }

        /// <summary>
        /// Converts the specified image to 8bit.
        /// </summary>
        /// <param name="image">The image.</param>
        /// <param name="outlierFraction">The outlier fraction.</param>
        public static RawImage To8BitGrayscaleNormalized(RawImage image, double outlierFraction)
        {
            // The outlier fraction cuts both ends. For example, 0.01 gives low 0.01 and high 0.99.
            // Values of 0.5 or more give low >= high.
            double low = outlierFraction;
            double high = 1 - outlierFraction;
            // The normalized intermediate is disposed after recoding, so only the recoded image
            // reaches the caller.
            using (RawImage normalized = Ripl.Basic.Normalize(image, low, high))
            {
                return Ripl.Conversions.Recode(normalized, 8, RawImage.Encoding.Gray);
            }
        }

        /// <summary>
        /// Normalizes with the same outlier cut as the 8-bit version, then recodes to 16-bit gray.
        /// </summary>
        public static RawImage To16BitGrayscaleNormalized(RawImage image, double outlierFraction)
        {
            double low = outlierFraction;
            double high = 1 - outlierFraction;
            using (RawImage normalized = Ripl.Basic.Normalize(image, low, high))
            {
                return Ripl.Conversions.Recode(normalized, 16, RawImage.Encoding.Gray);
            }
        }
    }
}
