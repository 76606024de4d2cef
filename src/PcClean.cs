using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Windows.Threading;
using Microsoft.Win32;

namespace ValroNor;

/// <summary>
/// "컴퓨터 정리": finds the security add-ons that Korean banking and government sites install and
/// removes the ones the person picks. They pile up one site at a time, start with Windows and are
/// rarely removed; a site that still needs one installs it again on the next visit.
/// <para>
/// An add-on is found through its entry in Windows' list of installed programs (HKLM and HKCU, both
/// registry views), or through its install folder where its vendor's removal tool ships under
/// <c>cleanup\vendor\</c> beside the exe. Removal uses that tool where there is one, else the
/// add-on's own uninstall entry, run silently. Removing needs administrator rights, so the window
/// starts this program again elevated with <c>--pc-clean</c>, which ends in <see cref="RunElevated"/>.
/// </para></summary>
internal static class PcClean
{
    /// <summary>
    /// One known add-on. Key names it on the elevated command line; Match holds pieces of its
    /// uninstall entry's DisplayName. Folder (under Program Files) and Tool (under cleanup\vendor)
    /// are set only where the vendor's removal tool ships: a folder alone is worth listing only when
    /// something can clear it.
    /// </summary>
    internal sealed record Known(string Key, string Name, string Category, bool DefaultChecked,
                                 string[] Match, string? Folder = null, string? Tool = null);

    private const string Guard = "키보드·PC 보안";
    private const string Sign = "인증서·전자서명";
    private const string Helper = "설치·접속 도우미";

    /// <summary>
    /// The add-ons looked for, in the order the window lists them. The signing modules start
    /// unchecked: sign-in with a 공동인증서 on government sites asks for them most often, so removing
    /// them is left to the person's choice.
    /// </summary>
    internal static readonly Known[] Table =
    [
        new("nxkey", "TouchEn nxKey", Guard, true, ["TouchEn nxKey", "TouchEn Key"], @"RaonSecure\TouchEn nxKey", "TouchEnKey_All_Cleaner.exe"),
        new("astx", "AhnLab Safe Transaction (ASTx)", Guard, true, ["AhnLab Safe Transaction"]),
        new("nprotect", "nProtect Online Security", Guard, true, ["nProtect Online Security"]),
        new("veraport", "Veraport", Helper, true, ["Veraport"]),
        new("ipinside", "IPinside", Helper, true, ["IPinside"]),
        new("anysign", "AnySign4PC", Sign, false, ["AnySign"]),
        new("delfino", "Delfino", Sign, false, ["Delfino"]),
        new("magicline", "MagicLine4NX", Sign, false, ["MagicLine"]),
        new("crossweb", "INISAFE CrossWeb EX", Sign, false, ["CrossWeb", "INISAFE"]),
        new("ksign", "KSign", Sign, false, ["KSign"]),
    ];

    /// <summary>One uninstall entry of a found add-on; Command is null when the entry has none.</summary>
    internal sealed record Entry(string Name, string? Location, (string File, string Args)? Command);

    /// <summary>A found add-on: its row, its uninstall entries, and its vendor tool if that ships.</summary>
    internal sealed record Found(Known Known, PcCleanItem Item, List<Entry> Entries, string? Tool);

    private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

    /// <summary>The results the elevated run writes per key; the window reads them back.</summary>
    internal const string Removed = "ok", NeedsRestart = "restart", Failed = "fail";

    /// <summary>Number of add-ons found by the last count; null until counted.</summary>
    public static int? LastCount { get; internal set; }

    /// <summary>The remote shows on every hover of the clock; the registry is read at most this often.</summary>
    private static readonly TimeSpan CountEvery = TimeSpan.FromMinutes(1);
    private static long _nextCount;
    private static int _counting;

    /// <summary>The add-ons found on this PC, as rows for the window.</summary>
    internal static List<PcCleanItem> Scan() => Find().Select(f => f.Item).ToList();

