/*
 * Builds a read-only description of one image from two string-keyed metadata dictionaries: one for
 * the whole image and one for its individual planes. The constructor stores both dictionaries and
 * runs Init. Init fills in pixel layout, the channel and time counts, each axis's pixel count and
 * physical extent, the units shared by the axes and the stage position of each plane. For .lif and
 * .lsm files it then overrides the generic stage position with values from vendor-specific keys.
 * Init relies on a fixed call order: InitLengthUnit before InitPlaneUnit, and InitPlaneUnit before
 * LookForPlanes.
 */
using BitMiracle.LibTiff.Classic;
using Rendario.Types;
using Rendario.Utils;
using PyramidRenderer.Types;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media;
using TypesLength = PyramidRenderer.Types.Length;

namespace PyramidRenderer.Utils.BioFormats
{
    /// <summary>
    /// Properties other than ImageName and the two optimal tile sizes have private setters and are
    /// filled during construction; PixelFormat and PixelTypeSize are recomputed from stored values
    /// on every read.
    /// </summary>
    public class ReaderImageInformation
    {
        #region private fields
        /// <summary>
        /// Keys are matched against this by prefix, so the first key that begins with it supplies
        /// the Z plane spacing in LookForPlanes.
        /// </summary>
        private const string SpaceBetweenSlicesTag = "0018,0088";
        // ReSharper disable once InconsistentNaming
        private string[] lengthUnitXYZ;
        // ReSharper disable once InconsistentNaming
        private bool[] lengthUnitIsAvailableXYZ;
        // ReSharper disable once InconsistentNaming
        private string[] planeUnitXYZ;
        // ReSharper disable once InconsistentNaming
        private bool[] planeUnitIsAvailableXYZ;

        #region reader default values
        /// <summary>
        /// Plane unit value that VerifyPlaneUnitIsAvailable replaces with the axis's pixel-size
        /// unit, but only when that unit is known.
        /// </summary>
        private static readonly string refFrame = "reference frame";
        /// <summary>
        /// Marker compared case-insensitively with unit and size entries; a match marks that axis
        /// as lacking the information.
        /// </summary>
        private static readonly string notAvailable = "NotAvailable";
        #endregion

        /// <summary>
        /// Bytes per sample for each pixel type, with Unknown counted as one byte like the 8-bit
        /// types. PixelTypeSize indexes this table directly, so a PixelType value that is not one
        /// of these nine keys makes that property throw KeyNotFoundException.
        /// </summary>
        private static Dictionary<PixelType, int> PixelTypeSizes = new Dictionary<PixelType, int>
        {
            { PixelType.Unknown, 1 },
            { PixelType.INT8, 1 },
            { PixelType.UINT8, 1 },
            { PixelType.INT16, 2 },
            { PixelType.UINT16, 2 },
            { PixelType.INT32, 4 },
            { PixelType.UINT32, 4 },
            { PixelType.FLOAT, 4 },
            { PixelType.DOUBLE, 8 }
        };

        private Matrix transform;
        #endregion

