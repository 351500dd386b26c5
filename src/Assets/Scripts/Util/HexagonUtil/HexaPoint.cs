namespace Assets.Scripts.Util.HexagonUtil
{
    /// <summary>A grid point: its column and row, and its place in the world.</summary>
    public class HexaPoint
    {
        public int IdxX;
        public int IdxY;
        public float WorldX;
        public float WorldY;

        public HexaPoint(int idxX, int idxY, float worldX, float worldY)
        {
            IdxX = idxX;
            IdxY = idxY;
            WorldX = worldX;
            WorldY = worldY;
        }
    }
}
