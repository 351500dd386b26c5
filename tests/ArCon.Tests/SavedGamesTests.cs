/*
 * Covers the manage-games panel: saving in three kinds, refused names, overwriting, folders,
 * rename and move, loading, deleting, and copying or pasting games through the clipboard. Saves
 * land in the user's string store under TetCreator paths, and the tests read them back by
 * deserializing the stored text. Relaunch gives a new store object, so a file still found after it
 * has come back from the prefs.
 */
using System.Linq;
using Assets.Scripts.Conf;
using Assets.Scripts.Scenes.ArCon;
using UnityEngine;

public class SavedGamesTests : GameTest
{
    private const string TwoStepPuzzle = "{\"t\":[[5,4,8]],\"s\":[[2,4,2],[3,4,3]]}";
    /// <summary>
    /// Read anew on each use, so after Relaunch it is the new launch's store.
    /// </summary>
    private StringStore Store => Disp.MyUserConf.MyUserGames;

    /// <summary>
    /// Fails the test with the parser's error message when the stored text does not deserialize.
    /// </summary>
    private Game Load(string path)
    {
        Assert.True(GameRecordIo.TryDeserialize(Store.Load(path), out Game game, out string error), error);
        return game;
    }

    /// <summary>
    /// Opens the panel from the menu, ticks a save kind if one is given, types the name and saves;
    /// with no toggle the panel's current kind is used.
    /// </summary>
    private void SaveAs(string name, string kindToggle = null)
    {
        Run("button MenuButton", "button B_ManageGames");
        if (kindToggle != null)
            Run("toggle " + kindToggle);
        Run("field NameField " + name, "button Save");
    }

    [Fact]
    public void SavesFollowTheKindsOfferedAndRefuseBadNamesAndAskToOverwrite()
    {
        Launch(GameShareCodec.BuildShareUrl(TwoStepPuzzle));
        // Before any solve, ticking the solution kind leaves the task kind ticked.
        Run("button MenuButton", "button B_ManageGames", "toggle SaveKindSolution");
        Assert.Contains("(x) SaveKindTask", Screen);
        // An empty name and a name with a slash are both refused with a message.
        Run("field NameField", "button Save");
        Assert.Contains("Message: Type a name for the game.", Screen);
        Run("field NameField a/b", "button Save");
        Assert.Contains("Names cannot contain", Screen);
        Run("field NameField task", "button Save");
        // A task save stores no solution.
        Assert.Null(Load("TetCreator/task").sol);

        Run("button B_BackToGame", "cell 4 4", "type 5", "key Return");
        SaveAs("solved", "SaveKindSolution");
        Assert.NotNull(Load("TetCreator/solved").sol);

        SaveAs("state", "SaveKindState");
        // A state save keeps the typed cells as x, y, value triples.
        Assert.Equal(new[] { new[] { 4, 4, 5 } }, Load("TetCreator/state").st);

        // Saving under an existing name asks first; Yes replaces the task record with one that
        // holds the solution.
        SaveAs("task", "SaveKindSolution");
        Assert.Contains("Overwrite it?", Screen);
        Run("button Yes");
        Assert.NotNull(Load("TetCreator/task").sol);
    }

    [Fact]
    public void SavedGamesLoadAndFoldersAreKeptAcrossARestart()
    {
        Launch(GameShareCodec.BuildShareUrl(TwoStepPuzzle));
        Run("cell 4 4", "type 5", "key Return");
        SaveAs("state", "SaveKindState");
        // The new folder sits beside the saves under TetCreator.
        Run("button MenuButton", "button B_ManageGames", "field NameField Box", "button NewFolder");
        Assert.True(StringStoreOps.IsFolder(Store, "TetCreator/Box"));
        // Selects the save, renames it to kept, selects the folder and moves it there.
        Run("button TreeRow_state", "field NameField kept", "button Rename", "button TreeRow_Box", "button MoveHere", "button Cancel");
        Assert.True(StringStoreOps.IsFile(Store, "TetCreator/Box/kept"));

        Relaunch();
        Assert.True(StringStoreOps.IsFile(Store, "TetCreator/Box/kept"));
        // With the root row selected, Delete and Rename are shown but off.
        Run("button MenuButton", "button B_ManageGames", "button TreeRow_TetCreator");
        Assert.Contains("[Delete: Delete (off)]", Screen);
        Assert.Contains("[Rename: Rename (off)]", Screen);
        // Loading as a state brings back the typed 5; loading the same record as a task leaves
        // (4,4) empty.
        Run("button TreeRow_Box/Expand", "button TreeRow_kept", "toggle SaveKindState", "button Load");
        Assert.Equal(new[] { 5, 4, 8 }, Logic.CurrentGame.t[0]);
        Assert.Equal("5", Cell(4, 4).Text);
        Run("button MenuButton", "button B_ManageGames", "button TreeRow_kept", "toggle SaveKindTask", "button Load");
        Assert.Equal("", Cell(4, 4).Text);
        // After Delete and Cancel the record no longer exists.
        Run("button MenuButton", "button B_ManageGames", "button TreeRow_kept", "button Delete", "button Cancel");
        Assert.False(StringStoreOps.Exists(Store, "TetCreator/Box/kept"));
    }

