/*
 * Builds sample PDFs from generated JPEG pictures, runs each PDF action on them and writes one
 * PASS or FAIL line per check to report.txt. Run first resets a scratch folder, makes pictures
 * with Picture and wraps them into PDFs with Pdf, then hashes those sources so the end of the run
 * can prove they were never changed. Every action goes through the local Run wrapper, which
 * empties the shared notes list before each call. LastNote is therefore only meaningful right
 * after the call it describes, which works because C# evaluates Check's condition argument before
 * its message argument. Real PDFs passed in are first copied, and only the copies are used. Any
 * exception escaping the checks counts as one failure, and the report is still written.
 */
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ValroNor;

/// <summary>
/// Self-test for the PDF actions. It makes a few PDFs from generated pictures and runs every
/// operation on them, and on any real PDFs it is given. It writes what passed and what
/// failed to report.txt.
/// </summary>
internal static class PdfTest
{
    public static int Run(string folder, IEnumerable<string> real)
    {
        var report = new StringBuilder();
        int failures = 0;
        folder = Path.GetFullPath(folder);
        string work = Path.Combine(folder, "작업 폴더");
        // The scratch folder is wiped recursively on every run so that leftovers from an earlier
        // run cannot satisfy or break the checks for a missing cancelled folder and for no
        // temporary files.
        if (Directory.Exists(work)) Directory.Delete(work, true);
        Directory.CreateDirectory(work);

        var notes = new List<string>();

        void Line(string s) { report.AppendLine(s); Log.Write("pdf test: " + s); }
        // A failed check only bumps the counter and is logged; it never stops the run. The
        // description may be empty, as in the first grid check.
        void Check(bool ok, string what) { if (!ok) failures++; Line((ok ? "PASS" : "FAIL") + " " + what); }

        // ------------------------------------------------ fixtures, made from pictures

        string Picture(string name, int w, int h, int quality, bool noisy)
        {
            var pixels = new byte[w * h * 3];
            // The seed depends only on the size, so the same size always gives the same noise:
            // 3000x4200 seeds 3000*31+4200 = 97200.
            var rnd = new Random(w * 31 + h);
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int n = (y * w + x) * 3;
                    // The noise is 0..23, XORed into red and green, so noisy pictures are not
                    // smooth gradients. Blue wraps at 256 anyway through the byte cast.
                    int noise = noisy ? rnd.Next(24) : 0;
                    pixels[n] = (byte)((x * 255 / w) ^ noise);
                    pixels[n + 1] = (byte)((y * 255 / h) ^ noise);
                    pixels[n + 2] = (byte)(((x + y) % 256));
                }
            // Rgb24 has 3 bytes per pixel, so the stride is w*3, matching the buffer layout above.
            var bmp = BitmapSource.Create(w, h, 96, 96, PixelFormats.Rgb24, null, pixels, w * 3);
            var jpg = new JpegBitmapEncoder { QualityLevel = quality };
            jpg.Frames.Add(BitmapFrame.Create(bmp));
            string path = Path.Combine(work, name);
            using var o = File.Create(path);
            jpg.Save(o);
            return path;
        }

        // several pages need several pictures
        string Pdf(string name, string[] pics)
        {
            // Photos.MakePdf writes the PDF somewhere of its own choosing. The move gives it a
            // fixed name inside the scratch folder, and File.Move throws if that name already
            // exists.
            string made = Photos.MakePdf(pics, new Job());
            string path = Path.Combine(work, name);
            File.Move(made, path);
            return path;
        }

