/*
 * Three cache states a tile lookup can report, from missing to cached.
 */
namespace PyramidRenderer
{
	public enum ImageCacheState
	{
		DoesNotExist,
		NotCached,
		Cached
	}
}
