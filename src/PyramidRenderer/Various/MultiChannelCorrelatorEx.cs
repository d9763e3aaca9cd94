/*
 * Adapts images to blend for the wrapped correlator: each image becomes a channel record with its
 * original pixel depth, each image's blend parameters are copied into a fresh channel of a
 * parameter set, and the correlator is called with a new random key on every run, writing into
 * output.
 */
using System;
using System.Linq;
using System.Collections.Generic;

using System.Drawing;

namespace PyramidRenderer.Various
{

	public class MultiChannelCorrelatorEx : IMultiChannelCorrelatorEx
	{

		private readonly IMultiChannelCorrelator multiChannelCorrelator;

		public MultiChannelCorrelatorEx(IMultiChannelCorrelator multiChannelCorrelator)
		{
			this.multiChannelCorrelator = multiChannelCorrelator;
		}

		public void Run(IEnumerable<ImageToBlend> inputImages, Bitmap output)
		{

			var input = inputImages.ToList();
			var inputArray = inputImages.Select(ConvertToChannelImageRecord).ToArray();

			var parameters = new MultiChannelPreprocessParameters(inputArray.Length);
			for (var index = 0; index < inputArray.Length; index++) {
				((ChannelParameters)parameters.Channels[index]).CopyFrom(input[index].BlendParameters);
			}
				
			var key = Guid.NewGuid();
			multiChannelCorrelator.CreateMultiChannel(key, inputArray, parameters, output);

		}

		private static MultiChannelCorrelator.ChannelImageRecord ConvertToChannelImageRecord(ImageToBlend input)
		{
			return new MultiChannelCorrelator.ChannelImageRecord(input.Image, input.OriginalPixelDepth);
		}

	}

}
