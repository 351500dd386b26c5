/*
 * Converts GameSettings to and from a flat, serialisable record that stores its enums and one bool
 * as ints, and compares two such records. FromGameSettings takes the snapshot. ApplyTo writes it
 * back and clamps each enum, the share format and both volumes to their valid ranges on the way.
 * Matches compares two records after the same clamping, and normalises both code strings, so
 * records that would restore to the same settings count as equal. The private Resolve helpers hold
 * the enum clamping that ApplyTo and Matches share.
 */
using System;
using UnityEngine;
using Assets.Scripts.App;

namespace Assets.Scripts.Conf
{
    /// <summary>
    /// Serialisable snapshot of GameSettings used to persist user preferences
    /// across sessions via PlayerPrefs. Unlike GameSettings itself, which also
    /// contains per-session state, this class only holds the fields that may
    /// survive an app restart.
    /// </summary>
    [System.Serializable]
    public class GameSettingsPlayerPrefs
    {
        public int MinSourceValue;
        public int MaxSourceValue;
        public int NumberSignMode;
        public int NumberRepresentation;
        public int HighlightDisabledCells;   // legacy-compat: bool inverted as int
        public int BaselessCellTreatment;
        public int ContradictingCellTreatment;
        public int MinTargetValue;
        public int MaxTargetValue;
        public int CurrentGameLevel;
        public string LanguageCode = "";
        public string UiStyleCode = "";
        public int ShareFormat;              // legacy-compat: maps to GameShareFormat enum
        /// <summary>
        /// Defaults to 100 until overwritten; ApplyTo and Matches clamp both volumes to 0..100, so
        /// a stored 140 restores as 100.
        /// </summary>
        public int BackgroundMusicVolumePercent = 100;
        public int SoundEffectsVolumePercent = 100;

        // Kept for backwards compatibility when deserialising older saves.
        public bool NonNegativeNumbersOnly;

        /// <summary>
        /// Copies each persisted field from source and casts enums to int; NonNegativeNumbersOnly
        /// is never set here, so it stays false in every snapshot built this way.
        /// </summary>
        public static GameSettingsPlayerPrefs FromGameSettings(GameSettings source)
        {
            return new GameSettingsPlayerPrefs
            {
                MinSourceValue = source.MinSourceValue,
                MaxSourceValue = source.MaxSourceValue,
                NumberSignMode = (int)source.NumberSignMode,
                NumberRepresentation = (int)source.NumberRepresentation,
                HighlightDisabledCells = source.HighlightDisabledCells ? 0 : 1,
                BaselessCellTreatment = (int)source.BaselessCellTreatment,
                ContradictingCellTreatment = (int)source.ContradictingCellTreatment,
                MinTargetValue = source.MinTargetValue,
                MaxTargetValue = source.MaxTargetValue,
                CurrentGameLevel = source.CurrentGameLevel,
                LanguageCode = source.LanguageCode,
                UiStyleCode = source.UiStyleCode,
                ShareFormat = (int)source.ShareFormat,
                BackgroundMusicVolumePercent = source.BackgroundMusicVolumePercent,
                SoundEffectsVolumePercent = source.SoundEffectsVolumePercent
            };
        }

        /// <summary>
        /// Writes the record back onto target field by field, passing enums through the Resolve
        /// helpers so out-of-range stored ints become the nearest valid value.
        /// </summary>
        public void ApplyTo(GameSettings target)
        {
            target.MinSourceValue = MinSourceValue;
            target.MaxSourceValue = MaxSourceValue;
            target.NumberSignMode = ResolveNumberSignMode();
            target.NumberRepresentation = ResolveNumberRepresentation();
            // Inverse of the encoding in FromGameSettings: 0 restores true and 1 restores false;
            // any other stored int also restores true.
            target.HighlightDisabledCells = HighlightDisabledCells != 1;
            target.BaselessCellTreatment = ResolveBaselessCellTreatment();
            target.ContradictingCellTreatment = ResolveContradictingCellTreatment();
            // Runs only after both NumberSignMode and NumberRepresentation are assigned, so the
            // coercion sees the restored pair rather than whatever target held before.
            target.CoerceNumberRepresentationForSignMode();
            target.MinTargetValue = MinTargetValue;
            target.MaxTargetValue = MaxTargetValue;
            target.CurrentGameLevel = CurrentGameLevel;
            target.LanguageCode = LanguageCode;
            target.UiStyleCode = GameSettings.NormalizeUiStyleCode(UiStyleCode);
            // Only 0 and 1 are accepted: a stored 5 restores as 1 and -2 as 0.
            target.ShareFormat = (GameShareFormat)Mathf.Clamp(ShareFormat, 0, 1);
            target.BackgroundMusicVolumePercent = Mathf.Clamp(BackgroundMusicVolumePercent, 0, 100);
            target.SoundEffectsVolumePercent = Mathf.Clamp(SoundEffectsVolumePercent, 0, 100);
        }

