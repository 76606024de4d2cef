namespace ValroNor;

/// <summary>
/// What <see cref="TextCount.Count"/> finds in a text. A record, so two texts that count the same
/// compare equal with ==.
/// </summary>
internal sealed record Counts(
    int Chars, int Bytes, int CharsNoSpace, int BytesNoSpace,
    int Words, int Lines, int Paragraphs, int Utf8Bytes, int ManuscriptPages);
