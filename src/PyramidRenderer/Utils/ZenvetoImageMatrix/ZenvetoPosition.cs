using PyramidRenderer.Types;

namespace PyramidRenderer.Utils.ZenvetoImageMatrix
{
    /// <summary>
    /// Immutable once constructed. Because Focus is nullable, a position can carry only a stage
    /// position.
    /// </summary>
    public class ZenvetoPosition
    {
        /// <summary>
        /// The microscope's stage position.
        /// </summary>
        public Position StagePosition { get; }
        /// <summary>
        /// The microscope's focus at which the image was acquired.
        /// </summary>
        public Length? Focus { get; }

        public ZenvetoPosition(Position stagePosition, Length? focus)
        {
            StagePosition = stagePosition;
            Focus = focus;
        }
    }
}
