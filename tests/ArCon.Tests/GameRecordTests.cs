/*
 * Tests that game records read back unchanged through each path the game uses. Sample builds one
 * small game, and AssertSameTask compares its t, s, RepresentationCode and msg. The paths are
 * Game.ToJson/FromJson, and GameRecordIo.Serialize in the Classic format (JSON) and the Base64Url
 * format (an https link) read back with TryDeserialize. Further tests check which save kinds keep
 * or drop st and sol, the fixed error text for malformed input, and that the game id changes with
 * the task alone.
 */
using Assets.Scripts.Conf;
using Assets.Scripts.Scenes.ArCon;

public class GameRecordTests
{
    static Game Sample(string r = "10") => new Game
    {
        t = new[] { new[] { 2, 0, 7 } },
        s = new[] { new[] { 0, 0, 3 }, new[] { 1, 0, -4 } },
        sol = new[] { new[] { 1, 0, -4 } },
        msg = "hello",
        r = r,
        n = "Z",
    };

    static void AssertSameTask(Game expected, Game actual)
    {
        Assert.Equal(expected.t, actual.t);
        Assert.Equal(expected.s, actual.s);
        // Compares RepresentationCode rather than r, so two spellings of r that give the same code
        // count as equal.
        Assert.Equal(expected.RepresentationCode, actual.RepresentationCode);
        Assert.Equal(expected.msg, actual.msg);
    }

    [Fact]
    public void GameToJsonReadsBackInAComplementRepresentation()
    {
        Game g = Sample("16C");
        Game back = Game.FromJson(g.ToJson());
        AssertSameTask(g, back);
        Assert.Equal(g.sol, back.sol);
    }

    [Fact]
    public void SerializeReadsBackInBothShareFormatsFromJsonUrlOrBareG()
    {
        Game g = Sample();
        string json = GameRecordIo.Serialize(g, GameSaveKind.WithSolution, null, g.msg, GameShareFormat.Classic);
        string url = GameRecordIo.Serialize(g, GameSaveKind.WithSolution, null, g.msg, GameShareFormat.Base64Url);
        Assert.StartsWith("{", json);
        Assert.StartsWith("https://", url);
        // The bare g value cut out of the link must load as well as the full link.
        string bareG = GameShareCodec.ExtractGParam(url);
        foreach (string raw in new[] { json, url, bareG })
        {
            Assert.True(GameRecordIo.TryDeserialize(raw, out Game back, out string error), error);
            AssertSameTask(g, back);
            Assert.Equal(g.sol, back.sol);
        }
    }

    [Fact]
    public void StateSaveKeepsStateAndLoadKindStrips()
    {
        Game g = Sample();
        int[][] st = { new[] { 1, 0, -4 } };
        string json = GameRecordIo.Serialize(g, GameSaveKind.WithState, st, null, GameShareFormat.Base64Url);
        Assert.True(GameRecordIo.TryDeserialize(json, out Game back, out _));
        Assert.Equal(st, back.st);
        Assert.Null(back.sol);
        // A WithState save writes st but no sol, and that combination reads back as WithState.
        Assert.Equal(GameSaveKind.WithState, GameSaveKindSupport.InferPreferredKind(back));

        back.ApplyLoadSaveKind(GameSaveKind.TaskOnly);
        Assert.Null(back.st);
        Game withSol = Game.FromJson(Sample().ToJson());
        withSol.st = st;
        // WithSolution drops st but keeps sol, while TaskOnly above dropped st too.
        withSol.ApplyLoadSaveKind(GameSaveKind.WithSolution);
        Assert.Null(withSol.st);
        Assert.NotNull(withSol.sol);
    }

    [Theory]
    [InlineData("https://games.example/play?g=@@@")]
    [InlineData("{\"t\":[[1,2]]")]
    [InlineData("{\"s\":[]}")]
    public void MalformedCodeGivesErrorText(string raw)
    {
        Assert.False(GameRecordIo.TryDeserialize(raw, out Game game, out string error));
        Assert.Null(game);
        Assert.Equal("The clipboard holds no game.", error);
    }

    [Fact]
    public void GameIdDependsOnTaskOnly()
    {
        Game a = Sample();
        Game b = Sample();
        b.sol = null;
        b.msg = "other";
        // Removing sol and changing msg leave the id unchanged, while the edit to s below changes
        // it.
        Assert.Equal(GamePayload.ComputeGameId(a), GamePayload.ComputeGameId(b));
        b.s[0][2] = 5;
        Assert.NotEqual(GamePayload.ComputeGameId(a), GamePayload.ComputeGameId(b));
    }
}
