/*
 * Round-trips two small TIFFs through LibTiff.Net, using the tag setters and getters from
 * PyramidRenderer.Utils. The first file is tiled 8-bit gray; the second is stripped 16-bit RGB
 * with LZW compression. Both files are deleted in finally, even when an assertion fails.
 */
using System;
using System.IO;
using BitMiracle.LibTiff.Classic;
using PyramidRenderer.Utils;
using Xunit;

namespace PyramidRenderer.Tests
{
	public class TiffTests
	{
		[Fact]
		public void TiffExtensionsWriteAndReadTheTagsOfATiledAndAStrippedImage()
		{
			string tiledPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".tif");
			string strippedPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".tif");
			try
			{
				// 8-bit gray, tiled, 3 x 2 tiles of 16 x 16.
				using (var tiff = Tiff.Open(tiledPath, "w"))
				{
					tiff.SetWidth(40);
					tiff.SetHeight(20);
					tiff.SetSamplesPerPixel(1);
					tiff.SetBitsPerSample(8);
					tiff.SetField(TiffTag.PHOTOMETRIC, Photometric.MINISBLACK);
					tiff.SetTileWidth(16);
					tiff.SetTileHeight(16);
					tiff.SetHorizontalResolution(300);
					tiff.SetVerticalResolution(150);
					var tile = new byte[16 * 16];
					// Tiles cover the image rounded up: 40 / 16 gives 3 columns and 20 / 16 gives
					// 2 rows, so 6 tiles.
					for (int n = 0; n < 6; n++)
						tiff.WriteEncodedTile(n, tile, tile.Length);
				}
				using (var tiff = Tiff.Open(tiledPath, "r"))
				{
					Assert.Equal(3, tiff.TileColumns());
					Assert.Equal(2, tiff.TileRows());
					// Stride is the bytes of a full row: 40 pixels at 1 byte each.
					Assert.Equal(40, tiff.Stride());
					// No compression was set, so NONE is read back.
					Assert.Equal(Compression.NONE, tiff.Compression());
				}

				// 16-bit RGB, strips of 2 rows, LZW compressed.
				var strip = new byte[2 * 3 * 6];
				for (int n = 0; n < strip.Length; n++)
					strip[n] = (byte)n;
				using (var tiff = Tiff.Open(strippedPath, "w"))
				{
					tiff.SetWidth(3);
					tiff.SetHeight(4);
					tiff.SetSamplesPerPixel(3);
					tiff.SetBitsPerSample(16);
					tiff.SetField(TiffTag.PHOTOMETRIC, Photometric.RGB);
					tiff.SetField(TiffTag.PLANARCONFIG, PlanarConfig.CONTIG);
					tiff.SetRowsPerStrip(2);
					tiff.SetCompression(Compression.LZW);
					tiff.WriteEncodedStrip(0, strip, strip.Length);
					tiff.WriteEncodedStrip(1, strip, strip.Length);
				}
				using (var tiff = Tiff.Open(strippedPath, "r"))
				{
					// One row is 3 pixels * 3 samples * 2 bytes = 18 bytes.
					Assert.Equal(18, tiff.Stride());
					Assert.Equal(Compression.LZW, tiff.Compression());

					// A compressed strip comes back decoded.
					var buffer = new byte[4 + strip.Length];
					// ReadStrip fills the buffer from offset 4 and returns the decoded byte count,
					// 36, not the compressed size.
					Assert.Equal(strip.Length, tiff.ReadStrip(1, buffer, 4));
					Assert.Equal(strip, new ArraySegment<byte>(buffer, 4, strip.Length));
				}
			}
			finally
			{
				File.Delete(tiledPath);
				File.Delete(strippedPath);
			}
		}
	}
}
