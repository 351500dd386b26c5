/*
 * End-to-end tests that launch the app and drive it through scripted commands (buttons, cells,
 * typing, keys, waits, settings controls), then check the rendered Screen text and dispatcher
 * state. They cover the first-run agreement, delayed quitting, the tutorial, and how music and
 * sound effects react to play and to volume settings. Launch starts a session, Relaunch starts
 * again with what the first run stored, and "wait" advances time so delayed steps can happen.
 */
using Assets.Scripts.Scenes.ArCon;
using Assets.Scripts.Scenes.ArCon.Tutorial;
using Player;

public class StartTests : GameTest
{
    /// <summary>
    /// A small puzzle that the music test passes to Launch through a share URL.
    /// </summary>
    private const string TwoStepPuzzle = "{\"t\":[[5,4,8]],\"s\":[[2,4,2],[3,4,3]]}";

    [Fact]
    public void FirstRunAsksForTheAgreementAndASecondLaunchSkipsIt()
    {
        // Without agreement the game controller stays hidden until the user agrees.
        Launch(agree: false);
        string screen = Screen;
        Assert.Contains("[agreement_agree: Agree]", screen);
        Assert.Contains("End-user licence agreement", screen);
        Assert.False(Disp.GameControllerGO.activeSelf);
        // Ticking the toggle before agreeing sets the newsletter opt-in.
        Run("toggle Toggle", "button agreement_agree");
        Assert.True(Assets.Scripts.App.UserAgreementService.NewsletterOptIn);
        Assert.True(Disp.GameControllerGO.activeSelf && Disp.UpperMenuControllerGO.activeSelf);
        Assert.Equal(MainStateType.InGame, Disp.MainState);
        Assert.True(Disp.IsStartupComplete);

        // The stored agreement makes the second launch go straight to the game.
        Relaunch();
        Assert.DoesNotContain("agreement_agree", Screen);
        Assert.True(Disp.GameControllerGO.activeSelf);
    }

    [Fact]
    public void CancellingTheAgreementQuitsAfterTheCurtain()
    {
        Launch(agree: false);
        Run("button agreement_cancel");
        // Quitting waits for the curtain: right after cancel the brand screen shows but the
        // program is still running, and it quits only after 4 seconds.
        Assert.False(Program.HasQuit);
        Assert.Contains("BrandName", Screen);
        Run("wait 4");
        Assert.True(Program.HasQuit);
    }

    [Fact]
    public void TutorialRunsItsStepsToTheEndAndIsMarkedCompleted()
    {
        Launch();
        Run("button MenuButton", "button B_Tutorial");
        Assert.Contains("TutorialText: Welcome!", Screen);
        // Each 3.2 second wait lets the tutorial move on to its next step.
        Run("wait 3.2");
        Assert.Equal(Prefabs.HexaState.Source, HexaStateOf(3, 4));
        // A wrong entry gets a retry message, and Delete clears it for the next try.
        Run("wait 3.2", "cell 5 4", "type 4", "key Return");
        Assert.Contains("try again", Screen);
        Run("key Delete", "type 5", "key Return");
        Assert.Contains("difference", Screen);
        Run("cell 2 4", "type 1", "key Return");
        Assert.Contains("playing victory", Screen);
        Run("wait 3.2");
        // After the last step the session is gone and completion is stored.
        Assert.Null(Disp.TutorialSession);
        Assert.True(TutorialService.IsCompleted);
        Assert.DoesNotContain("TutorialText", Screen);
    }

    private Prefabs.HexaState HexaStateOf(int x, int y) => Cell(x, y).MyState;

    [Fact]
    public void MusicAndSoundsFollowTheGameAndTheVolumes()
    {
        Launch(GameShareCodec.BuildShareUrl(TwoStepPuzzle));
        Assert.Contains("playing background at 80%", Screen);
        Run("button MenuButton");
        // Opening the menu silences the background music.
        Assert.Contains("silent", Screen);
        Run("button B_BackToGame", "cell 4 4", "type 6", "key Return");
        Assert.Contains("last sound wrong_move", Screen);
        Run("key Delete", "key Return");
        Assert.Contains("last sound cell_deleted", Screen);
        // Changing the baseless cells option makes a number at the unconnected cell 7 7 play its
        // own sound.
        Run("button SettingsButton", "dropdown BaselessCellsDropdown 0", "button SaveButton", "cell 7 7", "type 4", "key Return");
        Assert.Contains("last sound unconnected_move", Screen);
        Run("button SettingsButton", "slider BackgroundMusicVolumeSlider 0", "button SaveButton");
        // Volume 0 stops the background track entirely, and 40 brings it back at 40%.
        Assert.DoesNotContain("playing background", Screen);
        Run("button SettingsButton", "slider BackgroundMusicVolumeSlider 40", "button SaveButton");
        Assert.Contains("playing background at 40%", Screen);
        // Entering 5 at cell 4 4 solves the puzzle, and the victory sound uses the current volume.
        Run("cell 4 4", "type 5", "key Return");
        Assert.Contains("playing victory at 40%", Screen);
    }

    [Fact]
    public void QuitFromTheMenuEndsTheProgramAfterTheCurtain()
    {
        Launch();
        Run("button MenuButton", "button B_Quit");
        Assert.False(Program.HasQuit);
        // The menu disappears at once, but the program quits only after the 4-second curtain.
        Assert.DoesNotContain("B_NewGame", Screen);
        Run("wait 4");
        Assert.True(Program.HasQuit);
    }
}
