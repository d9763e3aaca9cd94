/*
 * Renders computed pyramid tiles on a background thread and serves them from a compound bitmap
 * cache. QueueLoad puts a renderer request, keyed by its tile under FileSystemLocation, into a
 * keyed queue. The worker thread started by the constructor takes requests from that queue and
 * loads each request's input files through the 8-bit or 32-bit cache. The request's renderer
 * blends those inputs into an output bitmap, which is stored under the request key, and the loaded
 * tiles are reported in batches. GetImage, CheckImage and the tile methods read and invalidate the
 * same cache under a lock on it. Replacing or editing the preprocess parameters invalidates every
 * key of this provider, and Dispose signals the worker to stop.
 */
using Fei.Common.Cache;
using Fei.Logging;
using PyramidRenderer.ComputedTileImageProviderUtils;
using PyramidRenderer.Utils;
using PyramidRenderer.Various;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace PyramidRenderer
{
    /// <summary>
    /// A tile image provider whose tiles are not files but are computed from other tiles
    /// (e.g. one tile per channel blended into one colour tile). A background worker renders
    /// the queued tiles into the compound cache and reports them in batches.
    /// </summary>
    public abstract class ComputedTileImageProvider : ITileImageProvider, IBusy, IDisposable
    {
        #region Fields

        /// <summary>
        /// Passed to ImageUpdateNotifications together with OnQueuedImageLoaded; the worker also
        /// flushes the notifications itself whenever the queue drains.
        /// </summary>
        private static readonly TimeSpan MaximumNotificationDelay = TimeSpan.FromMilliseconds(500);
        /// <summary>
        /// Incremented for each new instance so that the worker threads of different providers get
        /// different names.
        /// </summary>
        private static int threadNameId;

        protected readonly bool keepTopmost;
        protected readonly PerseusBitmapCache imageCache8b;
        protected readonly PerseusBitmapCache imageCache32b;
        protected readonly PerseusBitmapCache compoundImageCache;
        /// <summary>
        /// Requests keyed by their tile key. QueueLoad and the worker both lock on the queue, and
        /// its QueueNotEmpty handle is what wakes the worker.
        /// </summary>
        protected readonly Queue<string, ImageRenderer> imageLoadRequestQueue = new Queue<string, ImageRenderer>();
        /// <summary>
        /// An extra reference to the latest level-0 tile, kept only when keepTopmost is set. It is
        /// taken in Render, and DisposeTopMostCache releases it before it is replaced or dropped.
        /// </summary>
        protected Reference<Bitmap> topmostTileCache;

        private readonly ImageUpdateNotifications imageUpdateNotifications;
        /// <summary>
        /// Set by Dispose. It is first in the WaitAny array, so WaitAny reports it rather than the
        /// queue when both are signalled.
        /// </summary>
        private readonly ManualResetEvent quitWorkerThreads = new ManualResetEvent(false);
        private readonly Thread imageLoadThread;

        /// <summary>
        /// Stays undefined until assigned. The PreprocessParameters setter fills it in from the
        /// first existing input file of tile 0,0,0.
        /// </summary>
        private PixelFormat diskFormat = ImageUtilities.UndefinedPixelFormat;
        private IPreprocessParameters preprocessParameters;
        private bool isBusy;
        private readonly object isBusyLock = new object();
        private bool disposed;

        #endregion Fields

        /// <summary>
        /// A request to render one compound tile.
        /// </summary>
        public abstract class ImageRenderer : Queue<string, ImageRenderer>.IQueueItem, ITileRenderRequest
        {
            /// <summary>
            /// Captures the tile, its key and a snapshot of the owner's parameters at the moment
            /// the request is made, so a queued request renders with those values.
            /// </summary>
            protected ImageRenderer(ComputedTileImageProvider owner, int level, int column, int row, string keySuffix)
            {
                Owner = owner;
                Level = level;
                Column = column;
                Row = row;
                // For example, level 2, column 3, row 1 and suffix "_a" give "computed_2_3_1_a"
                // under FileSystemLocation. Because every key starts with that location,
                // InvalidateCompoundCache and DeleteCache can find this provider's entries with
                // StartsWith.
                Key = KeyFor(owner, level, column, row, keySuffix);
                PreProcessParametersCopied = CopyOf(owner.PreprocessParameters);
            }

            public ComputedTileImageProvider Owner { get; }
            public string Key { get; }
            public int Level { get; }
            public int Column { get; }
            public int Row { get; }

            /// <summary>
            /// The worker skips any request whose value is false without rendering or reporting it.
            /// The base class always answers true.
            /// </summary>
            public virtual bool StillCurrent
            {
                get { return true; }
            }

            /// <summary>
            /// The provider's preprocess parameters as they were when the request was made.
            /// </summary>
            protected IPreprocessParameters PreProcessParametersCopied { get; }

            public static string KeyFor(ComputedTileImageProvider owner, int level, int column, int row, string keySuffix)
            {
                return Path.Combine(owner.FileSystemLocation, string.Format("computed_{0}_{1}_{2}{3}", level, column, row, keySuffix));
            }

            internal IEnumerable<Tuple<string, int>> GetFilesRequired()
            {
                return GetFilesRequiredInternal();
            }

            /// <summary>
            /// The files the tile is computed from, each with a value handed on to <see cref="RenderCompoundImage"/>.
            /// </summary>
            protected abstract IEnumerable<Tuple<string, int>> GetFilesRequiredInternal();

            /// <summary>
            /// Receives the loaded input bitmaps, each paired with the int that
            /// GetFilesRequiredInternal gave its file. It draws into output, a bitmap of TileSize
            /// in Format.
            /// </summary>
            public abstract void RenderCompoundImage(IEnumerable<Tuple<Bitmap, int>> inputImages, Bitmap output);

            public abstract ImageRenderer CloneRequestWhenMovedToNewLocation(int newLevel, int newColumn, int newRow);

            /// <summary>
            /// Only MultiChannelPreprocessParameters is copied, channel by channel, along with its
            /// AdditiveAlpha. Any other type, and null, is handed back as the same instance.
            /// </summary>
            private static IPreprocessParameters CopyOf(IPreprocessParameters parameters)
            {
                var multiParameters = parameters as MultiChannelPreprocessParameters;
                if (multiParameters == null)
                    return parameters;

                var copy = new MultiChannelPreprocessParameters(multiParameters.Channels.Count) { AdditiveAlpha = multiParameters.AdditiveAlpha };
                for (var i = 0; i < multiParameters.Channels.Count; i++)
                    ((ChannelParameters)copy.Channels[i]).CopyFrom((ChannelParameters)multiParameters.Channels[i]);
                return copy;
            }
        }

        /// <summary>
        /// The caches are passed in rather than created here. The methods that clear or invalidate
        /// entries only touch keys under FileSystemLocation.
        /// </summary>
        protected ComputedTileImageProvider(string fileSystemLocation, System.Drawing.Size tileSize, PerseusBitmapCache cache8b, PerseusBitmapCache cache32b, PerseusBitmapCache compoundCache, bool keepTopmost)
        {
            FileSystemLocation = fileSystemLocation;
            TileSize = tileSize;
            imageCache8b = cache8b;
            imageCache32b = cache32b;
            compoundImageCache = compoundCache;
            this.keepTopmost = keepTopmost;
            imageUpdateNotifications = new ImageUpdateNotifications(OnQueuedImageLoaded, MaximumNotificationDelay);

            // A background thread, so it does not keep the process alive. It starts at once and
            // waits on the queue.
            imageLoadThread = new Thread(ImageLoadThread)
                              {
                                  Name = "ComputedTileImageProvider_Pyramid_ImageLoadThread" + (threadNameId++).ToString(),
                                  IsBackground = true
                              };
            imageLoadThread.Start();
        }

        public string FileSystemLocation { get; }

        public System.Drawing.Size TileSize { get; }

        protected abstract ImageRenderer CreateImageRenderer(int level, int column, int row);

        private IEnumerable<string> FilesRequired(ImageRenderer request)
        {
            // Without preprocess parameters a renderer can't tell which files it needs yet.
            if (PreprocessParameters == null)
                return Enumerable.Empty<string>();
            // Only the path of each pair; the int belongs to the renderer.
            return request.GetFilesRequired().Select(file => file.Item1);
        }

        /// <summary>
        /// The pixel format of the first existing file the tile is computed from.
        /// </summary>
        protected PixelFormat GetImageFormat(int level, int column, int row)
        {
            // Builds a renderer for the tile and returns the format of the first file for which
            // GetImageParameters succeeds. When no file qualifies, or no parameters are set so the
            // list is empty, the result is UndefinedPixelFormat.
            foreach (var file in FilesRequired(CreateImageRenderer(level, column, row)))
            {
                int width, height;
                PixelFormat pixelFormat;
                if (ImageUtilities.GetImageParameters(file, out width, out height, out pixelFormat))
                    return pixelFormat;
            }
            return ImageUtilities.UndefinedPixelFormat;
        }

        #region Rendering

        /// <summary>
        /// Loops until quitWorkerThreads is set. Each wake-up drains the queue one request at a
        /// time.
        /// </summary>
        private void ImageLoadThread()
        {
            var exitRequested = false;
            while (!exitRequested)
            {
                // Index 0 is the quit event and index 1 is the non-empty queue. Without a timeout,
                // no other index can come back.
                switch (WaitHandle.WaitAny(new WaitHandle[] { quitWorkerThreads, imageLoadRequestQueue.QueueNotEmpty }))
                {
                    case 0:
                        exitRequested = true;
                        break;
                    case 1:
                        ImageRenderer request;
                        do
                        {
                            lock (imageLoadRequestQueue)
                            {
                                // Taking and removing the request under one lock keeps QueueLoad
                                // from replacing it in between.
                                request = imageLoadRequestQueue.GetLast();
                                if (request != null)
                                    imageLoadRequestQueue.Remove(request);
                            }

                            // request is null once the queue is empty; it then still passes
                            // through the busy check and the flush below before the loop ends.
                            if (request != null && request.StillCurrent)
                            {
                                imageUpdateNotifications.BeginRequestTimer();
                                try
                                {
                                    // Render leaves the tile in the compound cache, so the worker
                                    // releases the reference it was handed at once.
                                    Render(request).Dispose();
                                    imageUpdateNotifications.Add(request);
                                }
                                catch (Exception ex)
                                {
                                    // A failed tile is reported through QueuedImageError, and the
                                    // loop goes on with the next request.
                                    OnQueuedImageError(ex, request.Level, request.Column, request.Row);
                                }
                            }

                            bool queueEmpty;
                            lock (imageLoadRequestQueue)
                            {
                                // IsBusy is cleared under the same lock that QueueLoad uses to set
                                // it, so a request added meanwhile cannot be hidden behind a false
                                // value.
                                queueEmpty = imageLoadRequestQueue.Count == 0;
                                if (queueEmpty)
                                    IsBusy = false;
                            }
                            // Sends the pending batch as soon as nothing is left to render instead
                            // of holding it back.
                            if (queueEmpty)
                                imageUpdateNotifications.Flush();

                            // A zero timeout only polls, so a Dispose during a long queue stops
                            // the worker after the current request.
                            exitRequested = quitWorkerThreads.WaitOne(0);
                        }
                        while (!exitRequested && request != null);
                        break;
                    default:
                        throw new InvalidOperationException();
                }
            }
        }

        /// <summary>
        /// Renders the tile of the request into the compound cache and returns a reference to it.
        /// </summary>
        private Reference<Bitmap> Render(ImageRenderer request)
        {
            // Inputs are held as references so the finally block can release them on every path,
            // including a failure part-way through loading.
            var inputs = new List<Tuple<Reference<Bitmap>, int>>();
            try
            {
                foreach (var file in request.GetFilesRequired())
                    inputs.Add(Tuple.Create(LoadInputImage(file.Item1), file.Item2));
                Bitmap output;
                lock (compoundImageCache)
                {
                    // A free bitmap from the cache is reused only if it matches TileSize and the
                    // GDI form of Format; otherwise a new one is created.
                    output = compoundImageCache.GetFreeItem(item => item.Size == TileSize && item.PixelFormat == Format.ConvertPixelFormat());
                }
                output = output ?? CreateImage(TileSize);

                try
                {
                    request.RenderCompoundImage(inputs.Select(input => Tuple.Create(input.Item1.Resource, input.Item2)).ToList(), output);
                }
                catch
                {
                    // A bitmap that failed to render was never added to the cache, so it is
                    // disposed here before the exception goes on to the worker or to GetImage.
                    output.Dispose();
                    throw;
                }

                lock (compoundImageCache)
                {
                    // Removing before adding replaces a stale or invalid entry for the same key.
                    compoundImageCache.Remove(request.Key);
                    compoundImageCache.Add(request.Key, output);
                    // For a level-0 tile with keepTopmost set, the previous extra reference is
                    // released before a new one is taken on this tile.
                    if (keepTopmost && request.Level == 0)
                    {
                        DisposeTopMostCache();
                        topmostTileCache = compoundImageCache.Get(request.Key);
                    }
                    // A separate reference for the caller, who must dispose it.
                    return compoundImageCache.Get(request.Key);
                }
            }
            finally
            {
                // Inputs are released only after the output has been cached.
                foreach (var input in inputs)
                    input.Item1.Dispose();
            }
        }

        /// <summary>
        /// Loads a file the tiles are computed from through the cache of its depth; a missing file gives a blank tile.
        /// </summary>
        private Reference<Bitmap> LoadInputImage(string fileName)
        {
            // A depth of 32 uses the 32-bit cache; every other depth, including 16 and undefined,
            // uses the 8-bit cache.
            var cache = DiskPixelFormatDepth == 32 ? imageCache32b : imageCache8b;
            lock (cache)
            {
                var reference = cache.Get(fileName);
                // A valid cached entry is returned as is. An invalid one has its reference
                // released and is loaded again from disk.
                if (reference != null && !cache.IsInvalid(fileName))
                    return reference;
                reference?.Dispose();

                // A missing file becomes a blank tile of the disk depth, so the renderer still
                // receives one input for each file.
                var bitmap = File.Exists(fileName) ? FastImageIO.LoadImage(fileName) : CreateBlankInputImage();
                cache.Remove(fileName);
                cache.Add(fileName, bitmap);
                var cached = cache.Get(fileName);
                if (cached != null)
                    return cached;
                // When the cache gives nothing back after Add, the bitmap is wrapped on its own so
                // the caller still receives a reference it can dispose.
                using (var shared = new SharedDisposable<Bitmap>(bitmap, Guid.NewGuid()))
                    return shared.AddReference();
            }
        }

        private Bitmap CreateBlankInputImage()
        {
            // Depth 8 gives an indexed bitmap with a grayscale palette and 16 gives 16-bit gray.
            // Any other value, including 0 before a format is known, gives 32-bit ARGB.
            switch (DiskPixelFormatDepth)
            {
                case 8:
                    var bitmap = new Bitmap(TileSize.Width, TileSize.Height, System.Drawing.Imaging.PixelFormat.Format8bppIndexed);
                    bitmap.Palette = ImageUtilities.CreateGrayscalePalette();
                    return bitmap;
                case 16:
                    return new Bitmap(TileSize.Width, TileSize.Height, System.Drawing.Imaging.PixelFormat.Format16bppGrayScale);
                default:
                    return new Bitmap(TileSize.Width, TileSize.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            }
        }

        public void QueueLoad(int level, int column, int row)
        {
            var request = CreateImageRenderer(level, column, row);
            lock (imageLoadRequestQueue)
            {
                // A tile that is already waiting is replaced by this request, which carries the
                // current parameters, so the tile is never queued twice.
                imageLoadRequestQueue.Remove(request.Key);
                imageLoadRequestQueue.Add(request);
                IsBusy = true;
            }
        }

        public event EventHandler<ImageLoadedEventArgs> QueuedImageLoaded;

        /// <summary>
        /// Called through the callback given to ImageUpdateNotifications for each tile in a batch.
        /// </summary>
        protected void OnQueuedImageLoaded(Image image, int level, int column, int row)
        {
            QueuedImageLoaded?.Invoke(this, new ImageLoadedEventArgs { Image = image, Level = level, Column = column, Row = row });
        }

        public event EventHandler<ImageLoadErrorArgs> QueuedImageError;

        protected void OnQueuedImageError(Exception ex, int level, int column, int row)
        {
            QueuedImageError?.Invoke(this, new ImageLoadErrorArgs { Exception = ex, Level = level, Column = column, Row = row });
        }

        #endregion Rendering

        #region Tiles

        public virtual ImageCacheState CheckImage(int level, int column, int row, bool invalidOk = true)
        {
            var request = CreateImageRenderer(level, column, row);
            lock (compoundImageCache)
            {
                // With invalidOk, a stale entry still counts as cached.
                if (compoundImageCache.IsCached(request.Key) && (invalidOk || !compoundImageCache.IsInvalid(request.Key)))
                    return ImageCacheState.Cached;
            }
            // Otherwise the answer depends on the files. With no parameters set the file list is
            // empty, so the result is DoesNotExist.
            return FilesRequired(request).Any(File.Exists) ? ImageCacheState.NotCached : ImageCacheState.DoesNotExist;
        }

        /// <summary>
        /// The tile from the compound cache. A tile that isn't there (or is invalid) is queued for rendering;
        /// meanwhile invalidOk gives the stale tile or a blank one, otherwise the tile is rendered now.
        /// </summary>
        public Reference<Bitmap> GetImage(int level, int column, int row, bool invalidOk = true)
        {
            var request = CreateImageRenderer(level, column, row);
            Reference<Bitmap> reference;
            lock (compoundImageCache)
            {
                reference = compoundImageCache.Get(request.Key);
                // A stale entry is either returned while a new render is queued, or released so
                // that the tile is rendered below on the calling thread.
                if (reference != null && compoundImageCache.IsInvalid(request.Key))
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

            if (reference != null)
                return reference;
            // Renders on the calling thread, which also goes through the compound cache lock.
            if (!invalidOk)
                return Render(request);

            QueueLoad(level, column, row);
            // The caller gets a reference to a fresh blank bitmap that no cache holds, while the
            // real tile waits in the queue.
            using (var blank = new SharedDisposable<Bitmap>(CreateImage(TileSize), Guid.NewGuid()))
                return blank.AddReference();
        }

        public virtual Bitmap GetImageCopy(int level, int column, int row)
        {
            // Passing false means the copy is always of a current tile, rendered on this thread if
            // necessary.
            using (var reference = GetImage(level, column, row, false))
            {
                // The bitmap is locked during the copy because it stays in the shared cache while
                // others may draw from it.
                lock (reference.Resource)
                    return FastImageIO.CopyImage(reference.Resource);
            }
        }

        public virtual Bitmap CreateImage(System.Drawing.Size size)
        {
            // Uses Format converted to a GDI pixel format, so it matches the bitmaps that Render
            // reuses from the cache.
            return new Bitmap(size.Width, size.Height, Format.ConvertPixelFormat());
        }

        /// <summary>
        /// Computed tiles are not stored: they are rendered again from their files when needed.
        /// </summary>
        public virtual void SaveImage(Bitmap image, int level, int column, int row)
        {
        }

        /// <summary>
        /// Drops the computed tile from the cache; the files it is computed from stay.
        /// </summary>
        public void DeleteImage(int level, int column, int row)
        {
            lock (compoundImageCache)
            {
                // A level-0 delete releases the extra reference whatever keepTopmost is.
                if (level == 0)
                    DisposeTopMostCache();
                compoundImageCache.Remove(CreateImageRenderer(level, column, row).Key);
            }
        }

        public virtual bool MoveImage(int oldLevel, int oldColumn, int oldRow, int newLevel, int newColumn, int newRow)
        {
            var oldKey = CreateImageRenderer(oldLevel, oldColumn, oldRow).Key;
            var newKey = CreateImageRenderer(newLevel, newColumn, newRow).Key;
            lock (compoundImageCache)
            {
                // Whatever the new key held is dropped, then the entry moves; the input files are
                // untouched, and the result is always true.
                compoundImageCache.Remove(newKey);
                compoundImageCache.Move(oldKey, newKey);
            }
            return true;
        }

        public virtual void ImageChanged(int level, int column, int row)
        {
            var key = CreateImageRenderer(level, column, row).Key;
            lock (compoundImageCache)
            {
                // Only an existing entry is marked; an uncached tile will be rendered when it is
                // first asked for.
                if (compoundImageCache.IsCached(key))
                    compoundImageCache.Invalidate(key);
            }
            // Re-queues tile 0,0,0 whatever column and row changed, so the kept top tile is
            // refreshed.
            if (keepTopmost && level == 0)
                QueueLoad(0, 0, 0);
        }

        /// <summary>
        /// Marks every computed tile of this provider for rendering again.
        /// </summary>
        public void InvalidateCompoundCache()
        {
            lock (compoundImageCache)
            {
                // The matching keys are copied to a list before the loop, and only this provider's
                // keys are marked.
                foreach (var key in compoundImageCache.Keys.Where(key => key.StartsWith(FileSystemLocation)).ToList())
                    compoundImageCache.Invalidate(key);
            }
            if (keepTopmost)
                QueueLoad(0, 0, 0);
        }

        protected void DisposeTopMostCache()
        {
            // Releases only this provider's extra reference; the cache entry stays.
            topmostTileCache?.Dispose();
            topmostTileCache = null;
        }

        public void DeleteCache()
        {
            // The compound cache is locked first and then each cache in turn; locking it a second
            // time inside the loop is allowed because Monitor locks are re-entrant.
            lock (compoundImageCache)
            {
                DisposeTopMostCache();
                foreach (var cache in new[] { compoundImageCache, imageCache8b, imageCache32b })
                {
                    lock (cache)
                    {
                        // Input file keys are paths under FileSystemLocation too, so the same
                        // prefix selects this provider's inputs in the 8-bit and 32-bit caches.
                        foreach (var key in cache.Keys.Where(key => key.StartsWith(FileSystemLocation)).ToList())
                            cache.Remove(key);
                    }
                }
            }
        }

        /// <summary>
        /// Drops the cached tiles and deletes the files the tiles are computed from.
        /// </summary>
        public void DeleteAll()
        {
            DeleteCache();
            try
            {
                if (Directory.Exists(FileSystemLocation))
                    Directory.Delete(FileSystemLocation, true);
            }
            catch (Exception) { Log.Write("Error caught while trying to delete pyramid files.", LogSeverity.Error); }
        }

        #endregion Tiles

        #region Formats and parameters

        public string FilePathTemplate { get; protected set; }

        /// <summary>
        /// The format of the computed tiles, as the channel mixer writes them.
        /// </summary>
        public virtual PixelFormat Format
        {
            // Pbgra32, whose GDI form CreateImage and the cache lookup in Render both use.
            get { return PixelFormats.Pbgra32; }
        }

        public virtual PixelFormat DiskPixelFormat
        {
            get { return diskFormat; }
            set
            {
                diskFormat = value;
                // For example, Gray16 sets the depth to 16, so blank inputs become 16-bit gray and
                // loading goes through the 8-bit cache. The depth can also be set on its own.
                DiskPixelFormatDepth = value.BitsPerPixel;
            }
        }

        /// <summary>
        /// Bits per pixel of the files the tiles are computed from.
        /// </summary>
        public int DiskPixelFormatDepth { get; set; }

        public IPreprocessParameters PreprocessParameters
        {
            get { return preprocessParameters; }
            set
            {
                // Assigning the same or an equal object changes nothing and invalidates nothing.
                if (!Equals(preprocessParameters, value))
                {
                    if (preprocessParameters != null)
                        preprocessParameters.PropertyChanged -= PreprocessParameters_PropertyChanged;

                    preprocessParameters = value;

                    // The subscription makes in-place edits of the parameters invalidate the tiles
                    // as well.
                    if (preprocessParameters != null)
                        preprocessParameters.PropertyChanged += PreprocessParameters_PropertyChanged;

                    // The disk format is taken from tile 0,0,0 only while it is undefined. If no
                    // file can be read yet, it stays undefined and is tried again on the next
                    // assignment.
                    if (DiskPixelFormat == ImageUtilities.UndefinedPixelFormat)
                        DiskPixelFormat = GetImageFormat(0, 0, 0);
                    InvalidateCompoundCache();
                }
            }
        }

        private void PreprocessParameters_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            InvalidateCompoundCache();
        }

        public virtual BitmapSource ConvertDrawnImageToOwnFormat(BitmapSource sourceImage)
        {
            // An image already in Format is returned unchanged; any other is converted with no
            // palette and an alpha threshold of 0.
            return sourceImage.Format == Format ? sourceImage : new FormatConvertedBitmap(sourceImage, Format, null, 0.0);
        }

        public BitmapSource PixelsToScaledBitmapSource(System.Drawing.Size sourceSize, System.Drawing.Size targetSize, PixelFormat pixelFormat, IntPtr buffer, int bufferSize, int stride, System.Drawing.Imaging.ColorPalette palette)
        {
            var source = BitmapSource.Create(sourceSize.Width, sourceSize.Height, 96, 96, pixelFormat, palette.ConvertPalette(), buffer, bufferSize, stride);
            // Scale factors are target over source for each axis; for example, 512 to 256 pixels
            // gives 0.5.
            return new TransformedBitmap(source, new ScaleTransform((double)targetSize.Width / sourceSize.Width, (double)targetSize.Height / sourceSize.Height));
        }

        #endregion Formats and parameters

        public bool IsBusy
        {
            get
            {
                lock (isBusyLock)
                {
                    return isBusy;
                }
            }
            // IsBusyChanged is raised only when the value changes, on the calling thread, while
            // isBusyLock is held. When QueueLoad or the worker sets the value, the queue lock is
            // held too.
            private set
            {
                lock (isBusyLock)
                {
                    if (isBusy != value)
                    {
                        isBusy = value;
                        IsBusyChanged?.Invoke(this, new Types.EventArgs<bool>(value));
                    }
                }
            }
        }

        public event EventHandler<Types.EventArgs<bool>> IsBusyChanged;

        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    // Signals the worker without waiting for it, so it stops after its current
                    // request. The caches that were passed in are left as they are apart from the
                    // top tile's extra reference.
                    quitWorkerThreads.Set();
                    DisposeTopMostCache();
                    if (preprocessParameters != null)
                        preprocessParameters.PropertyChanged -= PreprocessParameters_PropertyChanged;
                }
                disposed = true;
            }
        }

        #endregion
    }
}