    [Fact]
    public void CopyAsJsonOrLinkAndPasteBack()
    {
        Launch(GameShareCodec.BuildShareUrl(TwoStepPuzzle));
        // Share copies a link under the default format and raw JSON once the format is Classic.
        Run("button MenuButton", "button B_ManageGames", "button Share");
        Assert.StartsWith("https://games.example/", GUIUtility.systemCopyBuffer);
        string link = GUIUtility.systemCopyBuffer;
        Disp.MyUserConf.MyGameSettings.ShareFormat = GameShareFormat.Classic;
        Run("button Share");
        Assert.StartsWith("{", GUIUtility.systemCopyBuffer);
        // Text that is not a game gives a message; the earlier link closes the panel and loads its
        // puzzle.
        Run("clipboard not a game", "button Paste");
        Assert.Contains("The clipboard holds no game.", Screen);
        Run("clipboard " + link, "button Paste");
        Assert.False(Disp.MenuControllerSCR.userGamesPanel.IsPanelOpen);
        Assert.Equal(new[] { 5, 4, 8 }, Logic.CurrentGame.t[0]);
    }

    [Fact]
    public void ACreatorGameWithoutATargetSavesAndCopies()
    {
        Launch();
        // One source and no target: the save holds an empty target list and still shares as a
        // link.
        Run("button MenuButton", "button B_CreatorPlayer", "cell 2 4", "type 5", "key Return", "key S");
        SaveAs("draft");
        Game draft = Load("TetCreator/draft");
        Assert.Empty(draft.t);
        Assert.Equal(new[] { new[] { 2, 4, 5 } }, draft.s);
        Run("button MenuButton", "button B_ManageGames", "button Share");
        Assert.StartsWith("https://games.example/", GUIUtility.systemCopyBuffer);
    }

    [Fact]
    public void AShareLinkAtLaunchOpensThatPuzzleWithoutItsSolution()
    {
        // The link is written with the solution in it, yet the launched game has no solution,
        // nothing at (4,4) and own-play mode.
        var game = Game.FromJson("{\"t\":[[5,4,8]],\"s\":[[2,4,2],[3,4,3]],\"sol\":[[4,4,5]]}");
        string link = GameRecordIo.Serialize(game, GameSaveKind.WithSolution, null, null, GameShareFormat.Base64Url);
        Launch(link);
        Assert.Null(Logic.CurrentGame.sol);
        Assert.Equal(new[] { 5, 4, 8 }, Logic.CurrentGame.t[0]);
        Assert.Equal("", Cell(4, 4).Text);
        Assert.Equal(FieldSessionMode.OwnPlay, Disp.GameControllerSCR.CurrentFieldSessionMode);
        // Every saved state cell is checked, not only the last one.
        Relaunch(GameShareCodec.BuildShareUrl("{\"t\":[[5,4,8]],\"s\":[[2,4,2],[3,4,3]],\"st\":[[4,4,6],[1,4,1]]}"));
        Assert.Equal(Prefabs.HexaState.Error, Cell(4, 4).MyState);
    }

    [Fact]
    public void EndOfGameSaveSolutionOpensThePanelForcedToWithSolution()
    {
        Launch(GameShareCodec.BuildShareUrl(TwoStepPuzzle));
        // SaveSolution on the end-of-game overlay opens the panel with the solution kind ticked.
        Run("cell 4 4", "type 5", "key Return", "button SaveSolution");
        Assert.Contains("(x) SaveKindSolution", Screen);
        // Whatever kind is ticked, this save writes the solution.
        Run("toggle SaveKindTask", "field NameField won", "button Save");
        // The saved solution holds the typed 5 at (4,4).
        Assert.Equal(new[] { 4, 4, 5 }, Load("TetCreator/won").sol.Single(c => c[0] == 4));
    }
}
