/*
 * Bundles a bitmap with its original pixel depth and the ChannelParameters that describe how to
 * blend it; all three are set once in the constructor.
 */
using System.Drawing;

namespace PyramidRenderer.Various
{
    public class ImageToBlend
    {
        public Bitmap Image { get; private set; }

        public int OriginalPixelDepth { get; private set; }

        public ChannelParameters BlendParameters { get; private set; }

        public ImageToBlend(Bitmap image, int originalPixelDepth, ChannelParameters blendParameters)
        {
            Image = image;
            this.BlendParameters = blendParameters;
            OriginalPixelDepth = originalPixelDepth;
        }
    }
}
