/*
 * Drives the menus and overlays and checks the screen text and dispatcher state: main menu
 * buttons, settings save, cancel and reset, language switching, the upper bar, the message bar,
 * and the about and awards overlays. Buttons appear in the screen text as [name: label], with
 * (off) added when disabled. Settings changes take effect on the shared game settings while the
 * panel is open; Save keeps them in prefs for the next launch.
 */
using System.Linq;
using Assets.Scripts.Conf;
using Assets.Scripts.Scenes.ArCon;
using Assets.Scripts.Scenes.ArCon.Ui;
using Player;
using UnityEngine;
using UnityEngine.UI;

public class ScreenTests : GameTest
{
    [Fact]
    public void MainMenuButtonsDoTheirJobsAndBackToGameOnlyWhileAGameRuns()
    {
        Launch();
        Game first = Logic.CurrentGame;
        // Opening the menu also opens an ArCon dialog scope.
        Run("button MenuButton");
        Assert.True(Disp.MenuControllerGO.activeSelf);
        Assert.True(ArConDialogIsOpen());
        Assert.Contains("[B_BackToGame: Back to game]", Screen);
        // New game closes the menu and replaces the current game object.
        Run("button B_NewGame");
        Assert.False(Disp.MenuControllerGO.activeSelf);
        Assert.NotSame(first, Logic.CurrentGame);
        Run("button MenuButton", "button B_BackToGame");
        Assert.True(Disp.GameControllerGO.activeSelf);
        // In creator mode the same menu button offers switching back to player.
        Run("button MenuButton", "button B_CreatorPlayer");
        Assert.Equal(GameModeType.Hexcreator, Disp.GameMode);
        Run("button MenuButton");
        Assert.Contains("[B_CreatorPlayer: Switch to player]", Screen);
        Run("button B_ManageGames");
        Assert.Contains("Header: Manage games", Screen);
        // Cancel closes the manage-games panel, and About and then AboutClose bring the menu back
        // for the tutorial button.
        Run("button Cancel", "button B_About");
        Assert.Contains("Version 1.0.0", Screen);
        Run("button AboutClose", "button B_Tutorial");
        Assert.True(Disp.TutorialSession.IsRunning);
        // A finished game (OuterGame) cannot be gone back to.
        Disp.SetMainState(MainStateType.OuterGame);
        Run("frames 2", "button MenuButton");
        Assert.Contains("[B_BackToGame: Back to game (off)]", Screen);
        // After Escape the menu is still active.
        Run("key Escape");
        Assert.True(Disp.MenuControllerGO.activeSelf);
        Run("button B_Quit", "wait 5");
        Assert.True(Program.HasQuit);
    }

    [Fact]
    public void AMenuEnabledBeforeItsInitWaitsForItAndOverlaysStayAboveTheBars()
    {
        Launch();
        // A menu component made by hand after the launch opens its dialog scope on Init.
        var menu = new GameObject("EarlyMenu").AddComponent<MenuControllerScript>();
        menu.Init(Disp);
        Assert.True(ArConDialogIsOpen());
        // A canvas with four children; placing the bar, child 3, below the overlays leaves both
        // overlay roots last in child order.
        var canvas = new GameObject("Canvas", typeof(RectTransform)).GetComponent<RectTransform>();
        foreach (string name in new[] { "UiOverlayRoot", "AwardsGalleryRoot", "Other", "Bar" })
            new GameObject(name, typeof(RectTransform)).transform.SetParent(canvas, false);
        AwardsBarController.PlaceBelowOverlays(canvas.GetChild(3), canvas);
        Assert.Equal(new[] { "Other", "Bar", "UiOverlayRoot", "AwardsGalleryRoot" },
            Enumerable.Range(0, 4).Select(i => canvas.GetChild(i).name));
    }

    /// <summary>
    /// True while any ArCon dialog holds an input scope.
    /// </summary>
    private static bool ArConDialogIsOpen() => Assets.Scripts.Scenes.ArCon.Ui.ArConDialogInputHub.HasActiveScope;

