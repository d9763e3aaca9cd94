using System;
using System.Collections.Generic;
using Fei.Common.Cache;

namespace PyramidRenderer.Various {

  /// <summary>
  /// Provides a thread-safe caching of objects of type <code>System.IDisposable</code>.
  /// </summary>
  /// <typeparam name="T">The type of the cache items (need to be System.IDisposable).</typeparam>
  public abstract class PerseusMemoryLimitedCache<T> : IDisposable where T : class, IDisposable {

    /// <summary>
    /// Represents the method that filters items when calling <code>GetFreeItem()</code>.
    /// </summary>
    /// <param name="item">The cache item to be tested.</param>
    /// <returns><code>true</code> if the item matches the filter conditions.</returns>
    public delegate bool IsItemSuitableDelegate(T item);

    #region private sealed class CacheEntry : IDisposable

    /// <summary>
    /// Wraps cache items to add caching features.
    /// </summary>
    private sealed class CacheEntry : IDisposable {
      
      #region member private SharedDisposable<T> sharedDisposable;

      /// <summary>
      /// IsFree counts an entry as free only when exactly one reference exists. Each Get adds
      /// another reference.
      /// </summary>
      private readonly SharedDisposable<T> sharedDisposable;

      #endregion

      #region member public T Item

      public T Item {
        get { return sharedDisposable.Resource; }
      }

      #endregion

      #region member private bool marked;

      /// <summary>
      /// Only meaningful inside GetFreeItem, which sets and clears it under the cache lock.
      /// </summary>
      private bool marked;

      #endregion

      #region member public long MemorySize { get; private set; }

      public long MemorySize { get; private set; }

      #endregion

      #region member public DateTime LastAccessed { get; set; }

      public DateTime LastAccessed { get; set; }

      #endregion

      #region constructor public CacheEntry(T item, long memorySize)

      public CacheEntry(T item, long memorySize) {

        sharedDisposable = new SharedDisposable<T>(item, Guid.NewGuid());
        MemorySize = memorySize;
        LastAccessed = DateTime.Now;
        marked = false;

      }

      #endregion

      #region member public bool IsMarked()

      public bool IsMarked() {
        return marked;
      }

      #endregion

      #region member public void Mark()

      public void Mark() {
        marked = true;
      }

      #endregion

      #region member public void Unmark()

      public void Unmark() {
        marked = false;
      }

      #endregion

      #region member public bool IsFree()

      public bool IsFree() {
        return (sharedDisposable.GetNumReferences() == 1);
      }

      #endregion

      #region member public void Dispose()

      public void Dispose() {
        Dispose(true);
        GC.SuppressFinalize(this);
      }

      #endregion

      #region member public void Dispose(bool disposing)

      /// <summary>
      /// Disposes the object.
      /// </summary>
      /// <param name="disposing">Only when this flag is true, the shared resource is disposed.</param>
      public void Dispose(bool disposing) {
        // With disposing false nothing is released.
        if (disposing) {
          sharedDisposable.Dispose();
          return;
        }
      }

      #endregion

      #region member public Reference<T> AddReference()

      public Reference<T> AddReference() {
        return sharedDisposable.AddReference();
      }

      #endregion

    }

    #endregion

    #region public long MaximumCacheSize

    private long maximumCacheSize;
    public long MaximumCacheSize {
      get { return maximumCacheSize; }
      set { lock (cacheSyncRoot) { maximumCacheSize = value; } }
    }

    #endregion

    #region public long CurrentCacheSize { get; private set; }

    public long CurrentCacheSize { get; private set; }

    #endregion

    #region private long AverageItemSize

    /// <summary>
    /// GetFreeItem uses this as the estimated size of the next item. It is 0 for an empty cache;
    /// for example, 3 items totalling 600 give 200.
    /// </summary>
    private long AverageItemSize {
      get {
        lock (cacheSyncRoot) {
          if (cache.Count == 0) { return 0; }
          return CurrentCacheSize / cache.Count;
        }
      }
    }

    #endregion
    
    #region constructor protected PerseusMemoryLimitedCache(long maximumCacheSize)

    protected PerseusMemoryLimitedCache(long maximumCacheSize) {
      this.maximumCacheSize = maximumCacheSize;
    }

    #endregion
    
    #region protected abstract long SizeOf(T item)

    protected abstract long SizeOf(T item);

    #endregion

    #region Class location lock object

    private readonly object cacheSyncRoot = new object();

