/*
 * Event data carrying an image with the level, column and row locating it.
 */
using System;
using System.Drawing;

namespace PyramidRenderer
{
    public class ImageLoadedEventArgs : EventArgs
    {
        public Image Image { get; set; }
        public int Level { get; set; }
        public int Column { get; set; }
        public int Row { get; set; }
    }
}