        try
        {
            // three small PDFs and one big noisy scan
            var a = Pdf("가 문서.pdf", [Picture("a1.jpg", 800, 1100, 90, false), Picture("a2.jpg", 800, 1100, 90, false), Picture("a3.jpg", 800, 1100, 90, false)]);
            var b = Pdf("10 나중.pdf", [Picture("b1.jpg", 1100, 800, 90, false), Picture("b2.jpg", 1100, 800, 90, false)]);
            var c = Pdf("2 먼저.pdf", [Picture("c1.jpg", 600, 600, 90, false)]);
            var big = Pdf("큰 스캔.pdf", [Picture("big.jpg", 3000, 4200, 97, true)]);

            // Maps each source path to its SHA-256, which is compared again after all actions have
            // run.
            var originals = new[] { a, b, c, big }.ToDictionary(f => f, Hash);

            static int Count(string pdf, string? pw = null)
            {
                // Opens with an optional password. A locked file opened without one throws
                // Pdfium.OpenException, which the lock checks depend on.
                using var d = Pdfium.Doc.Open(pdf, pw);
                return d.PageCount;
            }
            // Shadows the outer Run. It clears notes so LastNote only sees this call's messages,
            // and it returns null when the action declined to write anything.
            string Run(string op, string[] files, Job job, string? secret = null)
            {
                notes.Clear();
                return PdfTools.Run(op, files, job, secret, notes.Add);
            }
            string LastNote() => notes.LastOrDefault() ?? "";

            // -------------------------------------------------------------- which actions show for a PDF
            var grid = FileActions.GridFor([a]);
            Check(grid[FileActions.Right]?.Option?.Arg == "compress" && grid[FileActions.Up]?.Option?.Arg == "split"
                  && grid[FileActions.UpLeft]?.Option?.Arg == "jpg" && grid[FileActions.DownLeft]?.Option?.Arg == "lock"
                  && grid[FileActions.UpRight]?.Bag != null && grid[FileActions.Left]?.Option?.Kind == ActionKind.Open, "");
            var two = FileActions.GridFor([a, b]);
            // With two PDFs selected, the up slot switches from split to merge, and its label
            // starts with the count.
            Check(two[FileActions.Up]?.Option?.Arg == "merge" && two[FileActions.Up]!.Label.StartsWith("2개"), "two PDFs: ↑ 「2개 하나로 합치기」");

            // -------------------------------------------------------------- merge goes in file name order, becomes 첫장-외-N개
            var sw = Stopwatch.StartNew();
            // The files go in as a, b, c. The expected name starts with 「2 먼저」, so merge must put
            // 「2 …」 ahead of 「10 …」, which plain ordinal string order would not do.
            var merged = Run("merge", [a, b, c], Job());
            int mergedPages = Count(merged);
            string size;
            using (var d = Pdfium.Doc.Open(merged))
            {
                // Only the pixel size of page 0 is used. Picture c is the only square one, so a
                // square first page shows c came first.
                var (width, height, _, _) = d.Render(0, 72, 5000);
                size = $"{width}x{height}";
            }
            Check(mergedPages == 6 && Path.GetFileName(merged) == "2 먼저 외 2개 (합침).pdf" && size == "450x450",
                $"merge 3 → {Path.GetFileName(merged)} {mergedPages} pages, first page is 「2 먼저」 ({size}) in {sw.ElapsedMilliseconds} ms — {LastNote()}");
            // -------------------------------------------------------------- each page on its own
            var each = Run("split", [a], Job(pages: new PageChoice(PageMode.EachPage, [])));
            // Names are sorted so that index 0 is page one, which gets a two-digit suffix.
            var eachFiles = Directory.GetFiles(each).Select(Path.GetFileName).OrderBy(x => x!).ToArray();
            Check(eachFiles.Length == 3 && eachFiles[0] == "가 문서-01.pdf" && Directory.GetFiles(each).All(f => Count(f) == 1),
                "split each page → " + Path.GetFileName(each) + "\\" + string.Join(", ", eachFiles));

            // -------------------------------------------------------------- ranges: 「1-2, 3」 makes two PDFs
            var ranges = PdfTools.ParseRanges("1-2, 3", 3, out _);
            var cut = Run("split", [a], Job(pages: new PageChoice(PageMode.Ranges, ranges)));
            // Several ranges give a folder with one PDF per range. Sorting the page counts makes
            // the check independent of file order.
            Check(Directory.GetFiles(cut).Select(f => Count(f)).OrderBy(x => x).SequenceEqual([1, 2]),
                "split by ranges 1-2, 3 → " + Path.GetFileName(cut) + " (2 PDFs)");

            var one = Run("split", [a], Job(pages: new PageChoice(PageMode.Ranges, PdfTools.ParseRanges("2-3", 3, out _)!)));
            // A single range gives a file rather than a folder, so File.Exists is the check here.
            Check(File.Exists(one) && Count(one) == 2, "one range 2-3 → " + Path.GetFileName(one));

            // -------------------------------------------------------------- exclude: drops the named pages
            var dropped = Run("split", [a], Job(pages: new PageChoice(PageMode.Remove, PdfTools.ParseRanges("2", 3, out _)!)));
            Check(Count(dropped) == 2, $"drop page 2 → {Path.GetFileName(dropped)} ({Count(dropped)} pages) — {LastNote()}");

            // and a range past the last page is refused rather than silently extracted
            Check(PdfTools.ParseRanges("4", 3, out var why) == null && why.Contains("1~3")
                  && PdfTools.ParseRanges("1-3,5-", 9, out _).Last() is var l && l.First == 5 && l.Last == 9,
                  "page ranges checked: 「4」 on 3 pages refused (" + why + "); 「5-」 means to the end");

            bool dropAll = false;
            // Removing pages 1-3 of a 3-page PDF would leave nothing, so the action must throw
            // UserMessageException instead.
            try { Run("split", [a], Job(pages: new PageChoice(PageMode.Remove, PdfTools.ParseRanges("1-3", 3, out _)!))); }
            catch (UserMessageException) { dropAll = true; }
            Check(dropAll, "dropping every page refused");
            Check(Run("split", [c], Job()) == null, "one-page PDF: nothing to split — " + LastNote());

            // -------------------------------------------------------------- rotate right, then back
            string rotated = Run("rotate:1", [a], Job());
            using (var d = Pdfium.Doc.Open(rotated))
                Check(Enumerable.Range(0, 3).All(i => d.RotationOf(i) == 1), "rotate right → " + Path.GetFileName(rotated) + ", every page 90°");
            // Rotations add up modulo four: 1 from the first step plus 3 gives 4, read back as 0.
            using (var back = Pdfium.Doc.Open(Run("rotate:3", [rotated], Job())))
                Check(back.RotationOf(0) == 0, "rotate left again → back to 0°");

            // -------------------------------------------------------------- PDF → JPG
            sw.Restart();
            // A multi-page PDF becomes a folder of JPGs. A single page becomes one file named
            // after the PDF, as checked below.
            var jpgFolder = Run("jpg", [a], Job());
            var pics = Directory.GetFiles(jpgFolder, "*.jpg");
            var first = BitmapFrame.Create(new Uri(pics[0]));
            Check(pics.Length == 3 && Math.Abs(first.PixelWidth - 1666) <= 1,
                $"to JPG: {pics.Length} pictures in 「{Path.GetFileName(jpgFolder)}」, {first.PixelWidth}x{first.PixelHeight} at {PdfTools.JpgDpi} dpi, {sw.ElapsedMilliseconds} ms");
            var single = Run("jpg", [c], Job());
            Check(File.Exists(single) && Path.GetFileName(single) == "2 먼저.jpg", "one page → one file " + Path.GetFileName(single));

            // -------------------------------------------------------------- lock and unlock
            string locked = Run("lock", [a], Job(), secret: "비번 123!");
            bool sealed_ = false;
            // Only an OpenException is caught, and it counts as sealed only when it says a
            // password is needed. Any other error falls to the outer catch.
            try { Count(locked); } catch (Pdfium.OpenException ex) { sealed_ = ex.NeedsPassword; }
            Check(sealed_ && Count(locked, "비번 123!") == 3 && PdfTools.LooksLocked(locked) && !PdfTools.LooksLocked(a),
                "lock → " + Path.GetFileName(locked) + ": no open without the password, opens with it (AES-256)");
            Check(FileActions.GridFor([locked])[FileActions.DownLeft]?.Option?.Arg == "unlock", "locked PDF shows ↙ 비밀번호 풀기");
            // Locking an already locked PDF writes nothing and explains why in a note.
            Check(Run("lock", [locked], Job(), secret: "x") == null, "lock on a locked PDF: left alone — " + LastNote());

            // a wrong password is asked again, the right one unlocks
            int asked = 0;
            // The prompt counts its calls: the first returns a wrong password, the second the
            // right one, so exactly two asks are expected.
            string unlocked = Run("unlock", [locked], Job(pw: (_, _) => ++asked == 1 ? "틀림" : "비번 123!"));
            int revision;
            // The check reads a negative SecurityRevision as no encryption left on the output.
            using (var d = Pdfium.Doc.Open(unlocked))
                revision = d.SecurityRevision;
            Check(asked == 2 && revision < 0 && Count(unlocked) == 3, "unlock: wrong password asked again, right one → " + Path.GetFileName(unlocked) + " opens freely");
            bool refused = false;
            // A prompt that always answers wrongly ends in UserMessageException after the retries
            // run out.
            try { Run("unlock", [locked], Job(pw: (_, _) => "틀림")); } catch (UserMessageException) { refused = true; }
            Check(refused, "unlock with only wrong passwords: refused after 3 tries");
            bool cancelled = false;
            // A prompt returning null is a cancel and must throw UserCancelledException.
            try { Run("unlock", [locked], Job(pw: (_, _) => null)); } catch (UserCancelledException) { cancelled = true; }
            Check(cancelled, "unlock, prompt cancelled: stops");
            Check(Run("unlock", [a], Job()) == null, "unlock on a PDF without password: left alone — " + LastNote());

            // a locked PDF works in the other actions too, once the prompt is answered
            Check(Directory.GetFiles(Run("jpg", [locked], Job(pw: (_, _) => "비번 123!"))).Length == 3,
                "locked PDF to JPG after the password");

            // -------------------------------------------------------------- 사용 권한 제한이 걸린 PDF (testdata)
            string? testdata = null;
            // Walks up from the program folder until a directory containing testdata is found or
            // the root is passed.
            for (var d = new DirectoryInfo(AppContext.BaseDirectory); d != null && testdata == null; d = d.Parent)
                if (Directory.Exists(Path.Combine(d.FullName, "testdata"))) testdata = Path.Combine(d.FullName, "testdata");
            foreach (var fixture in new[] { "restricted-rc4.pdf", "restricted-aes256.pdf" })
            {
                // A missing fixture counts as a failure, not a skip.
                if (testdata == null || !File.Exists(Path.Combine(testdata, fixture))) { Check(false, "fixture missing: testdata\\" + fixture); continue; }
                // Works on a copy in the scratch folder, so the fixture itself is never touched.
                string r = Path.Combine(work, "제한 " + fixture);
                File.Copy(Path.Combine(testdata, fixture), r);
                // 잘못된 비밀번호로는 제한이 풀리지 않는다
                int askedR = 0;
                string lifted = null!;
                // Traced: ask 1 gets 「x」, ask 2 gets 「아무거나」, ask 3 gets 「x」, and a fourth ask
                // would get null. The check expects a refusal after exactly three asks, with no
                // result.
                try { lifted = Run("unlock", [r], Job(pw: (_, _) => ++askedR > 3 ? null : askedR == 2 ? "아무거나" : "x")); }
                catch (UserMessageException) { }
                Check(lifted == null && askedR == 3, fixture + " (opens, no printing): wrong passwords never lift the restriction");
                // The owner password lifts the restriction and yields an unencrypted copy.
                string rOut = Run("unlock", [r], Job(pw: (_, _) => "owner1"));
                using (var d = Pdfium.Doc.Open(rOut)) Check(d.SecurityRevision < 0, fixture + " with the owner password: lifted → " + Path.GetFileName(rOut));
                bool frozen = false;
                // Shrinking a restricted PDF is refused, and the message must mention the
                // restriction.
                try { Run("compress", [r], Job()); } catch (UserMessageException ex) { frozen = ex.Message.Contains("제한"); }
                Check(frozen, fixture + ": shrink refused, asks to unlock first");
                Check(FileActions.GridFor([r])[FileActions.DownLeft]?.Option?.Arg == "unlock", fixture + ": ↙ shows 비밀번호 풀기");
            }

            // -------------------------------------------------------------- make PDFs smaller
            long beforeBytes = new FileInfo(big).Length;
            sw.Restart();
            var shrunk = Run("compress", [big], Job());
            // When nothing was written, the size stays unchanged so the message can still be
            // formatted; the check itself needs a result under half the original size.
            long afterBytes = shrunk == null ? beforeBytes : new FileInfo(shrunk).Length;
            Check(shrunk != null && afterBytes < beforeBytes / 2 && Count(shrunk) == 1,
                $"shrink big scan: {beforeBytes / 1024} KB → {afterBytes / 1024} KB in {sw.ElapsedMilliseconds} ms — {LastNote()}");
            // the smaller copy still opens and still draws
            using (var d = Pdfium.Doc.Open(shrunk))
            {
                // Any byte other than 255 means the rendered page is not blank white.
                var (w, h, _, bgra) = d.Render(0, 30, 2000);
                Check(w > 0 && bgra.Any(p => p != 255), "shrunk PDF still draws");
            }

            // already the smallest: told so, nothing new written
            Check(Run("compress", [c], Job()) == null, "small PDF: nothing written — " + LastNote());
            // 암호화된 PDF도 줄이고, 결과는 여전히 암호화돼 있고, 비밀번호도 그대로여야 한다
            string barred = Run("lock", [big], Job(), secret: "비번 123!");
            string barredOut = Run("compress", [barred], Job(pw: (_, _) => "비번 123!"));
            bool stillLocked = false;
            try { Count(barredOut); } catch (Pdfium.OpenException ex) { stillLocked = ex.NeedsPassword; }
            Check(stillLocked && Count(barredOut, "비번 123!") == 1 && new FileInfo(barredOut).Length < new FileInfo(barred).Length / 2,
                $"shrink a locked PDF: keeps its password ({new FileInfo(barred).Length / 1024} KB → {new FileInfo(barredOut).Length / 1024} KB)");

            // -------------------------------------------------------------- cancel mid-way: nothing left behind
            var bigOne = Pdf("많은 쪽.pdf", Enumerable.Range(0, 40).Select(i => Picture($"m{i}.jpg", 1240, 1754, 85, true)).ToArray());
            using (var cts = new CancellationTokenSource(400))
            {
                bool cancelled2 = false;
                try { Run("jpg", [bigOne], Job(ct: cts.Token)); }
                catch (OperationCanceledException) { cancelled2 = true; }
                // The cancelled export's output folder name, the PDF name plus 「 (JPG)」, must not
                // remain.
                Check(cancelled2 && !Directory.Exists(Path.Combine(work, "많은 쪽 (JPG)")), "cancel while making JPGs: stops, no folder left");
            }

            // -------------------------------------------------------------- the source files are never written to, and nothing is left to delete
            Check(originals.All(kv => Hash(kv.Key) == kv.Value), "originals unchanged (sha256)");
            // Temporary files use the .valronor- prefix; none may stay in the scratch folder.
            Check(!Directory.EnumerateFileSystemEntries(work, ".valronor-*").Any(), "no temporary files left");

            // -------------------------------------------------------------- real PDFs passed in
            var realFiles = real.SelectMany(r => Directory.Exists(r) ? Directory.GetFiles(r, "*.pdf") : [r])
                            .Where(File.Exists).ToList();
            if (realFiles.Count > 0)
            {
                var copyDir = Path.Combine(work, "실제 PDF");
                Directory.CreateDirectory(copyDir);
                int ok = 0, bad = 0, shrank = 0;
                long inBytes = 0, outBytes = 0;
                var copies = new List<string>();
                foreach (var rawPath in realFiles)
                {
                    // Two inputs with the same file name share one copy path, and the later copy
                    // overwrites the earlier one.
                    var src = Path.Combine(copyDir, Path.GetFileName(rawPath));   // never the original
                    File.Copy(rawPath, src, overwrite: true);
                    copies.Add(src);
                    // Steps are collected as they finish, so a failure line shows how far that
                    // file got.
                    var steps = new List<string>();
                    try
                    {
                        var stepWatch = Stopwatch.StartNew();
                        int pages = Count(src);
                        using (var d = Pdfium.Doc.Open(src))
                            d.Render(0, 200, 6000);
                        steps.Add($"{pages}p render {stepWatch.ElapsedMilliseconds}ms");
                        stepWatch.Restart();
                        var comp = Run("compress", [src], Job());
                        // An unshrunk file counts at its own size in both totals.
                        long b0 = new FileInfo(src).Length, b1 = comp == null ? b0 : new FileInfo(comp).Length;
                        inBytes += b0; outBytes += b1; if (comp != null) shrank++;
                        if (comp != null) Count(comp);   // the smaller copy is still a PDF and opens
                        steps.Add($"shrink {b0 / 1024}→{b1 / 1024}KB {stepWatch.ElapsedMilliseconds}ms");
                        stepWatch.Restart();
                        var turned = Run("rotate:2", [src], Job());
                        // Throwing here sends the file to the per-file catch, which records it as
                        // bad.
                        if (Count(turned) != pages) throw new Exception("rotated copy lost pages");
                        steps.Add($"rotate {stepWatch.ElapsedMilliseconds}ms");
                        // long documents are not split page by page
                        if (pages > 1 && pages <= 60)
                        { if (Directory.GetFiles(Run("split", [src], Job(pages: new PageChoice(PageMode.EachPage, [])))).Length != pages) throw new Exception("split count"); steps.Add("split ok"); }
                        ok++;
                        Line("  ok   " + Path.GetFileName(rawPath) + ": " + string.Join(", ", steps));
                    }
                    catch (Exception ex)
                    {
                        bad++;
                        // Per-file failures only raise bad. The single Check below turns any of
                        // them into one failure.
                        Line($"  FAIL {Path.GetFileName(rawPath)}: {string.Join(", ", steps)} → {ex.GetType().Name}: {ex.Message}");
                    }
                }
                if (copies.Count >= 2)
                {
                    try
                    {
                        // Merges at most the first five copies.
                        var m = Run("merge", copies.Take(5).ToArray(), Job());
                        Line($"  merge 5 real → {Count(m)} pages");
                    }
                    catch (Exception ex) { bad++; Line("  FAIL merge real: " + ex.Message); }
                }
                // Byte totals are shown in MB by dividing by 1048576.
                Check(bad == 0, $"real PDFs: {ok}/{realFiles.Count} fine, {shrank} got smaller (total {inBytes / 1048576.0:0.0} MB → {outBytes / 1048576.0:0.0} MB)");
            }
        }
        catch (Exception ex)
        {
            // An unexpected exception skips every later check but still counts and is reported.
            failures++;
            Line("FAIL unexpected: " + ex);
        }

        Line(failures == 0 ? "ALL PASSED" : failures + " FAILED");
        // The report goes in the given folder itself, not the scratch folder.
        File.WriteAllText(Path.Combine(folder, "report.txt"), report.ToString(), System.Text.Encoding.UTF8);
        // Returns 0 only when every check passed, so it can serve as a process exit code.
        return failures == 0 ? 0 : 1;
    }

    /// <summary>
    /// Reads the whole file into memory and returns uppercase hex.
    /// </summary>
    private static string Hash(string f) => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(f)));

    /// <summary>
    /// The page prompt ignores its arguments and always returns the same choice, or null when none
    /// was given. Progress reports are discarded.
    /// </summary>
    private static Job Job(Func<string, bool, string?>? pw = null, PageChoice? pages = null, CancellationToken ct = default)
        => new() { Token = ct, AskPassword = pw, AskPages = (_, _) => pages, Progress = _ => { } };
}
