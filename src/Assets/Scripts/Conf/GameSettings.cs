/*
 * Holds the player's persisted choices, the score, the screen layout in percent and the per-state
 * cell colours. Each GameSettings instance gets its own layout dictionary and colour table from
 * its field initializers. Derived values such as the effective sign mode and the source range come
 * from AllowedNumbers when a game session is active, and from the stored NumberSignMode otherwise.
 * The sign mode also limits which number representations may be chosen. Standard() gives a fresh
 * default instance, which ApplyPersistedSettingsDefaults copies back through
 * GameSettingsPlayerPrefs.
 */
using System;
using System.Collections.Generic;
using Assets.Scripts.Scenes.ArCon;
using Prefabs;
using UnityEngine;

namespace Assets.Scripts.Conf
{
    /// <summary>
    /// The game's settings: what the player chooses (persisted through <see cref="GameSettingsPlayerPrefs"/>),
    /// the score, and the layout and look of the game on a portrait screen.
    /// </summary>
    [Serializable]
    public class GameSettings
    {
        /// <summary>
        /// The default auto-confirm delay, which seeds the instance field
        /// ChangingInputAutoConfirmMilliseconds.
        /// </summary>
        public const int CHANGING_INPUT_AUTO_CONFIRM_MILLISECONDS = 1500;
        public const int MinGameLevel = 1;
        public const int MaxGameLevel = 10;

        // Persisted settings.
        public int MinSourceValue = -9;
        public int MaxSourceValue = 9;
        public int MinTargetValue = -99;
        public int MaxTargetValue = 99;
        public NumberSignMode NumberSignMode = NumberSignMode.AllIntegers;
        public NumberRepresentationPreference NumberRepresentation = NumberRepresentationPreference.Decimal;
        public bool HighlightDisabledCells = true;
        public BaselessCellTreatment BaselessCellTreatment = BaselessCellTreatment.Disable;
        public ContradictingCellTreatment ContradictingCellTreatment = ContradictingCellTreatment.Error;
        public int CurrentGameLevel = 3;
        public string LanguageCode = "en";
        public string UiStyleCode = "dark";
        public GameShareFormat ShareFormat = GameShareFormat.Base64Url;
        public int BackgroundMusicVolumePercent = 80;
        public int SoundEffectsVolumePercent = 100;

        /// <summary>
        /// The score sits outside the persisted-settings group, and UserConf saves it under its own
        /// TOTAL_SCORE key.
        /// </summary>
        public long TotalScore;
        public int ChangingInputAutoConfirmMilliseconds = CHANGING_INPUT_AUTO_CONFIRM_MILLISECONDS;

        // Layout, in percent of the virtual screen (y from the bottom).
        public const int GameMessageBarFromYPercent = 80;
        public const int GameMessageBarToYPercent = 85;
        public const int AwardsBarFromYPercent = 85;
        public const int AwardsBarToYPercent = 91;
        /// <summary>The least height-to-width ratio of the virtual screen; a wider screen gets side margins.</summary>
        public int MinimalYXRatioPercent = 150;
        public int VirtualScreenMarginBrightnessPercent = 40;
        public double PlayFieldBackgroundFromXPercent = 1;
        public double PlayFieldBackgroundToXPercent = 99;
        public double PlayFieldBackgroundFromYPercent = 30;
        public double PlayFieldBackgroundToYPercent = 79;
        public double PlayFieldFromXPercent = 3;
        public double PlayFieldToXPercent = 97;
        public double PlayFieldFromYPercent = 31;
        public double PlayFieldToYPercent = 78;
        public int PlayFieldColumnCount = 9;
        public int PlayFieldHalfRowCount = 9;
        /// <summary>
        /// The initializer runs for each new instance, so two GameSettings objects never share the
        /// same layout dictionary.
        /// </summary>
        public Dictionary<string, ChoiceFieldStruct> ChoiceFields = ChoiceFieldStruct.StandardLayouts();

        // Look.
        public Dictionary<HexaState, HexaTextAttr> HexaTypesColors = StandardColors();
        public Color FocusLensColor = new Color(1f, 0.8f, 0.1f, 1f);
        public float FocusScaleFactor = 1.15f;
        public List<Color> EndOfGameChangingColorList = new List<Color>
        {
            new Color(1f, 0.85f, 0.2f), new Color(1f, 0.6f, 0.2f), new Color(0.4f, 0.9f, 0.4f), new Color(0.3f, 0.7f, 1f)
        };
        public float EndOfGameBlinkPeriodSeconds = 0.15f;

