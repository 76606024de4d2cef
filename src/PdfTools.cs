/*
 * Runs the PDF actions behind the PDF menus. Run turns an operation string into one handler, and
 * each handler opens its input, writes a new file or folder next to the original, reports the
 * outcome through note and returns the output path, or null when nothing was made. Open and Unlock
 * ask the job for passwords. A cancelled prompt raises UserCancelledException, and a problem the
 * user should read raises UserMessageException. Long loops check job.Token and report progress
 * from 0 to 1. Every PDFium call runs inside a lock on Pdfium.Gate, including calls on documents
 * opened elsewhere in the file.
 */
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Pdfium = ValroNor.Pdfium;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;

namespace ValroNor;

/// <summary>
/// PDF modifiers behind the PDF-only menus. Pages are built and saved with PDFium,
/// and the JPG pages are rendered with it; the compression and lock paths use PDFsharp
/// because they rewrite image data or add encryption.
///
/// Every run writes to a temporary file or a hidden folder first and renames it into
/// place when it finishes, so a cancel or a broken file leaves no partial output. PDFium
/// calls are guarded by one lock because the native library is not thread-safe.
/// </summary>
static class PdfTools
{
    /// <summary>Rendering resolution for the PDF→JPG menu.</summary>
    public const int JpgDpi = 200;
    /// <summary>Longest side a picture keeps when the compress menu re-encodes it.</summary>
    public const int MaxImageSide = 2000;
    /// <summary>
    /// JPEG quality that ShrinkImage uses when it re-encodes a picture. PDF→JPG pages use a fixed
    /// 90 instead.
    /// </summary>
    public const int JpegQuality = 72;

