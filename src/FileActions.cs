using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace ValroNor;

/// <summary>Grid cells are Segoe glyphs so the 3×3 picker draws no images.</summary>
internal static class FileActions
{
    /// <summary>Shown as the error for archives we still can't open.</summary>
    public const string UnsupportedMessage =
        "이 형식(ALZ·EGG)은 아직 지원하지 않습니다.";

    // 3×3 grid positions (0 = top-left … 8 = bottom-right; 4 = centre)
    public const int UpLeft = 0, Up = 1, UpRight = 2;
    public const int Left = 3, Centre = 4, Right = 5;
    public const int DownLeft = 6, Down = 7, DownRight = 8;

    /// <summary>The largest count the open cell names for a multiple selection.</summary>
    public const int MaxOpen = 10;

    private static readonly HashSet<string> ImageExts = new(StringComparer.OrdinalIgnoreCase)
    {
        ".png", ".jpg", ".jpeg", ".bmp", ".tif", ".tiff", ".gif", ".webp", ".heic", ".heif", ".avif"
    };

    // Extensions we treat as archives. Joined multi-volume parts (.7z.001) count too.
    private static readonly string[] TarSuffixes =
        { ".tar.gz", ".tar.bz2", ".tar.xz", ".tgz", ".tbz2", ".txz", ".tar" };
    private static readonly string[] ArchiveSuffixes =
        { ".zip", ".7z", ".rar", ".gz", ".bz2", ".xz", ".zst", ".lzh", ".lha", ".cab", ".arj", ".lzma" };
    // Formats 7-Zip can't unpack (exotic proprietary). We refuse these gracefully.
    private static readonly string[] UnsupportedSuffixes = { ".alz", ".egg" };
    // File.7z.001, File.zip.001 …
    private static readonly Regex NumberedVolume = new(@"^(?<base>.+\.(7z|zip))\.(?<n>\d{3})$", RegexOptions.IgnoreCase);
    // File.part1.rar … File.part02.rar
    private static readonly Regex RarPart = new(@"^(?<base>.+)\.part(?<n>\d+)\.rar$", RegexOptions.IgnoreCase);

    public static bool IsArchive(string path)
    {
        var name = Path.GetFileName(path);
        return TarSuffixes.Concat(ArchiveSuffixes)
                          .Any(s => name.EndsWith(s, StringComparison.OrdinalIgnoreCase))
               || NumberedVolume.IsMatch(name);
    }

