namespace Assets.Scripts.Util
{
    /// <summary>An object that can be reset to its initial values.</summary>
    public interface Initiable
    {
        void Init();
    }
}
