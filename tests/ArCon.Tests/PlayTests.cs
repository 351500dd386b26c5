/*
 * Plays the game through its command interface: focus moves and typed values, undo and redo,
 * solving generated and shared puzzles, and building puzzles in the creator. Each test launches,
 * sends command lines such as cell, type and key, then reads cell states, the logic's current game
 * and the screen text. A confirmed value that completes a puzzle moves the main state from InGame
 * to OuterGame.
 */
using System.Linq;
using Assets.Scripts.Conf;
using Assets.Scripts.Scenes.ArCon;
using Prefabs;
using UnityEngine;

public class PlayTests : GameTest
{
    /// <summary>
    /// Target 8 at (5,4) from sources 2 and 3 at (2,4) and (3,4); typing 5 at (4,4) completes it.
    /// </summary>
    private const string TwoStepPuzzle = "{\"t\":[[5,4,8]],\"s\":[[2,4,2],[3,4,3]]}";

    /// <summary>
    /// Finds the cell under the focus lens by matching x and y; Single throws when no cell or
    /// several cells match, so a lost focus fails here.
    /// </summary>
    private HexaScript Focused()
    {
        Vector3 lens = Disp.GameControllerSCR.FocusLensGO.transform.position;
        return Disp.GameControllerSCR.PlayFieldScript.HpArr.data.SelectMany(c => c)
            .Single(h => h.transform.position.x == lens.x && h.transform.position.y == lens.y);
    }

    [Fact]
    public void NewGameAtTheSettingsLevelShowsSourcesTargetAndFocus()
    {
        // Without a link the game is generated at the settings level, L3 under fresh prefs, and
        // the focus starts on (4,4).
        Launch();
        Game g = Logic.CurrentGame;
        Assert.Equal(MainStateType.InGame, Disp.MainState);
        Assert.True(g.s.Length >= 3 && g.TargetExists());
        Assert.All(g.s, s => Assert.Equal(HexaState.Source, Cell(s[0], s[1]).MyState));
        Assert.Equal(HexaState.Target, Cell(g.t[0][0], g.t[0][1]).MyState);
        Assert.Equal(g.getTargetValue().ToString(), Cell(g.t[0][0], g.t[0][1]).Text);
        Assert.Same(Cell(4, 4), Focused());
        Assert.Contains("LevelValue: L3", Screen);
    }

    [Fact]
    public void FocusMovesAndTypedValuesTakeTheirStates()
    {
        Launch(GameShareCodec.BuildShareUrl(TwoStepPuzzle));
        Run("key LeftArrow");
        Assert.Same(Cell(3, 4), Focused());
        // Return keeps the focus on the cell, and an Error does not end the game; Delete then
        // Return confirms an empty cell as Set.
        Run("cell 4 4", "type 6", "key Return");
        Assert.Same(Cell(4, 4), Focused());
        Assert.Equal(HexaState.Error, Cell(4, 4).MyState);
        Assert.Equal(MainStateType.InGame, Disp.MainState);
        Run("key Delete", "key Return");
        Assert.Equal("", Cell(4, 4).Text);
        Assert.Equal(HexaState.Set, Cell(4, 4).MyState);
        // Escape drops the unconfirmed 7; typing 5 with no confirming key leaves the cell
        // Changing.
        Run("type 7", "key Escape");
        Assert.Equal("", Cell(4, 4).Text);
        Run("type 5");
        Assert.Equal(HexaState.Changing, Cell(4, 4).MyState);
        // The auto-confirm timer commits the edit after its delay.
        RunUntil(() => Cell(4, 4).MyState != HexaState.Changing, 4000);
        // 5 agrees with the sources and completes the puzzle, so the game is in OuterGame.
        Assert.Equal(HexaState.SetAndGrounded, Cell(4, 4).MyState);
        Assert.Equal(MainStateType.OuterGame, Disp.MainState);
    }

    [Fact]
    public void UndoAndRedoRestoreAndReapplyAMove()
    {
        // The target here is 13 at (6,4), so 5 at (4,4) is grounded without finishing the game,
        // and (5,4) is checked as Set.
        Launch(GameShareCodec.BuildShareUrl("{\"t\":[[6,4,13]],\"s\":[[2,4,2],[3,4,3]]}"));
        Run("cell 4 4", "type 5", "key Return");
        Assert.Equal(HexaState.SetAndGrounded, Cell(4, 4).MyState);
        Assert.Equal(HexaState.Set, Cell(5, 4).MyState);
        // PageUp takes the move back to an empty Set cell; PageDown puts 5 back, grounded again.
        Run("key PageUp");
        Assert.Equal("", Cell(4, 4).Text);
        Assert.Equal(HexaState.Set, Cell(4, 4).MyState);
        Run("key PageDown");
        Assert.Equal("5", Cell(4, 4).Text);
        Assert.Equal(HexaState.SetAndGrounded, Cell(4, 4).MyState);
    }

    [Fact]
    public void ReEditingTheFocusedCellCancelsAndUndoesToItsConfirmedValue()
    {
        Launch(GameShareCodec.BuildShareUrl("{\"t\":[[6,4,13]],\"s\":[[2,4,2],[3,4,3]]}"));
        // Escape on a second edit restores the confirmed 5; confirming 6 and then PageUp goes back
        // to that 5, not to empty.
        Run("cell 4 4", "type 5", "key Return", "type 7", "key Escape");
        Assert.Equal("5", Cell(4, 4).Text);
        Assert.Equal(HexaState.SetAndGrounded, Cell(4, 4).MyState);
        Run("type 6", "key Return", "key PageUp");
        Assert.Equal("5", Cell(4, 4).Text);
        Assert.Equal(HexaState.SetAndGrounded, Cell(4, 4).MyState);
    }