    [Fact]
    public void SettingsRowsChangeTheGameSaveKeepsThemAndCancelResetDiscard()
    {
        Launch();
        GameSettings g = Disp.MyUserConf.MyGameSettings;
        // Level option 6 is level 7, and the maximum source field gets a number beyond the int
        // range.
        Run("button SettingsButton", "dropdown GameLevelDropdown 6", "dropdown NumberSignModeDropdown 2",
            "dropdown NumberRepresentationDropdown 1", "dropdown HighlightDisabledCellsDropdown 1", "dropdown BaselessCellsDropdown 2",
            "dropdown ContradictingCellsDropdown 0", "dropdown ShareFormatDropdown 0", "slider BackgroundMusicVolumeSlider 30",
            "slider SoundEffectsVolumeSlider 0", "field MinSourceValue 2", "field MaxSourceValue 99999999999");
        Assert.Equal(7, g.CurrentGameLevel);
        Assert.Equal(NumberSignMode.PositiveOnly, g.NumberSignMode);
        Assert.Equal(NumberRepresentationPreference.Hexadecimal, g.NumberRepresentation);
        Assert.Equal(2, g.MinSourceValue);
        // A number beyond the integer range is refused and keeps the value before it.
        Assert.Equal(9, g.MaxSourceValue);
        Assert.Equal(30, g.BackgroundMusicVolumePercent);
        // Save closes the panel; the next new game uses hexadecimal, code 16, and positive-only
        // numbers.
        Run("button SaveButton");
        Assert.False(Disp.SettingsControllerGO.activeSelf);
        Run("button MenuButton", "button B_NewGame");
        Assert.Equal("16", Logic.CurrentGame.RepresentationCode);
        Assert.Equal(AllowedNumbers.CodePositive, Logic.CurrentGame.AllowedNumbersCode);

        // Prefs bring the saved values back, including the three not checked before: baseless
        // option 2 is ShowAsError, share option 0 is Classic and highlight option 1 is off.
        Relaunch();
        g = Disp.MyUserConf.MyGameSettings;
        Assert.Equal(7, g.CurrentGameLevel);
        Assert.Equal(BaselessCellTreatment.ShowAsError, g.BaselessCellTreatment);
        Assert.Equal(GameShareFormat.Classic, g.ShareFormat);
        Assert.False(g.HighlightDisabledCells);

        // Escape discards the changed level, which stays 7.
        Run("button SettingsButton", "dropdown GameLevelDropdown 1", "key Escape");
        Assert.Equal(7, g.CurrentGameLevel);
        // The style is set straight on the settings; Reset shows the default level 3 and Cancel
        // restores 7 with the light palette in use.
        g.UiStyleCode = "light";
        Run("button SettingsButton", "button ResetButton");
        Assert.Equal(3, g.CurrentGameLevel);
        Run("button CancelButton");
        Assert.Equal(7, g.CurrentGameLevel);
        Assert.Same(ArConUiPalette.Light, ArConUiStyleProvider.Current);
        ArConUiStyleProvider.ApplyFromGameSettings(null);
    }

    [Fact]
    public void SwitchingLanguageRelabelsOpenScreens()
    {
        Launch();
        // Option 1 is German: the settings title, the level label and a choice-field cell change
        // while the screens are open.
        Run("button SettingsButton", "dropdown LanguageDropdown 1");
        string screen = Screen;
        Assert.Contains("Title: Einstellungen", screen);
        Assert.Contains("LevelValue: S3", screen);
        Assert.Equal("Zurück", Disp.GameControllerSCR.ChoiceFieldScript.HpArr.GetObj(4, 2).Text);
        Run("button SaveButton", "button MenuButton");
        Assert.Contains("[B_NewGame: Neues Spiel]", Screen);
        Run("button LoginProfileButton");
        Assert.Contains("StayLoggedIn: Angemeldet bleiben", Screen);
        // Option 0 chosen and then cancelled leaves the saved German in use.
        Run("button SettingsButton", "dropdown LanguageDropdown 0", "button CancelButton");
        Assert.Equal("de", HexLocalization.CurrentLanguageCode);
    }

