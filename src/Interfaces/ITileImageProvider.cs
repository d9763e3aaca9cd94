using System;
using System.Diagnostics.Contracts;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using Fei.Common.Cache;
using PyramidRenderer.Types;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PixelFormat = System.Windows.Media.PixelFormat;

namespace PyramidRenderer
{
	/// <summary>
	/// Tiles are addressed by level, column and row. Images can be requested in two ways. QueueLoad
	/// returns at once and reports the outcome later through QueuedImageLoaded or QueuedImageError.
	/// GetImage and GetImageCopy load the image on demand, and with invalidOk false they may return
	/// null. CheckImage reports the cache state, so a caller can decide whether a request would
	/// have to load the tile first. ImageChanged expires one tile from the cache, and it is
	/// reloaded on the next request. A new PreprocessParameters value is applied only to images
	/// loaded afterwards. It is applied immediately before drawing, not when the image is stored.
	/// PixelsToScaledBitmapSource reports a failed conversion through a returned LoadException
	/// instead of throwing one.
	/// </summary>
	public interface ITileImageProvider
	{
		#region Queuing

		/// <summary>
		/// Queue a load request for the image at the specified location in
		/// the pyramid structure. The location data is used to determine the image file path.
		/// </summary>
		/// <param name="level">The 0-based index of the level.</param>
		/// <param name="column">The 0-based index of the column.</param>
		/// <param name="row">The 0-based index of the row.</param>
		void QueueLoad(int level, int column, int row);

		/// <summary>
		/// Queued image is loaded
		/// </summary>
		event EventHandler<ImageLoadedEventArgs> QueuedImageLoaded;

		/// <summary>
		/// Error occurred while a queued image was loaded
		/// </summary>
		event EventHandler<ImageLoadErrorArgs> QueuedImageError;

		#endregion


		/// <summary>
		/// Provides the image at the specified location in the pyramid structure. The location
		/// data is used to determine the image file path.
		///
		/// <para>If the image at the specified path has not loaded yet, it will automatically be loaded.</para>
		/// </summary>
		/// <param name="level">The level of the pyramid structure to load from.</param>
		/// <param name="column">The column of the image tile in the pyramid structure.</param>
		/// <param name="row">The row of the image tile in the pyramid structure.</param>
		/// <param name="invalidOk">True to request that this method never return null and rather generate blank tiles. False to improve performance at the expense of receiving null sometimes.</param>
		/// <returns>The image located at the given location in the pyramid structure.</returns>
		/// <exception cref="System.IO.FileNotFoundException">The image located at the given location in the pyramid structure could not be found.</exception>
		Reference<Bitmap> GetImage(int level, int column, int row, bool invalidOk = true);

		/// <summary>
		/// Determine if we have a tile ready in the cache.
		/// </summary>
		/// <param name="level">The level of the pyramid structure to load from.</param>
		/// <param name="column">The column of the image tile in the pyramid structure.</param>
		/// <param name="row">The row of the image tile in the pyramid structure.</param>
		/// <param name="invalidOk">True to request that this method never return null and rather generate blank tiles. False to improve performance at the expense of receiving null sometimes.</param>
		ImageCacheState CheckImage(int level, int column, int row, bool invalidOk = true);

		/// <summary>
		/// Provides the copy of the image at the specified location in the pyramid structure. The location
		/// data is used to determine the image file path.
		///
		/// <para>If the image at the specified path has not loaded yet, it will automatically be loaded.</para>
		/// </summary>
		/// <param name="level">The level of the pyramid structure to load from.</param>
		/// <param name="column">The column of the image tile in the pyramid structure.</param>
		/// <param name="row">The row of the image tile in the pyramid structure.</param>
		/// <returns>The image located at the given location in the pyramid structure.</returns>
		/// <exception cref="System.IO.FileNotFoundException">The image located at the given location in the pyramid structure could not be found.</exception>
		Bitmap GetImageCopy(int level, int column, int row);

		/// <summary>
		/// Creates a new image with the same size as those in this image datasource.
		/// </summary>
		/// <returns>A new instance of the image.</returns>
		Bitmap CreateImage(Size size);