    [Fact]
    public void SolvingAGeneratedGameScoresSavesTheSolutionAndOffersTheOverlay()
    {
        Launch();
        Game g = Logic.CurrentGame;
        // Types every solution cell except the target, which the board already shows; after the
        // last one the game is in OuterGame.
        foreach (int[] c in g.sol.Where(c => c[0] != g.t[0][0] || c[1] != g.t[0][1]))
            Run($"cell {c[0]} {c[1]}", $"type {c[2]}", "key Return");
        Assert.Equal(MainStateType.OuterGame, Disp.MainState);
        long score = Disp.MyUserConf.MyGameSettings.TotalScore;
        Assert.True(score > 0);
        // The total score is also stored in prefs as the decimal text of its value.
        Assert.Equal(score.ToString(), PlayerPrefs.GetString(UserConf.TotalScoreKey));
        Assert.NotNull(Logic.CurrentGame.sol);
        string screen = Screen;
        Assert.Contains("[NewGame: New game]", screen);
        Assert.Contains("playing victory", screen);
        Assert.True(Disp.GameControllerSCR.transform.Find("EndOfGamePositivEffect").gameObject.activeSelf);
        // A new game from the overlay is InGame again and no longer offers saving the solution.
        Run("button NewGame");
        Assert.Equal(MainStateType.InGame, Disp.MainState);
        Assert.DoesNotContain("SaveSolution", Screen);
    }

    [Fact]
    public void ATargetTheSourcesGiveDirectlyOrThatNoLevelReachesStillEndsTheGame()
    {
        // All numbers are allowed in this first launch, and filling (5,4) with 5 already offers
        // saving the solution.
        Launch(GameShareCodec.BuildShareUrl("{\"t\":[[2,4,-1]],\"s\":[[3,4,3],[4,4,2]]}"));
        Run("cell 5 4", "type 5", "key Return");
        Assert.Contains("[SaveSolution: Save solution]", Screen);
        // Positive numbers only: the target's -1 is never placed on a level.
        Relaunch(GameShareCodec.BuildShareUrl("{\"t\":[[2,4,-1]],\"s\":[[3,4,3],[4,4,2]],\"n\":\"N\"}"));
        // The move runs on a task with a 20-second limit, so a move that never returns fails the
        // assertion instead of blocking the run.
        var move = System.Threading.Tasks.Task.Run(() => Run("cell 5 4", "type 5", "key Return"));
        Assert.True(System.Threading.SpinWait.SpinUntil(() => move.IsCompleted, 20000));
        Assert.Contains("[SaveSolution: Save solution]", Screen);
    }

    [Fact]
    public void CreatorMarksSourcesTargetAndPlainCellsAndTheGameFollows()
    {
        Launch();
        // The creator starts from a game with no sources.
        Run("button MenuButton", "button B_CreatorPlayer");
        Assert.Equal(GameModeType.Hexcreator, Disp.GameMode);
        Assert.Empty(Logic.CurrentGame.s);
        // The previous puzzle's locks are gone from the creator's empty board.
        Assert.DoesNotContain(Disp.GameControllerSCR.PlayFieldScript.HpArr.data.SelectMany(c => c), c => c.IsStrictConstructionLocked);
        // S marks the focused, confirmed cell as a source and T as the target; RightArrow steps
        // from (2,2) to (3,2), then twice more to (5,2).
        Run("cell 2 2", "type 3", "key Return", "key S", "key RightArrow", "type 4", "key Return", "key S");
        Run("key RightArrow", "key RightArrow", "type 11", "key Return", "key T");
        Assert.Equal(HexaState.Source, Cell(2, 2).MyState);
        Assert.Equal(HexaState.Target, Cell(5, 2).MyState);
        Game g = Logic.CurrentGame;
        Assert.Equal(new[] { new[] { 2, 2, 3 }, new[] { 3, 2, 4 } }, g.s.OrderBy(s => s[0]).ToArray());
        Assert.Equal(new[] { 5, 2, 11 }, g.t[0]);
        // R takes the target mark off (5,2), and the game then has no target.
        Run("key R");
        Assert.NotEqual(HexaState.Target, Cell(5, 2).MyState);
        Assert.False(Logic.CurrentGame.TargetExists());
    }

    [Fact]
    public void CreatorUndoAndRedoAfterANumberSystemChangeKeepTheNumbers()
    {
        Launch();
        // Source 12 at (2,4), target 18 at (5,4), then dropdown option 3, hexadecimal, so 18 reads
        // 12; it still reads so after PageUp.
        Run("button MenuButton", "button B_CreatorPlayer", "cell 2 4", "type 12", "key Return", "key S",
            "cell 5 4", "type 18", "key Return", "key T", "dropdown RepresentationDropdown 3", "key PageUp");
        Assert.Equal("12", Cell(5, 4).Text);
        // Three undos and four redos end where the first undo left the history; the source reads
        // C, which is 12 in hexadecimal, and the target keeps its mark and its 12.
        Run("key PageUp", "key PageUp", "key PageUp", "key PageDown", "key PageDown", "key PageDown", "key PageDown");
        Assert.Equal("C", Cell(2, 4).Text);
        Assert.Equal("12", Cell(5, 4).Text);
        Assert.Equal(HexaState.Target, Cell(5, 4).MyState);
    }
}
