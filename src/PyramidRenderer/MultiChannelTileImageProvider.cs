/*
 * Builds composite tiles from several per-channel tile files, for one z-plane and time frame at a
 * time. Initialize probes the directory layout once to choose among three path schemes, and
 * GenerateFilename uses the chosen scheme to locate each channel's tile. Each tile request is a
 * MultiChannelImageRenderer, which lists one file per channel and passes the decoded channel
 * bitmaps to MultiChannelCorrelator to produce the compound image. Changing the current z-plane or
 * time frame invalidates the compound cache, and renderers created for an earlier plane or frame
 * then report themselves as no longer current. MoveImage and ImageChanged walk every z-plane and
 * time frame while holding locks on the shared caches or the request queue.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Drawing;
using System.IO;
using System.Windows;
using System.Windows.Media;

using PyramidRenderer.Various;
using PyramidRenderer.Utils;

using Size = System.Drawing.Size;

namespace PyramidRenderer
{
	public class MultiChannelTileImageProvider : ComputedTileImageProvider
	{
		private string pyramidFolderNameFormat;
		private int numChannels;
		/// <summary>
		/// The layout flags are set only by Initialize. If neither is set, paths are built from
		/// pyramidFolderNameFormat.
		/// </summary>
		private bool usesOldDirectoryStructure;
		private bool simpleMultiChannel;
		private readonly string filePathTemplate;

		#region Constructor
		public MultiChannelTileImageProvider( int numChannels, string fileSystemLocation, string pyramidDataSubfolder, Size tileSize, string filePathTemplate, PerseusBitmapCache cache8b, PerseusBitmapCache cache32b, PerseusBitmapCache compoundCache, string pyramidFolderNameFormat, bool keepTopmost = false ) :
			base(fileSystemLocation, tileSize, cache8b, cache32b, compoundCache, keepTopmost)
		{
			this.numChannels = numChannels;
			this.PyramidDataSubfolder = pyramidDataSubfolder;
			// The template is stored both in the base property and in a private readonly copy.
			// GenerateFilename reads the private copy.
			this.FilePathTemplate = this.filePathTemplate = filePathTemplate;
			this.pyramidFolderNameFormat = pyramidFolderNameFormat;
			Initialize();
		}

		protected void Initialize()
		{
			// The old layout, with the data subfolder directly under the root, takes precedence.
			// Otherwise, any subdirectory with an integer name such as "0" selects numbered
			// per-channel folders. If the root is missing, both flags stay false.
			if ( Directory.Exists( Path.Combine( this.FileSystemLocation, PyramidDataSubfolder ) ) )
			{
				usesOldDirectoryStructure = true;
			}
			else if ( Directory.Exists( this.FileSystemLocation ) )
			{
				string[] channelDirs = Directory.GetDirectories( this.FileSystemLocation );
				if ( channelDirs.Length > 0 )
				{
					foreach ( string d in channelDirs )
					{
						int dummy;
						if ( int.TryParse( Path.GetFileName( d ), out dummy ) )
						{
							simpleMultiChannel = true;
							break;
						}
					}
				}
			}
			// The disk pixel format is taken from the tile at level 0, column 0, row 0, after the
			// layout flags have been decided.
			DiskPixelFormat = GetImageFormat( 0, 0, 0 );
		}

		#endregion

		private string GenerateFilename( int channel, int level, int column, int row, int zPlane, int timeFrame )
		{
			string name = filePathTemplate;
			// Only {l}, {c} and {r} are substituted. For example, "{l}/{c}_{r}.tif" with level 2,
			// column 5, row 3 gives "2/5_3.tif".
			name = name.Replace( "{l}", level.ToString() );
			name = name.Replace( "{c}", column.ToString() );
			name = name.Replace( "{r}", row.ToString() );

			if ( usesOldDirectoryStructure )
			{
				// The old layout ignores channel, z-plane and time frame, so all of them resolve
				// to the same path.
				name = Path.Combine( Path.Combine( FileSystemLocation, PyramidDataSubfolder ), name );
			}
			else if ( simpleMultiChannel )
			{
				// Gives root/<channel>/<subfolder>/<name>, for example root/1/<subfolder>/<name>
				// for channel 1. Z-plane and time frame are ignored.
				name = Path.Combine( Path.Combine( Path.Combine( FileSystemLocation, channel.ToString() ), PyramidDataSubfolder ), name );
			}
			else
			{
				// The format arguments are {0} time frame, {1} z-plane and {2} channel. For
				// example, "T{0}_Z{1}_C{2}" with t=0, z=3, ch=1 gives "T0_Z3_C1".
				string dirname = String.Format( this.pyramidFolderNameFormat, timeFrame, zPlane, channel );
				name = Path.Combine( FileSystemLocation, dirname, PyramidDataSubfolder, name );
			}

			return name;
		}

		public int NumChannels
		{
			get { return numChannels; }
		}

		public string PyramidDataSubfolder { get; private set; }
		private int numZPlanes = 1;
		public int NumZPlanes

		{
			get { return numZPlanes; }
			// Unlike CurrentZPlane, setting this invalidates nothing. It only bounds the loops in
			// MoveImage and ImageChanged.
			set
			{
				if ( numZPlanes != value )
				{
					numZPlanes = value;
				}
			}
		}

		private int numTimeFrames = 1;
		public int NumTimeFrames

		{
			get { return numTimeFrames; }
			set
			{
				if ( numTimeFrames != value )
				{
					numTimeFrames = value;
				}
			}
		}

		private int currentZPlane = 0;
		public int CurrentZPlane
		{
			get { return currentZPlane; }
			set
			{
				if ( this.currentZPlane != value )
				{
					this.currentZPlane = value;
					// Compound tiles built for the previous plane are dropped. Renderers still in
					// flight detect the change through StillCurrent.
					InvalidateCompoundCache();
				}
			}
		}

		private int currentTimeFrame = 0;
		public int CurrentTimeFrame
		{
			get { return currentTimeFrame; }
			set
			{
				if ( this.currentTimeFrame != value )
				{
					this.currentTimeFrame = value;
					InvalidateCompoundCache();
				}
			}
		}

		protected override ImageRenderer CreateImageRenderer( int level, int column, int row )
		{
			// The renderer captures the current plane and frame at the moment it is created.
			return new MultiChannelImageRenderer( this, level, column, row, this.CurrentZPlane, this.CurrentTimeFrame );
		}

		public override bool MoveImage( int oldLevel, int oldColumn, int oldRow, int newLevel, int newColumn, int newRow )
		{
			// Takes the compound cache lock before the queue lock. ImageChanged also takes the
			// compound cache lock first.
			lock ( compoundImageCache )
			{
				lock ( imageLoadRequestQueue )
				{
					for ( int z = 0; z < NumZPlanes; z++ )
					{
						for ( int t = 0; t < NumTimeFrames; t++ )
						{
							/* Move request file locks for follow-up requests. */
							string oldKey = MultiChannelImageRenderer.KeyFor( this, oldLevel, oldColumn, oldRow, z, t );
							string newKey = MultiChannelImageRenderer.KeyFor( this, newLevel, newColumn, newRow, z, t );
							// A pending request under the old key is re-queued at the new
							// coordinates, keeping its z-plane and time frame.
							ImageRenderer request = imageLoadRequestQueue.Get( oldKey );
							if ( request != null )
							{
								imageLoadRequestQueue.Remove( request );
								ImageRenderer movedRequest = request.CloneRequestWhenMovedToNewLocation( newLevel, newColumn, newRow );
								imageLoadRequestQueue.Add( movedRequest );
							}

							// When topmost tiles are kept, an existing topmost cache is disposed
							// rather than moved. Moving a tile to level 0 drops the old compound
							// entry instead of moving it.
							if ( this.keepTopmost && topmostTileCache != null )
							{
								DisposeTopMostCache();
							}
							else if ( this.keepTopmost && newLevel == 0 )
							{
								compoundImageCache.Remove( oldKey );
							}
							else
							{
								/* Also move the file locks if they exist */
								using ( var oldLock = compoundImageCache.Get( oldKey ) )
								{
									if ( oldLock != null )
									{
										compoundImageCache.Move( oldKey, newKey );
									}
								}
							}
						}
					}
				}
			}

			// Returns true in every case.
			return true;
		}

		public override void ImageChanged( int level, int column, int row )
		{
			lock ( compoundImageCache )
			{
				lock ( imageCache8b )
				{
					lock ( imageCache32b )
					{
						for ( int z = 0; z < NumZPlanes; z++ )
						{
							for ( int t = 0; t < NumTimeFrames; t++ )
							{
								for ( int ch = 0; ch < numChannels; ch++ )
								{
									// Channel cache keys are the channel file paths. Every channel
									// file of the tile is therefore invalidated in both the 8-bit
									// and the 32-bit cache.
									string key = GenerateFilename( ch, level, column, row, z, t );
									if ( imageCache8b.IsCached( key ) )
									{
										imageCache8b.Invalidate( key );
									}
									if ( imageCache32b.IsCached( key ) )
									{
										imageCache32b.Invalidate( key );
									}
								}
								string compoundKey = MultiChannelImageRenderer.KeyFor( this, level, column, row, z, t );
								if ( compoundImageCache.IsCached( compoundKey ) )
								{
									compoundImageCache.Invalidate( compoundKey );
								}
							}
						}
					}
				}
			}

			// If the level-0 tile changed while topmost tiles are kept, it is queued for reload
			// straight away.
			if ( this.keepTopmost && level == 0 )
			{
				QueueLoad( 0, 0, 0 );
			}
		
		}

		protected class MultiChannelImageRenderer : ComputedTileImageProvider.ImageRenderer
		{
			public new MultiChannelTileImageProvider Owner { get { return ( MultiChannelTileImageProvider )base.Owner; } }
			public int ZPlane { get; set; }
			public int TimeFrame { get; set; }
			protected new MultiChannelPreprocessParameters PreProcessParametersCopied { get { return ( MultiChannelPreprocessParameters )base.PreProcessParametersCopied; } }

			public MultiChannelImageRenderer( MultiChannelTileImageProvider owner, int level, int column, int row, int zPlane, int timeFrame ) :
				base( owner, level, column, row, KeySuffixFor( zPlane, timeFrame ) )
			{
				this.ZPlane = zPlane;
				this.TimeFrame = timeFrame;
			}

			public static string KeyFor( MultiChannelTileImageProvider owner, int level, int column, int row, int zPlane, int timeFrame )
			{
				return ImageRenderer.KeyFor( owner, level, column, row, KeySuffixFor( zPlane, timeFrame ) );
			}

			/// <summary>
			/// Returns an empty suffix, so compound keys do not vary with z-plane or time frame.
			/// </summary>
			private static string KeySuffixFor( int zPlane, int timeFrame )
			{
				return String.Empty;
			}

			/// <summary>
			/// Becomes false as soon as the owner's current plane or frame differs from the values
			/// captured at construction.
			/// </summary>
			public override bool StillCurrent
			{
				get
				{
					bool zPlaneStillValid = this.ZPlane == Owner.CurrentZPlane;
					bool timeFrameStillValid = this.TimeFrame == Owner.CurrentTimeFrame;
					return zPlaneStillValid && timeFrameStillValid;
				}
			}

			protected override IEnumerable<Tuple<String, int>> GetFilesRequiredInternal()
			{
				MultiChannelPreprocessParameters preprocessParameters = PreProcessParametersCopied;
				// Builds one file per channel listed in the preprocess parameters, not per
				// NumChannels. For example, 3 channels give 3 tuples, each with 0 as its integer.
				return Enumerable.Range( 0, preprocessParameters.Channels.Count )
					.Select( channel => new Tuple<string, int>( Owner.GenerateFilename( channel, Level, Column, Row, ZPlane, TimeFrame ), 0 ) )
					.ToList();
			}

			public override void RenderCompoundImage( IEnumerable<Tuple<Bitmap, int>> inputImages, Bitmap output )
			{
				// Each input bitmap is wrapped together with the owner's DiskPixelFormatDepth
				// before being correlated.
				var channels = inputImages.Select( inputImage => new MultiChannelCorrelator.ChannelImageRecord( inputImage.Item1, Owner.DiskPixelFormatDepth )).ToArray();
				MultiChannelPreprocessParameters preprocessParameters = PreProcessParametersCopied;
				MultiChannelCorrelator.Instance.CreateMultiChannel( Key, channels, preprocessParameters, output );
			}

			public override ComputedTileImageProvider.ImageRenderer CloneRequestWhenMovedToNewLocation( int newLevel, int newColumn, int newRow )
			{
				// The clone keeps this request's z-plane and time frame, not the owner's current
				// ones.
				return new MultiChannelImageRenderer( Owner, newLevel, newColumn, newRow, this.ZPlane, this.TimeFrame );
			}
		}
	}
}
