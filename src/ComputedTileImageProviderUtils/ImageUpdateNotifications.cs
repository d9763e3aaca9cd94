using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;

namespace PyramidRenderer.ComputedTileImageProviderUtils
{
	// As long as the background worker is busy,
	// accumulate the responses from completed requests.
	// Once the background worker finishes,
	// broadcast the responses.
	public class ImageUpdateNotifications
	{
		/// <summary>
		/// Called by Flush for each distinct current tile location. The image argument is always
		/// null, so the receiver has to fetch the tile itself.
		/// </summary>
		private readonly OnQueuedImageLoaded queuedImageLoadedCallback;
		private readonly TimeSpan maximumNotificationDelayTime;

		private readonly IList<ITileRenderRequest> notificationQueue = new List<ITileRenderRequest>();
		private readonly Stopwatch notificationDelayTimer = new Stopwatch();

		public ImageUpdateNotifications(OnQueuedImageLoaded queuedImageLoadedCallback, TimeSpan maximumNotificationDelayTime)
		{
			this.queuedImageLoadedCallback = queuedImageLoadedCallback;
			this.maximumNotificationDelayTime = maximumNotificationDelayTime;
		}

		public delegate void OnQueuedImageLoaded(Image image, int level, int column, int row);

		public void BeginRequestTimer()
		{
			// The timer only restarts when the queue is empty, so the delay is measured from the
			// first request of a batch, not from the latest one.
			if (!notificationQueue.Any())
			{
				// Start the timer for notifications when the first request comes.
				notificationDelayTimer.Restart();
			}
		}

		public void Add(ITileRenderRequest request)
		{
			notificationQueue.Add(request);
			// Flushes in the middle of a batch once the oldest pending request is older than the
			// maximum delay.
			if (notificationDelayTimer.Elapsed > maximumNotificationDelayTime)
			{
				// The notification queue has been collecting
				// completed requests for too long (because a slow background worker).
				// We need to report completed requests, even if the background worker isn't done.
				Flush();
			}
		}

		public void Flush()
		{
			// Requests that are no longer StillCurrent are skipped. The anonymous type compares by
			// value, so several requests for the same level, column and row raise only one
			// callback.
			foreach (var distinctRequestLocation in notificationQueue.Where(r => r.StillCurrent).Select(request => new { request.Level, request.Column, request.Row }).Distinct())
			{
				// Raise the notification.
				queuedImageLoadedCallback.Invoke(null, distinctRequestLocation.Level, distinctRequestLocation.Column, distinctRequestLocation.Row);
			}

			// Skipped requests are dropped as well, so nothing carries over into the next batch.
			notificationQueue.Clear();
		}
	}
}
