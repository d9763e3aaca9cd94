/*
 * Extension methods for a LibTiff.Classic Tiff that read and write common tags as plain ints or
 * enums. Derived values such as tile counts, row stride and a WPF pixel format are computed from
 * those tags. SetPixelFormat is the inverse of PixelFormat for the six supported formats: it sets
 * samples per pixel, bits per sample and the photometric tag together, so a format written with it
 * reads back the same.
 */
using BitMiracle.LibTiff.Classic;
using System;
using System.Windows.Media;

namespace PyramidRenderer.Utils
{
    /// <summary>
    /// Some extensions for <see cref="Tiff"/> class
    /// </summary>
    public static class TiffExtensions
    {
        public static int BitsPerSample(this Tiff image)
        {
            // Takes the first value of the field. Unlike Compression, this and the other getters
            // do no null check before indexing.
            return image.GetField(TiffTag.BITSPERSAMPLE)[0].ToInt();
        }

        public static void SetBitsPerSample(this Tiff image, int bitsPerSample)
        {
            image.SetField(TiffTag.BITSPERSAMPLE, bitsPerSample);
        }

        public static int SamplesPerPixel(this Tiff image)
        {
            return image.GetField(TiffTag.SAMPLESPERPIXEL)[0].ToInt();
        }

        public static void SetSamplesPerPixel(this Tiff image, int samplesPerPixel)
        {
            image.SetField(TiffTag.SAMPLESPERPIXEL, samplesPerPixel);
        }

        public static int Width(this Tiff image)
        {
            return image.GetField(TiffTag.IMAGEWIDTH)[0].ToInt();
        }

        public static void SetWidth(this Tiff image, int width)
        {
            image.SetField(TiffTag.IMAGEWIDTH, width);
        }

        public static int Height(this Tiff image)
        {
            return image.GetField(TiffTag.IMAGELENGTH)[0].ToInt();
        }

        public static void SetHeight(this Tiff image, int height)
        {
            image.SetField(TiffTag.IMAGELENGTH, height);
        }

        public static int TileWidth(this Tiff image)
        {
            return image.GetField(TiffTag.TILEWIDTH)[0].ToInt();
        }

        public static void SetTileWidth(this Tiff image, int tileWidth)
        {
            image.SetField(TiffTag.TILEWIDTH, tileWidth);
        }

        public static int TileHeight(this Tiff image)
        {
            return image.GetField(TiffTag.TILELENGTH)[0].ToInt();
        }

        public static void SetTileHeight(this Tiff image, int tileHeight)
        {
            image.SetField(TiffTag.TILELENGTH, tileHeight);
        }

        /// <summary>
        /// Falls back to NONE when GetField returns null, so an image without a compression tag is
        /// treated as uncompressed.
        /// </summary>
        public static Compression Compression(this Tiff image)
        {
            var fieldValues = image.GetField(TiffTag.COMPRESSION);
            if (fieldValues != null)
            {
                return (Compression)fieldValues[0].ToInt();
            }

            return BitMiracle.LibTiff.Classic.Compression.NONE;
        }

        public static void SetCompression(this Tiff image, Compression compression)
        {
            image.SetField(TiffTag.COMPRESSION, compression);
        }

        public static int RowsPerStrip(this Tiff image)
        {
            return image.GetField(TiffTag.ROWSPERSTRIP)[0].ToInt();
        }

        public static void SetRowsPerStrip(this Tiff image, int rowsPerStrip)
        {
            image.SetField(TiffTag.ROWSPERSTRIP, rowsPerStrip);
        }

        public static int HorizontalResolution(this Tiff image)
        {
            // Returns the first field value converted by ToInt, so any fractional part of the
            // resolution is not kept.
            return image.GetField(TiffTag.XRESOLUTION)[0].ToInt();
        }

        public static void SetHorizontalResolution(this Tiff image, int resolution)
        {
            image.SetField(TiffTag.XRESOLUTION, resolution);
        }

        public static int VerticalResolution(this Tiff image)
        {
            return image.GetField(TiffTag.YRESOLUTION)[0].ToInt();
        }

        public static void SetVerticalResolution(this Tiff image, int resolution)
        {
            image.SetField(TiffTag.YRESOLUTION, resolution);
        }

