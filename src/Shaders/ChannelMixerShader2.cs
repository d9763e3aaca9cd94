/*
 * Composites several Pbgra32 layers of equal size into one output buffer on the CPU.
 * ChannelMixerSource carries one layer's bytes plus its blend mode and opacity. Run reorders the
 * layers, clears the output, then blends each layer into it pixel by pixel through pointers.
 * Additive layers add their color, and each normal layer is placed beneath what has already been
 * composited. GetOutputBitmapSource turns the result into a bitmap.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace PyramidRenderer.Shaders
{
    public class ChannelMixerSource
    {
        public byte[] SourcePixels { get; set; }
        public bool Additive { get; set; }
        public bool IsVisible { get; set; }
        public double Opacity { get; set; }
    }

    public class ChannelMixerShader2
    {
        public byte[] OutputPixels => outputPixels;
        public int Stride => this.stride;

        private int width;
        private int height;
        private int stride;
        private byte[] outputPixels;
        private byte[] sourcePixels;
        private double dpiX = 96;
        private double dpiY = 96;
        private const double WPF_DPI_X = 96d;
        private const double WPF_DPI_Y = 96d;

        /// <summary>
        /// If set to True, the resulting alpha is forced to max (255) wherever an additive layer is applied.
        /// </summary>
        private readonly bool useTrueAdditiveOpaqueBlending;

        public ChannelMixerShader2(int width, int height, double dpiX, double dpiY, bool useTrueAdditiveOpaqueBlending = false)
        {

            this.height = height;
            this.width = width;
            this.dpiX = dpiX;
            this.dpiY = dpiY;

            var pixelFormat = PixelFormats.Pbgra32;
            // Pbgra32 uses 32 bits per pixel, so a width of 100 gives a stride of 400 bytes.
            this.stride = (width * pixelFormat.BitsPerPixel + 7) / 8;
            this.outputPixels = new byte[height * stride];
            this.useTrueAdditiveOpaqueBlending = useTrueAdditiveOpaqueBlending;
        }

        internal BitmapSource GetOutputBitmapSource()
        {
            return BitmapSource.Create(width, height, WPF_DPI_X, WPF_DPI_Y, PixelFormats.Pbgra32, null, outputPixels, stride);
        }

        /// <summary>
        /// Blends the sources into OutputPixels.
        /// </summary>
        /// <param name="sources"></param>
        /// <param name="additiveOpacity">-1 Means alpha of the additive channel is preserved, 0-1 means additive alpha of channel + its opacity is clamped to that value. </param>
        public unsafe void Run(IList<ChannelMixerSource> sources, double additiveOpacity)
        {
            // An empty list is rejected here; a null list throws when Count is read.
            if (sources.Count == 0)
            {
                throw new Exception("Shader must have at least one source assigned.");
            }

            // Sorting puts every additive layer before the normal ones and reverses the normal
            // ones, so with normal inputs A, B, C the blend order is C, B, A.
            IList<ChannelMixerSource> sortedSources = SortSources(sources);

            int len = this.outputPixels.Length;

            // The output is cleared so the first layer blends against fully transparent black.
            for (int i = 0; i < len; i++)
            {
                this.outputPixels[i] = 0;
            }

            bool previousLayerWasAdditive = false;
            bool layerIsAdditive = false;
            bool followsAdditiveLayer = false;

            double fgAlpha = 1;
            double fgR = 0, fgG = 0, fgB = 0;

            double bgAlpha = 1;
            double bgR = 0, bgG = 0, bgB = 0;

            double additiveSourceLayerOpacity = 0;
            double finalAlpha = 0;

            for (int idx = 0; idx < sortedSources.Count; idx++)
            {
                ChannelMixerSource src = sortedSources[idx];

                this.sourcePixels = src.SourcePixels;
                layerIsAdditive = src.Additive;
                additiveSourceLayerOpacity = src.Opacity;
                // Only the first normal layer directly after an additive one qualifies, and only
                // when additiveOpacity is 0 or more; the -1 passed by the one-argument overload
                // turns this off.
                followsAdditiveLayer = previousLayerWasAdditive && !layerIsAdditive && additiveOpacity >= 0;

                // Pins both arrays for pointer access; each source must hold at least as many
                // bytes as the output, since it is read using the output's length.
                fixed (byte* sp = &sourcePixels[0], tp = &this.outputPixels[0])
                {
                    for (int i = 0; i < len; i += sizeof(Pbgra32Pixel))
                    {
                        Pbgra32Pixel* ps = (Pbgra32Pixel*)&sp[i];
                        Pbgra32Pixel* pt = (Pbgra32Pixel*)&tp[i];

                        bgAlpha = (*pt).Alpha / 255d;

                        bgR = (*pt).Red / 255d;
                        bgB = (*pt).Blue / 255d;
                        bgG = (*pt).Green / 255d;

                        // Layer opacity scales the source alpha, for example alpha 255 at Opacity
                        // 0.5 gives 0.5.
                        fgAlpha = (*ps).Alpha / 255d * additiveSourceLayerOpacity;

                        fgR = (*ps).Red / 255d;
                        fgB = (*ps).Blue / 255d;
                        fgG = (*ps).Green / 255d;

                        if (followsAdditiveLayer)
                        {
                            //
                            // The first non-additive layer following an additive layer uses additiveOpacity as its background alpha.
                            //
                            bgAlpha = additiveOpacity;
                        }

                        // Over-alpha: a foreground alpha of 0.5 on a background alpha of 0.5 gives
                        // 0.5 + 0.5 * 0.5 = 0.75.
                        finalAlpha = fgAlpha + bgAlpha * (1 - fgAlpha);

                        if (finalAlpha > 0)
                        {
                            if (layerIsAdditive)
                            {
                                // Additive layers add their color weighted by their alpha; for
                                // example a background red of 0.6 plus 0.8 at alpha 0.5 gives 1.0.
                                // The sum can exceed 1 and is clamped below.
                                bgR += (fgR * fgAlpha);
                                bgB += (fgB * fgAlpha);
                                bgG += (fgG * fgAlpha);
                                if (this.useTrueAdditiveOpaqueBlending)
                                {
                                    //
                                    // Set the resulting alpha to max whenever an additive layer is applied.
                                    //
                                    finalAlpha = 1;
                                }
                            }
                            else
                            {
                                // The existing output stays in front and the new layer shows only
                                // through its transparency. Combined with the reversed order, the
                                // last normal input ends up on top: C is written first, then B and
                                // A go underneath.
                                bgR = ((fgR * fgAlpha * (1 - bgAlpha) + bgR * bgAlpha)) / finalAlpha;
                                bgG = ((fgG * fgAlpha * (1 - bgAlpha) + bgG * bgAlpha)) / finalAlpha;
                                bgB = ((fgB * fgAlpha * (1 - bgAlpha) + bgB * bgAlpha)) / finalAlpha;
                            }

                            bgAlpha = finalAlpha;

                            //
                            // Clamp the colors to 1 before converting the value back to byte.
                            //
                            if (bgR > 1)
                            {
                                bgR = 1;
                            }
                            if (bgG > 1)
                            {
                                bgG = 1;
                            }
                            if (bgB > 1)
                            {
                                bgB = 1;
                            }
                        }
                        else
                        {
                            // Fully transparent pixels are reset to zero so no color survives
                            // without alpha.
                            bgAlpha = 0;
                            bgR = 0;
                            bgG = 0;
                            bgB = 0;
                        }

                        (*pt).Blue = (byte)(bgB * 255d + 0.5);
                        (*pt).Green = (byte)(bgG * 255d + 0.5);
                        (*pt).Red = (byte)(bgR * 255d + 0.5);
                        (*pt).Alpha = (byte)(bgAlpha * 255d + 0.5);
                    }
                }

                // Records this layer's mode so the next iteration can detect the switch from
                // additive to normal.
                previousLayerWasAdditive = src.Additive;
            }
        }

        /// <summary>
        /// Where keeps input order, so additive sources stay in the order they were given.
        /// </summary>
        private IList<ChannelMixerSource> SortSources(IList<ChannelMixerSource> sources)
        {
            List<ChannelMixerSource> sorted = new List<ChannelMixerSource>(sources.Count);

            //
            // Additive sources come first, followed by the non-additive ones in reverse order.
            //
            sorted.AddRange(sources.Where(s => s.Additive));
            sorted.AddRange(sources.Where(s => !s.Additive).Reverse());

            return sorted;
        }

        /// <summary>
        /// Passes -1 so the alpha of additive layers is kept and no fixed background alpha is
        /// applied.
        /// </summary>
        public void Run(IList<ChannelMixerSource> sources)
        {
            this.Run(sources, -1);
        }
    }
}
