using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows;
using Fei.Common.Cache;
using Fei.Logging;
using PyramidRenderer.Types;

namespace PyramidRenderer.Various
{
	/// <summary>
	/// Fills the bitmap passed in by the caller instead of creating one. The caller keeps ownership
	/// of result and holds the locks on the channel records for the whole call.
	/// </summary>
	public interface IMultiChannelCorrelator
	{
		/// <summary>
		/// The method can also return null if it doesn't contain all the channels,
		/// needed for blending.
		///
		/// Caller has to lock the particular channelRecords entries while the correlator is processed.
		/// </summary>
		/// <param name="imageRequestKey">Object to use as Equals/HashCode identifier for this request.</param>
		/// <param name="channelRecords">Channel records.</param>
		/// <param name="multiParams">Multi channel parameters.</param>
		/// <param name="result">Resulting bitmap to fill.</param>
		bool CreateMultiChannel(object imageRequestKey, MultiChannelCorrelator.ChannelImageRecord[] channelRecords, MultiChannelPreprocessParameters multiParams, Bitmap result);
	}
}
