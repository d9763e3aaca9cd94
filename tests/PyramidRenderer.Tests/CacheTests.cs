/*
 * Exercises the bitmap caches through their public calls. CacheWith fills a cache sized in whole
 * items, pausing between adds so each key is measurably older than the next. The tests then check
 * recycling, eviction by age, invalid marks, and when bitmaps get disposed. Size accounting is
 * expected to be pixel bytes plus 1024 bytes per item. A reference from Get holds its item: that
 * item is not recycled, and a removed or evicted item is disposed only once the reference is
 * disposed.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Threading;
using PyramidRenderer.Various;
using Xunit;

namespace PyramidRenderer.Tests
{
	public class CacheTests
	{
		// A 10 x 10 32-bit bitmap counts 400 bytes plus 1 kB of overhead.
		private const long ItemSize = 400 + 1024;

		private static Bitmap NewBitmap()
		{
			return new Bitmap(10, 10, PixelFormat.Format32bppArgb);
		}

		/// <summary>
		/// Capacity is a whole number of ItemSize units, so 3 holds exactly three 10 x 10 bitmaps
		/// (3 * 1424 = 4272 bytes).
		/// </summary>
		private static PerseusBitmapCache CacheWith(long capacityInItems, params string[] keys)
		{
			var cache = new PerseusBitmapCache(capacityInItems * ItemSize);
			foreach (var key in keys)
			{
				cache.Add(key, NewBitmap());
				// The tests rely on "a" being older than "b", and so on down the keys.
				Thread.Sleep(15);
			}
			return cache;
		}

		[Fact]
		public void GetFreeItemRecyclesTheOldestUnreferencedSuitableItemOnlyWhenFull()
		{
			using (var cache = CacheWith(3, "a", "b"))
			{
				// Two of three slots are used, so nothing is recycled even with a zero TimeSpan:
				// recycling happens only when the cache is full.
				Assert.Null(cache.GetFreeItem(item => true, TimeSpan.Zero));

				cache.Add("c", NewBitmap());
				using (var reference = cache.Get("a"))
				{
					Assert.NotNull(reference.Resource);
					// A one-minute TimeSpan rejects every item, since all were added within a few
					// tens of milliseconds.
					Assert.Null(cache.GetFreeItem(item => true, TimeSpan.FromMinutes(1)));
					// Every item is 10 wide, so this predicate matches none.
					Assert.Null(cache.GetFreeItem(item => item.Width == 20, TimeSpan.Zero));

					// "a" is held by the reference, so "b" is the oldest free one.
					Bitmap recycled = cache.GetFreeItem(item => true, TimeSpan.Zero);
					Assert.NotNull(recycled);
					Assert.False(cache.IsCached("b"));
					// The recycled bitmap leaves the cache, so the size drops from three items to
					// two.
					Assert.Equal(2 * ItemSize, cache.CurrentCacheSize);
				}
			}
		}

		[Fact]
		public void AddEvictsTheOldestAndRefusesAnItemLargerThanTheLimit()
		{
			using (var cache = CacheWith(2, "a", "b"))
			{
				// Add still succeeds into a full two-item cache by evicting the oldest key, "a".
				Assert.True(cache.Add("c", NewBitmap()));
				Assert.False(cache.IsCached("a"));
				Assert.True(cache.IsCached("b"));
				Assert.True(cache.IsCached("c"));
				Assert.Equal(2 * ItemSize, cache.CurrentCacheSize);

				// 100 * 100 * 4 + 1024 = 41024 bytes exceeds the 2848-byte limit, so Add refuses
				// it rather than evicting.
				Assert.False(cache.Add("big", new Bitmap(100, 100, PixelFormat.Format32bppArgb)));
				Assert.False(cache.IsCached("big"));
				Assert.Null(cache.Get("big"));
			}

			// An 80 x 10 1-bit bitmap counts 100 bytes.
			using (var cache = new PerseusBitmapCache(ItemSize))
			{
				// Rows are counted in whole bytes: 80 pixels at 1 bit make 10 bytes, times 10
				// rows.
				Assert.True(cache.Add("bits", new Bitmap(80, 10, PixelFormat.Format1bppIndexed)));
				Assert.Equal(100 + 1024, cache.CurrentCacheSize);
			}
		}

		[Fact]
		public void InvalidMarksFollowMovesAndAreClearedByRemove()
		{
			using (var cache = CacheWith(5, "a", "b", "c"))
			{
				// The invalid mark moves with the key, and Move onto an existing key fails.
				cache.Invalidate("a");
				Assert.True(cache.Move("a", "moved"));
				Assert.False(cache.IsInvalid("a"));
				Assert.True(cache.IsInvalid("moved"));
				Assert.False(cache.Move("b", "c"));

				using (var b = cache.Get("b"))
				using (var c = cache.Get("c"))
				{
					// Swap exchanges the bitmaps under two keys, while references taken earlier
					// keep the bitmaps they had.
					Assert.True(cache.Swap("b", "c"));
					using (var swappedB = cache.Get("b"))
					using (var swappedC = cache.Get("c"))
					{
						Assert.Same(c.Resource, swappedB.Resource);
						Assert.Same(b.Resource, swappedC.Resource);
					}
					// Swapping a key with itself succeeds and changes nothing.
					Assert.True(cache.Swap("b", "b"));
					using (var swappedB = cache.Get("b"))
						Assert.Same(c.Resource, swappedB.Resource);
				}
				// Remove clears the invalid mark, and a second Remove of the same key reports
				// false.
				Assert.True(cache.Remove("moved"));
				Assert.False(cache.IsInvalid("moved"));
				Assert.False(cache.Remove("moved"));

				cache.InvalidateAll();
				Assert.True(cache.IsInvalid("b") && cache.IsInvalid("c"));
				// Invalidating a key that is not cached does not mark a later Add of that key.
				cache.Invalidate("moved");
				cache.Add("moved", NewBitmap());
				Assert.False(cache.IsInvalid("moved"));
				cache.Clear();
				Assert.False(cache.IsInvalid("b"));
				Assert.Empty(cache.Keys);
			}
		}

		/// <summary>
		/// Width of a disposed GDI+ Bitmap throws ArgumentException, and a live bitmap's Width is
		/// never negative, so this is false for live bitmaps.
		/// </summary>
		private static bool IsDisposed(Bitmap bitmap)
		{
			try
			{
				return bitmap.Width < 0;
			}
			catch (ArgumentException)
			{
				return true;
			}
		}

		[Fact]
		public void RemoveEvictionClearAndDisposeReleaseItemsOnceNoReferenceHoldsThem()
		{
			var cache = CacheWith(2, "a", "b");
			Bitmap a, b;
			using (var reference = cache.Get("a"))
			{
				a = reference.Resource;
				Assert.True(cache.Remove("a"));
				Assert.False(IsDisposed(a));
			}
			// The bitmap was removed while referenced, so it is disposed only when that reference
			// ends.
			Assert.True(IsDisposed(a));

			// The reference to "b" ends before eviction. The pause keeps "c" and "d" younger than
			// "b", so "b" is evicted and disposed at once.
			using (var reference = cache.Get("b"))
				b = reference.Resource;
			Thread.Sleep(15);
			cache.Add("c", NewBitmap());
			cache.Add("d", NewBitmap());
			Assert.False(cache.IsCached("b"));
			Assert.True(IsDisposed(b));

			Bitmap c, d;
			using (var reference = cache.Get("c"))
				c = reference.Resource;
			// Clear disposes unreferenced items as well.
			cache.Clear();
			Assert.True(IsDisposed(c));

			cache.Add("d", d = NewBitmap());
			// Disposing the cache disposes the bitmaps still in it.
			cache.Dispose();
			Assert.True(IsDisposed(d));
		}

		[Fact]
		public void AllocateFullCapacityFillsTheCacheWithBlankTilesOfItsFormat()
		{
			// An 8 x 8 tile at 8 bits is 64 bytes, so the capacity is exactly five tiles.
			using (var cache = new TileBitmapCache(8, 8, PixelFormat.Format8bppIndexed, 5 * (64 + 1024)))
			{
				cache.AllocateFullCapacity();
				Assert.Equal(5, cache.Keys.Count());
				Assert.Equal(5 * (64 + 1024), cache.CurrentCacheSize);

				using (var tile = cache.Get(cache.Keys.First()))
				{
					Assert.Equal(PixelFormat.Format8bppIndexed, tile.Resource.PixelFormat);
					Assert.Equal(new Size(8, 8), tile.Resource.Size);
					// Palette entry 200 should be opaque gray 200, and a blank tile's pixel reads
					// red 0.
					Assert.Equal(Color.FromArgb(255, 200, 200, 200), tile.Resource.Palette.Entries[200]);
					Assert.Equal(0, tile.Resource.GetPixel(3, 3).R);
				}

				// Removing every key brings the size back to zero.
				foreach (var key in cache.Keys)
					cache.Remove(key);
				Assert.Equal(0, cache.CurrentCacheSize);
			}
		}
	}
}