    /// <summary>
    /// Recounts in the background, at most once a minute, and calls <paramref name="changed"/> on
    /// <paramref name="ui"/> when the number differs from <see cref="LastCount"/>.
    /// </summary>
    public static void RefreshCount(Dispatcher ui, Action changed)
    {
        long now = Environment.TickCount64;
        if (now < Volatile.Read(ref _nextCount)) return;
        // Only one count runs at a time; a second showing while one runs is skipped.
        if (Interlocked.Exchange(ref _counting, 1) == 1) return;
        Volatile.Write(ref _nextCount, now + (long)CountEvery.TotalMilliseconds);
        Task.Run(() =>
        {
            try
            {
                int n = Find().Count;
                // LastCount is read by the remote's drawing, so it changes only on the UI thread.
                ui.InvokeAsync(() =>
                {
                    if (LastCount == n) return;
                    LastCount = n;
                    changed();
                });
            }
            catch (Exception e) { Log.Write("pcclean count failed: " + e.GetType().Name); }
            finally { Volatile.Write(ref _counting, 0); }
        });
    }

    /// <summary>
    /// The body of <c>--pc-clean KEYS RESULTFILE</c>, run as administrator: removes the found
    /// add-ons whose keys are in the comma-separated <paramref name="keys"/> and writes one line
    /// "key result" per add-on to <paramref name="resultFile"/>. Returns 0 when all went, 1 when
    /// some stayed, 2 when the result could not be written.
    /// </summary>
    public static int RunElevated(string keys, string resultFile)
    {
        var want = keys.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToHashSet();
        var lines = new List<string>();
        int failed = 0;
        try
        {
            // Keys not found any more are already gone and are skipped; the window's rescan shows
            // the truth either way.
            foreach (var f in Find().Where(f => want.Contains(f.Known.Key)))
            {
                var result = Remove(f);
                Log.Write($"pcclean {f.Known.Key}: {result}");
                lines.Add(f.Known.Key + " " + result);
                if (result == Failed) failed++;
            }
        }
        catch (Exception e) { Log.Write("pcclean run failed: " + e.GetType().Name); failed++; }
        try { File.WriteAllLines(resultFile, lines); }
        catch (Exception e) { Log.Write("pcclean result not written: " + e.GetType().Name); return 2; }
        return failed == 0 ? 0 : 1;
    }

    /// <summary>
    /// Runs the vendor tool, or else each uninstall entry, then waits for the add-on to leave the
    /// list. NSIS uninstallers copy themselves to Temp and return at once, so the process ending
    /// does not mean the add-on is gone.
    /// </summary>
    private static string Remove(Found f)
    {
        bool restart = false;
        List<(string File, string Args)> runs = f.Tool != null
            ? [(f.Tool, "")]
            : f.Entries.Where(e => e.Command != null).Select(e => e.Command!.Value).ToList();
        foreach (var (file, args) in runs)
        {
            try
            {
                var start = new ProcessStartInfo(file, args) { UseShellExecute = false };
                if (Path.IsPathRooted(file)) start.WorkingDirectory = Path.GetDirectoryName(file)!;
                using var p = Process.Start(start);
                if (p == null) continue;
                // An uninstaller that ignores the silent switch shows its own window; the person
                // gets time to finish it there.
                if (!p.WaitForExit(TimeSpan.FromMinutes(10))) { Log.Write($"pcclean {f.Known.Key}: still running"); continue; }
                // 3010 and 1641: Windows Installer finished but the rest happens at the next restart.
                if (p.ExitCode is 3010 or 1641) restart = true;
                else if (p.ExitCode != 0) Log.Write($"pcclean {f.Known.Key}: exit {p.ExitCode}");
            }
            catch (Exception e) { Log.Write($"pcclean {f.Known.Key}: {e.GetType().Name}"); }
        }
        for (int i = 0; i < 60; i++)
        {
            if (!Find().Any(x => x.Known.Key == f.Known.Key)) return restart ? NeedsRestart : Removed;
            Thread.Sleep(1000);
        }
        return restart ? NeedsRestart : Failed;
    }

    /// <summary>Every known add-on that is on this PC and can be removed, in table order.</summary>
    internal static List<Found> Find()
    {
        var entries = Table.ToDictionary(k => k, _ => new List<Entry>());
        // HKCU has no separate 32-bit view, so the same key comes back twice; the set keeps one.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var hive in new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser })
            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                try
                {
                    using var root = RegistryKey.OpenBaseKey(hive, view);
                    using var list = root.OpenSubKey(UninstallKey);
                    if (list == null) continue;
                    foreach (var sub in list.GetSubKeyNames())
                    {
                        try
                        {
                            using var e = list.OpenSubKey(sub);
                            if (e?.GetValue("DisplayName") is not string name || string.IsNullOrWhiteSpace(name)) continue;
                            var known = Table.FirstOrDefault(k => k.Match.Any(m => name.Contains(m, StringComparison.OrdinalIgnoreCase)));
                            if (known == null) continue;
                            var command = Command(e.GetValue("QuietUninstallString") as string, e.GetValue("UninstallString") as string);
                            if (!seen.Add($"{hive}|{name}|{command}")) continue;
                            var location = (e.GetValue("InstallLocation") as string)?.Trim().Trim('"');
                            entries[known].Add(new Entry(name, string.IsNullOrEmpty(location) ? null : location, command));
                        }
                        catch { }
                    }
                }
                catch { }
            }

