/*
 * Reads pixel data and metadata from TIFF, MRC, PNG/BMP/JPEG, Bio-Formats-readable files and Leica
 * or Zenveto image matrices, and hands the pixels out as rectangular parts. OpenImageFile or an
 * OpenImageMatrix overload picks an importer mode and fills the size, pixel format, channel and
 * position properties. GetImageParts then dispatches on the open Tiff handle or the mode to a lazy
 * enumerator that reads tiles, strips or stripes into pinned buffers, converts them to PixelFormat
 * where the source differs, and updates Progress. CurrentSeries reloads properties for another
 * series; in matrix modes the z-plane, channel and time-frame setters switch to the matching
 * matrix image, while Bio-Formats tile reads use their current values.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using BitMiracle.LibTiff.Classic;
using Fei.Imaging.IO;
using PyramidRenderer.Types;
using PyramidRenderer.Utils.BioFormats;
using PyramidRenderer.Utils.LeicaImageMatrix;
using PyramidRenderer.Utils.ZenvetoImageMatrix;
using Color = System.Windows.Media.Color;

namespace PyramidRenderer.Utils
{
	/// <summary>
	/// Owns a LibTiff handle, a Bio-Formats reader and a reusable whole-image buffer, which Dispose
	/// releases.
	/// </summary>
	public class ImageFileHelper : IDisposable
	{
		/// <summary>
		/// Selects the reader GetImageParts uses. Normal covers both the LibTiff path, where tiff
		/// is non-null, and the WPF decoder path, where it is null.
		/// </summary>
		private enum ImporterMode
		{
			Normal,
			Mrc,
			Bioformats,
			LeicaMatrix,
			ZenvetoMatrix
		}

		/// <summary>
		/// Pairs a rectangle in full-image pixel coordinates with the pixels inside it. In the
		/// strip, stripe and tile enumerators the buffer wraps a pinned array that is reused for
		/// every part, so a consumer must finish with one part before advancing the enumerator.
		/// </summary>
		public class ImagePart
		{
			public ImagePart(Rectangle rect, ImageBuffer imageBuffer)
			{
				Rect = rect;
				ImageBuffer = imageBuffer;
			}

			public Rectangle Rect { get; }

			public ImageBuffer ImageBuffer { get; }
		}

		private ImporterMode importerMode;

		/// <summary>
		/// Serves two purposes: a pixel-count limit in GetImageParts and CalculateStripeHeight, and
		/// a byte budget per stripe in GetTiffStrips.
		/// </summary>
		private const int MaxImageSize = 8388608;

		private string filename;

		private Tiff tiff;

		private bool convertToGrayscale = false;

		private bool splitColorChannels = false;

		private int currentSeries = 0;
		/// <summary>
		/// True when the source supplied channel colors. When false, a complete GetBioTiles
		/// enumeration may replace the current channel's placeholder white with a color derived
		/// from its pixels.
		/// </summary>
		private bool knownColors = false;

		private double progress;
		private MrcFileHelper mrc;
		private BioFormatReader bioFormatReader;
		private LeicaImageMatrix.LeicaImageMatrix leicaImageMatrix;
		private ZenvetoImageMatrix.ZenvetoImageMatrix zenvetoImageMatrix;

		public string ImageName => Path.GetFileName(filename);

		private int currentChannel = 0;
		private int currentZPlane = 0;
		private int currentTimeFrame = 0;

		/// <summary>
		/// Passed as the precision argument to DoubleEqualsWithPrecision in the Progress setter, so
		/// changes smaller than that precision raise no event.
		/// </summary>
		private const int FloatingPointComparaisonTolerance = 10;

		/// <summary>
		/// Assigning the current value does nothing. Otherwise only Bio-Formats and matrix modes
		/// accept a change, and the value must lie from 0 to the series or image count minus one;
		/// Normal and Mrc modes throw NotSupportedException.
		/// </summary>
		public int CurrentSeries
		{
			get =>
				currentSeries;
			set
			{
				if (currentSeries != value)
				{
					if (importerMode != ImporterMode.Bioformats && importerMode != ImporterMode.LeicaMatrix && importerMode != ImporterMode.ZenvetoMatrix)
					{
						throw new NotSupportedException("Cannot change series number on non-bioformat or matrix file.");
					}

					if (importerMode == ImporterMode.Bioformats)
					{
						if (value < 0 || value >= bioFormatReader.GetSeriesCount())
						{
							throw new ArgumentOutOfRangeException($"Cannot change series number to {value}. Value must be in range <{0}, {bioFormatReader.GetSeriesCount()}>.");
						}
					}
					else if (importerMode == ImporterMode.LeicaMatrix)
					{
						if (value < 0 || value >= leicaImageMatrix.Images.Count)
						{
							throw new ArgumentOutOfRangeException($"Cannot change series number to {value}. Value must be in range <{0}, {leicaImageMatrix.Images.Count}>.");
						}
					}
					else if (importerMode == ImporterMode.ZenvetoMatrix)
					{
						if (value < 0 || value >= zenvetoImageMatrix.Images.Count)
						{
							throw new ArgumentOutOfRangeException($"Cannot change series number to {value}. Value must be in range <{0}, {zenvetoImageMatrix.Images.Count}>.");
						}
					}

					currentSeries = value;
					// Reloads size, format, position and channel properties for the newly selected
					// series.
					UpdateBasedOnCurrentSeries();
				}
			}
		}

		public int NumZPlanes { get; private set; } = 1;

		public int NumChannels { get; private set; } = 1;

		public int NumTimeFrames { get; private set; } = 1;

		public ReadOnlyCollection<string> SeriesNames { get; private set; }

		public int PixelWidth { get; private set; }

		public int PixelHeight { get; private set; }

		public System.Windows.Media.PixelFormat PixelFormat { get; private set; }

		public int? CameraRangeBits { get; private set; }

		/// <summary>
		/// No range check is made here. In matrix modes the setter looks up the image at the same
		/// grid position with the new plane, and that lookup expects a match; the update then
		/// rewrites all three index fields from the image it finds.
		/// </summary>
		public int CurrentZPlane
		{
			get => currentZPlane;
			set
			{
				currentZPlane = value;
				if (importerMode == ImporterMode.LeicaMatrix)
				{
					FindAndUpdateCurrentLeicaImage();
				}
				else if (importerMode == ImporterMode.ZenvetoMatrix)
				{
					FindAndUpdateCurrentZenvetoImage();
				}
			}
		}

		public Length? ZPlaneSpacing { get; private set; }

		public Types.Position[,,] ImagePlanePositions { get; private set; }

		public Length?[,,] ImagePlaneFocuses { get; private set; }

		public Color[] ChannelColors { get; private set; } = new Color[] { Colors.White };

		public string[] ChannelNames { get; private set; }

		public int CurrentChannel
		{
			get => currentChannel;
			set
			{
				currentChannel = value;
				if (importerMode == ImporterMode.LeicaMatrix)
				{
					FindAndUpdateCurrentLeicaImage();
				}
				else if (importerMode == ImporterMode.ZenvetoMatrix)
				{
					FindAndUpdateCurrentZenvetoImage();
				}
			}
		}

		public int CurrentTimeFrame
		{
			get => currentTimeFrame;
			set
			{
				currentTimeFrame = value;
				if (importerMode == ImporterMode.LeicaMatrix)
				{
					FindAndUpdateCurrentLeicaImage();
				}
				else if (importerMode == ImporterMode.ZenvetoMatrix)
				{
					FindAndUpdateCurrentZenvetoImage();
				}
			}
		}

		public Types.Position? Origin { get; private set; }

		public Angle? Rotation { get; private set; }

		public Length? Width { get; private set; }

		public Length? Height { get; private set; }

		/// <summary>
		/// ProgressChanged is raised only when the new value differs from the stored one beyond the
		/// comparison precision, so repeated equal assignments stay silent.
		/// </summary>
		public double Progress
		{
			get => progress;
			private set
			{
				if (!Types.Decimal.DoubleEqualsWithPrecision(progress, value, FloatingPointComparaisonTolerance))
				{
					progress = value;
					OnProgressChanged();
				}
			}
		}

		/// <summary>
		/// Publicly settable, but replaced whenever a Bio-Formats series or matrix image is loaded.
		/// </summary>
		public Matrix Transform { get; set; }

		public event EventHandler ProgressChanged;

		public ImageFileHelper()
		{
			importerMode = ImporterMode.Normal;
		}

		public ImageFileHelper(string filename)
			: this()
		{
			OpenImageFile(filename);
		}

		/// <summary>
		/// Routing by extension: a name starting ".tif" (".tiff" too) goes to LibTiff unless
		/// useBioformats is set, in which case LibTiff is used only for files carrying FEI private
		/// data. ".mrc" goes to MrcFileHelper. PNG, BMP and JPEG, or any file when useBioformats is
		/// false, go to the WPF decoders. Everything else goes to Bio-Formats. For example, a plain
		/// ".tif" opened with useBioformats misses the first three branches and is read by
		/// Bio-Formats.
		/// </summary>
		public void OpenImageFile(string filename, bool useBioformats = false)
		{
			// The mode must be reset before the Current* setters below run; otherwise a previous
			// matrix mode would make them search the old matrix.
			importerMode = ImporterMode.Normal;
			NumZPlanes = 1;
			CurrentZPlane = 0;
			NumChannels = 1;
			CurrentChannel = 0;
			NumTimeFrames = 1;
			CurrentTimeFrame = 0;
			currentSeries = 0;
			Width = null;
			Height = null;
			Origin = null;
			convertToGrayscale = false;
			splitColorChannels = false;
			ChannelColors = new Color[] { Colors.White };
			Progress = 0.0;
			// Only the TIFF handle is closed up front; the MRC helper and Bio-Formats reader are
			// replaced or disposed inside the branches that switch away from or to them.
			tiff?.Dispose();
			tiff = null;
			this.filename = filename;
			string fileExtension = Path.GetExtension(filename).ToLower();
			bool useTiffParser = false;
			if (fileExtension != null && fileExtension.StartsWith(".tif"))
			{
				if (useBioformats)
				{
					// The reader only probes for FEI private data. Any exception while probing is
					// swallowed, which leaves useTiffParser false and routes the file to
					// Bio-Formats.
					try
					{
						using (var reader = new TiffFileReader(filename))
						{
							if (reader.HasFeiXtPrivateData || reader.HasFeiXmlPrivateData)
							{
								useTiffParser = true;
							}
						}
					}
					catch
					{
						// Silence any error. Just use Bioformats if anything goes wrong
					}
				}
				else
				{
					useTiffParser = true;
				}
			}

			if (useTiffParser)
			{
				// LibTiff returns null when the file cannot be opened, which is turned into a
				// FileLoadException.
				tiff = Tiff.Open(filename, "r");
				if (tiff == null)
				{
					throw new FileLoadException($"Image file {filename} not found.");
				}

				PixelWidth = tiff.Width();
				PixelHeight = tiff.Height();
				// A file format outside the supported list is replaced by the fallback format. The
				// enumerators compare the file's own format with PixelFormat and convert each part
				// whenever they differ, so this property is the output format.
				PixelFormat = ImageUtilities.SupportedPixelFormats.Contains(tiff.PixelFormat())
					? tiff.PixelFormat()
					: ImageUtilities.FallbackPixelFormat;
				CameraRangeBits = null;
				SeriesNames = new List<string> { string.Empty }.AsReadOnly();
			}
			else if (fileExtension != null && fileExtension.StartsWith(".mrc"))
			{
				importerMode = ImporterMode.Mrc;
				mrc?.Dispose();
				mrc = new MrcFileHelper(filename);
				PixelWidth = mrc.PixelWidth;
				PixelHeight = mrc.PixelHeight;
				PixelFormat = mrc.PixelFormat;
				CameraRangeBits = null;
				// Forwards the MRC helper's progress into this object's Progress, which raises
				// this object's own event.
				mrc.ProgressChanged += delegate
				{
					Progress = mrc.Progress;
				};
				SeriesNames = new List<string> { string.Empty }.AsReadOnly();
			}
			else if (!useBioformats || (fileExtension != null && (string.Equals(fileExtension, ".png", 
				                                                      StringComparison.InvariantCultureIgnoreCase) || 
			                                                      string.Equals(fileExtension, ".bmp", 
				                                                      StringComparison.InvariantCultureIgnoreCase) || 
			                                                      string.Equals(fileExtension, ".jpg", 
				                                                      StringComparison.InvariantCultureIgnoreCase) || 
			                                                      string.Equals(fileExtension, ".jpeg", 
				                                                      StringComparison.InvariantCultureIgnoreCase))))
			{
				importerMode = ImporterMode.Normal;

				if (bioFormatReader != null)
				{
					bioFormatReader.Dispose();
					bioFormatReader = null;
				}

				SeriesNames = new List<string> { string.Empty }.AsReadOnly();

				// Only the first frame's header is read here to learn size and format; the pixels
				// are decoded again when GetImageInStripes runs.
				using (System.IO.Stream imageStream = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read))
				{
					var decoder = BitmapDecoder.Create(imageStream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.Default);
					var bmpSource = decoder.Frames[0];
					PixelWidth = bmpSource.PixelWidth;
					PixelHeight = bmpSource.PixelHeight;
					PixelFormat = ImageUtilities.SupportedPixelFormats.Contains(bmpSource.Format)
						? bmpSource.Format
						: ImageUtilities.FallbackPixelFormat;
					CameraRangeBits = null;
				}
			}
			else
			{
				// Bio-Formats is the fallback for everything the other branches do not claim.
				importerMode = ImporterMode.Bioformats;
				bioFormatReader?.Dispose();
				bioFormatReader = new BioFormatReader();
				// The reader is initialized before CanRead, and an unreadable file throws with the
				// extension in the message.
				bioFormatReader.Initialize();
				if (!bioFormatReader.CanRead(filename))
				{
					throw new Exception("Unknown image format: " + fileExtension);
				}
				else
				{
					bioFormatReader.SetImageToRead(filename);
					var numberOfSeries = bioFormatReader.GetSeriesCount();
					var seriesList = new List<string>(numberOfSeries);
					for (int i = 0; i < numberOfSeries; ++i)
					{
						seriesList.Add(bioFormatReader.GetImageInformation(i).ImageName);
					}
					SeriesNames = seriesList.AsReadOnly();

					// currentSeries was reset to 0 above, so this loads the properties of the
					// first series.
					UpdateBasedOnCurrentSeries();
				}
			}
		}

		/// <summary>
		/// The mode and matrix are assigned first because the CurrentSeries setter validates
		/// against the matrix of the current mode.
		/// </summary>
		public void OpenImageMatrix(LeicaImageMatrix.LeicaImageMatrix matrix)
		{
			importerMode = ImporterMode.LeicaMatrix;
			leicaImageMatrix = matrix;
			var seriesList = new List<string>();
			foreach (var image in matrix.Images)
			{
				seriesList.Add(Path.GetFileNameWithoutExtension(image.ImageFile));
			}
			SeriesNames = seriesList.AsReadOnly();

			Progress = 0.0;
			// If the series is already 0 the setter returns without reloading, so the explicit
			// UpdateBasedOnCurrentSeries call that follows is what guarantees the first image's
			// properties are loaded.
			CurrentSeries = 0;
			UpdateBasedOnCurrentSeries();
		}

		/// <summary>
		/// Same sequence as the Leica overload, using the Zenveto image list for both the series
		/// names and the series lookup.
		/// </summary>
		public void OpenImageMatrix(ZenvetoImageMatrix.ZenvetoImageMatrix matrix)
		{
			importerMode = ImporterMode.ZenvetoMatrix;
			zenvetoImageMatrix = matrix;
			var seriesList = new List<string>();
			foreach (var image in matrix.Images)
			{
				seriesList.Add(Path.GetFileNameWithoutExtension(image.ImageFilePath));
			}
			SeriesNames = seriesList.AsReadOnly();

			Progress = 0.0;
			CurrentSeries = 0;
			UpdateBasedOnCurrentSeries();
		}

		/// <summary>
		/// Returns an empty string when no LibTiff handle is open, and null when the tag is absent
		/// or has no value at valueIndex; otherwise returns the FieldValue's ToString form.
		/// </summary>
		public string GetTiffTag(ushort tagIndex, int valueIndex)
		{
			if (tiff == null)
			{
				return string.Empty;
			}

			TiffTag tiffTag = (TiffTag)tagIndex;
			FieldValue[] field = tiff.GetField(tiffTag);
			if (field != null && field.Length > valueIndex)
			{
				return field[valueIndex].ToString();
			}
			return null;
		}

		/// <summary>
		/// Returns a lazy sequence, so nothing is read until the caller enumerates it. Untiled
		/// single-strip TIFFs are decoded whole only up to MaxImageSize pixels: for example, 2000 x
		/// 3000 = 6,000,000 is read in one part, while 4000 x 3000 = 12,000,000 is read in stripes.
		/// </summary>
		public IEnumerable<ImagePart> GetImageParts()
		{
			if (tiff != null)
			{
				if (tiff.IsTiled())
				{
					return GetTiffTiles();
				}
				if (tiff.NumberOfStrips() > 1)
				{
					return GetTiffStrips();
				}
				else if (tiff.Height() * tiff.Width() <= MaxImageSize)
				{
					return GetWholeImage();
				}
				return GetTiffInStripes();
			}
			if (importerMode == ImporterMode.Mrc)
			{
				// MRC data are split into stripes whose height comes from the same width-based
				// calculation as the other stripe readers.
				return mrc.GetImageStripes(0, CalculateStripeHeight(mrc.PixelWidth));
			}
			if (importerMode == ImporterMode.Bioformats)
			{
				return GetBioTiles();
			}
			// The remaining Normal case is a PNG, BMP or JPEG file decoded by WPF.
			return GetImageInStripes();
		}

		/// <summary>
		/// When the source reports several color channels but one sample per pixel, 8- and 16-bit
		/// integer data are presented as Gray8 or Gray16 and flagged for GetBioTiles to collapse
		/// into grayscale. All other data keep their reported format if it is supported, or use the
		/// fallback.
		/// </summary>
		private void InspectChannelsAndPixelType(ReaderImageInformation imageInfo)
		{
			convertToGrayscale = false;
			splitColorChannels = false;
			if (imageInfo.ColorChannels > 1 && imageInfo.SamplesPerPixel == 1)
			{
				if (imageInfo.PixelType == PixelType.INT16 || imageInfo.PixelType == PixelType.UINT16)
				{
					PixelFormat = PixelFormats.Gray16;
					CameraRangeBits = null;
					convertToGrayscale = true;
				}
				else if (imageInfo.PixelType == PixelType.INT8 || imageInfo.PixelType == PixelType.UINT8)
				{
					PixelFormat = PixelFormats.Gray8;
					CameraRangeBits = null;
					convertToGrayscale = true;
				}
				else
				{
					PixelFormat = ImageUtilities.SupportedPixelFormats.Contains(imageInfo.PixelFormat)
						? imageInfo.PixelFormat
						: ImageUtilities.FallbackPixelFormat;
					CameraRangeBits = null;
				}
			}
			else
			{
				PixelFormat = ImageUtilities.SupportedPixelFormats.Contains(imageInfo.PixelFormat)
					? imageInfo.PixelFormat
					: ImageUtilities.FallbackPixelFormat;
				CameraRangeBits = null;
			}
		}

		/// <summary>
		/// In Bio-Formats mode this copies the series' size, transform, origin, rotation in
		/// degrees, physical size, plane count and channel data. Origin, Width and Height become
		/// null when their units or real dimensions are unavailable. In matrix modes the series
		/// index selects a matrix image, and the matrix update method fills the same properties.
		/// </summary>
		private void UpdateBasedOnCurrentSeries()
		{
			if (importerMode == ImporterMode.Bioformats)
			{
				ReaderImageInformation imageInfo = bioFormatReader.GetImageInformation(CurrentSeries);
				PixelWidth = (int)imageInfo.DimensionXYZ[0];
				PixelHeight = (int)imageInfo.DimensionXYZ[1];

				Transform = imageInfo.Transform;

				InspectChannelsAndPixelType(imageInfo);

				if (imageInfo.PlaneUnitIsAvailable)
				{
					Origin = new Types.Position(
						GetLength(imageInfo.ImagePlanePositionXYZ[0], imageInfo.PlaneUnit),
						GetLength(imageInfo.ImagePlanePositionXYZ[1], imageInfo.PlaneUnit),
						GetLength(imageInfo.ImagePlanePositionXYZ[2], imageInfo.PlaneUnit));
				} 
				else
				{
					Origin = null;
				}

				Rotation = new Angle(imageInfo.Rotation, Angle.AngleUnit.Degrees);

				if (imageInfo.DimXYZRealIsAvailable[0] && imageInfo.DimXYZRealIsAvailable[1] && imageInfo.LenghUnitIsAvailable)
				{
					Width = GetLength(imageInfo.DimXYZReal[0], imageInfo.LenghUnit);
					Height = GetLength(imageInfo.DimXYZReal[1], imageInfo.LenghUnit);
				}
				else
				{
					Width = null;
					Height = null;
				}

				NumZPlanes = (int)imageInfo.DimensionXYZ[2];
				// Starts at the middle plane by integer division: 5 planes gives plane 2, and 4
				// planes also gives plane 2.
				CurrentZPlane = NumZPlanes / 2;
				NumTimeFrames = (int)imageInfo.Time;
				CurrentTimeFrame = 0;

				NumChannels = imageInfo.Channels;
				ChannelNames = imageInfo.ChannelNames;
				CurrentChannel = 0;
				ChannelColors = imageInfo.ChannelColors;
				knownColors = ChannelColors != null;
				// Without source colors each channel gets white, so ChannelColors always has one
				// entry per channel for GetBioTiles to overwrite.
				if (!knownColors)
				{
					ChannelColors = new Color[NumChannels];
					for (int i = 0; i < NumChannels; i++)
					{
						ChannelColors[i] = Colors.White;
					}
				}

				ZPlaneSpacing = imageInfo.ZPlaneSpacing;

				ImagePlanePositions = imageInfo.ImagePlanePositions;
			}
			else if (importerMode == ImporterMode.LeicaMatrix)
			{
				LeicaMatrixImage currentImage = leicaImageMatrix.IndexedImages[CurrentSeries];
				UpdatePropertiesBasedOnCurrentMatrixImage(currentImage);
			}
			else if (importerMode == ImporterMode.ZenvetoMatrix)
			{
				ZenvetoMatrixImage currentImage = zenvetoImageMatrix.Images[CurrentSeries];
				UpdatePropertiesBasedOnCurrentMatrixImage(currentImage);
			}
		}

		/// <summary>
		/// Keeps the grid X and Y of the image selected by CurrentSeries and takes the first image
		/// at the requested Z, C and T. CurrentSeries itself is not changed, so later lookups stay
		/// at the same grid position.
		/// </summary>
		private void FindAndUpdateCurrentLeicaImage()
		{
			var currentImage = leicaImageMatrix.IndexedImages[CurrentSeries];
			var newImage = leicaImageMatrix.Images.FirstOrDefault(image => image.XIndex == currentImage.XIndex
				&& image.YIndex == currentImage.YIndex
				&& image.ZIndex == currentZPlane
				&& image.CIndex == currentChannel
				&& image.TIndex == currentTimeFrame);

			UpdatePropertiesBasedOnCurrentMatrixImage(newImage);
		}

		private void FindAndUpdateCurrentZenvetoImage()
		{
			var currentImage = zenvetoImageMatrix.Images[CurrentSeries];
			var newImage = zenvetoImageMatrix.Images.FirstOrDefault(image => image.Index.Column == currentImage.Index.Column
				&& image.Index.Row == currentImage.Index.Row
				&& image.Index.Plane == currentZPlane
				&& image.Index.Channel == currentChannel
				&& image.Index.TimeFrame == currentTimeFrame);

			UpdatePropertiesBasedOnCurrentMatrixImage(newImage);
		}

		/// <summary>
		/// The index fields are written directly rather than through the public setters, because
		/// those setters call the lookup that calls this method, which would recurse. The plane,
		/// time and channel counts are asked of the matrix for this grid position and the current
		/// channel and time.
		/// </summary>
		private void UpdatePropertiesBasedOnCurrentMatrixImage(LeicaMatrixImage currentImage)
		{
			filename = currentImage.ImageFile;
			PixelWidth = currentImage.PixelWidth;
			PixelHeight = currentImage.PixelHeight;

			Transform = currentImage.ImageTransform;

			PixelFormat = currentImage.PixelFormat;
			CameraRangeBits = null;
			Origin = currentImage.StagePosition;
			Width = currentImage.Width;
			Height = currentImage.Height;
			currentZPlane = currentImage.ZIndex;
			currentChannel = currentImage.CIndex;
			currentTimeFrame = currentImage.TIndex;
			int x = currentImage.XIndex;
			int y = currentImage.YIndex;
			NumZPlanes = leicaImageMatrix.GetMaxZ(x, y, currentChannel, currentTimeFrame);
			NumTimeFrames = leicaImageMatrix.GetMaxT(x, y, currentChannel);
			NumChannels = leicaImageMatrix.GetMaxC(x, y);
			ChannelNames = leicaImageMatrix.ChannelNames.ToArray();
			ChannelColors = leicaImageMatrix.ChannelColors.ToArray();
			knownColors = ChannelColors != null;
			if (!knownColors)
			{
				ChannelColors = new Color[NumChannels];
				for (int i = 0; i < NumChannels; i++)
				{
					ChannelColors[i] = Colors.White;
				}
			}
		}

		/// <summary>
		/// Size comes from the matrix's tile dimensions, while pixel format and camera range come
		/// from the settings of the image's own channel. The index fields are written directly for
		/// the same reason as in the Leica overload.
		/// </summary>
		private void UpdatePropertiesBasedOnCurrentMatrixImage(ZenvetoMatrixImage currentImage)
		{
			filename = currentImage.ImageFilePath;
			PixelWidth = currentImage.ImageMatrix.TilePixelWidth;
			PixelHeight = currentImage.ImageMatrix.TilePixelHeight;

			Transform = currentImage.ImageTransform;

			PixelFormat = currentImage.ImageMatrix.Channels[currentImage.Index.Channel].PixelFormat;
			CameraRangeBits = currentImage.ImageMatrix.Channels[currentImage.Index.Channel].CameraRangeBits;

			Origin = currentImage.Position.StagePosition;
			Width = currentImage.ImageMatrix.TileWidth;
			Height = currentImage.ImageMatrix.TileHeight;
			currentZPlane = currentImage.Index.Plane;
			currentChannel = currentImage.Index.Channel;
			currentTimeFrame = currentImage.Index.TimeFrame;
			NumZPlanes = currentImage.ImageMatrix.NumPlanes;
			NumTimeFrames = currentImage.ImageMatrix.NumTimeFrames;
			NumChannels = currentImage.ImageMatrix.Channels.Count;

			// With more than one plane, the loop records the stage position and focus of every
			// image by plane, channel and frame, and remembers the Z and focus values at the
			// lowest and highest plane seen. With one plane or no images, ZPlaneSpacing and the
			// plane arrays keep their previous values.
			if (NumZPlanes > 1 && currentImage.ImageMatrix.Images.Count > 0)
			{
				ImagePlanePositions = new Types.Position[NumZPlanes, NumChannels, NumTimeFrames];
				ImagePlaneFocuses = new Length?[NumZPlanes, NumChannels, NumTimeFrames];
				int firstSlice = int.MaxValue;
				int lastSlice = int.MinValue;
				Length? firstPosition = null;
				Length? lastPosition = null;
				Length? firstFocus = null;
				Length? lastFocus = null;
				foreach (ZenvetoMatrixImage image in currentImage.ImageMatrix.Images)
				{
					ImagePlanePositions[image.Index.Plane, image.Index.Channel, image.Index.TimeFrame] = image.Position.StagePosition;
					ImagePlaneFocuses[image.Index.Plane, image.Index.Channel, image.Index.TimeFrame] = image.Position.Focus;
					if (firstSlice > image.Index.Plane)
					{
						firstSlice = image.Index.Plane;
						firstPosition = image.Position.StagePosition.Z;
						firstFocus = image.Position.Focus;
					}
					if (lastSlice < image.Index.Plane)
					{
						lastSlice = image.Index.Plane;
						lastPosition = image.Position.StagePosition.Z;
						lastFocus = image.Position.Focus;
					}
				}

				// Spacing is the value difference divided by the plane difference, with focus
				// preferred over stage Z. For example, a focus of 10 µm at plane 0 and 14 µm at
				// plane 4 gives 4 µm / 4 = 1 µm.
				if (lastSlice > firstSlice)
				{
					if (lastFocus.HasValue && firstFocus.HasValue)
					{
						ZPlaneSpacing = (lastFocus - firstFocus) / (lastSlice - firstSlice);
					}
					else if (lastPosition.HasValue && firstPosition.HasValue)
					{
						ZPlaneSpacing = (lastPosition - firstPosition) / (lastSlice - firstSlice);
					}
				}
			}

			ChannelNames = currentImage.ImageMatrix.Channels.Select(c => c.Name).ToArray();
			ChannelColors = currentImage.ImageMatrix.Channels.Select(c => c.Color).ToArray();
			knownColors = ChannelColors != null;
			if (!knownColors)
			{
				ChannelColors = new Color[NumChannels];
				for (int i = 0; i < NumChannels; i++)
				{
					ChannelColors[i] = Colors.White;
				}
			}
		}

		private void OnProgressChanged()
		{
			ProgressChanged?.Invoke(this, EventArgs.Empty);
		}

		/// <summary>
		/// Decodes the whole first frame with the decoder chosen by extension, converts it to
		/// PixelFormat if it differs, and crops it into full-width stripes. For example, with a
		/// height of 5000 and a stripe height of 3072, two stripes are produced and the second is
		/// clamped to 1928 rows.
		/// </summary>
		private IEnumerable<ImagePart> GetImageInStripes()
		{
			int stripeHeight;
			int stripeCount;
			using (System.IO.Stream imageStream = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read))
			{
				BitmapDecoder decoder;
				BitmapCreateOptions bitmapCreateOptions = BitmapCreateOptions.PreservePixelFormat;
				switch (Path.GetExtension(filename).ToLower())
				{
					case ".png":
						decoder = new PngBitmapDecoder(imageStream, bitmapCreateOptions, BitmapCacheOption.Default);
						break;
					case ".tif":
					case ".tiff":
						decoder = new TiffBitmapDecoder(imageStream, bitmapCreateOptions, BitmapCacheOption.Default);
						break;
					case ".bmp":
						decoder = new System.Windows.Media.Imaging.BmpBitmapDecoder(imageStream, bitmapCreateOptions, BitmapCacheOption.Default);
						break;
					case ".jpg":
					case ".jpeg":
						decoder = new JpegBitmapDecoder(imageStream, bitmapCreateOptions, BitmapCacheOption.Default);
						break;
					default:
						throw new Exception("Unknown image format.");
				}

				var bmpSource = decoder.Frames[0];

				var correctFormat = bmpSource.Format != PixelFormat ? (BitmapSource)new FormatConvertedBitmap(bmpSource, PixelFormat, null, 0.0) : bmpSource;

				stripeHeight = CalculateStripeHeight(correctFormat.PixelWidth);
				stripeCount = (int)Math.Ceiling((double)correctFormat.PixelHeight / stripeHeight);
				for (int stripeIndex = 0; stripeIndex < stripeCount; stripeIndex++)
				{
					var rect = new System.Windows.Int32Rect(0, stripeIndex * stripeHeight, correctFormat.PixelWidth, stripeHeight);
					if (rect.Y + rect.Height > correctFormat.PixelHeight)
					{
						rect.Height = correctFormat.PixelHeight - rect.Y;
					}
					var cropped = new CroppedBitmap(correctFormat, rect);

					// Progress follows the file stream's read position rather than the stripe
					// index.
					Progress = (double)imageStream.Position / imageStream.Length;
					yield return new ImagePart(new Rectangle(rect.X, rect.Y, rect.Width, rect.Height), ImageBuffer.FromBitmapSource(cropped));
				}
			}
		}

		/// <summary>
		/// Reads an untiled, single-strip TIFF scanline by scanline into a pinned buffer that holds
		/// one stripe. Each stripe is optionally byte-swapped and format-converted into a second
		/// pinned buffer. Both buffers are reused for every part and unpinned in finally, which
		/// runs when enumeration completes or the enumerator is disposed.
		/// </summary>
		private IEnumerable<ImagePart> GetTiffInStripes()
		{
			int width = tiff.Width();
			int height = tiff.Height();
			var filePixelFormat = tiff.PixelFormat();
			int stripeHeight = CalculateStripeHeight(width);
			int stripeCount = (int)Math.Ceiling(height / (double)stripeHeight);
			int scanlineSize = tiff.ScanlineSize();
			var buffer = new byte[scanlineSize * stripeHeight];
			var pinnedArray = System.Runtime.InteropServices.GCHandle.Alloc(buffer, System.Runtime.InteropServices.GCHandleType.Pinned);

			byte[] correctData = null;
			int correctDataStride = 0;
			int correctDataSize = 0;
			System.Runtime.InteropServices.GCHandle pinnedCorrectArray = default;
			try
			{
				if (filePixelFormat != PixelFormat)
				{
					correctDataStride = ImageUtilities.GetStride(width, PixelFormat);
					correctDataSize = stripeHeight * correctDataStride;
					correctData = new byte[correctDataSize];

					pinnedCorrectArray =
						System.Runtime.InteropServices.GCHandle.Alloc(correctData, System.Runtime.InteropServices.GCHandleType.Pinned);
				}

				var pointer = pinnedArray.AddrOfPinnedObject();
				var correctPointer = IntPtr.Zero;
				if (correctData != null)
				{
					correctPointer = pinnedCorrectArray.AddrOfPinnedObject();
				}

				// currentScanline runs continuously across stripes, so the scanlines are read
				// strictly in order from the top of the image.
				int currentScanline = 0;
				for (int i = 0; i < stripeCount; i++)
				{
					var rect = new System.Windows.Int32Rect(0, i * stripeHeight, width, stripeHeight);
					if (rect.Y + rect.Height > height)
					{
						rect.Height = height - rect.Y;
					}
					Progress = (double)i / stripeCount;
					for (int row = 0; row < rect.Height; row++)
					{
						tiff.ReadScanline(buffer, row * scanlineSize, currentScanline++, 0);
					}
					// Swaps the first and third bytes of each pixel, converting TIFF's red-first
					// sample order into the blue-first layout that Bgr24 and Bgra32 describe.
					if (filePixelFormat == PixelFormats.Bgra32 || filePixelFormat == PixelFormats.Bgr24)
					{
						SwapBlueRedChannels(pointer, scanlineSize, rect.Height, filePixelFormat.BitsPerPixel / 8);
					}
					if (filePixelFormat != PixelFormat)
					{
						var bmSource = BitmapSource.Create(rect.Width, rect.Height, 96.0, 96.0, filePixelFormat, null,
							pointer, scanlineSize * rect.Height, scanlineSize);
						new FormatConvertedBitmap(bmSource, PixelFormat, null, 0.0).CopyPixels(
							System.Windows.Int32Rect.Empty, correctPointer, correctDataSize, correctDataStride);
						yield return new ImagePart(new Rectangle(rect.X, rect.Y, rect.Width, rect.Height), new ImageBuffer(correctPointer, correctDataStride, rect.Height, rect.Width, PixelFormat));
					}
					else
					{
						yield return new ImagePart(new Rectangle(rect.X, rect.Y, rect.Width, rect.Height), new ImageBuffer(pointer, scanlineSize, rect.Height, rect.Width, filePixelFormat));
					}
				}
			}
			finally
			{
				pinnedArray.Free();
				if (correctData != null)
				{
					pinnedCorrectArray.Free();
				}
			}
		}

		/// <summary>
		/// Grows the height in steps of 1024 rows while one more step keeps height times width
		/// below MaxImageSize. For a width of 2048, 2048 x 2048 = 4,194,304 and 3072 x 2048 =
		/// 6,291,456 pass, but 4096 x 2048 = 8,388,608 does not, giving 3072. A height of 1024 is
		/// the minimum even when 1024 x width exceeds the limit.
		/// </summary>
		private int CalculateStripeHeight(int pixelWidth)
		{
			int stripeHeight = 1024;
			while ((stripeHeight + 1024) * pixelWidth < MaxImageSize)
			{
				stripeHeight += 1024;
			}

			return stripeHeight;
		}

		/// <summary>
		/// Decodes the whole TIFF with WPF and yields it as one part with Progress at 1. The buffer
		/// comes from GetImageBuffer and is reused across calls when format and size match.
		/// </summary>
		private IEnumerable<ImagePart> GetWholeImage()
		{
			using (System.IO.Stream imageStream = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read))
			{
				var decoder = new TiffBitmapDecoder(imageStream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.Default);
				var bmpSource = decoder.Frames[0];

				var correctFormat = bmpSource.Format != PixelFormat ? (BitmapSource)new FormatConvertedBitmap(bmpSource, PixelFormat, null, 0.0) : bmpSource;

				Progress = 1.0;
				yield return new ImagePart(new Rectangle(0, 0, correctFormat.PixelWidth, correctFormat.PixelHeight), GetImageBuffer(correctFormat));
			}
		}

		/// <summary>
		/// Groups consecutive TIFF strips into stripes of up to MaxImageSize bytes. For example,
		/// with a StripSize of 1,000,000 bytes, 20 strips and 16 rows per strip, the loop stops at
		/// 8 strips because 9,000,000 would exceed the limit. That gives 128-row stripes, 3 stripes
		/// for the 320 rows, and a last stripe of 128 - (384 - 320) = 64 rows built from strips 16
		/// to 19.
		/// </summary>
		private IEnumerable<ImagePart> GetTiffStrips()
		{
			int width = tiff.Width();
			int height = tiff.Height();
			int numberOfStrips = tiff.NumberOfStrips();
			int rowsPerStrip = tiff.RowsPerStrip();
			int stripsPerStripe = 1;
			while ((stripsPerStripe + 1) * tiff.StripSize() < MaxImageSize && stripsPerStripe < numberOfStrips)
			{
				stripsPerStripe++;
			}

			int stripeHeight = stripsPerStripe * rowsPerStrip;
			int numStripes = (height + stripeHeight - 1) / stripeHeight;
			int lastStripeHeight = stripeHeight - (numStripes * stripeHeight - height);
			var rect = new System.Windows.Int32Rect(0, 0, width, stripeHeight);
			var stripsData = new byte[stripsPerStripe * tiff.StripSize()];
			var pinnedArray = System.Runtime.InteropServices.GCHandle.Alloc(stripsData, System.Runtime.InteropServices.GCHandleType.Pinned);

			byte[] correctData = null;
			int correctDataStride = 0;
			int correctDataSize = 0;
			System.Runtime.InteropServices.GCHandle pinnedCorrectArray = default;
			try
			{
				if (tiff.PixelFormat() != PixelFormat)
				{
					correctDataStride = ImageUtilities.GetStride(width, PixelFormat);
					correctDataSize = stripeHeight * correctDataStride;
					correctData = new byte[correctDataSize];

					pinnedCorrectArray =
						System.Runtime.InteropServices.GCHandle.Alloc(correctData, System.Runtime.InteropServices.GCHandleType.Pinned);
				}

				var pointer = pinnedArray.AddrOfPinnedObject();
				var correctPointer = IntPtr.Zero;
				if (correctData != null)
				{
					correctPointer = pinnedCorrectArray.AddrOfPinnedObject();
				}

				// Every stripe except the last has the full stripe height. The last one is read
				// separately below with only the remaining strips and rows.
				if (numStripes > 1)
				{
					for (int i = 0; i < numStripes - 1; i++)
					{
						ReadStripe(tiff, stripsPerStripe, stripsData, rect, pointer, i * stripsPerStripe);
						Progress = (double)i / numStripes;
						if (tiff.PixelFormat() != PixelFormat)
						{
							var bmSource = BitmapSource.Create(width, stripeHeight, 96.0, 96.0, tiff.PixelFormat(), null,
								pointer, stripsPerStripe * tiff.StripSize(), tiff.Stride());

							new FormatConvertedBitmap(bmSource, PixelFormat, null, 0.0).CopyPixels(System.Windows.Int32Rect.Empty, correctPointer, correctDataSize, correctDataStride);
							yield return new ImagePart(new Rectangle(0, i * stripsPerStripe * rowsPerStrip, width, stripeHeight), new ImageBuffer(correctPointer, correctDataStride, stripeHeight, width, PixelFormat));
						}
						else
						{
							yield return new ImagePart(new Rectangle(0, i * stripsPerStripe * rowsPerStrip, width, stripeHeight), new ImageBuffer(pointer, tiff.Stride(), stripeHeight, width, tiff.PixelFormat()));
						}
					}
				}

				rect = new System.Windows.Int32Rect(0, 0, width, lastStripeHeight);
				// The y coordinate of the last stripe is its first strip index times the rows per
				// strip.
				int startStripIndex = (numStripes - 1) * stripsPerStripe;
				int stripsInProcess = numberOfStrips - startStripIndex;
				ReadStripe(tiff, stripsInProcess, stripsData, rect, pointer, startStripIndex);
				Progress = 1.0;
				if (tiff.PixelFormat() != PixelFormat)
				{
					var bmSource = BitmapSource.Create(width, lastStripeHeight, 96.0, 96.0, tiff.PixelFormat(), null,
						pointer, stripsInProcess * tiff.StripSize(), tiff.Stride());

					new FormatConvertedBitmap(bmSource, PixelFormat, null, 0.0).CopyPixels(System.Windows.Int32Rect.Empty, correctPointer, lastStripeHeight * correctDataStride, correctDataStride);
					yield return new ImagePart(new Rectangle(0, startStripIndex * rowsPerStrip, width, lastStripeHeight), new ImageBuffer(correctPointer, correctDataStride, lastStripeHeight, width, PixelFormat));
				}
				else
				{
					yield return new ImagePart(new Rectangle(0, startStripIndex * rowsPerStrip, width, lastStripeHeight), new ImageBuffer(pointer, tiff.Stride(), lastStripeHeight, width, tiff.PixelFormat()));
				}
			}
			finally
			{
				pinnedArray.Free();
				if (correctData != null)
				{
					pinnedCorrectArray.Free();
				}
			}
		}

		/// <summary>
		/// Concatenates the strips into stripsData, advancing by the bytes actually read, so a
		/// shorter final strip packs without a gap. The byte swap covers stripsPerStripe times
		/// RowsPerStrip rows at the TIFF stride.
		/// </summary>
		private static void ReadStripe(Tiff tiff, int stripsPerStripe, byte[] stripsData, System.Windows.Int32Rect destRect, IntPtr pointer, int startStripIndex)
		{
			int offset = 0;
			for (int j = 0; j < stripsPerStripe; j++)
			{
				int bytesRead = tiff.ReadStrip(startStripIndex + j, stripsData, offset);
				offset += bytesRead;
			}
			if (tiff.PixelFormat() == PixelFormats.Bgra32 || tiff.PixelFormat() == PixelFormats.Bgr24)
			{
				SwapBlueRedChannels(pointer, tiff.Stride(), stripsPerStripe * tiff.RowsPerStrip(), tiff.PixelFormat().BitsPerPixel / 8);
			}
		}

		/// <summary>
		/// Walks height rows of stride bytes and, in each pixel of pixelSize bytes, exchanges bytes
		/// 0 and 2. For example, a 3-byte pixel [R, G, B] becomes [B, G, R]. Each row is processed
		/// up to its full stride.
		/// </summary>
		private static unsafe void SwapBlueRedChannels(IntPtr pointer, int stride, int height, int pixelSize)
		{
			byte* rowPtr = (byte*)pointer.ToPointer();
			int i = 0;
			while (i < height)
			{
				byte* pixelPtr = rowPtr;
				int offset = 0;
				while (offset < stride)
				{
					byte third = pixelPtr[2];
					byte first = *pixelPtr;
					pixelPtr[2] = first;
					*pixelPtr = third;
					offset += pixelSize;
					pixelPtr += pixelSize;
				}
				i++;
				rowPtr += stride;
			}
		}

		/// <summary>
		/// For each pixel it takes the largest of the first three components and writes it as one
		/// 8-bit or 16-bit gray value. 16-bit input written to 8-bit output is divided by 256, so
		/// 51,200 becomes 200. It also returns the color of the pixel with the highest maximum,
		/// taken for 16-bit input from bytes 1, 3 and 5, the high bytes of the three little-endian
		/// components, plus that maximum scaled to a byte.
		/// </summary>
		private static unsafe void ConvertRGBToGrayscale(IntPtr inputData, IntPtr outputData, int inputStride, int outputStride, int height, int numComponents, int inputComponentSize, int outputPixelSize, out System.Windows.Media.Color outColor, out byte outMaxComponentValue)
		{
			outColor = System.Windows.Media.Colors.Black;
			ushort max = 0;
			byte* input = (byte*)inputData.ToPointer();
			byte* output = (byte*)outputData.ToPointer();
			for (int i = 0; i < height; ++i)
			{
				byte* inputRow = input;
				byte* outputRow = output;
				for (int j = 0; j < inputStride; j += (inputComponentSize * numComponents))
				{
					var maxComponent = inputComponentSize == 1
						? Math.Max(inputRow[0], Math.Max(inputRow[1], inputRow[2]))
						: Math.Max(*((ushort*)inputRow), Math.Max(((ushort*)inputRow)[1], ((ushort*)inputRow)[2]));
					if (maxComponent > max)
					{
						max = maxComponent;
						outColor = inputComponentSize == 1
							? System.Windows.Media.Color.FromRgb(inputRow[0], inputRow[1], inputRow[2])
							: System.Windows.Media.Color.FromRgb(inputRow[1], inputRow[3], inputRow[5]);
					}

					if (outputPixelSize == 1)
					{
						if (inputComponentSize == 1)
						{
							*outputRow = (byte)maxComponent;
						}
						else
						{
							*outputRow = (byte)(maxComponent / 256);
						}
					}
					else
					{
						*((ushort*)outputRow) = maxComponent;
					}

					inputRow += inputComponentSize * numComponents;
					outputRow += outputPixelSize;
				}

				input += inputStride;
				output += outputStride;
			}

			if (inputComponentSize == 1)
			{
				outMaxComponentValue = (byte)max;
			}
			else
			{
				outMaxComponentValue = (byte)(max / 256);
			}
		}

		/// <summary>
		/// Copies one component of each pixel into a gray output by starting each row
		/// convertedComponent components in and stepping a whole pixel at a time. For example, with
		/// 8-bit RGB and component 1, bytes 1, 4, 7 and so on are read. 16-bit values written to
		/// 8-bit output are divided by 256.
		/// </summary>
		private static unsafe void ConvertColorChannelToGrayscale(IntPtr inputData, IntPtr outputData, int inputStride,
			int outputStride, int height, int numComponents, int inputComponentSize, int convertedComponent,
			int outputPixelSize, out ushort outMaxComponentValue)
		{
			ushort max = 0;
			byte* input = (byte*)inputData.ToPointer();
			byte* output = (byte*)outputData.ToPointer();
			for (int i = 0; i < height; ++i)
			{
				byte* inputRow = input + (convertedComponent * inputComponentSize);
				byte* outputRow = output;
				for (int j = 0; j < inputStride; j += (inputComponentSize * numComponents))
				{
					ushort component;
					if (inputComponentSize == 1)
					{
						component = *inputRow;
					}
					else
					{
						component = *((ushort*)inputRow);
					}

					if (component > max)
					{
						max = component;
					}

					if (outputPixelSize == 1)
					{
						if (inputComponentSize == 1)
						{
							*outputRow = (byte)component;
						}
						else
						{
							*outputRow = (byte)(component / 256);
						}
					}
					else
					{
						*((ushort*)outputRow) = component;
					}

					inputRow += inputComponentSize * numComponents;
					outputRow += outputPixelSize;
				}

				input += inputStride;
				output += outputStride;
			}

			outMaxComponentValue = max;
		}

		/// <summary>
		/// Reads TIFF tiles row by row into one pinned tile buffer, converting each into a second
		/// pinned buffer when formats differ. The buffer always holds a full tileWidth x tileHeight
		/// tile. The yielded rectangle is clamped to the image edge, for example to 1000 - 768 =
		/// 232 columns for the fourth 256-wide tile of a 1000-pixel image, and the part keeps the
		/// full tile stride.
		/// </summary>
		private IEnumerable<ImagePart> GetTiffTiles()
		{
			int width = tiff.Width();
			int height = tiff.Height();
			int tileWidth = tiff.TileWidth();
			int tileHeight = tiff.TileHeight();
			var pixelFormat = tiff.PixelFormat();
			int tileSize = tiff.TileSize();
			var buffer = new byte[tileSize];
			var pinnedArray = System.Runtime.InteropServices.GCHandle.Alloc(buffer, System.Runtime.InteropServices.GCHandleType.Pinned);

			byte[] correctData = null;
			int correctDataStride = 0;
			int correctDataSize = 0;
			System.Runtime.InteropServices.GCHandle pinnedCorrectArray = default;
			try
			{
				if (tiff.PixelFormat() != PixelFormat)
				{
					correctDataStride = ImageUtilities.GetStride(tileWidth, PixelFormat);
					correctDataSize = tileHeight * correctDataStride;
					correctData = new byte[correctDataSize];

					pinnedCorrectArray =
						System.Runtime.InteropServices.GCHandle.Alloc(correctData, System.Runtime.InteropServices.GCHandleType.Pinned);
				}

				var pointer = pinnedArray.AddrOfPinnedObject();
				var correctPointer = IntPtr.Zero;
				if (correctData != null)
				{
					correctPointer = pinnedCorrectArray.AddrOfPinnedObject();
				}

				int columns = tiff.TileColumns();
				int rows = tiff.TileRows();
				var rect = new System.Windows.Int32Rect(0, 0, tileWidth, tileHeight);
				int tileStride = tiff.TileRowSize();
				for (int row = 0; row < rows; row++)
				{
					// Width is reset for every tile row because the last column of the previous
					// row clamped it. Height changes only in the final tile row.
					rect.Width = tileWidth;
					int y = row * tileHeight;
					if (y + tileHeight > height)
					{
						rect.Height = height - y;
					}
					for (int column = 0; column < columns; column++)
					{
						int x = column * tileWidth;
						// ReadTile returns -1 on failure, which aborts the enumeration with the
						// tile's row and column.
						if (tiff.ReadTile(buffer, 0, x, y, 0, 0) == -1)
						{
							throw new IOException($"Error reading tile {row},{column}");
						}

						if (pixelFormat == PixelFormats.Bgra32 || pixelFormat == PixelFormats.Bgr24)
						{
							SwapBlueRedChannels(pointer, tileStride, rect.Height, pixelFormat.BitsPerPixel / 8);
						}

						if (x + tileWidth > width)
						{
							rect.Width = width - x;
						}

						Progress = (double)(row * columns + column) / (rows * columns);

						if (tiff.PixelFormat() != PixelFormat)
						{
							var bmSource = BitmapSource.Create(tileWidth, tileHeight, 96.0, 96.0, tiff.PixelFormat(), null,
								pointer, tileSize, tileStride);

							new FormatConvertedBitmap(bmSource, PixelFormat, null, 0.0).CopyPixels(System.Windows.Int32Rect.Empty, correctPointer, correctDataSize, correctDataStride);
							yield return new ImagePart(new Rectangle(x, y, rect.Width, rect.Height), new ImageBuffer(correctPointer, correctDataStride, rect.Height, rect.Width, PixelFormat));
						}
						else
						{
							yield return new ImagePart(new Rectangle(x, y, rect.Width, rect.Height), new ImageBuffer(pointer, tileStride, rect.Height, rect.Width, tiff.PixelFormat()));
						}
					}
				}
			}
			finally
			{
				pinnedArray.Free();
				if (correctData != null)
				{
					pinnedCorrectArray.Free();
				}
			}
		}

		/// <summary>
		/// Chooses a block size for Bio-Formats reads from the import buffer budget. If the
		/// reader's optimal tile, or the whole image when none is given, fits in the budget, as
		/// many of those tiles as fit are grouped; otherwise 1024 x 1024 tiles are grouped. The
		/// group is as wide as possible and then as tall as the remaining count allows. For
		/// example, a 20000 x 20000 image whose whole-image buffer exceeds a 64-tile budget uses 20
		/// tiles across and 64 / 20 = 3 down, giving 20480 x 3072 blocks.
		/// </summary>
		private IEnumerable<ImagePart> GetBioTiles()
		{
			ReaderImageInformation imageInfo = bioFormatReader.GetImageInformation(CurrentSeries);
			int width = (int)imageInfo.DimensionXYZ[0];
			int height = (int)imageInfo.DimensionXYZ[1];
			int inputTileSize;
			int defaultTileWidth = 1024;
			int defaultTileHeight = 1024;
			long maximumBufferSize = (long)defaultTileHeight * ImageUtilities.GetStride(defaultTileWidth, imageInfo.PixelTypeSize * imageInfo.ColorChannels);
			int tileWidth;
			int tileHeight;
			if (imageInfo.OptimalTileWidth.HasValue && imageInfo.OptimalTileHeight.HasValue)
			{
				tileWidth = imageInfo.OptimalTileWidth.Value;
				tileHeight = imageInfo.OptimalTileHeight.Value;
			}
			else
			{
				tileWidth = width;
				tileHeight = height;
			}
			long currentBuffersize = (long)tileHeight * ImageUtilities.GetStride(tileWidth, imageInfo.PixelTypeSize * imageInfo.ColorChannels);
			long desiredBufferSizeByte = bioFormatReader.ImportBufferSizeMB * 1024 * 1024;

			int importBufferTilesFitHorizontally = (int)(desiredBufferSizeByte / maximumBufferSize);
			int importBufferTilesFitVertically = (int)(desiredBufferSizeByte / currentBuffersize);

			int desiredTileWidth;
			int desiredTileHeight;
			int desiredFittingTilesPerStep;
			if (importBufferTilesFitVertically > 0)
			{
				desiredTileWidth = tileWidth;
				desiredTileHeight = tileHeight;
				desiredFittingTilesPerStep = importBufferTilesFitVertically;
			}
			else
			{
				desiredTileWidth = defaultTileWidth;
				desiredTileHeight = defaultTileHeight;
				// At least one default tile is used even when the budget is smaller than a single
				// 1024 x 1024 tile.
				desiredFittingTilesPerStep = Math.Max(1, importBufferTilesFitHorizontally);
			}

			var tilesPerRow = (width + desiredTileWidth - 1) / desiredTileWidth;
			var tilesPerColumn = (height + desiredTileHeight - 1) / desiredTileHeight;

			int numFittingTilesHorizontally = Math.Min(desiredFittingTilesPerStep, tilesPerRow);
			// desiredFittingTilesPerStep is never smaller than the horizontal count, so this
			// quotient is at least 1 and the block height cannot be zero while the image has rows.
			int extraFittingTilesVertically = Math.Min(desiredFittingTilesPerStep / numFittingTilesHorizontally, tilesPerColumn);

			var actualTileWidth = numFittingTilesHorizontally * desiredTileWidth;
			var actualTileHeight = extraFittingTilesVertically * desiredTileHeight;
			int inputStride = ImageUtilities.GetStride(actualTileWidth, imageInfo.PixelTypeSize * imageInfo.ColorChannels);
			inputTileSize = actualTileHeight * inputStride;
			var inputBuffer = new byte[inputTileSize];

			int convertedTileSize = 0;
			var pinnedInputArray = System.Runtime.InteropServices.GCHandle.Alloc(inputBuffer, System.Runtime.InteropServices.GCHandleType.Pinned);
			System.Runtime.InteropServices.GCHandle pinnedConvertedArray;
			IntPtr convertedPointer;
			bool convert;
			// The converted buffer exists only when the reader's format differs from PixelFormat.
			// That also includes the Gray8 and Gray16 formats chosen by
			// InspectChannelsAndPixelType.
			if (imageInfo.PixelFormat != PixelFormat)
			{
				int correctDataStride = ImageUtilities.GetStride(actualTileWidth, PixelFormat);
				convertedTileSize = actualTileHeight * correctDataStride;
				var convertedBuffer = new byte[convertedTileSize];

				pinnedConvertedArray =
					System.Runtime.InteropServices.GCHandle.Alloc(convertedBuffer, System.Runtime.InteropServices.GCHandleType.Pinned);

				convertedPointer = pinnedConvertedArray.AddrOfPinnedObject();
				convert = true;
			}
			else
			{
				pinnedConvertedArray = default;
				convertedPointer = IntPtr.Zero;
				convert = false;
			}

			try
			{
				var inputPointer = pinnedInputArray.AddrOfPinnedObject();

				int columns = (width + actualTileWidth - 1) / actualTileWidth;
				int rows = (height + actualTileHeight - 1) / actualTileHeight;
				var rect = new System.Windows.Int32Rect(0, 0, actualTileWidth, actualTileHeight);
				System.Windows.Media.Color mainColor = System.Windows.Media.Colors.White; 
				byte maxComponent = 0; 
				for (int row = 0; row < rows; ++row)
				{
					rect.Width = actualTileWidth;
					int y = row * actualTileHeight;
					if (y + actualTileHeight > height)
					{
						rect.Height = height - y;
					}

					for (int column = 0; column < columns; ++column)
					{
						int x = column * actualTileWidth;
						if (x + actualTileWidth > width)
						{
							rect.Width = width - x;
						}

						// When color channels are split, the reader channel and the component
						// within it are both derived from CurrentChannel. For example, with 3
						// components, channel 4 reads reader channel 1 and component 4 % 3 = 1.
						int channel;
						if (splitColorChannels)
						{
							channel = CurrentChannel / imageInfo.ColorChannels;
						}
						else
						{
							channel = CurrentChannel;
						}

						// A null result is treated as a read failure. The pixels are then
						// processed through the pinned pointer to inputBuffer, which the read was
						// given.
						byte[] imageData = bioFormatReader.ReadImageData(inputBuffer, CurrentSeries, x, rect.Width, y, rect.Height, CurrentZPlane, CurrentTimeFrame, channel);

						if (imageData == null)
						{
							throw new IOException($"Error reading tile {row},{column}");
						}

						// Input rows are treated as tightly packed, at exactly width times bytes
						// per pixel with no padding, matching how ReadImageData fills the buffer
						// for the clamped rectangle.
						int inputTileStride = rect.Width * imageInfo.PixelTypeSize * imageInfo.ColorChannels;
						ImageBuffer tileBuffer;
						if (convert)
						{
							int convertedDataStride = ImageUtilities.GetStride(rect.Width, PixelFormat.BitsPerPixel / 8);
							if (convertToGrayscale)
							{
								ConvertRGBToGrayscale(inputPointer, convertedPointer, inputTileStride, convertedDataStride,
									rect.Height, imageInfo.ColorChannels, imageInfo.PixelTypeSize,
									PixelFormat.BitsPerPixel / 8, out var maxColor, out var tileMaxComponent);

								// The brightest color across all tiles is kept so that a channel
								// color can be derived once enumeration finishes.
								if (tileMaxComponent > maxComponent)
								{
									maxComponent = tileMaxComponent;
									mainColor = maxColor;
								}
							}
							else if (splitColorChannels)
							{
								int convertedComponent = CurrentChannel % imageInfo.ColorChannels;
								ConvertColorChannelToGrayscale(inputPointer, convertedPointer, inputTileStride, convertedDataStride,
									rect.Height, imageInfo.ColorChannels, imageInfo.PixelTypeSize, convertedComponent,
									PixelFormat.BitsPerPixel / 8, out _);
							}
							else
							{
								if (imageInfo.PixelFormat == PixelFormats.Bgra32 || imageInfo.PixelFormat == PixelFormats.Bgr24)
								{
									SwapBlueRedChannels(inputPointer, inputTileStride, rect.Height, imageInfo.PixelTypeSize * imageInfo.ColorChannels);
								}

								var bmSource = BitmapSource.Create(rect.Width, rect.Height, 96.0, 96.0, imageInfo.PixelFormat, null,
									inputPointer, inputTileSize, inputTileStride);

								new FormatConvertedBitmap(bmSource, PixelFormat, null, 0.0).CopyPixels(System.Windows.Int32Rect.Empty, convertedPointer, convertedTileSize, convertedDataStride);
							}
							tileBuffer = new ImageBuffer(convertedPointer, convertedDataStride, rect.Height, rect.Width, PixelFormat);
						}
						else
						{
							if (imageInfo.PixelFormat == PixelFormats.Bgra32 || imageInfo.PixelFormat == PixelFormats.Bgr24)
							{
								SwapBlueRedChannels(inputPointer, inputTileStride, rect.Height, imageInfo.PixelTypeSize * imageInfo.ColorChannels);
							}
							tileBuffer = new ImageBuffer(inputPointer, inputTileStride, rect.Height, rect.Width, imageInfo.PixelFormat);
						}

						Progress = (double)(row * columns + column) / (rows * columns);
						yield return new ImagePart(new Rectangle(x, y, rect.Width, rect.Height), tileBuffer);
					}
				}

				// Runs only if the caller enumerates every tile. A gray brightest pixel leaves the
				// channel white; otherwise the color is scaled so that its maximum becomes 255.
				// For example, (100, 50, 0) with a maximum of 100 uses a factor of 2.55 and
				// becomes (255, 127, 0).
				if (maxComponent > 0 && !knownColors) 
				{
					if (mainColor.R == maxComponent && mainColor.G == maxComponent && mainColor.B == maxComponent)
					{
						ChannelColors[CurrentChannel] = System.Windows.Media.Colors.White;
					}
					else
					{
						double factor = 255.0 / maxComponent;
						ChannelColors[CurrentChannel] = System.Windows.Media.Color.FromRgb(
							(byte)Math.Min(255, (factor * mainColor.R)),
							(byte)Math.Min(255, (factor * mainColor.G)),
							(byte)Math.Min(255, (factor * mainColor.B)));
					}
				}
			}
			finally
			{
				pinnedInputArray.Free();
				if (convert)
				{
					pinnedConvertedArray.Free();
				}
			}
		}

		/// <summary>
		/// Holds the whole-image buffer that GetImageBuffer reuses between calls; it is released in
		/// Dispose.
		/// </summary>
		private ImageBuffer auxImageBuffer;

		/// <summary>
		/// Allocates a new buffer when none exists or the format, width or height changed.
		/// Otherwise it copies the pixels into the existing buffer, overwriting what an earlier
		/// whole-image part held.
		/// </summary>
		private ImageBuffer GetImageBuffer(BitmapSource bmpSource)
		{
			if (auxImageBuffer == null || auxImageBuffer.Format != bmpSource.Format ||
			    auxImageBuffer.Height != bmpSource.PixelHeight || auxImageBuffer.Width != bmpSource.PixelWidth)
			{
				auxImageBuffer = ImageBuffer.FromBitmapSource(bmpSource);
			}
			else
			{
				var rect = new System.Windows.Int32Rect(0, 0, bmpSource.PixelWidth, bmpSource.PixelHeight);
				bmpSource.CopyPixels(rect, auxImageBuffer.Buffer, auxImageBuffer.Size, auxImageBuffer.Stride);
			}

			return auxImageBuffer;
		}

		/// <summary>
		/// An unparsable unit string falls back to micrometers, so a value of 5 with an unknown
		/// unit becomes 5 µm.
		/// </summary>
		private Length GetLength(double value, string unit)
		{
			if (Length.TryParseUnit(unit, out var lengthUnit))
			{
				return new Length(value, lengthUnit);
			}
			return Length.FromMicrometers(value);
		}

		#region IDisposable Support
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		~ImageFileHelper()
		{
			Dispose(false);
		}

		/// <summary>
		/// Only the explicit Dispose path releases the TIFF handle, the Bio-Formats reader and the
		/// reusable buffer; the finalizer path releases nothing.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (tiff != null)
				{
					tiff.Dispose();
					tiff = null;
				}

				if (bioFormatReader != null)
				{
					bioFormatReader.Dispose();
					bioFormatReader = null;
				}

				if (auxImageBuffer != null)
				{
					auxImageBuffer.Dispose();
					auxImageBuffer = null;
				}
			}
		}
		#endregion
	}
}