		/// <summary>
		/// Saves the given image. The location data is used to determine the file path. The format is determined
		/// by the file extension.
		/// </summary>
		/// <param name="image">The image to save.</param>
		/// <param name="level">The 0-based index of the level.</param>
		/// <param name="column">The 0-based index of the column.</param>
		/// <param name="row">The 0-based index of the row.</param>
		void SaveImage(Bitmap image, int level, int column, int row);

		/// <summary>
		/// Removes the image at the specified location. The location data is used to determine the file path.
		/// </summary>
		/// <param name="level">The 0-based index of the level.</param>
		/// <param name="column">The 0-based index of the column.</param>
		/// <param name="row">The 0-based index of the row.</param>
		void DeleteImage(int level, int column, int row);

		/// <summary>
		/// Moves the image at the specified location. The location data is used to determine the file path.
		/// </summary>
		/// <param name="oldLevel">Old 0-based index of the level.</param>
		/// <param name="oldColumn">Old 0-based index of the column.</param>
		/// <param name="oldRow">Old 0-based index of the row.</param>
		/// <param name="newLevel">New 0-based index of the level.</param>
		/// <param name="newColumn">New 0-based index of the column.</param>
		/// <param name="newRow">New 0-based index of the row.</param>
		/// <returns>True if the image move happened.</returns>
		bool MoveImage(int oldLevel, int oldColumn, int oldRow, int newLevel, int newColumn, int newRow);


		/// <summary>
		/// Notifies the image data source that an image was changed externally.
		/// The image will be expired from the cache and reloaded when it is next requested.
		/// </summary>
		/// <param name="level">The 0-based index of the level.</param>
		/// <param name="column">The 0-based index of the column.</param>
		/// <param name="row">The 0-based index of the row.</param>
		void ImageChanged(int level, int column, int row);

		/// <summary>
		/// File path templdate.
		/// </summary>
		string FilePathTemplate { get; }

		/// <summary>
		/// Provides raw image format.
		/// </summary>
		PixelFormat Format { get; }

		/// <summary>
		/// Provides format of image pixels on storage.
		/// </summary>
		PixelFormat DiskPixelFormat { get; }

		/// <summary>
		/// Preprocessing parameters assigned to an image data source. Settings new parameters won't have an effect until the images
		/// are reloaded. Preprocessing will be applied immediately before the image is drawn.
		/// </summary>
		IPreprocessParameters PreprocessParameters { get; set; }

		/// <summary>
		/// When image is drawn with the drawing context, the BitmapSource that is generated
		/// by the WPF is not in any format your image provider supports. This function
		/// should convert the drawn image to your image provider's format.
		/// </summary>
		BitmapSource ConvertDrawnImageToOwnFormat(BitmapSource sourceImage);

		/// <summary>
		/// Unlike DeleteImage, this takes no location, so it acts on the whole provider rather than
		/// on a single tile.
		/// </summary>
		void DeleteAll();
		/// <summary>
		/// Also takes no location. It is separate from DeleteAll, so a caller can choose which of
		/// the two to run.
		/// </summary>
		void DeleteCache();

		/// <summary>
		/// Convert pixels in format and size specified to bitmap source with the pixel format and size specified.
		/// If it's not possible, no exception is raisen, instead a LoadException is returned.
		/// </summary>
		/// <param name="sourceSize">Original image size.</param>
		/// <param name="targetSize">Requstied image size.</param>
		/// <param name="pixelFormat">Requested pixel format.</param>
		/// <param name="buffer">Buffer with pixel data in the requested size.</param>
		/// <param name="bufferSize">Size of the buffer in bytes.</param>
		/// <param name="stride">Strude of the buffer in bytes.</param>
		/// <param name="palette">Palette present.</param>
        BitmapSource PixelsToScaledBitmapSource(Size sourceSize, Size targetSize, PixelFormat pixelFormat, IntPtr buffer, int bufferSize, int stride, ColorPalette palette);
    }
}
