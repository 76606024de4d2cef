/*
 * Runs a self-test of counting, text extraction, OCR and the file-action grid inside a WPF
 * Application. The test body is queued on the dispatcher and only starts once app.Run pumps
 * messages, so the awaited OCR and extraction calls resume there. Every result goes through Check,
 * which adds a PASS or FAIL line to the report and counts failures. The test writes sample files
 * and fixture copies into the output folder and produces outputs beside them. At the end it scans
 * the log text added during the run, writes report.txt and shuts the app down, and Run returns 0
 * only if nothing failed.
 */
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace ValroNor;

/// <summary>
/// Checks the character counting and the text extraction against sample files, draws the count windows,
/// and writes the results to report.txt in the given folder.
/// </summary>
internal static class CountTest
{
    /// <summary>
    /// folder receives every copy, output and the report; a null fixtures means the default sample
    /// folder. The result is read only after app.Run returns, so it reflects failures counted
    /// inside the dispatched lambda.
    /// </summary>
    public static int Run(string folder, string fixtures)
    {
        Directory.CreateDirectory(folder);
        // The default walks three folders up from the running binary's folder; the scan at 272
        // reads one level above this folder again.
        fixtures ??= Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "testdata", "web");
        var report = new System.Text.StringBuilder();
        int failures = 0;

        // Local function that captures failures and report. The log line carries only PASS or
        // FAIL, so descriptions that quote sample text stay out of the log that the last check
        // scans.
        void Check(bool ok, string what)
        {
            if (!ok) failures++;
            report.AppendLine($"{(ok ? "PASS" : "FAIL")} {what}");
            Log.Write($"count test: {(ok ? "PASS" : "FAIL")}");
        }

