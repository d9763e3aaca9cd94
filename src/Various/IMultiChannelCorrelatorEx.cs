/*
 * Contract for blending a sequence of input images into one given output bitmap.
 */
using System.Collections.Generic;
using System.Drawing;

namespace PyramidRenderer.Various
{
	public interface IMultiChannelCorrelatorEx
	{
		void Run(IEnumerable<ImageToBlend> inputImages, Bitmap output);
	}
}
