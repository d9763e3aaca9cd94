namespace PyramidRenderer.Various
{
	/// <summary>
	/// Preprocessing parameters of one channel of a multi-channel image.
	/// </summary>
	public interface IChannelPreprocessParameters
	{
	}
}
