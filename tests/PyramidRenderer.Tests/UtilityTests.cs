/*
 * Exercises smaller utilities: the keyed Queue and its QueueNotEmpty signal, Scale's mapping
 * between rectangles, and BioFormatMetadata's single-or-array values. It also covers the batching
 * of ImageUpdateNotifications and the StaDedicatedThreadTaskScheduler. Item and Request are
 * minimal implementations of the interfaces those types take.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using PyramidRenderer.ComputedTileImageProviderUtils;
using PyramidRenderer.Utils;
using PyramidRenderer.Utils.BioFormats;
using Xunit;

namespace PyramidRenderer.Tests
{
	public class UtilityTests
	{
		private class Item : Queue<string, Item>.IQueueItem
		{
			public string Key { get; set; }
		}

		[Fact]
		public void QueueSignalsOnFirstItemAndFindsByKey()
		{
			var queue = new Queue<string, Item>();
			Assert.Null(queue.GetFirst());
			Assert.Null(queue.GetLast());

			queue.Add(new Item { Key = "a" });
			// The signal is set by an add to an empty queue and cleared by the successful wait, so
			// the second add leaves it unset.
			Assert.True(queue.QueueNotEmpty.WaitOne(0));
			queue.Add(new Item { Key = "b" });
			Assert.False(queue.QueueNotEmpty.WaitOne(0));

			Assert.Equal("a", queue.GetFirst().Key);
			Assert.Equal("b", queue.GetLast().Key);
			Assert.Equal("b", queue.Get("b").Key);
			Assert.Null(queue.Get("c"));
			// Remove returns the removed item, or null once the key is gone.
			Assert.Equal("a", queue.Remove("a").Key);
			Assert.Null(queue.Remove("a"));
			Assert.Equal(1, queue.Count);
		}

		[Fact]
		public void ScaleMapsPointsAndRectangles()
		{
			// The 100 x 50 source maps onto 200 x 200, so x scales by 2 and y by 4. For example,
			// (60, 60) gives ((60 - 10) * 2, (60 - 20) * 4) = (100, 160).
			var scale = new Scale(new Rectangle(10, 20, 100, 50), new Rectangle(0, 0, 200, 200));
			Assert.Equal(new Point(0, 0), scale.SourceToDestination(new Point(10, 20)));
			Assert.Equal(new Point(100, 160), scale.SourceToDestination(new Point(60, 60)));
			Assert.Equal(new Rectangle(20, 40, 40, 80), scale.SourceToDestination(new Rectangle(20, 30, 20, 20)));
			// SizeScale is expected to be 2, the x factor.
			Assert.Equal(2.0, scale.SizeScale);
		}

		[Fact]
		public void BioFormatMetadataBecomesAnArrayAndParses()
		{
			var single = new BioFormatMetadata("42");
			int i;
			Assert.False(single.IsArray);
			Assert.True(single.TryParseInt(out i));
			Assert.Equal(42, i);
			int[] ints;
			// A single value is not an array, so array parsing fails.
			Assert.False(single.TryParseIntArray(out ints));

			var values = new BioFormatMetadata("1.5");
			values.Add("2.5");
			Assert.True(values.IsArray);
			Assert.Equal("2.5", values[1]);
			// ToString and the scalar parsers use the first value.
			Assert.Equal("1.5", values.ToString());
			double d;
			Assert.True(values.TryParseDouble(out d));
			Assert.Equal(1.5, d);
			double[] doubles;
			Assert.True(values.TryParseDoubleArray(out doubles));
			Assert.Equal(new[] { 1.5, 2.5 }, doubles);
			long[] longs;
			// "1.5" is not a long, so the array parse fails and gives null.
			Assert.False(values.TryParseLongArray(out longs));
			Assert.Null(longs);

			long l;
			Assert.False(new BioFormatMetadata("abc").TryParseLong(out l));
		}

		private class Request : ITileRenderRequest
		{
			public int Level { get; set; }
			public int Column { get; set; }
			public int Row { get; set; }
			public bool StillCurrent { get; set; }
		}

		[Fact]
		public void ImageUpdateNotificationsReportCurrentLocationsOnceOnFlush()
		{
			var reported = new List<Tuple<int, int, int>>();
			// With an hour's delay, only Flush reports.
			var notifications = new ImageUpdateNotifications((image, level, column, row) => reported.Add(Tuple.Create(level, column, row)), TimeSpan.FromHours(1));

			notifications.BeginRequestTimer();
			// The duplicate location is reported once, and the request that is no longer current
			// is dropped. A second Flush reports nothing new.
			notifications.Add(new Request { Level = 1, Column = 2, Row = 3, StillCurrent = true });
			notifications.Add(new Request { Level = 1, Column = 2, Row = 3, StillCurrent = true });
			notifications.Add(new Request { Level = 4, Column = 0, Row = 0, StillCurrent = false });
			Assert.Empty(reported);

			notifications.Flush();
			Assert.Equal(new[] { Tuple.Create(1, 2, 3) }, reported);
			notifications.Flush();
			Assert.Single(reported);
		}

		[Fact]
		public void ImageUpdateNotificationsFlushEarlyWhenTheDelayHasPassed()
		{
			var reported = new List<int>();
			var notifications = new ImageUpdateNotifications((image, level, column, row) => reported.Add(level), TimeSpan.FromMilliseconds(1));

			notifications.BeginRequestTimer();
			// The 1 ms delay has passed by the time Add runs, so Add reports at once without a
			// Flush.
			Thread.Sleep(20);
			notifications.Add(new Request { Level = 5, StillCurrent = true });
			Assert.Equal(new[] { 5 }, reported);
		}

		[Fact]
		public void StaSchedulerRunsTasksInOrderOnOneThreadAndDrainsOnDispose()
		{
			var order = new List<int>();
			var threads = new HashSet<int>();
			var apartments = new HashSet<ApartmentState>();
			var scheduler = new StaDedicatedThreadTaskScheduler();
			for (int n = 0; n < 20; n++)
			{
				int value = n;
				// The apartments set records Unknown for a foreground thread, so a single STA
				// entry means every task ran on a background STA thread.
				Task.Factory.StartNew(() =>
				{
					Thread.Sleep(1);
					order.Add(value);
					threads.Add(Thread.CurrentThread.ManagedThreadId);
					apartments.Add(Thread.CurrentThread.IsBackground ? Thread.CurrentThread.GetApartmentState() : ApartmentState.Unknown);
				}, CancellationToken.None, TaskCreationOptions.None, scheduler);
			}
			// Dispose must run all queued tasks before it returns, since the results are checked
			// right after.
			scheduler.Dispose();

			Assert.Equal(20, order.Count);
			Assert.Equal(System.Linq.Enumerable.Range(0, 20), order);
			Assert.Single(threads);
			Assert.Equal(ApartmentState.STA, Assert.Single(apartments));
			// The worker is a dedicated thread, not the caller's.
			Assert.DoesNotContain(Thread.CurrentThread.ManagedThreadId, threads);
		}
	}
}
