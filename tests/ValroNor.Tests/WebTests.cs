using System.Text.Json.Nodes;

namespace ValroNor.Tests;

public class WebTests
{
    // The built-in catalogue, read through the program's own parser, with no network.
    private static Recipe BuiltIn(string id)
        => Recipe.Parse(id, JsonNode.Parse(Recipes.Default)!["recipes"]![id]!.AsObject());

    [Fact]
    public void MiniBrowserOpensOnlyListedHttpsHosts()
    {
        Assert.True(MiniBrowser.IsAllowed("https://search.naver.com/search.naver?query=x"));
        Assert.True(MiniBrowser.IsAllowed("https://fast.com/ko/"));
        Assert.True(MiniBrowser.IsAllowed("https://SEARCH.Naver.com/"));
        Assert.False(MiniBrowser.IsAllowed("https://evil.com/"));
        Assert.False(MiniBrowser.IsAllowed("http://search.naver.com/"));
        Assert.False(MiniBrowser.IsAllowed("https://search.naver.com.evil.com/"));
        Assert.False(MiniBrowser.IsAllowed(null));
    }

    [Fact]
    public void RecipeOutsideTheAllowedHostsIsRefused()
    {
        var o = JsonNode.Parse("""{"source":"x","url":"https://evil.example.com/?q={text}","extract":{"selectors":["p"]}}""")!.AsObject();
        Assert.Throws<InvalidDataException>(() => Recipe.Parse("x", o));
    }

    [Fact]
    public void TranslateSplitsLongTextAtParagraphEndsLosingNothing()
    {
        var translate = BuiltIn("translate");
        string big = string.Join("\n", Enumerable.Range(1, 40).Select(i => $"{i}번째 문단입니다. " + new string('가', 200)));
        var pieces = translate.Split(big);
        Assert.True(pieces.Count >= 2);
        // Both ceilings: the length, and the length once it travels in the address.
        Assert.All(pieces, p => Assert.True(p.Length <= translate.ChunkMax
                                            && Uri.EscapeDataString(p).Length <= translate.ChunkMaxEncoded));
        // Every piece but the last ends a paragraph.
        Assert.All(pieces.SkipLast(1), p => Assert.EndsWith("\n", p));
        Assert.Equal(big, string.Concat(pieces));
    }
}
