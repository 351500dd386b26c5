/// <summary>The game's message field.</summary>
public static class GameMessage
{
    public const int MaxLength = 255;

    /// <summary>Cuts the message to <see cref="MaxLength"/> characters; null stays null.</summary>
    public static string Clamp(string msg)
    {
        if (msg == null || msg.Length <= MaxLength)
            return msg;
        return msg.Substring(0, MaxLength);
    }
}