    #endregion

    #region member private Dictionary<string, CacheEntry> cache;

    private Dictionary<string, CacheEntry> cache = new Dictionary<string, CacheEntry>();

    #endregion

    #region member public void Clear()

    /// <summary>
    /// Disposes every entry whether or not references from Get are still held, then resets the size
    /// and calls OnCleared, all under the lock.
    /// </summary>
    public void Clear() {

      lock (cacheSyncRoot) {
        foreach (KeyValuePair<string, CacheEntry> pair in cache) {
          pair.Value.Dispose();
        }
        cache.Clear();
        CurrentCacheSize = 0;

        OnCleared();
      }

    }
    #endregion

		#region protected virtual void OnCleared()

		protected virtual void OnCleared() {

    }

    #endregion

    #region member public bool IsCached(string key)

    /// <summary>
    /// Checks if the item with the provided key is cached
    /// </summary>
    /// <param name="uniqueKey"></param>
    /// <returns></returns>
    public bool IsCached(string uniqueKey) {

      bool retval = false;

      lock (cacheSyncRoot) {
        if (cache.ContainsKey(uniqueKey)) {
          retval = true;
        }
      }

      return retval;

    }

    #endregion

    #region member public bool IsCached(T item, out string cacheKey)

    /// <summary>
    /// Linear scan using Equals. It returns the first match in dictionary enumeration order.
    /// </summary>
    public bool IsCached(T item, out string cacheKey) {
      
      cacheKey = null;

      lock (cacheSyncRoot) {
        foreach (KeyValuePair<string, CacheEntry> entry in cache) {
          if (entry.Value.Item.Equals(item)) {
            cacheKey = entry.Key;
            break;
          }
        }
      }

      return (cacheKey != null);

    }

    #endregion

    #region member public Reference<T> Get(string uniqueKey)

    /// <summary>
    /// Gets a cache item, otherwise null is returned.
    /// </summary>
    /// <param name="uniqueKey"></param>
    /// <returns></returns>
    public Reference<T> Get(string uniqueKey) {
      
			Reference<T> item = null;

      lock (cacheSyncRoot) {
        if (cache.ContainsKey(uniqueKey)) {
          CacheEntry entry = cache[uniqueKey];
          // While the returned reference is held, the entry is not free for GetFreeItem.
          item = entry.AddReference();
          // Refreshing the timestamp moves the entry to the back of the age-based eviction order.
          entry.LastAccessed = DateTime.Now;
        }
      }
      
      return item;

    }

    #endregion

    #region member public bool Add(string key, T item)

    /// <summary>
    /// Performs a thread-save adding of items to the cache. If enough memory is available, the item is added to the cache, otherwise false is returned.
    /// </summary>
    /// <param name="uniqueKey"></param>
    /// <param name="item"></param>
    /// <returns></returns>
    public bool Add(string uniqueKey, T item) {

      lock (cacheSyncRoot) {
        // If the key already exists, nothing is stored and the item is not disposed, yet the
        // method still returns true.
        if (!cache.ContainsKey(uniqueKey)) {
          var entry = new CacheEntry(item, SizeOf(item));
          // An item larger than the whole cache is rejected before anything is evicted.
          if (entry.MemorySize > MaximumCacheSize) { return false; }

          // Eviction runs before insertion, so the new entry can never be chosen as the oldest.
          EnsureCacheSpace(entry);

          cache.Add(uniqueKey, entry);

          // ReleaseCacheItems does not update CurrentCacheSize, so it is recomputed from all
          // entries here.
          CurrentCacheSize = CalcCacheSize();
					// Hooks run while cacheSyncRoot is held, so overrides must not wait on other
					// threads that use this cache.
					OnAdded(uniqueKey, item);
        }
      }

      return true;

    }

		#endregion

		#region protected virtual void OnAdded(string uniqueKey, T item)

		protected virtual void OnAdded(string uniqueKey, T item) {

		}

		#endregion

		#region member public bool Move(string srcKey, string destKey)

		/// <summary>
		/// Performs a thread-save moving of an item within the cache. If source key is not found in the cache the operation will fail.
		/// If there's already an item cached with the destination key, then the operation will fail.
		/// </summary>
		/// <param name="srcKey"></param>
		/// <param name="destKey"></param>
		/// <returns></returns>
		public bool Move(string srcKey, string destKey)
    {
      lock (cacheSyncRoot) {
        // The entry keeps its timestamp and references. The move fails if the destination key is
        // occupied.
        if (cache.ContainsKey(srcKey) && !cache.ContainsKey(destKey)) {
          CacheEntry entry = cache[srcKey];
          cache.Remove(srcKey);
          cache.Add(destKey, entry);
					OnMoved(srcKey, destKey);
					return true;
        }
      }
      return false;
    }

