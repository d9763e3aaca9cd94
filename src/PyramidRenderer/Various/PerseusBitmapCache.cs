/*
 * Bitmap cache that sizes bitmaps by pixel bits plus a fixed overhead and keeps a list of keys
 * marked invalid, kept in step with clear, add, remove and move. A mark never evicts anything;
 * callers ask IsInvalid and decide. The default limit is 100 MiB.
 */
using System.Drawing;
using System.Collections.Generic;

namespace PyramidRenderer.Various {

  /// <summary>
  /// Concrete cache implementation for storing and relase <code>Bitmap</code> cache items.
  /// See <code>PerseusMemoryLimitedCache</code> for details.
  /// </summary>
  public class PerseusBitmapCache : PerseusMemoryLimitedCache<Bitmap> {
    
    /// <summary>
    /// Default for <code>MaximumCacheSize</code> (=100 MByte).
    /// </summary>
    public const long DefaultMaximumCacheSize = 100 * 1024 * 1024;  // = 100 MByte

    #region invalidBitmapKeys

    private IList<string> invalidBitmapKeys = new List<string>();

    #endregion

    #region member public PerseusBitmapCache()

    public PerseusBitmapCache() : base(DefaultMaximumCacheSize) { }

    #endregion

    #region member public PerseusBitmapCache(long maximumCacheSize)
    
    public PerseusBitmapCache(long maximumCacheSize) : base(maximumCacheSize) { }


    #endregion
    
    #region override protected long SizeOf(Bitmap item)

    private const long ImageMemoryOverhead = 1 * 1024;  // 1 kByte

    /// <summary>
    /// Example: a 256x256 24bpp bitmap gives 24*256*256/8 = 196608 plus 1024, so 197632 bytes. The
    /// long cast keeps large products from overflowing int; null counts as the overhead only.
    /// </summary>
    protected override long SizeOf(Bitmap item) {
      return (item == null)
        ? ImageMemoryOverhead 
        : ((long)Image.GetPixelFormatSize(item.PixelFormat) * item.Width * item.Height / 8) + ImageMemoryOverhead;
    }

    #endregion
    
    #region override protected void OnCleared()

    protected override void OnCleared() {
      invalidBitmapKeys.Clear();

      base.OnCleared();
    }

    #endregion

    #region override protected void OnAdded(string uniqueKey, Bitmap item)

    protected override void OnAdded(string uniqueKey, Bitmap item) {
      base.OnAdded(uniqueKey, item);

      // Adding under a key clears its mark, so storing a fresh bitmap makes the key valid again.
      invalidBitmapKeys.Remove(uniqueKey);
    }

    #endregion

    #region override protected void OnRemoved(string uniqueKey)

    protected override void OnRemoved(string uniqueKey) {

      invalidBitmapKeys.Remove(uniqueKey);

      base.OnRemoved(uniqueKey);
    }

    #endregion

    #region override protected void OnMoved(string srcKey, string destKey)

    protected override void OnMoved(string srcKey, string destKey) {

      // A mark follows the item to its new key only if the source key was marked.
      if (invalidBitmapKeys.Remove(srcKey)) {
        invalidBitmapKeys.Add(destKey);
      }

      base.OnMoved(srcKey, destKey);
    }

    #endregion

    #region public void Invalidate(string key)

    /// <summary>
    /// Invalidates a specific bitmap.
    /// </summary>
    /// <param name="key"></param>
    public void Invalidate(string key) {
      // The check keeps the list free of duplicates.
      if (!invalidBitmapKeys.Contains(key)) {
        invalidBitmapKeys.Add(key);
      }
    }

    #endregion

    #region public void InvalidateAll()

    /// <summary>
    /// Invalidates all bitmaps stored in the cache.
    /// </summary>
    public void InvalidateAll() {
      // Keys is a snapshot, so only keys cached now are marked; later additions are not.
      foreach (string key in Keys) {
        Invalidate(key);
      }
    }

    #endregion

    #region public bool IsInvalid(string key)

    /// <summary>
    /// Checks wether the bitmap with the specified key is invalidated.
    /// </summary>
    /// <param name="key"></param>
    /// <returns></returns>
    public bool IsInvalid(string key) {
      return invalidBitmapKeys.Contains(key);
    }

    #endregion
  
  }

}
