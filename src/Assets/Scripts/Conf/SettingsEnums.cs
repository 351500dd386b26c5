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

namespace Assets.Scripts.Conf
{
    /// <summary>What happens to a filled cell that no source reaches: allow it, disable building on it, or show an error.</summary>
    public enum BaselessCellTreatment
    {
        ShowAndBackpropagate = 0,
        Disable = 1,
        ShowAsError = 2
    }

    /// <summary>What an empty cell shows when its pairs disagree.</summary>
    public enum ContradictingCellTreatment
    {
        Clear = 0,
        Error = 1
    }
}
