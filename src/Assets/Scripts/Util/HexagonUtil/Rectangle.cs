/*
 * Stores the four edges as floats, narrowed from the double arguments, and derives the centre and
 * size from them. Width or Height comes out negative when Right lies left of Left or Top lies
 * below Bottom.
 */
namespace Assets.Scripts.Util.HexagonUtil
{
    /// <summary>An axis-aligned rectangle in world units.</summary>
    public class Rectangle
    {
        public float Left, Bottom, Right, Top;

        public Rectangle(double left, double bottom, double right, double top)
        {
            Left = (float)left;
            Bottom = (float)bottom;
            Right = (float)right;
            Top = (float)top;
        }

        public float MiddleX() => (Left + Right) / 2f;
        public float MiddleY() => (Bottom + Top) / 2f;
        public float Width() => Right - Left;
        public float Height() => Top - Bottom;
    }
}
