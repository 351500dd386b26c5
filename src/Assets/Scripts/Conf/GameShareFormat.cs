namespace Assets.Scripts.Conf
{
    /// <summary>How a game is written for sharing: the payload JSON, or a share link with Base64url.</summary>
    public enum GameShareFormat
    {
        Classic = 0,
        Base64Url = 1
    }
}