    [Fact]
    public void UpperMenuShowsLevelScoreUserOnlineAndMailboxAndOpensScreens()
    {
        Launch();
        string screen = Screen;
        // Fresh prefs and no server URL: level L3, score 0, no user, offline, and an empty,
        // disabled mailbox.
        Assert.Contains("LevelValue: L3", screen);
        Assert.Contains("ScoreValue: 0", screen);
        Assert.Contains("UserInfo: -", screen);
        Assert.Contains("OnlineStatusIcon icon offline", screen);
        Assert.Contains("[MailboxButton:  (off)]", screen);
        // Opening one screen from the upper bar closes the one open before.
        Run("button LoginProfileButton");
        Assert.True(Disp.LoginProfileControllerGO.activeSelf);
        Run("button SettingsButton");
        Assert.True(Disp.SettingsControllerGO.activeSelf && !Disp.LoginProfileControllerGO.activeSelf);
        Run("button MenuButton");
        Assert.True(Disp.MenuControllerGO.activeSelf && !Disp.SettingsControllerGO.activeSelf);
    }

    [Fact]
    public void MessageBarShowsMessageAndCodesAndTheCreatorEditsThem()
    {
        // The link carries a message, shown read-only in the player.
        Launch(GameShareCodec.BuildShareUrl("{\"t\":[[5,4,8]],\"s\":[[2,4,2],[3,4,3]],\"msg\":\"Hello\"}"));
        // Each zone shows its explanation in the bar when clicked.
        Run("button RepresentationZone");
        string screen = Screen;
        Assert.Contains("ReadOnlyLabel: Hello", screen);
        Assert.Contains("[AllowedNumbersZone: Z]", screen);
        Assert.Contains("Numbers are written in Decimal", screen);
        Run("button AllowedNumbersZone");
        Assert.Contains("Allowed numbers: All integers", Screen);

        // In the creator the message field and dropdowns write into the current game: option 3
        // gives code 16, option 1 gives N.
        Run("button MenuButton", "button B_CreatorPlayer", "field MessageInput My message",
            "dropdown RepresentationDropdown 3", "dropdown AllowedNumbersDropdown 1");
        Game g = Logic.CurrentGame;
        Assert.Equal("My message", g.msg);
        Assert.Equal("16", g.RepresentationCode);
        Assert.Equal("N", g.AllowedNumbersCode);
    }

    [Fact]
    public void AboutEndOfGameOverlayAndAwardsGalleryOpenAndClose()
    {
        Launch(GameShareCodec.BuildShareUrl("{\"t\":[[5,4,8]],\"s\":[[2,4,2],[3,4,3]]}"));
        // AboutClose removes the about title from the screen.
        Run("button MenuButton", "button B_About");
        string about = Screen;
        Assert.Contains("Version 1.0.0", about);
        Assert.Contains("Key: BETA-FREE-TEST-2026", about);
        Assert.Contains("Privacy policy", about);
        Assert.Contains("Thanks to all testers.", about);
        Run("button AboutClose");
        Assert.DoesNotContain("AboutTitle", Screen);
        // A key goes to the top dialog alone, not to the menu it uncovers.
        Game game = Logic.CurrentGame;
        // The unchanged game object shows that Return did not reach the menu behind the dialog.
        Run("button B_About", "key Return");
        Assert.Contains("MenuTitle: Menu", Screen);
        Assert.Same(game, Logic.CurrentGame);
        Run("button B_About", "key Escape");
        Assert.Contains("MenuTitle: Menu", Screen);
        Assert.DoesNotContain("AboutTitle", Screen);
        // The awards bar opens the gallery, and its close button removes it.
        Run("button B_BackToGame", "button AwardsBar");
        Assert.Contains("[CloseAwardsGallery: Close]", Screen);
        Run("button CloseAwardsGallery");
        Assert.DoesNotContain("CloseAwardsGallery", Screen);
    }
}