        // Log length before the run, or 0 if there is no log yet, so the final check reads only
        // what this run appended.
        var logStart = File.Exists(Log.FilePath) ? new FileInfo(Log.FilePath).Length : 0;
        // With OnExplicitShutdown, closing any window drawn during the test does not end the app;
        // only the Shutdown at 375 makes Run return.
        var app = new System.Windows.Application { ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown };
        // The async lambda runs as a fire-and-forget Action, so every exception must be caught
        // inside it; the catch below turns one into a counted failure instead of losing it.
        app.Dispatcher.BeginInvoke(new Action(async () =>
        {
            try
            {
                // The numbers: same rules as Naver's character counter.
                foreach (var (text, chars, byteCount, ns, nsb) in new (string, int, int, int, int)[]
                {
                    ("가나다 abc", 7, 10, 6, 9),
                    ("가나다\nabc", 7, 10, 6, 9),
                    ("가나다\r\nabc", 7, 10, 6, 9),
                    ("한 줄\n\n두 줄  끝", 11, 16, 5, 10),
                    ("\t탭\t", 3, 4, 1, 2),
                    ("😀👍🏻", 6, 12, 6, 12),         // emoji count by their UTF-16 chars, 2 bytes each
                    ("é ñ ①ⓐ ¥ €", 10, 16, 6, 12),    // accents and wide punctuation count 2 bytes each
                    ("똠방각하 펲", 6, 11, 5, 10),     // Hangul, rare syllables included
                    ("ㄱㄴ ㅏ", 4, 7, 3, 6),           // loose jamo count as Hangul letters
                })
                {
                    // Each tuple is (text, chars, bytes, chars without spaces, bytes without
                    // spaces). For "가나다 abc": 7 chars, and 10 bytes from three Hangul at 2 each
                    // plus one space and three Latin at 1 each. Without the space that is 6 chars
                    // and 9 bytes.
                    var c = TextCount.Count(text);
                    // Expected values show that "\n" and "\r\n" each count as one character, like
                    // a space, and tabs count as whitespace at 1 byte. The description escapes
                    // control characters so each case stays on one report line.
                    Check(c.Chars == chars && c.Bytes == byteCount && c.CharsNoSpace == ns && c.BytesNoSpace == nsb,
                        $"same as Naver for 「{text.Replace("\r", "\\r").Replace("\n", "\\n").Replace("\t", "\\t")}」: " +
                        $"{c.Chars}/{c.Bytes}/{c.CharsNoSpace}/{c.BytesNoSpace}");
                }
                // The expectations treat lines as all lines including the blank one (4),
                // paragraphs as the non-empty lines (3), and words as space-separated pieces (7,
                // with "단어." as one word).
                var rest = TextCount.Count("첫 문단 두 단어.\n\n둘째 문단\n셋째");
                // Utf8Bytes is compared with the UTF-8 byte count without a BOM.
                Check(rest.Words == 7 && rest.Lines == 4 && rest.Paragraphs == 3
                      && rest.Utf8Bytes == new System.Text.UTF8Encoding(false).GetByteCount("첫 문단 두 단어.\n\n둘째 문단\n셋째"),
                    $"words {rest.Words}, lines {rest.Lines}, paragraphs {rest.Paragraphs}, UTF-8 {rest.Utf8Bytes}");
                // The expected values imply a 200-cell sheet where the opening indent takes a
                // cell: 199 characters fit on one sheet and 200 need two. Ten short paragraphs fit
                // on one sheet and an eleventh spills onto a second.
                Check(TextCount.Count(new string('가', 199)).ManuscriptPages == 1
                      && TextCount.Count(new string('가', 200)).ManuscriptPages == 2
                      && TextCount.Count(string.Join("\n", Enumerable.Repeat("짧은 문단", 10))).ManuscriptPages == 1
                      && TextCount.Count(string.Join("\n", Enumerable.Repeat("짧은 문단", 11))).ManuscriptPages == 2,
                    "원고지: 199자 1매, 200자(+들여쓰기) 2매, 짧은 문단 10개 1매·11개 2매");
                // Empty input must give zero characters, lines and pages, not one empty line or
                // page.
                Check(TextCount.Count("").Chars == 0 && TextCount.Count("").Lines == 0
                      && TextCount.Count("").ManuscriptPages == 0, "empty text: all zero");

                // Plain text files, in UTF-8 / CP949 (old Windows) / UTF-8 with BOM: all the same numbers.
                var sample = "퀵클릭 글자수 세기 시험입니다.\n둘째 줄: abc 123.";
                // The same sample is saved in two encodings, and the reader is expected to find
                // the same numbers in each.
                var utf8 = Path.Combine(folder, "메모 utf8.txt");
                var cp949 = Path.Combine(folder, "메모 cp949.txt");
                var bom = Path.Combine(folder, "notes.md");
                File.WriteAllText(utf8, sample, new UTF8Encoding(false));
                // Registration has to come before GetEncoding(949), which otherwise throws because
                // code page 949 is not built in.
                Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);   // .NET 8 does not have CP949 built in
                File.WriteAllBytes(cp949, Encoding.GetEncoding(949).GetBytes(sample));
                // The md file is written with a BOM. The check at 248 expects its character count
                // to equal the string length, so the BOM must not be counted.
                File.WriteAllText(bom, "# 제목\n\n본문 한 줄.", new UTF8Encoding(true));
                var fromUtf8 = CountWindow.Read(utf8).Counts;
                var fromCp949 = CountWindow.Read(cp949).Counts;
                // The UTF-8 and CP949 reads must give equal counts, and both must match counting
                // the string directly.
                Check(fromUtf8 != null && fromCp949 != null && fromUtf8 == fromCp949
                      && fromUtf8 == TextCount.Count(sample),
                    "txt in UTF-8 and in CP949 (old Windows) give the same numbers");
                var withBom = CountWindow.Read(bom).Counts;
                Check(withBom?.Chars == "# 제목\n\n본문 한 줄.".Length, "md with BOM: the BOM is not counted");

                // The real formats.
                string Fixture(string name) { var p = Path.Combine(folder, name); File.Copy(Path.Combine(fixtures, name), p, true); return p; }
                // Fixture copies each sample into the output folder, overwriting any earlier copy,
                // so outputs land beside the copy and the fixtures themselves are never touched.
                var hwp = Fixture("labor-contract-standard.hwp");
                var docx = Fixture("meeting-en.docx");
                var pdf = Fixture("notice-ko.pdf");
                var hwpx = Fixture("rhwp-2024.hwpx");
                var png = Fixture("sign-en.png");

                // The checks on real documents use loose bounds or single known values, not exact
                // full counts.
                var hwpCounts = CountWindow.Read(hwp).Counts;
                Check(hwpCounts != null && hwpCounts.Chars > 5000 && hwpCounts.CharsNoSpace < hwpCounts.Chars,
                    $"hwp: {hwpCounts?.Chars:N0} / {hwpCounts?.CharsNoSpace:N0} chars, 원고지 약 {hwpCounts?.ManuscriptPages}매");
                var docxCounts = CountWindow.Read(docx).Counts;
                Check(docxCounts?.Words == 13, $"docx: {docxCounts?.Chars} chars, {docxCounts?.Words} words");
                var pdfCounts = CountWindow.Read(pdf).Counts;
                Check(pdfCounts != null && pdfCounts.Paragraphs == 3,
                    $"pdf (2 pages): {pdfCounts?.Chars} chars, {pdfCounts?.Paragraphs} paragraphs");
                var hwpxCounts = CountWindow.Read(hwpx).Counts;
                Check(hwpxCounts != null && hwpxCounts.CharsNoSpace >= 17, $"hwpx: {hwpxCounts?.CharsNoSpace} chars without spaces");
                // Read returns the counts and a reason. For a picture the counts must be null and
                // the reason must mention a picture.
                var (pic, picWhy) = CountWindow.Read(png);
                Check(pic == null && picWhy.Contains("사진"), "a picture: no numbers, says it is a picture");

                var scan = Path.Combine(folder, "scan.pdf");
                // A PDF from the parent of the fixture folder stands for a scan with no text
                // layer. It is reused at 346 as the blank PDF.
                File.Copy(Path.Combine(fixtures, "..", "restricted-rc4.pdf"), scan, true);   // a PDF with no text
                var (none, noneWhy) = CountWindow.Read(scan);
                Check(none == null && noneWhy.Contains("스캔"), $"a PDF without text: 「{noneWhy}」");

                // Each case asks whether the "more" grid offers counting: single documents, PDFs
                // mixed with other documents or repeated, and a picture, which must not be
                // offered.
                Check(OffersCount(new[] { docx }) && OffersCount(new[] { hwp }) && OffersCount(new[] { utf8 })
                      && OffersCount(new[] { pdf }) && OffersCount(new[] { pdf, docx }) && OffersCount(new[] { pdf, pdf })
                      && OffersCount(new[] { docx, hwp, utf8 })
                      && !OffersCount(new[] { png }),
                    "9칸 더보기 글자수 세기: docx, hwp, txt, PDF, several documents (PDF mixed with docx too), not pictures");

                // OCR: offline (Windows' own recogniser), so it does not break.
                Check(ValroNor.Ocr.Available, "Windows OCR is there (Korean)");
                var scanKo = Fixture("scan-ko.pdf");
                var signKo = Fixture("sign-ko.png");
                // The stopwatch times only the report text; no time limit is checked.
                var sw = Stopwatch.StartNew();
                var fromPicture = await ValroNor.Ocr.ReadAsync(signKo, null, System.Threading.CancellationToken.None);
                var readPicture = fromPicture.Contains("일요일") && fromPicture.Contains("초인종");
                Check(readPicture, $"OCR of a Korean picture in {sw.ElapsedMilliseconds} ms: {fromPicture.Replace("\n", " / ")}");

                sw.Restart();
                var fromPdf = await ValroNor.Ocr.ReadAsync(scanKo, null, System.Threading.CancellationToken.None);
                var readPdf = fromPdf.Contains("일요일") && fromPdf.Contains("Sunday");
                Check(readPdf, $"OCR of a 2-page scanned PDF in {sw.ElapsedMilliseconds} ms: {fromPdf.Replace("\n", " / ")}");

                // The scan and the picture have no text layer: plain counting cannot read them, OCR can.
                var (none2, why2) = CountWindow.Read(scanKo);
                // Results are expected in input order. The scan and the picture get the note
                // "OCR", while the docx, which needs no OCR, gets no note.
                var withOcr = await CountWindow.CountWithOcrAsync(new[] { scanKo, signKo, docx });
                Check(none2 == null && why2.Contains("스캔")
                      && withOcr.Take(2).All(r => r.Counts != null && r.Note == "OCR") && withOcr[2].Note == null
                      && withOcr[0].Counts!.CharsNoSpace > 30,
                    $"scan PDF and picture counted after 글자 읽어서 세기: {withOcr[0].Counts?.CharsNoSpace} and " +
                    $"{withOcr[1].Counts?.CharsNoSpace} chars without spaces; the docx left as it was");

                // --- 9칸 더보기 · 글자 추출: a txt named like the file, beside it, never overwriting. ---
                foreach (var p in Directory.GetFiles(folder, "*(글자)*")) File.Delete(p);
                var cancel = System.Threading.CancellationToken.None;

                // The hash is taken before extraction and compared after it to show the source PDF
                // is left byte for byte unchanged.
                var pdfHash = Sha(pdf);
                var extracted = await TextExtract.RunAsync(new[] { pdf }, null, cancel);
                var txtPath = Path.Combine(folder, "notice-ko (글자).txt");
                var bytes = File.Exists(txtPath) ? File.ReadAllBytes(txtPath) : Array.Empty<byte>();
                var saved = File.Exists(txtPath) ? File.ReadAllText(txtPath) : "";
                // 0xEF is the first byte of the UTF-8 BOM. Together with "\r\n" in the text, this
                // checks the saved txt is UTF-8 with BOM and CRLF line ends.
                Check(Path.GetFullPath(extracted.SavedPath) == Path.GetFullPath(txtPath)
                      && saved.Contains("대출 기간은 2주입니다.") && extracted.Source.Contains("PDF에 든 글자")
                      && bytes.Length > 3 && bytes[0] == 0xEF && saved.Contains("\r\n") && Sha(pdf) == pdfHash,
                    "PDF with letters → 「notice-ko (글자).txt」, read as is (no OCR), UTF-8 BOM + CRLF, original unchanged");

                // A second run on the same PDF must add " (1)" to the name rather than overwrite,
                // the same numbering pattern as Converter.UniquePath.
                var second = await TextExtract.RunAsync(new[] { pdf }, null, cancel);
                Check(Path.GetFileName(second.SavedPath) == "notice-ko (글자) (1).txt", "a second run never overwrites: 「notice-ko (글자) (1).txt」");

                var mixed = Fixture("mixed-ko.pdf");
                // The mixed PDF has a text page and a scanned page. The result must hold both and
                // its note must name the one page without text.
                var extractedMixed = await TextExtract.RunAsync(new[] { mixed }, null, cancel);
                Check(extractedMixed.Text.Contains("대출 기간은 2주입니다.") && extractedMixed.Text.Contains("일요일")
                      && extractedMixed.Note.Contains("글자 없는 1쪽") && extractedMixed.Source.Contains("PDF 글자 + Windows"),
                    "mixed PDF: page 1 as is, page 2 (scan) by OCR — " + extractedMixed.Text.Replace("\n", " / "));

                var extractedScan = await TextExtract.RunAsync(new[] { scanKo }, null, cancel);
                Check(extractedScan.Text.Contains("초인종") && extractedScan.Text.Contains("Sunday"),
                    "scanned PDF: all pages by OCR");

                // Several pictures: one txt per picture, the copy read joined in name order, with a heading for each.
                var signEn = Fixture("sign-en.png");
                var progressSeen = new List<string>();
                // progressSeen.Add is the progress callback. The sign-en heading must come before
                // sign-ko although sign-ko is passed first, so joining follows name order, not
                // input order.
                var both = await TextExtract.RunAsync(new[] { signKo, signEn }, progressSeen.Add, cancel);
                Check(File.Exists(Path.Combine(folder, "sign-ko (글자).txt")) && File.Exists(Path.Combine(folder, "sign-en (글자).txt"))
                      && both.Text.IndexOf("── sign-en.png ──") >= 0
                      && both.Text.IndexOf("── sign-en.png ──") < both.Text.IndexOf("── sign-ko.png ──")
                      && both.Text.Contains("영업시간")
                      && both.Title == "사진 글자 추출" && progressSeen.Count > 0,
                    $"two pictures: a txt beside each, copy text joined in name order with headings ({progressSeen.Count} progress lines)");

                // Draws the result card for the mixed extraction into the output folder.
                ResultCard.RenderTo(extractedMixed, Path.Combine(folder, "card-extract.png"));
                // A PDF with no text and nothing OCR can read must throw UserMessageException. No
                // temporary ".valronor-*" file may be left behind.
                var blank = false; try { await TextExtract.RunAsync(new[] { scan }, null, cancel); }
                catch (UserMessageException ex) { blank = ex.Message.Contains("찾지 못"); }
                // A blank PDF must fail with a user message saying nothing was found, and leave no
                // ".valronor-*" temporary file behind.
                Check(blank && !Directory.GetFiles(folder, ".valronor-*").Any(),
                    "a blank PDF: says no letters found, leaves no file behind");

                Check(Offers(ActionKind.ExtractText, new[] { pdf })
                      && Offers(ActionKind.ExtractText, new[] { pdf, mixed })
                      && Offers(ActionKind.ExtractText, new[] { signKo })
                      && Offers(ActionKind.ExtractText, new[] { signKo, signEn })
                      && !Offers(ActionKind.ExtractText, new[] { docx }),
                    "9칸 더보기 글자 추출: PDF (one or several), pictures (one or several), not docx");

                // Draws the count window twice into PNG files, once for pasted text and once for a
                // file list that includes a picture; only the second file's existence is checked.
                CountWindow.RenderTo("오늘은 퀵클릭으로 글자수를 셉니다.\n공백 포함, 공백 제외, 바이트까지 한 번에 나옵니다.",
                    null, Path.Combine(folder, "count-text.png"));
                CountWindow.RenderTo(null, new[] { hwp, docx, pdf, utf8, png }, Path.Combine(folder, "count-files.png"));
                Check(File.Exists(Path.Combine(folder, "count-files.png")), "windows drawn: count-text.png, count-files.png");

                // FileShare.ReadWrite lets Log.Write keep appending while this stream is open,
                // which happens when the Check inside this block logs its result.
                using (var log = new FileStream(Log.FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    // Math.Min keeps the start inside the file in case the log is now shorter than
                    // when the run began.
                    log.Position = Math.Min(logStart, log.Length);
                    var added = new StreamReader(log, Encoding.UTF8).ReadToEnd();
                    // The log added during this run must hold no sample file name or sample text.
                    Check(!added.Contains("메모") && !added.Contains("labor") && !added.Contains("퀵클릭 글자수"),
                        "log has no file name or text");
                }
            }
            catch (Exception ex) { failures++; report.AppendLine($"FAIL unexpected: {ex}"); }

            // These lines come after the catch, so the report is written and the app shut down
            // even after an unexpected exception.
            report.AppendLine(failures == 0 ? "ALL PASSED" : $"{failures} FAILED");
            File.WriteAllText(Path.Combine(folder, "report.txt"), report.ToString(), Encoding.UTF8);
            app.Shutdown();
        }));
        // Run blocks here until the Shutdown at 375, so failures is final when it is read below.
        app.Run();
        return failures == 0 ? 0 : 1;
    }

    /// <summary>Does the 9-cell "more" grid offer character counting for these files?</summary>
    internal static bool OffersCount(string[] files) =>
        FileActions.GridFor(files)[FileActions.DownRight].Bag.Any(c => c?.Option?.Kind == ActionKind.CountText);

    /// <summary>
    /// SHA-256 of the whole file as uppercase hex. The file is read into memory at once.
    /// </summary>
    internal static string Sha(string file) =>
        Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(file)));

    /// <summary>Does the 9-cell "more" grid offer this action for these files?</summary>
    internal static bool Offers(ActionKind kind, string[] files) =>
        FileActions.GridFor(files)[FileActions.DownRight].Bag.Any(c => c?.Option?.Kind == kind);
}
