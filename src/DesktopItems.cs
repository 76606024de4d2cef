using System.IO;

namespace ValroNor;

/// <summary>Shortcuts sitting directly on the Desktop — both per-user and all-user.</summary>
internal static class DesktopItems
{
    internal static string[]? TestFolders;   // test hook

    /// <summary>
    /// Top-level entries of Desktop + Public\Desktop, folders included. Hidden and system items, desktop.ini,
    /// Office lock files and uninstallers are skipped.
    /// </summary>
    public static List<(string Name, string Path)> Find()
    {
        // Tests can point this at other folders instead of the two real desktops.
        var roots = TestFolders ?? new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory),
        };

        // Key is the display name plus the extension, case-insensitive. The user desktop is read
        // first, so its copy wins over the same item on the public desktop.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var list = new List<(string, string)>();
        foreach (var root in roots)
        {
            if (string.IsNullOrEmpty(root) || !Directory.Exists(root)) continue;

            IEnumerable<string> entries;
            try
            {
                // ToList runs the whole listing inside the try, so a failure partway through skips
                // this root.
                entries = Directory.EnumerateFileSystemEntries(root, "*", new EnumerationOptions
                {
                    IgnoreInaccessible = true,
                    AttributesToSkip = FileAttributes.Hidden | FileAttributes.System,
                }).ToList();
            }
            catch { continue; }   // remote desktop share offline, etc.

            foreach (var e in entries)
            {
                var fileName = Path.GetFileName(e);
                if (fileName.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase) || fileName.StartsWith("~$")) continue;

                // Folders keep their whole name, because stripping an extension would cut a dotted
                // folder name.
                var name = Directory.Exists(e) ? fileName : Path.GetFileNameWithoutExtension(e);
                if (name.Contains("uninstall", StringComparison.OrdinalIgnoreCase) || name.Contains("제거") || name.Contains("언인스톨")) continue;
                if (seen.Add(name + "|" + Path.GetExtension(e))) list.Add((name, e));
            }
        }
        return list
            .OrderBy(x => Sort(x.Item2))
            .ThenBy(x => x.Item1, StringComparer.CurrentCulture)
            .ToList();
    }

    // Shortcuts first (launchers), then folders (data), then other files.
    internal static int Sort(string p)
    {
        // The extension is checked before the disk, so a folder named with ".lnk" still sorts with
        // the shortcuts.
        var ext = Path.GetExtension(p).ToLowerInvariant();
        if (ext is ".lnk" or ".url" or ".exe") return 0;
        return Directory.Exists(p) ? 1 : 2;
    }
}
