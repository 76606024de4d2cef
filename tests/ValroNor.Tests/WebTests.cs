/*
 * Tests the web features without a network: which hosts the mini browser and recipes accept, how
 * the built-in translate and spell recipes split long text, and how a spelling answer marked up in
 * HTML becomes a list of fixes. BuiltIn feeds an entry of Recipes.Default through Recipe.Parse,
 * the same parser that reads any other recipe.
 */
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
        // A listed host over plain http is refused, and so is a host that only begins with a
        // listed name, so the whole https host must match.
        Assert.False(MiniBrowser.IsAllowed("http://search.naver.com/"));
        Assert.False(MiniBrowser.IsAllowed("https://search.naver.com.evil.com/"));
        Assert.False(MiniBrowser.IsAllowed(null));
    }

    [Fact]
    public void RecipeOutsideTheAllowedHostsIsRefused()
    {
        // evil.example.com is not an allowed host, so Parse throws instead of returning a recipe.
        var o = JsonNode.Parse("""{"source":"x","url":"https://evil.example.com/?q={text}","extract":{"selectors":["p"]}}""")!.AsObject();
        Assert.Throws<InvalidDataException>(() => Recipe.Parse("x", o));
    }

    [Fact]
    public void TranslateSplitsLongTextAtParagraphEndsLosingNothing()
    {
        var translate = BuiltIn("translate");
        // Forty paragraphs of over 200 characters each come to well over 8,000 characters.
        string big = string.Join("\n", Enumerable.Range(1, 40).Select(i => $"{i}번째 문단입니다. " + new string('가', 200)));
        var pieces = translate.Split(big);
        Assert.True(pieces.Count >= 2);
        // Both ceilings: the length, and the length once it travels in the address.
        Assert.All(pieces, p => Assert.True(p.Length <= translate.ChunkMax
                                            && Uri.EscapeDataString(p).Length <= translate.ChunkMaxEncoded));
        // Every piece but the last ends a paragraph.
        Assert.All(pieces.SkipLast(1), p => Assert.EndsWith("\n", p));
        // Joined back, the pieces equal the input exactly: no newline is dropped or added at a
        // cut.
        Assert.Equal(big, string.Concat(pieces));
    }

    [Fact]
    public void SpellSplitsAtSentenceEndsKeepingTheSpacesBetween()
    {
        var spell = BuiltIn("spell");
        // Each sentence ends in two spaces and a newline, and the join check below proves they are
        // not trimmed at the cuts.
        string text = string.Concat(Enumerable.Range(1, 30).Select(i => $"{i}번째 문장입니다.  \n"));
        var pieces = spell.Split(text);
        Assert.True(pieces.Count >= 2);
        Assert.Equal(text, string.Concat(pieces));
    }

    [Fact]
    public void SpellingResultGivesTheFixesAndAllOfThemGiveTheCorrectedText()
    {
        const string original = "아버지가방에들어가신다. 어의없는 일이 됬다.";
        // The speller's answer as WebEngine reads it off the page, marks and all.
        var (corrected, kinds) = WebJobs.ReadMarked(
            """<em class="green_text">아버지가 방에</em> 들어가신다. <em class="red_text">어이없는</em> 일이 <em class="red_text">됐다</em>.""");
        Assert.Equal("아버지가 방에 들어가신다. 어이없는 일이 됐다.", corrected);

        // The expected kinds pair green marks with 띄어쓰기 and red marks with 맞춤법.
        var fixes = WebJobs.Diff(original, corrected, kinds);
        Assert.Equal(3, fixes.Count);
        Assert.Equal(("아버지가방에들어가신다.", "띄어쓰기"), (fixes[0].Original, fixes[0].Kind));
        Assert.Equal(("어의없는", "어이없는", "맞춤법"), (fixes[1].Original, fixes[1].Suggestion, fixes[1].Kind));
        // A fix covers whole space-separated words, so the last one keeps its period.
        Assert.Equal("됐다.", fixes[2].Suggestion);
        // Applying every fix to the original must rebuild the corrected text.
        Assert.Equal(corrected, WebJobs.ApplyAll(original, fixes));
    }
}
