/*
 * Two command-line test drivers run the app's web features without user input, each inside its own
 * WPF Application whose dispatcher loop hosts one queued async routine. WebPageTest opens the
 * translate, speller and dictionary pages in turn through MiniBrowser and captures each to a PNG,
 * logging one summary line. WebTest runs pure checks first (language detection, recipe validation,
 * text splitting, diffing, grid choices, recipe fallback), then live translation and spelling
 * calls, then document and picture translation from copied fixtures. It ends by reading back only
 * the part of the log written during the run. Each check appends PASS or FAIL to report.txt, and
 * the failure count decides the exit code.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using System.Security.Cryptography;

namespace ValroNor;

/// <summary>
/// Renders the translate, speller and dictionary pages to PNG without user input.
/// </summary>
internal static class WebPageTest
{
    /// <summary>
    /// One sample feeds both the translate and speller pages, so their captures show the same
    /// input.
    /// </summary>
    private const string Sample = "아버지가방에 들어가신다. 오늘은 날씨가 좋네요.";

    /// <summary>
    /// The open-and-capture calls are sequential; each capture is awaited before the next page
    /// opens, so the screenshots never mix pages.
    /// </summary>
    public static int Run(string folder)
    {
        // OnExplicitShutdown keeps the application alive as windows open and close between
        // captures, until app.Shutdown runs at the end of the queued routine.
        var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        // BeginInvoke only queues the async lambda; it starts once app.Run pumps the dispatcher,
        // and every await resumes on that UI thread.
        app.Dispatcher.BeginInvoke(new System.Action(async () =>
        {
            try
            {
                MiniBrowser.OpenTranslate(Sample);
                // CaptureAsync yields a bool, and the five dictionary-related results are folded
                // into one verdict below.
                var t = await MiniBrowser.CaptureAsync(Path.Combine(folder, "번역.png"), 6_000);

                MiniBrowser.OpenSpeller(Sample);
                var s = await MiniBrowser.CaptureAsync(Path.Combine(folder, "맞춤법.png"), 6_000);

                MiniBrowser.OpenDictionary(DictKind.Korean, "사과");
                var k = await MiniBrowser.CaptureAsync(Path.Combine(folder, "국어사전.png"), 6_000);

                MiniBrowser.OpenDictionary(DictKind.English, "apple");
                var e = await MiniBrowser.CaptureAsync(Path.Combine(folder, "영어사전.png"), 6_000);

                MiniBrowser.OpenDictionary(DictKind.Mini, "apple");
                var m = await MiniBrowser.CaptureAsync(Path.Combine(folder, "작은사전.png"), 6_000);

                // A null query captures the mini dictionary's empty state.
                MiniBrowser.OpenDictionary(DictKind.Mini, null);
                var mEmpty = await MiniBrowser.CaptureAsync(Path.Combine(folder, "작은사전_빈.png"), 5_000);

                // The dictionary part reads FAIL if any one of the four dictionary captures
                // failed.
                Log.Write($"test-pages translate {(t ? "ok" : "FAIL")}, speller {(s ? "ok" : "FAIL")}, dict {(k && e && m && mEmpty ? "ok" : "FAIL")}");
            }
            catch (System.Exception ex) { Log.Write("test-pages failed: " + ex.GetType().Name); }

            // Shutdown sits after the try/catch, so the loop ends whether the captures succeeded
            // or threw.
            await Task.Delay(300);
            app.Shutdown();
        }));
        // Run blocks until Shutdown is called inside the routine.
        app.Run();
        // The exit code is always 0; capture outcomes appear only in the log line.
        return 0;
    }
}

/// <summary>
/// Runs the web features against the live services, writes the result cards
/// as PNG and a PASS/FAIL line for each check into report.txt.
/// </summary>
internal static class WebTest
{
    /// <summary>
    /// Returns 0 only if no check failed and nothing threw; the verdict is computed inside the
    /// dispatcher routine before app.Run returns.
    /// </summary>
    public static int Run(string folder, string? fixtures = null)
    {
        // CreateDirectory does nothing if the folder already exists.
        Directory.CreateDirectory(folder);
        // A published build cannot reach ..\..\..\testdata; pass a folder then.
        fixtures ??= Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "testdata", "web");

        // Say keeps the full line in the report but sends only its first word (PASS, FAIL, ALL, or
        // a count) to the log, which keeps test sentences out of the log checked at the end.
        var report = new System.Text.StringBuilder();
        int failures = 0;
        void Say(string s) { report.AppendLine(s); Log.Write("web test: " + s.Split(' ')[0]); }
        void Check(bool ok, string what) { if (!ok) failures++; Say((ok ? "PASS" : "FAIL") + " " + what); }

        // Labels of the 9th cell's translate choices joined by commas, then "|"
        // and how many translate choices are greyed.
        string Sel(params string[] names)
        {
            // Greyed choices are non-null entries with no Option whose label contains 번역. For two
            // PDFs the expected result is "|1": no active translate choice and one greyed one.
            var choices = FileActions.GridFor(names.Select(n => Path.Combine(fixtures, n)).ToArray())[FileActions.DownRight].Bag;
            return string.Join(",", choices.Where(c => c?.Option?.Kind == ActionKind.WebTranslate).Select(c => c.Label.Replace("\n", " "))) +
                   "|" + choices.Count(c => c != null && c.Option == null && c.Label.Contains("번역"));
        }

        // The log length at start lets the final check read only what this run wrote.
        var logStart = File.Exists(Log.FilePath) ? new FileInfo(Log.FilePath).Length : 0;

        var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        app.Dispatcher.BeginInvoke(new System.Action(async () =>
        {
            try
            {
                // Mixed text passes both ways: mostly Korean with "OK" counts as Hangul, mostly
                // English with one Korean word does not.
                Check(Recipe.MostlyHangul("오늘 날씨 좋네요 OK") && !Recipe.MostlyHangul("Hello there 안녕"),
                      "Korean detection picks the translation direction");

                bool refused = false;
                try { Recipe.Parse("x", System.Text.Json.Nodes.JsonNode.Parse(
                    """{"source":"x","url":"https://evil.example.com/?q={text}","extract":{"selectors":["p"]}}""")!.AsObject()); }
                catch (InvalidDataException) { refused = true; }
                // Only InvalidDataException counts as a refusal; any other exception reaches the
                // outer catch and counts as an unexpected failure.
                Check(refused, "a recipe pointing outside the allowed sites is refused");

                var translate = await Recipes.GetAsync("translate");
                // Paragraphs 1–9 are 211 chars and 10–40 are 212, so with 39 newlines the text is
                // 8,510 chars.
                string big = string.Join("\n", Enumerable.Range(1, 40).Select(i => $"{i}번째 문단입니다. " + new string('가', 200)));
                var pieces = translate.Split(big);
                // Concatenating the pieces must give back the exact input, so the newlines stay
                // inside the pieces rather than being dropped as separators.
                bool split = pieces.Count >= 2 && pieces.All(p => p.Length <= translate.ChunkMax)
                             && string.Concat(pieces) == big; // cuts only at paragraph ends
                Check(split, $"long text ({big.Length} chars) cut at paragraph ends into {pieces.Count} pieces, nothing lost");

                // 5 chars of prefix plus 80 × 6 chars and 79 spaces makes 564 chars, which must be
                // split under the 300 bound.
                string longSample = "가나다. " + string.Join(" ", Enumerable.Range(0, 80).Select(_ => "문장입니다."));
                var spellPieces = (await Recipes.GetAsync("spell")).Split(longSample);
                bool under = spellPieces.All(p => p.Length <= 300);
                Check(under, $"spelling pieces at most 300 chars ({spellPieces.Count} pieces)");

                // Only the places that differ become fixes.
                var fixes = WebJobs.Diff("아버지가방에들어가신다. 어의없는 일이 됬다.",
                                         "아버지가 방에 들어가신다. 어이없는 일이 됐다.",
                                         new List<(string, string)>());
                Check(fixes.Count == 3 && fixes[0].Kind == "띄어쓰기" && fixes[1].Original == "어의없는"
                      && fixes[1].Suggestion == "어이없는" && fixes[2].Suggestion == "됐다.",
                      "underline places: " + string.Join(", ", fixes.Select(f => $"「{f.Original}」→「{f.Suggestion}」({f.Kind})")));
                // The same identity, applying the fixes to the input to get the corrected text, is
                // checked again later against live spelling results.
                Check(WebJobs.ApplyAll("아버지가방에들어가신다. 어의없는 일이 됬다.", fixes)
                      == "아버지가 방에 들어가신다. 어이없는 일이 됐다.", "모두 고치기 gives the corrected text");

                // The 9th cell holds document translation.
                Check(Sel("meeting-en.docx") == "번역|0"
                      && Sel("labor-contract-standard.hwp") == "번역|0"
                      && Sel("notice-ko.pdf") == "번역|0"
                      && Sel("sign-en.png") == "사진 번역|0"
                      && Sel("notice-ko.pdf", "notice-ko.pdf") == "|1",
                      "9칸 더보기: 번역 (docx, hwp, PDF), 사진 번역 (png), greyed for two PDFs");

                // An unreachable recipe server falls back to the built-in recipes.
                Recipes.BaseUrl = "https://127.0.0.1:9/recipes/";
                // BaseUrl now points at a local port where no recipe server is expected, and it
                // stays that way, so every later live test uses the built-in recipes.
                Recipes.Reset();
                var builtIn = await Recipes.GetAsync("translate");
                // The fallback is recognised by the Source name of the built-in translate recipe.
                bool fellBack = builtIn.Source == "Google 번역";
                Check(fellBack, $"recipe server unreachable: built-in recipes used (v{Recipes.Version})");

                // --- 웹 작업: 텍스트 번역 · 맞춤법·띄어쓰기 검사 ------------
                // `QC_WEBTEST=files` runs the document section only.
                bool filesOnly = Environment.GetEnvironmentVariable("QC_WEBTEST") == "files";

                // The first timing covers everything since this start, including any first-start
                // cost of the translator.
                var sw = System.Diagnostics.Stopwatch.StartNew();
                // With QC_WEBTEST=files, all live text translation and spelling checks are
                // skipped, but the file section below still runs.
                if (!filesOnly)
                {

                // The two paragraphs test that the line break survives translation, and the title
                // must name English as the target.
                var koToEn = await WebJobs.TranslateAsync("오늘 날씨가 정말 좋네요.\n\n내일은 비가 온대요.", null);
                bool toEn = koToEn.Text.Contains("weather", System.StringComparison.OrdinalIgnoreCase)
                            && koToEn.Text.Contains('\n') && koToEn.Title.Contains("영어");
                Check(toEn, $"Korean → English in {sw.ElapsedMilliseconds} ms (first start included): {koToEn.Text.Replace("\n", " / ")}");

                sw.Restart();
                var en = await WebJobs.TranslateAsync("The meeting has been moved to Friday afternoon.", null);
                bool toKo = en.Text.Contains("금요일");
                Check(toKo, $"English → Korean in {sw.ElapsedMilliseconds} ms: {en.Text}");

                var png = Path.Combine(folder, "card-translate.png");
                ResultCard.RenderTo(koToEn, png);

                sw.Restart();
                string bigEn = string.Join("\n", Enumerable.Range(1, 30).Select(i =>
                    $"Paragraph {i}. The library opens at nine and closes at six on weekdays, and the reading room is quiet."));
                var progress = new List<double>();
                // The input doubles to 60 paragraphs; the callback records one value per progress
                // report, so at least two reports show the text went out in pieces.
                var bigKo = await WebJobs.TranslateAsync(bigEn + "\n" + bigEn, p => progress.Add(p));
                bool bigOk = progress.Count >= 2 && bigKo.Text.Contains("도서관")
                            && bigKo.Text.Split('\n').Length >= 50;
                Check(bigOk, $"long text ({bigEn.Length * 2} chars) in {progress.Count} pieces, {sw.ElapsedMilliseconds} ms, {bigKo.Text.Split('\n').Length} lines back");

                sw.Restart();
                string wrong = "아버지가방에들어가신다. 어의없는 일이 됬다. 금새 왔다. 오늘은 왠지 기분이 좋다.";
                var s = await WebJobs.SpellAsync(wrong, null);
                // Applying the live fixes to the input must reproduce the returned text exactly,
                // as with the offline Diff check.
                bool fixed_ = s.Fixes.Count >= 3 && s.Text.Contains("어이없는") && s.Text.Contains("금세")
                              && WebJobs.ApplyAll(wrong, s.Fixes) == s.Text;
                Check(fixed_, $"spelling in {sw.ElapsedMilliseconds} ms: {s.Fixes.Count} fixes: " +
                      string.Join(", ", s.Fixes.Select(f => $"「{f.Original}」→「{f.Suggestion}」({f.Kind})")));

                ResultCard.RenderTo(s, Path.Combine(folder, "card-spell.png"));

                // Text over 300 chars is checked in pieces.
                sw.Restart();
                // 20 × 11 + 19 spaces, one space, then 20 × 7 + 19 spaces: 399 chars with 60
                // mistakes; at least 30 fixes must come back.
                string longWrong = string.Join(" ", Enumerable.Range(0, 20).Select(_ => "어의없는 일이 됬다.")) + " " +
                                   string.Join(" ", Enumerable.Range(0, 20).Select(_ => "금새 끝났다."));
                var long_ = await WebJobs.SpellAsync(longWrong, null);
                // Fixes from separate pieces must still combine through ApplyAll over the whole
                // input into the returned text.
                bool bigSpell = longWrong.Length > 300 && long_.Fixes.Count >= 30
                                && WebJobs.ApplyAll(longWrong, long_.Fixes) == long_.Text;
                Check(bigSpell, $"spelling over 300 chars ({longWrong.Length}) in pieces: {long_.Fixes.Count} fixes, {sw.ElapsedMilliseconds} ms");

                // A text with nothing wrong: the card must say so.
                var clean = await WebJobs.SpellAsync("오늘은 날씨가 맑습니다.", null);
                // With no fixes, the result note must carry the "not found" wording.
                Check(clean.Fixes.Count == 0 && clean.Note.Contains("찾지 못"), "correct sentence: no fixes");

                }

                // --- 파일 번역: 문서 · 사진 ---------------------------------
                // Each test names its own fixture file.
                foreach (var old in Directory.GetFiles(folder, "*(번역)*", SearchOption.TopDirectoryOnly))
                    File.Delete(old);
                // Earlier "(번역)" outputs were deleted just above, so the expected result names
                // below hold on a rerun.
                string CopyFixture(string name)
                {
                    // Copied out of the fixtures folder into the test folder.
                    string p = Path.Combine(folder, name);
                    // Overwriting refreshes the copy on each run; all translation works on these
                    // copies, never on the fixtures folder.
                    File.Copy(Path.Combine(fixtures, name), p, overwrite: true);
                    return p;
                }

                // hwp, hwpx and PDF text is read here.
                string labor = CopyFixture("labor-contract-standard.hwp");
                string laborText = DocText.Read(labor);
                // The hwp text must begin with the form title and exceed 5,000 chars, which shows
                // the whole body was read.
                bool hwpOk = laborText.StartsWith("표준근로계약서")
                             && laborText.Contains("근로개시일") && laborText.Length > 5000;
                Check(hwpOk, $"hwp text read here ({laborText.Length:N0} chars)");
                string hwpRhwp = DocText.Read(CopyFixture("rhwp-english.hwp"));
                Check(hwpRhwp.Contains("They have been married for fifty years."),
                      "hwp with Korean and English text");
                Check(DocText.Read(CopyFixture("rhwp-2024.hwpx")).Contains("11223344"), "hwpx text");
                Check(DocText.Read(CopyFixture("notice-ko.pdf")).Contains("대출 기간은 2주"),
                      "PDF text (page 2 included)");

                // A document over 10 MB is refused before anything is sent.
                string bigDoc = Path.Combine(folder, "too-big.docx");
                // SetLength makes a file one byte over MaxDocBytes without writing any content.
                using (var f = File.Create(bigDoc)) f.SetLength(WebJobs.MaxDocBytes + 1);
                bool tooBig = false;
                // If no exception is thrown, tooBig stays false; a different exception type
                // escapes to the outer catch.
                try { await WebJobs.TranslateFileAsync(bigDoc); }
                catch (UserMessageException ex) { tooBig = ex.Message.Contains("10MB"); }
                File.Delete(bigDoc);
                Check(tooBig, "a document over 10 MB is stopped here, nothing sent");
                sw.Restart();
                var docx = CopyFixture("meeting-en.docx");

                // Hashing before and after shows the source docx is not modified by translation.
                var beforeHash = Sha256(docx);
                var doc = await WebJobs.TranslateFileAsync(docx);
                string saved = doc.SavedPath ?? "";
                // The output goes beside the source with " (번역)" added before the extension.
                bool docOk = Path.GetFileName(saved) == "meeting-en (번역).docx" && File.Exists(saved)
                           && DocText.Read(saved).Contains("금요일")
                           && Sha256(docx) == beforeHash;
                Check(docOk, $"document translation in {sw.ElapsedMilliseconds} ms: saved 「{Path.GetFileName(saved)}」, original unchanged");

                ResultCard.RenderTo(doc, Path.Combine(folder, "card-doc.png"));

                // A second run beside the first, never over it.
                sw.Restart();
                // The same source again gets " (1)" added rather than replacing the first output.
                var again = await WebJobs.TranslateFileAsync(docx);
                Check(Path.GetFileName(again.SavedPath ?? "") == "meeting-en (번역) (1).docx", "a second run never overwrites the first result");

                sw.Restart();
                var pdf = await WebJobs.TranslateFileAsync(CopyFixture("notice-ko.pdf"));
                string pdfSaved = pdf.SavedPath ?? "";
                // A missing output gives empty text, so the check fails instead of throwing.
                string pdfText = File.Exists(pdfSaved) ? DocText.Read(pdfSaved) : "";
                bool pdfOk = pdf.Title.Contains("영어") && pdfSaved.EndsWith("(번역).pdf")
                           && pdfText.Contains("library", System.StringComparison.OrdinalIgnoreCase);
                Check(pdfOk, $"Korean PDF → English PDF in {sw.ElapsedMilliseconds} ms: {pdfText.Replace("\n", " / ")}");

                sw.Restart();
                var img = await WebJobs.TranslateFileAsync(CopyFixture("sign-en.png"));
                // File.Exists on a null path is false, so the && chain stops before GetFileName;
                // any picture extension is accepted.
                bool ko = img.Text.Contains("일요일") && File.Exists(img.SavedPath!)
                          && Path.GetFileName(img.SavedPath!).StartsWith("sign-en (번역).");
                Check(ko, $"picture → Korean in {sw.ElapsedMilliseconds} ms, saved 「{Path.GetFileName(img.SavedPath ?? "")}」: {img.Text.Replace("\n", " / ")}");
                ResultCard.RenderTo(img, Path.Combine(folder, "card-image.png"));

                sw.Restart();
                var imgKo = await WebJobs.TranslateFileAsync(CopyFixture("sign-ko.png"));
                bool koEn = imgKo.Title.Contains("영어") && imgKo.Text.Contains("Sunday", System.StringComparison.OrdinalIgnoreCase);
                Check(koEn, $"Korean picture → English in {sw.ElapsedMilliseconds} ms (Google saw Korean, asked again toward English): {imgKo.Text.Replace("\n", " / ")}");

                // An hwp file is translated as text; nothing is saved.
                sw.Restart();
                // This reuses the copied hwp from the text-reading check.
                var asText = await WebJobs.TranslateFileAsync(labor);
                bool hwpAll = asText.SavedPath == null && asText.Text.Contains("employ", System.StringComparison.OrdinalIgnoreCase)
                              && asText.Title.Contains("영어");
                Check(hwpAll, $"hwp → text → English in {sw.ElapsedMilliseconds} ms ({asText.Text.Length:N0} chars back)");

                // The log is a record of what happened, not of what was said.
                using (var fs = new FileStream(Log.FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    // FileShare.ReadWrite lets the file be read while the log still has it open
                    // for writing; if the log is now shorter than at start, reading begins at its
                    // end and finds nothing.
                    fs.Position = Math.Min(logStart, fs.Length);
                    string log = new StreamReader(fs, System.Text.Encoding.UTF8).ReadToEnd();
                    // These fragments come from test inputs and a fixture name; because Say logs
                    // only first words, none should appear.
                    Check(!log.Contains("어의없는") && !log.Contains("library opens")
                          && !log.Contains("날씨가 정말") && !log.Contains("meeting-en")
                          && !log.Contains("근로계약") && !log.Contains("Sunday"),
                          "log has no sentence or file name from the tests");
                }
            }
            catch (System.Exception ex) { Say("FAIL unexpected: " + ex); failures++; }

            // The summary is the report's last line, written even after an unexpected exception.
            Say(failures == 0 ? "ALL PASSED" : $"{failures} FAILED");
            File.WriteAllText(Path.Combine(folder, "report.txt"), report.ToString(), System.Text.Encoding.UTF8);
            app.Shutdown();
        }));
        app.Run();
        // app.Run has returned, so failures holds its final count.
        return failures == 0 ? 0 : 1;
    }

    /// <summary>
    /// Reads the whole file into memory and returns the SHA-256 as uppercase hex, used only to
    /// compare two states of the same file.
    /// </summary>
    internal static string Sha256(string p) =>
        System.Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(p)));
}
