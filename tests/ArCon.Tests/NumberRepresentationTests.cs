/*
 * Checks number formats by code: format and parse round trips, filtering of typed text, and which
 * complement codes a set of values allows.
 */
using Assets.Scripts.Scenes.ArCon;

public class NumberRepresentationTests
{
    /// <summary>
    /// Each row is a round trip; in code 16C, -1 is written FF and parses back to -1.
    /// </summary>
    [Theory]
    [InlineData("10", -42, "-42")]
    [InlineData("16C", -1, "FF")]
    public void FormatsAndParsesBack(string code, int value, string text)
    {
        var spec = NumberRepresentation.Get(code);
        Assert.Equal(text, spec.Format(value));
        Assert.True(spec.TryParse(text, out int back));
        Assert.Equal(value, back);
    }

    [Fact]
    public void TypingKeepsAllowedDigitsAndCommitNormalises()
    {
        // With negatives allowed, only the leading minus survives, f becomes F and G drops out;
        // without them the minus goes too. A bare minus commits to empty, and 010 commits to 10.
        var hex = NumberRepresentation.Get("16");
        Assert.Equal("-1F", hex.SanitizeTyping("-1-fG", true));
        Assert.Equal("1F", hex.SanitizeTyping("-1f", false));
        Assert.Equal("", hex.CommitTyping("-", true));
        Assert.Equal("10", NumberRepresentation.Get("10").CommitTyping("010", false));
    }

    [Fact]
    public void ComplementCodesOnlyWhenValuesFitAndAllowed()
    {
        // -3 and 100 fit 16C, 300 does not fit 2C, and with the last flag set 10C is withheld even
        // for 1.
        var fits = NumberRepresentation.GetCodesCompatibleWith(new[] { -3, 100 }, "10", false);
        Assert.Contains("16C", fits);
        Assert.DoesNotContain("2C", NumberRepresentation.GetCodesCompatibleWith(new[] { 300 }, "10", false));
        Assert.DoesNotContain("10C", NumberRepresentation.GetCodesCompatibleWith(new[] { 1 }, "10", true));
        Assert.Equal("16", NumberRepresentation.ToStandardRadixCode("16C"));
    }
}