		#endregion

		#region protected virtual void OnMoved(string srcKey, string destKey)

		protected virtual void OnMoved(string srcKey, string destKey) {

		}

		#endregion

		#region public bool Swap(string key1, string key2)

		public bool Swap(string key1, string key2) {
      lock (cacheSyncRoot) {
        // Both keys must exist. Only the key-to-entry mapping changes, so the total size stays the
        // same.
        if (cache.ContainsKey(key1) && cache.ContainsKey(key2)) {
          CacheEntry entry1 = cache[key1];
          CacheEntry entry2 = cache[key2];
          cache[key1] = entry2;
          cache[key2] = entry1;
					OnSwapped(key1, key2);
          return true;
        }
      }
      return false;
    }

		#endregion

		#region protected virtual void OnSwapped(string key1, string key2)

		protected virtual void OnSwapped(string key1, string key2) {

		}

		#endregion

		#region member public bool Remove(string key)

		public bool Remove(string uniqueKey) {

			bool retval = false;

			lock (cacheSyncRoot) {
				if (cache.ContainsKey(uniqueKey)) {
					// The entry is disposed before it leaves the dictionary, and its size is
					// subtracted while it is still reachable.
					cache[uniqueKey].Dispose();
					CurrentCacheSize -= cache[uniqueKey].MemorySize;
					retval = cache.Remove(uniqueKey);
					OnRemoved(uniqueKey);
				}
			}

			return retval;

		}

		#endregion

		#region protected virtual void OnRemoved(string uniqueKey)

		protected virtual void OnRemoved(string uniqueKey) {

		}

		#endregion

		#region member public T GetFreeItem(IsItemSuitableDelegate isItemSuitable)

		/// <summary>
		/// From the unused cache entries (are not referenced by anyone), select the one with longest time past since its last access.
		/// </summary>
		/// <param name="isItemSuitable"></param>
		/// <returns></returns>
		public T GetFreeItem(IsItemSuitableDelegate isItemSuitable) {
			// By default, entries accessed within the last 15 seconds are protected.
			return GetFreeItem(isItemSuitable, TimeSpan.FromSeconds(15));
		}

		public T GetFreeItem(IsItemSuitableDelegate isItemSuitable, TimeSpan protectedTime)
    {

			DateTime protectionLimit = DateTime.Now - protectedTime;

      T retVal;
			lock (cacheSyncRoot) {
				// Reclaims only when one more average-sized item would not fit. For example, with
				// a maximum of 1000, a current size of 800 and an average of 200, the sum is 1000
				// and null is returned.
				if (AverageItemSize + CurrentCacheSize <= maximumCacheSize) {
					retVal = null;
				}
				else {

					// mark acceptable cache entries
					foreach (KeyValuePair<string, CacheEntry> entry in cache) {
						// A candidate must have no outstanding references, must be older than the
						// protection window, and must pass the caller's filter.
						if (entry.Value.IsFree() &&
								entry.Value.LastAccessed < protectionLimit &&
								isItemSuitable(entry.Value.Item))
            {
							entry.Value.Mark();
            }
						else {
							entry.Value.Unmark();
						}
					}

					// find the oldest entry
					string selectedKey = null;
					CacheEntry selectedEntry = null;
					// Starting a month ahead ensures that any real timestamp is earlier.
					DateTime minLastAccessed = DateTime.Now.AddMonths(1);
					foreach (KeyValuePair<string, CacheEntry> pair in cache) {
						if (pair.Value.IsMarked() && pair.Value.LastAccessed < minLastAccessed) {
							minLastAccessed = pair.Value.LastAccessed;
							selectedKey = pair.Key;
							selectedEntry = pair.Value;
						}
					}

					// clear markings
					foreach (KeyValuePair<string, CacheEntry> pair in cache) {
						pair.Value.Unmark();
					}

					// if we found a candidate, remove it from the cache and return
					if (selectedKey != null) {
						// The item is removed without being disposed, so the caller now owns it
						// and can reuse it.
						T item = selectedEntry.Item;
						CurrentCacheSize -= selectedEntry.MemorySize;
						cache.Remove(selectedKey);
						OnRemoved(selectedKey);
						retVal = item;
					}
					else {
						retVal = null;
					}

				}
			}

			return retVal;
    }
		
