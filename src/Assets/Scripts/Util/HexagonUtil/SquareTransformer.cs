using System.Collections.Generic;

namespace Assets.Scripts.Util.HexagonUtil
{
    public enum SquareTransformType
    {
        MoveByVector,
        FlipAroundHorizontalAxis,
        Rotate90AroundPoint
    }

    /// <summary>A chain of grid transformations, applied in the order they were added.</summary>
    public class SquareTransformer
    {
        private readonly List<(SquareTransformType type, int a, int b)> elements = new List<(SquareTransformType, int, int)>();

        /// <summary>a and b are the vector of a move, or the point of a flip or rotation.</summary>
        public void addTransformElement(SquareTransformType type, int a, int b)
        {
            elements.Add((type, a, b));
        }

        public (int, int) doTransform(int x, int y)
        {
            foreach (var (type, a, b) in elements)
            {
                switch (type)
                {
                    case SquareTransformType.MoveByVector:
                        x += a;
                        y += b;
                        break;
                    case SquareTransformType.FlipAroundHorizontalAxis:
                        y = 2 * b - y;
                        break;
                    case SquareTransformType.Rotate90AroundPoint:
                        (x, y) = (a - (y - b), b + (x - a));
                        break;
                }
            }
            return (x, y);
        }

        public (int, int) doTransform(int[] point) => doTransform(point[0], point[1]);
    }

    /// <summary>The transformer of hexagon games; on this square grid its steps are the square ones.</summary>
    public class HexaTransformer : SquareTransformer
    {
    }
}
