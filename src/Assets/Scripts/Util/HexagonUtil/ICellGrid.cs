using UnityEngine;

namespace Assets.Scripts.Util.HexagonUtil
{
    /// <summary>A grid of cells: its points in the world and the objects placed on them.</summary>
    public interface ICellGrid<T> where T : class
    {
        /// <summary>Columns of rows of objects, data[x][y].</summary>
        T[][] data { get; }
        /// <summary>World size of a cell.</summary>
        float CommonMult { get; }
        float leftBorderX { get; }
        float rightBorderX { get; }
        float bottomBorderY { get; }
        float topBorderY { get; }

        void Init(Rectangle rect, int columnCount, int halfRowCount, float scaleX, float scaleY);
        int GetColumnCount();
        int GetRowCount(int x);
        HexaPoint GetPoint(int x, int y);
        /// <summary>The object at (x, y), or null outside the grid.</summary>
        T GetObj(int x, int y);
        void SetObjByIdx(T obj, int x, int y);
        /// <summary>The object under a world point, or null.</summary>
        T getObjByClick(Vector3 worldPos);

        T UpObj(int x, int y);
        T DownObj(int x, int y);
        T UpRightObj(int x, int y);
        T DownLeftObj(int x, int y);
        T UpLeftObj(int x, int y);
        T DownRightObj(int x, int y);
        T LeftObj(int x, int y);
        T RightObj(int x, int y);
        T Up2Obj(int x, int y);
        T Down2Obj(int x, int y);
        T UpRight2Obj(int x, int y);
        T DownLeft2Obj(int x, int y);
        T UpLeft2Obj(int x, int y);
        T DownRight2Obj(int x, int y);
        T Left2Obj(int x, int y);
        T Right2Obj(int x, int y);
    }
}