		#endregion

		#region member public IEnumerable<string> Keys

		public IEnumerable<string> Keys {
			// Returns a copy taken under the lock.
			get { lock (cacheSyncRoot) { return new List<string>(cache.Keys); } }
		}

		#endregion

		#region member private long CalcCacheSize()

		private long CalcCacheSize() {
      long size = 0;
      foreach (CacheEntry entry in cache.Values) {
        size += entry.MemorySize;
      }
      return size;
    }

    #endregion

    #region member private void EnsureCacheSpace(CacheEntry newEntry)

    /// <summary>
    /// If applicable, releases unused cache entries to have always enough free cache space for adding the new entry.
    /// </summary>
    /// <param name="newEntry"></param>
    private void EnsureCacheSpace(CacheEntry newEntry) {
      // For example, with a maximum of 1000, a current size of 900 and a new entry of 200, entries
      // are released until at most 800 remain.
      if (CurrentCacheSize + newEntry.MemorySize > MaximumCacheSize) {
        ReleaseCacheItems(MaximumCacheSize - newEntry.MemorySize);
      }
    }

    #endregion

    #region member private void ReleaseCacheItems(long targetSize)

    /// <summary>
    /// Releases cache items to make the current cache size sufficiently low.
    /// </summary>
    /// <param name="targetSize">The target size after items are released from the cache.</param>
    private void ReleaseCacheItems(long targetSize) {

			// A negative target would mean releasing everything, so it is clamped to zero.
			if (targetSize < 0) { targetSize = 0L; }

      long runningSize = CurrentCacheSize;
      while (runningSize > targetSize) {

        // Picks by age only and does not consult IsFree.
        string oldestKey = GetOldestEntry();
        if (oldestKey != null) {
          CacheEntry oldestEntry = cache[oldestKey];
          runningSize -= oldestEntry.MemorySize;
          cache.Remove(oldestKey);
					OnRemoved(oldestKey);
					// Disposed after OnRemoved has run.
					oldestEntry.Dispose();
        }
        else {
          // Nothing is left to evict, so the loop ends.
          runningSize = 0;
        }

      }

    }

    #endregion

    #region member private string GetOldestEntry()

    private string GetOldestEntry() {

      string key = null;
      // Starting a day ahead ensures that any real timestamp is earlier.
      DateTime minDate = DateTime.Now.AddDays(1);
      foreach (var entry in cache) {
        if (entry.Value.LastAccessed < minDate) {
          minDate = entry.Value.LastAccessed;
          key = entry.Key;
        }
      }

      return key;

    }

    #endregion

    #region member public void Dispose()

    /// <summary>
    /// Disposes the object (by calling <code>Dispose(true)</code> and suppressing the finalizer after disposal.
    /// </summary>
    public void Dispose() {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    #endregion

    #region Dispose support stuff

    private bool disposed = false;

    /// <summary>
    /// Disposes the object.
    /// </summary>
    /// <param name="disposing">If true, the function indicates the destructor was NOT called but the object was disposed explicitely.
    /// In this case (and only in this case!) the function can dispose member objects. If False, the destructor has been called (by
    /// the garbage collector). In this case, its not allowed (and not necessary) to access member objects. Because we do not know wether
    /// these objects have already been destroyed, this can cause even greater trouble.
    /// </param>
    protected virtual void Dispose(bool disposing) {

			if (!disposed) {

				lock (cacheSyncRoot) {

					// Set first so that any later call does nothing.
					disposed = true;

					// Make sure the method is being called via IDisposable.Dispose, not the finalizer. Otherwise, don't respond to the call as
					// the managed resources may already have been destroyed.
					if (disposing && (cache != null)) {
						foreach (KeyValuePair<string, CacheEntry> pair in cache) {
							pair.Value.Dispose();
						}
						cache.Clear();
						OnCleared();
					}

					// Cleared in both paths, so the dictionary is unusable after disposal.
					cache = null;

				} // lock (cacheSyncRoot)

			} 

    }

    /// <summary>
    /// Override "Finalize()"
    /// </summary>
    ~PerseusMemoryLimitedCache() {
      // Passes false, so entries are not disposed from the finalizer.
      Dispose(false);
    }

    #endregion
  
  }

}
