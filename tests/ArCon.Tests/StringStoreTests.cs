/*
 * Unit tests for StringStore, a path-keyed tree of strings: saving and loading, its JSON round
 * trip, and the depth guard on both input paths.
 */
using Assets.Scripts.Conf;

public class StringStoreTests
{
    [Fact]
    public void SavesLoadsAndRoundTripsThroughJson()
    {
        var store = new StringStore();
        store.Save("TetCreator/a/game1", "{\"t\":[]}");
        store.Save("TetCreator/b", "x");
        Assert.Equal("x", store.Load("TetCreator/b"));
        // Loading a folder path returns null.
        Assert.Null(store.Load("TetCreator/a"));

        StringStore back = StringStoreJson.FromJson(StringStoreJson.ToJson(store));
        // Doubled and trailing slashes in a path are tolerated after the round trip.
        Assert.Equal("{\"t\":[]}", back.Load("TetCreator//a/game1/"));
        Assert.True(back.Exists("TetCreator/b"));
    }

    [Fact]
    public void DepthGuardRefusesTooDeepTree()
    {
        var store = new StringStore();
        string deep = string.Join("/", System.Linq.Enumerable.Repeat("d", 40));
        // A 40-segment path is too deep, and Save throws.
        Assert.Throws<StringStoreLoadException>(() => store.Save(deep, "x"));

        // The JSON nests 30 folders, past the limit.
        string nested = "{\"Root\":" + string.Concat(System.Linq.Enumerable.Repeat("{\"Name\":\"d\",\"IsFolder\":true,\"Children\":[", 30))
            + string.Concat(System.Linq.Enumerable.Repeat("]}", 30)) + "}";
        var target = new StringStore();
        target.Save("keep", "1");
        Assert.False(StringStoreJson.TryPopulateFromJson(nested, target, out string error));
        Assert.NotNull(error);
        // The failed load leaves the target's existing contents as they were.
        Assert.Equal("1", target.Load("keep"));
    }
}
