using System.IO;
using System.Text;

namespace ValroNor;

/// <summary>
/// Copies the text out of PDFs and photos and saves it as a text file next to each original.
/// PDFs read their own recorded text; anything still blank, and every photo, is read by OCR.
/// </summary>
internal static class TextExtract
{
    public static bool CanExtract(string path) => File.Exists(path) && Ocr.CanRead(path);

    /// <summary>
    /// Every file in order; one message at the end, even across kinds of file. A file
    /// that can't be read is reported but never stops the ones already done. Saves a
    /// 「(글자).txt」 next to each original.
    /// </summary>
    public static async Task<WebResult> RunAsync(string[] files, Action<string>? progress,
        CancellationToken ct)
    {
        string[] ordered = PdfTools.InNameOrder(files);
        var parts = new List<(string FileName, string Text)>();
        var saved = new List<string>();
        var problems = new List<string>();
        int ocrPages = 0, pages = 0;

        foreach (var (file, nth) in ordered.Select((f, k) => (f, k)))
        {
            // Cancellation is checked only between files, and it is rethrown rather than reported,
            // so the whole run stops.
            ct.ThrowIfCancellationRequested();
            string name = Path.GetFileName(file);
            string where = ordered.Length > 1 ? $"「{name}」 ({nth + 1}/{ordered.Length}) " : $"「{name}」 ";
            try
            {
                // The page counter is 1-based and capped at the total.
                var (text, ocr, pageCount) = await Ocr.ExtractAsync(file, true,
                    (i, all) => progress?.Invoke(all > 1 ? $"{where}글자 읽는 중… {Math.Min(i + 1, all)}/{all}쪽"
                        : $"{where}글자 읽는 중…"), ct);
                ocrPages += ocr; pages += pageCount;

                // Whitespace-only output counts as a problem and writes no file.
                if (text.Trim().Length == 0)
                {
                    problems.Add(name + ": 읽을 글자를 찾지 못했습니다");
                    continue;
                }

                // Saved as text (CRLF + UTF-8 so Windows apps show the line breaks, 한국어 right).
                string outPath = Converter.UniquePath(Path.Combine(Path.GetDirectoryName(file)!,
                    Path.GetFileNameWithoutExtension(file) + " (글자).txt"));
                // Written under a temporary name in the same folder first, so a half-written file
                // never carries the final name.
                string temp = Path.Combine(Path.GetDirectoryName(file)!, ".valronor-" + Guid.NewGuid().ToString("N")[..8] + ".txt");
                // Newlines collapse to "\n" first, so an existing "\r\n" ends as "\r\n" rather
                // than "\r\r\n".
                try
                {
                    await File.WriteAllTextAsync(temp, text.Replace("\r\n", "\n").Replace("\n", "\r\n"),
                        new UTF8Encoding(true), ct);
                    File.Move(temp, Converter.UniquePath(outPath));
                }
                catch { File.Delete(temp); throw; }   // a cancelled or failed write leaves nothing behind
                saved.Add(outPath);
                parts.Add((name, text.Trim()));
            }
            catch (UserMessageException e) { problems.Add(name + ": " + e.Message.TrimEnd('.')); }
            catch (OperationCanceledException) { throw; }
            catch (Exception e) { Log.Write("extract failed: " + e.GetType().Name); problems.Add(name + ": 글자를 읽지 못했습니다"); }
        }
        Log.Write($"extract: {saved.Count}/{ordered.Length} files, {pages} pages, {ocrPages} by OCR");

        // With nothing saved the run fails. A single problem is shown without its "name: " prefix.
        if (saved.Count == 0)
            throw new UserMessageException(problems.Count == 1
                ? problems[0].Split(": ", 2)[1] + "."
                : "글자를 뽑지 못했습니다.\n" + string.Join("\n", problems));

        // A single file's text goes out without a name header.
        string combined = parts.Count == 1 ? parts[0].Text
            : string.Join("\n\n", parts.Select(p => $"── {p.FileName} ──\n{p.Text}"));

        var msg = new StringBuilder(saved.Count == 1 ? $"「{Path.GetFileName(saved[0])}」(으)로 저장했습니다."
            : $"파일마다 「이름 (글자).txt」 {saved.Count}개를 원본 옆에 저장했습니다. 복사는 모두 합쳐서 합니다.");
        // pages > ocrPages means some pages had their own text, so the note counts only the OCR
        // pages.
        if (ocrPages > 0)
            msg.Append(pages > ocrPages ? $" 글자 없는 {ocrPages}쪽은 글자 읽기(OCR)로 읽어 실제와 조금 다를 수 있습니다."
                : " 글자 읽기(OCR)로 읽어 실제와 조금 다를 수 있습니다.");
        if (problems.Count > 0) msg.Append(" 못 읽은 파일: " + string.Join(", ", problems));
        string service = ordered.All(f => Path.GetExtension(f).Equals(".pdf", StringComparison.OrdinalIgnoreCase))
            ? "PDF 글자 추출"
            : ordered.Any(f => Path.GetExtension(f).Equals(".pdf", StringComparison.OrdinalIgnoreCase))
            ? "글자 추출" : "사진 글자 추출";
        string origin = ocrPages == 0 ? "이 PC (PDF에 든 글자)"
            : pages > ocrPages ? "이 PC (PDF 글자 + Windows 글자 읽기)" : "이 PC (Windows 글자 읽기)";
        // saved[0] always exists here because an empty list threw above.
        return new WebResult(service, origin, "", combined, null, null, msg.ToString(), saved[0], null);
    }
}