        public static readonly string[] SupportedLanguageCodes = { "en", "de" };
        public static readonly string[] SupportedUiStyleCodes = { "dark", "light" };

        /// <summary>
        /// Enum.GetValues returns the members in order of their integer values, which is the order
        /// PreferenceCodes relies on.
        /// </summary>
        public static readonly NumberRepresentationPreference[] AllNumberRepresentationPreferences =
            (NumberRepresentationPreference[])Enum.GetValues(typeof(NumberRepresentationPreference));

        /// <summary>
        /// Indexed by the enum's integer value, so the entries must follow the declaration order:
        /// Decimal "10", Hexadecimal "16", Binary "2", Octal "8", then the complement forms with
        /// "C". An enum member added without a code here makes NumberRepresentationCodeOf throw
        /// IndexOutOfRangeException.
        /// </summary>
        private static readonly string[] PreferenceCodes = { "10", "16", "2", "8", "10C", "16C", "2C", "8C" };

        public static GameSettings Standard() => new GameSettings();

        /// <summary>A supported language code in lower case; anything else gives "en".</summary>
        public static string NormalizeLanguageCode(string code)
        {
            // Null becomes empty, and the code is trimmed and lower-cased. For example, " DE "
            // gives "de", while "fr" is not listed and falls back to "en".
            string normalized = (code ?? "").Trim().ToLowerInvariant();
            return Array.IndexOf(SupportedLanguageCodes, normalized) >= 0 ? normalized : SupportedLanguageCodes[0];
        }

        /// <summary>A supported UI style code in lower case; anything else gives the first style.</summary>
        public static string NormalizeUiStyleCode(string code)
        {
            // Same normalization as for languages; an unknown style such as "blue" gives "dark".
            string normalized = (code ?? "").Trim().ToLowerInvariant();
            return Array.IndexOf(SupportedUiStyleCodes, normalized) >= 0 ? normalized : SupportedUiStyleCodes[0];
        }

        public static string NumberRepresentationCodeOf(NumberRepresentationPreference pref) => PreferenceCodes[(int)pref];

        public string NumberRepresentationCode => NumberRepresentationCodeOf(NumberRepresentation);

        /// <summary>Complement forms write negative values, so they are offered only when all integers are allowed.</summary>
        public static IReadOnlyList<NumberRepresentationPreference> PreferencesForSignMode(NumberSignMode mode)
        {
            var result = new List<NumberRepresentationPreference>();
            // Under AllIntegers all eight preferences are kept; otherwise any whose representation
            // reports IsComplement is dropped.
            foreach (NumberRepresentationPreference pref in AllNumberRepresentationPreferences)
                if (mode == NumberSignMode.AllIntegers || !Scenes.ArCon.NumberRepresentation.Get(NumberRepresentationCodeOf(pref)).IsComplement)
                    result.Add(pref);
            return result;
        }

        /// <summary>Falls back to decimal when the sign mode rules the representation out; true when it changed.</summary>
        public bool CoerceNumberRepresentationForSignMode()
        {
            // The cast holds because PreferencesForSignMode builds and returns a List.
            if (((List<NumberRepresentationPreference>)PreferencesForSignMode(NumberSignMode)).Contains(NumberRepresentation))
                return false;
            NumberRepresentation = NumberRepresentationPreference.Decimal;
            return true;
        }

        /// <summary>The sign mode of the game being played (its allowed numbers), else the setting.</summary>
        public NumberSignMode EffectiveNumberSignMode
            => AllowedNumbers.HasSession ? AllowedNumbers.ToNumberSignMode(AllowedNumbers.ActiveCode) : NumberSignMode;

        /// <summary>
        /// Negative digits can be typed only when the effective mode allows all integers.
        /// </summary>
        public bool AllowsNegativeInput() => EffectiveNumberSignMode == NumberSignMode.AllIntegers;

        /// <summary>
        /// Raises the stored minimum to fit the sign mode: with the default -9, PositiveOnly gives
        /// 1 and NonNegative gives 0.
        /// </summary>
        public int EffectiveMinSourceValue()
        {
            switch (EffectiveNumberSignMode)
            {
                case NumberSignMode.PositiveOnly: return Math.Max(1, MinSourceValue);
                case NumberSignMode.NonNegative: return Math.Max(0, MinSourceValue);
                default: return MinSourceValue;
            }
        }

