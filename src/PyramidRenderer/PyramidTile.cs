/*
 * Models one tile of a multi-level image pyramid. The tile's bitmaps are stored and fetched
 * through an ITileImageProvider keyed by level, column and row. The tile object itself holds only
 * its coordinates, its region in image coordinates and a matrix from image coordinates to its own
 * pixels. Level numbers grow toward maxLevel, where tile pixels match image coordinates, and each
 * tile splits into step by step children one level deeper. Children are built fresh on every
 * access, and most recursive methods dispose each child right after visiting it. Writes land at
 * the deepest requested level and parents are rebuilt by downscaling their children, reads copy
 * from that level, and painting hands regions it could not draw back up to a cached coarser
 * ancestor.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Media.Imaging;

using Fei.Common.Cache;

using Int32Rect = System.Windows.Int32Rect;
using PixelFormat = System.Windows.Media.PixelFormat;
using ScaleTransform = System.Windows.Media.ScaleTransform;

namespace PyramidRenderer
{
    /// <summary>
    /// Represents a pyramid tile
    /// </summary>
    [DebuggerDisplay("Level = {Level}Row = {Row} Column = {Column}")]
    internal sealed class PyramidTile : IDisposable
    {
        /// <summary>
        /// Shared drawing attributes, configured once in the static constructor.
        /// </summary>
        private static readonly ImageAttributes DrawAttributes;
        private int level;
        private int column;
        private int row;
        /// <summary>
        /// Deepest pyramid level. A tile at this level gets no children and a drawMatrix scale of
        /// 1, so its pixels coincide with image coordinates offset by imageRegion's origin.
        /// </summary>
        private int maxLevel;
        private Size wholeImageSize;
        private Size tileSize;
        /// <summary>
        /// Number of child columns and child rows per tile, so a tile has pyramidStep * pyramidStep
        /// children.
        /// </summary>
        private int pyramidStep;
        /// <summary>
        /// Area covered by the tile in image coordinates, which are the pixel grid of maxLevel; set
        /// in the constructor and in UpdateTileParameters.
        /// </summary>
        private Rectangle imageRegion;
        /// <summary>
        /// Maps image coordinates to this tile's pixel coordinates. Every TransformPoints call on
        /// it runs under lock(drawMatrix), and Dispose releases it.
        /// </summary>
        private Matrix drawMatrix;       
        /// <summary>
        /// Bitmap store shared with every child this tile creates; the tile never disposes it.
        /// </summary>
        private readonly ITileImageProvider imageProvider;

        static PyramidTile()
        {
            DrawAttributes = new ImageAttributes();
            // Clamp mode stops GDI+ from repeating the image beyond its edges when these
            // attributes are used for drawing.
            DrawAttributes.SetWrapMode(WrapMode.Clamp);
        }

        // Properties

        /// <summary>
        /// Gets tile level
        /// </summary>
        public int Level
        {
            get
            {
                return level;
            }
        }

        /// <summary>
        /// Gets tile row
        /// </summary>
        public int Row
        {
            get
            {
                return row;
            }
        }

        /// <summary>
        /// Gets tile column
        /// </summary>
        public int Column
        {
            get
            {
                return column;
            }
        }

        /// <summary>
        /// Gets image region
        /// </summary>
        public Rectangle ImageRegion
        {
            get
            {
                return imageRegion;
            }
        }

        /// <summary>
        /// Builds new child tiles on every access, at level + 1 with columns column * pyramidStep +
        /// i and rows row * pyramidStep + j, listed column by column. Each child allocates its own
        /// drawMatrix, so callers must Dispose them. Example: step 2 and the tile (level 1, column
        /// 3, row 1) give the children (2,6,2), (2,6,3), (2,7,2) and (2,7,3).
        /// </summary>
        private List<PyramidTile> Children
        {
            get
            {
                List<PyramidTile> result = new List<PyramidTile>();

                // Compares with the field maxLevel, not with the maxLevel arguments of the public
                // methods, so a tile at the field's deepest level returns an empty list whatever
                // limit a caller passes.
                if (level != maxLevel)
                {
                    for (int i = 0; i < pyramidStep; ++i)
                    {
                        for (int j = 0; j < pyramidStep; ++j)
                        {
                            PyramidTile child = new PyramidTile(level + 1, column * pyramidStep + i, row * pyramidStep + j, maxLevel, pyramidStep, wholeImageSize, tileSize, imageProvider);
                            result.Add(child);
                        }
                    }
                }

                return result;
            }
        }

        // Public methods
        public PyramidTile(int level, int column, int row, int maxLevel, int step, Size wholeImageSize, Size tileSize,
            ITileImageProvider imageProvider)
        {
            // Stores the position and the pyramid shape; of everything here, the tile owns only
            // the drawMatrix it creates below.
            this.level = level;
            this.column = column;
            this.row = row;
            this.wholeImageSize = wholeImageSize;
            this.tileSize = tileSize;
            this.pyramidStep = step;
            this.imageProvider = imageProvider;
            this.maxLevel = maxLevel;

            // scale is the size of one tile pixel measured in image pixels, inverted:
            // (1/step)^(maxLevel - level). Example: step 2, maxLevel 3 and level 1 give 0.25, so
            // each tile pixel stands for 4 image pixels per side.
            float scale = (float)Math.Pow(1.0 / step, maxLevel - level);
            imageRegion = new Rectangle(column * tileSize.Width, row * tileSize.Height, tileSize.Width,
                tileSize.Height);
            // Dividing by scale enlarges the tile's own pixel rectangle into image coordinates.
            // Continuing the example with 256x256 tiles at column 1, row 0, the rectangle
            // (256,0,256,256) becomes (1024,0,1024,1024).
            imageRegion.X = Convert.ToInt32(imageRegion.X / scale);
            imageRegion.Y = Convert.ToInt32(imageRegion.Y / scale);
            imageRegion.Width = Convert.ToInt32(imageRegion.Width / scale);
            imageRegion.Height = Convert.ToInt32(imageRegion.Height / scale);
            drawMatrix = new Matrix();
            drawMatrix.Scale(scale, scale);
            // Prepend makes the translation act first, so an image point p maps to (p - region
            // origin) * scale. Example: image point (1536,512), region origin (1024,0) and scale
            // 0.25 give tile pixel (128,128).
            drawMatrix.Translate(-imageRegion.X, -imageRegion.Y, MatrixOrder.Prepend);
        }

        /// <summary>
        /// Recomputes the coordinates, imageRegion and drawMatrix with the constructor's formulas.
        /// The tileSize, imageProvider, pyramidStep and maxLevel fields keep their values, and the
        /// step and maxLevel arguments feed only the scale.
        /// </summary>
        private void UpdateTileParameters(int level, int column, int row, int maxLevel, int step, Size wholeImageSize)
        {
            this.level = level;
            this.column = column;
            this.row = row;
            this.wholeImageSize = wholeImageSize;

            float scale = (float)Math.Pow(1.0 / step, maxLevel - level);
            imageRegion = new Rectangle(column * tileSize.Width, row * tileSize.Height, tileSize.Width,
                tileSize.Height);
            imageRegion.X = Convert.ToInt32(imageRegion.X / scale);
            imageRegion.Y = Convert.ToInt32(imageRegion.Y / scale);
            imageRegion.Width = Convert.ToInt32(imageRegion.Width / scale);
            imageRegion.Height = Convert.ToInt32(imageRegion.Height / scale);
            drawMatrix = new Matrix();
            drawMatrix.Scale(scale, scale);
            drawMatrix.Translate(-imageRegion.X, -imageRegion.Y, MatrixOrder.Prepend);
        }

        public Size GetSizeInImageCoordinates(int levels, int step)
        {
            // Size the tile spans in image coordinates for a pyramid of `levels` levels: tileSize
            // times step^(levels - level - 1), rounded away from zero. Example: levels 4, level 1,
            // step 2 and a 256x256 tile give 1024 per side. With levels = maxLevel + 1 this equals
            // imageRegion's size.
            double currentScale = Math.Pow(step, levels - level - 1);
            return new Size((int)Math.Round(tileSize.Width * currentScale, MidpointRounding.AwayFromZero), (int)Math.Round(tileSize.Height * currentScale, MidpointRounding.AwayFromZero));
        }

        /// <summary>
        /// Entry point for GDI+ images, with destRect in image coordinates. Tiles deeper than
        /// maxLevel and tiles whose region misses destRect stop here.
        /// </summary>
        public void DrawImage(Image sourceImage, Rectangle destRect,
            int maxLevel, PyramidTile parentTile)
        {
            if (level > maxLevel)
            {
                return;
            }

            if (imageRegion.IntersectsWith(destRect))
            {
                // The conversion happens once at this tile; the recursion then continues in the
                // BitmapSource overload.
                BitmapSource bitmapSource = Utilities.GetBitmapSource(sourceImage);
                DrawImage(bitmapSource, destRect, maxLevel, parentTile);
            }
        }

        /// <summary>
        /// Rebuilds the part of this tile's bitmap covered by children that overlap updateRect (in
        /// image coordinates). Each such child's whole bitmap is scaled down into its 1/step share
        /// of this tile, and the tile is then saved through the provider.
        /// </summary>
        private void DrawFromChildTiles(Rectangle updateRect)
        {
            // Maps updateRect's corners into this tile's pixel space so they can be compared with
            // the child footprints, which are expressed in this tile's pixels.
            Point[] points = new Point[2] { new Point(updateRect.X, updateRect.Y), new Point(updateRect.Right, updateRect.Bottom) };
            lock (drawMatrix)
            {
                drawMatrix.TransformPoints(points);
            }
            Rectangle dstRect = new Rectangle(points[0].X, points[0].Y, points[1].X - points[0].X,
                points[1].Y - points[0].Y);

            // Footprint of one child inside this tile, by integer division. Example: a 256 tile
            // with step 2 gives 128; with step 3 it gives 85, so the footprints cover 255 pixels.
            int childWidth = tileSize.Width / pyramidStep;
            int childHeight = tileSize.Height / pyramidStep;
            Rectangle boundsRect = new Rectangle(0, 0, childWidth, childHeight);
            int baseRow = row * pyramidStep;
            int baseColumn = column * pyramidStep;
            
            // This tile's bitmap stays held and locked for the whole loop and the save. Each
            // child's bitmap is locked inside it, so nested locking here always runs parent first,
            // then child.
            using (Reference<Bitmap> myRef = imageProvider.GetImage(level, column, row, true))
            {
                Bitmap myBmp = myRef.Resource;
                lock (myBmp)
                {
                    foreach (PyramidTile child in Children)
                    {
                        Rectangle myBoundsRect = boundsRect;
                        // Places the footprint by the child's offset from the first child.
                        // Example: step 2 and footprints of 128, a child at baseColumn + 1 and
                        // baseRow gets (128,0,128,128).
                        myBoundsRect.Offset((child.column - baseColumn) * childWidth, (child.row - baseRow) * childHeight);
                         // Only children whose footprint overlaps the update area are redrawn, but
                         // each redrawn child replaces its whole footprint, not only the overlap.
                         if (dstRect.IntersectsWith(myBoundsRect))
                         {
                            
                            using (Reference<Bitmap> srcRef = imageProvider.GetImage(child.level, child.column, child.row, true))
                            {
                                Bitmap srcBmp = srcRef.Resource;
                                lock (srcBmp)
                                {
                                    BitmapData data = srcBmp.LockBits(new Rectangle(0, 0, srcBmp.Width, srcBmp.Height), ImageLockMode.ReadOnly, srcBmp.PixelFormat);
                                    BitmapSource bmp;
                                    try
                                    {
                                        // The provider turns the child's raw pixels, at full child
                                        // size, into a bitmap source scaled to the footprint size.
                                        // The child's bits are unlocked in finally whether or not
                                        // that call throws.
                                        bmp = imageProvider.PixelsToScaledBitmapSource(new Size(data.Width, data.Height),
                                            myBoundsRect.Size, Utilities.ConvertPixelFormat(data.PixelFormat), data.Scan0, data.Stride * data.Height, data.Stride, srcBmp.Palette);
                                    }
                                    finally
                                    {
                                        srcBmp.UnlockBits(data);
                                    }
                                    // Writes the scaled child into this tile's bitmap at the
                                    // footprint. CopyPixels with Int32Rect.Empty copies the whole
                                    // source as raw bytes, with no format conversion at this step.
                                    BitmapData dstData = myBmp.LockBits(myBoundsRect, ImageLockMode.WriteOnly, myBmp.PixelFormat);
                                    try
                                    {
                                        bmp.CopyPixels(Int32Rect.Empty, dstData.Scan0, dstData.Stride * dstData.Height, dstData.Stride);
                                    }
                                    finally
                                    {
                                        myBmp.UnlockBits(dstData);
                                    }
                                }
                            }
                         }
                        // Disposed for every child, whether or not it overlapped.
                        child.Dispose();
                    }
                    // Saved once, after all children are written and while the lock is still held.
                    imageProvider.SaveImage(myBmp, level, column, row);
                }
            }
        }

        /// <summary>
        /// Copies part of an image into this tile; it is reached only for tiles at the requested
        /// deepest level. The bitmapSource's pixel (0,0) sits at destRect's top left in image
        /// coordinates, and destRect is mapped into tile pixels with drawMatrix.
        /// </summary>
        private void DrawBitmapSource(BitmapSource bitmapSource, Rectangle destRect)
        {
            Point[] points = new Point[2] { new Point(destRect.X, destRect.Y), new Point(destRect.Right, destRect.Bottom) };
            lock (drawMatrix)
            {
                drawMatrix.TransformPoints(points);
            }
            Rectangle dstRect = new Rectangle(points[0].X, points[0].Y, points[1].X - points[0].X,
                points[1].Y - points[0].Y);

            // The drawn region cannot exceed the tile's size.
            Rectangle boundsRect = new Rectangle(0, 0, tileSize.Width, tileSize.Height);
            boundsRect.Intersect(dstRect);

            if (boundsRect.Width > 0 && boundsRect.Height > 0)
            {
                Rectangle cropRect = boundsRect;
                // cropRect is the same area measured in bitmapSource's pixels. Example: region X
                // 512, tile width 256, scale 1, and destRect X 400 with width 300 map to
                // -112..188. The bounds become 0..188, and cropRect starts at 112 with width 188.
                cropRect.Offset(-dstRect.X, -dstRect.Y);

                using (Reference<Bitmap> myRef = imageProvider.GetImage(level, column, row, true))
                {
                    Bitmap myBmp = myRef.Resource;
                    lock (myBmp)
                    {
                        PixelFormat format = Utilities.ConvertPixelFormat(myBmp.PixelFormat);
                        BitmapSource sourceBitmap;
                        // Converts the source to the tile bitmap's format when the two differ,
                        // because CopyPixels writes raw bytes.
                        if (format != bitmapSource.Format)
                        {
                            sourceBitmap = new FormatConvertedBitmap(bitmapSource, format, null, 0.0);
                        }
                        else
                        {
                            sourceBitmap = bitmapSource;
                        }
                        // Locks only the bounded area, so Scan0 points at its first pixel and the
                        // copy fills just that part of the tile.
                        BitmapData dstData = myBmp.LockBits(boundsRect, 
                            ImageLockMode.WriteOnly, myBmp.PixelFormat);
                        try
                        {
                            sourceBitmap.CopyPixels(new Int32Rect(cropRect.X, cropRect.Y, cropRect.Width, cropRect.Height), dstData.Scan0, dstData.Stride * dstData.Height, dstData.Stride);
                        }
                        finally
                        {
                            myBmp.UnlockBits(dstData);
                        }
                        // Saved while the bitmap is still locked.
                        imageProvider.SaveImage(myBmp, level, column, row);
                    }
                }
            }
        }

        /// <summary>
        /// Rebuilds the tile images in the given region from their child tiles
        /// </summary>
        /// <param name="destRect"></param>
        /// <param name="maxLevel"></param>
        public void RenewImage(Rectangle destRect, int maxLevel)
        {
            // Rebuilds the tiles over destRect bottom-up. Each tile first renews its children
            // depth-first, then redraws its own overlapped part from them, so a parent always
            // downsamples children that are already updated. Tiles below the maxLevel argument and
            // tiles whose region misses destRect are left alone.
            if (level > maxLevel)
            {
                return;
            }

            if (imageRegion.IntersectsWith(destRect))
            {
                if (level < maxLevel)
                {
                    foreach (PyramidTile child in Children)
                    {
                        child.RenewImage(destRect, maxLevel);
                        child.Dispose();
                    }
                    DrawFromChildTiles(destRect);
                }
                else
                {
                    // At the maxLevel argument the children are not renewed first; the tile is
                    // rebuilt from whatever images its children hold. When the argument equals the
                    // field maxLevel, Children is empty and the tile's bitmap is only fetched and
                    // saved again.
                    DrawFromChildTiles(destRect);
                }
            }
        }

        /// <summary>
        /// Writes bitmapSource, placed at destRect in image coordinates, into the deepest requested
        /// level. Each overlapped ancestor is then rebuilt from its children as the recursion
        /// returns.
        /// </summary>
        public void DrawImage(BitmapSource bitmapSource, Rectangle destRect,
            int maxLevel, PyramidTile parentTile)
        {
            if (level > maxLevel)
            {
                return;
            }

            if (imageRegion.IntersectsWith(destRect))
            {
                if (level < maxLevel)
                {
                    foreach (PyramidTile child in Children)
                    {
                        // Children whose region misses destRect return at once from their own
                        // intersection test.
                        child.DrawImage(bitmapSource, destRect, maxLevel, this);
                        child.Dispose();
                    }
                    // Passing imageRegion instead of destRect makes every child footprint of this
                    // tile overlap, so all children are scaled back in, not only those under
                    // destRect.
                    DrawFromChildTiles(imageRegion);
                }
                else
                {
                    // Only the deepest requested level receives the new pixels directly.
                    DrawBitmapSource(bitmapSource, destRect);
                }
            }
        }

        /// <summary>
        /// Renders srcRect (in image coordinates) into output, scaled to output's pixel size, using
        /// tiles at the maxLevel argument. Every tile down to that level is visited without an
        /// intersection test; leaves outside srcRect drop out at the bounds check.
        /// </summary>
        public void CopyTo(WriteableBitmap output, Rectangle srcRect, int maxLevel)
        {
            if (level > maxLevel)
            {
                return;
            }

            if (level < maxLevel)
            {
                foreach (PyramidTile child in Children)
                {
                    child.CopyTo(output, srcRect, maxLevel);
                    child.Dispose();
                }
            }
            else
            {
                // Maps srcRect into this leaf's pixel space. dstRect is the whole requested area
                // as seen from this tile, and it is scaled onto the output below.
                Point[] points = new Point[2] { new Point(srcRect.X, srcRect.Y), new Point(srcRect.Right, srcRect.Bottom) };
                lock (drawMatrix)
                {
                    drawMatrix.TransformPoints(points);
                }
                Rectangle dstRect = new Rectangle(points[0].X, points[0].Y, points[1].X - points[0].X,
                    points[1].Y - points[0].Y);

                // Ratio of output pixels to tile pixels on each axis. Example: an output 500
                // pixels wide and a dstRect 1000 wide give 0.5.
                double widthScaleFactor = (double) output.PixelWidth / dstRect.Width;
                double heightScaleFactor = (double)output.PixelHeight / dstRect.Height;

                // The drawn region cannot exceed the tile's bounds.
                Rectangle boundsRect = new Rectangle(0, 0, tileSize.Width, tileSize.Height);
                boundsRect.Intersect(dstRect);

                if (boundsRect.Width > 0 && boundsRect.Height > 0)
                {
                    Rectangle cropRect = boundsRect;
                    cropRect.Offset(-dstRect.X, -dstRect.Y);

                    Rectangle scaledRect = new Rectangle();

                    scaledRect.X = (int)(cropRect.X * widthScaleFactor);
                    scaledRect.Y = (int)(cropRect.Y * heightScaleFactor);
                    // Width and height come from the truncated end minus the truncated start, so
                    // neighbouring tiles meet without gaps or overlaps. Example: factor 0.5 and
                    // cropRect X 300, width 256 give X = 150, end = (int)(556 * 0.5) = 278, width
                    // 128.
                    scaledRect.Width = (int)((cropRect.X + cropRect.Width) * widthScaleFactor) - scaledRect.X;
                    scaledRect.Height = (int)((cropRect.Y + cropRect.Height) * heightScaleFactor) - scaledRect.Y;

                    // Works on a copy from the provider, which the using block releases.
                    using (var myBmp = imageProvider.GetImageCopy(level, column, row))
                    {
                        lock (myBmp)
                        {
                                CroppedBitmap cropBmp = new CroppedBitmap(Utilities.GetBitmapSource(myBmp), new Int32Rect(boundsRect.X, boundsRect.Y, boundsRect.Width, boundsRect.Height));
                                // Scale from the cropped tile pixels to scaledRect; the tiny
                                // addend puts the factor just above the exact ratio.
                                double scaleFactorWidth = (scaledRect.Width + 0.000001) / cropBmp.PixelWidth;
                                double scaleFactorHeight = (scaledRect.Height + 0.000001) / cropBmp.PixelHeight;
                                System.Windows.Media.Transform scaleTransform = new ScaleTransform(scaleFactorWidth, scaleFactorHeight);
                                TransformedBitmap scaleBmp = new TransformedBitmap(cropBmp, scaleTransform);
                                PixelFormat format = output.Format;
                                BitmapSource source;
                                if (format != scaleBmp.Format)
                                {
                                    source = new FormatConvertedBitmap(scaleBmp, format, null, 0.0);
                                }
                                else
                                {
                                    source = scaleBmp;
                                }


                                // Packed stride, in whole bytes per pixel; bits holds the scaled
                                // and converted pixels row by row.
                                int stride = source.PixelWidth * (source.Format.BitsPerPixel / 8);
                                byte[] bits = new byte[stride * source.PixelHeight];
                                source.CopyPixels(bits, stride, 0);
                                // Written at scaledRect's origin, using the scaled bitmap's own
                                // pixel size, which the format conversion keeps.
                                output.WritePixels(new Int32Rect(scaledRect.X, scaledRect.Y, scaleBmp.PixelWidth, scaleBmp.PixelHeight), bits, stride, 0);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Same walk as CopyTo, but the tile pixels are copied unscaled. output is addressed in
        /// leaf-tile pixels with its origin at srcRect's top left, which is image pixels at
        /// maxLevel.
        /// </summary>
        public void CopyFullResTo(WriteableBitmap output, Rectangle srcRect, int maxLevel)
        {
            if (level > maxLevel)
            {
                return;
            }

            if (level < maxLevel)
            {
                foreach (PyramidTile child in Children)
                {
                    child.CopyFullResTo(output, srcRect, maxLevel);
                    child.Dispose();
                }
            }
            else
            {
                Point[] points = new Point[2] { new Point(srcRect.X, srcRect.Y), new Point(srcRect.Right, srcRect.Bottom) };
                lock (drawMatrix)
                {
                    drawMatrix.TransformPoints(points);
                }
                Rectangle dstRect = new Rectangle(points[0].X, points[0].Y, points[1].X - points[0].X,
                    points[1].Y - points[0].Y);

                // The drawn region cannot exceed the tile's bounds.
                Rectangle boundsRect = new Rectangle(0, 0, tileSize.Width, tileSize.Height);
                boundsRect.Intersect(dstRect);

                if (boundsRect.Width > 0 && boundsRect.Height > 0)
                {
                    Rectangle cropRect = boundsRect;
                    cropRect.Offset(-dstRect.X, -dstRect.Y);

                    using (var myRef = imageProvider.GetImage(level, column, row, true))
                    {
                        var myBmp = myRef.Resource;
                        lock (myBmp)
                        {
                            // Converts to output's format before cropping, so the crop and the
                            // output share one format.
                            PixelFormat format = output.Format;

                            BitmapSource sourceBitmap = Utilities.GetBitmapSource(myBmp);
                            BitmapSource cvtSourceBitmap;
                            if (format != sourceBitmap.Format)
                            {
                                cvtSourceBitmap = new FormatConvertedBitmap(sourceBitmap, format, null, 0.0);
                            }
                            else
                            {
                                cvtSourceBitmap = sourceBitmap;
                            }

                            CroppedBitmap croppedImage = new CroppedBitmap(cvtSourceBitmap, new Int32Rect(boundsRect.X, boundsRect.Y, boundsRect.Width, boundsRect.Height));

                            // Stride uses the converted format's whole bytes per pixel.
                            int stride = croppedImage.PixelWidth * (cvtSourceBitmap.Format.BitsPerPixel / 8);
                            byte[] bits = new byte[stride * croppedImage.PixelHeight];
                            croppedImage.CopyPixels(bits, stride, 0);
                            // cropRect is the overlap measured from srcRect's top left, which is
                            // where these pixels belong in output. Example: scale 1, region X 512
                            // and srcRect X 400 give cropRect X 112.
                            output.WritePixels(new Int32Rect(cropRect.X, cropRect.Y, cropRect.Width, cropRect.Height), bits, stride, 0);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Tells the provider that the images under rect changed, for this tile and every
        /// descendant whose region overlaps rect, with children before their parent.
        /// Rectangle.Empty, where all four values are zero, matches every tile and so marks the
        /// whole subtree.
        /// </summary>
        public void ImageChanged(Rectangle rect)
        {
            if (rect.IsEmpty || imageRegion.IntersectsWith(rect))
            {
                foreach (PyramidTile child in Children)
                {
                    child.ImageChanged(rect);
                    child.Dispose();
                }

                imageProvider.ImageChanged(level, column, row);
            }
        }

        /// <summary>
        /// Returns a TransformedBitmap whose transform stretches bitmapSource to targetRect's size;
        /// the properties are set between BeginInit and EndInit. Example: a 512 wide source and a
        /// 256 wide target give a factor of 0.5.
        /// </summary>
        private static TransformedBitmap GetScaledSource(Rectangle targetRect, BitmapSource bitmapSource)
        {
		    TransformedBitmap b = new TransformedBitmap();
		    b.BeginInit();
		    b.Source = bitmapSource;
            b.Transform = new System.Windows.Media.ScaleTransform(((double)targetRect.Width) / bitmapSource.PixelWidth, ((double)targetRect.Height) / bitmapSource.PixelHeight);
            b.EndInit();
		    return b;
	    }

        /// <summary>
        /// Draws an image from this tile
        /// </summary>
        /// <param name="optimalLevel">Optimal pyramid level for the source region</param>
        /// <param name="srcRect">Image source region</param>
        /// <param name="destPoints">Destination parallelogram vertices</param>
        /// <param name="gfx">Graphics context</param>
        /// <param name="imageAttributes">Image attributes</param>
        /// <param name="regionsNotPainted">Resuting list of image region that failed to be drawn</param>
        /// <param name="enableLoResFallback">Enables lo-res image drawing if the hi-res regions is unavailable</param>
        /// <returns>True if the tile was painted or needs to be updated</returns>
        public bool Paint(int optimalLevel, Rectangle srcRect, PointF[] destPoints,
            Graphics gfx, ImageAttributes imageAttributes, out List<Rectangle> regionsNotPainted, bool enableLoResFallback)
        {
            // Real painting: no painted-tile list is kept and testPaint stays false, so images are
            // drawn.
            regionsNotPainted = new List<Rectangle>();
            List<PyramidTile> paintedTiles = null;
            return Paint(optimalLevel, srcRect, destPoints, gfx, imageAttributes, regionsNotPainted, enableLoResFallback, paintedTiles);
        }

        public bool TestPaint(int optimalLevel, Rectangle srcRect, PointF[] destPoints,
            Graphics gfx, ImageAttributes imageAttributes, out List<Rectangle> regionsNotPainted, bool enableLoResFallback, out List<PyramidTile> paintedTiles)
        {
            // Dry run. testPaint makes Paint skip drawing, the lo-res fallback and the recording
            // of unavailable regions, while paintedTiles still collects each tile that would have
            // been drawn.
            regionsNotPainted = new List<Rectangle>();
            paintedTiles = new List<PyramidTile>();
            bool testPaint = true;
            return Paint(optimalLevel, srcRect, destPoints, gfx, imageAttributes, regionsNotPainted, enableLoResFallback, paintedTiles, testPaint);
        }

        /// <summary>
        /// Draws the part of srcRect (in image coordinates) covered by this tile onto the
        /// parallelogram destPoints, recursing toward optimalLevel. Regions that cannot be drawn
        /// yet are appended to regionsNotPainted, where a cached ancestor can paint them from its
        /// coarser image. Returns true when the tile was drawn, is off screen, or is missing or
        /// outside srcRect.
        /// </summary>
        private bool Paint(int optimalLevel, Rectangle srcRect, PointF[] destPoints,
            Graphics gfx, ImageAttributes imageAttributes, List<Rectangle> regionsNotPainted, bool enableLoResFallback, List<PyramidTile> paintedTiles, bool testPaint = false)
        {
            bool needToUpdate = false;
            bool painted = false;
            bool needsRegion = false;
            // Cached lets the tile paint now, NotCached leads to QueueLoad below, and DoesNotExist
            // sends the tile to the else branch.
            ImageCacheState imageExistence = imageProvider.CheckImage(level, column, row, true);
            Rectangle intersection = imageRegion;
            intersection.Intersect(srcRect);
            // intersection is the part of the request this tile covers, in image coordinates; a
            // zero width or height counts as empty.
            bool containsRegion = !RegionIsEmpty(intersection);
            if (containsRegion && imageExistence != ImageCacheState.DoesNotExist)
            {
                //process hi-res images
                Matrix screenToImage = new Matrix(srcRect, destPoints);
                // Matrix(srcRect, destPoints) maps the source rectangle onto the destination
                // parallelogram, so these are the screen corners of the overlap, which are tested
                // next against the visible clip.
                PointF[] screenPoints = new PointF[]{
                    new PointF(intersection.X, intersection.Y),
                    new PointF(intersection.Right, intersection.Y),
                    new PointF(intersection.Right, intersection.Bottom),
                    new PointF(intersection.X, intersection.Bottom)};
                screenToImage.TransformPoints(screenPoints);
                screenToImage.Dispose();

                PointF[] clipArea = new PointF[] {
                    new PointF(gfx.VisibleClipBounds.X, gfx.VisibleClipBounds.Y),
                    new PointF(gfx.VisibleClipBounds.Right, gfx.VisibleClipBounds.Y),
                    new PointF(gfx.VisibleClipBounds.Right, gfx.VisibleClipBounds.Bottom),
                    new PointF(gfx.VisibleClipBounds.X, gfx.VisibleClipBounds.Bottom)};

                // An off-screen tile returns true without recursing and without adding any region,
                // or itself to paintedTiles.
                if (!Utilities.ArePolygonsIntersecting(screenPoints, clipArea))
                    return true;

                // Marks where this subtree's unpainted regions start, so only regions added by
                // this tile's children are repainted and removed below.
                int regionsNotPaintedCount = regionsNotPainted.Count;
                // Recursion continues while this tile is coarser than the target. Example:
                // optimalLevel 3 reached from level 1 visits levels 2 and 3.
                if (optimalLevel > level)
                {
                    foreach (PyramidTile child in Children)
                    {
                        child.Paint(optimalLevel, srcRect, destPoints, gfx, imageAttributes, regionsNotPainted, enableLoResFallback, paintedTiles, testPaint);
                        child.Dispose();
                    }
                }

                if (enableLoResFallback && !testPaint)     // testpaint is used for Tile Boundaries display. We don't want to use lo-res fall back
                {
                    // Negative optimal levels name images coarser than level 0, fetched at this
                    // tile's column and row.
                    if (optimalLevel < 0)
                    {
                        if (imageProvider.CheckImage(optimalLevel, column, row, true) == ImageCacheState.Cached)
                        {
                            if (!testPaint)
                            {
                                //success, but coordintes should be normalized for low res level
                                int levelScale = (int)Math.Pow(2, Math.Abs(optimalLevel));
                                // Divides by a power of 2 whatever the pyramid step. Example:
                                // optimalLevel -2 gives 4, so srcRect (0,0,1024,768) becomes
                                // (0,0,256,192), and the overlap shrinks the same way by integer
                                // division.
                                srcRect.X /= levelScale;
                                srcRect.Y /= levelScale;
                                srcRect.Height /= levelScale;
                                srcRect.Width /= levelScale;
                                intersection.X /= levelScale;
                                intersection.Y /= levelScale;
                                intersection.Height /= levelScale;
                                intersection.Width /= levelScale;
                                using (Reference<Bitmap> myRef =
                                    imageProvider.GetImage(optimalLevel, column, row, true))
                                {
                                    var myBmp = myRef.Resource; lock (myBmp)
                                    {
                                        PaintRegion(srcRect, intersection, destPoints, gfx, imageAttributes, myRef.Resource);
                                    }
                                }
                            }
                            painted = true;
                        }
                        else
                        {
                            // Not cached yet: the load is queued, and nothing is drawn or added to
                            // the list this time.
                            imageProvider.QueueLoad(optimalLevel, column, row);
                        }
                    }
                    else
                    {
                        //+++++++++++++++++++++++++++++++ the following two 'if's should be here, because:
                        //if regionsNotPainted.Count != regionsNotPaintedCount - some child was not painted and added region to the list
                        //optimalLevel == level - this tile is not upscaled, but cannot be painted at this moment (image not in cache)
                        if (regionsNotPainted.Count > regionsNotPaintedCount || optimalLevel == level)
                        {
                            //take as the replacement for already painted subregions
                            if (imageExistence == ImageCacheState.Cached)
                            {
                                using (Reference<Bitmap> myRef =
                                    imageProvider.GetImage(level, column, row, true))
                                {
                                    if (!testPaint)
                                    {
                                        var myBmp = myRef.Resource; lock (myBmp)
                                        {
                                            // When no child left a region, the enclosing test
                                            // means optimalLevel == level, and the whole overlap
                                            // is drawn directly from this tile.
                                            if (regionsNotPainted.Count > regionsNotPaintedCount)
                                            {
                                                // Each region left by children is redrawn from this
                                                // coarser bitmap and then removed, so ancestors
                                                // further up do not draw it again.
                                                for (int i = regionsNotPaintedCount;
                                                    i < regionsNotPainted.Count; ++i)
                                                {
                                                    //repaint
                                                    PaintRegion(srcRect, regionsNotPainted[i], destPoints, gfx, imageAttributes,
                                                        myRef.Resource);
                                                }

                                                //all replactement tiles are painted, so remove regions from list
                                                regionsNotPainted.RemoveRange(regionsNotPaintedCount,
                                                    regionsNotPainted.Count - regionsNotPaintedCount);

                                                painted = true;
                                            }
                                            else
                                            {
                                                //just paint
                                                PaintRegion(srcRect, intersection, destPoints, gfx, imageAttributes, myRef.Resource);
                                            }
                                        }
                                    }
                                    painted = true;
                                }
                            }
                            else if (optimalLevel == level && imageExistence == ImageCacheState.NotCached)
                            {
                                // The tile is at the target level but its bitmap is not loaded.
                                // Its overlap is handed up as not painted and a load is queued for
                                // a later paint.
                                Rectangle notPaintedRegion = imageRegion;
                                notPaintedRegion.Intersect(intersection);
                                if (!RegionIsEmpty(notPaintedRegion))
                                {
                                    regionsNotPainted.Add(notPaintedRegion);
                                }

                                imageProvider.QueueLoad(level, column, row);
                            }
                        }
                    }
                }
                else if (optimalLevel <= level) //if we can't take optimal level - don't try to take lower resolution - for print
                                                //compare the optimalLevel with the level of this tile
                {
                    // Without the fallback, as for printing, the tile draws itself only when its
                    // level is at least optimalLevel; shallower tiles only recurse.
                    if (!testPaint)
                    {
                        bool testCache = enableLoResFallback;                    // for printing — don't query cache fallback, just use this level.
                        // In this branch testCache is always false, because a true
                        // enableLoResFallback with testPaint false takes the branch above.
                        using (Reference<Bitmap> myRef = imageProvider.GetImage(level, column, row, testCache))
                        {
                            var myBmp = myRef.Resource; lock (myBmp)
                            {
                                PaintRegion(srcRect, intersection, destPoints, gfx, imageAttributes, myRef.Resource);
                            }
                        }
                    }
                    // Counted as painted in test runs too, which is what lets TestPaint list the
                    // tile.
                    painted = true;
                }
            }
            else
            {    
                // Reached when the tile misses srcRect or its image does not exist; both cases
                // return true.
                needToUpdate = true;
                //draw - we have image, but need to post load - this happens only when image is deleted from cache due to disk or physical memory insufficient space
                //draw region should not be added if testPaint is true
                if (containsRegion && !testPaint)
                {
                    // For a missing image that overlaps the request, the overlap goes onto the
                    // list so that a cached ancestor can cover it.
                    Rectangle notPaintedRegion = imageRegion;
                    notPaintedRegion.Intersect(intersection);
                    if (!RegionIsEmpty(notPaintedRegion))
                    {
                        regionsNotPainted.Add(notPaintedRegion);
                    }
                }
            }

            // paintedTiles is null when called from Paint and a list when called from TestPaint.
            if (painted)
            {
                if(paintedTiles != null)
                paintedTiles.Add(this);
            }

            // needsRegion never becomes true in this method, so the result is needToUpdate or
            // painted.
            return needToUpdate || needsRegion || painted;
        }

        /// <summary>
        /// Empty here means either side is zero, which covers the zero-size rectangle that
        /// Rectangle.Intersect yields for inputs that do not overlap.
        /// </summary>
        private static bool RegionIsEmpty(Rectangle rect)
        {
            return rect.Width == 0 || rect.Height == 0;
        }

        /// <summary>
        /// Draws the image-coordinate rectangle intersection from image onto the screen. drawMatrix
        /// gives the matching source rectangle inside the tile bitmap, and a matrix from srcRect to
        /// the first three destPoints gives the destination parallelogram.
        /// </summary>
        private void PaintRegion(Rectangle srcRect,
                                 Rectangle intersection, PointF[] destPoints, Graphics gfx,
                                 ImageAttributes imageAttributes, Image image)
        {
            PointF[] screenPoints = new PointF[]{
                    new PointF(intersection.X, intersection.Y),
                    new PointF(intersection.Right, intersection.Bottom)
            };

            lock (drawMatrix)
            {
                drawMatrix.TransformPoints(screenPoints);
            }
            // Source rectangle in tile pixels, as floats. Example: scale 0.25, region origin
            // (1024,0) and intersection (1024,0,512,512) give (0,0,128,128).
            RectangleF tileSourceRect = new RectangleF(screenPoints[0].X, screenPoints[0].Y, screenPoints[1].X - screenPoints[0].X,
                screenPoints[1].Y - screenPoints[0].Y);

            PointF[] screenDestPoints = new PointF[] { destPoints[0], destPoints[1], destPoints[2] };

            Matrix imageToScreen = new Matrix(srcRect, screenDestPoints);

            // Upper-left, upper-right and lower-left corners, the order Graphics.DrawImage expects
            // for a parallelogram.
            screenDestPoints = new PointF[] { 
                    new PointF(intersection.X, intersection.Y),
                    new PointF(intersection.Right, intersection.Y),
                    new PointF(intersection.X, intersection.Bottom)};
            imageToScreen.TransformPoints(screenDestPoints);
            imageToScreen.Dispose();

            // Null attributes select the DrawImage overload without them.
            if (imageAttributes != null)
            {
                gfx.DrawImage(image, screenDestPoints, tileSourceRect, GraphicsUnit.Pixel, imageAttributes);
            }
            else
            {
                gfx.DrawImage(image, screenDestPoints, tileSourceRect, GraphicsUnit.Pixel);
            }
        }

        /// <summary>
        /// Copies this tile's whole bitmap into targetImage's top-left corner, and does nothing
        /// when the provider reports that the image does not exist. The bytes are copied in the
        /// tile's pixel format without conversion, into a target area locked at the tile bitmap's
        /// size.
        /// </summary>
        public void Read(Bitmap targetImage)
        {
            if (imageProvider.CheckImage(level, column, row, true) != ImageCacheState.DoesNotExist)
            {
                using (Reference<Bitmap> myRef = imageProvider.GetImage(level, column, row, true))
                {
                    Bitmap myBmp = myRef.Resource;
                    lock (myBmp)
                    {
                        BitmapData data = myBmp.LockBits(new Rectangle(0, 0, myBmp.Width, myBmp.Height), ImageLockMode.ReadOnly, myBmp.PixelFormat);
                        BitmapSource bmp;
                        try
                        {
                            // Wraps the locked pixels as a 96-dpi BitmapSource with the converted
                            // format and palette; the source bits are unlocked in finally.
                            bmp = BitmapSource.Create(data.Width, data.Height, 96.0, 96.0, Utilities.ConvertPixelFormat(data.PixelFormat), Utilities.ConvertPalette(myBmp.Palette), data.Scan0, data.Stride * data.Height, data.Stride);
                        }
                        finally
                        {
                            myBmp.UnlockBits(data);
                        }
                        BitmapData dstData = targetImage.LockBits(new Rectangle(0, 0, myBmp.Width, myBmp.Height), ImageLockMode.WriteOnly, targetImage.PixelFormat);
                        try
                        {
                            bmp.CopyPixels(Int32Rect.Empty, dstData.Scan0, dstData.Stride * dstData.Height, dstData.Stride);
                        }
                        finally
                        {
                            targetImage.UnlockBits(dstData);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Copies the part of selectionRect covered by tiles at fullResLevel into targetImage,
        /// whose pixel (0,0) is selectionRect's top left. Descent stops at any tile that misses the
        /// selection or whose image does not exist, so its descendants are not read.
        /// </summary>
        public void Read(Rectangle selectionRect, int fullResLevel, Bitmap targetImage)
        {
            ImageCacheState imageExistence = imageProvider.CheckImage(level, column, row, true);
            if (imageRegion.IntersectsWith(selectionRect) && imageExistence != ImageCacheState.DoesNotExist)
            {
                if (level < fullResLevel)
                {
                    foreach (PyramidTile child in Children)
                    {
                        child.Read(selectionRect, fullResLevel, targetImage);
                        child.Dispose();
                    }
                }
                else
                {
                    using (Reference<Bitmap> myRef = imageProvider.GetImage(level, column, row, true))
                    {
                        Bitmap myBmp = myRef.Resource;
                        lock (myBmp)
                        {
                            BitmapData data = myBmp.LockBits(new Rectangle(0, 0, myBmp.Width, myBmp.Height), ImageLockMode.ReadOnly, myBmp.PixelFormat);
                            BitmapSource bmp;
                            try
                            {
                                bmp = BitmapSource.Create(data.Width, data.Height, 96.0, 96.0, Utilities.ConvertPixelFormat(data.PixelFormat), Utilities.ConvertPalette(myBmp.Palette), data.Scan0, data.Stride * data.Height, data.Stride);
                            }
                            finally
                            {
                                myBmp.UnlockBits(data);
                            }
                            // The offsets use image units directly, which equal tile pixels at
                            // scale 1. Example: region (512,0,256,256) and selection
                            // (600,100,300,300) give the overlap (600,100,168,156), crop
                            // (88,100,168,156) and target (0,0,168,156).
                            Rectangle intersection = Rectangle.Intersect(imageRegion, selectionRect);
                            Rectangle cropRect = intersection;
                            cropRect.Offset(-imageRegion.X, -imageRegion.Y);
                            Rectangle dstRect = intersection;
                            dstRect.Offset(-selectionRect.X, -selectionRect.Y);
                            // Locks only the target area, so the raw bytes land at dstRect without
                            // any format conversion.
                            BitmapData dstData = targetImage.LockBits(dstRect, ImageLockMode.WriteOnly, targetImage.PixelFormat);
                            try
                            {
                                bmp.CopyPixels(new Int32Rect(cropRect.X, cropRect.Y, cropRect.Width, cropRect.Height), dstData.Scan0, dstData.Stride * dstData.Height, dstData.Stride);
                            }
                            finally
                            {
                                targetImage.UnlockBits(dstData);
                            }
                        }
                    }
                }
            }
        }

        // Tile Update methods

        /// <summary>
        /// Gets batch of moved images (current tile slibings and children),
        /// adds new moved image records,
        /// prepares state of given tile for processing move
        /// If batch is empty then records can be considered as copied
        /// </summary>
        /// <param name="batch"></param>
        /// <param name="numLevels"></param>
        /// <param name="toRight"></param>
        /// <param name="toBottom"></param>
        /// <param name="step"></param>
        public void PrepareMoveImagesBatch(List<MoveTileImageRecord> batch, int numLevels, int toRight, int toBottom, int step, List<TilesQueueRecord> tilesQueue)
        {
            // Records a move of this tile's image to level + numLevels, column + toRight and row +
            // toBottom. Each child is then queued with the shifts multiplied by step, because each
            // level down has step times as many columns and rows. Example: step 2 and toRight 1
            // queue the children with 2. The children go into tilesQueue and are not disposed
            // here.
            batch.Add(new MoveTileImageRecord(level, column, row, level + numLevels, column + toRight, row + toBottom));
            List<PyramidTile> children = Children;
            for (int i = 0; i < children.Count; ++i)
            {
                tilesQueue.Add(new TilesQueueRecord(children[i], numLevels, toRight * step, toBottom * step));
            }
        }

        /// <summary>
        /// Deletes images for this tile and its children
        /// </summary>
        public void Delete()
        {
            // Deletes images in pre-order: this tile first, then each child's subtree down to the
            // field maxLevel, disposing each child afterwards.
            imageProvider.DeleteImage(level, column, row);
            foreach (PyramidTile child in Children)
            {
                child.Delete();
                child.Dispose();
            }
        }

        // Dispose methods

        /// <summary>
        /// Releases resources consumec by the tile
        /// </summary>
        public void Dispose()
        {
            // Releases only drawMatrix; the provider and its bitmaps are not disposed by the tile.
            drawMatrix.Dispose();
        }
    }
}
