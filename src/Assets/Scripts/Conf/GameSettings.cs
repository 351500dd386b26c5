using System;

namespace Assets.Scripts.Conf
{
    /// <summary>The game's settings: what the player chooses, and the layout and look of the game.</summary>
    [Serializable]
    public class GameSettings
    {
        public bool HighlightDisabledCells = true;
        public BaselessCellTreatment BaselessCellTreatment = BaselessCellTreatment.Disable;
        public ContradictingCellTreatment ContradictingCellTreatment = ContradictingCellTreatment.Error;

        public static readonly string[] SupportedLanguageCodes = { "en", "de" };

        /// <summary>A supported language code in lower case; anything else gives "en".</summary>
        public static string NormalizeLanguageCode(string code)
        {
            string normalized = (code ?? "").Trim().ToLowerInvariant();
            return Array.IndexOf(SupportedLanguageCodes, normalized) >= 0 ? normalized : SupportedLanguageCodes[0];
        }
    }
}
