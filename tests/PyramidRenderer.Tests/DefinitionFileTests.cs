/*
 * Writes pyramid definition XML into a temporary folder and checks what
 * ImagePyramid.ReadDefinitionFile reads from it. A file directly under data gives a single-channel
 * pyramid. Folders named by T, Z and CH indices give a multi-channel one, read from its first
 * channel. Each test instance gets its own folder, named by a new GUID and deleted in Dispose.
 */
using System;
using System.Drawing;
using System.IO;
using Xunit;

namespace PyramidRenderer.Tests
{
	public class DefinitionFileTests : IDisposable
	{
		private readonly string folder = Path.Combine(Path.GetTempPath(), "pyramid-" + Guid.NewGuid());

		// As ImagePyramid.WriteDefinitionFile writes it.
		private const string Definition =
			"<?xml version=\"1.0\" encoding=\"utf-8\"?><pyramid><imageset url=\"l_{l}/c_{c}/tile_{r}.png\" levels=\"3\" width=\"2100\" height=\"1500\" " +
			"tileWidth=\"1024\" tileHeight=\"1024\" step=\"2\" maxZoom=\"4\" subRect=\"100 50 2100 1500\" /><metadata>" +
			"<physicalsize><x>2.000000e-003</x><y>1.450000e-003</y></physicalsize>" +
			"<pixelsize><x>1.000000e-006</x><y>1.000000e-006</y></pixelsize></metadata></pyramid>";

		private void WriteDefinition(string pyramidFolder, string content)
		{
			Directory.CreateDirectory(Path.Combine(folder, pyramidFolder, "data"));
			File.WriteAllText(Path.Combine(folder, pyramidFolder, "data", "pyramid.xml"), content);
		}

		public void Dispose()
		{
			if (Directory.Exists(folder))
				Directory.Delete(folder, true);
		}

		[Fact]
		public void ReadsASingleChannelPyramid()
		{
			WriteDefinition("", Definition);

			var parameters = ImagePyramid.ReadDefinitionFile(folder);

			Assert.False(parameters.IsMultiChannel);
			Assert.Equal(1, parameters.Channels);
			Assert.Equal(3, parameters.Levels);
			Assert.Equal(2, parameters.Step);
			Assert.Equal(new Size(1024, 1024), parameters.TileSize);
			Assert.Equal(new Point(100, 50), parameters.ImagePos);
			// ImageSize takes away the subRect origin: 2100 - 100 = 2000 and 1500 - 50 = 1450, and
			// that origin becomes ImagePos.
			Assert.Equal(new Size(2000, 1450), parameters.ImageSize);
			// The forward slashes of the url come back as backslashes.
			Assert.Equal(@"l_{l}\c_{c}\tile_{r}.png", parameters.FilePathTemplate);
			Assert.Equal(2e-3, parameters.PhysicalSize.Width.RawValue, 12);
			// 1.45e-3 m read back in micrometres is 1450.
			Assert.Equal(1450, parameters.PhysicalSize.Height.GetValue(Rendario.Types.LinearUnit.Micrometers), 6);
			Assert.Equal(1e-6, parameters.PixelSize.Height.RawValue, 12);
		}

		[Fact]
		public void ReadsAMultiChannelPyramidFromItsFirstChannel()
		{
			// Channel 0 lacks the step and the metadata element, so the default step and null
			// sizes are expected. Channel 1's file is never parsed. CH3 gets only an empty folder
			// and sits under the same T and Z, while Z001 is a different plane; the expected count
			// of 2 leaves both out.
			WriteDefinition("T000-Z000-CH0", Definition.Replace(" step=\"2\"", "").Replace("<metadata>", "<other>").Replace("</metadata>", "</other>"));
			WriteDefinition("T000-Z000-CH1", "broken");
			Directory.CreateDirectory(Path.Combine(folder, "T000-Z001-CH0"));
			Directory.CreateDirectory(Path.Combine(folder, "T000-Z000-CH3"));

			var parameters = ImagePyramid.ReadDefinitionFile(folder);

			Assert.True(parameters.IsMultiChannel);
			Assert.Equal(2, parameters.Channels);
			Assert.Equal(ImagePyramid.DefaultStep, parameters.Step);
			Assert.Null(parameters.PhysicalSize);
			Assert.Null(parameters.PixelSize);
		}

		[Fact]
		public void GivesNullWithoutAPyramidAndFailsOnABrokenFile()
		{
			// A folder that does not exist, and an empty one, both give null rather than an
			// exception.
			Assert.Null(ImagePyramid.ReadDefinitionFile(folder));
			Directory.CreateDirectory(folder);
			Assert.Null(ImagePyramid.ReadDefinitionFile(folder));

			// A levels value that is not a number makes the read throw InvalidDataException.
			WriteDefinition("", "<pyramid><imageset levels=\"x\" /></pyramid>");
			Assert.Throws<InvalidDataException>(() => ImagePyramid.ReadDefinitionFile(folder));
		}
	}
}
