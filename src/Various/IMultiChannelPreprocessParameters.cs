/*
 * Preprocessing parameters that also expose an indexed list of per-channel parameter sets.
 */
using System.Collections.Generic;

namespace PyramidRenderer.Various
{
	public interface IMultiChannelPreprocessParameters : IPreprocessParameters
	{
		IList<IChannelPreprocessParameters> Channels { get; }
	}
}
