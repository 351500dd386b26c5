/*
 * Checks the pair arithmetic and the cell states of the grid on a board loaded from a share link,
 * so every test starts from the same two sources and one target. The tests write cell texts
 * directly, then call the cell's own status check or the game logic's cell processing and read
 * back the state it sets. Two of them first switch a treatment setting in the user configuration,
 * which those checks read.
 */
using Assets.Scripts.Conf;
using Assets.Scripts.Scenes.ArCon;
using Prefabs;

/// <summary>The pair rules of the grid, on the play field the game builds (a shared puzzle: sources 2 and 3 in a row).</summary>
public class GridRulesTests : GameTest
{
    /// <summary>
    /// Runs before every test, so each one starts on a fresh launch of the same puzzle: target 8 at
    /// (5,4), source 2 at (2,4) and source 3 at (3,4).
    /// </summary>
    public GridRulesTests()
    {
        Launch(GameShareCodec.BuildShareUrl("{\"t\":[[5,4,8]],\"s\":[[2,4,2],[3,4,3]]}"));
    }

    [Fact]
    public void PairSumsOneWayAndSubtractsTheOther()
    {
        // Order matters: (2,4) then (3,4) gives 2 + 3 = 5, and the reversed pair below gives 3 - 2
        // = 1.
        Assert.Equal(5, new HexaPair(Cell(2, 4), Cell(3, 4)).GetAssociatedValue());
        Assert.Equal(1, new HexaPair(Cell(3, 4), Cell(2, 4)).GetAssociatedValue());
        // A pair across a cell: the cell above less the cell below.
        Cell(4, 2).Text = "9";
        Cell(4, 4).Text = "4";
        // Here 9 - 4 = 5.
        Assert.Equal(5, new HexaPair(Cell(4, 2), Cell(4, 4)).GetAssociatedValue());
        // Two cells that do not form a pair give null, not a number.
        Assert.Null(new HexaPair(Cell(0, 0), Cell(3, 4)).GetAssociatedValue());
    }

    [Fact]
    public void FilledCellIsErrorWhenItContradictsAPairAndSetWhenItAgrees()
    {
        // The source pair makes 5 at (4,4), so 6 there contradicts it and becomes Error, while 5
        // agrees and becomes Set.
        HexaScript cell = Cell(4, 4);
        cell.Text = "6";
        cell.CheckMyStatus();
        Assert.Equal(HexaState.Error, cell.MyState);
        cell.Text = "5";
        cell.CheckMyStatus();
        Assert.Equal(HexaState.Set, cell.MyState);
    }

    [Fact]
    public void EmptyCellWithDisagreeingPairsIsConflictOrNoneUnderErrorTreatment()
    {
        // A second pair in column 4 now disagrees with the source pair about the empty (4,4), and
        // the treatment setting decides whether that shows as Conflict or as None.
        Cell(4, 2).Text = "10";
        Cell(4, 3).Text = "1";
        HexaScript cell = Cell(4, 4);
        Disp.MyUserConf.MyGameSettings.ContradictingCellTreatment = ContradictingCellTreatment.Clear;
        cell.CheckMyStatus();
        Assert.Equal(HexaState.Conflict, cell.MyState);
        Disp.MyUserConf.MyGameSettings.ContradictingCellTreatment = ContradictingCellTreatment.Error;
        cell.CheckMyStatus();
        Assert.Equal(HexaState.None, cell.MyState);
    }

    [Fact]
    public void CellsNotReachedFromASourceAreUngrounded()
    {
        // (4,4) lies next to the sources, (7,7) is reached from none of them.
        Disp.MyUserConf.MyGameSettings.BaselessCellTreatment = BaselessCellTreatment.ShowAndBackpropagate;
        Cell(4, 4).Text = "5";
        Logic.ProcessCell(Cell(4, 4));
        Cell(7, 7).Text = "4";
        Logic.ProcessCell(Cell(7, 7));
        Assert.Equal(HexaState.SetAndGrounded, Cell(4, 4).MyState);
        Assert.Equal(HexaState.SetAndUngrounded, Cell(7, 7).MyState);
        Assert.False(Cell(7, 7).IsGrounded);
    }

    [Fact]
    public void UnderDisableTreatmentUngroundedCellsAreClearedAndUnreachableCellsLocked()
    {
        // No treatment is set here, so the fresh prefs' default applies: the 4 typed at (7,7) is
        // wiped and that cell locked, while (4,4) stays open.
        Cell(7, 7).Text = "4";
        Logic.ProcessCell(Cell(7, 7));
        Assert.Equal("", Cell(7, 7).Text);
        Assert.True(Cell(7, 7).IsStrictConstructionLocked);
        Assert.False(Cell(4, 4).IsStrictConstructionLocked);
    }
}
