/*
 * Manages a tiled, multi-level image pyramid. Level 0 is the coarsest level and Levels - 1 is full
 * resolution. Tiles are stored and loaded through an ITileImageProvider and held in a tree rooted
 * at topLevelTile. The drawing, painting, copying and reading methods take image coordinates,
 * shift them by ImagePos into pyramid coordinates, and hand the request to the top tile at a level
 * chosen from the requested scale. Painting can render the needed tiles into one static bitmap
 * shared by all instances and draw it once; an interlock lets only one painter use that bitmap at
 * a time, and the rest paint tile by tile. Inflating adds levels above the current pyramid and
 * moves existing tile files down, and the geometry and metadata round-trip through pyramid.xml,
 * which is written alongside a viewer page.
 */
using System;
using System.IO;
using System.Drawing;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Xml;
using System.Diagnostics;
using Fei.Logging;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Drawing.Imaging;
using Rendario.Types;

namespace PyramidRenderer
{
    /// <summary>
    /// Disposing releases the provider when it implements IDisposable.
    /// </summary>
    public class ImagePyramid : IDisposable
    {
        /// <summary>
        /// Root of the tile tree. InflateInternal replaces it when levels are added. It is also the
        /// lock object for painting, copying, reading and deleting, so those calls on one instance
        /// run one at a time.
        /// </summary>
        private PyramidTile topLevelTile;
        private readonly ITileImageProvider imageProvider;

        /// <summary>
        /// Factor between neighbouring levels: the level count is the ceiling of log base Step of
        /// the tile grid, and a level k steps above full resolution is scaled by (1/Step)^k.
        /// </summary>
        public static readonly int DefaultStep = 2;
        public static readonly Size DefaulTileSize = new Size(1024, 1024);
        public static readonly Point DefaultImagePos = new Point(0, 0);
        /// <summary>
        /// Relative tile path handed to the default provider, with the placeholders {l}, {c} and
        /// {r} and backslash separators; the definition file stores it with forward slashes.
        /// </summary>
        public static readonly string DefaultTilePathTemplate = @"l_{l}\c_{c}\tile_{r}.tif";
        /// <summary>
        /// Upper bound on the numbered channel folders that ReadDefinitionFile probes.
        /// </summary>
        public static readonly int MaxChannels = 999;
        /// <summary>
        /// Lower clamp in GetLevelForPixelScale: no level above the top tile, level 0, is ever
        /// chosen.
        /// </summary>
        public static readonly int HighestTileLevel = 0;

        public Size TileSize { get; private set; }


        /// <summary>
        /// Off-screen buffer for PaintInternalUsingCache. It is static, so every instance shares
        /// it, and only the painter that wins AttemptCacheLock may touch it.
        /// </summary>
        private static readonly Bitmap drawCache;
        private static readonly Graphics cacheGfx;

        /// <summary>
        /// Written by WriteDefinitionFile into the data subfolder and looked up there by
        /// ReadDefinitionFile.
        /// </summary>
        private const string PyramidDefinitionFileName = "pyramid.xml";

        /// <summary>
        /// Podadresar u zdrojoveho adresare, kde je ulozena pyramida
        /// </summary>
        public const string PyramidDataSubfolder = "data";
        /// <summary>
        /// Folder, beside the viewer page, that receives the viewer's scripts and pictures; it also
        /// replaces the resources placeholder in the page.
        /// </summary>
        private const string HDViewSubfolder = "HDView";
        /// <summary>
        /// Written as the maxZoom attribute of the definition file only; nothing here reads it
        /// back.
        /// </summary>
        private const int MaxZoom = 4;

        /// <summary>
        /// Assigned once in the full constructor, which overwrites this initializer.
        /// </summary>
        public readonly int Step = DefaultStep;

        /// <summary>
        /// Top-left of the image inside pyramid coordinates. An inflate that adds room on the left
        /// or top moves it right or down.
        /// </summary>
        private Point imagePos;
        private Size imageSize;

        private SizeLength pixelSize;

        /// <summary>
        /// Draw statistics for all instances together. The stopwatch is started and stopped around
        /// every PaintInternal call, so its elapsed time is the running total, and averageDrawTime
        /// is that total divided by countOfDraws.
        /// </summary>
        private static Stopwatch stopwatchTotalTime = new Stopwatch();
        private static int countOfDraws = 0;
        private static double averageDrawTime = 0;

        /// <summary>
        /// Fully transparent fill. Because cacheGfx uses SourceCopy, filling with it writes
        /// transparent pixels instead of leaving the old cache content visible.
        /// </summary>
        private static System.Drawing.Brush missingTileBrush = new SolidBrush(System.Drawing.Color.Transparent);

        /// <summary>
        /// Sets up the shared cache once per process.
        /// </summary>
        static ImagePyramid()
        {
            // 5120 pixels per side caps the region PaintInternalUsingCache can compose in one
            // pass; larger regions are painted directly.
            drawCache = new Bitmap(5120, 5120);
            cacheGfx = Graphics.FromImage(drawCache);
            // Nearest-neighbour sampling with a half-pixel offset and no smoothing copies tile
            // pixels unchanged. SourceCopy makes each draw replace cache pixels rather than blend
            // with what an earlier paint left.
            cacheGfx.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
            cacheGfx.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
            cacheGfx.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;
            cacheGfx.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
            cacheGfx.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighSpeed;
        }

        /// <summary>
        /// The convenience constructors build a PerseusTileImageProvider on the given folder with
        /// the default tile path template and the tile size they use, then defer to the full
        /// constructor with DefaultStep.
        /// </summary>
        public ImagePyramid(int width, int height, string fileSystemLocation)
            : this(DefaulTileSize, DefaultImagePos,
            new Size(width, height),  DefaultStep,
            new PerseusTileImageProvider(fileSystemLocation, DefaulTileSize, DefaultTilePathTemplate, false))
        {
        }

        public ImagePyramid(Size imageSize, string fileSystemLocation)
            : this(DefaulTileSize, DefaultImagePos,
            imageSize, DefaultStep,
            new PerseusTileImageProvider(fileSystemLocation, DefaulTileSize, DefaultTilePathTemplate, false))
        {
        }

        public ImagePyramid(Size tileSize, Point imagePos,
            Size imageSize, string fileSystemLocation)
            : this(tileSize, imagePos,
            imageSize, DefaultStep,
            new PerseusTileImageProvider(fileSystemLocation, tileSize, DefaultTilePathTemplate, false))
        {
        }

        public ImagePyramid(Size tileSize, Point imagePos,
            Size imageSize, ITileImageProvider imageProvider)
            : this(tileSize, imagePos,
            imageSize, DefaultStep, imageProvider)
        {
        }

