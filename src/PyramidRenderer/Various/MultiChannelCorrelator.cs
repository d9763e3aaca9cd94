/*
 * Blends several same-sized channel bitmaps into one result bitmap on a dedicated STA worker
 * thread. Callers pass their channels to CreateMultiChannel, which validates sizes and counts,
 * queues a request under the caller's key (or joins a queued request with an equal key) and blocks
 * until the worker signals it. For 8- and 16-bit channels the worker builds one shader per channel
 * and runs them in parallel tasks. It then hands every visible channel's pixels to a single mixer
 * shader and copies the mixer output into the result. Dispose signals the worker to stop and waits
 * for it to exit.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Fei.Logging;
using PyramidRenderer.Shaders;
using PyramidRenderer.Utils;

namespace PyramidRenderer.Various
{
    /// <summary>
    /// Instance gives a shared correlator for 1024 by 1024 images; other sizes need their own
    /// instance through the constructors, and each instance starts its own worker thread.
    /// </summary>
    public class MultiChannelCorrelator : IMultiChannelCorrelator, IDisposable
    {
        private static object syncObj = new object();
        private static MultiChannelCorrelator instance = null;
        
        /// <summary>
        /// Pairs a channel bitmap with its original depth; PutChannelsTogether picks Gray16 for 16,
        /// Pbgra32 for 32 and Gray8 for any other value.
        /// </summary>
        public class ChannelImageRecord
        {
            public ChannelImageRecord(Bitmap bitmap, int originalPixelDepth)
            {
                Bitmap = bitmap;
                OriginalPixelDepth = originalPixelDepth;
            }

            public Bitmap Bitmap { get; }

            public int OriginalPixelDepth { get; private set; }
        }

        /// <summary>
        /// Carries one blend job between CreateMultiChannel and the worker thread. Finished is a
        /// manual-reset event, so once set it stays signaled and releases every caller waiting on
        /// the same request.
        /// </summary>
        private class ImageRequest : Queue<object, ImageRequest>.IQueueItem
        {
            public ImageRequest(object key, ChannelImageRecord[] channelRecords, MultiChannelPreprocessParameters multiParams, Bitmap result)
            {
                Key = key;
                InProgress = false;
                Success = false;
                ChannelRecords = channelRecords;
                MultiParams = multiParams;
                Result = result;
                Finished = new ManualResetEvent(false);
            }

            public object Key { get; private set; }

            public bool InProgress { get; set; }

            /// <summary>
            /// Set to true only after PutChannelsTogether returns without throwing; otherwise it
            /// stays false.
            /// </summary>
            public bool Success { get; set; }

            public ManualResetEvent Finished { get; private set; }

            public ChannelImageRecord[] ChannelRecords { get; private set; }

            public MultiChannelPreprocessParameters MultiParams { get; private set; }

            public Bitmap Result { get; set; }
        }
        
        /// <summary>
        /// Every input bitmap and every result must have exactly this size; the mixer and each
        /// shader are also built at this size, at 96 DPI.
        /// </summary>
        private readonly Size imageSize;
        private readonly bool useTrueAdditiveOpaqueBlending;
        /// <summary>
        /// True through the one-argument constructor, which makes each blend end with a full
        /// GC.Collect.
        /// </summary>
        private readonly bool runGCAfterBlending;
        private ChannelMixerShader2 mixer;

        // image loading
        Queue<object, ImageRequest> imageRequestQueue;
        private ManualResetEvent quitWorkerThreads;
        private Thread imageThread;
        /// <summary>
        /// Shared counter appended to each worker thread's name, so the threads of different
        /// instances can be told apart.
        /// </summary>
        static int threadNameId = 0;

        /// <summary>
        /// Created lazily under syncObj on first access, so concurrent first calls still produce a
        /// single instance. It is built for 1024 by 1024 images, without true additive opaque
        /// blending and with GC after blending.
        /// </summary>
        public static MultiChannelCorrelator Instance
        {
            get
            {
                lock (syncObj)
                {
                    if (instance == null)
                    {
                        instance = new MultiChannelCorrelator(new Size(1024, 1024)); 
                    }
                    return instance;
                }
            }
        }

        public MultiChannelCorrelator(Size imageSize) : this(imageSize, false, true)
        {
        }

        public MultiChannelCorrelator(Size imageSize, bool useTrueAdditiveOpaqueBlending, bool runGCAfterBlending)
        {
            this.imageSize = imageSize;
            this.useTrueAdditiveOpaqueBlending = useTrueAdditiveOpaqueBlending;
            this.runGCAfterBlending = runGCAfterBlending;
            Initialize();
        }

        /// <summary>
        /// The worker runs as a background thread, so it does not keep the process alive, and it
        /// runs in a single-threaded apartment.
        /// </summary>
        private void Initialize()
        {
            quitWorkerThreads = new ManualResetEvent(false);

            imageRequestQueue = new Queue<object, ImageRequest>();
            imageThread = new Thread(ImageThread);
            imageThread.Name = "MultiChannelCorrelator_ImageLoadThread" + threadNameId;
            imageThread.IsBackground = true;
            imageThread.SetApartmentState(ApartmentState.STA);
            imageThread.Start();
            threadNameId++;
        }

        /// <summary>
        /// Blocks the caller until the worker has finished the request, then returns whether
        /// blending succeeded; invalid inputs throw ApplicationException here before anything is
        /// queued. If a request with an equal key is still waiting in the queue, it is reused
        /// instead of adding another. That caller then gets the earlier request's outcome, and its
        /// own channel records and result bitmap are not blended. A request already taken by the
        /// worker has left the queue, so an equal key then queues a new job.
        /// </summary>
        public bool CreateMultiChannel(object imageRequestKey, ChannelImageRecord[] channelRecords, MultiChannelPreprocessParameters multiParams, Bitmap result)
        {
            ValidateParameters(channelRecords, multiParams, result);
            var imageRequest = new ImageRequest(imageRequestKey, channelRecords, multiParams, result);

            lock (imageRequestQueue)
            {
                var existingImageRequest = imageRequestQueue.Get(imageRequest.Key);

                if (existingImageRequest == null)
                {
                    imageRequestQueue.Add(imageRequest);
                }
                else
                {
                    // Image is already in the queue, wait on the existing request
                    imageRequest = existingImageRequest;
                }
            }

            // wait until the request has been processed
            imageRequest.Finished.WaitOne();

            // report whether the image was successfully loaded
            return imageRequest.Success;
        }

        /// <summary>
        /// Checks three rules in order: every channel bitmap matches imageSize (logging all channel
        /// sizes first), multiParams has one channel per record, and result matches imageSize. For
        /// example, with imageSize 1024 by 1024, a single 512 by 512 channel fails the first check.
        /// </summary>
        private void ValidateParameters(ChannelImageRecord[] channelRecords, MultiChannelPreprocessParameters multiParams, Bitmap result)
        {
            if (!channelRecords.All(image => image.Bitmap.Size == imageSize))
            {
                foreach (var image in channelRecords)
                {
                    Log.Write($"image.Bitmap.Size is {image.Bitmap.Size}, imageSize is {imageSize}", LogSeverity.Warning);
                }
                throw new ApplicationException("Image size differs from expected size");
            }

            if(multiParams.Channels.Count != channelRecords.Length)
            {
                Log.Write($"multiParams.Channels.Count is {multiParams.Channels.Count}, channelRecords.Length is {channelRecords.Length}", LogSeverity.Warning);
                throw new ApplicationException("Channel count differs from expected channel count");
            }

            if (result.Size != imageSize)
            {
                Log.Write($"result.Size is {result.Size}, imageSize is {imageSize}", LogSeverity.Warning);
                throw new ApplicationException("Unexpected result size");
            }
        }

        /// <summary>
        /// Runs on the worker thread, so the mixer is created and used only by that thread.
        /// </summary>
        private void ThreadInitialize()
        {
            mixer = new ChannelMixerShader2(imageSize.Width, imageSize.Height, 96, 96, useTrueAdditiveOpaqueBlending);
        }

        /// <summary>
        /// Waits on the quit event and the queue's not-empty handle; WaitAny returns the lowest
        /// signaled index, so quit wins when both are set. On a queue signal it drains requests one
        /// at a time until none is left or quit is signaled, then goes back to waiting.
        /// </summary>
        private void ImageThread()
        {
            bool quitWorker = false;

            ThreadInitialize();

            while (!quitWorker)
            {
                switch (WaitHandle.WaitAny(new WaitHandle[] { quitWorkerThreads, imageRequestQueue.QueueNotEmpty }))
                {
                    case 0:
                        quitWorker = true;
                        break;

                    case 1:
                        while (true)
                        {
                            ImageRequest imageRequest;
                            // The request is removed and marked in progress under the same lock
                            // CreateMultiChannel uses, so once it leaves the queue no new caller
                            // can attach to it.
                            lock (imageRequestQueue)
                            {
                                // dequeue next item
                                imageRequest = imageRequestQueue.GetLast();
                                if (imageRequest != null)
                                {
                                    imageRequestQueue.Remove(imageRequest);
                                    imageRequest.InProgress = true;
                                }
                            }

                            // Run image set
                            if (imageRequest != null)
                            {
                                // Any exception, including an AggregateException from the shader
                                // tasks, is logged and leaves Success false; the finally block
                                // always sets Finished so waiting callers are released.
                                try
                                {
                                    PutChannelsTogether(imageRequest.ChannelRecords, imageRequest.MultiParams, imageRequest.Result);
                                    imageRequest.Success = true;
                                }
                                catch (Exception ex)
                                {
                                    Log.Write("Exception while putting channels together: " + ex, LogSeverity.Error);
                                }
                                finally
                                {
                                    // fire off event that the image has been loaded
                                    imageRequest.InProgress = false;
                                    imageRequest.Finished.Set();
                                }
                            }

                            // check if we need to quit thread
                            quitWorker = quitWorkerThreads.WaitOne(0);
                            // After a processed request the loop moves on to the next one unless
                            // quit was signaled. When the queue returned nothing it breaks back to
                            // the outer wait, and a quit seen here also ends the outer loop.
                            if (imageRequest != null)
                            {
                                if (!quitWorker)
                                {
                                    continue;
                                }
                                break;
                            }
                            break;
                        }
                        break;
                    default:
                        throw new InvalidOperationException();
                }
            }

            // Shuts down the dispatcher of the worker thread before the thread exits;
            // CurrentDispatcher creates one first if the thread had none.
            System.Windows.Threading.Dispatcher.CurrentDispatcher.InvokeShutdown();
        }

        /// <summary>
        /// Works in two passes over the channels. The first converts each visible channel bitmap to
        /// a WPF bitmap. For 8- and 16-bit depths it starts a ChannelCorrelationShader2 task
        /// configured from the channel's parameters, while other depths keep their raw bytes. After
        /// all tasks finish, the second pass gathers the byte arrays into mixer sources. When
        /// multiParams is null, every channel counts as visible with opacity 1 and is shaded with a
        /// default color over a 0 to 1 range.
        /// </summary>
        private void PutChannelsTogether(ChannelImageRecord[] channelRecords, MultiChannelPreprocessParameters multiParams, Bitmap result)
        {
            var channelColors = new[] { Colors.Red, Colors.Green, Colors.Blue };
            Array[] channelpixels = new Array[channelRecords.Length];
            int numChannels = channelRecords.Length;

            List<Task> tasks = new List<Task>();
            ChannelCorrelationShader2[] shaderArray = new ChannelCorrelationShader2[numChannels];

            for (int i = 0; i < numChannels; i++)
            {
                ChannelParameters blendParameters = null;

                if (multiParams != null)
                {
                    blendParameters = multiParams.Channels[i] as ChannelParameters;
                    // Invisible channels and channels with opacity 0 or below get no pixels; the
                    // second pass drops them by the same test, so their null entry never reaches
                    // the mixer.
                    if (!blendParameters.IsVisible || blendParameters.Opacity <= 0)
                    {
                        continue;
                    }                   
                }


                BitmapSource source;
                // The source bitmap is locked while its pixels are copied, so another thread
                // locking the same bitmap cannot use it during the copy.
                lock (channelRecords[i].Bitmap)
                {
                    // Create source from raw bits in self-memory
                    PixelFormat sourcePixelFormat = PixelFormats.Gray8;
                    if (channelRecords[i].OriginalPixelDepth == 16)
                        sourcePixelFormat = PixelFormats.Gray16;
                    else if (channelRecords[i].OriginalPixelDepth == 32)
                        sourcePixelFormat = PixelFormats.Pbgra32;

                    WriteableBitmap writeableBitmap = new WriteableBitmap(imageSize.Width, imageSize.Height, 96, 96, sourcePixelFormat, null);
                    ImageUtilities.CopyToBitmapSource(channelRecords[i].Bitmap, writeableBitmap);
                    source = writeableBitmap;
                }

                if (channelRecords[i].OriginalPixelDepth == 8 || channelRecords[i].OriginalPixelDepth == 16)
                {
                    ChannelCorrelationShader2 shader = new ChannelCorrelationShader2(imageSize.Width, imageSize.Height, 96, 96);                  
                    shaderArray[i] = shader;
                    shader.Source = source;

                    if (blendParameters != null)
                    { 
                        shader.MainColor = blendParameters.Color;
                        shader.PixelMin = blendParameters.PixelMin;
                        shader.PixelMax = blendParameters.PixelMax;
                        shader.Gamma = blendParameters.Gamma;
                        shader.IsInverted = blendParameters.IsInverted;  
                        shader.ZeroIsTransparent = blendParameters.ZeroIsTransparent;
                        shader.IsAdditive = blendParameters.IsAdditive;
                        shader.SaturationWarningEnabled = blendParameters.SaturationWarningEnabled;
                    }
                    else
                    {
                        shader.MainColor = channelColors[i & 3];
                        shader.PixelMin = 0;
                        shader.PixelMax = 1;
                        shader.SaturationWarningEnabled = false;
                    }

                    shader.ColorMaps.Clear();

                    if (blendParameters != null)
                    {
                        foreach (var colorMap in blendParameters.ColorMaps)
                        {
                            shader.ColorMaps.Add(colorMap);
                        }
                    }

                    // Each task runs its own shader instance on the thread pool, and Task.WaitAll
                    // below waits for all of them.
                    tasks.Add(Task.Run(() =>
                    {
                        shader.Run();
                    }));
                }
                else
                {
                    // Stride is the row length in bytes, rounded up to a whole byte: for 1024
                    // pixels at 32 bits per pixel it is (32768 + 7) / 8 = 4096, so the buffer
                    // holds 4096 bytes times the height.
                    int stride = (source.PixelWidth * source.Format.BitsPerPixel + 7) / 8;
                    var pixels = new byte[source.PixelHeight * stride];
                    source.CopyPixels(pixels, stride, 0);
                    channelpixels[i] = pixels;
                }
            }

            // Shader output is read only after every task has completed; a faulted task makes
            // WaitAll throw.
            Task.WaitAll(tasks.ToArray());

            for (int i = 0; i < numChannels; i++)
            {
                if (shaderArray[i] != null)
                {
                    channelpixels[i] = shaderArray[i].OutputPixels;
                }
            }

            // Now mix the channels
            List<ChannelMixerSource> mixerSources = new List<ChannelMixerSource>();
            for (int i = 0; i < numChannels; i++)
            {
                ChannelParameters blendParameters = null;

                if (multiParams != null)
                {
                    blendParameters = multiParams.Channels[i] as ChannelParameters;
                }

                // The cast needs each kept channel to hold a byte array.
                ChannelMixerSource mixerSource = new ChannelMixerSource
                {
                    SourcePixels = (byte[]) channelpixels[i]
                };

                if (blendParameters != null)
                {
                    mixerSource.IsVisible = blendParameters.IsVisible;
                    mixerSource.Additive = blendParameters.IsAdditive;
                    mixerSource.Opacity = blendParameters.Opacity;
                }
                else
                {
                    mixerSource.IsVisible = true;
                    mixerSource.Additive = false;
                    mixerSource.Opacity = 1;
                }

                if (mixerSource.IsVisible && mixerSource.Opacity > 0)
                {
                    mixerSources.Add(mixerSource);
                }
            }

            // Run the mixer shader
            if (multiParams != null)
            {
                // When parameters are given, the mixer also receives their AdditiveAlpha setting.
                mixer.Run(mixerSources, multiParams.AdditiveAlpha);
            }
            else
            {
                mixer.Run(mixerSources);
            }

            // Copy shader pixels back into self image
            ImageUtilities.CopyToBitmap(mixer.OutputPixels, result);

            // Do our best to prevent the system from throttling back on the
            // generously-sized pools of memory we just allocated and are likely
            // finished with.

            // Observed improvement in performance running GC.Collect()
            if (runGCAfterBlending)
                GC.Collect();
        }
        
        /// <summary>
        /// The disposed flag makes repeat calls do nothing. The first call stops and joins the
        /// worker, which first finishes any request it is blending, and suppresses finalization.
        /// </summary>
        public void Dispose()
        {
            if (!disposed)
            {
                OnDispose(true);
                disposed = true;
                GC.SuppressFinalize(this);
            }
        }


        /// <summary>
        /// Only the disposing path touches the worker; the finalizer passes false, so it leaves the
        /// thread and the event alone.
        /// </summary>
        protected virtual void OnDispose(bool disposing)
        {
            if (disposing && quitWorkerThreads != null)
            {
                quitWorkerThreads.Set();
                imageThread.Join();
                quitWorkerThreads.Dispose();
                quitWorkerThreads = null;
            }
        }


        ~MultiChannelCorrelator()
        {
            OnDispose(false);
        }

        bool disposed;
    }
}
