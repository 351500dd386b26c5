/*
 * Tests that user settings and the user game store survive saving and loading, and that bad stored
 * values are pulled back into range. They also cover how the sign mode limits number
 * representations and allowed cell values, localization lookup, and the first-run legal text. Each
 * save goes through one UserConf and is read back by a fresh UserConf, so the data must pass
 * through storage rather than shared objects.
 */
using System.Linq;
using Assets.Scripts.Conf;
using Assets.Scripts.Scenes.ArCon;
using UnityEngine;

public class SettingsTests : GameTest
{
    [Fact]
    public void SavedSettingsLoadBackAndBadStoredValuesAreClamped()
    {
        var conf = new UserConf();
        GameSettings g = conf.MyGameSettings;
        // Every field gets a non-default value so the round trip below would notice any field that
        // is dropped.
        g.MinSourceValue = -3; g.MaxSourceValue = 12; g.MinTargetValue = -40; g.MaxTargetValue = 40;
        g.NumberSignMode = NumberSignMode.NonNegative; g.NumberRepresentation = NumberRepresentationPreference.Hexadecimal;
        g.HighlightDisabledCells = false; g.BaselessCellTreatment = BaselessCellTreatment.ShowAsError;
        g.ContradictingCellTreatment = ContradictingCellTreatment.Clear; g.CurrentGameLevel = 7; g.LanguageCode = "de";
        g.UiStyleCode = "light"; g.ShareFormat = GameShareFormat.Classic; g.BackgroundMusicVolumePercent = 15; g.SoundEffectsVolumePercent = 35;
        conf.SaveGameSettings();

        var loaded = new UserConf();
        loaded.LoadGameSettings();
        // Each side is turned into a GameSettingsPlayerPrefs snapshot, so the comparison covers
        // all stored fields at once.
        Assert.True(GameSettingsPlayerPrefs.FromGameSettings(g).Matches(GameSettingsPlayerPrefs.FromGameSettings(loaded.MyGameSettings)));
        // Hexadecimal is kept under NonNegative, so loading did not coerce it away.
        Assert.Equal(NumberRepresentationPreference.Hexadecimal, loaded.MyGameSettings.NumberRepresentation);

        // Writing the key directly stands for a corrupted or outdated save: enum numbers outside
        // their range, volumes of 140 and -5, and level 40.
        PlayerPrefs.SetString(UserConf.GameSettingsKey,
            "{\"NumberSignMode\":9,\"NumberRepresentation\":99,\"BaselessCellTreatment\":-1,\"ShareFormat\":5,\"BackgroundMusicVolumePercent\":140,\"SoundEffectsVolumePercent\":-5,\"CurrentGameLevel\":40,\"LanguageCode\":\"xx\"}");
        loaded.LoadGameSettings();
        GameSettings b = loaded.MyGameSettings;
        // Each bad value falls back or is clamped: sign mode 9 becomes PositiveOnly,
        // representation 99 becomes Decimal, -1 becomes ShowAndBackpropagate, share format 5
        // becomes Base64Url.
        Assert.Equal(NumberSignMode.PositiveOnly, b.NumberSignMode);
        Assert.Equal(NumberRepresentationPreference.Decimal, b.NumberRepresentation);
        Assert.Equal(BaselessCellTreatment.ShowAndBackpropagate, b.BaselessCellTreatment);
        Assert.Equal(GameShareFormat.Base64Url, b.ShareFormat);
        // Volumes are clamped to 0..100, so 140 gives 100 and -5 gives 0.
        Assert.Equal(100, b.BackgroundMusicVolumePercent);
        Assert.Equal(0, b.SoundEffectsVolumePercent);
        Assert.Equal(10, b.CurrentGameLevel);
    }

    [Fact]
    public void RepresentationIsCoercedWhenTheSignModeRulesItOut()
    {
        // The default sign mode allows HexadecimalComplement, so the first coerce call changes
        // nothing and returns false.
        var g = new GameSettings { NumberRepresentation = NumberRepresentationPreference.HexadecimalComplement };
        Assert.False(g.CoerceNumberRepresentationForSignMode());
        g.NumberSignMode = NumberSignMode.PositiveOnly;
        // PositiveOnly rules out the complement form, so the call returns true and falls back to
        // Decimal.
        Assert.True(g.CoerceNumberRepresentationForSignMode());
        Assert.Equal(NumberRepresentationPreference.Decimal, g.NumberRepresentation);
        Assert.DoesNotContain(NumberRepresentationPreference.BinaryComplement, GameSettings.PreferencesForSignMode(NumberSignMode.NonNegative));
        Assert.Contains(NumberRepresentationPreference.Binary, GameSettings.PreferencesForSignMode(NumberSignMode.NonNegative));
    }

