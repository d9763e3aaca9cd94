/*
 * Value-type key for a Zenveto matrix image made of row, column, plane, channel and time frame. It
 * compares equal only when all five values match.
 */
namespace PyramidRenderer.Utils.ZenvetoImageMatrix
{
    /// <summary>
    /// Stores the indices of a <see cref="ZenvetoMatrixImage"/> in a <see cref="ZenvetoImageMatrix"/>.
    /// </summary>
    public struct ZenvetoMatrixIndex
    {
        /// <summary>
        /// Only this constructor sets the fields. A default instance has all five values at 0.
        /// </summary>
        public ZenvetoMatrixIndex(int row, int column, int plane, int channel, int timeFrame)
        {
            Row = row;
            Column = column;
            Plane = plane;
            Channel = channel;
            TimeFrame = timeFrame;
        }

        public int Row { get; private set; }
        public int Column { get; private set; }
        public int Plane { get; private set; }
        public int Channel { get; private set; }
        public int TimeFrame { get; private set; }

        public override bool Equals(object obj)
        {
            return obj is ZenvetoMatrixIndex && this == (ZenvetoMatrixIndex)obj;
        }

        public override int GetHashCode()
        {
            // Combines the fields with XOR, so equal indices always hash the same, but distinct
            // ones can collide. For example, (1, 2, 0, 0, 0) and (2, 1, 0, 0, 0) both hash to 3.
            return this.Row.GetHashCode() ^ this.Column.GetHashCode() ^ this.Plane.GetHashCode() ^ this.Channel.GetHashCode() ^ this.TimeFrame.GetHashCode();
        }

        public static bool operator ==(ZenvetoMatrixIndex a, ZenvetoMatrixIndex b)
        {
            return a.Row == b.Row
                && a.Column == b.Column
                && a.Plane == b.Plane
                && a.Channel == b.Channel
                && a.TimeFrame == b.TimeFrame;
        }

        public static bool operator !=(ZenvetoMatrixIndex a, ZenvetoMatrixIndex b)
        {
            return !(a == b);
        }
    }
}
