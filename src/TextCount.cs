using System.Text;

namespace ValroNor;

/// <summary>
/// Counts characters the way Naver's character counter does, which is the count Korean users
/// compare against: a line break is one character, and anything outside ASCII takes 2 bytes.
/// </summary>
internal static class TextCount
{
    /// <summary>A manuscript sheet (원고지) has 20 cells a row and 10 rows a page.</summary>
    private const int SheetColumns = 20, SheetRows = 10;

    public static Counts Count(string text)
    {
        // Text pasted from Windows ends lines with CRLF; it must count the same as LF.
        var t = text.Replace("\r\n", "\n");

        int bytes = 0, charsNoSpace = 0, bytesNoSpace = 0;
        // UTF-16 units, not letters: an emoji made of a surrogate pair counts as 2 characters and
        // 4 bytes, as Naver counts it.
        foreach (var c in t)
        {
            int b = c < 0x80 ? 1 : 2;
            bytes += b;
            if (char.IsWhiteSpace(c)) continue;
            charsNoSpace++;
            bytesNoSpace += b;
        }

        var lines = t.Length == 0 ? Array.Empty<string>() : t.Split('\n');
        var paragraphs = lines.Where(l => !string.IsNullOrWhiteSpace(l)).ToList();
        // Each paragraph starts on a new row with one indent cell, so it takes
        // ceil((1 + length) / 20) rows; blank lines take none.
        int rows = paragraphs.Sum(p => (1 + p.Length + SheetColumns - 1) / SheetColumns);

        return new Counts(
            Chars: t.Length,
            Bytes: bytes,
            CharsNoSpace: charsNoSpace,
            BytesNoSpace: bytesNoSpace,
            Words: t.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length,
            Lines: lines.Length,
            Paragraphs: paragraphs.Count,
            Utf8Bytes: Encoding.UTF8.GetByteCount(t),
            ManuscriptPages: (rows + SheetRows - 1) / SheetRows);
    }
}