        /// <summary>
        /// The constructor sets the geometry, subscribes to the provider's queued-load events and
        /// builds the tile tree sized to cover the image plus its offset.
        /// </summary>
        public ImagePyramid(Size tileSize, Point imagePos,
            Size imageSize, int step, ITileImageProvider imageProvider)
        {
            Step = step;
            ImagePos = imagePos;
            ImageSize = imageSize;
            TileSize = tileSize;
            this.imageProvider = imageProvider;

            // Queued loads finishing later surface to callers as DetailCacheUpdated; queued errors
            // go to an empty handler.
            imageProvider.QueuedImageLoaded += new EventHandler<ImageLoadedEventArgs>(imageProvider_QueuedImageLoaded);
            imageProvider.QueuedImageError += new EventHandler<ImageLoadErrorArgs>(imageProvider_QueuedImageError);

            // The grid covers the offset as well as the image. For a 5000x3000 image at (0,0) with
            // 1024 tiles, this gives 5 columns and 3 rows.
            int numCols = (int)Math.Ceiling((double)(imagePos.X + imageSize.Width) / tileSize.Width);
            int numRows = (int)Math.Ceiling((double)(imagePos.Y + imageSize.Height) / tileSize.Height);
            Size imagePtSize = new Size(numCols, numRows);
            // This is the number of Step-fold reductions needed until the larger grid side fits
            // one tile: ceil(log2 5) = 3 for the example. A single-tile image gives 0.
            int numLevels = (int)Math.Ceiling(Math.Log((double)Math.Max(imagePtSize.Width,
                imagePtSize.Height), Step));

            // The full-resolution level is added on top of the reductions, so the example has 4
            // levels, 0 to 3.
            Levels = numLevels + 1;
            // The root sits at level 0, column 0, row 0, and receives the reduction count rather
            // than Levels.
            topLevelTile = new PyramidTile(0, 0, 0, numLevels, Step, imageSize, tileSize, imageProvider);
        }



        /// <summary>
        /// Load errors from the provider raise nothing here.
        /// </summary>
        private void imageProvider_QueuedImageError(object sender, ImageLoadErrorArgs e)
        {

        }

        private void imageProvider_QueuedImageLoaded(object sender, ImageLoadedEventArgs e)
        {
            // Rectangle.Empty is passed, so subscribers get only the level of the loaded tile, not
            // its area.
            OnDetailCacheUpdated(e.Level, Rectangle.Empty);
        }

        public void SetPreprocessParameters(IPreprocessParameters parameters)
        {
            // Forwarded unchanged; the provider decides when the parameters take effect.
            this.imageProvider.PreprocessParameters = parameters;
        }

        /// <summary>
        /// Count of levels. Level 0 is the single top tile and Levels - 1 holds full-resolution
        /// tiles.
        /// </summary>
        public int Levels { get; private set; }        

        /// <summary>
        /// Sets the origin of the zoomable image in containing image's coordinates. This origin
        /// is the top left corner of the image's full resolution (or in terms of zoom pyramid - 
        /// the top left corner of the full image scale.
        /// </summary>
        public Point ImagePos
        {
            get { return imagePos; }
            private set
            {
                // Assigning an equal value does nothing; the setter has no other side effects.
                if (imagePos == value) return;
                imagePos = value;
            }
        }

        /// <summary>
        /// Sets the size of the zoomable image in its pixels
        /// </summary>
        public Size ImageSize
        {
            get { return imageSize; }
            private set
            {
                if (imageSize == value) return;
                imageSize = value;
            }
        }

        public SizeLength PixelSize
        {
            get
            {
                return pixelSize;
            }
            set
            {
                // The check compares references, so a different instance with equal values is
                // still stored.
                if ((object)pixelSize == (object)value) return;
                pixelSize = value;
            }
        }

        /// <summary>
        /// Goes into the definition file metadata and the viewer page; null leaves both out.
        /// </summary>
        public SizeLength PhysicalSize { get; set; }

        public System.Windows.Media.PixelFormat PixelFormat
        {
            get
            {
                // The format tiles are handled in; CopyRect and ReadImage create their bitmaps in
                // it.
                return imageProvider.Format;
            }
        }

        public System.Windows.Media.PixelFormat DiskPixelFormat
        {
            get
            {
                return imageProvider.DiskPixelFormat;
            }
        }

