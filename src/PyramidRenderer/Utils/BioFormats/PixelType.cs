/*
 * Pixel sample types; Unknown is -1, so the listed types count from zero.
 */
namespace PyramidRenderer.Utils.BioFormats
{
	public enum PixelType
	{
		Unknown = -1,
		INT8,
		UINT8,
		INT16,
		UINT16,
		INT32,
		UINT32,
		FLOAT,
		DOUBLE
	};
}