    /// <summary>Explorer's numeric-aware name comparison, so "10장.pdf" sorts after "9장.pdf"
    /// instead of before it.</summary>
    [System.Runtime.InteropServices.DllImport("shlwapi.dll",
        CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    static extern int StrCmpLogicalW(string a, string b);

    /// <summary>
    /// Both conditions must hold: the extension matches in any letter case, and the file exists at
    /// call time.
    /// </summary>
    public static bool IsPdf(string path) =>
        path.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) && File.Exists(path);

    /// <summary>Quick check for an /Encrypt entry in the first 4 KB or the last 16 KB of the
    /// file, where the trailer or the cross-reference stream names it; a big file is never
    /// read whole.</summary>
    public static bool LooksLocked(string path)
    {
        // Any I/O failure, such as a missing or locked file, is reported as "not locked" rather
        // than thrown.
        try
        {
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            // For a file under 4 KB the head is the whole file. A 10,000-byte file gives a
            // 4,096-byte head and a 10,000-byte tail read from position 0, so the two windows may
            // overlap.
            var head = new byte[Math.Min(4096, fs.Length)];
            fs.ReadExactly(head);
            var tail = new byte[Math.Min(16384, fs.Length)];
            fs.Position = fs.Length - tail.Length;
            fs.ReadExactly(tail);
            var name = "/Encrypt"u8;
            return head.AsSpan().IndexOf(name) >= 0 || tail.AsSpan().IndexOf(name) >= 0;
        }
        catch { return false; }
    }

    /// <summary>
    /// Only the file name is compared, not the folder, so files dropped from different folders
    /// interleave by name.
    /// </summary>
    public static string[] InNameOrder(IEnumerable<string> files) =>
        files.OrderBy(f => Path.GetFileName(f), Comparer<string>.Create(StrCmpLogicalW)).ToArray();

    /// <summary>
    /// Status text for the progress display. Any operation not listed here, including every
    /// "rotate:" variant, falls to the generic text.
    /// </summary>
    public static string Label(string op) => op switch
    {
        "merge" => "PDF 합치는 중…",
        "compress" => "PDF 용량 줄이는 중…",
        "jpg" => "PDF를 JPG로 바꾸는 중…",
        "unlock" => "PDF 비밀번호 푸는 중…",
        "lock" => "PDF에 비밀번호 거는 중…",
        "split" => "PDF 나누는 중…",
        _ => "PDF 돌리는 중…",
    };

    /// <summary>
    /// Returns the output path, or null when a handler decided there was nothing to do and already
    /// said why through note.
    /// </summary>
    public static string? Run(string op, string[] files, Job job, string? secret,
                              Action<string> note)
    {
        // Only merge uses every dropped file. Every other action works on the first file alone.
        if (op == "merge") return Merge(files, job, note);
        var file = files[0];
        return op switch
        {
            _ when op.StartsWith("rotate:") => Rotate(file, int.Parse(op[7..]), job, note),
            "compress" => Compress(file, job, note),
            "jpg" => ToJpg(file, job, note),
            "unlock" => Unlock(file, job, note),
            "lock" => Lock(file, secret ?? throw new UserCancelledException(), job, note),
            "split" => Split(file, job, note),
            _ => throw new ArgumentException("unknown PDF action " + op),
        };
    }

    /// <summary>
    /// On success, password holds the password that opened the file, or null if none was needed.
    /// Compress reuses it to protect its output the same way.
    /// </summary>
    static Pdfium.Doc Open(string path, Job job, out string? password)
    {
        password = null;
        for (var attempt = 0; ; attempt++)
        {
            // The first pass tries without a password. Each later pass retries with the password
            // the prompt just returned.
            try { lock (Pdfium.Gate) return Pdfium.Doc.Open(path, password); }
            catch (Pdfium.OpenException x) when (x.NeedsPassword)
            {
                // At most three passwords are asked: attempt 0 tries no password, attempts 1 to 3
                // try the password from a prompt, and a wrong one on attempt 3 gives up.
                if (attempt >= 3 || job.AskPassword == null)
                    throw new UserMessageException("비밀번호가 맞지 않습니다.");
                // The second argument is true once a password has already failed, so the prompt
                // can say the previous one was wrong.
                password = job.AskPassword(Path.GetFileName(path), password != null);
                if (password == null) throw new UserCancelledException();
            }
            catch (Pdfium.OpenException x)
            {
                // Any other open failure becomes a readable message. ErrSecurity gets its own
                // wording for an unsupported protection scheme, and everything else is treated as
                // a possibly damaged file.
                throw new UserMessageException(
                    x.Code == Pdfium.ErrSecurity
                        ? $"「{Path.GetFileName(path)}」은(는) 지원하지 않는 방식으로 보호된 PDF입니다."
                        : $"「{Path.GetFileName(path)}」을(를) PDF로 읽을 수 없습니다. 손상된 파일일 수 있습니다.",
                    $"open {path}: {x.Message}");
            }
        }
    }

    static string Base(string path) => Path.GetFileNameWithoutExtension(path);
    static string Beside(string path, string name) =>
        Converter.UniquePath(Path.Combine(Path.GetDirectoryName(path)!, name));

    /// <summary>Render-then-rename for single-file outputs, so nothing partial survives a
    /// cancel.</summary>
    static string WriteFile(string target, Action<string> write)
    {
        // The temp file sits in the target's own folder, so the final File.Move is a rename on the
        // same volume and not a copy.
        var dir = Path.GetDirectoryName(target)!;
        var temp = Path.Combine(dir, ".valronor-" + Guid.NewGuid().ToString("N")[..8] + ".tmp");
        // The unique name is picked only after writing succeeds, so a name taken meanwhile by
        // another output is still avoided. After a successful move the temp path no longer exists,
        // and the finally block has nothing to delete.
        try { write(temp); var final = Converter.UniquePath(target); File.Move(temp, final); return final; }
        finally { try { if (File.Exists(temp)) File.Delete(temp); } catch { } }
    }

    /// <summary>The same for outputs that are a folder: fill, then rename into place.</summary>
    static string WriteFolder(string target, Action<string> fill)
    {
        var dir = Path.GetDirectoryName(target)!;
        // The temp folder name has no extension, unlike WriteFile's temp file.
        var temp = Path.Combine(dir, ".valronor-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(temp);
        try
        {
            // The folder stays hidden while it fills, so Explorer does not show a half-filled
            // folder. It is unhidden before the move, so the finished folder appears normally.
            File.SetAttributes(temp, File.GetAttributes(temp) | FileAttributes.Hidden);
            fill(temp);
            File.SetAttributes(temp, File.GetAttributes(temp) & ~FileAttributes.Hidden);
            var final = Converter.UniquePath(target);
            Directory.Move(temp, final);
            return final;
        }
        finally { try { if (Directory.Exists(temp)) Directory.Delete(temp, true); } catch { } }
    }

    /// <summary>
    /// Sizes under 1 MiB show whole KB, never below 1: 500 bytes shows "1KB". Larger sizes show MB
    /// to one decimal: 3,500,000 bytes shows "3.3MB".
    /// </summary>
    static string Size(long bytes) => bytes < 1_048_576
        ? $"{Math.Max(1, bytes / 1024)}KB" : $"{bytes / 1_048_576.0:0.#}MB";

    /// <summary>Which restriction locks this file: a user password (PDFium needs one just to
    /// open it), an owner one (opens, but with restrictions) or none.</summary>
    static string? LockedState(string path)
    {
        // Returns "user" when PDFium cannot open the file without a password, "owner" when it
        // opens but has a security handler (revision 0 or higher), and null when there is none.
        try
        {
            // PDFium is process-global and shares one error slot with every other document
            // in the app, so this check must not race those.
            lock (Pdfium.Gate)
            {
                using var doc = Pdfium.Doc.Open(path);
                return doc.SecurityRevision < 0 ? null : "owner";
            }
        }
        catch (Pdfium.OpenException x) when (x.NeedsPassword) { return "user"; }
        catch (Pdfium.OpenException x)
        {
            throw new UserMessageException(
                $"「{Path.GetFileName(path)}」을(를) PDF로 읽을 수 없습니다. 손상된 파일일 수 있습니다.",
                $"open {path}: {x.Message}");
        }
    }

    /// <summary>PDFsharp reads the original; a file it cannot parse is first rewritten by
    /// PDFium into a clean copy, and a failure after that is reported in plain words —
    /// PDFsharp's own exceptions name internals.</summary>
    static PdfDocument OpenSharp(string path, Job job, string? password = null)
    {
        // The first try reads the original directly. A file PDFsharp cannot open without a
        // password also lands in the fallback below, where the known password is used.
        try { return PdfReader.Open(path); }
        catch (Exception x) when (x is not OperationCanceledException)
        {
            Log.Write($"PDFsharp could not open {path} ({x.GetType().Name}: {x.Message}); "
                      + "rewriting with PDFium");
            // The cleaned copy goes to the system temp folder, not beside the original, and is
            // always deleted in the finally block below.
            var clean = Path.Combine(Path.GetTempPath(),
                                     "valronor-" + Guid.NewGuid().ToString("N")[..8] + ".pdf");
            try
            {
                lock (Pdfium.Gate)
                using (var pdf = Pdfium.Doc.Open(path, password))
                    pdf.Save(clean, password != null ? Pdfium.SaveRemoveSecurity : Pdfium.SaveNoIncremental);
                // The bytes are loaded into memory, so the temp file can be deleted while the
                // returned document is still in use.
                using var stream = new MemoryStream(File.ReadAllBytes(clean));
                return PdfReader.Open(stream);
            }
            catch (Exception x2) when (x2 is not UserMessageException)
            {
                throw new UserMessageException(
                    $"「{Path.GetFileName(path)}」을(를) 고칠 수 없는 PDF입니다.",
                    $"PDFsharp after PDFium rewrite {path}: {x2}");
            }
            finally { try { File.Delete(clean); } catch { } }
        }
    }

    // -------------------------------------------------------------------
    // Merge

    static string? Merge(string[] files, Job job, Action<string> note)
    {
        var ordered = InNameOrder(files);   // Explorer's order by file name
        // One file, or several paths that are the same file, cannot be merged, so this only tells
        // the user and produces nothing.
        if (ordered.Length < 2)
        {
            note("합치려면 PDF를 두 개 이상 끌어 놓으세요.");
            return null;
        }
        // The name comes from the first file in name order, for example "보고서 외 2개 (합침).pdf" for
        // three files.
        var merged = Path.Combine(Path.GetDirectoryName(ordered[0])!,
                                $"{Base(ordered[0])} 외 {ordered.Length - 1}개 (합침).pdf");
        var pages = 0;
        var result = WriteFile(merged, temp =>
        {
            using var all = Pdfium.Doc.CreateNew();
            for (var i = 0; i < ordered.Length; i++)
            {
                job.Token.ThrowIfCancellationRequested();
                // Each part is opened through Open, so every protected file prompts for its own
                // password. The document is released after its pages are imported.
                using var part = Open(ordered[i], job, out _);
                lock (Pdfium.Gate) all.Import(part, null);
                // The divisor counts one extra step for the save. With 3 files, progress goes
                // 0.25, 0.5, 0.75, and the save makes up the rest.
                job.Progress?.Invoke((i + 1.0) / (ordered.Length + 1));
            }
            lock (Pdfium.Gate)
            {
                // The page count is read inside the writer so the message after it can report it.
                pages = all.PageCount;
                all.Save(temp, Pdfium.SaveNoIncremental);
            }
        });
        note($"PDF {ordered.Length}개를 「{Path.GetFileName(result)}」({pages}쪽)로 합쳤습니다. 순서는 파일 이름 순입니다.");
        return result;
    }

    // -------------------------------------------------------------------
    // Rotate

    static string Rotate(string file, int quarterTurns, Job job, Action<string> note)
    {
        // The document stays open across the write and is disposed only when Rotate returns.
        using var doc = Open(file, job, out _);
        var result = WriteFile(Path.Combine(Path.GetDirectoryName(file)!, Base(file) + " (회전).pdf"), temp =>
        {
            lock (Pdfium.Gate)
            {
                // Rotation and saving share one lock, so no other PDFium work can run between
                // them.
                doc.Rotate(quarterTurns, job.Progress, job.Token);
                doc.Save(temp, Pdfium.SaveNoIncremental);
            }
        });
        // 1 and 3 get their own wording. Every other value is described as 180°.
        var how = quarterTurns switch { 1 => "오른쪽으로 90°", 3 => "왼쪽으로 90°", _ => "180°" };
        note($"모든 쪽을 {how} 돌린 「{Path.GetFileName(result)}」을(를) 만들었습니다.");
        return result;
    }

    /// <summary>PDF pages to JPG files, one per page, rendered at JpgDpi with the longer
    /// side capped. A one-page PDF turns into one same-named JPG beside it; more pages go
    /// into a folder.</summary>
    static string? ToJpg(string file, Job job, Action<string> note)
    {
        using var doc = Open(file, job, out _);
        int n;
        lock (Pdfium.Gate) n = doc.PageCount;
        // A PDF with no pages produces nothing and only tells the user.
        if (n == 0)
        {
            note("쪽이 없는 PDF입니다.");
            return null;
        }

        void RenderPage(int index, string path)
        {
            (int Width, int Height, int Stride, byte[] Pixels) page;
            lock (Pdfium.Gate) page = doc.Render(index, JpgDpi, 6000);
            // PDFium delivers 32-bit BGR rows with the given stride. They are converted to 24-bit
            // BGR before encoding, and the bitmap is tagged with JpgDpi.
            var bitmap = BitmapSource.Create(page.Width, page.Height, JpgDpi, JpgDpi,
                                             PixelFormats.Bgr32, null, page.Pixels, page.Stride);
            var encoder = new JpegBitmapEncoder { QualityLevel = 90 };
            encoder.Frames.Add(BitmapFrame.Create(new FormatConvertedBitmap(bitmap, PixelFormats.Bgr24, null, 0)));
            // CreateNew fails if the path exists. That cannot happen here because each path is a
            // fresh temp file or a new name inside a new temp folder.
            using var stream = new FileStream(path, FileMode.CreateNew);
            encoder.Save(stream);
        }

        var dir = Path.GetDirectoryName(file)!;
        // One page produces a single JPG beside the PDF. More pages produce a folder.
        if (n == 1)
        {
            var single = WriteFile(Path.Combine(dir, Base(file) + ".jpg"), temp => RenderPage(0, temp));
            note($"「{Path.GetFileName(single)}」을(를) 만들었습니다.");
            return single;
        }
        // Page numbers are zero-padded to at least two digits so names sort in page order: 5 pages
        // give "-01" to "-05", and 120 pages give "-001" to "-120".
        var width = Math.Max(2, n.ToString().Length);
        var folder = WriteFolder(Path.Combine(dir, Base(file) + " (JPG)"), into =>
        {
            for (var i = 0; i < n; i++)
            {
                job.Token.ThrowIfCancellationRequested();
                RenderPage(i, Path.Combine(into, Base(file) + "-" + (i + 1).ToString().PadLeft(width, '0') + ".jpg"));
                job.Progress?.Invoke((i + 1.0) / n);
            }
        });
        note($"{n}쪽을 JPG {n}장으로 바꿔 「{Path.GetFileName(folder)}」 폴더에 넣었습니다.");
        return folder;
    }

    // -------------------------------------------------------------------
    // Unlock / Lock

    static string? Unlock(string file, Job job, Action<string> note)
    {
        // The probe opens without a password only to learn the security revision. Below 0 means
        // the file has no protection, and then nothing is written.
        int revision;
        bool opened;
        try
        {
            lock (Pdfium.Gate)
            {
                using var probe = Pdfium.Doc.Open(file, null);
                revision = probe.SecurityRevision;
            }
            opened = true;
        }
        catch (Pdfium.OpenException x) when (x.NeedsPassword)
        {
            // A file that needs a password to open is treated as user-locked. The owner-permission
            // check below then does not apply.
            revision = 0;
            opened = false;
        }
        catch (Pdfium.OpenException x)
        {
            throw new UserMessageException(
                $"「{Path.GetFileName(file)}」을(를) PDF로 읽을 수 없습니다.",
                $"unlock open {file}: {x.Message}");
        }
        if (opened && revision < 0)
        {
            note($"「{Path.GetFileName(file)}」에는 비밀번호가 걸려 있지 않습니다.");
            return null;
        }

        Pdfium.Doc? doc = null;
        try
        {
            // Up to three prompts. A wrong password raises NeedsPassword, is swallowed below, and
            // moves to the next attempt. A cancelled prompt ends the action.
            for (var attempt = 0; doc == null; attempt++)
            {
                if (attempt >= 3 || job.AskPassword == null)
                    throw new UserMessageException("비밀번호가 맞지 않습니다.");
                // Unlike Open, the first attempt already asks. The probe above showed that no
                // password is not enough, or that the file opens but is restricted.
                var password = job.AskPassword(Path.GetFileName(file), attempt > 0);
                if (password == null) throw new UserCancelledException();
                try
                {
                    lock (Pdfium.Gate)
                    {
                        var candidate = Pdfium.Doc.Open(file, password);
                        // A restricted file opens without a password anyway; only the owner
                        // password, which grants every permission, lifts the restriction.
                        if (opened && (candidate.Permissions | 3u) != uint.MaxValue)
                        {
                            candidate.Dispose();
                            // This continue happens inside the lock statement, so the lock is
                            // released before the next prompt.
                            continue;
                        }
                        doc = candidate;
                    }
                }
                catch (Pdfium.OpenException x) when (x.NeedsPassword) { }
            }
            var result = WriteFile(Path.Combine(Path.GetDirectoryName(file)!, Base(file) + " (암호 해제).pdf"), temp =>
            {
                // The save removes security from the output only. The original file is left
                // untouched.
                lock (Pdfium.Gate) doc!.Save(temp, Pdfium.SaveRemoveSecurity);
            });
            note($"비밀번호 없이 열리는 「{Path.GetFileName(result)}」을(를) 만들었습니다. 원본은 그대로입니다.");
            return result;
        }
        finally
        {
            // The document may still be open if the write failed or was cancelled, so it is
            // released here under the PDFium lock.
            if (doc != null)
                lock (Pdfium.Gate) doc.Dispose();
        }
    }

    static string? Lock(string file, string password, Job job, Action<string> note)
    {
        // Any existing user password or owner restriction stops the action, so an already
        // protected file is never protected a second time.
        if (LockedState(file) != null)
        {
            note($"「{Path.GetFileName(file)}」에는 이미 비밀번호나 제한이 걸려 있습니다.");
            return null;
        }
        var result = WriteFile(Path.Combine(Path.GetDirectoryName(file)!, Base(file) + " (암호).pdf"), temp =>
        {
            // OpenSharp is called without a password. The check above has just ruled out any
            // protection.
            using var doc = OpenSharp(file, job);
            job.Progress?.Invoke(0.5);
            // The user password and the owner password are set to the same value, so the one
            // password both opens the file and lifts every restriction.
            SetPassword(doc, password);
            doc.Save(temp);
        });
        note($"비밀번호를 건 「{Path.GetFileName(result)}」을(를) 만들었습니다. 원본은 그대로입니다.");
        return result;
    }

    static void SetPassword(PdfDocument doc, string password)
    {
        doc.SecuritySettings.UserPassword = password;
        doc.SecuritySettings.OwnerPassword = password;
        doc.SecurityHandler.SetEncryptionToV5(true);
    }

    // -------------------------------------------------------------------
    // Split

    public static List<(int First, int Last)>? ParseRanges(string text, int count, out string? error)
    {
        error = null;
        var ranges = new List<(int, int)>();
        // A tilde is read as a dash. Parts are split on ASCII comma, space, fullwidth comma and
        // ideographic comma, and empty pieces are dropped. With 10 pages, "1~3、5" gives (1,3) and
        // (5,5).
        foreach (var part in text.Replace('~', '-').Split(new[] { ',', ' ', '，', '、' },
                                                          StringSplitOptions.RemoveEmptyEntries))
        {
            // Accepts "a-b", "-b" (from page 1), "a-" (to the last page), "-" (all pages) or a
            // single number; with 10 pages "3-" becomes (3,10). Only ASCII digits, nine at most,
            // so int.Parse below always succeeds.
            var match = Regex.Match(part, @"^([0-9]{0,9})-([0-9]{0,9})$|^([0-9]{1,9})$");
            // The whole text fails on its first part that does not match. error names that part,
            // and null is returned.
            if (!match.Success)
            {
                error = $"「{part}」을(를) 이해하지 못했습니다. 예: 1-3, 5";
                return null;
            }
            int first, last;
            if (match.Groups[3].Success)
                first = last = int.Parse(match.Groups[3].Value);
            else
            {
                first = match.Groups[1].Value.Length > 0 ? int.Parse(match.Groups[1].Value) : 1;
                last = match.Groups[2].Value.Length > 0 ? int.Parse(match.Groups[2].Value) : count;
            }
            // Page 0, a page past the end, or a reversed range such as "8-3" is rejected. Ranges
            // that overlap or repeat are kept as given.
            if (first < 1 || last > count || first > last)
            {
                error = $"「{part}」: 이 PDF는 1~{count}쪽입니다.";
                return null;
            }
            ranges.Add((first, last));
        }
        // Text made only of separators, or nothing at all, leaves no ranges and is reported as an
        // error.
        if (ranges.Count == 0)
        {
            error = "쪽 번호를 적어 주세요. 예: 1-3, 5";
            return null;
        }
        return ranges;
    }

    /// <summary>
    /// A single page prints as its number, and a range as "first-last": [(1,3),(5,5)] becomes
    /// "1-3,5". Split uses this both for file names and as the page-range text PDFium imports.
    /// </summary>
    static string RangeText(IEnumerable<(int, int)> ranges) =>
        string.Join(",", ranges.Select(r => r.Item1 == r.Item2 ? r.Item1.ToString() : $"{r.Item1}-{r.Item2}"));

    static string? Split(string file, Job job, Action<string> note)
    {
        using var doc = Open(file, job, out _);
        int count;
        lock (Pdfium.Gate) count = doc.PageCount;
        // PDFs with 0 or 1 page are not split.
        if (count < 2)
        {
            note("한 쪽짜리 PDF라 나눌 것이 없습니다.");
            return null;
        }
        // No page prompt, or a cancelled one, ends the action as a user cancel.
        var choice = job.AskPages?.Invoke(Path.GetFileName(file), count)
                     ?? throw new UserCancelledException();
        var dir = Path.GetDirectoryName(file)!;

        // Every output is a new PDFium document that imports the given page-range text from the
        // open source. The import and the save happen under one lock.
        void Extract(string range, string path)
        {
            lock (Pdfium.Gate)
            {
                using var part = Pdfium.Doc.CreateNew();
                part.Import(doc, range);
                part.Save(path, Pdfium.SaveNoIncremental);
            }
        }

        if (choice.Mode == PageMode.Remove)
        {
            // The removed ranges are merged into a set, so overlapping ranges count each page
            // once. With 5 pages, removing "2-3" keeps 1, 4 and 5, and PDFium imports "1,4,5".
            var drop = new HashSet<int>(choice.Ranges.SelectMany(r => Enumerable.Range(r.First, r.Last - r.First + 1)));
            var keep = Enumerable.Range(1, count).Where(p => !drop.Contains(p)).ToList();
            if (keep.Count == 0)
                throw new UserMessageException("모든 쪽을 빼면 남는 것이 없습니다.");
            var removed = WriteFile(Path.Combine(dir, $"{Base(file)} ({RangeText(choice.Ranges)}쪽 뺌).pdf"),
                                    temp => Extract(string.Join(",", keep), temp));
            note($"{drop.Count}쪽을 뺀 「{Path.GetFileName(removed)}」({keep.Count}쪽)을(를) 만들었습니다.");
            return removed;
        }
        // A single range produces one file beside the original, named after the range, for example
        // "문서 (2-4쪽).pdf".
        if (choice.Mode == PageMode.Ranges && choice.Ranges.Count == 1)
        {
            var (first, last) = choice.Ranges[0];
            var label = RangeText(choice.Ranges);
            var single = WriteFile(Path.Combine(dir, $"{Base(file)} ({label}쪽).pdf"), temp => Extract(label, temp));
            note($"「{Path.GetFileName(single)}」({last - first + 1}쪽)을(를) 만들었습니다.");
            return single;
        }

        // In EachPage mode every page becomes its own (p, p) part. Otherwise each chosen range
        // becomes one file.
        var parts = choice.Mode == PageMode.EachPage
            ? Enumerable.Range(1, count).Select(p => (p, p)).ToList()
            : choice.Ranges;
        var width = Math.Max(2, count.ToString().Length);
        var folder = WriteFolder(Path.Combine(dir, Base(file) + " (나눔)"), into =>
        {
            for (var i = 0; i < parts.Count; i++)
            {
                job.Token.ThrowIfCancellationRequested();
                var (from, to) = parts[i];
                // Both ends are padded to the page count's width. With 120 pages, range (1,10)
                // becomes "001-010" and page 7 becomes "007".
                var name = from == to
                    ? from.ToString().PadLeft(width, '0')
                    : from.ToString().PadLeft(width, '0') + "-" + to.ToString().PadLeft(width, '0');
                Extract(RangeText(new[] { (from, to) }), Path.Combine(into, $"{Base(file)}-{name}.pdf"));
                job.Progress?.Invoke((i + 1.0) / parts.Count);
            }
        });
        note($"PDF {parts.Count}개로 나눠 「{Path.GetFileName(folder)}」 폴더에 넣었습니다.");
        return folder;
    }

    // -------------------------------------------------------------------
    // Compress — pictures are re-encoded as JPEG, content streams deflated.

    static string? Compress(string file, Job job, Action<string> note)
    {
        var before = new FileInfo(file).Length;
        string? password = null;
        // An owner-restricted file is refused. A user-locked one is opened once through Open only
        // to obtain its password, and that document is closed at once.
        switch (LockedState(file))
        {
            case "owner":
                throw new UserMessageException("편집이 제한된 PDF라 줄일 수 없습니다. 먼저 「비밀번호 풀기」를 하세요.");
            case "user":
                using (Open(file, job, out password)) { }
                break;
        }
        var shrunk = 0;
        var pictures = 0;
        var dir = Path.GetDirectoryName(file)!;
        // A temp file is used here instead of WriteFile, because the result may be thrown away if
        // it is not small enough.
        var temp = Path.Combine(dir, ".valronor-" + Guid.NewGuid().ToString("N")[..8] + ".tmp");
        try
        {
            using (var doc = OpenSharp(file, job, password))
            {
                job.Progress?.Invoke(0.1);
                // Every dictionary in the file with /Subtype /Image and a stream is a candidate,
                // whether or not a page uses it.
                var images = doc.Internals.GetAllObjects().OfType<PdfDictionary>()
                    .Where(d => d.Elements.GetName("/Subtype") == "/Image" && d.Stream != null)
                    .ToList();
                pictures = images.Count;
                for (var i = 0; i < images.Count; i++)
                {
                    job.Token.ThrowIfCancellationRequested();
                    try
                    {
                        if (ShrinkImage(images[i])) shrunk++;
                    }
                    catch (Exception x)
                    {
                        // A picture that fails to re-encode is logged and kept unchanged, so one
                        // bad image does not stop the whole run.
                        Log.Write($"compress: picture {i} left as is ({x.GetType().Name}: {x.Message})");
                    }
                    // The picture loop fills progress from 0.1 to 0.9. With 4 pictures it reports
                    // 0.3, 0.5, 0.7 and 0.9.
                    job.Progress?.Invoke(0.1 + 0.8 * (i + 1) / images.Count);
                }
                doc.Options.CompressContentStreams = true;
                doc.Options.NoCompression = false;
                // JPEG streams are saved as they are, without an extra Flate layer.
                doc.Options.UseFlateDecoderForJpegImages = PdfUseFlateDecoderForJpegImages.Never;
                // The output of a password-protected input is protected again with the same
                // password.
                if (password != null) SetPassword(doc, password);
                doc.Save(temp);
            }
            var after = new FileInfo(temp).Length;
            Log.Write($"compress {file}: {pictures} pictures, {shrunk} re-compressed, {before} -> {after} bytes");
            // The result is kept only if it is at most 95% of the original. With 1,000,000 bytes
            // before, 960,000 after is discarded, and 500,000 after is kept and reported as "50%
            // 줄임".
            if (after > before * 0.95)
            {
                note($"「{Path.GetFileName(file)}」({Size(before)})은(는) 이미 충분히 작아서 더 줄일 수 없습니다.");
                return null;
            }
            var target = Converter.UniquePath(Path.Combine(dir, Base(file) + " (용량 줄임).pdf"));
            File.Move(temp, target);
            // The percentage uses integer arithmetic on longs, so it is rounded down.
            note($"「{Path.GetFileName(target)}」 {Size(before)} → {Size(after)} ({100 - after * 100 / before}% 줄임). 원본은 그대로입니다.");
            return target;
        }
        finally { try { if (File.Exists(temp)) File.Delete(temp); } catch { } }
    }

    /// <summary>Re-encodes one 8-bit gray or RGB picture as JPEG, scaled down to
    /// MaxImageSide; keeps the original unless the result is clearly smaller.</summary>
    static bool ShrinkImage(PdfDictionary d)
    {
        var elements = d.Elements;
        // Stencil masks, pictures with a /Decode array and pictures with a /Mask are left alone.
        if (elements.GetBoolean("/ImageMask") || elements.ContainsKey("/Decode") || elements.ContainsKey("/Mask"))
            return false;
        if (elements.GetInteger("/BitsPerComponent") != 8) return false;
        var width = elements.GetInteger("/Width");
        var height = elements.GetInteger("/Height");
        if (width <= 0 || height <= 0) return false;

        // A single filter name, or a one-element array of one, gives that name. A missing filter
        // gives "", meaning raw samples. Filter chains and anything else give null, and the
        // picture is skipped.
        var filter = elements.GetValue("/Filter") switch
        {
            PdfName name => name.Value,
            PdfArray array when array.Elements.Count == 1 && array.Elements[0] is PdfName only => only.Value,
            null => "",
            _ => null,
        };
        var (components, iccBased) = ColorComponents(elements.GetValue("/ColorSpace"));
        if (components is not (1 or 3) || filter == null) return false;

        var raw = d.Stream.Value;
        // Streams under 30,000 bytes are not worth re-encoding and are skipped.
        if (raw.Length < 30000) return false;

        BitmapSource source;
        if (filter == "/DCTDecode")
        {
            source = new JpegBitmapDecoder(new MemoryStream(raw), BitmapCreateOptions.PreservePixelFormat,
                                           BitmapCacheOption.OnLoad).Frames[0];
            // The decoded JPEG must have as many channels as the colour space says. A CMYK JPEG,
            // for example, gives 0 and is skipped.
            var decoded = source.Format == PixelFormats.Gray8 ? 1
                : source.Format.BitsPerPixel == 24 || source.Format == PixelFormats.Bgr32 ? 3 : 0;
            if (decoded != components) return false;
        }
        else if (filter == "/FlateDecode" && !elements.ContainsKey("/DecodeParms") || filter == "")
        {
            var pixels = filter == "" ? raw : d.Stream.UnfilteredValue;
            // The samples must fill exactly width × height × components bytes: a 1000×800 RGB
            // picture needs 2,400,000.
            if (pixels.Length != width * height * components) return false;
            source = BitmapSource.Create(width, height, 96, 96,
                                         components == 3 ? PixelFormats.Rgb24 : PixelFormats.Gray8,
                                         null, pixels, width * components);
        }
        else return false;

        // The scale is capped at 1, so pictures are never enlarged. A 4000×3000 picture gets 0.5
        // and becomes 2000×1500.
        var scale = Math.Min(1.0, (double)MaxImageSide / Math.Max(width, height));
        BitmapSource scaled = scale < 1 ? new TransformedBitmap(source, new ScaleTransform(scale, scale)) : source;
        var format = components == 3 ? PixelFormats.Bgr24 : PixelFormats.Gray8;
        if (scaled.Format != format)
            scaled = new FormatConvertedBitmap(scaled, format, null, 0);

        var encoder = new JpegBitmapEncoder { QualityLevel = JpegQuality };
        encoder.Frames.Add(BitmapFrame.Create(scaled));
        using var stream = new MemoryStream();
        encoder.Save(stream);
        var jpeg = stream.ToArray();
        // The new JPEG replaces the old stream only if it is at most 80% of the original stream's
        // size.
        if (jpeg.Length > raw.Length * 0.8) return false;

        // The dictionary is updated to match the new stream: the JPEG filter, no decode
        // parameters, and the scaled size and length.
        d.Stream.Value = jpeg;
        elements.SetName("/Filter", "/DCTDecode");
        elements.Remove("/DecodeParms");
        elements.SetInteger("/Width", scaled.PixelWidth);
        elements.SetInteger("/Height", scaled.PixelHeight);
        elements.SetInteger("/Length", jpeg.Length);
        // An ICC-based colour space is kept, since its component count already matched. Otherwise
        // the plain device space for 1 or 3 components is set.
        if (!iccBased)
            elements.SetName("/ColorSpace", components == 3 ? "/DeviceRGB" : "/DeviceGray");
        return true;
    }

    /// <summary>Number of colour components of a picture's colour space, and whether it is
    /// an ICC-based one; 0 for anything else.</summary>
    static (int, bool) ColorComponents(PdfItem? cs)
    {
        // An indirect colour space is first resolved to the object it points to.
        if (cs is PdfReference reference) cs = reference.Value;
        switch (cs)
        {
            case PdfName { Value: "/DeviceRGB" }:
                return (3, false);
            case PdfName { Value: "/DeviceGray" }:
                return (1, false);
            // For [/ICCBased profile], the profile's /N gives the component count. A profile with
            // /N 3 returns (3, true), and a profile that cannot be read returns 0.
            case PdfArray array when array.Elements.Count == 2
                                     && array.Elements[0] is PdfName { Value: "/ICCBased" }:
                var profile = array.Elements[1] is PdfReference target
                    ? target.Value as PdfDictionary
                    : array.Elements[1] as PdfDictionary;
                return (profile == null ? 0 : profile.Elements.GetInteger("/N"), true);
        }
        // Indexed, CMYK, Lab and every other colour space return 0, so ShrinkImage skips them.
        return (0, false);
    }
}
