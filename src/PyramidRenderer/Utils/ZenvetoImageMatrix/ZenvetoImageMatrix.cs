using System;
using System.Collections.Generic;
using System.Linq;
using PyramidRenderer.Types;
namespace PyramidRenderer.Utils.ZenvetoImageMatrix
{
    /// <summary>
    /// Holds at most one image per ZenvetoMatrixIndex. The row, column, plane and time-frame counts
    /// only grow in AddImage and reset only in Clear.
    /// </summary>
    public class ZenvetoImageMatrix
    {
        /// <summary>
        /// When no Guid is given, each matrix gets a fresh one.
        /// </summary>
        public ZenvetoImageMatrix(string name) : this(name, Guid.NewGuid())
        {
        }

        public List<ZenvetoMatrixChannel> Channels { get; } = new List<ZenvetoMatrixChannel>();

        private List<ZenvetoMatrixImage> images = new List<ZenvetoMatrixImage>();

        private int numRows, numColumns, numPlanes, numTimeFrames;

        public ZenvetoImageMatrix(string name, Guid guid)
        {
            Guid = guid;
            Name = name;
            Visible = true;
        }

        /// <summary>
        /// Resets the images and all four counts, but leaves Channels untouched.
        /// </summary>
        public void Clear()
        {
            images.Clear();
            numRows = 0;
            numColumns = 0;
            numPlanes = 0;
            numTimeFrames = 0;
        }

        public Guid Guid { get; }
        public string Name { get; }
        public bool Visible { get; set; }

        public Angle Rotation { get; set; }

        public Length TileWidth { get; set; }
        public Length TileHeight { get; set; }

        /// <summary>
        /// Width of the original tiles in pixels.
        /// </summary>
        public int TilePixelWidth { get; set; }
        /// <summary>
        /// Height of the original tiles in pixels.
        /// </summary>
        public int TilePixelHeight { get; set; }

        /// <summary>
        /// The number of rows in this matrix.
        /// </summary>
        public int NumRows { get { return numRows; } }
        /// <summary>
        /// The number of columns in this matrix.
        /// </summary>
        public int NumColumns { get { return numColumns; } }
        /// <summary>
        /// The number of planes in this matrix.
        /// </summary>
        public int NumPlanes { get { return numPlanes; } }
        /// <summary>
        /// The number of time frames in this matrix.
        /// </summary>
        public int NumTimeFrames { get { return numTimeFrames; } }

        /// <summary>
        /// All images in this matrix.
        /// </summary>
        public IReadOnlyList<ZenvetoMatrixImage> Images { get { return images.AsReadOnly(); } }

        /// <summary>
        /// Adds an image to this matrix.
        /// </summary>
        public void AddImage(ZenvetoMatrixImage image)
        {
            // Each count becomes the largest index seen plus 1. For example, a single image at row
            // 4 gives NumRows 5 even though rows 0–3 are empty. The channel index is not counted
            // here.
            if (image.Index.Row >= numRows)
                numRows = image.Index.Row + 1;
            if (image.Index.Column >= numColumns)
                numColumns = image.Index.Column + 1;
            if (image.Index.Plane >= numPlanes)
                numPlanes = image.Index.Plane + 1;
            if (image.Index.TimeFrame >= numTimeFrames)
                numTimeFrames = image.Index.TimeFrame + 1;

            // An image whose index already exists replaces the old one in the same list position,
            // which keeps indices unique.
            int index = images.FindIndex((ZenvetoMatrixImage i) => { return i.Index == image.Index; });
            if (index >= 0)
                images[index] = image;
            else
                images.Add(image);
        }

        /// <summary>
        /// Returns the image with the specified index.
        /// </summary>
        public ZenvetoMatrixImage GetImage(ZenvetoMatrixIndex index)
        {
            // Linear scan; returns null when no image has this index.
            return images.Where((ZenvetoMatrixImage i) => { return i.Index == index; }).FirstOrDefault();
        }
    }
}
