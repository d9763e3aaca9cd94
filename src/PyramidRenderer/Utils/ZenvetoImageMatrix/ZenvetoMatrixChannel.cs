/*
 * Describes one channel of a ZenvetoImageMatrix: the matrix it belongs to, a name and guid fixed
 * at construction, and settable visibility, colour, pixel format, optional camera range bits and
 * an additive flag.
 */
using System;
using System.Windows.Media;

namespace PyramidRenderer.Utils.ZenvetoImageMatrix
{
    /// <summary>
    /// One of the channels in a <see cref="ZenvetoImageMatrix"/>.
    /// </summary>
    public class ZenvetoMatrixChannel
    {
        /// <summary>
        /// Gives the channel a new random guid. The other constructor lets a caller supply an
        /// existing one.
        /// </summary>
        public ZenvetoMatrixChannel(ZenvetoImageMatrix imageMatrix, string name) : this(imageMatrix, name, Guid.NewGuid())
        {
        }

        public ZenvetoMatrixChannel(ZenvetoImageMatrix imageMatrix, string name, Guid guid)
        {
            ImageMatrix = imageMatrix;
            Name = name;
            Guid = guid;
            // New channels start visible.
            Visible = true;
        }

        public ZenvetoImageMatrix ImageMatrix { get; }
        public Guid Guid { get; }
        public string Name { get; }
        public bool Visible { get; set; }
        public Color Color { get; set; }
        public PixelFormat PixelFormat { get; set; }
        public int? CameraRangeBits { get; set; }
        public bool IsAdditive { get; set; }
    }
}
