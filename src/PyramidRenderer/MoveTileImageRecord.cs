namespace PyramidRenderer
{
    /// <summary>
    /// A tile image that moves to a new place in the pyramid when the pyramid is inflated.
    /// </summary>
    public class MoveTileImageRecord
    {
        public MoveTileImageRecord(int oldLevel, int oldColumn, int oldRow, int newLevel, int newColumn, int newRow)
        {
            OldLevel = oldLevel;
            OldColumn = oldColumn;
            OldRow = oldRow;
            NewLevel = newLevel;
            NewColumn = newColumn;
            NewRow = newRow;
        }

        public int OldLevel { get; }
        public int OldColumn { get; }
        public int OldRow { get; }
        public int NewLevel { get; }
        public int NewColumn { get; }
        public int NewRow { get; }
    }
}
