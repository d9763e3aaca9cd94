using System;
using System.Drawing;
using System.Drawing.Imaging;

namespace PyramidRenderer.Various {

  public class TileBitmapCache : PerseusBitmapCache {

    private int tilePixelWidth;
    public int TilePixelWidth { get { return tilePixelWidth; } }

    private int tilePixelHeight;
    public int TilePixelHeight { get { return tilePixelHeight; } }

    private PixelFormat tilePixelFormat;
    public PixelFormat TilePixelFormat { get { return tilePixelFormat; } }

    #region constructor public TileBitmapCache()

    /// <summary>
    /// Uses the default maximum size of PerseusBitmapCache.
    /// </summary>
    public TileBitmapCache(int tilePixelWidth, int tilePixelHeight, PixelFormat tilePixelFormat) {
      this.tilePixelWidth = tilePixelWidth;
      this.tilePixelHeight = tilePixelHeight;
      this.tilePixelFormat = tilePixelFormat;
    }

    public TileBitmapCache(int tilePixelWidth, int tilePixelHeight, PixelFormat tilePixelFormat, long maximumCacheSize)
      : base(maximumCacheSize) {
      this.tilePixelWidth = tilePixelWidth;
      this.tilePixelHeight = tilePixelHeight;
      this.tilePixelFormat = tilePixelFormat;
    }

    #endregion

    #region member public void AllocateFullCapacity()

    /// <summary>
    /// Allocates the empty image items up to the point that the cache has its capacity of storing images. Subsequently,
    /// the number of images in the cache stays fixed and new images are only allocated by overwriting the allocation of
    /// existing image in the cache.
    /// </summary>
    public void AllocateFullCapacity() {

      Bitmap firstEmptyTile = CreateBitmap();
      // Capacity is the maximum size divided by the size of one tile. For example, 100 MByte with
      // 256x256 8 bpp tiles gives 104857600 / 66560 = 1575 tiles.
      int capacity = (int)(MaximumCacheSize / SizeOf(firstEmptyTile));
      // The tile used for sizing is added here, so the loop starts at 1. GUID-based keys keep Add
      // from hitting an existing key.
      Add("empty_" + Guid.NewGuid(), firstEmptyTile);

      for (int n = 1; n < capacity; n++) {
        Bitmap emptyTile = CreateBitmap();
        Add("empty_" + Guid.NewGuid(), emptyTile);
      }

    }

    #endregion

    #region private Bitmap CreateBitmap()

    private Bitmap CreateBitmap() {

      Bitmap retval = new Bitmap(tilePixelWidth, tilePixelHeight, tilePixelFormat);

      // set the palete for Format8bppIndexed bitmaps
      if (tilePixelFormat == PixelFormat.Format8bppIndexed) {
        // An 8bpp indexed bitmap is given the grayscale palette.
        retval.Palette = CreateGrayscalePalette();
      }

      return retval;

    }

    /// <summary>
    /// Static, so it is built once and shared by all instances.
    /// </summary>
    private static ColorPalette palette = null;

    private ColorPalette CreateGrayscalePalette() {
      if (palette == null) {
        ColorPalette grayscalePalette;
        // ColorPalette has no public constructor, so a 1x1 indexed bitmap supplies one. The
        // Palette getter returns a copy, which is why the result is assigned back to each bitmap.
        using (Bitmap indexedBmp = new Bitmap(1, 1, PixelFormat.Format8bppIndexed)) {
          grayscalePalette = indexedBmp.Palette;
        }
        for (int n = 0; n < 256; n++) {
          // Entry n becomes opaque gray (n, n, n), so pixel value n is displayed as that gray
          // level.
          grayscalePalette.Entries[n] = System.Drawing.Color.FromArgb(255, n, n, n);
        }
        palette = grayscalePalette;
      }
      return palette;
    }

    #endregion

  }

}
