/*
 * Event data holding a pyramid level and an image rectangle.
 */
using System;
using System.Drawing;

namespace PyramidRenderer
{
    public class DetailCacheUpdatedEventArgs : EventArgs
    {
        public int Level { get; set; }
        public Rectangle ImageRectangle { get; set; }
    }
}
