/*
 * Translates pixel formats, colours and palettes between System.Drawing, WPF and RawImage
 * descriptors. It also publishes the WPF formats listed as supported, plus the undefined and
 * fallback formats. The format translations are fixed switch or if tables that throw
 * ArgumentException for anything outside them.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using Fei.Imaging;
using Fei.Logging;

namespace PyramidRenderer.Utils
{
    public static partial class ImageUtilities
    {

        /// <summary>
        /// SupportedPixelFormats returns this same list object, so adding or removing through the
        /// returned IList changes it for every later caller.
        /// </summary>
        private static readonly List<System.Windows.Media.PixelFormat> supportedPixelFormats =
             new List<System.Windows.Media.PixelFormat>
                                    {
                                        System.Windows.Media.PixelFormats.Bgra32,
                                        System.Windows.Media.PixelFormats.Bgr24,
                                        System.Windows.Media.PixelFormats.Gray8,
                                        System.Windows.Media.PixelFormats.Gray16
                                    };

        /// <summary>
        /// Gets list of supported pixel formats
        /// </summary>
        public static System.Collections.Generic.IList<System.Windows.Media.PixelFormat> SupportedPixelFormats { get { return supportedPixelFormats; } }

        /// <summary>
        /// GetImageParameters returns this value for files that do not exist.
        /// </summary>
        public static System.Windows.Media.PixelFormat UndefinedPixelFormat { get { return Utilities.UndefinedPixelFormat; } }

        public static System.Windows.Media.PixelFormat FallbackPixelFormat { get { return System.Windows.Media.PixelFormats.Bgra32; } }

        public static System.Windows.Media.PixelFormat ConvertPixelFormat(PixelFormat drawingPixelFormat)
        {
            // Indexed and Format8bppIndexed both map to Gray8, so palette colours are not
            // represented; premultiplied ARGB maps to Pbgra32.
            switch (drawingPixelFormat)
            {
                case PixelFormat.Format32bppPArgb:
                    return System.Windows.Media.PixelFormats.Pbgra32;
                case PixelFormat.Format32bppArgb:
                    return System.Windows.Media.PixelFormats.Bgra32;
                case PixelFormat.Format32bppRgb:
                    return System.Windows.Media.PixelFormats.Bgr32;
                case PixelFormat.Format24bppRgb:
                    return System.Windows.Media.PixelFormats.Bgr24;
                case PixelFormat.Indexed:
                    return System.Windows.Media.PixelFormats.Gray8;
                case PixelFormat.Format8bppIndexed:
                    return System.Windows.Media.PixelFormats.Gray8;
                case PixelFormat.Format16bppGrayScale:
                    return System.Windows.Media.PixelFormats.Gray16;
                default:
                    throw new ArgumentException("Unsupported pixel format: " + drawingPixelFormat, "drawingPixelFormat");
            }
        }

        public static PixelFormat ConvertPixelFormat(System.Windows.Media.PixelFormat drawingPixelFormat)
        {

            // Gray8 and Indexed8 both map to Format8bppIndexed, so only Gray8 survives a round
            // trip; Indexed8 comes back as Gray8 through the other overload.
            if (drawingPixelFormat == System.Windows.Media.PixelFormats.Bgra32)
            {
                return PixelFormat.Format32bppArgb;
            }
            if (drawingPixelFormat == System.Windows.Media.PixelFormats.Pbgra32)
            {
                return PixelFormat.Format32bppPArgb;
            }
            if (drawingPixelFormat == System.Windows.Media.PixelFormats.Bgr32)
            {
                return PixelFormat.Format32bppRgb;
            }
            if (drawingPixelFormat == System.Windows.Media.PixelFormats.Bgr24)
            {
                return PixelFormat.Format24bppRgb;
            }
            if (drawingPixelFormat == System.Windows.Media.PixelFormats.Indexed8)
            {
                return PixelFormat.Format8bppIndexed;
            }
            if (drawingPixelFormat == System.Windows.Media.PixelFormats.Gray8)
            {
                return PixelFormat.Format8bppIndexed;
            }
            if (drawingPixelFormat == System.Windows.Media.PixelFormats.Gray16)
            {
                return PixelFormat.Format16bppGrayScale;
            }
            throw new ArgumentException("Unsupported pixel format: " + drawingPixelFormat, "drawingPixelFormat");
        }

        public static System.Windows.Media.PixelFormat ConvertPixelFormat(RawImage.DescriptorData descriptor)
        {
            // Only BGR 24/32, BGRA 32, RGB 24 and Gray 8/16 translate. RGBA, Index, Ordinal and
            // every other bit depth fall through to the ArgumentException.
            switch (descriptor.Encoding)
            {
                case RawImage.Encoding.BGR:  // 24-bit or 32-bit BGR
                    if (descriptor.Bits == 24)
                        return System.Windows.Media.PixelFormats.Bgr24;
                    else if (descriptor.Bits == 32)
                        return System.Windows.Media.PixelFormats.Bgr32;
                    else goto default;
                case RawImage.Encoding.BGRA:
                    if (descriptor.Bits == 32)
                        return System.Windows.Media.PixelFormats.Bgra32;
                    else goto default;

                case RawImage.Encoding.RGB:
                    if (descriptor.Bits == 24)
                        return System.Windows.Media.PixelFormats.Rgb24;
                    else goto default;

                case RawImage.Encoding.Gray:
                    if (descriptor.Bits == 8)
                        return System.Windows.Media.PixelFormats.Gray8;
                    else if (descriptor.Bits == 16)
                        return System.Windows.Media.PixelFormats.Gray16;
                    else goto default;

                case RawImage.Encoding.Index:
                case RawImage.Encoding.Ordinal:
                case RawImage.Encoding.RGBA:
                    goto default;

                default:
                    throw new ArgumentException(string.Format("Unsupported conversion to pixel format; encoding: {0}, bits: {1} ", descriptor.Encoding, descriptor.Bits), "pixelFormat");
            }
        }

        public static System.Drawing.Color ConvertColor(System.Windows.Media.Color color)
        {
            // Copies A, R, G and B byte for byte, with no colour-space conversion.
            return System.Drawing.Color.FromArgb(color.A, color.R, color.G, color.B);
        }

        public static System.Windows.Media.Color ConvertColor(System.Drawing.Color color)
        {
            return System.Windows.Media.Color.FromArgb(color.A, color.R, color.G, color.B);
        }

        public static ColorPalette ConvertPalette(System.Windows.Media.Imaging.BitmapPalette palette)
        {
            // A null or empty palette gives null. GetBitmap and CopyToBitmap then leave the
            // bitmap's palette as it is.
            if (palette == null || palette.Colors.Count == 0)
                return null;

            ColorPalette convertedPalette;
            // The palette object is taken from a throwaway indexed bitmap. Entries beyond the WPF
            // palette's count keep the values that bitmap supplied.
            using (System.Drawing.Bitmap b = new System.Drawing.Bitmap(1, 1, System.Drawing.Imaging.PixelFormat.Format8bppIndexed))
            {
                convertedPalette = b.Palette;
            }
            for (int i = 0; i < palette.Colors.Count; i++)
            {
                convertedPalette.Entries[i] = ConvertColor(palette.Colors[i]);
            }
            return convertedPalette;
        }

        public static System.Windows.Media.Imaging.BitmapPalette ConvertPalette(ColorPalette palette)
        {
            if (palette == null || palette.Entries.Length == 0)
                return null;

            System.Collections.Generic.IList<System.Windows.Media.Color> colors = new List<System.Windows.Media.Color>();

            // Every entry is converted, including ones the source never set, so the WPF palette
            // has as many colours as Entries.
            foreach (System.Drawing.Color color in palette.Entries)
            {
                colors.Add(ConvertColor(color));
            }
            return new System.Windows.Media.Imaging.BitmapPalette(colors);
        }
    }
}