    [Fact]
    public void AllowedCellValuesFollowTheSignModeAndSourceRange()
    {
        // Clears any game-level allowed set left by another test, so only the settings decide.
        AllowedNumbers.ClearSession();
        var g = new GameSettings { MinSourceValue = -5, MaxSourceValue = 6 };
        // Under the default sign mode, -7 is allowed even though MinSourceValue is -5, so the
        // source range does not bound cell values here.
        Assert.True(g.IsAllowedCellValue(-7));
        Assert.Equal(-5, g.EffectiveMinSourceValue());
        g.NumberSignMode = NumberSignMode.NonNegative;
        Assert.False(g.IsAllowedCellValue(-1));
        Assert.True(g.IsAllowedCellValue(0));
        // The effective minimum is raised to the sign mode's floor: -5 becomes 0 for NonNegative
        // and 1 for PositiveOnly.
        Assert.Equal(0, g.EffectiveMinSourceValue());
        g.NumberSignMode = NumberSignMode.PositiveOnly;
        Assert.False(g.IsAllowedCellValue(0));
        Assert.Equal(1, g.EffectiveMinSourceValue());
        Assert.False(g.AllowsNegativeInput());
        // A game's allowed numbers win over the setting while it is played.
        AllowedNumbers.SetActive(AllowedNumbers.CodeAllIntegers);
        Assert.True(g.IsAllowedCellValue(-1));
        // Even with all integers active, a generated value above MaxTargetValue is refused on a
        // real move.
        Assert.False(g.IsAllowedGeneratedCellValue(g.MaxTargetValue + 1, realMove: true));
        // Resets the active set so it does not leak into later tests.
        AllowedNumbers.ClearSession();
    }

    [Fact]
    public void LocalizationReadsTheLanguageAndMarksUnknownKeys()
    {
        HexLocalization.Initialize("de");
        Assert.Equal("Neues Spiel", HexLocalization.Get("menu.new_game"));
        // A missing key comes back wrapped in brackets instead of throwing, which makes gaps
        // visible on screen.
        Assert.Equal("[no.such.key]", HexLocalization.Get("no.such.key"));
        // A leading "@" marks the text as a key to look up.
        Assert.Equal("Quelle", HexLocalization.ResolveDisplayText("@choice.seed"));
    }

    [Fact]
    public void LegalBodyHoldsBothLinks()
    {
        // The body is built for English and must hold both links and the intro sentence.
        string body = LegalDocumentLoader.BuildFirstRunLegalBody("en");
        Assert.Contains(Assets.Scripts.App.ApplicationSettings.GetEulaUrl("en"), body);
        Assert.Contains(Assets.Scripts.App.ApplicationSettings.GetPrivacyPolicyUrl("en"), body);
        Assert.Contains("Please read these documents:", body);
    }

    [Fact]
    public void StoreOperationsMoveRenameDeleteAndSurviveSaveAndLoad()
    {
        var conf = new UserConf();
        StringStore store = conf.MyUserGames;
        // EnsureProtectedRoot must succeed before the root holds folders and games.
        Assert.True(StringStoreOps.EnsureProtectedRoot(store));
        StringStoreOps.CreateFolder(store, "TetCreator/A");
        store.Save("TetCreator/game1", "{}");
        Assert.True(StringStoreOps.Move(store, "TetCreator/game1", "TetCreator/A"));
        // Moving into a folder that does not exist fails and returns false.
        Assert.False(StringStoreOps.Move(store, "TetCreator/A/game1", "TetCreator/Missing"));
        Assert.True(StringStoreOps.Rename(store, "TetCreator/A/game1", "first"));
        store.Save("TetCreator/A/second", "{}");
        // Renaming onto a name already taken in the same folder is refused.
        Assert.False(StringStoreOps.Rename(store, "TetCreator/A/second", "first"));
        conf.SaveUserGames();

        var loaded = new UserConf();
        loaded.LoadUserGames();
        // After reload, the folder lists its entries by name in this order.
        Assert.Equal(new[] { "first", "second" }, StringStoreOps.List(loaded.MyUserGames, "TetCreator/A").Select(n => n.Name));
        // Deleting a folder takes its contents with it.
        Assert.True(StringStoreOps.Delete(loaded.MyUserGames, "TetCreator/A"));
        Assert.False(StringStoreOps.Exists(loaded.MyUserGames, "TetCreator/A/first"));
    }
}
