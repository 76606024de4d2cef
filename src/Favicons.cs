using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ValroNor;

/// <summary>
/// Shortcut tiles carry the target site's own icon. favicon.ico straight off the origin costs one tiny request per
/// host; misses are remembered for a week so flaky links don't requery on every open. Disk-cached, tiny memory footprint.
/// </summary>
internal static class Favicons
{
    private static readonly string Dir = Path.Combine(AppData.Dir, "favicons");
    /// <summary>
    /// A null value records a miss for the rest of the session, and the one-week expiry is only
    /// checked for hosts with no entry here.
    /// </summary>
    private static readonly Dictionary<string, ImageSource?> Mem = new(StringComparer.OrdinalIgnoreCase);
    private static readonly HashSet<string> Pending = new(StringComparer.OrdinalIgnoreCase);
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(5) };

    public static event Action? Ready;   // a download finished — let the open window re-key its tiles

    /// <summary>
    /// The file name is the first 16 hex digits of SHA-1 over the lowercased host, so "Example.com"
    /// and "example.com" share one file.
    /// </summary>
    private static string FileFor(string host) =>
        Path.Combine(Dir, Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(
            System.Text.Encoding.UTF8.GetBytes(host.ToLowerInvariant()))).Substring(0, 16));

    /// <summary>Cached icon for a URL, or null (miss remembered, refetch after a week).</summary>
    public static ImageSource? For(string? url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u) || u.Scheme is not ("https" or "http")) return null;
        var host = u.Host;
        if (Mem.TryGetValue(host, out var cached)) return cached;

        var png = FileFor(host) + ".png";
        var none = FileFor(host) + ".none";
        if (File.Exists(png))
        {
            try
            {
                var bi = new BitmapImage();
                // OnLoad reads the file fully and releases it, so Fetch can overwrite it later.
                // Freeze allows use from other threads.
                bi.BeginInit(); bi.CacheOption = BitmapCacheOption.OnLoad; bi.UriSource = new Uri(png); bi.EndInit(); bi.Freeze();
                return Mem[host] = bi;
            }
            catch { }   // corrupt cache — fall through to re-download
        }
        // A miss marker younger than seven days blocks the request, and an older one falls through
        // to a refetch.
        if (File.Exists(none) && DateTime.Now - File.GetLastWriteTime(none) < TimeSpan.FromDays(7)) return Mem[host] = null;

        if (Pending.Add(host)) _ = Fetch(host, png, none);   // background — tile gets its icon on the next rebuild
        return null;
    }

    private static async Task Fetch(string host, string png, string none)
    {
        ImageSource? result = null;
        try
        {
            Directory.CreateDirectory(Dir);
            // This always asks over https, even for an http link. Reading headers first rejects a
            // large declared length before the body arrives, and a missing length counts as 0,
            // which the byte check below catches.
            using var resp = await Http.GetAsync($"https://{host}/favicon.ico", HttpCompletionOption.ResponseHeadersRead);
            if (resp.IsSuccessStatusCode && resp.Content.Headers.ContentLength.GetValueOrDefault() <= 512 * 1024)
            {
                var bytes = await resp.Content.ReadAsByteArrayAsync();
                if (bytes.Length is > 0 and <= 512 * 1024)
                {
                    // favicon.ico is a multi-resolution container; take the frame nearest 32px and re-encode as PNG for the cache.
                    var frame = BitmapDecoder.Create(new MemoryStream(bytes), BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad)
                        .Frames.OrderBy(f => Math.Abs(f.PixelWidth - 32)).First();
                    var enc = new PngBitmapEncoder(); enc.Frames.Add(BitmapFrame.Create(frame));
                    // The icon is written to a temp file and then renamed, so For never loads a
                    // half-written PNG.
                    var tmp = png + ".tmp";
                    using (var fs = File.Create(tmp)) enc.Save(fs);
                    File.Move(tmp, png, overwrite: true);
                    var bi = new BitmapImage();
                    bi.BeginInit(); bi.CacheOption = BitmapCacheOption.OnLoad; bi.UriSource = new Uri(png); bi.EndInit(); bi.Freeze();
                    result = bi;
                }
            }
        }
        catch { }   // network or decode failure — silent

        try { if (result is null) File.WriteAllText(none, ""); } catch { }   // record the miss so it isn't refetched for a week
        // Pending and Mem are updated on the dispatcher, and Ready fires only when an icon
        // arrived.
        Application.Current?.Dispatcher.BeginInvoke(() =>
        {
            Pending.Remove(host);
            Mem[host] = result;
            if (result is not null) Ready?.Invoke();
        });
    }
}
