/*
 * Collects the http and https bookmarks from the bookmark bar of three Chromium-family browsers'
 * default profiles under local app data. Available builds each browser's Bookmarks path and keeps
 * only browsers whose file exists and yields at least one bookmark from Read. Read parses the JSON
 * and hands roots.bookmark_bar to Walk, which recurses into children and appends (name, url) pairs
 * to a shared list.
 */
using System.IO;
using System.Text.Json;

namespace ValroNor;

/// <summary>Favorites bar of the browser, verbatim. Chromium-family = Chrome / Edge / Whale (same file layout).</summary>
internal static class BrowserBookmarks
{
    /// <summary>
    /// When set, replaces the local app data folder as the root of all three paths.
    /// </summary>
    internal static string? TestLocalAppData;   // test hook

    internal sealed record Browser(string Name, string File);

    public static List<Browser> Available()
    {
        var local = TestLocalAppData ?? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var candidates = new[]
        {
            new Browser("크롬", Path.Combine(local, @"Google\Chrome\User Data\Default\Bookmarks")),
            new Browser("엣지", Path.Combine(local, @"Microsoft\Edge\User Data\Default\Bookmarks")),
            new Browser("웨일", Path.Combine(local, @"Naver\Naver Whale\User Data\Default\Bookmarks")),
        };
        return candidates.Where(b => File.Exists(b.File) && Read(b).Count > 0).ToList();
    }

    public static List<(string Name, string Url)> Read(Browser b)
    {
        var list = new List<(string Name, string Url)>();
        try
        {
            // These share flags let the open succeed while a running browser still has the file
            // open for writing or replaces it.
            using var fs = new FileStream(b.File, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            using var doc = JsonDocument.Parse(fs);
            if (!doc.RootElement.TryGetProperty("roots", out var roots) || !roots.TryGetProperty("bookmark_bar", out var bar)) return list;
            Walk(bar, 0, list);
        }
        catch (Exception ex) { Log.Write("bookmarks unreadable: " + ex.GetType().Name); }
        // Keeps the first pair for each URL in walk order, so the result can be shorter than the
        // 300-entry cap.
        return list.GroupBy(x => x.Url).Select(g => g.First()).ToList();   // folders can repeat a URL
    }

    private static void Walk(JsonElement node, int depth, List<(string, string)> list)
    {
        // The bar itself is depth 0, so nodes up to six levels below it are visited. Each call
        // adds at most one pair, so the list stops at exactly 300.
        if (list.Count >= 300 || depth > 6) return;   // cap both width and depth — a disk file shouldn't freeze the tray
        var type = node.TryGetProperty("type", out var t) ? t.GetString() ?? "" : "";
        if (type == "url" && node.TryGetProperty("url", out var u))
        {
            var url = u.GetString();
            if (url is not null && (url.StartsWith("https://", StringComparison.OrdinalIgnoreCase) || url.StartsWith("http://", StringComparison.OrdinalIgnoreCase)))
            {
                var name = node.TryGetProperty("name", out var nm) ? (nm.GetString() ?? "").Trim() : "";
                // A missing or whitespace-only name falls back to RemoteStore.ShortName of the
                // URL.
                list.Add((name.Length > 0 ? name : RemoteStore.ShortName(url), url));
            }
        }
        if (node.TryGetProperty("children", out var kids) && kids.ValueKind == JsonValueKind.Array)
            foreach (var k in kids.EnumerateArray()) Walk(k, depth + 1, list);
    }
}
