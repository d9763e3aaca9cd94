/*
 * Holds a grid of Leica image tiles, each described by a LeicaMatrixImage with X, Y, Z, channel
 * and time indices, together with the channel names and colours and a stage position. Callers fill
 * the lists directly. The query methods each scan Images in a straight line: GetMaxX and GetMaxY
 * return the largest index present, while GetMaxZ, GetMaxT and GetMaxC return how many distinct
 * values occur among the images that match the given coordinates.
 */
using PyramidRenderer.Types;
using System.Collections.Generic;
using System.Windows.Media;

namespace PyramidRenderer.Utils.LeicaImageMatrix
{
    public class LeicaImageMatrix
    {
        public Position StagePosition { get; set; }

        public List<string> ChannelNames { get; } = new List<string>();
        public List<Color> ChannelColors { get; } = new List<Color>();
        public List<LeicaMatrixImage> Images { get; } = new List<LeicaMatrixImage>();
        public List<LeicaMatrixImage> IndexedImages { get; } = new List<LeicaMatrixImage>();

        /// <summary>
        /// Returns a count of distinct Z indices, not the highest one: for matching images with
        /// ZIndex 0, 2, 2 the list ends as {0, 2} and the result is 2. If no image matches, the
        /// result is 0.
        /// </summary>
        public int GetMaxZ(int xIndex, int yIndex, int cIndex, int tIndex)
        {
            List<LeicaMatrixImage> zImages = Images.FindAll((LeicaMatrixImage image) => { return image.XIndex == xIndex && image.YIndex == yIndex && image.CIndex == cIndex && image.TIndex == tIndex; });
            List<int> indices = new List<int>();
            foreach (LeicaMatrixImage image in zImages)
            {
                if (!indices.Contains(image.ZIndex))
                {
                    indices.Add(image.ZIndex);
                }
            }
            return indices.Count;
        }

        /// <summary>
        /// Unlike GetMaxZ, GetMaxT and GetMaxC, this returns the largest XIndex itself, so a grid
        /// with columns 0..3 yields 3, not 4. An empty Images list, or one with only negative
        /// indices, yields 0.
        /// </summary>
        public int GetMaxX()
        {
            int result = 0;
            foreach (LeicaMatrixImage image in Images)
            {
                if (image.XIndex > result)
                {
                    result = image.XIndex;
                }
            }
            return result;
        }

        public int GetMaxY()
        {
            int result = 0;
            foreach (LeicaMatrixImage image in Images)
            {
                if (image.YIndex > result)
                {
                    result = image.YIndex;
                }
            }
            return result;
        }

        /// <summary>
        /// Counts the distinct TIndex values among images at the given X, Y and channel, across
        /// every Z. For example, time indices 0, 0, 1 give 2.
        /// </summary>
        public int GetMaxT(int xIndex, int yIndex, int cIndex)
        {
            List<LeicaMatrixImage> foundImages = Images.FindAll((LeicaMatrixImage image) => { return image.XIndex == xIndex && image.YIndex == yIndex && image.CIndex == cIndex; });
            List<int> indices = new List<int>();
            foreach (LeicaMatrixImage image in foundImages)
            {
                if (!indices.Contains(image.TIndex))
                {
                    indices.Add(image.TIndex);
                }
            }
            return indices.Count;
        }

        /// <summary>
        /// Counts the distinct CIndex values among images at the given X and Y, across every Z and
        /// time point.
        /// </summary>
        public int GetMaxC(int xIndex, int yIndex)
        {
            List<LeicaMatrixImage> foundImages = Images.FindAll((LeicaMatrixImage image) => { return image.XIndex == xIndex && image.YIndex == yIndex; });
            List<int> indices = new List<int>();
            foreach (LeicaMatrixImage image in foundImages)
            {
                if (!indices.Contains(image.CIndex))
                {
                    indices.Add(image.CIndex);
                }
            }
            return indices.Count;
        }
    }

    /// <summary>
    /// One tile of the matrix: its file path, fixed at construction, plus grid indices, physical
    /// and pixel size, pixel format, transform and stage position, all set by the caller.
    /// </summary>
    public class LeicaMatrixImage
    {
        public LeicaMatrixImage(string imageFile)
        {
            ImageFile = imageFile;
        }

        public string ImageFile { get; }

        public int XIndex { get; set; }
        public int YIndex { get; set; }
        public int ZIndex { get; set; }
        public int CIndex { get; set; }
        public int TIndex { get; set; }

        public Length Width { get; set; }
        public Length Height { get; set; }
        public int PixelWidth { get; set; }
        public int PixelHeight { get; set; }

        public PixelFormat PixelFormat { get; set; }

        /// <summary>
        /// Starts as the identity matrix, so a tile with no transform assigned is placed unchanged.
        /// </summary>
        public Matrix ImageTransform { get; set; } = Matrix.Identity;

        public Position StagePosition { get; set; }
    }
}
