namespace PyramidRenderer.ComputedTileImageProviderUtils
{
	/// <summary>
	/// Level, Column and Row form the tile key. ImageUpdateNotifications merges requests with equal
	/// keys and ignores requests that are not StillCurrent.
	/// </summary>
	public interface ITileRenderRequest
	{
		/// <summary>
		/// Gets the request level.
		/// </summary>
		int Level { get; }

		/// <summary>
		/// Gets the request column.
		/// </summary>
		int Column { get; }

		/// <summary>
		/// Gets the request row.
		/// </summary>
		int Row { get; }

		/// <summary>
		/// Gets a value indicating
		/// if the request still current. If false,
		/// the notifications should not be sent to anyone
		/// for such image.
		/// </summary>
		bool StillCurrent { get; }
	}
}