        #region public properties and enums
        public string FileName { get; private set; }
        /// <summary>
        /// Required entries such as Interleaved, LittleEndian, PixelType and SizeC are read by
        /// exact key, so they must be present; the other entries are found by regex over the keys.
        /// </summary>
        public IDictionary<string, BioFormatMetadata> MetaDataDictionary { get; private set; }
        /// <summary>
        /// Per-plane entries with keys such as ImagePlanePositionX[i] and ImagePlaneTheZ[i], where
        /// i runs from 0 to ImagePlaneCount - 1, plus the ImagePlaneCount entry itself.
        /// </summary>
        public IDictionary<string, BioFormatMetadata> ImagePlaneMetaDataDictionary { get; private set; }
        public string FileExtension
        {
            // Lower-cased extension including its leading dot, e.g. ".lsm"; Init uses it to choose
            // the vendor-specific stage position reader.
            get { return Path.GetExtension(FileName).ToLowerInvariant(); }
        }
        public string ImageName { get; set; }
        public PixelType PixelType { get; private set; }
        public int PixelTypeSize { get { return PixelTypeSizes[PixelType]; } }
        public bool IsInterleaved { get; private set; }
        public bool IsLittleEndian { get; private set; }
        public int SamplesPerPixel { get; private set; }
        public int Channels { get; private set; }
        public double ChannelsReal { get; private set; }
        public string[] ChannelNames { get; private set; }
        public Color[] ChannelColors { get; private set; }
        public long Time { get; private set; }
        public double TimeReal { get; private set; }
        #region dimension xyz
        //physical pixel dimensions xyz
        public long[] DimensionXYZ { get; private set; }
        /// <summary>
        /// One flag per axis (0 = X, 1 = Y, 2 = Z), true when the physical size entry is not the
        /// NotAvailable marker; DimXYZReal stays 0 wherever the flag is false.
        /// </summary>
        public bool[] DimXYZRealIsAvailable { get; private set; }
        /// <summary>
        /// Total physical extent of each axis, in that axis's pixel-size unit: the per-pixel size
        /// times the pixel count. For example, 0.5 per pixel with SizeX 2000 gives 1000.
        /// </summary>
        public double[] DimXYZReal { get; private set; }
        #endregion
        /// <summary>
        /// Samples per pixel taken from RGBChannelCount, or 1 if that value does not parse;
        /// PixelFormat uses it to choose a gray, RGB or RGBA format.
        /// </summary>
        public int ColorChannels { get; private set; }
        #region image plane position xyz
        /// <summary>
        /// Stage position of the image, first taken from plane 0 and then possibly replaced by the
        /// .lif or .lsm specific readers.
        /// </summary>
        public double[] ImagePlanePositionXYZ { get; private set; }
        #endregion
        /// <summary>
        /// True only when every relevant axis has a pixel-size unit and the units match exactly: X
        /// and Y for a single slice, X, Y and Z otherwise.
        /// </summary>
        public bool LenghUnitIsAvailable { get; private set; }
        public string LenghUnit { get; private set; }
        /// <summary>
        /// Same rule as LenghUnitIsAvailable, applied to plane position units; the .lif and .lsm
        /// readers can also set it from their own keys.
        /// </summary>
        public bool PlaneUnitIsAvailable { get; private set; }
        public string PlaneUnit { get; private set; }
        public int ImagePlaneCount { get; private set; }
        /// <summary>
        /// Distance between Z slices in millimetres, or null when no key starts with
        /// SpaceBetweenSlicesTag or its value does not parse.
        /// </summary>
        public TypesLength? ZPlaneSpacing { get; private set; }
        /// <summary>
        /// Indexed [z, c, t] with sizes SizeZ, SizeC and SizeT; a cell stays null when its plane
        /// has no parsable coordinate.
        /// </summary>
        public Position[,,] ImagePlanePositions { get; private set; }
        /// <summary>
        /// The negated RotatorAngle for .lif files; 0 in every other case.
        /// </summary>
        public double Rotation { get; private set; }
        public Matrix Transform { get { return transform; } }
        public PixelFormat PixelFormat
        {
            get
            {
                // The format depends on sample width and ColorChannels: 1 gives gray, 3 gives RGB
                // and 4 gives RGB with alpha. Unknown is treated as 8-bit. Any other channel count
                // throws NotSupportedException, as does any sample type wider than 16 bits.
                switch (PixelType)
                {
                    //8-bit
                    case PixelType.Unknown:
                    case PixelType.INT8:
                    case PixelType.UINT8:
                        if (ColorChannels == 1)
                            return PixelFormats.Gray8;
                        else if (ColorChannels == 3)
                            return PixelFormats.Bgr24;
                        else if (ColorChannels == 4)
                            return PixelFormats.Bgra32;
                        else
                            throw new NotSupportedException(string.Format("PixelType {0} with {1} color channels not supported.", PixelType, ColorChannels));
                    //16-bit
                    case PixelType.INT16:
                    // The 16-bit colour formats use RGB channel order, whereas the 8-bit branch
                    // above uses BGR order.
                    case PixelType.UINT16:
                        if (ColorChannels == 1)
                            return PixelFormats.Gray16;
                        else if (ColorChannels == 3)
                            return PixelFormats.Rgb48;
                        else if (ColorChannels == 4)
                            return PixelFormats.Rgba64;
                        else
                            throw new NotSupportedException(string.Format("PixelType {0} with {1} color channels not supported.", PixelType, ColorChannels));
                    // INT32, UINT32, FLOAT and DOUBLE arrive here, so images of those types have
                    // no PixelFormat even though PixelTypeSize gives their size.
                    default:
                        throw new NotSupportedException(string.Format("PixelType {0} with {1} color channels not supported.", PixelType, ColorChannels));
                }
            }
        }
        /// <summary>
        /// This class never assigns these two values; they stay null until a caller sets them.
        /// </summary>
        public int? OptimalTileWidth { get; set; }
        public int? OptimalTileHeight { get; set; }
        #endregion

