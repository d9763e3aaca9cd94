using System.ComponentModel;
using System.Windows.Media.Imaging;

namespace PyramidRenderer
{
	/// <summary>
	/// Interface all preprocessing tasks an tiled image provider
	/// supports should implememnt. It should be claimed how parameters
	/// should be adjusted (with what step, bounds and if bounds have to be adjusted).
	/// </summary>
	public interface IPreprocessParameters : INotifyPropertyChanged
	{
		/// <summary>
		/// Returns nothing, so the preprocessing result must be written into the passed bitmap.
		/// </summary>
		void ApplyOnImage(WriteableBitmap image);
	}
}
