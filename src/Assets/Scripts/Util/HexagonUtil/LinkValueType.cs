namespace Assets.Scripts.Util.HexagonUtil
{
    /// <summary>Where a second cell lies from a first one: one or two steps along one of eight lines.</summary>
    public enum LinkValueType
    {
        None = 0,
        Up, UpRight, Right, DownRight, Down, DownLeft, Left, UpLeft,
        Up2, UpRight2, Right2, DownRight2, Down2, DownLeft2, Left2, UpLeft2
    }

    /// <summary>The links of the square grid. Column x grows to the right, row y grows downwards.</summary>
    public static class GridLinks
    {
        /// <summary>One step for each one-step link, in the order of <see cref="LinkValueType"/>.</summary>
        internal static readonly (int dx, int dy)[] Steps =
        {
            (0, 0), (0, -1), (1, -1), (1, 0), (1, 1), (0, 1), (-1, 1), (-1, 0), (-1, -1)
        };

        /// <summary>The step of a link, two-step links included.</summary>
        public static (int dx, int dy) StepOf(LinkValueType type)
        {
            int i = (int)type;
            if (i > 8)
            {
                (int dx, int dy) = Steps[i - 8];
                return (2 * dx, 2 * dy);
            }
            return Steps[i];
        }

        /// <summary>The link from (x1, y1) to (x2, y2), or None when the cells are not 1 or 2 steps apart on one line.</summary>
        public static LinkValueType GetLinkValueType(int x1, int y1, int x2, int y2)
        {
            int dx = x2 - x1, dy = y2 - y1;
            for (int i = 1; i <= 16; i++)
            {
                var type = (LinkValueType)i;
                if (StepOf(type) == (dx, dy))
                    return type;
            }
            return LinkValueType.None;
        }

        /// <summary>True when both links run along the same line (either way, one or two steps).</summary>
        public static bool LinkValuesAreParallel(LinkValueType a, LinkValueType b)
        {
            if (a == LinkValueType.None || b == LinkValueType.None)
                return false;
            return LineOf(a) == LineOf(b);
        }

        private static int LineOf(LinkValueType type) => ((int)type - 1) % 8 % 4;
    }
}
