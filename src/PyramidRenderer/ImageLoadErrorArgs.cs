/*
 * Event data pairing an exception with a tile's level, column and row.
 */
using System;

namespace PyramidRenderer
{
    public class ImageLoadErrorArgs : EventArgs
    {
        public Exception Exception { get; set; }
        public int Level { get; set; }
        public int Column { get; set; }
        public int Row { get; set; }
    }
}
