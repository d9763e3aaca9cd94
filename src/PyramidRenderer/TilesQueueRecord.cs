namespace PyramidRenderer
{
    /// <summary>
    /// A tile waiting to have its images moved, with the shift to apply to it.
    /// </summary>
    internal class TilesQueueRecord
    {
        public TilesQueueRecord(PyramidTile tile, int numLevels, int toRight, int toBottom)
        {
            Tile = tile;
            NumLevels = numLevels;
            ToRight = toRight;
            ToBottom = toBottom;
        }

        public PyramidTile Tile { get; }
        public int NumLevels { get; }
        public int ToRight { get; }
        public int ToBottom { get; }
    }
}
