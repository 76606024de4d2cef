using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using SevenZip;

namespace ValroNor;

/// <summary>Extracts, lists and compresses by running 7-Zip's command-line program.</summary>
internal static class SevenZipEngine
{
    // On Windows 7-Zip's 7z.exe (with its 7z.dll) beside the app, else where 7-Zip's installer
    // puts it, else on PATH; elsewhere 7zz (Debian's 7zip) or the older 7z from PATH.
    internal static readonly string Exe = OperatingSystem.IsWindows()
        ? Found("7z.exe", AppContext.BaseDirectory, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "7-Zip"))
          ?? Path.Combine(AppContext.BaseDirectory, "7z.exe")
        : Found("7zz") ?? Found("7z") ?? "7zz";

    /// <summary>The program in the first of these folders, then of PATH's, that holds it.</summary>
    private static string? Found(string name, params string[] first) => first
        .Concat((Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator))
        .Select(dir => Path.Combine(dir, name)).FirstOrDefault(File.Exists);

    // -bsp1 redraws one progress line with backspaces: " 42% 3 - name".
    private static readonly Regex Percent = new(@"^\s*(\d+)%");

    public static void Extract(string archive, string destDir, string? password, Job job, Action<double>? progress)
    {
        // 7-Zip flattens "../" silently, so the listing is checked before anything is written.
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(destDir)) + Path.DirectorySeparatorChar;
        foreach (var e in Entries(archive, password, job.Token))
        {
            if (Path.IsPathRooted(e.Path) || e.Path.StartsWith('\\') || e.Path.Split('/', '\\').Contains("..")
                || !Path.GetFullPath(Path.Combine(root, e.Path)).StartsWith(root, StringComparison.OrdinalIgnoreCase))
                throw new IOException("The archive holds an entry outside its folder; nothing was extracted.");
        }

        Run(["x", "-o" + destDir, "-y", "-p" + password, "-bso0", "-bsp1", "-sccUTF-8", "--", archive],
            archive, job.Token, progress);
    }

    public static List<ArchiveEntry> List(string archive, string? password) => Entries(archive, password, default);

    public static void Compress(List<(string Path, string ArchiveName, bool IsDirectory)> inputs, string archivePath,
        bool sevenZip, bool store, Job job)
    {
        // 7-Zip stores a path it is handed under its own name, and a folder with everything below
        // it, empty folders too, under that name and '/': exactly the names FileActions gives the
        // descendants of each top item, which it names after the item. So only the top items are
        // listed. A list file, because a large selection would overflow the command line.
        var list = Path.GetTempFileName();
        try
        {
            File.WriteAllLines(list, inputs.Where(i => i.ArchiveName.IndexOfAny(['/', '\\']) < 0).Select(i => i.Path));
            // -spd: a name with * or ? is a name, not a pattern. -sse: an unreadable input fails
            // the archive instead of being left out of it.
            var args = new List<string> { "a", sevenZip ? "-t7z" : "-tzip", "-spd", "-sse", "-scsUTF-8", "-sccUTF-8", "-bso0", "-bsp1" };
            if (store) args.Add("-mx0");
            // Zip names in UTF-8 with the flag that says so, or other tools read them in the ANSI code page.
            if (!sevenZip) args.Add("-mcu=on");
            args.AddRange([archivePath, "@" + list]);
            Run(args, archivePath, job.Token, job.Progress);
        }
        finally
        {
            File.Delete(list);
        }
    }

    private static List<ArchiveEntry> Entries(string archive, string? password, CancellationToken token)
    {
        var listing = Run(["l", "-slt", "-p" + password, "-bsp0", "-sccUTF-8", "--", archive], archive, token, null);

        // After the "----------" line each entry is a block of "Key = value" lines ended by a
        // blank one. Folders say "Folder = +" (zip, tar) or carry the D attribute (7z).
        var entries = new List<ArchiveEntry>();
        var fields = new Dictionary<string, string>();
        var started = false;
        foreach (var raw in listing.Split('\n').Append(""))
        {
            var line = raw.TrimEnd('\r');
            if (!started) { started = line == "----------"; continue; }
            var eq = line.IndexOf(" =", StringComparison.Ordinal);
            if (eq > 0)
            {
                var value = line[(eq + 2)..];
                fields[line[..eq]] = value.StartsWith(' ') ? value[1..] : value;
            }
            else if (line.Length == 0)
            {
                if (fields.TryGetValue("Path", out var path))
                    entries.Add(new ArchiveEntry(path,
                        long.TryParse(fields.GetValueOrDefault("Size"), out var size) ? size : 0,
                        fields.GetValueOrDefault("Folder") == "+" || fields.GetValueOrDefault("Attributes", "").StartsWith('D')));
                fields.Clear();
            }
        }
        return entries;
    }

    /// <summary>Runs 7-Zip to the end and returns what it printed, progress lines left out.</summary>
    private static string Run(List<string> args, string archive, CancellationToken token, Action<double>? progress)
    {
        var start = new ProcessStartInfo(Exe)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            CreateNoWindow = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
        };
        foreach (var a in args) start.ArgumentList.Add(a);

        using var process = Process.Start(start)!;
        var errors = process.StandardError.ReadToEndAsync();
        var text = new StringBuilder();
        using (token.Register(() => { try { process.Kill(); } catch { /* it has exited already */ } }))
        {
            var buffer = new char[4096];
            for (int n; (n = process.StandardOutput.Read(buffer, 0, buffer.Length)) > 0;)
            {
                foreach (var c in buffer.AsSpan(0, n))
                {
                    if (c != '\b') { text.Append(c); continue; }
                    var m = Percent.Match(text.ToString());
                    if (m.Success) progress?.Invoke(int.Parse(m.Groups[1].Value) / 100.0);
                    text.Clear();
                }
            }
            // Waiting for the exit, a killed one too, is what lets go of the archive's files.
            process.WaitForExit();
        }
        token.ThrowIfCancellationRequested();
        // 1 is a warning (say, data after the end of the archive): the work is done all the same.
        if (process.ExitCode > 1) throw new SevenZipException($"7-Zip ({process.ExitCode}): " + Wording(errors.Result, archive));
        // A quick job ends before 7-Zip prints more than its first 0%.
        progress?.Invoke(1);
        return text.ToString();
    }

    /// <summary>
    /// 7-Zip's error lines without the names in them, since the message reaches the log: it
    /// prints "ERROR: what : entry" for an entry and "ERROR: archive : what" or the archive's
    /// path on a line of its own for the archive.
    /// </summary>
    private static string Wording(string errors, string archive)
    {
        var name = Path.GetFileName(archive);
        var lines = errors.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0 && !l.EndsWith(name))
            .Select(l => l.Split(" : ") is [var first, var second, ..] ? (first.EndsWith(name) ? second : first) : l);
        return string.Join(" / ", lines.Distinct());
    }
}
