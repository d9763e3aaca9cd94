/*
 * Command-line example that draws one whole input image into an ImagePyramid whose tiles go to a
 * PerseusTileImageProvider under the pyramid data subfolder of the output folder. It then writes
 * the definition files, reads them back to print the stored parameters, and saves a downscaled
 * overview painted from the pyramid. All steps run inside one using block, so the pyramid and the
 * source bitmap are disposed only after the overview is saved.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using PyramidRenderer;

namespace PyramidExample
{
	/// <summary>
	/// Builds a tiled pyramid of one image, writes its definition file and HTML viewer,
	/// reads the definition back and saves an overview painted from the pyramid.
	/// </summary>
	internal static class Program
	{
		private static int Main(string[] args)
		{
			if (args.Length != 2)
			{
				Console.Error.WriteLine("Usage: PyramidExample <input image> <output folder>");
				return 1;
			}
			string inputPath = args[0];
			string outputFolder = args[1];

			var tileSize = new Size(256, 256);
			using (var image = new Bitmap(inputPath))
			using (var pyramid = new ImagePyramid(tileSize, Point.Empty, image.Size,
				new PerseusTileImageProvider(Path.Combine(outputFolder, ImagePyramid.PyramidDataSubfolder), tileSize, @"l_{l}\c_{c}\tile_{r}.png")))
			{
				pyramid.DrawImage(image, new Rectangle(Point.Empty, image.Size));
				pyramid.WriteDefinitionFiles(outputFolder);

				var parameters = ImagePyramid.ReadDefinitionFile(outputFolder);
				Console.WriteLine("Levels: {0}, image: {1} x {2} at {3}, tiles: {4} x {5}, step: {6}",
					parameters.Levels, parameters.ImageSize.Width, parameters.ImageSize.Height, parameters.ImagePos,
					parameters.TileSize.Width, parameters.TileSize.Height, parameters.Step);

				// Fits the longer side into 512 pixels without enlarging: a 2048 x 1024 image
				// gives scale 0.25 and a 512 x 256 overview, while a 300 x 200 image keeps scale
				// 1.
				double scale = Math.Min(1.0, 512.0 / Math.Max(image.Width, image.Height));
				// Math.Max(1, ...) keeps a very thin image from getting a zero-pixel side.
				var overviewSize = new Size(Math.Max(1, (int)(image.Width * scale)), Math.Max(1, (int)(image.Height * scale)));
				using (var overview = pyramid.Paint(new Rectangle(Point.Empty, image.Size), overviewSize))
				{
					overview.Save(Path.Combine(outputFolder, "overview.png"), ImageFormat.Png);
				}
			}

			Console.WriteLine("To view the pyramid, serve {0} (e.g. python3 -m http.server in it) and open HDView.htm from there.", outputFolder);
			return 0;
		}
	}
}
