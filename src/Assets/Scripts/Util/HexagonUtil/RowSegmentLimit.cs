using System.Collections.Generic;

namespace Assets.Scripts.Util.HexagonUtil
{
    /// <summary>
    /// The 3-cell row limit of generated paths: no more than three path cells stand side by side in
    /// one row.
    /// </summary>
    public static class RowSegmentLimit
    {
        public const int MaxCellsInRowSegment = 3;

        public static bool IsSkip2Link(LinkValueType type) => (int)type > 8;

        /// <summary>True when the path with the candidate cell added keeps the limit.</summary>
        public static bool CandidateAllowed(List<(int x, int y, bool isMiddle)> pathSoFar, int x, int y, bool isMiddle,
            int colCnt, int halfRowCnt)
        {
            var path = new List<(int x, int y, bool isMiddle)>(pathSoFar) { (x, y, isMiddle) };
            return PathSatisfiesRowLimit(path, colCnt, halfRowCnt);
        }

        public static bool PathSatisfiesRowLimit(List<(int x, int y, bool isMiddle)> path, int colCnt, int halfRowCnt)
        {
            var cells = new HashSet<(int, int)>();
            foreach (var c in path)
                cells.Add((c.x, c.y));
            foreach (var (x, y) in cells)
            {
                if (cells.Contains((x - 1, y)))
                    continue;
                int run = 1;
                while (cells.Contains((x + run, y)))
                    run++;
                if (run > MaxCellsInRowSegment)
                    return false;
            }
            return true;
        }
    }
}
