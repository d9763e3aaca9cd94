using PyramidRenderer.Types;
using System;
using System.Windows.Media;

namespace PyramidRenderer.Utils.ZenvetoImageMatrix
{
    /// <summary>
    /// An image in an <see cref="ZenvetoImageMatrix"/>.
    /// </summary>
    public class ZenvetoMatrixImage
    {
        /// <summary>
        /// The pixel transformation (e.g. to apply a tile overlap)
        /// </summary>
        public Matrix ImageTransform { get; } = Matrix.Identity;

        /// <summary>
        /// Gets a fresh Guid when none is given.
        /// </summary>
        public ZenvetoMatrixImage(ZenvetoImageMatrix imageMatrix) : this(imageMatrix, Guid.NewGuid())
        {
        }

        /// <summary>
        /// The constructor does not add the image to its matrix; AddImage must be called. Until
        /// Index is set, it is the all-zero default.
        /// </summary>
        public ZenvetoMatrixImage(ZenvetoImageMatrix imageMatrix, Guid guid)
        {
            ImageMatrix = imageMatrix;
            Guid = guid;
        }

        public ZenvetoImageMatrix ImageMatrix { get; }
        public Guid Guid { get; }
        /// <summary>
        /// AddImage uses this as the key and reads it once to grow the counts. Changing it
        /// afterwards does not update the matrix counts.
        /// </summary>
        public ZenvetoMatrixIndex Index { get; set; }
        public string ImageFilePath { get; set; }
        public ZenvetoPosition Position { get; set; }

        public DateTime AcquisitionTime { get; set; }

        /// <summary>
        /// Identifies images which are part of the same acquisition (e.g. the same Z series).
        /// </summary>
        public Guid AcquisitionContextGuid { get; set; }
    }
}
