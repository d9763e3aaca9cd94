namespace PyramidRenderer.Shaders
{
	/// <summary>
	/// Pixels in CPU/GPU. Only usable for 32bpp formats and
	/// bitmaps that are not palette-based.
	/// </summary>
	internal struct Pbgra32Pixel
	{
		/// <summary>
		/// Fields are laid out sequentially as Blue, Green, Red, Alpha; reordering them breaks the
		/// match with the 32bpp pixel memory.
		/// </summary>
		public byte Blue;
		public byte Green;
		public byte Red;
		public byte Alpha;
	}
}