        var found = new List<Found>();
        var vendor = Path.Combine(AppContext.BaseDirectory, "cleanup", "vendor");
        foreach (var k in Table)
        {
            string? tool = k.Tool == null ? null : Path.Combine(vendor, k.Tool);
            if (tool != null && !File.Exists(tool)) tool = null;
            string? folder = k.Folder == null ? null
                : new[] { Environment.SpecialFolder.ProgramFilesX86, Environment.SpecialFolder.ProgramFiles }
                    .Select(Environment.GetFolderPath)
                    // A folder Windows does not have comes back empty, which would make the path relative.
                    .Where(d => d != "")
                    .Select(d => Path.Combine(d, k.Folder))
                    .FirstOrDefault(Directory.Exists);
            var mine = entries[k];
            // An add-on nothing here can remove is not offered.
            bool removable = tool != null ? mine.Count > 0 || folder != null : mine.Any(e => e.Command != null);
            if (!removable) continue;
            var where = mine.Select(e => e.Location).FirstOrDefault(l => l != null) ?? folder ?? mine[0].Name;
            found.Add(new Found(k, new PcCleanItem(k.Name, k.Category, k.DefaultChecked, where, k.Key), mine, tool));
        }
        return found;
    }

    private static readonly Regex ProductCode = new(@"\{[0-9A-Fa-f\-]{36}\}");

    /// <summary>
    /// The silent removal command of an uninstall entry: QuietUninstallString as it is; a Windows
    /// Installer entry as <c>msiexec /x {code} /qn</c>; an Inno Setup uninstaller (unins000.exe) with
    /// its silent switches; any other uninstaller with <c>/S</c>, the NSIS switch most of these
    /// add-ons were built with. Null when the entry has no command.
    /// </summary>
    internal static (string File, string Args)? Command(string? quiet, string? plain)
    {
        if (!string.IsNullOrWhiteSpace(quiet)) return Split(quiet);
        if (string.IsNullOrWhiteSpace(plain)) return null;
        var (file, args) = Split(plain);
        var exe = Path.GetFileName(file);
        if (exe.Equals("msiexec.exe", StringComparison.OrdinalIgnoreCase) || exe.Equals("msiexec", StringComparison.OrdinalIgnoreCase))
        {
            // The entry often says /I (which opens the repair dialog); /x removes.
            var code = ProductCode.Match(args);
            return ("msiexec.exe", (code.Success ? "/x " + code.Value : args) + " /qn /norestart");
        }
        // Only Inno's own name takes Inno's switches: uninstall.exe and uninst.exe are NSIS names.
        if (Regex.IsMatch(file, @"(^|[\\/])unins\d{3}\.exe$", RegexOptions.IgnoreCase))
            return (file, (args + " /VERYSILENT /SUPPRESSMSGBOXES /NORESTART").Trim());
        if (Regex.IsMatch(args, @"(^|\s)/S(\s|$)", RegexOptions.IgnoreCase)) return (file, args);
        return (file, (args + " /S").Trim());
    }

    /// <summary>
    /// Splits a command line into program and arguments. Entries often leave a path with spaces
    /// unquoted, so an unquoted line is cut after its first ".exe".
    /// </summary>
    internal static (string File, string Args) Split(string line)
    {
        line = Environment.ExpandEnvironmentVariables(line.Trim());
        if (line.StartsWith('"'))
        {
            int end = line.IndexOf('"', 1);
            if (end > 0) return (line[1..end], line[(end + 1)..].Trim());
            return (line.Trim('"'), "");
        }
        int exe = line.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
        int cut = exe >= 0 ? exe + 4 : line.IndexOf(' ');
        if (cut < 0 || cut >= line.Length) return (line, "");
        return (line[..cut], line[cut..].Trim());
    }
}