        /// <summary>
        /// Compare only the fields that survive restarts.
        /// The rest are per-session and should not trigger saves.
        /// </summary>
        public bool Matches(GameSettingsPlayerPrefs other)
        {
            if (other == null)
                return false;

            // Each field is compared after the clamping or normalisation used on restore. For
            // example, volumes 150 and 100 compare equal, and HighlightDisabledCells values 0 and
            // 7 compare equal because neither is 1.
            return MinSourceValue == other.MinSourceValue
                && MaxSourceValue == other.MaxSourceValue
                && ResolveNumberSignMode() == other.ResolveNumberSignMode()
                && ResolveNumberRepresentation() == other.ResolveNumberRepresentation()
                && (HighlightDisabledCells == 1) == (other.HighlightDisabledCells == 1)
                && ResolveBaselessCellTreatment() == other.ResolveBaselessCellTreatment()
                && ResolveContradictingCellTreatment() == other.ResolveContradictingCellTreatment()
                && MinTargetValue == other.MinTargetValue
                && MaxTargetValue == other.MaxTargetValue
                && CurrentGameLevel == other.CurrentGameLevel
                && string.Equals(GameSettings.NormalizeLanguageCode(LanguageCode), GameSettings.NormalizeLanguageCode(other.LanguageCode), StringComparison.Ordinal)
                && string.Equals(GameSettings.NormalizeUiStyleCode(UiStyleCode), GameSettings.NormalizeUiStyleCode(other.UiStyleCode), StringComparison.Ordinal)
                && Mathf.Clamp(ShareFormat, 0, 1) == Mathf.Clamp(other.ShareFormat, 0, 1)
                && Mathf.Clamp(BackgroundMusicVolumePercent, 0, 100) == Mathf.Clamp(other.BackgroundMusicVolumePercent, 0, 100)
                && Mathf.Clamp(SoundEffectsVolumePercent, 0, 100) == Mathf.Clamp(other.SoundEffectsVolumePercent, 0, 100);
        }

        private NumberSignMode ResolveNumberSignMode()
        {
            // A stored sign mode of 0 together with the older NonNegativeNumbersOnly flag reads as
            // NonNegative; any other stored value ignores the flag.
            if (NumberSignMode == 0 && NonNegativeNumbersOnly)
                return Assets.Scripts.Conf.NumberSignMode.NonNegative;

            // Clamped to 0..2, so a stored 9 resolves to 2 and -1 resolves to 0.
            return (NumberSignMode)Mathf.Clamp(NumberSignMode, 0, 2);
        }

        private NumberRepresentationPreference ResolveNumberRepresentation()
        {
            // The upper bound follows the length of
            // GameSettings.AllNumberRepresentationPreferences: with four entries, maxIndex is 3
            // and a stored 6 resolves to 3.
            int maxIndex = GameSettings.AllNumberRepresentationPreferences.Length - 1;
            return (NumberRepresentationPreference)Mathf.Clamp(NumberRepresentation, 0, maxIndex);
        }

        private BaselessCellTreatment ResolveBaselessCellTreatment()
        {
            return (BaselessCellTreatment)Mathf.Clamp(BaselessCellTreatment, 0, 2);
        }

        private ContradictingCellTreatment ResolveContradictingCellTreatment()
        {
            // Only 0 and 1 are valid; larger stored values resolve to 1.
            return (ContradictingCellTreatment)Mathf.Clamp(ContradictingCellTreatment, 0, 1);
        }
    }
}