        public static int TileColumns(this Tiff image)
        {
            // Ceiling division: a width of 1000 with 256-pixel tiles gives (1000 + 255) / 256 = 4
            // columns, the last one partly filled.
            return (image.Width() + (image.TileWidth() - 1)) / image.TileWidth();
        }

        public static int TileRows(this Tiff image)
        {
            // Derives rows from the total tile count. For example, 12 tiles in 4 columns give 3
            // rows. Integer division drops any remainder.
            return image.NumberOfTiles() / image.TileColumns();
        }

        public static int Stride(this Tiff image)
        {
            // Bytes per row, with the multiplication done before dividing by 8. For example, 1000
            // wide, 3 samples and 16 bits give 1000 * 3 * 16 / 8 = 6000.
            return image.Width() * image.SamplesPerPixel() * image.BitsPerSample() / 8;
        }

        /// <summary>
        /// Supports only 1, 3 or 4 samples at 8 or 16 bits: grey, RGB, and four-sample formats
        /// mapped to Bgra32 or Rgba64. Any other combination throws NotSupportedException.
        /// </summary>
        public static PixelFormat PixelFormat(this Tiff image)
        {
            var samplesPerPixel = image.SamplesPerPixel();
            var bitsPerSample = image.BitsPerSample();
            if (samplesPerPixel == 1)
            {
                if (bitsPerSample == 8)
                {
                    return PixelFormats.Gray8;
                }
                else if (bitsPerSample == 16)
                {
                    return PixelFormats.Gray16;
                }
            }
            else if (samplesPerPixel == 3)
            {
                if (bitsPerSample == 8)
                {
                    return PixelFormats.Rgb24;
                }
                else if (bitsPerSample == 16)
                {
                    return PixelFormats.Rgb48;
                }
            }
            else if (samplesPerPixel == 4)
            {
                if (bitsPerSample == 8)
                {
                    return PixelFormats.Bgra32;
                }
                else if (bitsPerSample == 16)
                {
                    return PixelFormats.Rgba64;
                }
            }

            throw new NotSupportedException();
        }

        /// <summary>
        /// Four-sample formats are written with RGB photometric, the same value as three-sample
        /// ones. The sample count alone tells them apart when PixelFormat reads them back.
        /// </summary>
        public static void SetPixelFormat(this Tiff image, PixelFormat pixelFormat)
        {
            if (pixelFormat == PixelFormats.Gray8)
            {
                image.SetSamplesPerPixel(1);
                image.SetBitsPerSample(8);
                image.SetField(TiffTag.PHOTOMETRIC, Photometric.MINISBLACK);
            }
            else if (pixelFormat == PixelFormats.Gray16)
            {
                image.SetSamplesPerPixel(1);
                image.SetBitsPerSample(16);
                image.SetField(TiffTag.PHOTOMETRIC, Photometric.MINISBLACK);
            }
            else if (pixelFormat == PixelFormats.Rgb24)
            {
                image.SetSamplesPerPixel(3);
                image.SetBitsPerSample(8);
                image.SetField(TiffTag.PHOTOMETRIC, Photometric.RGB);
            }
            else if (pixelFormat == PixelFormats.Rgb48)
            {
                image.SetSamplesPerPixel(3);
                image.SetBitsPerSample(16);
                image.SetField(TiffTag.PHOTOMETRIC, Photometric.RGB);
            }
            else if (pixelFormat == PixelFormats.Bgra32)
            {
                image.SetSamplesPerPixel(4);
                image.SetBitsPerSample(8);
                image.SetField(TiffTag.PHOTOMETRIC, Photometric.RGB);
            }
            else if (pixelFormat == PixelFormats.Rgba64)
            {
                image.SetSamplesPerPixel(4);
                image.SetBitsPerSample(16);
                image.SetField(TiffTag.PHOTOMETRIC, Photometric.RGB);
            }
            else
            {
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Reads raw bytes for an uncompressed strip and decoded bytes otherwise. The allowed size
        /// is the space left in the buffer after offset, and the returned value is whatever the
        /// library read call returns.
        /// </summary>
        public static int ReadStrip(this Tiff image, int stripNumber, byte[] buffer, int offset)
        {
            if (image.Compression() == BitMiracle.LibTiff.Classic.Compression.NONE)
                return image.ReadRawStrip(stripNumber, buffer, offset, buffer.Length - offset);
            return image.ReadEncodedStrip(stripNumber, buffer, offset, buffer.Length - offset);
        }
    }
}