        #region constructor
        /// <summary>
        /// Both dictionaries must be non-null and must contain every key that Init reads by exact
        /// lookup; if a key is missing, construction fails with the dictionary's key lookup
        /// exception.
        /// </summary>
        public ReaderImageInformation(string filename, IDictionary<string, BioFormatMetadata> metaDataDico, IDictionary<string, BioFormatMetadata> imagePlaneMetaDataDictionary)
        {
            FileName = filename;
            ImageName = string.Empty;
            //physical extent for position calculations
            DimensionXYZ = new long[3];
            DimXYZRealIsAvailable = new bool[3];
            DimXYZReal = new double[3];
            //stage position
            ImagePlanePositionXYZ = new double[3];
            //plane unit and length for generic calculations (all dimensions need to have same unit)
            lengthUnitIsAvailableXYZ = new bool[3];
            // All per-axis arrays have length 3 and are indexed 0 = X, 1 = Y, 2 = Z; a unit entry
            // stays null while its availability flag is false.
            lengthUnitXYZ = new string[3];
            planeUnitIsAvailableXYZ = new bool[3];
            planeUnitXYZ = new string[3];
            MetaDataDictionary = metaDataDico;
            ImagePlaneMetaDataDictionary = imagePlaneMetaDataDictionary;
            // Init writes into the arrays above by index, so it must run after they are allocated.
            Init();
        }
        #endregion

        private void Init()
        {
            #region image name
            // The key match ignores case and allows any whitespace between the two words, e.g.
            // "Image  Name". Only the first value of the first match is used, and ImageName stays
            // empty when no key matches.
            var matchingPairs = MetaDataDictionary.Where(item => Regex.IsMatch(item.Key, "image\\s+name", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant));

            if (matchingPairs.Count() > 0)
            {
                BioFormatMetadata metadata = matchingPairs.First().Value;
                ImageName = metadata[0];
            }
            #endregion
            #region pixel information
            //interleaved
            IsInterleaved = MetaDataDictionary["Interleaved"][0] == "1";
            //little endian
            IsLittleEndian = MetaDataDictionary["LittleEndian"][0] == "1";
            //samples per pixel
            int tempInt;
            // A missing SamplesPerPixel key or an unparsable value falls back to 1, whereas most
            // other keys read in this method must exist.
            if (MetaDataDictionary.ContainsKey("SamplesPerPixel"))
            {
                SamplesPerPixel = MetaDataDictionary["SamplesPerPixel"].TryParseInt(out tempInt) ? tempInt : 1;
            }
            else
            {
                SamplesPerPixel = 1;
            }
            //pixeltype
            long tempLong;
            PixelType = (PixelType)(MetaDataDictionary["PixelType"].TryParseLong(out tempLong) ? tempLong : -1);
            #endregion
            #region logical image dimensions ct
            //channels
            Channels = MetaDataDictionary["SizeC"].TryParseInt(out tempInt) ? tempInt : 1;
            //channel scaling
            double tempDouble;
            // Channels must be set before the two channel lookups that follow, because each one
            // fills its array only when the number of matching keys equals Channels.
            ChannelsReal = MetaDataDictionary["PixelsPhysicalSizeC"].TryParseDouble(out tempDouble) ? tempDouble : 0;
            //channel names
            CheckForZeissChannelNames();
            //channel colors
            CheckForZeissChannelColors();
            //time
            Time = MetaDataDictionary["SizeT"].TryParseLong(out tempLong) ? tempLong : 1;
            //time sampling
            TimeReal = MetaDataDictionary["PixelsPhysicalSizeT"].TryParseDouble(out tempDouble) ? tempDouble : 0;
            #endregion
            #region physical image dimensions xyz
            // Each axis multiplies its per-pixel size by its own pixel count. For example,
            // PixelsPhysicalSizeZ 2 with SizeZ 10 gives DimXYZReal[2] = 20.
            DimensionXYZ[2] = MetaDataDictionary["SizeZ"].TryParseLong(out tempLong) ? tempLong : 1;
            // Any value other than the NotAvailable marker counts as available, even one that then
            // fails to parse and leaves the extent at 0.
            if (String.Compare(MetaDataDictionary["PixelsPhysicalSizeZ"][0], notAvailable, StringComparison.InvariantCultureIgnoreCase) != 0)
            {
                DimXYZRealIsAvailable[2] = true;
                DimXYZReal[2] = MetaDataDictionary["PixelsPhysicalSizeZ"].TryParseDouble(out tempDouble) ? tempDouble : 0;
                DimXYZReal[2] *= DimensionXYZ[2];
            }
            DimensionXYZ[1] = MetaDataDictionary["SizeY"].TryParseLong(out tempLong) ? tempLong : 1;
            if (String.Compare(MetaDataDictionary["PixelsPhysicalSizeY"][0], notAvailable, StringComparison.InvariantCultureIgnoreCase) != 0)
            {
                DimXYZRealIsAvailable[1] = true;
                DimXYZReal[1] = MetaDataDictionary["PixelsPhysicalSizeY"].TryParseDouble(out tempDouble) ? tempDouble : 0;
                DimXYZReal[1] *= DimensionXYZ[1];
            }
            DimensionXYZ[0] = MetaDataDictionary["SizeX"].TryParseLong(out tempLong) ? tempLong : 1;
            if (String.Compare(MetaDataDictionary["PixelsPhysicalSizeX"][0], notAvailable, StringComparison.InvariantCultureIgnoreCase) != 0)
            {
                DimXYZRealIsAvailable[0] = true;
                DimXYZReal[0] = MetaDataDictionary["PixelsPhysicalSizeX"].TryParseDouble(out tempDouble) ? tempDouble : 0;
                DimXYZReal[0] *= DimensionXYZ[0];
            }
            #endregion

            #region rgb color channel count
            ColorChannels = MetaDataDictionary["RGBChannelCount"].TryParseInt(out tempInt) ? tempInt : 1;
            #endregion

            // Must run after DimensionXYZ[2] is known, because a single slice skips the Z unit
            // check, and before InitPlaneUnit, which resolves reference-frame plane units to these
            // length units.
            InitLengthUnit();
            #region stage position

            #region generic
            // The ImagePlaneCount key must exist; an unparsable value counts as one plane.
            ImagePlaneCount = ImagePlaneMetaDataDictionary["ImagePlaneCount"].TryParseInt(out tempInt) ? tempInt : 1;
            // Sized from SizeZ, SizeC and SizeT so that LookForPlanes can index it with each
            // plane's Z, C and T indices.
            ImagePlanePositions = new Position[DimensionXYZ[2], Channels, Time];
            // With zero planes, none of the plane-0 keys are read and every plane unit stays
            // unavailable.
            if (ImagePlaneCount > 0)
            {
                // The plane-0 position keys are required here; a coordinate that does not parse
                // becomes 0.
                ImagePlanePositionXYZ[0] = ImagePlaneMetaDataDictionary["ImagePlanePositionX[0]"].TryParseDouble(out tempDouble) ? tempDouble : 0;
                ImagePlanePositionXYZ[1] = ImagePlaneMetaDataDictionary["ImagePlanePositionY[0]"].TryParseDouble(out tempDouble) ? tempDouble : 0;
                ImagePlanePositionXYZ[2] = ImagePlaneMetaDataDictionary["ImagePlanePositionZ[0]"].TryParseDouble(out tempDouble) ? tempDouble : 0;

                // Must come before LookForPlanes, which reads planeUnitXYZ for every plane.
                InitPlaneUnit(ImagePlaneMetaDataDictionary);

                LookForPlanes();
            }
            #endregion

            #region specific
            // The vendor-specific readers run last, so their stage positions and units override
            // the generic plane-0 values set above.
            if (String.Compare(FileExtension, ".lif", StringComparison.InvariantCultureIgnoreCase) == 0)
            {
                LookForLifStagePosition();
            }
            else if (String.Compare(FileExtension, ".lsm", StringComparison.InvariantCultureIgnoreCase) == 0)
            {
                LookForZeissStagePosition();
            }
            #endregion

            #endregion
        }

