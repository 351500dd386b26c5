namespace Assets.Scripts.Conf
{
    /// <summary>Which integers a game's cells may hold.</summary>
    public enum NumberSignMode
    {
        AllIntegers = 0,
        NonNegative,
        PositiveOnly
    }
}
