/*
 * Maps points and rectangles linearly from a source rectangle onto a destination rectangle,
 * rounding to whole pixels.
 */
using System;
using System.Drawing;

namespace PyramidRenderer
{
    public class Scale
    {
        Rectangle source;
        Rectangle dest;
        public Scale(Rectangle source, Rectangle dest)
        {
            this.source = source;
            this.dest = dest;
        }

        /// <summary>
        /// Offset from the source origin, times the dest/source ratio, plus the dest origin; source
        /// (0,0,100,100) to dest (10,10,50,50) maps (40,20) to (30,20).
        /// </summary>
        public Point SourceToDestination(Point pt)
        {
            return new Point
            (
                (int)Math.Round((double)(pt.X - source.X) * dest.Width / source.Width + dest.X),
                (int)Math.Round((double)(pt.Y - source.Y) * dest.Height / source.Height + dest.Y)
            );
        }
        public Rectangle SourceToDestination(Rectangle rect)
        {
            Point topLeft = SourceToDestination(rect.Location);
            // Maps both corners and rebuilds the size from them, so rectangles sharing an edge
            // still share it after rounding.
            Point bottomRight = SourceToDestination(rect.Location + rect.Size);
            return new Rectangle(topLeft, new Size(bottomRight.X - topLeft.X, bottomRight.Y - topLeft.Y));
        }
        /// <summary>
        /// Uses only the horizontal ratio.
        /// </summary>
        public double SizeScale { get { return (double)dest.Width / source.Width; } }
    }
}