        /// <summary>
        /// Moves tile files so the existing pyramid ends up as the subtree at (toRight, toBottom)
        /// numLevels levels below a new root. Returns false if any move fails, after trying to undo
        /// the moves already made.
        /// </summary>
        private bool MoveTileImagesDown(int numLevels, int toRight, int toBottom, int step)
        {
            List<MoveTileImageRecord> moveData = new List<MoveTileImageRecord>();
            List<TilesQueueRecord> tilesQueue = new List<TilesQueueRecord>();
            tilesQueue.Add(new TilesQueueRecord(topLevelTile, numLevels, toRight, toBottom));
            // Breadth-first walk: PrepareMoveImagesBatch appends child records to tilesQueue while
            // it is being iterated, so the index loop also visits tiles added on the way.
            for (int i = 0; i < tilesQueue.Count; i++)
            {
                TilesQueueRecord rec = tilesQueue[i];
                rec.Tile.PrepareMoveImagesBatch(moveData, rec.NumLevels, rec.ToRight, rec.ToBottom, step, tilesQueue);
                // Every tile reached below the root is disposed once its moves are recorded; only
                // the current topLevelTile object is kept.
                if (i > 0)
                    rec.Tile.Dispose();
            }

            // Moves run from the last recorded to the first.
            for (int i = moveData.Count - 1; i >= 0; i--)
            {
                MoveTileImageRecord mi = moveData[i];
                // A failure at index i means the records after i have already been moved.
                if (!imageProvider.MoveImage(mi.OldLevel, mi.OldColumn, mi.OldRow, mi.NewLevel, mi.NewColumn, mi.NewRow))
                {
                    Log.Write("Error while moving image files in the pyramid", LogSeverity.Error);
                    //rollback of previous moves
                    for (int j = i + 1; j < moveData.Count; j++)
                    {
                        // Each rollback move goes from the new position back to the old. If a
                        // rollback move also fails, the method stops at once, so the earlier
                        // records are not restored.
                        MoveTileImageRecord mr = moveData[j];
                        if (!imageProvider.MoveImage(mr.NewLevel, mr.NewColumn, mr.NewRow, mr.OldLevel, mr.OldColumn, mr.OldRow))
                        {
                            Log.Write("Error while rollbacking image files in the pyramid", LogSeverity.Error);
                            return false;
                        }
                    }

                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Only enlarges ImagePos and ImageSize by the given margins; the tiles are untouched until
        /// ProcessInflate runs. For example, left = 100 on ImagePos (50, 0) gives (-50, 0) and
        /// width + 100.
        /// </summary>
        public void PrepareToInflate(int left, int top, int right, int bottom)
        {
            Point p = new Point(ImagePos.X, ImagePos.Y);
            Size s = new Size(ImageSize.Width, ImageSize.Height);

            p.X -= left;
            p.Y -= top;
            s.Width += left + right;
            s.Height += top + bottom;

            this.ImagePos = p;
            this.ImageSize = s;
        }

        /// <summary>
        /// Applies the geometry stored by PrepareToInflate. ImagePos and ImageSize were already
        /// changed there, so they stay changed even if this returns false.
        /// </summary>
        public bool ProcessInflate()
        {
            return InflateInternal(ImagePos, ImageSize);
        }

        /// <summary>
        /// Same margin arithmetic as PrepareToInflate, but the current geometry is only replaced
        /// once InflateInternal succeeds.
        /// </summary>
        public bool Inflate(int left, int top, int right, int bottom)
        {
            Point p = new Point(ImagePos.X, ImagePos.Y);
            Size s = new Size(ImageSize.Width, ImageSize.Height);

            p.X -= left;
            p.Y -= top;
            s.Width += left + right;
            s.Height += top + bottom;

            return InflateInternal(p, s);
        }

        /// <summary>
        /// Grows the pyramid so that it covers newImagePos and newImageSize, given in the current
        /// pyramid coordinates. When the new area lies partly outside the root, whole copies of the
        /// current pyramid extent are added around it as extra levels.
        /// </summary>
        private bool InflateInternal(Point newImagePos, Size newImageSize)
        {
            if (topLevelTile != null)
            {
                // Pixel extent of the current root at full resolution; it is the unit in which
                // extensions are counted.
                Size currentSize = topLevelTile.GetSizeInImageCoordinates(Levels, Step);
                Point prevTopLeft = new Point(newImagePos.X, newImagePos.Y);
                Point prevBottomRight = new Point(newImagePos.X + newImageSize.Width, newImagePos.Y + newImageSize.Height);


                // These are the distances by which the new area sticks out on each side; a zero or
                // negative value means that side already fits.
                int left = -prevTopLeft.X;
                int right = prevBottomRight.X - currentSize.Width;
                int top = -prevTopLeft.Y;
                int bottom = prevBottomRight.Y - currentSize.Height;

                int toRight = 0;
                if (left > 0)
                {
                    // Number of root-sized slots needed on the left. The old pyramid shifts right
                    // by that many slots, hence the name toRight.
                    toRight = (int)Math.Ceiling((double)left / currentSize.Width);
                }

                int rightExtension = 0;
                if (right > 0)
                {
                    rightExtension = (int)Math.Ceiling((double)right / currentSize.Width);
                }

                int toBottom = 0;
                if (top > 0)
                {
                    toBottom = (int)Math.Ceiling((double)top / currentSize.Height);
                }

                int bottomExtension = 0;
                if (bottom > 0)
                {
                    bottomExtension = (int)Math.Ceiling((double)bottom / currentSize.Height);
                }

                // Slots across and down, counting the one the old pyramid occupies.
                int numChildrenHorizontal = toRight + rightExtension + 1;
                int numChildrenVertical = toBottom + bottomExtension + 1;

                // Levels to add. Example: root 4096x4096, new position (-1000, 0), size 6000x4096
                // gives left 1000 and right 904, one slot each side, 3 slots across and 1 down, so
                // ceil(log2 3) = 2 levels.
                int numLevels = (int)Math.Ceiling(Math.Log((double)Math.Max(numChildrenHorizontal, numChildrenVertical), Step));

                // Zero means nothing sticks out on any side, so only the geometry changes.
                if (numLevels > 0)
                {
                    // The new root describes the enlarged tree: its reduction count is the old
                    // Levels - 1 plus the added levels.
                    PyramidTile newTopLevelTile = new PyramidTile(0, 0, 0, Levels + numLevels - 1, Step, newImageSize, TileSize, imageProvider);
                    // The new root spans Step^numLevels slots per axis. Rounding guards against
                    // Math.Pow returning slightly less than the whole number.
                    int numRoots = (int)Math.Round(Math.Pow(Step, numLevels), MidpointRounding.AwayFromZero);
                    if (numRoots - numChildrenHorizontal > 0)
                    {
                        int diff = numRoots - numChildrenHorizontal;
                        // Unused slots are split between the two sides; an odd leftover slot goes
                        // to the side with less spare room. In the example there are 4 slots
                        // against 3 needed, and the left has 4096 - 1000 = 3096 spare against 3192
                        // on the right, so toRight becomes 2.
                        if ((diff & 0x1) != 0)
                        {
                            int remainderLeft = toRight * currentSize.Width - left;
                            int remainderRight = rightExtension * currentSize.Width - right;
                            if (remainderLeft < remainderRight)
                            {
                                toRight = toRight + (diff + 1) / 2;
                            }
                            else
                            {
                                toRight = toRight + diff / 2;
                            }
                        }
                        else
                        {
                            toRight = toRight + diff / 2;
                        }
                    }
                    // Same split vertically. In the example, 3 spare rows and equal remainders of
                    // 0 give toBottom = 1.
                    if (numRoots - numChildrenVertical > 0)
                    {
                        int diff = numRoots - numChildrenVertical;
                        if ((diff & 0x1) != 0)
                        {
                            int remainderTop = toBottom * currentSize.Height - top;
                            int remainderBottom = bottomExtension * currentSize.Height - bottom;

                            if (remainderTop < remainderBottom)
                            {
                                toBottom = toBottom + (diff + 1) / 2;
                            }
                            else
                            {
                                toBottom = toBottom + diff / 2;
                            }
                        }
                        else
                        {
                            toBottom = toBottom + diff / 2;
                        }
                    }

                    // This converts the position into the new pyramid's coordinates. The example
                    // gives (-1000 + 8192, 0 + 4096) = (7192, 4096).
                    newImagePos.X += toRight * currentSize.Width;
                    newImagePos.Y += toBottom * currentSize.Height;

                    // Files are moved before any state changes, so a failure leaves topLevelTile,
                    // ImagePos, ImageSize and Levels as they were.
                    if (!MoveTileImagesDown(numLevels, toRight, toBottom, Step))
                    {
                        Log.Write("Cannot inflate pyramid", LogSeverity.Error);
                        return false;
                    }

                    Point oldTopLeft = new Point(toRight * currentSize.Width, toBottom * currentSize.Height);
                    // Rebuilds the newly added coarse levels from the old pyramid's area, now at
                    // slot offset (toRight, toBottom).
                    newTopLevelTile.RenewImage(new Rectangle(oldTopLeft, currentSize), numLevels - 1);

                    topLevelTile = newTopLevelTile;

                    ImagePos = newImagePos;
                    ImageSize = newImageSize;
                    // In the example, a 4-level pyramid becomes 6 levels, and the old level 0 is
                    // now level 2.
                    Levels += numLevels;
                }
                else
                {
                    // No new levels are needed, so the new area already lies inside the root and
                    // the tiles stay where they are.
                    ImagePos = newImagePos;
                    ImageSize = newImageSize;
                }
            }
            return true;
        }

        public void DrawImage(Image sourceImage, Rectangle destRect)
        {
            destRect.Offset(ImagePos);
            // The GDI+ image is converted to a WPF bitmap, then to the provider's format, and
            // drawn at full resolution; destRect is in image coordinates before the offset.
            var detailImageWpf = Utilities.GetBitmapSource(sourceImage);
            var detailToOwnFormat = this.imageProvider.ConvertDrawnImageToOwnFormat(detailImageWpf);
            topLevelTile.DrawImage(detailToOwnFormat, destRect, Levels - 1, null);
        }

        public void DrawImage(BitmapSource sourceImage, Rectangle destRect)
        {
            destRect.Offset(ImagePos);
            var detailToOwnFormat = this.imageProvider.ConvertDrawnImageToOwnFormat(sourceImage);
            topLevelTile.DrawImage(detailToOwnFormat, destRect, Levels - 1, null);
        }

        /// <summary>
        /// Notifies the tiles that an area in image coordinates changed.
        /// </summary>
        public void ImageChanged(Rectangle rect)
        {
            // An empty rectangle is passed on unshifted. Offsetting it would give a non-zero
            // position and it would no longer test as Rectangle.Empty.
            if (!rect.IsEmpty)
            {
                rect.Offset(ImagePos);
            }
            topLevelTile.ImageChanged(rect);
        }

        public void Delete(bool deleteFiles)
        {
            // Holding the tile lock keeps painting and copying on this instance out while files or
            // cache entries are removed.
            lock (topLevelTile)
            {
                if (deleteFiles)
                {
                    imageProvider.DeleteAll();
                }
                else
                {
                    imageProvider.DeleteCache();
                }
            }
        }


        /// <summary>
        /// The value passed as highQualityLowSpeed arrives in PaintInternal as useCache, which
        /// decides whether the shared cache bitmap is tried.
        /// </summary>
        public void Paint(Rectangle srcRect, Rectangle destRect, Graphics gfx, ImageAttributes imageAttributes,
            bool enableLoResFallback, bool highQualityLowSpeed)
        {
            lock (topLevelTile)
            {
                PaintInternal(srcRect, destRect, gfx, imageAttributes, enableLoResFallback, highQualityLowSpeed);
            }
        }

        public void Paint(Rectangle srcRect, PointF[] destPoints, Graphics gfx, ImageAttributes imageAttributes,
            bool enableLoResFallback, bool highQualityLowSpeed)
        {
            lock (topLevelTile)
            {
                PaintInternal(srcRect, destPoints, gfx, imageAttributes, enableLoResFallback, highQualityLowSpeed);
            }
        }

        /// <summary>
        /// The short overloads enable low-resolution fallback and the cache path.
        /// </summary>
        public void Paint(Rectangle srcRect, PointF[] destPoints, Graphics gfx,
                    ImageAttributes imageAttributes)
        {
            Paint(srcRect, destPoints, gfx, imageAttributes, true, true);
        }


        public void Paint(Rectangle srcRect, Rectangle destRect, Graphics gfx,
            ImageAttributes imageAttributes)
        {
            Paint(srcRect, destRect, gfx, imageAttributes, true, true);
        }

        /// <summary>
        /// Renders srcRect, in image coordinates, scaled to a new 32-bit ARGB bitmap of destSize,
        /// with low-resolution fallback off; the caller owns the result.
        /// </summary>
        public Image Paint(Rectangle srcRect, Size destSize)
        {
            Bitmap result;

            try
            {
                // This is a checked estimate of the bitmap's byte count at 4 bytes per pixel. An
                // overflow is logged and rethrown as InvalidOperationException before any bitmap
                // is allocated.
                long bitmapSize = checked((long)destSize.Width * destSize.Height * 4);
                Log.Trace(String.Format("Trying to create a bitmap with size : {0}", bitmapSize), LogSeverity.Verbose);
            }
            catch (ArithmeticException)
            {
                string message = String.Format("Bitmap image cannot be built. File size ({0};{1}) is too high to fit into a BMP image.", destSize.Width, destSize.Height);
                Log.Write(message, LogSeverity.Error);

                throw new InvalidOperationException(message);
            }

            result = new Bitmap(destSize.Width, destSize.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);

            using (Graphics graphics = Graphics.FromImage(result))
            {
                lock (topLevelTile)
                {
                    PaintInternal(srcRect, new Rectangle(Point.Empty, destSize), graphics, null, false, true);
                }
            }

            return result;
        }

        /// <summary>
        /// Copies full-resolution pixels into a new bitmap of srcRect's size, at 96 dpi, in the
        /// provider's format.
        /// </summary>
        public BitmapSource CopyRect(Rectangle srcRect)
        {
            srcRect.Offset(ImagePos);
            WriteableBitmap img = new WriteableBitmap(srcRect.Width, srcRect.Height,
                96, 96, imageProvider.Format, null);

            lock (topLevelTile)
            {
                topLevelTile.CopyFullResTo(img, srcRect, Levels - 1);
            }

            return img;
        }

        public void CopyRect(Rectangle srcRect, WriteableBitmap destBitmap)
        {
            srcRect.Offset(ImagePos);
            lock (topLevelTile)
            {
                topLevelTile.CopyFullResTo(destBitmap, srcRect, Levels - 1);
            }
        }

        public BitmapSource CopyRect(Rectangle srcRect, Size destSize)
        {
            // Only the width ratio sets the level, so a request with a different vertical ratio is
            // still read at the level chosen from the width.
            double scale = (double)destSize.Width / srcRect.Width;
            int level = GetLevelForPixelScale(scale);

            srcRect.Offset(ImagePos);
            WriteableBitmap img = new WriteableBitmap(destSize.Width, destSize.Height,
                96, 96, imageProvider.Format, null);
            lock (topLevelTile)
            {
                topLevelTile.CopyTo(img, srcRect, level);
            }

            return img;
        }

        /// <summary>
        /// Same level selection as the overload above, but it writes into a caller-supplied bitmap.
        /// </summary>
        public void CopyRect(Rectangle srcRect, WriteableBitmap destBitmap, Size destSize)
        {
            double scale = (double)destSize.Width / srcRect.Width;
            int level = GetLevelForPixelScale(scale);

            srcRect.Offset(ImagePos);

            lock (topLevelTile)
            {
                topLevelTile.CopyTo(destBitmap, srcRect, level);
            }
        }

        public event EventHandler<DetailCacheUpdatedEventArgs> DetailCacheUpdated;

        /// <summary>
        /// The handler is copied to a local first so that an unsubscribe between the null check and
        /// the call cannot null it.
        /// </summary>
        protected void OnDetailCacheUpdated(int level, Rectangle rect)
        {
            EventHandler<DetailCacheUpdatedEventArgs> e = DetailCacheUpdated;
            if (e != null)
            {
                DetailCacheUpdatedEventArgs eargs = new DetailCacheUpdatedEventArgs() { Level = level, ImageRectangle = rect };
                e(this, eargs);
            }
        }


        /// <summary>
        /// Returns top-left, top-right and bottom-left, the three-point form that GDI+ DrawImage
        /// and the Matrix constructor take for a parallelogram.
        /// </summary>
        private PointF[] DestRectToPoints(RectangleF destRect)
        {
            PointF ptTopLeft = new PointF(destRect.X, destRect.Y);
            PointF ptTopRight = new PointF(destRect.X + destRect.Width, destRect.Y);
            PointF ptBottomLeft = new PointF(destRect.X, destRect.Y + destRect.Height);

            return new PointF[] { ptTopLeft, ptTopRight, ptBottomLeft };
        }

        private void PaintInternal(Rectangle srcRect, Rectangle destRect, Graphics gfx,
            ImageAttributes imageAttributes, bool enableLoResFallback, bool useCache)
        {
            // A negative width or height draws nothing. Zero sizes pass through.
            if (destRect.Width < 0 || destRect.Height < 0)
                return;
            PaintInternal(srcRect, DestRectToPoints((RectangleF)destRect), gfx,
                imageAttributes, enableLoResFallback, useCache);
        }

        private void PaintInternal(Rectangle srcRect, PointF[] destPoints, Graphics gfx,
            ImageAttributes imageAttributes, bool enableLoResFallback, bool useCache)
        {
            // Timing covers level selection, the chosen paint path and the finally block, across
            // all instances.
            stopwatchTotalTime.Start();
            bool locked = false;

            try
            {
                // This turns srcRect from image coordinates into pyramid coordinates.
                srcRect.Offset(ImagePos);

                int optimalLevel = DetermineOptimalLevel(srcRect, destPoints, gfx);

                // If another painter holds the shared cache, this call does not wait; it paints
                // tile by tile instead.
                if (useCache && AttemptCacheLock())
                {
                    locked = true;
                    PaintInternalUsingCache(optimalLevel, srcRect, destPoints, gfx, imageAttributes,
                        enableLoResFallback);
                    return;
                }

                PaintInternalNoCache(optimalLevel, srcRect, destPoints, gfx, imageAttributes, enableLoResFallback);
            }
            finally
            {
                // The interlock is released only by the call that acquired it.
                if (locked)
                    Interlocked.Exchange(ref usingCacheInterlock, 0);

                stopwatchTotalTime.Stop();

                countOfDraws++;
                averageDrawTime = (double)stopwatchTotalTime.ElapsedMilliseconds / countOfDraws;
            }
        }

        /// <summary>
        /// 1 while some painter, from any instance, is using drawCache and cacheGfx; 0 when free.
        /// </summary>
        private static int usingCacheInterlock = 0;

        private static bool AttemptCacheLock()
        {
            // Exchange stores 1 and returns the previous value, so only the caller that saw 0 owns
            // the cache until it resets the flag.
            return Interlocked.Exchange(ref usingCacheInterlock, 1) == 0;
        }

        private void PaintInternalNoCache(int optimalLevel, Rectangle srcRect, PointF[] destPoints, Graphics gfx,
            ImageAttributes imageAttributes, bool enableLoResFallback)
        {
            // Missing tiles reported by the direct paint are not used further here.
            List<Rectangle> missingTiles;
            topLevelTile.Paint(optimalLevel, srcRect, destPoints, gfx,
                imageAttributes, out missingTiles, enableLoResFallback);
        }

        private int DetermineOptimalLevel(Rectangle srcRect, PointF[] destPoints, Graphics gfx)
        {
            // The first three points are copied so the caller's array is not changed by the
            // transform.
            PointF[] tempPoints = new PointF[] { destPoints[0], destPoints[1], destPoints[2] };
            // The Graphics transform is included so the level matches actual device pixels.
            using (System.Drawing.Drawing2D.Matrix transform = gfx.Transform)
            {
                transform.TransformPoints(tempPoints);
            }

            // Device pixels per source pixel along the top edge, which is independent of rotation.
            // For example, a 2048-pixel-wide source over a 512-pixel edge gives 0.25.
            double pixelWidth = Length(tempPoints[0], tempPoints[1]) / srcRect.Width;
            return GetLevelForPixelScale(pixelWidth);
        }

        /// <summary>
        /// Draws the tiles the paint needs into the shared cache first, then draws the cache onto
        /// gfx in one DrawImage call.
        /// </summary>
        private void PaintInternalUsingCache(int optimalLevel, Rectangle srcRect, PointF[] destPoints, Graphics gfx,
            ImageAttributes imageAttributes, bool enableLoResFallback)
        {
            List<PyramidTile> missingTiles;
            List<Rectangle> transparentTiles;
            //to be able to render using just ONE call (otherwise there's severe problems around tile edges)
            topLevelTile.TestPaint(optimalLevel, srcRect, destPoints, gfx, imageAttributes,
                out transparentTiles, enableLoResFallback, out missingTiles);

            // TestPaint lists the tiles the paint would draw. With one tile a direct paint has no
            // seams to avoid, and with none nothing is drawn.
            int numCount = missingTiles.Count;
            if (numCount == 1)
            {
                topLevelTile.Paint(optimalLevel, srcRect, destPoints, gfx, imageAttributes,
                    out transparentTiles, enableLoResFallback);
                return;
            }
            else if (numCount <= 0)
                return;

            // These hold the tile-index bounding box: left and top are the minimum column and row,
            // and maxRight and maxBottom the maximum.
            int maxRight = 0;
            int maxBottom = 0;

            int left = 0;
            int right = 0;
            int top = 0;
            int bottom = 0;
            int tileSize = 0;

            PyramidTile tile;


            for (int i = 0; i < numCount; i++)
            {
                tile = missingTiles[i];
                right = tile.Column;
                bottom = tile.Row;

                if (i == 0)
                {
                    left = right;
                    maxRight = left;
                    top = bottom;
                    maxBottom = top;

                    // The first tile's region width is taken as the tile extent in pyramid pixels
                    // at this level for both axes.
                    tileSize = tile.ImageRegion.Width;

                }

                if (right < left)
                    left = right;

                if (right > maxRight)
                    maxRight = right;

                if (bottom < top)
                    top = bottom;

                if (bottom > maxBottom)
                    maxBottom = bottom;
            }

            // The bounding box in pyramid coordinates, clipped to the requested area.
            Rectangle fullFromCacheSrcTiles = new Rectangle(left * tileSize, top * tileSize,
                                    (maxRight - left + 1) * tileSize, (maxBottom - top + 1) * tileSize);
            fullFromCacheSrcTiles.Intersect(srcRect);


            // Pyramid pixels to level pixels. With 4 levels, Step 2 and level 1 this is 1/8, so a
            // 1024-pixel tile spans 8192 pyramid pixels.
            double scale = Math.Pow(1.0 / Step, Levels - 1 - optimalLevel);
            Rectangle scaledSrcRect = ScaleRect(srcRect, scale);

            // The same box in level pixels, where each tile is TileSize. Clipping it to the scaled
            // request keeps the cache no larger than what is shown.
            Rectangle fullFromCacheDestTiles = new Rectangle(left * TileSize.Width, top * TileSize.Height,
                (maxRight - left + 1) * TileSize.Width, (maxBottom - top + 1) * TileSize.Height);
            fullFromCacheDestTiles.Intersect(scaledSrcRect);
            // The box is rendered at the cache's top-left; cacheOrigin lets later rectangles be
            // shifted into cache space.
            Point cacheOrigin = fullFromCacheDestTiles.Location;
            fullFromCacheDestTiles.X = 0;
            fullFromCacheDestTiles.Y = 0;

            // The region does not fit into the 5120x5120 cache, so it is painted directly instead.
            if (fullFromCacheDestTiles.Width > drawCache.Width || fullFromCacheDestTiles.Height > drawCache.Height)
            {
                topLevelTile.Paint(optimalLevel, srcRect, destPoints, gfx, imageAttributes,
                    out transparentTiles, enableLoResFallback);

                return;
            }



            missingTiles = new List<PyramidTile>();
            ImageAttributes attributes = null;
            // Renders at level resolution into the cache without attributes; the caller's
            // attributes apply only to the final draw.
            topLevelTile.Paint(optimalLevel, fullFromCacheSrcTiles, DestRectToPoints((RectangleF)fullFromCacheDestTiles),
                cacheGfx, attributes, out transparentTiles, enableLoResFallback);

            // Tiles reported as transparent are cleared in the cache. With SourceCopy the
            // transparent fill overwrites pixels left by an earlier paint, in level pixels
            // relative to cacheOrigin.
            foreach (Rectangle tileRect in transparentTiles)
            {
                Rectangle rect = ScaleRect(tileRect, scale);
                rect.Intersect(scaledSrcRect);

                rect.Offset(-cacheOrigin.X, -cacheOrigin.Y);
                cacheGfx.FillRectangle(missingTileBrush, rect);
            }



            // This is the cache region holding the result.
            Rectangle cacheSrcRect = fullFromCacheDestTiles;
            PointF[] cacheDestPoints = DestRectToPoints(fullFromCacheSrcTiles);

            // The matrix maps srcRect onto the caller's parallelogram, placing the cached box's
            // corners in the caller's space.
            System.Drawing.Drawing2D.Matrix tempMatrix = new System.Drawing.Drawing2D.Matrix((RectangleF)srcRect, destPoints);
            tempMatrix.TransformPoints(cacheDestPoints);
            tempMatrix.Dispose();

            // The corners are then taken through the Graphics transform to device space. The
            // transform is reset so it is not applied twice, and restored after drawing.
            System.Drawing.Drawing2D.Matrix originalGfxTransform = gfx.Transform;
            originalGfxTransform.TransformPoints(cacheDestPoints);
            gfx.ResetTransform();

            // Only this final draw applies the caller's image attributes.
            if (imageAttributes != null)
            {
                gfx.DrawImage(drawCache, cacheDestPoints, (RectangleF)cacheSrcRect, GraphicsUnit.Pixel, imageAttributes);
            }
            else
            {
                gfx.DrawImage(drawCache, cacheDestPoints, (RectangleF)cacheSrcRect, GraphicsUnit.Pixel);
            }
            gfx.Transform = originalGfxTransform;
            originalGfxTransform.Dispose();
        }

        /// <summary>
        /// Each component is scaled and truncated toward zero separately, so an edge can lose up to
        /// one pixel.
        /// </summary>
        private Rectangle ScaleRect(Rectangle rect, double scale)
        {
            return new Rectangle((int)(rect.X * scale), (int)(rect.Y * scale),
                (int)(rect.Width * scale), (int)(rect.Height * scale));
        }

        /// <summary>
        /// Clears the shared draw statistics for all instances.
        /// </summary>
        public static void ResetDrawTimeAverage()
        {
            averageDrawTime = 0;
            countOfDraws = 0;
            stopwatchTotalTime.Reset();
        }

        private static double Length(PointF a, PointF b)
        {
            return Math.Sqrt(Math.Pow(a.X - b.X, 2) + Math.Pow(a.Y - b.Y, 2));
        }

        /// <summary>
        /// Reads full-resolution pixels of an image-coordinate rectangle into a new GDI+ bitmap
        /// whose format is converted from the provider's format.
        /// </summary>
        public Image ReadImage(Rectangle selectionRect)
        {
            selectionRect.Offset(ImagePos);
            Bitmap resultImage = new Bitmap(selectionRect.Width, selectionRect.Height, Utilities.ConvertPixelFormat(imageProvider.Format));
            lock (topLevelTile)
            {
                topLevelTile.Read(selectionRect, Levels - 1, resultImage);
            }

            return resultImage;
        }


        private int GetLevelForPixelScale(double scale)
        {
            int maxBaseLevel = this.Levels - 1;
            // Level = Levels - 1 - floor(log base Step of 1/scale), clamped to 0 through Levels -
            // 1. With 4 levels and Step 2: scale 0.3 gives 3 - 1 = 2, 0.25 gives 1, and 2 clamps
            // to 3.
            return Math.Max(Math.Min(maxBaseLevel - (int)Math.Floor(Math.Log((1 / scale), this.Step)), maxBaseLevel), ImagePyramid.HighestTileLevel);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private bool disposed = false;

        /// <summary>
        /// Disposing twice does nothing. Only the provider is released, and only when it is
        /// IDisposable.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    if (imageProvider is IDisposable)
                    {
                        (imageProvider as IDisposable).Dispose();
                    }
                }

                disposed = true;
            }
        }

        /// <summary>
        /// The definition file goes to the data subfolder and the viewer page to the location
        /// itself, referencing data/pyramid.xml.
        /// </summary>
        public void WriteDefinitionFiles(string fileSystemLocation)
        {
            WriteDefinitionFile(Path.Combine(fileSystemLocation, ImagePyramid.PyramidDataSubfolder));
            CreateViewerFiles(fileSystemLocation, PyramidDataSubfolder);
        }

        
        private void WriteDefinitionFile(string fileSystemLocation)
        {
            XmlDocument doc = new XmlDocument();
            // Starts from the pyramid template embedded in resources and fills in its imageset
            // element.
            doc.LoadXml(PyramidRenderer.Resources.Resource1.pyramid);
            XmlElement root = doc.DocumentElement;
            XmlElement xmlImageset = (XmlElement)doc.SelectSingleNode("/*/imageset");
            // This is stored with forward slashes; ReadDefinitionFile turns them back into
            // backslashes.
            xmlImageset.SetAttribute("url", imageProvider.FilePathTemplate.Replace('\\', '/'));
            xmlImageset.SetAttribute("levels", Levels.ToString());
            // Width and height are the right and bottom edges in pyramid coordinates. Position
            // (100, 50) with size 800x600 gives 900 and 650, and subRect "100 50 900 650".
            xmlImageset.SetAttribute("width", (ImageSize.Width + ImagePos.X).ToString());
            xmlImageset.SetAttribute("height", (ImageSize.Height + ImagePos.Y).ToString());
            xmlImageset.SetAttribute("tileWidth", TileSize.Width.ToString());
            xmlImageset.SetAttribute("tileHeight", TileSize.Height.ToString());
            xmlImageset.SetAttribute("step", Step.ToString());
            xmlImageset.SetAttribute("maxZoom", MaxZoom.ToString());
            string subRect = string.Format("{0} {1} {2} {3}", ImagePos.X, ImagePos.Y,
                ImagePos.X + ImageSize.Width, ImagePos.Y + ImageSize.Height);
            xmlImageset.SetAttribute("subRect", subRect);
            

            // The metadata element is added only if at least one size is set, and it holds only
            // the sizes that are set.
            if (PhysicalSize != null || PixelSize != null)
            {
                XmlElement xmlMetadata = doc.CreateElement("metadata");

                if (PhysicalSize != null)
                {
                    XmlElement xmlPhysicalSize = doc.CreateElement("physicalsize");
                    XmlElement xmlPhysicalSizeX = doc.CreateElement("x");
                    XmlElement xmlPhysicalSizeY = doc.CreateElement("y");
                    // The exponential format follows the current culture; ReadDefinitionFile
                    // parses with the current culture too.
                    xmlPhysicalSizeX.InnerText = PhysicalSize.Width.RawValue.ToString("e");
                    xmlPhysicalSizeY.InnerText = PhysicalSize.Height.RawValue.ToString("e");
                    xmlPhysicalSize.AppendChild(xmlPhysicalSizeX);
                    xmlPhysicalSize.AppendChild(xmlPhysicalSizeY);
                    xmlMetadata.AppendChild(xmlPhysicalSize);
                }

                if (PixelSize != null)
                {
                    XmlElement xmlPixelSize = doc.CreateElement("pixelsize");
                    XmlElement xmlPixelSizeX = doc.CreateElement("x");
                    XmlElement xmlPixelSizeY = doc.CreateElement("y");
                    xmlPixelSizeX.InnerText = PixelSize.Width.RawValue.ToString("e");
                    xmlPixelSizeY.InnerText = PixelSize.Height.RawValue.ToString("e");
                    xmlPixelSize.AppendChild(xmlPixelSizeX);
                    xmlPixelSize.AppendChild(xmlPixelSizeY);
                    xmlMetadata.AppendChild(xmlPixelSize);
                }

                root.AppendChild(xmlMetadata);
            }

            // Creates the folder if it is missing; Save overwrites any existing definition file.
            Directory.CreateDirectory(fileSystemLocation);
            doc.Save(Path.Combine(fileSystemLocation, PyramidDefinitionFileName));
        }

        /// <summary>
        /// Reads the parameters from a file system location. Returns a parameter object or null
        /// in case there's no pyramid
        /// </summary>
        public static PyramidParameters ReadDefinitionFile(string fileSystemLocation)
        {
            // Returns null when the location has neither a data/pyramid.xml nor a usable channel
            // folder. A malformed file raises InvalidDataException.
            XmlDocument doc = new XmlDocument();
            PyramidParameters parameters = new PyramidParameters();
            string specificFile = Path.Combine(Path.Combine(fileSystemLocation, ImagePyramid.PyramidDataSubfolder), ImagePyramid.PyramidDefinitionFileName);

            // A definition file directly under the data subfolder means a single-channel pyramid.
            if (File.Exists(specificFile))
            {
                doc.Load(specificFile);
                parameters.IsMultiChannel = false;
                parameters.Channels = 1;
            }
            else if (Directory.Exists(fileSystemLocation))
            {
                // Looks for subfolders matching the name pattern, whose final character is the
                // channel number.
                string[] folders = Directory.GetDirectories(fileSystemLocation, "T000-Z???-CH0");

                string prefix = string.Empty;
                if (folders.Length > 0)
                {
                    // After sorting, the first match is taken; dropping its last character leaves
                    // the path prefix shared by the channel folders. With no match the prefix
                    // stays empty, so plain numbered subfolders are probed.
                    folders = folders.OrderBy(s=>s).ToArray();

                    //to not to be dependent on the numbers of selected Z levels, we use the first of those
                    //to compute the prefix, which is the same for all selected Z levels
                    prefix = folders[0].Substring(0, folders[0].Length - 1);
                }

                //check whether this is a multi-channel dataset and obtain the list of channels
                int channels = 0;

                // Channel folders are prefix0, prefix1, and so on. The count is the first index
                // whose folder is missing, and 0 channels means none was found.
                for (int i = 0; i < MaxChannels; i++)
                {
                    if (!Directory.Exists(Path.Combine(fileSystemLocation, prefix + i.ToString())))
                    {
                        channels = i;
                        break;
                    }
                }

                //check that the first channel folder is available
                if (channels > 0)
                {
                    //reads the definition file off the first channel
                    doc.Load(Path.Combine(Path.Combine(Path.Combine(fileSystemLocation, prefix + "0"),
                                                       ImagePyramid.PyramidDataSubfolder),
                              ImagePyramid.PyramidDefinitionFileName));
                    // The geometry is read from channel 0's definition file and assumed to hold
                    // for all channels.
                    parameters.Channels = channels;
                    parameters.IsMultiChannel = true;
                }
                else
                {
                    return null;
                }
            }
            else
            {
                return null;
            }

            try
            {
                // A missing imageset element or a missing required attribute throws inside this
                // try and surfaces as InvalidDataException.
                XmlElement xmlImageset = doc.SelectSingleNode("/*/imageset") as XmlElement;

                parameters.Levels = int.Parse(xmlImageset.GetAttribute("levels"));
                // Without a subRect the image starts at (0, 0) and fills width by height.
                parameters.ImagePos = new Point(0, 0);
                parameters.ImageSize = new Size(int.Parse(xmlImageset.GetAttribute("width")), int.Parse(xmlImageset.GetAttribute("height")));
                parameters.TileSize = new Size(int.Parse(xmlImageset.GetAttribute("tileWidth")), int.Parse(xmlImageset.GetAttribute("tileHeight")));
                // A missing or empty step attribute falls back to DefaultStep.
                if (!string.IsNullOrEmpty(xmlImageset.GetAttribute("step")))
                {
                    parameters.Step = int.Parse(xmlImageset.GetAttribute("step"));
                }
                else
                {
                    parameters.Step = ImagePyramid.DefaultStep;
                }
                parameters.FilePathTemplate = xmlImageset.GetAttribute("url").Replace('/', '\\');
                string subRect = xmlImageset.GetAttribute("subRect");
                // subRect "left top right bottom" restores the offset and size; "100 50 900 650"
                // gives position (100, 50) and size 800x600. Any other number of fields is
                // ignored.
                if (subRect.Length > 0)
                {
                    string[] rectBorders = subRect.Split(new char[] { ' ' });
                    if (rectBorders.Length == 4)
                    {
                        int left = int.Parse(rectBorders[0]);
                        int top = int.Parse(rectBorders[1]);
                        int right = int.Parse(rectBorders[2]);
                        int bottom = int.Parse(rectBorders[3]);

                        parameters.ImagePos = new Point(left, top);
                        parameters.ImageSize = new Size(right - left, bottom - top);
                    }
                }

                XmlElement xmlPhysicalSizeX = doc.SelectSingleNode("/*/metadata/physicalsize/x") as XmlElement;
                XmlElement xmlPhysicalSizeY = doc.SelectSingleNode("/*/metadata/physicalsize/y") as XmlElement;
                // Unparsable size metadata is skipped and leaves the property null, instead of
                // rejecting the whole file. Values are read back as meters.
                if (xmlPhysicalSizeX != null && xmlPhysicalSizeY != null)
                {
                    try
                    {
                        SizeLength pixelSize = new SizeLength();
                        pixelSize.Width = new Length(double.Parse(xmlPhysicalSizeX.InnerText, NumberStyles.Float), LinearUnit.Meters);
                        pixelSize.Height = new Length(double.Parse(xmlPhysicalSizeY.InnerText, NumberStyles.Float), LinearUnit.Meters);

                        parameters.PhysicalSize = pixelSize;
                    }
                    catch
                    {
                    }
                }

                xmlPhysicalSizeX = doc.SelectSingleNode("/*/metadata/pixelsize/x") as XmlElement;
                xmlPhysicalSizeY = doc.SelectSingleNode("/*/metadata/pixelsize/y") as XmlElement;
                if (xmlPhysicalSizeX != null && xmlPhysicalSizeY != null)
                {
                    try
                    {
                        SizeLength pixelSize = new SizeLength();
                        pixelSize.Width = new Length(double.Parse(xmlPhysicalSizeX.InnerText, NumberStyles.Float), LinearUnit.Meters);
                        pixelSize.Height = new Length(double.Parse(xmlPhysicalSizeY.InnerText, NumberStyles.Float), LinearUnit.Meters);

                        parameters.PixelSize = pixelSize;
                    }
                    catch
                    {
                    }
                }

                return parameters;
            }
            catch (Exception ex)
            {
                // Any failure above, including a missing element or an unparsable number, surfaces
                // as this one exception type with the cause attached.
                throw new InvalidDataException("Invalid definition file.", ex);
            }
        }

        /// <summary>
        /// Fills the embedded viewer page template by replacing its placeholders, writes it as
        /// HDView.htm in UTF-8, overwriting any existing page, and copies the viewer's resources
        /// into the HDViewSubfolder folder.
        /// </summary>
        private void CreateViewerFiles(string fileSystemLocation, string pathToPyramidFile)
        {
            string hdview = PyramidRenderer.Resources.Resource1.HDView;
            hdview = hdview.Replace("__resourcesFolder__", HDViewSubfolder);
            hdview = hdview.Replace("__pyramidFile__", pathToPyramidFile + "/pyramid.xml");
            hdview = hdview.Replace("__pixelSize__", string.Format("{0} x {1}", ImageSize.Width, ImageSize.Height));
            // With a physical size set and a positive width, the page shows it to 4 significant
            // digits along with the micrometre values. Otherwise it shows an empty size and zero
            // dimensions.
            if (PhysicalSize != null && PhysicalSize.Width > 0)
            {
                hdview = hdview.Replace("__physicalSize__", PhysicalSize.Width.ToString("G4") + " x " + PhysicalSize.Height.ToString("G4"));
                hdview = hdview.Replace("__physicalWidth__", PhysicalSize.Width.GetValue(LinearUnit.Micrometers).ToString("F4"));
                hdview = hdview.Replace("__physicalHeight__", PhysicalSize.Height.GetValue(LinearUnit.Micrometers).ToString("F4"));
            }
            else
            {
                hdview = hdview.Replace("__physicalSize__", "");
                hdview = hdview.Replace("__physicalWidth__", "0");
                hdview = hdview.Replace("__physicalHeight__", "0");
            }

            //create the folder for HDView resources
            string hdviewFolder = Path.Combine(fileSystemLocation, HDViewSubfolder);
            // CreateDirectory does nothing if the folder already exists.
            Directory.CreateDirectory(hdviewFolder);

            //save the main htm file
            using (StreamWriter sw = new StreamWriter(Path.Combine(fileSystemLocation, "HDView.htm"), false, System.Text.Encoding.UTF8))
            {
                sw.Write(hdview);
            }


            //save the pictures and scripts
            SaveResourceToFile(GetType().Namespace + ".Resources.Brimerel-Scientific.png", Path.Combine(hdviewFolder, "Brimerel-Scientific.png"));
            // Resource names are the class namespace, then Resources, then the file name, matching
            // how the assembly embeds them.
            SaveResourceToFile(GetType().Namespace + ".Resources.Maps.ico", Path.Combine(hdviewFolder, "Maps.ico"));
            SaveResourceToFile(GetType().Namespace + ".Resources.scale.png", Path.Combine(hdviewFolder, "scale.png"));
            SaveResourceToFile(GetType().Namespace + ".Resources.HDView2.js", Path.Combine(hdviewFolder, "HDView2.js"));
        }

        /// <summary>
        /// Copies an embedded resource from this assembly to a file, replacing any existing one.
        /// </summary>
        private void SaveResourceToFile(string resourceName, string fileName)
        {
            using (Stream stream = GetType().Assembly.GetManifestResourceStream(resourceName))
            {
                using (Stream output = File.Create(fileName))
                {
                    CopyStream(stream, output);
                }
            }
        }

        private static void CopyStream(Stream input, Stream output)
        {
            // Copies in 8 KB chunks until Read returns 0 at the end of the stream.
            byte[] buffer = new byte[8192];
            int bytesRead;
            while ((bytesRead = input.Read(buffer, 0, buffer.Length)) > 0)
            {
                output.Write(buffer, 0, bytesRead);
            }
        }

        /// <summary>
        /// Settings read from a definition file. ImagePos and ImageSize come from subRect when it
        /// is present, otherwise from (0, 0) and the width and height attributes.
        /// </summary>
        public class PyramidParameters
        {
            //sets the amount of zoom levels
            public int Levels { get; set; }

            //sets the position of image in pixels
            public Point ImagePos { get; set; }

            //sets the size of the zoomable image in its pixels
            public Size ImageSize { get; set; }

            public Size TileSize { get; set; }

            /// <summary>
            /// Version 2 contains {l}, {c} and {r} inside the template
            /// </summary>
            public string FilePathTemplate { get; set; }
            /// <summary>
            /// Falls back to DefaultStep when the file has no step attribute.
            /// </summary>
            public int Step { get; set; }
            public SizeLength PixelSize { get; set; }
            public SizeLength PhysicalSize { get; set; }
            /// <summary>
            /// These are set by ReadDefinitionFile: false and 1 for a single pyramid, true and the
            /// probed count for channel folders.
            /// </summary>
            public bool IsMultiChannel { get; set; }
            public int Channels { get; set; }
        }
    }
}