        #region plane parsing
        private void LookForPlanes()
        {
            // When no key matches, FirstOrDefault returns a default pair whose Value is null, and
            // the null check below relies on that.
            var zSpacingMetadata = MetaDataDictionary.FirstOrDefault(entry => entry.Key.StartsWith(SpaceBetweenSlicesTag)).Value;

            // Reads ImagePlaneTheZ, ImagePlaneTheC or ImagePlaneTheT for one plane. A missing or
            // unparsable index throws, since the plane cannot be placed in ImagePlanePositions
            // without it.
            int readPlaneIndex(string zctIndex, int imagePlaneIndex)
            {
                if (ImagePlaneMetaDataDictionary.TryGetValue(
                        $"ImagePlaneThe{zctIndex}[{imagePlaneIndex}]", out var planeMetadata)
                    && planeMetadata.TryParseInt(out var index))
                {
                    return index;
                }
                throw new NotSupportedException("Metadata does not contain required " + zctIndex + " image plane index.");
            }

            if (zSpacingMetadata != null)
            {
                if (zSpacingMetadata.TryParseDouble(out var zSpacing))
                {
                    // The spacing is taken as millimetres; no unit is read from the metadata.
                    ZPlaneSpacing = new TypesLength(zSpacing, TypesLength.LengthUnit.Millimeters);
                }
                else
                {
                    ZPlaneSpacing = null;
                }
            }

            // A coordinate becomes a Length only when its value parses and
            // TypesLength.TryParseUnit recognises the axis unit set by InitPlaneUnit; otherwise it
            // stays null.
            for (var planeIndex = 0; planeIndex < ImagePlaneCount; planeIndex++)
            {
                TypesLength? x = null;
                // All three axes share readValue; each successful parse overwrites it before it is
                // used.
                double readValue = 0;
                ImagePlaneMetaDataDictionary.TryGetValue($"ImagePlanePositionX[{planeIndex}]", out var planePositionXMetadata);
                if ((planePositionXMetadata?.TryParseDouble(out readValue) ?? false)
                    && TypesLength.TryParseUnit(planeUnitXYZ[0], out var unitX))
                {
                    x = new TypesLength(readValue, unitX);
                }
                TypesLength? y = null;
                ImagePlaneMetaDataDictionary.TryGetValue($"ImagePlanePositionY[{planeIndex}]", out var planePositionYMetadata);
                if ((planePositionYMetadata?.TryParseDouble(out readValue) ?? false)
                    && TypesLength.TryParseUnit(planeUnitXYZ[1], out var unitY))
                {
                    y = new TypesLength(readValue, unitY);
                }
                TypesLength? z = null;
                ImagePlaneMetaDataDictionary.TryGetValue($"ImagePlanePositionZ[{planeIndex}]", out var planePositionZMetadata);
                if ((planePositionZMetadata?.TryParseDouble(out readValue) ?? false)
                    && TypesLength.TryParseUnit(planeUnitXYZ[2], out var unitZ))
                {
                    z = new TypesLength(readValue, unitZ);
                }
                // The indices are read even when no coordinate parsed, so a plane without them
                // throws either way.
                var zIndex = readPlaneIndex("Z", planeIndex);
                var cIndex = readPlaneIndex("C", planeIndex);
                var tIndex = readPlaneIndex("T", planeIndex);
                // An index outside the sizes taken from SizeZ, SizeC or SizeT raises
                // IndexOutOfRangeException here.
                if (x != null || y != null || z != null)
                {
                    ImagePlanePositions[zIndex, cIndex, tIndex] = new Position(x, y, z, null, null, null);
                }
            }
        }
        #endregion