    /// <summary>
    /// A plain .tar unpacks in one pass. Only the compressed forms need the two-step Unpack.
    /// </summary>
    private static bool IsCompressedTar(string path)
        => TarSuffixes.Where(s => s != ".tar")
                      .Any(s => path.EndsWith(s, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Names ending in ".a" followed by two digits also count as unsupported.
    /// </summary>
    public static bool IsUnsupportedArchive(string path)
        => UnsupportedSuffixes.Any(s => path.EndsWith(s, StringComparison.OrdinalIgnoreCase))
           || Regex.IsMatch(Path.GetFileName(path), @"\.a\d\d$", RegexOptions.IgnoreCase);

    /// <summary>"dataset" from "dataset.tar.gz" / "dataset.7z.001".</summary>
    private static string ArchiveBaseName(string path)
    {
        var name = Path.GetFileName(path);
        var volume = NumberedVolume.Match(name);
        if (volume.Success) name = volume.Groups["base"].Value;   // dataset.tar.gz

        var rar = RarPart.Match(name);
        if (rar.Success) return rar.Groups["base"].Value;

        // Tar suffixes are tried first so "dataset.tar.gz" loses the whole ".tar.gz", not just
        // ".gz". "dataset.7z.001" arrives here as "dataset.7z" and gives "dataset".
        var suffix = TarSuffixes.Concat(ArchiveSuffixes)
                                .FirstOrDefault(s => name.EndsWith(s, StringComparison.OrdinalIgnoreCase));
        // A name with no known suffix just drops its last extension, so "notes.alz" gives "notes".
        return suffix is not null ? name[..^suffix.Length] : Path.GetFileNameWithoutExtension(name);
    }

    /// <summary>Every part of a multi-volume set, counted from the first part. A single-file
    /// archive — the common case — gives a one-element list, so callers get no nulls.</summary>
    public static List<string> Volumes(string path)
    {
        var dir = Path.GetDirectoryName(path)!;
        var file = Path.GetFileName(path);

        var numbered = NumberedVolume.Match(file);
        // If part 001 itself is missing, the list is empty rather than one element.
        // DistinctArchives then falls back to the selected path.
        if (numbered.Success)
            return Sequence(n => Path.Combine(dir, $"{numbered.Groups["base"].Value}.{n:000}"), start: 1);

        static List<string> Sequence(Func<int, string> nameOf, int start)
        {
            var found = new List<string>();
            // The loop stops at the first missing number, so parts after a gap are left out.
            for (var n = start; File.Exists(nameOf(n)); n++) found.Add(nameOf(n));
            return found;
        }

        var rar = RarPart.Match(file);
        if (rar.Success)
        {
            // The digit width of the selected part is kept, so "photos.part02.rar" yields part01,
            // part02 and so on. PadLeft never truncates, so with width 1 part10 still follows
            // part9.
            var width = rar.Groups["n"].Value.Length;
            return Sequence(n => Path.Combine(dir, rar.Groups["base"].Value + ".part" + n.ToString().PadLeft(width, '0') + ".rar"), start: 1);
        }

        if (file.EndsWith(".rar", StringComparison.OrdinalIgnoreCase)
            && File.Exists(Path.ChangeExtension(path, ".r00")))
        {
            var parts = new List<string> { path };
            // For old-style sets the .rar is part one, followed by .r00, .r01 and so on in order.
            parts.AddRange(Sequence(n => Path.ChangeExtension(path, $".r{n:00}"), start: 0));
            return parts;
        }

        return new List<string> { path };
    }

    /// <summary>One entry per archive: selecting every part of a set must extract it once,
    /// not once per volume. Part 1 is what Volumes puts first, so it stands for the set.</summary>
    public static List<string> DistinctArchives(IEnumerable<string> files)
        => files.Select(f => Volumes(f).FirstOrDefault() ?? f).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>Label for a destination button — truncated so a long name can't widen
    /// the whole chooser.</summary>
    private static string Shorten(string s, int max) => s.Length <= max ? s : s[..(max - 1)] + "…";

    /// <summary>
    /// The picker label drops the line break, so a two-line grid label reads as one line.
    /// </summary>
    private static GridCell Cell(string label, string glyph, ActionKind kind, string arg = "")
        => new()
        {
            Label    = label,
            Glyph    = glyph,
            Option = new PickOption(label.Replace("\n", " "), kind, arg),
        };

    /// <summary>
    /// With several files the cell still shows but carries no PickOption.
    /// </summary>
    private static GridCell TranslateCell(string[] files, string label)
        => files.Length == 1
            ? Cell(label, G.Translate, ActionKind.WebTranslate)
            : new GridCell { Label = label, Glyph = G.Translate };

    private static GridCell Bag(string label, string glyph, IEnumerable<GridCell> items)
    {
        var bag = new GridCell[9];
        var i = 0;
        // At most eight items fit, the rest are dropped, and the centre of a bag is never filled.
        // The image branch's More list can exceed eight; GridFor moves the overflow on.
        foreach (var item in items.Take(8)) bag[Clockwise[i++]] = item;
        return new GridCell { Label = label, Glyph = glyph, Bag = bag };
    }

    /// <summary>Maps 0..7 (the eight outer cells, reading in this order) onto the 3×3 grid.</summary>
    public static readonly int[] Clockwise = { UpLeft, Up, UpRight, Right, DownRight, Down, DownLeft, Left };

    /// <summary>Builds the grid for the current selection.</summary>
    public static GridCell[] GridFor(string[] files)
    {
        // True only when every selected path is an existing file, so a selection with any folder
        // falls through to the last branch. An empty array also gives true.
        bool allFiles = files.All(File.Exists);
        bool allArchives = allFiles && files.All(IsArchive);

        // Centre is never assigned here, and any cell a branch does not set stays null.
        var g = new GridCell[9];
        // The count is capped, so 25 selected files read as 10.
        g[Left] = Cell(files.Length == 1 ? "열기" : $"{Math.Min(files.Length, MaxOpen)}개 열기", G.Open, ActionKind.Open);

        g[Down] = Bag("기본 메뉴", G.Menu, new[]
        {
            files.Length == 1
                ? Cell("이름\n바꾸기", G.Rename, ActionKind.Rename)
                : new GridCell { Label = "이름\n바꾸기", Glyph = G.Rename },
            Cell("복사", G.Copy, ActionKind.CopyFiles),
            Cell("경로\n복사", G.Link, ActionKind.CopyPath),
            Cell("속성", G.Info, ActionKind.Properties)
        });

        var more = new List<GridCell>();

        if (allArchives)
        {
            // Selecting every part of one set leaves a single entry, so mixed stays false.
            var archives = DistinctArchives(files);
            var mixed = archives.Count > 1;
            // Shorten caps the label at 8 characters, so "quarterlyreport" becomes "quarter…".
            var name  = Shorten(ArchiveBaseName(archives[0]), 8);
            g[Right] = Cell("알맞게\n풀기", G.Extract, ActionKind.ExtractSmart);

            // Must match what the action will actually do — see Extract() below.
            g[UpLeft]    = Cell("여기에\n풀기", G.ExtractHere, ActionKind.ExtractHere);
            g[UpRight]   = Cell(mixed ? "각자 폴더에\n풀기" : $"「{name}」\n폴더에 풀기", G.Folder, ActionKind.ExtractToFolder);
            g[DownLeft]  = Cell("바탕화면에\n풀기", G.Desktop, ActionKind.ExtractToDesktop);
            g[Up]        = Cell("다른 곳에\n풀기…", G.PickFolder, ActionKind.ExtractElsewhere);
            more.Add(Cell("zip으로\n다시 압축", G.Zip, ActionKind.Compress));
        }
        else if (allFiles && files.All(PdfTools.IsPdf))
        {
            var several = files.Length > 1;

            g[Right] = Cell("용량\n줄이기", G.Shrink, ActionKind.Pdf, "compress");
            g[Up]    = several
                ? Cell($"{files.Length}개\n하나로 합치기", G.Merge, ActionKind.Pdf, "merge")
                : Cell("나누기·\n쪽 빼기", G.Cut, ActionKind.Pdf, "split");
            g[UpLeft] = Cell("JPG로\n바꾸기", G.Photo, ActionKind.Pdf, "jpg");

            g[UpRight] = Bag("돌리기", G.Rotate, new[]
            {
                Cell("왼쪽으로\n90°", G.RotateLeft, ActionKind.Pdf, "rotate:3"),
                Cell("오른쪽으로\n90°", G.Rotate,   ActionKind.Pdf, "rotate:1"),
                Cell("거꾸로\n180°", G.Rotate,    ActionKind.Pdf, "rotate:2"),
            });

            // Unlocking is offered only when the files look locked; otherwise locking is.
            var locked = files.Take(MaxOpen).All(PdfTools.LooksLocked);
            // Only the first MaxOpen files are checked, and every one of them must look locked.
            g[DownLeft] = locked
                ? Cell("비밀번호\n풀기", G.Unlock, ActionKind.Pdf, "unlock")
                : Cell("비밀번호\n걸기", G.Lock, ActionKind.Pdf, "lock");

            more.Add(TranslateCell(files, "번역"));
            more.Add(Cell("글자수\n세기", G.Count, ActionKind.CountText));
            // With several PDFs the split tool appears here without an action. A single PDF gets
            // it in the Up cell instead.
            if (several) more.Add(new GridCell { Label = "나누기·\n쪽 빼기", Glyph = G.Cut });
            more.Add(Cell("글자\n추출", G.Text, ActionKind.ExtractText));
            more.Add(new GridCell { Label = "서명·\n도장", Glyph = G.Sign, Soon = true });
            more.Add(Cell("zip으로\n압축", G.Zip, ActionKind.Compress));
        }
        else if (allFiles && files.All(f => ImageExts.Contains(Path.GetExtension(f))))
        {
            // Every image action opens the same window now — the preview and the knobs
            // belong together.
            g[UpLeft]  = Cell("포맷\n변환", G.Convert, ActionKind.Workbench, "convert");
            g[UpRight] = Cell("크기\n바꾸기", G.Resize, ActionKind.Workbench, "resize");
            g[Right] = Cell("용량\n줄이기", G.Shrink, ActionKind.Workbench, "shrink");
            g[Up]   = Cell("배경\n지우기", G.Erase, ActionKind.Workbench, "erase");
            g[DownLeft] = Cell("편집·\n가리기", G.Edit, ActionKind.Workbench, "blur");

            more.Add(Cell("워터마크\n넣기", G.Stamp, ActionKind.Workbench, "watermark"));
            if (files.Length >= 2) more.Add(Cell("사진\n합치기", G.Merge, ActionKind.Workbench, "merge"));
            more.Add(Cell("증명\n사진", G.IdPhoto, ActionKind.Workbench, "idphoto"));

            more.Add(Cell(files.Length == 1 ? "PDF로\n만들기" : "PDF\n하나로", G.Pdf, ActionKind.MakePdf));
            if (files.All(f => WebJobs.ImageExts.Contains(Path.GetExtension(f))))
                more.Add(TranslateCell(files, "사진\n번역"));
            if (files.All(Ocr.CanRead)) more.Add(Cell("글자\n추출", G.Text, ActionKind.ExtractText));
            if (files.All(CodeRead.CanRead)) more.Add(Cell("QR·바코드\n읽기", G.Qr, ActionKind.ReadCode));
            more.Add(Cell("위치정보\n지우기", G.Location, ActionKind.StripLocation));
            more.Add(Cell("zip으로\n압축", G.Zip, ActionKind.Compress));
            more.Add(Cell("7z로\n압축", G.Zip, ActionKind.Compress, "7z"));
        }
        else
        {
            if (files.All(Directory.Exists))
                g[UpLeft] = Cell("사진 모두\nJPG로", G.Convert, ActionKind.FolderToJpg);
            g[Right] = Cell("압축하기", G.Zip, ActionKind.Compress);

            // Only offered when the selection is *all* documents: translating an unlisted
            // file would fail halfway through with a message about a file nobody sent.
            if (allFiles && files.All(f => WebJobs.DocExts.Contains(Path.GetExtension(f))
                                           || WebJobs.TextDocExts.Contains(Path.GetExtension(f))))
                more.Add(TranslateCell(files, "번역"));

            if (allFiles && files.All(DocText.CanRead))
                more.Add(Cell("글자수\n세기", G.Count, ActionKind.CountText));
            more.Add(Cell("7z로\n압축하기", G.Zip, ActionKind.Compress, "7z"));
        }

        more.Add(Cell("경로\n복사", G.Link, ActionKind.CopyPath));
        g[DownRight] = Bag("더보기", G.More, more);
        // What 더보기 cannot hold goes on in 기본 메뉴, whose first four cells are filled and which
        // has 경로 복사 already.
        int free = 4;
        foreach (var cell in more.Skip(8).Where(c => c.Option?.Kind != ActionKind.CopyPath))
            g[Down]!.Bag![Clockwise[free++]] = cell;
        return g;
    }

    /// <summary>Whether the path lies inside the practice folder.</summary>
    internal static bool IsPractice(string path)
        => Path.GetFullPath(path).StartsWith(PracticeDir.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// IsPractice compares against this path plus a trailing backslash, so a sibling folder whose
    /// name merely starts the same does not count.
    /// </summary>
    internal static readonly string PracticeDir = Path.Combine(AppData.Dir, "연습");

    /// <summary>
    /// Extracts into a temp folder first, then moves the result into place. That way a
    /// wrong password or a corrupt archive never leaves a half-filled folder behind.
    /// Returns the path of the top-level item that was created.
    /// </summary>
    public static string Extract(string archive, ActionKind mode, Job? job = null, string? into = null)
    {
        job ??= new Job();
        var archiveDir = mode switch
        {
            // A practice file is already in its own scratch folder — extracting beside it
            // keeps the result there instead of on the Desktop.
            ActionKind.ExtractToDesktop when IsPractice(archive) => Path.GetDirectoryName(archive)!,
            ActionKind.ExtractToDesktop => Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            ActionKind.ExtractElsewhere => into ?? throw new ArgumentNullException(nameof(into)),
            _ => Path.GetDirectoryName(archive)!,
        };

        // The scratch folder sits inside the destination, not the system temp folder, so the later
        // Directory.Move and File.Move stay on one volume. Directory.Move cannot cross volumes.
        var temp = Path.Combine(archiveDir, ".valronor-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(temp);

        try
        {
            // The folder is hidden so it stays out of normal folder views while it fills.
            File.SetAttributes(temp, File.GetAttributes(temp) | FileAttributes.Hidden);
            UnpackWithPassword(archive, temp, job);

            var entries = Directory.GetFileSystemEntries(temp);
            bool smartMulti = mode is ActionKind.ExtractSmart
                              || mode is ActionKind.ExtractToDesktop or ActionKind.ExtractElsewhere;
            // ExtractToFolder always makes a new folder, and ExtractHere never does. Smart,
            // Desktop and Elsewhere make one only when the archive doesn't yield exactly one
            // top-level item. An archive holding just "docs" lands as "docs", while one with three
            // loose files lands in a folder named after the archive.
            bool wrap = mode == ActionKind.ExtractToFolder || (smartMulti && entries.Length != 1);
            var outDir = archiveDir;
            if (wrap)
            {
                outDir = Converter.UniquePath(Path.Combine(archiveDir, ArchiveBaseName(archive)));
                Directory.CreateDirectory(outDir);
            }

            var finalPath = outDir;
            foreach (var e in entries)
            {
                finalPath = Converter.UniquePath(Path.Combine(outDir, Path.GetFileName(e)));
                if (Directory.Exists(e)) Directory.Move(e, finalPath);
                else File.Move(e, finalPath);
            }

            // The result is the wrapping folder or the single moved item. When ExtractHere yields
            // several items or none, it is the destination folder itself.
            archiveDir = (wrap || entries.Length != 1) ? outDir : finalPath;
        }
        finally
        {
            // This also runs on success. By then every entry has been moved out and only the empty
            // scratch folder remains.
            DeleteScratch(temp);
        }
        return archiveDir;
    }

    /// <summary>
    /// 7-Zip refuses a wrong password at the header *before* reaching the content, which is why
    /// asking at choose-time never worked; and some formats surface it as a raw exception instead.
    /// Either way the answer is the same — ask, and try again, up to a few times.
    /// </summary>
    private static void UnpackWithPassword(string archive, string temp, Job job)
    {
        string? password = null;
        var attempts = 0;
        // The first try runs with no password, and each password failure asks again, up to
        // MaxPasswordAttempts prompts. With 3 that is four unpack attempts at most, and the fourth
        // failure propagates. Without an AskPassword callback the first failure propagates.
        while (true)
        {
            try
            {
                Unpack(archive, temp, password, job);
                return;
            }
            catch (Exception ex) when (NeedsPassword(ex, password) && attempts < MaxPasswordAttempts && job.AskPassword is not null)
            {
                Log.Write($"password needed ({ex.GetType().Name}: {ex.Message})");
                // Engine handles are released and the partial output is cleared, so the next
                // attempt starts in an empty folder and never mixes in files from a failed pass.
                ReleaseEngineFiles();
                ClearDirectory(temp);
                // The second argument is true from the second prompt on, once a password has been
                // rejected.
                password = job.AskPassword(Path.GetFileName(archive), attempts > 0 || password is not null);
                if (password is null) throw new UserCancelledException();
                attempts++;
            }
        }
    }

    private const int MaxPasswordAttempts = 3;

    /// <summary>
    /// Whether a failure is "the archive wants a password" as opposed to damage or a bug.
    ///
    /// Recognized by the message too, and not only the exception type: the engine layers
    /// (7-Zip's, .NET's) wrap a bad key differently.  The strong signals — an actual
    /// cryptographic exception, or the word in a message — always count; the weak
    /// one (a CRC/data error) only counts once a password has been tried.
    /// </summary>
    internal static bool NeedsPassword(Exception ex, string? passwordTried)
    {
        // The loop walks from the outermost exception inward, so a password signal wrapped by any
        // layer is still found.
        for (var e = ex; e is not null; e = e.InnerException!)
        {
            if (e is System.Security.Cryptography.CryptographicException) return true;

            var m = e.Message;
            if (m.Contains("password", StringComparison.OrdinalIgnoreCase)) return true;
            if (m.Contains("encrypt", StringComparison.OrdinalIgnoreCase)) return true;

            // A checksum failure is a real answer once we have supplied a password — and not a wrong-file guess
            if (passwordTried is not null
                && (m.Contains("crc", StringComparison.OrdinalIgnoreCase)
                    || m.Contains("data error", StringComparison.OrdinalIgnoreCase)
                    || e is SevenZip.SevenZipException))
                return true;
        }
        return false;
    }

    private static void Unpack(string archive, string temp, string? password, Job job)
    {
        // tar.gz and friends hide a tar *inside* the compression. Unpack the outer layer
        // in a scratch area, then unpack whatever came out into the real destination.
        if (!IsCompressedTar(archive))
        {
            SevenZipEngine.Extract(archive, temp, password, job, job.Progress);
            return;
        }

        // The outer layer goes to a sibling of temp rather than inside it, so Extract never counts
        // it among the entries it moves into place.
        var outer = temp + "-outer";
        Directory.CreateDirectory(outer);
        try
        {
            // Progress is split 40/60 across the two passes. The outer pass reports 0 to 0.4 and
            // the inner pass 0.4 to 1, so an inner pass that is half done shows 0.7.
            SevenZipEngine.Extract(archive, outer, password, job,
                p => job.Progress?.Invoke(p * 0.4));

            var tar = Directory.GetFiles(outer, "*", SearchOption.AllDirectories).FirstOrDefault()
                      ?? throw new InvalidDataException("nothing inside");
            // The password only opens the outer layer. The inner tar is always read without one.
            SevenZipEngine.Extract(tar, temp, null, job,
                p => job.Progress?.Invoke(0.4 + p * 0.6));
        }
        finally
        {
            try { Directory.Delete(outer, true); } catch { /* stale scratch is harmless */ }
        }
    }

    /// <summary>
    /// The archive's contents, for the preview. Same format handling as extraction, in
    /// reverse: a .tar.gz lists what the .tar holds.
    /// </summary>
    public static List<ArchiveEntry> ListEntries(string archive, string? password = null)
    {
        if (IsUnsupportedArchive(archive)) throw new NotSupportedException(UnsupportedMessage);
        if (!IsCompressedTar(archive)) return SevenZipEngine.List(archive, password);

        // Listing moves nothing into place, so the outer layer can go to the system temp folder.
        var outer = Path.Combine(Path.GetTempPath(), "valronor-list-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(outer);
        try
        {
            SevenZipEngine.Extract(archive, outer, password, new Job(), null);
            // First() throws if the outer layer produced no file.
            var tar = Directory.GetFiles(outer, "*", SearchOption.AllDirectories).First();
            return SevenZipEngine.List(tar, null);
        }
        finally
        {
            try { Directory.Delete(outer, true); } catch { /* scratch */ }
        }
    }

    /// <summary>Releasing the native engine promptly (file/native handles held via lists or events).</summary>
    private static void ReleaseEngineFiles()
    {
        // Forcing a collection and waiting for finalizers lets finalizable engine objects close
        // their file handles before a delete or retry.
        GC.Collect();
        GC.WaitForPendingFinalizers();
    }

    /// <summary>
    /// A file still held by the engine is usually released within a moment, so a failed
    /// delete releases it and tries once more; after that the folder is left and logged.
    /// </summary>
    private static void DeleteScratch(string dir)
    {
        // There are at most two delete attempts. The first failure releases engine handles and
        // retries, and the second is logged and the folder left.
        for (var tries = 0; Directory.Exists(dir) && tries < 2; tries++)
        {
            try { Directory.Delete(dir, true); return; }
            catch (Exception ex) when (tries == 0)
            {
                Log.Write("scratch busy, retrying: " + ex.Message);
                ReleaseEngineFiles();
            }
            catch (Exception ex)
            {
                Log.Write("scratch left behind: " + dir + ": " + ex.Message);
            }
        }
    }

    private static void ClearDirectory(string dir)
    {
        // The folder is emptied but kept, because the retry extracts into the same path.
        foreach (var d in Directory.GetDirectories(dir)) Directory.Delete(d, true);
        foreach (var f in Directory.GetFiles(dir)) File.Delete(f);
    }

    /// <summary>
    /// The archive path this selection would produce — the single place that writes the name,
    /// so the box that previews it cannot drift from what the job then does.
    /// </summary>
    public static string ZipPathFor(string[] items, string ext = ".zip")
    {
        // Trailing separators are trimmed so "C:\work\photos\" names "photos" rather than an empty
        // string. The folder "C:\work\photos" gives "C:\work\photos.zip", the file "C:\work\a.txt"
        // gives "C:\work\a.zip", and several items in C:\work give "C:\work\work.zip".
        var first = items[0].TrimEnd('\\', '/');
        var dir   = Path.GetDirectoryName(first) ?? first;
        var name  = items.Length == 1
            ? (Directory.Exists(first) ? Path.GetFileName(first) : Path.GetFileNameWithoutExtension(first))
            : Path.GetFileName(dir);
        // Several items directly at a drive root give an empty folder name, so a fixed fallback
        // name is used.
        if (string.IsNullOrEmpty(name)) name = "압축";
        return Converter.UniquePath(Path.Combine(dir, name + ext));
    }

    /// <summary>
    /// Zips the selection. Single item → "name.zip"; multiple → a zip named after the folder
    /// they all live in.
    /// </summary>
    public static string Compress(string[] items, Job? job = null, bool sevenZip = false)
    {
        job ??= new Job();
        var ext     = sevenZip ? ".7z" : ".zip";
        var outPath = ZipPathFor(items, ext);
        // The temp file sits beside the target so the final File.Move stays on one volume.
        var tmp     = outPath + ".valronor-tmp";

        // Folders are listed as entries of their own, so empty ones survive too.
        var inputs = new List<(string Path, string ArchiveName, bool IsDirectory)>();
        foreach (var item in items)
        {
            var src  = item.TrimEnd('\\', '/');
            var name = Path.GetFileName(src);
            if (Directory.Exists(src))
            {
                // Each folder is added first, then every descendant under the folder's own name.
                // "C:\w\docs\a\b.txt" is stored as "docs\a\b.txt".
                inputs.Add((src, name, true));
                foreach (var sub in Directory.EnumerateFileSystemEntries(src, "*", SearchOption.AllDirectories))
                    inputs.Add((sub, Path.Combine(name, Path.GetRelativePath(src, sub)), Directory.Exists(sub)));
            }
            else inputs.Add((src, name, false));
        }

        // When every file is already compressed, store instead of compressing again.
        var files = inputs.Where(e => !e.IsDirectory).ToList();
        // Files are only stored when there is at least one file and every file has an
        // already-compressed extension. A .jpg with a .txt is compressed, and so is a selection of
        // empty folders.
        bool store = files.Count > 0
                     && files.All(e => IsAlreadyCompressed(e.Path));

        try
        {
            SevenZipEngine.Compress(inputs, tmp, sevenZip, store, job);

            // The name is resolved again just before the move, and outPath is reassigned so the
            // caller gets the name actually written.
            File.Move(tmp, outPath = Converter.UniquePath(outPath));
            return outPath;
        }
        finally
        {
            // A failure must not leave a half-written archive behind
            try { if (File.Exists(tmp)) File.Delete(tmp); } catch { /* gone anyway */ }
        }
    }

    // Formats already compressed internally — deflate again just burns CPU on incompressible data.
    private static readonly HashSet<string> CompressedExts = new(StringComparer.OrdinalIgnoreCase)
    {
        ".jpg", ".jpeg", ".png", ".gif", ".webp", ".heic", ".mp4", ".mov", ".mkv", ".avi",
        ".mp3", ".m4a", ".aac", ".zip", ".7z", ".rar", ".gz", ".xz", ".bz2", ".docx", ".xlsx", ".pptx", ".hwpx", ".pdf"
    };

    private static bool IsAlreadyCompressed(string path) => CompressedExts.Contains(Path.GetExtension(path));

    /// <summary>Segoe glyphs for the grid cells.</summary>
    private static class G
    {
        public const string Open = "\uE8E5";
        public const string Menu = "\uE700";
        public const string More = "\uE712";
        public const string Extract = "\uE8B7";
        public const string ExtractHere = "\uE896";
        public const string Folder = "\uED25";
        public const string Zip = "\uE7B8";
        public const string Desktop = "\uE7F4";
        public const string Shrink = "\uE73F";
        public const string Convert = "\uE8AB";
        public const string Rename = "\uE8AC";
        public const string Info = "\uE946";
        public const string Copy = "\uE8C8";
        public const string Link = "\uE71B";
        public const string PickFolder = "\uE8DA";
        public const string Resize = "\uE740";
        public const string Erase = "\uE75C";
        public const string Edit = "\uE70F";
        public const string Pdf = "\uEA90";
        public const string Location = "\uE707";
        public const string Photo = "\uE91B";
        public const string Lock = "\uE72E";
        public const string Unlock = "\uE785";
        public const string Rotate = "\uE7AD";
        public const string RotateLeft = "\uE7A7";
        public const string Cut = "\uE8C6";
        public const string Merge = "\uE8A9";
        public const string Text = "\uE8D2";
        public const string IdPhoto = "\uE77B";
        public const string Stamp = "\uE8E9";
        public const string Qr = "\uED14";
        public const string Sign = "\uEE56";
        public const string Translate = "\uE774";
        public const string Count = "\uE8EF";
    }
}
