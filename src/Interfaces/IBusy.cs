using System;
using PyramidRenderer.Types;

namespace PyramidRenderer
{
	/// <summary>
	/// Interface that should be implemented by classess that are responsible
	/// doing a lengthy background. Those classes are responsible for raising
	/// an event when busy state starts or finishes.
	/// </summary>
	public interface IBusy
	{
		/// <summary>
		/// Return true, if an operation is still ongoing. Note that your should
		/// not block other operations until IsBusy returns false. You should
		/// implement handling for currstently arriving work queue.
		/// </summary>
		bool IsBusy { get; }

		/// <summary>
		/// Implementers raise this when a lengthy operation starts and again when it finishes,
		/// alongside IsBusy.
		/// </summary>
		event EventHandler<EventArgs<bool>> IsBusyChanged;
	}
}
