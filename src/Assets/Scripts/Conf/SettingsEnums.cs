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

namespace Assets.Scripts.Conf
{
    /// <summary>The number representation the player prefers; its code is a <see cref="Assets.Scripts.Scenes.ArCon.NumberRepresentation"/> code.</summary>
    public enum NumberRepresentationPreference
    {
        Decimal = 0,
        Hexadecimal,
        Binary,
        Octal,
        DecimalComplement,
        HexadecimalComplement,
        BinaryComplement,
        OctalComplement
    }

    /// <summary>Whose game is on the field; it decides the field colours and whether a solve scores.</summary>
    public enum FieldSessionMode
    {
        GeneratedPlay,
        OwnPlay,
        CompetitionPlay,
        Edit
    }
}