        #region zeiss information
        /// <summary>
        /// Collects keys that end in "ChannelName #" followed by exactly one digit and sorts them
        /// by key, so #0, #1 and so on line up with channel indices. When the count differs from
        /// Channels, ChannelNames stays null.
        /// </summary>
        private void CheckForZeissChannelNames()
        {
            var matchingPairs = MetaDataDictionary
                .Where(item => Regex.IsMatch(item.Key, "ChannelName #\\d$",
                                             RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
                .OrderBy(x => x.Key)
                .ToList();

            if (matchingPairs.Count == Channels)
            {
                ChannelNames = new string[Channels];
                for(int c = 0; c<Channels;c++)
                {
                    ChannelNames[c] = matchingPairs[c].Value.ToString();
                }
            }
        }
        /// <summary>
        /// Uses the same matching, sorting and count rule as the channel names, on keys ending in
        /// "DataChannel Color #" and one digit; when the count differs, ChannelColors stays null.
        /// </summary>
        private void CheckForZeissChannelColors()
        {
            var matchingPairs = MetaDataDictionary
                .Where(item => Regex.IsMatch(item.Key, "DataChannel Color #\\d$",
                                             RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
                .OrderBy(x => x.Key)
                .ToList();

            if (matchingPairs.Count == Channels)
            {
                ChannelColors = new Color[Channels];
                for (int c = 0; c < Channels; c++)
                {
                    int tempColor;
                    matchingPairs[c].Value.TryParseInt(out tempColor);
                    // The integer is written as at least six hex digits and parsed as #RRGGBB,
                    // then R and B are swapped. For example, 255 gives #0000FF (pure blue), which
                    // becomes R 255, B 0.
                    Color tempConvert = (Color)ColorConverter.ConvertFromString("#" + tempColor.ToString("X6"));
                    //swap R and B bytes, zeiss stores the color in reversed byte order
                    byte temp = tempConvert.B;
                    tempConvert.B = tempConvert.R;
                    tempConvert.R = temp;

                    ChannelColors[c] = tempConvert;
                }
            }
        }
        #endregion

        #region leica information
        private void LookForLifOrientationInfo()
        {
            var flipX = MetaDataDictionary.Where(item => Regex.IsMatch(item.Key, "\\|FlipX", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)).FirstOrDefault();
            var flipY = MetaDataDictionary.Where(item => Regex.IsMatch(item.Key, "\\|FlipY", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)).FirstOrDefault();
            var swapXY = MetaDataDictionary.Where(item => Regex.IsMatch(item.Key, "\\|SwapXY", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)).FirstOrDefault();

            int tempValue;
            if (flipX.Value != null && flipX.Value.TryParseInt(out tempValue) && tempValue > 0)
            {
                transform.Scale(1.0, -1.0);
                if (planeUnitIsAvailableXYZ[0])
                {
                    ImagePlanePositionXYZ[0] = -ImagePlanePositionXYZ[0];
                }
            }
            if (flipY.Value != null && flipY.Value.TryParseInt(out tempValue) && tempValue > 0)
            {
                transform.Scale(-1.0, 1.0);
                if (planeUnitIsAvailableXYZ[1])
                {
                    ImagePlanePositionXYZ[1] = -ImagePlanePositionXYZ[1];
                }
            }
            if (swapXY.Value != null && swapXY.Value.TryParseInt(out tempValue) && tempValue > 0)
            {
                transform.Rotate(-90.0);
                transform.Scale(1.0, -1.0);
                if (planeUnitIsAvailableXYZ[0] && planeUnitIsAvailableXYZ[1])
                {
                    Point tempPoint = new Point(ImagePlanePositionXYZ[0], ImagePlanePositionXYZ[1]);
                    ImagePlanePositionXYZ[0] = -tempPoint.Y;
                    ImagePlanePositionXYZ[1] = -tempPoint.X;
                }
            }
        }
        #region stage position
        /// <summary>
        /// Sets Rotation and the X/Y stage position for .lif files. The first key containing
        /// "|RotatorAngle" supplies the angle, which is stored negated, so 30 becomes -30.
        /// </summary>
        private void LookForLifStagePosition()
        {
            var matchingPairFrameInfo = MetaDataDictionary.Where(item => Regex.IsMatch(item.Key, "\\|RotatorAngle", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)).FirstOrDefault();
            //Look for rotation angle
            //check if key exists
            double angle;
            if (matchingPairFrameInfo.Value != null && matchingPairFrameInfo.Value.TryParseDouble(out angle))
            {
                Rotation = -angle;
            }
            #region position
            // Tile positions are preferred; when fewer than two are found, StagePos keys are tried
            // instead. After sorting by key, the first two entries are taken as X and Y.
            var matchingPairsTilePos = MetaDataDictionary.Where(item => Regex.IsMatch(item.Key, "\\|Tile\\|Pos", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)).OrderBy(x => x.Key).ToList();
            if (matchingPairsTilePos.Count < 2)
            {
                matchingPairsTilePos = MetaDataDictionary.Where(item => Regex.IsMatch(item.Key, "\\|StagePos", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)).OrderBy(x => x.Key).ToList();
            }
            if (matchingPairsTilePos.Count >= 2)
            {
                // Resetting the flags marks Z unavailable, and X or Y stays unavailable if its
                // value fails to parse; planeUnitXYZ[2] is left unchanged.
                planeUnitIsAvailableXYZ = new bool[3];
                //consider only x and y
                for (int i = 0; i < 2; i++)
                {
                    double b;
                    planeUnitIsAvailableXYZ[i] = matchingPairsTilePos[i].Value.TryParseDouble(out b);
                    //for bioformat leica reader it is in meter
                    if (planeUnitIsAvailableXYZ[i])
                    {
                        planeUnitXYZ[i] = "m";
                        // PlaneUnit is set to metres once Y parses, even if X did not. For
                        // example, X 0.002 and Y 0.003 give stage positions 0.002 and -0.003 with
                        // PlaneUnit "m".
                        if (i == 1)
                        {
                            //y has to be negated
                            b = -b;
                            PlaneUnitIsAvailable = true;
                            PlaneUnit = planeUnitXYZ[i];
                        }
                        ImagePlanePositionXYZ[i] = b;
                    }
                }
            }
            #endregion
        }
        /// <summary>
        /// Converts the Y extent DimXYZReal[1] to millimetres using LenghUnit. When
        /// UnitDefinition.Find returns null, the extent is taken as micrometres, so 1000 becomes 1.
        /// </summary>
        private double GetHeight()
        {
            var unit = UnitDefinition.Find<LinearUnit>(LenghUnit);
            return unit == null
                ? TypesLength.FromMicrometers(DimXYZReal[1]).Millimeters
                : new Rendario.Types.Length(DimXYZReal[1], unit).GetValue(LinearUnit.Millimeters);
        }
        private void LookForLifDimensions()
        {
            var matchingPairsOrigin = MetaDataDictionary.Where(item => Regex.IsMatch(item.Key, "DimensionDescription\\|Origin\\s+\\d+$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)).OrderBy(x => x.Key).ToList();
            //3 entries for each dimension XYZ

            var matchingPairsLength = MetaDataDictionary.Where(item => Regex.IsMatch(item.Key, "DimensionDescription\\|Length\\s+\\d+$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)).OrderBy(x => x.Key).ToList();

            //3 entries for each dimension XYZ

            var matchingPairsUnit = MetaDataDictionary.Where(item => Regex.IsMatch(item.Key, "DimensionDescription\\|Unit\\s+\\d+$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)).OrderBy(x => x.Key).ToList();

            double tempValue;

            if (matchingPairsOrigin.Count == 3 && matchingPairsLength.Count == 3 && matchingPairsUnit.Count == 3)
            {
                for (int i = 0; i < 3; i++)
                {
                    ImagePlanePositionXYZ[i] = matchingPairsOrigin[i].Value.TryParseDouble(out tempValue) ? tempValue : 0;
                    planeUnitXYZ[i] = matchingPairsUnit[i].Value[0];
                    DimXYZRealIsAvailable[i] = matchingPairsLength[i].Value.TryParseDouble(out tempValue);
                    if (DimXYZRealIsAvailable[i])
                    {
                        DimXYZReal[i] = tempValue;
                    }
                }
                if (DimensionXYZ[2] == 1)
                {
                    //check only plane parameters
                    if (planeUnitXYZ[0] == planeUnitXYZ[1])
                    {
                        PlaneUnitIsAvailable = true;
                        PlaneUnit = planeUnitXYZ[0];
                        LenghUnitIsAvailable = true;
                        LenghUnit = planeUnitXYZ[0];
                    }
                }
                else
                {
                    //check all
                    if (planeUnitXYZ[0] == planeUnitXYZ[1] && planeUnitXYZ[1] == planeUnitXYZ[2])
                    {
                        PlaneUnitIsAvailable = true;
                        PlaneUnit = planeUnitXYZ[0];
                        LenghUnitIsAvailable = true;
                        LenghUnit = planeUnitXYZ[0];
                    }
                }
            }
        }
        #endregion
        #endregion
        #region zeiss information
        #region stage position
        /// <summary>
        /// Sets the X/Y stage position for .lsm files from keys ending in OriginX, OriginY or
        /// OriginZ. The keys are sorted so that the first two are X and Y when they share a prefix,
        /// and the values are in millimetres.
        /// </summary>
        private void LookForZeissStagePosition()
        {
            var matchingPairsOrigin = MetaDataDictionary.Where(item => Regex.IsMatch(item.Key, "Origin[XYZ]$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)).OrderBy(x => x.Key).ToList();
            if (matchingPairsOrigin.Count >= 2)
            {
                planeUnitIsAvailableXYZ = new bool[3];
                //consider only x and y
                for (int i = 0; i < 2; i++)
                {
                    double b;
                    planeUnitIsAvailableXYZ[i] = matchingPairsOrigin[i].Value.TryParseDouble(out b);
                    //for zeiss lsm bioformat reader it is in mm
                    if (planeUnitIsAvailableXYZ[i])
                    {
                        planeUnitXYZ[i] = "mm";
                        if (i == 1)
                        {
                            //y has to be negated
                            if (DimXYZRealIsAvailable[i])
                            {
                                // Y is shifted by half the image height before it is negated. For
                                // example, OriginY 2.0 with a Y extent of 1000 micrometres gives
                                // 2.0 + 0.5 = 2.5, stored as -2.5.
                                b += GetHeight() / 2.0;
                            }
                            b = -b;

                            PlaneUnitIsAvailable = true;
                            PlaneUnit = planeUnitXYZ[i];
                        }
                        ImagePlanePositionXYZ[i] = b;
                    }
                }
            }
        }
        #endregion
        #endregion

        #region plane
        /// <summary>
        /// Returns false only for the NotAvailable marker. A reference-frame unit is replaced
        /// through the ref parameter with the axis's pixel-size unit when that unit is known.
        /// Otherwise it keeps the literal "reference frame" text and is still reported as
        /// available.
        /// </summary>
        private bool VerifyPlaneUnitIsAvailable(ref string planeUnit, int planeIndex)
        {
            bool isAvailable = true;
            if (String.Compare(planeUnit, notAvailable, StringComparison.InvariantCultureIgnoreCase) == 0)
            {
                isAvailable = false;
            }
            else
                if (lengthUnitIsAvailableXYZ[planeIndex] && String.Compare(planeUnit, refFrame, StringComparison.InvariantCultureIgnoreCase) == 0)
            {
                //if refframe -> write lengthunit
                planeUnit = lengthUnitXYZ[planeIndex];
            }
            return isAvailable;
        }
        /// <summary>
        /// Reads the X, Y and Z units of plane 0 only and applies them to every plane. PlaneUnit is
        /// set when every relevant axis is available and the unit strings match exactly: X and Y
        /// for a single slice, all three otherwise.
        /// </summary>
        private void InitPlaneUnit(IDictionary<string, BioFormatMetadata> imagePlaneMetaDataDictionary)
        {
            planeUnitIsAvailableXYZ = new bool[3];
            //stage sizes
            string tempUnit = imagePlaneMetaDataDictionary["ImagePlanePositionXUnit[0]"][0];
            planeUnitIsAvailableXYZ[0] = VerifyPlaneUnitIsAvailable(ref tempUnit, 0);
            if (planeUnitIsAvailableXYZ[0])
            {
                planeUnitXYZ[0] = tempUnit;
            }
            tempUnit = imagePlaneMetaDataDictionary["ImagePlanePositionYUnit[0]"][0];
            planeUnitIsAvailableXYZ[1] = VerifyPlaneUnitIsAvailable(ref tempUnit, 1);
            if (planeUnitIsAvailableXYZ[1])
            {
                planeUnitXYZ[1] = tempUnit;
            }
            tempUnit = imagePlaneMetaDataDictionary["ImagePlanePositionZUnit[0]"][0];
            planeUnitIsAvailableXYZ[2] = VerifyPlaneUnitIsAvailable(ref tempUnit, 2);
            if (planeUnitIsAvailableXYZ[2])
            {
                planeUnitXYZ[2] = tempUnit;
            }
            if (DimensionXYZ[2] == 1)
            {
                //check only plane parameters
                if (planeUnitIsAvailableXYZ[0] && planeUnitIsAvailableXYZ[1] && planeUnitXYZ[0] == planeUnitXYZ[1])
                {
                    PlaneUnitIsAvailable = true;
                    PlaneUnit = planeUnitXYZ[0];
                }
            }
            else
            {
                //check all
                if (planeUnitIsAvailableXYZ[0] && planeUnitIsAvailableXYZ[1] && planeUnitIsAvailableXYZ[2]
                    && planeUnitXYZ[0] == planeUnitXYZ[1] && planeUnitXYZ[1] == planeUnitXYZ[2])
                {
                    PlaneUnitIsAvailable = true;
                    PlaneUnit = planeUnitXYZ[0];
                }
            }
        }
        #endregion

        #region length
        /// <summary>
        /// Reads the pixel-size unit of each axis, and all three keys must exist. A value equal to
        /// NotAvailable, ignoring case, marks that axis unavailable and leaves its unit null.
        /// </summary>
        private void InitLengthUnit()
        {
            lengthUnitIsAvailableXYZ = new bool[3];
            //stage sizes
            if (String.Compare(MetaDataDictionary["PixelsPhysicalSizeXUnit"][0], notAvailable, StringComparison.InvariantCultureIgnoreCase) == 0)
            {
                lengthUnitIsAvailableXYZ[0] = false;
            }
            else
            {
                lengthUnitIsAvailableXYZ[0] = true;
                lengthUnitXYZ[0] = MetaDataDictionary["PixelsPhysicalSizeXUnit"][0];
            }
            if (String.Compare(MetaDataDictionary["PixelsPhysicalSizeYUnit"][0], notAvailable, StringComparison.InvariantCultureIgnoreCase) == 0)
            {
                lengthUnitIsAvailableXYZ[1] = false;
            }
            else
            {
                lengthUnitIsAvailableXYZ[1] = true;
                lengthUnitXYZ[1] = MetaDataDictionary["PixelsPhysicalSizeYUnit"][0];
            }
            if (String.Compare(MetaDataDictionary["PixelsPhysicalSizeZUnit"][0], notAvailable, StringComparison.InvariantCultureIgnoreCase) == 0)
            {
                lengthUnitIsAvailableXYZ[2] = false;
            }
            else
            {
                lengthUnitIsAvailableXYZ[2] = true;
                lengthUnitXYZ[2] = MetaDataDictionary["PixelsPhysicalSizeZUnit"][0];
            }
            // For a single slice, Z is ignored. So "mm", "mm", "NotAvailable" still gives
            // LenghUnit "mm", while with several slices the same input leaves LenghUnit unset.
            if (DimensionXYZ[2] == 1)
            {
                //check only plane parameters
                if (lengthUnitIsAvailableXYZ[0] && lengthUnitIsAvailableXYZ[1] && lengthUnitXYZ[0] == lengthUnitXYZ[1])
                {
                    LenghUnitIsAvailable = true;
                    LenghUnit = lengthUnitXYZ[0];
                }
            }
            else
            {
                //check all
                if (lengthUnitIsAvailableXYZ[0] && lengthUnitIsAvailableXYZ[1] && lengthUnitIsAvailableXYZ[2] && lengthUnitXYZ[0] == lengthUnitXYZ[1] && lengthUnitXYZ[1] == lengthUnitXYZ[2])
                {
                    LenghUnitIsAvailable = true;
                    LenghUnit = lengthUnitXYZ[0];
                }
            }
        }
        #endregion
    }
}
