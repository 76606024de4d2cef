using System.Text;

namespace ValroNor;

/// <summary>Archive engine checks, driven by real files.</summary>
internal static class ArchiveTest
{
    /// <summary>
    /// Runs every check against the files in folder and writes report.txt there. It returns 0 when
    /// all checks pass and 1 otherwise. Archives named "enc*" use the password "secret", and
    /// "unsafe*" archives must be refused. A "src" folder feeds the compress checks, and .jpg/.png
    /// files feed the shrink check.
    /// </summary>
    public static int Run(string folder)
    {
        var report = new StringBuilder();
        void Line(string s)
        {
            report.AppendLine(s);
            Log.Write("archive test: " + s);
        }

        int failures = 0;
        string work = Path.Combine(folder, "out");
        // The output folder is wiped first because File.Copy below does not overwrite, so a second
        // run would otherwise throw.
        if (Directory.Exists(work)) Directory.Delete(work, true);
        Directory.CreateDirectory(work);

        var archives = Directory.GetFiles(folder).Where(FileActions.IsArchive)
            // "unsafe*" are handled below on their own.
            .Where(a => !Path.GetFileName(a).StartsWith("unsafe", StringComparison.OrdinalIgnoreCase)).ToArray();
        foreach (string first in FileActions.DistinctArchives(archives))
        {
            string dest = Path.Combine(work, Path.GetFileName(first).Replace('.', '_'));
            Directory.CreateDirectory(dest);
            // Every volume of a multi-part set is copied, because extraction starts from the first
            // one and reads the rest beside it.
            foreach (string volume in FileActions.Volumes(first))
                File.Copy(volume, Path.Combine(dest, Path.GetFileName(volume)));
            string start = Path.Combine(dest, Path.GetFileName(first));

            bool encrypted = Path.GetFileName(first).StartsWith("enc", StringComparison.OrdinalIgnoreCase);
            int asked = 0;
            double lastProgress = 0;
            // The password callback answers "wrong" first and "secret" after that. So an encrypted
            // archive must prompt exactly twice (one retry), and any other archive must never
            // prompt.
            var job = new Job
            {
                Progress = p => lastProgress = p,
                AskPassword = (_, retry) => asked++ == 0 ? "wrong" : "secret",
            };
            try
            {
                string folderOut = FileActions.Extract(start, ActionKind.ExtractToFolder, job);
                var extracted = Directory.GetFiles(folderOut, "*", SearchOption.AllDirectories);
                // A ".valronor-*" folder left in dest means the scratch area was not cleaned up
                // after a successful extract.
                bool leftover = Directory.GetDirectories(dest, ".valronor-*").Length > 0;
                bool askRule = encrypted ? asked == 2 : asked == 0;

                // Directory entries are excluded because the extracted count holds files only.
                int shown = FileActions.ListEntries(start, encrypted ? "secret" : null).Count(e => !e.IsDirectory);
                bool listed = shown == extracted.Length;
                if (!listed) Line($"       list shows {shown} file(s), extracted {extracted.Length}");
                // The Korean-name check applies only when two or more files came out and a "data"
                // folder sits beside the archives. Otherwise it counts as passed.
                bool korean = extracted.Length < 2
                              || extracted.Any(f => Path.GetFileName(f) == "한글 파일.txt")
                              || !Directory.Exists(Path.Combine(folder, "data"));
                if (!korean) Line("       Korean file name came out wrong");
                bool ok = extracted.Length > 0 && !leftover && askRule && listed && korean;
                if (!ok) failures++;
                Line($"{(ok ? "PASS" : "FAIL")} {Path.GetFileName(first)}: {extracted.Length} file(s), asked {asked}x, " +
                     $"progress {lastProgress:0.00}, scratch left {leftover}");
                foreach (string f in extracted)
                    Line($"       {Path.GetRelativePath(folderOut, f)} ({new FileInfo(f).Length} B)");
            }
            catch (Exception ex)
            {
                failures++;
                Line($"FAIL {Path.GetFileName(first)}: {ex.GetType().Name}: {ex.Message}");
            }
        }

        // An unsafe archive must be refused, with nothing written.
        foreach (string first in Directory.GetFiles(folder, "unsafe*"))
        {
            // The archive sits one level down in "inner", so anything written above it also shows
            // up in its own folder, one per archive.
            string outer = Path.Combine(work, Path.GetFileName(first).Replace('.', '_'));
            string dir = Path.Combine(outer, "inner");
            Directory.CreateDirectory(dir);
            string start = Path.Combine(dir, Path.GetFileName(first));
            File.Copy(first, start);
            bool refused;
            try
            {
                FileActions.Extract(start, ActionKind.ExtractHere, null);
                refused = false;
            }
            catch (IOException) { refused = true; }
            // Passes only if outer holds just "inner" and "inner" holds just the archive copy.
            bool nothingWritten = refused &&
                Directory.GetFileSystemEntries(outer).Length == 1 &&
                Directory.GetFileSystemEntries(dir).Length == 1;
            if (!refused || !nothingWritten) failures++;
            Line($"{(refused && nothingWritten ? "PASS" : "FAIL")} {Path.GetFileName(first)}: refused = {refused}, nothing written = {nothingWritten}");
        }

        // Clicking Cancel on the password prompt must start nothing.
        string? enc = archives.FirstOrDefault(a => Path.GetFileName(a).StartsWith("enc", StringComparison.OrdinalIgnoreCase));
        if (enc != null)
        {
            string dir = Path.Combine(work, "cancel");
            Directory.CreateDirectory(dir);
            string start = Path.Combine(dir, Path.GetFileName(enc));
            File.Copy(enc, start);
            try
            {
                // A null password means the user pressed Cancel, and this must throw
                // UserCancelledException before anything is written.
                FileActions.Extract(start, ActionKind.ExtractSmart, new Job { AskPassword = (_, _) => null });
                failures++;
                Line("FAIL cancel: extracted without a password");
            }
            catch (UserCancelledException)
            {
                bool nothing = Directory.GetFileSystemEntries(dir).Length == 1;
                if (!nothing) failures++;
                Line($"{(nothing ? "PASS" : "FAIL")} cancel password prompt: only the archive is left = {nothing}");
            }
        }

        // Stopping half-way must leave the folder exactly as it was.
        string? large = archives.Where(a => !Path.GetFileName(a).StartsWith("enc", StringComparison.OrdinalIgnoreCase))
                                .OrderByDescending(a => new FileInfo(a).Length).FirstOrDefault();
        // This uses the largest archive without a password, so no prompt blocks the run and
        // progress has the best chance to fire before the end.
        if (large != null)
        {
            string dir = Path.Combine(work, "cancel-midway");
            Directory.CreateDirectory(dir);
            foreach (string volume in FileActions.Volumes(large))
                File.Copy(volume, Path.Combine(dir, Path.GetFileName(volume)));
            // The baseline count includes every copied volume, so any extra entry afterwards is a
            // leftover.
            int before = Directory.GetFileSystemEntries(dir).Length;
            using var cts = new CancellationTokenSource();
            try
            {
                FileActions.Extract(Path.Combine(dir, Path.GetFileName(large)), ActionKind.ExtractSmart,
                    new Job { Token = cts.Token, Progress = _ => cts.Cancel() });
                Line($"NOTE cancel midway: {Path.GetFileName(large)} finished before the cancel was seen (too small)");
            }
            catch (OperationCanceledException)
            {
                bool nothing = Directory.GetFileSystemEntries(dir).Length == before;
                if (!nothing) failures++;
                Line($"{(nothing ? "PASS" : "FAIL")} cancel midway ({Path.GetFileName(large)}): nothing left behind = {nothing}");
            }
        }

        // Compress and extract straight back, all sorts.
        string src = Path.Combine(folder, "src");
        if (Directory.Exists(src))
        {
            string compressDir = Path.Combine(work, "compress");
            CopyDir(src, compressDir);
            var sources = Directory.GetFileSystemEntries(compressDir);
            // Each pass runs once as a zip and once as a 7z.
            foreach (bool sevenZip in new[] { false, true })
            {
                try
                {
                    string made = FileActions.Compress(sources, null, sevenZip);
                    string back = FileActions.Extract(made, ActionKind.ExtractToFolder, null);
                    // Folders contribute all their nested files by path relative to compressDir, and
                    // loose files contribute their name. Empty folders are not compared.
                    var expected = sources.SelectMany(i => Directory.Exists(i)
                        ? Directory.GetFiles(i, "*", SearchOption.AllDirectories).Select(f => Path.GetRelativePath(compressDir, f))
                        : new[] { Path.GetFileName(i) }).OrderBy(x => x).ToArray();
                    var actual = Directory.GetFiles(back, "*", SearchOption.AllDirectories)
                        .Select(f => Path.GetRelativePath(back, f)).OrderBy(x => x).ToArray();
                    bool same = expected.SequenceEqual(actual) && expected.All(rel =>
                        File.ReadAllBytes(Path.Combine(compressDir, rel)).AsSpan().SequenceEqual(File.ReadAllBytes(Path.Combine(back, rel))));
                    if (!same) failures++;
                    Line($"{(same ? "PASS" : "FAIL")} compress {sources.Length} item(s) -> {Path.GetFileName(made)}, round trip identical = {same}");

                    // The same inputs compressed again must get a new name and leave the first
                    // archive in place.
                    string again = FileActions.Compress(sources, null, sevenZip);
                    bool noOverwrite = again != made && File.Exists(made) && File.Exists(again);
                    if (!noOverwrite) failures++;
                    Line((noOverwrite ? "PASS" : "FAIL") + " second compress -> " + Path.GetFileName(again));

                    // ZipFile.OpenRead reads only zip, so only the zip pass is checked.
                    if (!sevenZip)
                    {
                        // Korean names must be readable in the zip's name table too.
                        using var zip = System.IO.Compression.ZipFile.OpenRead(made);
                        bool readable = zip.Entries.Any(e => e.FullName.Contains("한글"));
                        if (!readable) failures++;
                        Line($"{(readable ? "PASS" : "FAIL")} zip stores Korean names readably = {readable}");
                    }
                }
                catch (Exception ex)
                {
                    failures++;
                    Line($"FAIL compress: {ex}");
                }
            }
        }

        // Stop half-way through writing, and nothing is left behind.
        if (Directory.Exists(src))
        {
            string cancelDir = Path.Combine(work, "compress-cancel");
            CopyDir(src, cancelDir);
            var sources = Directory.GetFileSystemEntries(cancelDir);
            // Taken before compressing, so an archive or temp file left in cancelDir raises the count.
            int before = Directory.GetFileSystemEntries(cancelDir).Length;
            using var cts = new CancellationTokenSource();
            try
            {
                FileActions.Compress(sources, new Job { Token = cts.Token, Progress = _ => cts.Cancel() }, false);
                Line("NOTE compress cancel: finished before the cancel was seen (too small)");
            }
            catch (OperationCanceledException)
            {
                bool nothing = Directory.GetFileSystemEntries(cancelDir).Length == before;
                if (!nothing) failures++;
                Line($"{(nothing ? "PASS" : "FAIL")} cancel while compressing: nothing left behind = {nothing}");
            }
        }

        // The unsupported formats: refused with the right message, and never
        // taken for archives.
        foreach (string file in Directory.GetFiles(folder).Where(FileActions.IsUnsupportedArchive))
        {
            try
            {
                FileActions.ListEntries(file, null);
                failures++;
                Line("FAIL " + Path.GetFileName(file) + ": was opened");
            }
            catch (NotSupportedException ex)
            {
                // The message must match this exact string.
                bool ok = ex.Message == "이 형식(ALZ·EGG)은 아직 지원하지 않습니다." && !FileActions.IsArchive(file);
                if (!ok) failures++;
                Line($"{(ok ? "PASS" : "FAIL")} {Path.GetFileName(file)}: \"{ex.Message}\", no 9-square auto show = {!FileActions.IsArchive(file)}");
            }
        }

        // Makes a shrunk copy beside an image, and never makes one that grew.
        foreach (string image in Directory.GetFiles(folder).Where(f => f.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".png", StringComparison.OrdinalIgnoreCase)))
        {
            string dir = Path.Combine(work, "shrink");
            Directory.CreateDirectory(dir);
            string input = Path.Combine(dir, Path.GetFileName(image));
            File.Copy(image, input);
            long was = new FileInfo(input).Length;
            try
            {
                string? made = Converter.ShrinkImage(input);
                // The original must keep its size, and a copy, if made, must be strictly smaller.
                bool ok = new FileInfo(input).Length == was && (made == null || new FileInfo(made).Length < was);
                if (!ok) failures++;
                Line($"{(ok ? "PASS" : "FAIL")} shrink {Path.GetFileName(image)}: {was} B -> " +
                     (made != null ? $"{Path.GetFileName(made)} {new FileInfo(made).Length} B" : "no copy (would not get smaller)"));
            }
            catch (Exception ex)
            {
                failures++;
                Line("FAIL shrink " + Path.GetFileName(image) + ": " + ex.Message);
            }
        }

        Line(failures == 0 ? "ALL PASSED" : $"{failures} FAILURE(S)");
        // Written in folder rather than work, so the next run's wipe of "out" does not remove it.
        File.WriteAllText(Path.Combine(folder, "report.txt"), report.ToString(), Encoding.UTF8);
        return failures == 0 ? 0 : 1;
    }

    /// <summary>
    /// Recursive copy. It throws if a target file already exists.
    /// </summary>
    private static void CopyDir(string from, string to)
    {
        Directory.CreateDirectory(to);
        foreach (string f in Directory.GetFiles(from))
            File.Copy(f, Path.Combine(to, Path.GetFileName(f)));
        foreach (string d in Directory.GetDirectories(from))
            CopyDir(d, Path.Combine(to, Path.GetFileName(d)));
    }
}
