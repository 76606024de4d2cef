using System.Text;

namespace ValroNor.Tests;

/// <summary>
/// The counting rules with the numbers CountTest.cs expects (Naver's counter), and a document
/// read the way the count window reads it.
/// </summary>
public class CountTests
{
    /// <summary>
    /// All four counts are compared as one tuple, so a failure shows every value.
    /// </summary>
    private static void AssertFour(string text, int chars, int bytes, int charsNoSpace, int bytesNoSpace)
    {
        var c = TextCount.Count(text);
        Assert.Equal((chars, bytes, charsNoSpace, bytesNoSpace), (c.Chars, c.Bytes, c.CharsNoSpace, c.BytesNoSpace));
    }

    [Theory]
    [InlineData("가나다 abc")]
    [InlineData("가나다\nabc")]
    [InlineData("가나다\r\nabc")]
    public void CrlfCountsTheSameAsLf(string text) => AssertFour(text, 7, 10, 6, 9);

    [Theory]
    [InlineData("한 줄\n\n두 줄  끝", 11, 16, 5, 10)]
    [InlineData("\t탭\t", 3, 4, 1, 2)]
    public void SpacesAndTabs(string text, int chars, int bytes, int ns, int nsb) => AssertFour(text, chars, bytes, ns, nsb);

    [Theory]
    [InlineData("😀👍🏻", 6, 12, 6, 12)]
    [InlineData("é ñ ①ⓐ ¥ €", 10, 16, 6, 12)]
    public void EmojiAndSymbols(string text, int chars, int bytes, int ns, int nsb) => AssertFour(text, chars, bytes, ns, nsb);

    [Theory]
    [InlineData("똠방각하 펲", 6, 11, 5, 10)]
    [InlineData("ㄱㄴ ㅏ", 4, 7, 3, 6)]
    public void HangulAndJamo(string text, int chars, int bytes, int ns, int nsb) => AssertFour(text, chars, bytes, ns, nsb);

    [Fact]
    public void WordsLinesParagraphsAndUtf8()
    {
        const string text = "첫 문단 두 단어.\n\n둘째 문단\n셋째";
        var c = TextCount.Count(text);
        // 4+2+1=7 words. The blank line adds a line but not a paragraph. Utf8Bytes is the true
        // UTF-8 size, unlike Bytes.
        Assert.Equal((7, 4, 3, new UTF8Encoding(false).GetByteCount(text)), (c.Words, c.Lines, c.Paragraphs, c.Utf8Bytes));
    }

    [Fact]
    public void ManuscriptPages()
    {
        // 200 cells a page with the paragraph indent taking one; each paragraph starts a new row.
        Assert.Equal(1, TextCount.Count(new string('가', 199)).ManuscriptPages);
        Assert.Equal(2, TextCount.Count(new string('가', 200)).ManuscriptPages);
        Assert.Equal(1, TextCount.Count(string.Join("\n", Enumerable.Repeat("짧은 문단", 10))).ManuscriptPages);
        Assert.Equal(2, TextCount.Count(string.Join("\n", Enumerable.Repeat("짧은 문단", 11))).ManuscriptPages);
    }

    [Fact]
    public void EmptyTextIsAllZero() => Assert.Equal(new Counts(0, 0, 0, 0, 0, 0, 0, 0, 0), TextCount.Count(""));

    [Fact]
    public void TextFileCountsTheSameInUtf8Cp949AndWithBom()
    {
        const string sample = "퀵클릭 글자수 세기 시험입니다.\n둘째 줄: abc 123.";
        // A fresh folder per run keeps parallel or leftover runs apart.
        string folder = Path.Combine(Path.GetTempPath(), "valronor-count-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        try
        {
            var utf8 = Path.Combine(folder, "메모 utf8.txt");
            var cp949 = Path.Combine(folder, "메모 cp949.txt");
            var bom = Path.Combine(folder, "notes.md");
            File.WriteAllText(utf8, sample, new UTF8Encoding(false));
            // GetEncoding(949) throws until the code-page provider is registered.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            File.WriteAllBytes(cp949, Encoding.GetEncoding(949).GetBytes(sample));
            File.WriteAllText(bom, sample, new UTF8Encoding(true));

            // The count window's Read: DocText.Read, then TextCount.Count.
            var expected = TextCount.Count(sample);
            Assert.Equal(expected, TextCount.Count(DocText.Read(utf8)));
            Assert.Equal(expected, TextCount.Count(DocText.Read(cp949)));
            Assert.Equal(expected, TextCount.Count(DocText.Read(bom)));
        }
        finally { Directory.Delete(folder, true); }
    }
}