        /// <summary>
        /// The maximum is never below the effective minimum. For example, PositiveOnly with
        /// MaxSourceValue 0 gives 1 and 1.
        /// </summary>
        public int EffectiveMaxSourceValue() => Math.Max(EffectiveMinSourceValue(), MaxSourceValue);

        /// <summary>
        /// Checks only the sign rule, not any numeric range.
        /// </summary>
        public bool IsAllowedCellValue(int value)
        {
            switch (EffectiveNumberSignMode)
            {
                case NumberSignMode.PositiveOnly: return value > 0;
                case NumberSignMode.NonNegative: return value >= 0;
                default: return true;
            }
        }

        /// <summary>A value the generator may place; a real move (the target) must also lie within the target range.</summary>
        public bool IsAllowedGeneratedCellValue(int value, bool realMove = false)
        {
            // The value must also be writable in the active number representation.
            if (!IsAllowedCellValue(value) || !Scenes.ArCon.NumberRepresentation.Active.CanRepresent(value))
                return false;
            // Only a real move is held to the target range, so with the defaults a target of 150
            // is refused while a non-move value of 150 passes.
            return !realMove || (value >= MinTargetValue && value <= MaxTargetValue);
        }

        /// <summary>Scale of a cell within its grid square, x and y.</summary>
        public (float, float) GetCellScaleMults(bool isSquareOnPlay) => isSquareOnPlay ? (0.94f, 0.94f) : (1f, 1f);

        /// <summary>Keeps the level within 1 to 10 and the score from going below 0.</summary>
        public void ApplyLevelDefaults()
        {
            // For example, a loaded level of 0 becomes 1 and 12 becomes 10.
            CurrentGameLevel = Mathf.Clamp(CurrentGameLevel, MinGameLevel, MaxGameLevel);
            if (TotalScore < 0)
                TotalScore = 0;
        }

        /// <summary>Puts every persisted setting back to its standard value.</summary>
        public void ApplyPersistedSettingsDefaults()
        {
            // Only what GameSettingsPlayerPrefs carries is reset; fields its ApplyTo does not
            // write keep their current values.
            GameSettingsPlayerPrefs.FromGameSettings(Standard()).ApplyTo(this);
        }

        /// <summary>
        /// Every state shares one border colour. Only Disabled also changes the text colour, to
        /// grey, and each call builds a new dictionary.
        /// </summary>
        private static Dictionary<HexaState, HexaTextAttr> StandardColors()
        {
            Color cell = new Color(0.93f, 0.93f, 0.9f), border = new Color(0.35f, 0.35f, 0.4f), text = new Color(0.1f, 0.1f, 0.15f);
            return new Dictionary<HexaState, HexaTextAttr>
            {
                { HexaState.None, new HexaTextAttr(border, cell, text) },
                { HexaState.Source, new HexaTextAttr(border, new Color(0.55f, 0.8f, 1f), text, isBold: true) },
                { HexaState.Target, new HexaTextAttr(border, new Color(1f, 0.75f, 0.35f), text, isBold: true) },
                { HexaState.Set, new HexaTextAttr(border, new Color(0.85f, 0.95f, 0.85f), text) },
                { HexaState.SetAndGrounded, new HexaTextAttr(border, new Color(0.6f, 0.9f, 0.6f), text) },
                { HexaState.SetAndUngrounded, new HexaTextAttr(border, new Color(0.9f, 0.9f, 0.6f), text, isItalic: true) },
                { HexaState.Error, new HexaTextAttr(border, new Color(1f, 0.45f, 0.45f), text, isStrikethrough: true) },
                { HexaState.Conflict, new HexaTextAttr(border, new Color(0.95f, 0.6f, 0.9f), text) },
                { HexaState.Changing, new HexaTextAttr(border, new Color(1f, 1f, 0.7f), text, isUnderline: true) },
                { HexaState.Disabled, new HexaTextAttr(border, new Color(0.6f, 0.6f, 0.6f), new Color(0.4f, 0.4f, 0.4f)) },
                { HexaState.Free, new HexaTextAttr(border, new Color(0.8f, 0.85f, 0.95f), text) },
            };
        }
    }
}
