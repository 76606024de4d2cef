using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace ValroNor;

// The commonly used programs that the Start menu listing does not already show — where
// "most used" means how often Explorer's UserAssist record says it was launched. The record
// is where Windows itself keeps track (HKCU\...\UserAssist, whose value names Explorer writes
// ROT-13 encoded); programs it has nothing against are still shown when they appear in a
// fixed list of programs people commonly keep around and rarely look in the Start menu for.
// The Start menu entries found by name supply the icon, the target to launch and the folder
// above it, so nothing here is hard-coded to one machine.
internal static class FrequentPrograms
{
    // Programs worth showing even when UserAssist has nothing against them. Matched against
    // the shortcut's name, case-insensitively, so they are found wherever each person's own
    // Start menu keeps them.
    private static readonly string[] Known =
    {
        "카카오톡", "kakaotalk", "telegram", "텔레그램", "excel", "word", "powerpoint", "outlook",
        "한글", "hwp", "한컴", "chrome", "edge", "whale", "웨일", "zoom", "discord", "slack",
        "notion", "teams", "반디집", "bandizip", "알집", "line", "라인", "vscode", "visual studio code",
        "spotify", "멜론", "steam"
    };

    // Entries that are not programs even when their text matches one above.
    private static readonly string[] Junk =
    {
        "help", "readme", "도움말", "설명서", "website", "웹 사이트", "홈페이지",
        "uninstall", "제거", "언인스톨", "license", "release notes", "safe mode", "안전 모드"
    };

    // (name, shortcut path) of the programs to show, most used first.
    public static List<(string Name, string Path)> Find(int max = 8)
    {
        var runs = RunCounts();
        var picked = new List<(string Name, string Path, int Count, bool Known)>();
        var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var (name, lnk) in RemoteAddWindow.StartMenu())
        {
            var low = name.ToLowerInvariant();
            // This is a substring match on the lower-cased name, so any name containing a Junk
            // entry is dropped.
            if (Junk.Any(low.Contains)) continue;
            // A program is counted under both its shortcut's file name and its target's file name.
            // For example, a shortcut counted 5 times whose target exe was counted 12 times scores
            // 17.
            int count = runs.GetValueOrDefault(Path.GetFileName(lnk).ToLowerInvariant());
            var launch = Target(lnk);
            if (launch is not null) count += runs.GetValueOrDefault(Path.GetFileName(launch).ToLowerInvariant());
            bool known = Known.Any(low.Contains);
            // An entry is kept only if it was launched at least once or its name contains a Known
            // entry.
            if (count <= 0 && !known) continue;
            // Shortcuts are de-duplicated by target path, ignoring case, after the Junk filter and
            // among kept ones only. A shortcut whose target could not be read is never de-duplicated.
            if (launch is not null && !taken.Add(launch)) continue;   // one shortcut, one copy
            picked.Add((name, lnk, count, known));
        }

        // Most used first; among never-used programs the Known list decides how they appear.
        var result = picked.OrderByDescending(x => x.Count).ThenByDescending(x => x.Known)
            .ThenBy(x => x.Name, StringComparer.CurrentCulture).Take(max)
            .Select(x => (x.Name, x.Path)).ToList();
        Log.Write($"frequent programs: {result.Count} (run record {(runs.Count > 0 ? "found" : "none")})");
        return result;
    }

    // How often each program was launched, keyed by file name. UserAssist keeps one run count
    // in the binary data of every counted value, under a ROT-13-encoded value name.
    internal static Dictionary<string, int> RunCounts()
    {
        var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // A registry failure still returns whatever was counted before it. With no record at all,
        // only Known programs are shown.
        try
        {
            using var root = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Explorer\UserAssist");
            if (root is null) return counts;
            foreach (var guid in root.GetSubKeyNames())
            {
                using var folder = root.OpenSubKey(guid + @"\Count");
                if (folder is null) continue;
                foreach (var encoded in folder.GetValueNames())
                {
                    if (folder.GetValue(encoded) is not byte[] data || data.Length < 8) continue;
                    int runs = BitConverter.ToInt32(data, 4);   // the run count lives at offset 4 of Win7+ values
                    // Counts of zero or less, or above a million, are skipped as unusable rather
                    // than clamped.
                    if (runs <= 0 || runs > 1_000_000) continue;
                    // Slashes are normalised so that GetFileName takes the last path component
                    // whichever separator the decoded name uses.
                    var path = Rot13(encoded).Replace('/', '\\');
                    var key = Path.GetFileName(path);
                    if (key.Length == 0) continue;
                    // The same file name found under several GUID folders or paths is summed. For
                    // example, 3 and 4 give 7.
                    counts[key] = counts.GetValueOrDefault(key) + runs;
                }
            }
        }
        catch { }
        return counts;
    }

    /// <summary>
    /// Only ASCII letters rotate; digits, punctuation and non-ASCII characters pass through
    /// unchanged. For example, 'a' becomes 'n', and applying it twice returns the input.
    /// </summary>
    private static string Rot13(string s) => new(s.Select(c =>
        c is >= 'a' and <= 'z' ? (char)('a' + (c - 'a' + 13) % 26) :
        c is >= 'A' and <= 'Z' ? (char)('A' + (c - 'A' + 13) % 26) : c).ToArray());

    // A .lnk's target without opening the folder by hand — WScript.Shell is the shell's own
    // API for this and is present on every machine.
    private static object? _shell;
    private static string? Target(string lnk)
    {
        try
        {
            // The shell object is created once and reused. If the ProgID is missing, the throw is
            // caught and every target reads as null.
            _shell ??= Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell")!);
            var shortcut = _shell!.GetType().InvokeMember("CreateShortcut",
                System.Reflection.BindingFlags.InvokeMethod, null, _shell, new object[] { lnk });
            var path = shortcut?.GetType().InvokeMember("TargetPath",
                System.Reflection.BindingFlags.GetProperty, null, shortcut, null) as string;
            // Only the per-shortcut object is released here; _shell stays alive for the next call.
            if (shortcut is not null) System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shortcut);
            return string.IsNullOrEmpty(path) ? null : path;
        }
        catch { return null; }
    }
}
