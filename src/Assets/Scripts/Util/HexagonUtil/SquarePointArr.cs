/*
 * Fits columnCount by halfRowCount square-scaled cells into a rectangle, centres the grid in it,
 * and keeps a world centre point for each cell beside the object array. Reads by index give null
 * outside the grid. Each neighbour lookup adds the link's step from GridLinks.StepOf and reads
 * through GetObj, so an off-grid neighbour is null. Clicks map back to indices through the borders
 * that Init sets.
 */
using UnityEngine;

namespace Assets.Scripts.Util.HexagonUtil
{
    /// <summary>
    /// The square grid: columnCount columns of halfRowCount rows, fitted into a rectangle with square
    /// cells. Row 0 is the top row.
    /// </summary>
    public class SquarePointArr<T> : ICellGrid<T> where T : class
    {
        public T[][] data { get; private set; } = new T[0][];
        public float CommonMult { get; private set; }
        public float leftBorderX { get; private set; }
        public float rightBorderX { get; private set; }
        public float bottomBorderY { get; private set; }
        public float topBorderY { get; private set; }

        private HexaPoint[][] points = new HexaPoint[0][];

        public void Init(Rectangle rect, int columnCount, int halfRowCount, float scaleX, float scaleY)
        {
            int rows = halfRowCount;
            // The smaller ratio makes both dimensions fit. For example, a 10 by 6 rectangle with 5
            // columns, 2 rows and scales of 1 gives min(2, 3) = 2, so the cells are 2 by 2 and the
            // grid is 10 by 4.
            CommonMult = Mathf.Min(rect.Width() / (columnCount * scaleX), rect.Height() / (rows * scaleY));
            float cellW = CommonMult * scaleX, cellH = CommonMult * scaleY;
            // In that example the rectangle's middle is (5, 3), so left is 0, right 10, top 5 and
            // bottom 1. The unused height is split evenly above and below.
            leftBorderX = rect.MiddleX() - cellW * columnCount / 2f;
            rightBorderX = leftBorderX + cellW * columnCount;
            topBorderY = rect.MiddleY() + cellH * rows / 2f;
            bottomBorderY = topBorderY - cellH * rows;

            // Objects are copied by index, so a resize keeps the cells that overlap the old grid.
            // New cells start null.
            T[][] oldData = data;
            data = new T[columnCount][];
            points = new HexaPoint[columnCount][];
            for (int x = 0; x < columnCount; x++)
            {
                data[x] = new T[rows];
                points[x] = new HexaPoint[rows];
                for (int y = 0; y < rows; y++)
                {
                    // Each point is its cell's centre, and y falls as the row rises because row 0
                    // is the top row. In the example, cell (1, 0) sits at (3, 4).
                    points[x][y] = new HexaPoint(x, y, leftBorderX + cellW * (x + 0.5f), topBorderY - cellH * (y + 0.5f));
                    if (x < oldData.Length && y < oldData[x].Length)
                        data[x][y] = oldData[x][y];
                }
            }
        }

        public int GetColumnCount() => data.Length;
        public int GetRowCount(int x) => x >= 0 && x < data.Length ? data[x].Length : 0;
        public HexaPoint GetPoint(int x, int y) => Inside(x, y) ? points[x][y] : null;
        public T GetObj(int x, int y) => Inside(x, y) ? data[x][y] : null;
        /// <summary>
        /// Unlike GetObj, this indexes the array directly, so x and y must already lie inside the
        /// grid.
        /// </summary>
        public void SetObjByIdx(T obj, int x, int y) { data[x][y] = obj; }

        private bool Inside(int x, int y) => x >= 0 && x < data.Length && y >= 0 && y < data[x].Length;

        public T getObjByClick(Vector3 worldPos)
        {
            // Left and top edges count as inside, right and bottom edges do not, so a point on a
            // shared edge maps to one cell. CommonMult is still 0 before the first Init.
            if (CommonMult <= 0 || worldPos.x < leftBorderX || worldPos.x >= rightBorderX
                || worldPos.y > topBorderY || worldPos.y <= bottomBorderY)
                return null;
            // Column 0's length stands for every column, since Init gives all columns the same
            // number of rows.
            float cellH = (topBorderY - bottomBorderY) / (data.Length == 0 ? 1 : data[0].Length);
            float cellW = (rightBorderX - leftBorderX) / data.Length;
            // In the example, the point (4.5, 2.5) gives x = 4.5 / 2 = 2 and y = 2.5 / 2 = 1.25,
            // which truncates to row 1.
            return GetObj((int)((worldPos.x - leftBorderX) / cellW), (int)((topBorderY - worldPos.y) / cellH));
        }

        /// <summary>
        /// Two-step links double the one-step offset. Up2 gives (0, -2), so Up2Obj(3, 1) looks at
        /// (3, -1) and returns null.
        /// </summary>
        private T Step(int x, int y, LinkValueType type)
        {
            (int dx, int dy) = GridLinks.StepOf(type);
            return GetObj(x + dx, y + dy);
        }

        public T UpObj(int x, int y) => Step(x, y, LinkValueType.Up);
        public T DownObj(int x, int y) => Step(x, y, LinkValueType.Down);
        public T UpRightObj(int x, int y) => Step(x, y, LinkValueType.UpRight);
        public T DownLeftObj(int x, int y) => Step(x, y, LinkValueType.DownLeft);
        public T UpLeftObj(int x, int y) => Step(x, y, LinkValueType.UpLeft);
        public T DownRightObj(int x, int y) => Step(x, y, LinkValueType.DownRight);
        public T LeftObj(int x, int y) => Step(x, y, LinkValueType.Left);
        public T RightObj(int x, int y) => Step(x, y, LinkValueType.Right);
        public T Up2Obj(int x, int y) => Step(x, y, LinkValueType.Up2);
        public T Down2Obj(int x, int y) => Step(x, y, LinkValueType.Down2);
        public T UpRight2Obj(int x, int y) => Step(x, y, LinkValueType.UpRight2);
        public T DownLeft2Obj(int x, int y) => Step(x, y, LinkValueType.DownLeft2);
        public T UpLeft2Obj(int x, int y) => Step(x, y, LinkValueType.UpLeft2);
        public T DownRight2Obj(int x, int y) => Step(x, y, LinkValueType.DownRight2);
        public T Left2Obj(int x, int y) => Step(x, y, LinkValueType.Left2);
        public T Right2Obj(int x, int y) => Step(x, y, LinkValueType.Right2);
    }
}
