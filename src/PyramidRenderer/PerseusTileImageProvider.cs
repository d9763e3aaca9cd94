/*
 * Serves pyramid tiles stored as image files under one folder, building each file name from a
 * template with level, column and row, and keeps decoded tiles in a PerseusBitmapCache that may be
 * shared with other providers. Callers either fetch synchronously through GetImage, which loads
 * from disk or creates a blank tile on a cache miss, or call QueueLoad, whose requests one
 * background thread drains, decodes and reports through QueuedImageLoaded or QueuedImageError.
 * Cache keys are full file paths, so cache-wide operations touch only keys under this provider's
 * folder, and replaced entries move to unique keys so holders of old references keep their
 * bitmaps. When keepTopmost is set, a reference to the level 0 tile is held and refreshed after it
 * changes.
 */
using Fei.Common.Cache;
using Fei.Logging;
using Rendario.Types;
using PyramidRenderer.Utils;
using PyramidRenderer.Various;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace PyramidRenderer
{
    public class PerseusTileImageProvider : ITileImageProvider, IBusy, IDisposable
    {
        #region Private Fields

        private readonly string fileSystemLocation;
        private readonly bool privateCache;
        /// <summary>
        /// Keyed by full tile file path; other providers may use the same instance, which is why
        /// cache-wide operations filter keys by fileSystemLocation.
        /// </summary>
        private readonly PerseusBitmapCache imageCache;

        /// <summary>
        /// Pending background loads keyed by file path, so one tile is never queued twice; every
        /// access is guarded by locking the queue itself.
        /// </summary>
        private Queue<string, ImageLoadRequest> imageLoadRequestQueue;

        /// <summary>
        /// Signalled by Dispose; it sits at index 0 of the worker's WaitAny so a quit request wins
        /// when both handles are set.
        /// </summary>
        private ManualResetEvent quitWorkerThreads;
        private Thread imageLoadThread;

        private PixelFormat format = PixelFormats.Bgra32;
        /// <summary>
        /// Pixel format used when writing files; it stays undefined until probed from an existing
        /// top tile or set by the first save.
        /// </summary>
        private PixelFormat diskFormat;
        private bool keepTopmost;
        /// <summary>
        /// Held while keepTopmost is on so the level 0 bitmap keeps a live reference; every path
        /// that replaces, moves or deletes the top tile disposes it first.
        /// </summary>
        private Reference<Bitmap> topmostImageReference;

        /// <summary>
        /// Incremented per instance only to give each worker thread a distinct name suffix.
        /// </summary>
        private static int threadNameId;

        private IPreprocessParameters preprocessParameters;

        private bool isBusy;
        private object isBusyLock = new object();

        private bool disposed;
        private object quitLock = new object();

        /// <summary>
        /// Reused across PixelsToScaledBitmapSource calls, together with the two buffers below, to
        /// avoid allocating new bitmaps per call.
        /// </summary>
        private WriteableBitmap bitmapSourceBuffer;
        private WriteableBitmap transformedBitmapBuffer;

        private FormatConvertedBitmap formatBitmapBuffer;

        /// <summary>
        /// Overridden in Initialize from the PyramidTiffCompressionOption app setting; used only
        /// when a tile is saved with a .tif or .tiff extension.
        /// </summary>
        private TiffCompressOption tiffCompression = TiffCompressOption.None;
        #endregion Private Fields

        /// <summary>
        /// One queued background load; Key is the full file path and also the queue key.
        /// </summary>
        private class ImageLoadRequest : Queue<string, ImageLoadRequest>.IQueueItem
        {
            public ImageLoadRequest()
            {
                // With the post-decrement check in the worker, a count of 3 allows three requeues,
                // so a tile is tried at most four times.
                RetryCount = 3;
            }

            public string Key { get; set; }
            public bool InProgress { get; set; }
            public int Level { get; set; }
            public int Row { get; set; }
            public int Column { get; set; }
            public int RetryCount { get; set; }
        }

        /// <summary>
        /// Predicate used to pick a recyclable bitmap from the cache: a candidate qualifies only if
        /// width, height and GDI pixel format all match exactly.
        /// </summary>
        private class BitmapValidator
        {
            private Size size;
            private System.Drawing.Imaging.PixelFormat pixelFormat;

            public BitmapValidator(Bitmap fileBitmap)
            {
                size = fileBitmap.Size;
                pixelFormat = fileBitmap.PixelFormat;
            }

            public BitmapValidator(Size size, System.Drawing.Imaging.PixelFormat pixelFormat)
            {
                this.size = size;
                this.pixelFormat = pixelFormat;
            }

            public bool IsBitmapSuitable(Bitmap bitmap)
            {
                return bitmap.Width == size.Width && bitmap.Height == size.Height && bitmap.PixelFormat == pixelFormat;
            }
        }

        public Size TileSize { get; private set; }

        public PerseusTileImageProvider(string fileSystemLocation, Size tileSize, string filePathTemplate, bool keepTopmost = false)
            : this(fileSystemLocation, tileSize, filePathTemplate, PerseusBitmapCache.DefaultMaximumCacheSize, keepTopmost)
        {
        }

        /// <summary>
        /// A cache created here belongs to this instance, so Dispose also joins the worker thread
        /// and disposes the cache; a cache passed in by the caller is left alone.
        /// </summary>
        public PerseusTileImageProvider(string fileSystemLocation, Size tileSize, string filePathTemplate, long cacheSize, bool keepTopmost = false)
            : this(fileSystemLocation, tileSize, filePathTemplate, new PerseusBitmapCache(cacheSize), keepTopmost)
        {
            privateCache = true;
        }

        public PerseusTileImageProvider(string fileSystemLocation, Size tileSize, string filePathTemplate, PerseusBitmapCache cache, bool keepTopmost = false)
        {
            imageCache = cache;
            this.fileSystemLocation = fileSystemLocation;
            this.keepTopmost = keepTopmost;
            TileSize = tileSize;
            FilePathTemplate = filePathTemplate;
            diskFormat = ImageUtilities.UndefinedPixelFormat;
            // Must run after the fields above are set, since it starts the worker and probes the
            // top tile file through FilePathTemplate.
            Initialize();
        }

        private void Initialize()
        {
            quitWorkerThreads = new ManualResetEvent(false);

            var id = threadNameId++;

            // Created before the thread starts because the worker reads QueueNotEmpty as soon as
            // it runs.
            imageLoadRequestQueue = new Queue<string, ImageLoadRequest>();

            imageLoadThread = new Thread(ImageLoadThread)
                              {
                                  Name = "PerseusTileImageProvider_Pyramid_ImageLoadThread" + id.ToString(),
                                  IsBackground = true
                              };
            imageLoadThread.Start();

            // Probes the top tile's file header for its pixel format; if no such file exists the
            // format stays undefined and the first SaveImage decides it.
            DiskPixelFormat = GetImageFormat(0, 0, 0);

            var tiffCompressString = ConfigurationManager.AppSettings["PyramidTiffCompressionOption"];
            if (!string.IsNullOrEmpty(tiffCompressString))
            {
                try
                {
                    // Parsing ignores case; any name that is not a TiffCompressOption member makes
                    // construction fail with the wrapped exception below.
                    tiffCompression = (TiffCompressOption)System.Enum.Parse(typeof(TiffCompressOption),tiffCompressString, true);
                }
                catch (Exception ex)
                {
                    throw new Exception("Incorrect tiff compression option '" + tiffCompressString + "' used in the application .config file.", ex);
                }
            }

            // Loads the top tile in the background so topmostImageReference gets filled once the
            // worker decodes it.
            if (keepTopmost)
                QueueLoad(0, 0, 0);

        }

        /// <summary>
        /// Replaces the {l}, {c} and {r} placeholders and joins the result to the folder; for
        /// example folder "tiles", template "{l}\{c}_{r}.png", level 2, column 3, row 5 gives
        /// "tiles\2\3_5.png". The result is both the file path and the cache key.
        /// </summary>
        public static string GenerateFilename(string fileSystemLocation, string filepathTemplate, int level, int column, int row)
        {
            var filename = filepathTemplate;
            filename = filename.Replace("{l}", level.ToString());
            filename = filename.Replace("{c}", column.ToString());
            filename = filename.Replace("{r}", row.ToString());

            filename = Path.Combine(fileSystemLocation, filename);

            return filename;
        }

        private string GenerateFilename(int level, int column, int row)
        {
            return GenerateFilename(fileSystemLocation, FilePathTemplate, level, column, row);
        }

        /// <summary>
        /// Reads only the file's image parameters and returns the GDI pixel format, or Undefined
        /// when GetImageParameters fails, such as for a missing file.
        /// </summary>
        public static System.Drawing.Imaging.PixelFormat GetImageFormat(string fileSystemLocation, string filepathTemplate, int level, int column, int row)
        {
            int width, height;
            System.Drawing.Imaging.PixelFormat pixelFormat;

            if (ImageUtilities.GetImageParameters(GenerateFilename(fileSystemLocation, filepathTemplate, level, column, row), out width, out height, out pixelFormat))
                return pixelFormat;
            else
                return System.Drawing.Imaging.PixelFormat.Undefined;

        }

        /// <summary>
        /// WPF counterpart of the static overload, returning ImageUtilities.UndefinedPixelFormat on
        /// failure.
        /// </summary>
        private PixelFormat GetImageFormat(int level, int column, int row)
        {
            int width, height;
            PixelFormat pixelFormat;

            if (ImageUtilities.GetImageParameters(GenerateFilename(level, column, row), out width, out height, out pixelFormat))
                return pixelFormat;
            else
                return ImageUtilities.UndefinedPixelFormat;
        }

        #region Image loading

        /// <summary>
        /// Worker loop: sleeps until quit or a non-empty queue, then drains requests one by one,
        /// checking for quit between requests without blocking.
        /// </summary>
        private void ImageLoadThread()
        {
            var exitRequested = false;
            while (!exitRequested)
            {
                var index = WaitHandle.WaitAny(new WaitHandle[] { quitWorkerThreads, imageLoadRequestQueue.QueueNotEmpty });

                switch (index)
                {
                    case 0: //quit			
                        exitRequested = true;
                        break;
                    case 1:
                        ImageLoadRequest imageLoadRequest;
                        do
                        {
                            lock (imageLoadRequestQueue)
                            {
                                // The request is removed and marked under the lock, so a QueueLoad
                                // for the same key made during the load adds a fresh request
                                // instead of being dropped as a duplicate.
                                imageLoadRequest = imageLoadRequestQueue.GetLast();

                                if (imageLoadRequest != null)
                                {
                                    imageLoadRequestQueue.Remove(imageLoadRequest);
                                    imageLoadRequest.InProgress = true;
                                }
                            }

                            if (imageLoadRequest != null)
                            {
                                try
                                {
                                    var keepAsTopmost = keepTopmost && imageLoadRequest.Level == 0;
                                    // The reference is disposed right after the event, so handlers
                                    // get the bitmap only while this reference holds it.
                                    using (var reference = LoadImageRecycleCache(imageLoadRequest.Key, keepAsTopmost))
                                    {
                                        OnQueuedImageLoaded(reference.Resource, imageLoadRequest.Level, imageLoadRequest.Column, imageLoadRequest.Row);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // Requeues while RetryCount was above zero before the
                                    // decrement, unless a newer request for the same key is
                                    // already waiting; the error event is raised on every failure,
                                    // requeued or not.
                                    if (imageLoadRequest.RetryCount-- > 0)
                                    {
                                        lock (imageLoadRequestQueue)
                                        {
                                            if (imageLoadRequestQueue.Get(imageLoadRequest.Key) == null)
                                                imageLoadRequestQueue.Add(imageLoadRequest);
                                        }
                                    }
                                    OnQueuedImageError(ex, imageLoadRequest.Level, imageLoadRequest.Column, imageLoadRequest.Row);
                                }
                                finally
                                {
                                    lock (imageLoadRequestQueue)
                                    {
                                        // Recomputed after every request, success or failure, so
                                        // IsBusy turns false only once the queue is empty.
                                        IsBusy = imageLoadRequestQueue.Count > 0;
                                    }
                                }
                            }

                            // A zero timeout only polls the quit event, so a pending Dispose stops
                            // the drain after the current request.
                            exitRequested = quitWorkerThreads.WaitOne(0);
                        }
                        while (exitRequested == false && imageLoadRequest != null);
                        break;
                    default:
                        throw new InvalidOperationException();
                }
            }
        }

        protected virtual void ClearImage(Bitmap image)
        {
            FastImageIO.ClearImage(image);
        }

        protected virtual Bitmap CopyImage(Bitmap srcImage)
        {
            return FastImageIO.CopyImage(srcImage);
        }

        protected virtual Bitmap CopyImage(Bitmap srcImage, Bitmap destImage)
        {
            return FastImageIO.CopyImage(srcImage, destImage);
        }

        /// <summary>
        /// Decodes a file into a new standalone Bitmap in Format without touching the cache;
        /// GetImageCopy uses it for files that are not cached.
        /// </summary>
        private Bitmap LoadImage(string fullPath)
        {
            BitmapSource bitmapSource;

            using (Stream stream = new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                BitmapDecoder bitmapDecoder = null;
                // The decoder is chosen by file extension, ignoring case; other extensions throw.
                switch (Path.GetExtension(fullPath).ToLower())
                {
                    case ".png":
                        // PreservePixelFormat keeps the file's own format so the explicit
                        // conversion below decides the result, and OnLoad decodes all pixels now,
                        // so the stream can be closed when the using block ends.
                        bitmapDecoder = new PngBitmapDecoder(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                        break;
                    case ".tif":
                    case ".tiff":
                        bitmapDecoder = new TiffBitmapDecoder(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                        break;
                    case ".bmp":
                        bitmapDecoder = new BmpBitmapDecoder(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                        break;
                    case ".jpg":
                    case ".jpeg":
                        bitmapDecoder = new JpegBitmapDecoder(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                        break;
                    default:
                        throw new Exception("Unknown image format.");
                }
                bitmapSource = bitmapDecoder.Frames[0];
            }
            bitmapSource = ConvertLoadedImageToOwnFormat(bitmapSource);
            return bitmapSource.GetBitmap();
        }

        /// <summary>
        /// Decodes a file into a cached bitmap, reusing a free cached bitmap of the same size and
        /// format when one is available, and returns a new cache reference that the caller must
        /// dispose.
        /// </summary>
        private Reference<Bitmap> LoadImageRecycleCache(string fullPath, bool keepAsTopmost)
        {
            BitmapSource bitmapSource;

            using (Stream stream = new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                BitmapDecoder bitmapDecoder = null;
                switch (Path.GetExtension(fullPath).ToLower())
                {
                    case ".png":
                        bitmapDecoder = new PngBitmapDecoder(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                        break;
                    case ".tif":
                    case ".tiff":
                        bitmapDecoder = new TiffBitmapDecoder(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                        break;
                    case ".bmp":
                        bitmapDecoder = new BmpBitmapDecoder(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                        break;
                    case ".jpg":
                    case ".jpeg":
                        bitmapDecoder = new JpegBitmapDecoder(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                        break;
                    default:
                        throw new Exception("Unknown image format.");
                }
                bitmapSource = bitmapDecoder.Frames[0];
            }
            bitmapSource = ConvertLoadedImageToOwnFormat(bitmapSource);

            var bitmapValidator = new BitmapValidator(new Size(bitmapSource.PixelWidth, bitmapSource.PixelHeight), Format.ConvertPixelFormat());

            Bitmap bitmap;
            lock (imageCache)
            {
                // A zero timeout makes the lookup return at once; null means no free bitmap
                // matched and a new one is created.
                bitmap = imageCache.GetFreeItem(bitmapValidator.IsBitmapSuitable, TimeSpan.Zero);
            }
            if (bitmap == null)
            {
                bitmap = CreateImage(new Size(bitmapSource.PixelWidth, bitmapSource.PixelHeight));
            }
            bitmapSource.CopyToBitmap(bitmap);

            lock (imageCache)
            {
                // An existing entry under this key is moved to a unique "Deprecated_" key rather
                // than overwritten, so anyone still holding its reference keeps a valid bitmap
                // while the key points to the new one.
                if (imageCache.IsCached(fullPath))
                    imageCache.Move(fullPath, "Deprecated_" + Guid.NewGuid().ToString());

                imageCache.Add(fullPath, bitmap);

                // Swaps the held top tile reference to the new bitmap, disposing the old reference
                // first so the replaced bitmap is not kept alive.
                if (keepAsTopmost)
                {
                    if (topmostImageReference != null)
                    {
                        topmostImageReference.Dispose();
                        topmostImageReference = null;
                    }
                    topmostImageReference = imageCache.Get(fullPath);
                }
                return imageCache.Get(fullPath);
            }
        }


        /// <summary>
        /// Gives a blank tile-sized bitmap under the given key for tiles with no file, either a
        /// cleared recycled bitmap or a new one, with the same replacement rule as loading.
        /// </summary>
        private Reference<Bitmap> CreateImageRecycleCache(string key)
        {
            var bitmapValidator = new BitmapValidator(TileSize, Format.ConvertPixelFormat());

            Bitmap bitmap;
            lock (imageCache)
            {
                bitmap = imageCache.GetFreeItem(bitmapValidator.IsBitmapSuitable);
            }
            if (bitmap != null)
            {
                ClearImage(bitmap);
            }
            else
            {
                bitmap = CreateTileImage();
            }

            lock (imageCache)
            {
                if (imageCache.IsCached(key))
                    imageCache.Move(key, "Deprecated_" + Guid.NewGuid().ToString());

                imageCache.Add(key, bitmap);

                return imageCache.Get(key);
            }
        }

        /// <summary>
        /// Adds a background load request unless one with the same key is already waiting; the
        /// file's existence is not checked here, so a missing file ends in QueuedImageError from
        /// the worker.
        /// </summary>
        public void QueueLoad(int level, int column, int row)
        {
            var key = GenerateFilename(level, column, row);

            var imageLoadRequest = new ImageLoadRequest { Key = key, Level = level, Column = column, Row = row };

            lock (imageLoadRequestQueue)
            {
                if (imageLoadRequestQueue.Get(imageLoadRequest.Key) == null)
                {
                    imageLoadRequestQueue.Add(imageLoadRequest);
                    IsBusy = true;
                }
            }
        }

        public event EventHandler<ImageLoadedEventArgs> QueuedImageLoaded;

        /// <summary>
        /// Raised on the worker thread, not the caller's thread.
        /// </summary>
        protected void OnQueuedImageLoaded(System.Drawing.Image image, int level, int column, int row)
        {
            var handler = QueuedImageLoaded;
            if (handler != null)
            {
                var args = new ImageLoadedEventArgs { Image = image, Level = level, Column = column, Row = row };
                handler(this, args);
            }
        }

        public event EventHandler<ImageLoadErrorArgs> QueuedImageError;

        protected void OnQueuedImageError(Exception ex, int level, int column, int row)
        {
            var handler = QueuedImageError;
            if (handler != null)
            {
                var args = new ImageLoadErrorArgs { Exception = ex, Level = level, Column = column, Row = row };
                handler(this, args);
            }
        }
        #endregion //Image loading
        /// <summary>
        /// Returns Cached when the tile is usable from memory, NotCached when only the file exists
        /// and DoesNotExist otherwise. While the top tile is held, an invalidated tile at a deeper
        /// level counts as cached only if the top tile is also invalid; otherwise the file check
        /// decides.
        /// </summary>
        public virtual ImageCacheState CheckImage(int level, int column, int row, bool invalidOk = true)
        {
            var key = GenerateFilename(level, column, row);
            lock (imageCache)
            {
                if (level > 0 && topmostImageReference != null && imageCache.IsInvalid(key))
                {
                    var topKey = GenerateFilename(0, 0, 0);
                    if (imageCache.IsInvalid(topKey))
                        return ImageCacheState.Cached;
                }
                else
                {
                    // An invalidated entry still counts as cached when invalidOk is true, because
                    // its stale bitmap can be shown until it is reloaded.
                    if (imageCache.IsCached(key) || (invalidOk && imageCache.IsInvalid(key)))
                        return ImageCacheState.Cached;
                }
            }
            if (File.Exists(key))
                return ImageCacheState.NotCached;
            return ImageCacheState.DoesNotExist;
        }

        /// <summary>
        /// Returns a bitmap the caller owns: a copy of the cached one, a fresh decode of the file,
        /// or a new blank tile, and none of them is added to the cache.
        /// </summary>
        public virtual Bitmap GetImageCopy(int level, int column, int row)
        {
            lock (imageCache)
            {
                var key = GenerateFilename(level, column, row);
                using (var reference = imageCache.Get(key))
                {
                    if (reference == null)
                    {
                        if (File.Exists(key))
                            return this.LoadImage(key);
                        else
                            return CreateTileImage();
                    }

                    // The cached bitmap is locked while copying, so other users that lock the same
                    // bitmap cannot change it during the copy.
                    lock (reference.Resource)
                        return CopyImage(reference.Resource);
                }
            }
        }

        /// <summary>
        /// Returns a cache reference the caller must dispose. A stale entry is returned as is and a
        /// background reload is queued when invalidOk is true; otherwise it is dropped and the tile
        /// is reloaded here.
        /// </summary>
        public Reference<Bitmap> GetImage(int level, int column, int row, bool invalidOk = true)
        {
            var key = GenerateFilename(level, column, row);
            Reference<Bitmap> reference = null;
            lock (imageCache)
            {
                reference = imageCache.Get(key);
                if (imageCache.IsInvalid(key))
                {
                    if (invalidOk)
                        QueueLoad(level, column, row);
                    else
                    {
                        reference.Dispose();
                        reference = null;
                    }
                }
            }

            // On a miss, an existing file is decoded synchronously and a missing one becomes a
            // blank tile; both results go into the cache.
            if (reference == null)
            {
                if (File.Exists(key))
                {
                    var keepAsTopmost = keepTopmost && level == 0;
                    reference = LoadImageRecycleCache(key, keepAsTopmost);
                }
                else
                    reference = CreateImageRecycleCache(key);
            }

            return reference;
        }

        protected virtual Bitmap CreateTileImage()
        {
            return CreateImage(TileSize);
        }

        /// <summary>
        /// Converts the WPF Format to the matching GDI pixel format so new bitmaps pass
        /// BitmapValidator checks built the same way.
        /// </summary>
        public virtual Bitmap CreateImage(Size size)
        {
            return new Bitmap(size.Width, size.Height, Format.ConvertPixelFormat());
        }

        /// <summary>
        /// Returns the input itself when formats already match; otherwise it returns a lazily
        /// converting FormatConvertedBitmap wrapping the input.
        /// </summary>
        public virtual BitmapSource ConvertDrawnImageToOwnFormat(BitmapSource sourceImage)
        {
            if (sourceImage.Format != Format)
            {
                var bitmapSource = new FormatConvertedBitmap();
                bitmapSource.BeginInit();
                bitmapSource.Source = sourceImage;
                bitmapSource.DestinationFormat = Format;
                bitmapSource.EndInit();

                return bitmapSource;
            }
            return sourceImage;
        }

        protected virtual BitmapSource ConvertLoadedImageToOwnFormat(BitmapSource sourceImage)
        {
            if (sourceImage.Format != Format)
            {
                var bitmapSource = new FormatConvertedBitmap();
                bitmapSource.BeginInit();
                bitmapSource.Source = sourceImage;
                bitmapSource.DestinationFormat = Format;
                bitmapSource.EndInit();

                return bitmapSource;
            }
            return sourceImage;
        }

        /// <summary>
        /// The first image saved while the disk format is undefined fixes the disk format and is
        /// written unconverted; later saves are converted to it. For example, with no top tile on
        /// disk at start, a first save in Bgra32 makes every later file Bgra32.
        /// </summary>
        protected virtual BitmapSource ConvertSavedImageToDiskFormat(BitmapSource sourceImage)
        {
            if (DiskPixelFormat == ImageUtilities.UndefinedPixelFormat)
                DiskPixelFormat = sourceImage.Format;
            else if (sourceImage.Format != DiskPixelFormat)
            {
                var bitmapSource = new FormatConvertedBitmap();
                bitmapSource.BeginInit();
                bitmapSource.Source = sourceImage;
                bitmapSource.DestinationFormat = DiskPixelFormat;
                bitmapSource.EndInit();

                return bitmapSource;
            }
            return sourceImage;
        }

        /// <summary>
        /// Clears this provider's cache entries, then renames the folder to a unique sibling name
        /// and deletes that copy on the thread pool, so the original path is free at once while the
        /// slow delete runs in the background.
        /// </summary>
        public void DeleteAll()
        {
            lock (imageCache)
            {
                DeleteCache();

                var moveDirectoryName = fileSystemLocation + "_ToDelete_" + Guid.NewGuid().ToString("N");
                try
                {
                    if (System.IO.Directory.Exists(fileSystemLocation))
                    {
                        System.IO.Directory.Move(fileSystemLocation, moveDirectoryName);
                        ThreadPool.QueueUserWorkItem(DeleteDirectory, moveDirectoryName);
                    }

                }
                catch (Exception ex) { Log.Write("Error caught while trying to delete pyramid files: " + ex.Message, LogSeverity.Error); }
            }
        }

        /// <summary>
        /// Marks only this provider's entries stale; stale bitmaps stay usable through GetImage
        /// with invalidOk until they are reloaded.
        /// </summary>
        public void InvalidateCache()
        {
            lock (imageCache)
            {
                foreach (var key in imageCache.Keys)
                {
                    if (key.StartsWith(fileSystemLocation))
                        imageCache.Invalidate(key);
                }

                // Reloads the top tile at once so the held reference is refreshed after
                // invalidation.
                if (keepTopmost)
                {
                    QueueLoad(0, 0, 0);
                }
            }
        }

        public void DeleteCache()
        {
            lock (imageCache)
            {
                if (topmostImageReference != null)
                {
                    topmostImageReference.Dispose();
                    topmostImageReference = null;
                }

                // Keys are collected first because removing entries while enumerating Keys would
                // change the collection being enumerated.
                var removeKeys = new List<string>();

                foreach (var key in imageCache.Keys)
                {
                    if (key.StartsWith(fileSystemLocation))
                        removeKeys.Add(key);
                }
                foreach (var key in removeKeys)
                    imageCache.Remove(key);
            }
        }

        /// <summary>
        /// Tries up to ten times, sleeping ten seconds after each failure, including the last, and
        /// then gives up silently.
        /// </summary>
        private void DeleteDirectory(object o)
        {
            var moveDirectoryName = (string)o;
            var deleted = false;
            for (var i = 0; i < 10 && !deleted; i++)
            {
                try
                {
                    System.IO.Directory.Delete(moveDirectoryName, true);
                    deleted = true;
                }
                catch
                {
                    System.Threading.Thread.Sleep(TimeSpan.FromSeconds(10));
                }
            }
        }

        /// <summary>
        /// Writes the bitmap to its tile path, creating folders as needed, and converts it to the
        /// disk format first; the cache is not updated here, so callers signal changes through
        /// ImageChanged.
        /// </summary>
        public virtual void SaveImage(Bitmap image, int level, int column, int row)
        {
            var filepath = GenerateFilename(level, column, row);
            if(!Directory.Exists(Path.GetDirectoryName(filepath)))
                Directory.CreateDirectory(Path.GetDirectoryName(filepath));

            var bitmapSource = image.GetBitmapSource();
            bitmapSource = ConvertSavedImageToDiskFormat(bitmapSource);

            

            BitmapEncoder encoder = null;
            switch (Path.GetExtension(filepath).ToLower())
            {
                case ".png":
                    encoder = new PngBitmapEncoder();
                    break;
                case ".tif":
                case ".tiff":
                    encoder = new TiffBitmapEncoder(){Compression = tiffCompression};
                    break;
                case ".bmp":
                    encoder = new BmpBitmapEncoder();
                    break;
                case ".jpg":
                case ".jpeg":
                    encoder = new JpegBitmapEncoder();
                    break;
                default:
                    // Unknown extensions fall back to the GDI Bitmap save, which bypasses the disk
                    // format conversion and the retry loop below.
                    image.Save(filepath);
                    break;
            }

            if (encoder != null)
            {
                encoder.Frames.Add(BitmapFrame.Create(bitmapSource));

                // Up to four attempts with two seconds between them; the fourth failure rethrows
                // the last exception.
                var retryCount = 4;
                var success = false;
                while (!success && retryCount > 0)
                {
                    try
                    {
                        using (FileStream fileStream = new FileStream(filepath, FileMode.Create))
                        {
                            encoder.Save(fileStream);
                            success = true;
                        }
                    }
                    catch
                    {
                        retryCount--;
                        if (retryCount <= 0)
                            throw;
                        System.Threading.Thread.Sleep(2000);
                    }
                }
            }
        }

        /// <summary>
        /// Removes the tile from cache and disk, releasing the held top reference first when the
        /// top tile is deleted.
        /// </summary>
        public void DeleteImage(int level, int column, int row)
        {
            var filepath = GenerateFilename(level, column, row);
            lock (imageCache)
            {
                if (level == 0 && topmostImageReference != null)
                {
                    topmostImageReference.Dispose();
                    topmostImageReference = null;
                }
                imageCache.Remove(filepath);
                if (File.Exists(filepath))
                    File.Delete(filepath);
            }
        }

        /// <summary>
        /// Renames a tile in cache and on disk. If the old tile is not cached, any entry under the
        /// new key is removed so it cannot show a stale image. Returns false only when the file
        /// move fails.
        /// </summary>
        public bool MoveImage(Int32 oldLevel, Int32 oldColumn, Int32 oldRow, Int32 newLevel, Int32 newColumn, Int32 newRow)
        {
            var oldFilepath = GenerateFilename(oldLevel, oldColumn, oldRow);
            var newFilepath = GenerateFilename(newLevel, newColumn, newRow);
            lock (imageCache)
            {
                // The held top reference is released before moving because its key may be the old
                // or the new path.
                if ((oldLevel == 0 || newLevel == 0) && topmostImageReference != null)
                {
                    topmostImageReference.Dispose();
                    topmostImageReference = null;
                }

                using (var reference = imageCache.Get(oldFilepath))
                {
                    if (reference != null)
                        imageCache.Move(oldFilepath, newFilepath);
                    else
                        imageCache.Remove(newFilepath);
                }

                // Takes a new top reference after the move; it is null if nothing was cached under
                // the new path.
                if (keepTopmost && newLevel == 0)
                    topmostImageReference = imageCache.Get(newFilepath);

                if (File.Exists(oldFilepath))
                {
                    System.IO.Directory.CreateDirectory(Path.GetDirectoryName(newFilepath));
                    try
                    {
                        // File.Move throws when the target file already exists, and that case
                        // returns false here.
                        File.Move(oldFilepath, newFilepath);
                    }
                    catch (Exception)
                    {
                        Log.Write("Error while trying to rename file", LogSeverity.Error);
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Marks a cached tile stale after its file has changed; uncached tiles need nothing since
        /// the next GetImage reads the file.
        /// </summary>
        public void ImageChanged(int level, int column, int row)
        {
            var filepath = GenerateFilename(level, column, row);
            lock (imageCache)
            {
                if (imageCache.IsCached(filepath))
                {
                    imageCache.Invalidate(filepath);

                    // Only the top tile is reloaded eagerly, so the held top reference follows the
                    // new file.
                    if (keepTopmost && level == 0)
                    {
                        QueueLoad(level, column, row);
                    }
                }
            }
        }

        public String FilePathTemplate { get; private set; }

        public virtual PixelFormat Format
        {
            get { return format; }
            set
            {
                if (format != value)
                {
                    format = value;
                }
            }
        }

        public virtual PixelFormat DiskPixelFormat
        {
            get { return diskFormat; }
            set
            {
                if (diskFormat != value)
                {
                    diskFormat = value;
                }
            }
        }

        /// <summary>
        /// Setting a different parameters object moves the change subscription to it and
        /// invalidates the cache; any later property change on it invalidates again.
        /// </summary>
        public IPreprocessParameters PreprocessParameters
        {
            get { return preprocessParameters; }
            set
            {
                if (!Equals(preprocessParameters, value))
                {
                    if (preprocessParameters != null)
                    {
                        preprocessParameters.PropertyChanged -= PreprocessParameters_PropertyChanged;
                    }

                    preprocessParameters = value;

                    if (preprocessParameters != null)
                    {
                        preprocessParameters.PropertyChanged += PreprocessParameters_PropertyChanged;
                    }

                    ApplyNewPreprocessParameters();
                }
            }
        }

        private void PreprocessParameters_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            ApplyNewPreprocessParameters();
        }

        /// <summary>
        /// Virtual so subclasses can react differently to new preprocessing settings; by default
        /// all of this provider's tiles become stale.
        /// </summary>
        protected virtual void ApplyNewPreprocessParameters()
        {
            InvalidateCache();
        }

        public bool IsBusy
        {
            get
            {
                lock (isBusyLock)
                {
                    return isBusy;
                }
            }
            // Raises IsBusyChanged only on a real change, while still holding the lock, on
            // whichever thread changed it: the worker or a QueueLoad caller.
            private set
            {
                lock (isBusyLock)
                {
                    if (isBusy != value)
                    {
                        isBusy = value;
                        OnIsBusyChanged();
                    }
                }
            }
        }

        public event EventHandler<PyramidRenderer.Types.EventArgs<bool>> IsBusyChanged;

        private void OnIsBusyChanged()
        {
            IsBusyChanged?.Invoke(this, new Types.EventArgs<bool>(IsBusy));
        }

        #region IDisposable Members
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Signals the worker to stop; only with a private cache does it wait for the worker to
        /// finish and then dispose the cache, since a shared cache may still be in use by others.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    lock (quitLock)
                    {
                        if (quitWorkerThreads != null)
                            quitWorkerThreads.Set();

                        if (privateCache)
                        {
                            imageLoadThread.Join();
                            imageCache.Dispose();
                        }
                    }
                }
                disposed = true;
            }
        }

        #endregion

        #region PixelArray Preprocessing

        /// <summary>
        /// Creates a bitmapsource from the source pixel array pointed to by buffer.
        /// WARNING: The parameters are not checked for validity. 
        /// </summary>
        private WriteableBitmap PixelsToBitmapSource(int pixelWidth, int pixelHeight, PixelFormat pixelFormat, IntPtr buffer, int bufferSize, int stride, System.Drawing.Imaging.ColorPalette palette)
        {
            // The buffer is recreated when missing or when it belongs to another thread's
            // dispatcher, because a WriteableBitmap can only be used on its own thread; the
            // dependent transformed buffer is reset with it.
            if (bitmapSourceBuffer == null || !bitmapSourceBuffer.CheckAccess())
            {
                transformedBitmapBuffer = null;
                bitmapSourceBuffer = new WriteableBitmap(pixelWidth, pixelHeight, 96, 96, pixelFormat, palette.ConvertPalette());
            }
            else if (bitmapSourceBuffer.PixelWidth != pixelWidth || bitmapSourceBuffer.PixelHeight != pixelHeight || bitmapSourceBuffer.Format != pixelFormat)
            {
                throw new ArgumentException("Buffer parameters changed.");
            }

            // Copies the caller's pixels into the reused buffer; the returned bitmap is
            // overwritten by the next call on this thread.
            bitmapSourceBuffer.WritePixels(new System.Windows.Int32Rect(0, 0, pixelWidth, pixelHeight), buffer, bufferSize, stride);

            return bitmapSourceBuffer;
        }

        protected virtual WriteableBitmap VirtualBilinearShrinkHalfSize(WriteableBitmap bitmapSource)
        {
            return bitmapSource.BilinearShrinkHalfSize(false);
        }

        /// <summary>
        /// Turns a raw pixel buffer into a bitmap source: it is copied into the reused buffer,
        /// shrunk through VirtualBilinearShrinkHalfSize and, if needed, converted to Format with
        /// the given palette.
        /// </summary>
        public BitmapSource PixelsToScaledBitmapSource(Size sourceSize, Size targetSize, PixelFormat pixelFormat, IntPtr buffer, int bufferSize, int stride, System.Drawing.Imaging.ColorPalette palette)
        {
            var bitmapSource = PixelsToBitmapSource(sourceSize.Width, sourceSize.Height, pixelFormat, buffer, bufferSize, stride, palette);

            transformedBitmapBuffer = VirtualBilinearShrinkHalfSize(bitmapSource);

            if (formatBitmapBuffer != null && formatBitmapBuffer.CheckAccess())
                formatBitmapBuffer.Source = transformedBitmapBuffer;

            if (transformedBitmapBuffer.Format != Format)
            {
                // A new converter is built when none is usable on this thread or its source is not
                // the current shrunk bitmap; AlphaThreshold 1.0 and the palette apply when
                // converting to an indexed format.
                if (formatBitmapBuffer == null || !formatBitmapBuffer.CheckAccess() || formatBitmapBuffer.Source != transformedBitmapBuffer)
                {
                    formatBitmapBuffer = new FormatConvertedBitmap();
                    formatBitmapBuffer.BeginInit();
                    formatBitmapBuffer.Source = transformedBitmapBuffer;
                    formatBitmapBuffer.DestinationFormat = Format;
                    formatBitmapBuffer.DestinationPalette = palette.ConvertPalette();
                    formatBitmapBuffer.AlphaThreshold = 1.0;
                    formatBitmapBuffer.EndInit();
                }
                return formatBitmapBuffer;
            }

            // Returned without conversion when the shrunk bitmap is already in Format.
            return transformedBitmapBuffer;
        }

        #endregion //PixelArray Preprocessing
    }
}
