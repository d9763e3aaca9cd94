/*
 * Colorizes a single-channel 8- or 16-bit bitmap on the CPU into a BGRA byte buffer. The
 * constructor fixes width, height and dpi and allocates the output; assigning Source copies the
 * source pixels into a byte or ushort array according to its bit depth. Run maps each pixel to a
 * color: saturated values can take SaturationColor and zero can become transparent. Other values
 * are windowed by PixelMin and PixelMax, optionally inverted and gamma corrected, then used to
 * scale either the color channels or the alpha of MainColor or of the first matching ColorMap.
 * GetOutputBitmapSource wraps the buffer as a WriteableBitmap.
 */
using System;
using System.Collections.Generic;
using PyramidRenderer.Various;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace PyramidRenderer.Shaders
{
    public class ChannelCorrelationShader2
    {
        public BitmapSource Source
        {
            get { return source; }
            set
            {
                if (this.source != value)
                {
                    this.source = value;
                    // Pixels are copied at assignment, so later changes to the bitmap are not
                    // seen; width and height come from the constructor, so the bitmap is expected
                    // to have those dimensions. Any format other than 8 or 16 bits per pixel
                    // throws NotSupportedException.
                    switch (Source.Format.BitsPerPixel)
                    {
                        case 8:
                            maxPixelValue = byte.MaxValue;
                            this.bit16 = false;
                            // Stride rounds bits up to whole bytes: a width of 101 at 8 bits gives
                            // (808 + 7) / 8 = 101 bytes per row.
                            this.sourceStride = (this.width * this.Source.Format.BitsPerPixel + 7) / 8;
                            this.sourceBytePixels = new byte[this.height * this.sourceStride];
                            Source.CopyPixels(sourceBytePixels, this.sourceStride, 0);
                            break;
                        case 16:
                            maxPixelValue = ushort.MaxValue;
                            this.bit16 = true;
                            this.sourceStride = (this.width * this.Source.Format.BitsPerPixel + 7) / 8;
                            this.sourceUshortPixels = new ushort[this.height * this.sourceStride];
                            Source.CopyPixels(sourceUshortPixels, this.sourceStride, 0);
                            break;
                        default:
                            throw new NotSupportedException(String.Format("BitDepth {0} is not supported.", Source.Format.BitsPerPixel));
                    }


                }
            }
        }

        public Color MainColor
        {
            get { return mainColor; }
            set
            {
                if (this.mainColor != value)
                {
                    this.mainColor = value;
                }
            }
        }

        /// <summary>
        /// PixelMin and PixelMax are on the normalized 0 to 1 scale produced by dividing by
        /// maxPixelValue, not in raw pixel units.
        /// </summary>
        public double PixelMin { get; set; } = 0;
        public double PixelMax { get; set; } = 1;
        public double Gamma { get; set; } = 1;

        public bool IsInverted
        {
            get { return isInverted; }
            set
            {
                if (this.isInverted != value)
                {
                    this.isInverted = value;
                }
            }
        }

        public bool ZeroIsTransparent
        {
            get { return zeroIsTransparent; }
            set
            {
                if (this.zeroIsTransparent != value)
                {
                    this.zeroIsTransparent = value;
                }
            }
        }

        public bool SaturationWarningEnabled
        {
            get; set;
        }

        public Color SaturationColor { get; set; } = Colors.Yellow;

        public bool IsAdditive { get; set; }

        public byte[] OutputPixels => targetPixels;

        private double maxPixelValue = 255;

        private Color mainColor = Colors.White;

        /// <summary>
        /// Color map ranges are compared against raw pixel values (0 to 255 or 0 to 65535), unlike
        /// PixelMin and PixelMax.
        /// </summary>
        public IList<ColorMap> ColorMaps { get; } = new List<ColorMap>();

        public ChannelCorrelationShader2(int width, int height, double dpiX, double dpiY)
        {
            this.IsAdditive = false;
            this.width = width;
            this.height = height;
            this.dpiX = dpiX;
            this.dpiY = dpiY;

            //
            // It will always be 32bppPBgra for the target, so the calculation can be done already here in constructor.
            //
            this.outputStride = (width * PixelFormats.Pbgra32.BitsPerPixel + 7) / 8;
            this.targetPixels = new byte[height * outputStride];
        }

        public void Run()
        {
            // Properties are read into locals once so the per-pixel loop does not go through
            // property getters.
            int targetBytes = targetPixels.Length;
            bool additive = IsAdditive;
            bool saturationWarningEnabled = SaturationWarningEnabled;
            Color saturationColor = SaturationColor;
            double minIntensity = PixelMin;
            double maxIntensity = PixelMax;
            double gamma = Gamma;
            byte currentMainColorAlphaValue = mainColor.A;
            byte mainColorRedValue = mainColor.R;
            byte mainColorBlueValue = mainColor.B;
            byte mainColorGreenValue = mainColor.G;

            byte alphaValue = 255;
            byte redValue = 0;
            byte blueValue = 0;
            byte greenValue = 0;
            bool isSolidChannel = false;

            // Walks the output four bytes at a time; i / 4 is the pixel index used to read the
            // matching source element.
            for (int i = 0; i < targetBytes; i += 4)
            {
                alphaValue = currentMainColorAlphaValue;
                redValue = mainColorRedValue;
                blueValue = mainColorBlueValue;
                greenValue = mainColorGreenValue;
                isSolidChannel = false;

                ushort pixel;
                double pixelVal;
                if (bit16)
                {
                    pixel = sourceUshortPixels[i / 4];
                    pixelVal = (pixel / maxPixelValue);
                }
                else
                {
                    pixel = sourceBytePixels[i / 4];
                    pixelVal = (pixel / maxPixelValue);
                }


                // The order of the checks matters: the saturation warning wins over transparency,
                // and both skip the intensity mapping. Only the maximum value (255 or 65535)
                // normalizes to 1, so only that value triggers the warning.
                if (saturationWarningEnabled && pixelVal >= 1)
                {
                    alphaValue = saturationColor.A;
                    redValue = saturationColor.R;
                    greenValue = saturationColor.G;
                    blueValue = saturationColor.B;
                }
                else if (zeroIsTransparent && pixelVal <= 0)
                {
                    // Only alpha is cleared; the color channels keep the main color values.
                    alphaValue = 0;
                }
                else
                {
                    // Example: a 16-bit value of 32768 gives pixelVal of about 0.5; with PixelMin
                    // 0.25 and PixelMax 0.75 the intensity is 0.5, and with Gamma 2 it becomes
                    // 0.25.
                    double intensity = (pixelVal - minIntensity) / (maxIntensity - minIntensity);

                    if (intensity < 0)
                    {
                        intensity = 0;
                    }
                    else if (intensity > 1)
                    {
                        intensity = 1;
                    }

                    // Inversion happens after clamping and before gamma, so gamma bends the
                    // inverted ramp.
                    if (isInverted)
                    {
                        intensity = 1 - intensity;
                    }

                    if (gamma != 1)
                    {
                        intensity = System.Math.Pow(intensity, gamma);
                    }

                    //
                    // Apply ColorMaps overriding the whole channel. Only the first matching one is considered.
                    //
                    foreach (ColorMap cm in ColorMaps)
                    {
                        // A color map replaces the main color and alpha; when it is solid, the
                        // intensity scaling below is skipped and its color is written unchanged.
                        if (pixel >= cm.UserMinPixelIntensity && pixel <= cm.UserMaxPixelIntensity)
                        {
                            redValue = cm.Color.R;
                            blueValue = cm.Color.B;
                            greenValue = cm.Color.G;
                            alphaValue = cm.Color.A;
                            isSolidChannel = cm.IsSolid;
                            break;
                        }
                    }

                    // Additive mode keeps the color and encodes intensity in alpha; otherwise
                    // alpha stays and each channel is scaled, for example a red of 200 at
                    // intensity 0.25 gives (byte)(50 + 0.5) = 50.
                    if (!isSolidChannel)
                    {
                        if (additive)
                        {
                            alphaValue = (byte)(255d * intensity + 0.5f);
                        }
                        else
                        {
                            blueValue = (byte)(blueValue * intensity + 0.5f);
                            greenValue = (byte)(greenValue * intensity + 0.5f);
                            redValue = (byte)(redValue * intensity + 0.5f);
                        }
                    }
                }

                // Bytes are written in B, G, R, A order to match the Pbgra32 layout used by the
                // output bitmap.
                targetPixels[i] = blueValue;
                targetPixels[i + 1] = greenValue;
                targetPixels[i + 2] = redValue;
                targetPixels[i + 3] = alphaValue;
            }
        }

        /// <summary>
        /// Builds a new bitmap on each call from the current buffer, using the source's dimensions
        /// and dpi.
        /// </summary>
        internal BitmapSource GetOutputBitmapSource()
        {
            var sourceRect = new Int32Rect(0, 0, this.width, this.height);
            var bm = new WriteableBitmap(this.width,
                                         this.height,
                                         this.dpiX,
                                         this.dpiY,
                                         PixelFormats.Pbgra32,
                                         null);

            bm.WritePixels(sourceRect, targetPixels, outputStride, 0);

            return bm;
        }

        private bool bit16;
        private int sourceStride;
        private byte[] sourceBytePixels;
        private ushort[] sourceUshortPixels;
        private BitmapSource source;
        private bool isInverted;
        private bool zeroIsTransparent;

        //
        // Width and height of the original source bitmap.
        //
        private int width;
        private int height;
        private int outputStride;
        private byte[] targetPixels;
        private double dpiX; // original bitmap dpiX
        private double dpiY; // original bitmap dpiY
    }
}
