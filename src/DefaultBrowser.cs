using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Media;

namespace ValroNor;

/// <summary>
/// The browser the user has actually chosen, so the remote's 인터넷 key opens
/// that browser.
/// </summary>
internal static class DefaultBrowser
{
    /// <returns>The chosen browser's executable, or <c>null</c> if it isn't one we can start.</returns>
    public static string? Exe()
    {
        try
        {
            // The size is counted in characters. It is passed in as the buffer's capacity and
            // updated by the call.
            uint size = 520;
            var buf = new StringBuilder((int)size);
            // Asks which executable opens the http protocol. Any nonzero result means there is no
            // usable answer.
            if (AssocQueryString(ASSOCF_IS_PROTOCOL, ASSOCSTR_EXECUTABLE, "http", "open", buf, ref size) != 0) return null;
            var exe = buf.ToString();
            // Only an existing .exe path is returned; anything else is treated as no browser.
            return File.Exists(exe) && exe.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? exe : null;
        }
        catch { return null; }
    }

    public static void Open()
    {
        var exe = Exe();
        // No chosen browser (or an unreadable setting): let the shell open a start page.
        try
        {
            // With no usable executable, the shell is given a web address and opens it in whatever
            // handles it.
            if (exe != null) Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true });
            else Process.Start(new ProcessStartInfo("https://www.naver.com") { UseShellExecute = true });
        }
        catch (Exception e)
        {
            Log.Write("browser start failed: " + e.GetType().Name);
            // If even this fails, nothing more is tried and the error is not reported further.
            try { Process.Start(new ProcessStartInfo("https://www.naver.com") { UseShellExecute = true }); } catch { }
        }
    }

    /// <summary>The chosen browser's own icon, cached for its executable.</summary>
    public static ImageSource? Icon()
    {
        var exe = Exe();
        if (exe == null) return null;
        // Exe() is queried on every call, but the icon is loaded again only when the executable
        // path changes.
        if (_iconFor != exe) { _icon = ShellIcon.For(exe); _iconFor = exe; }
        return _icon;
    }

    private static ImageSource? _icon;
    private static string? _iconFor;

    private const int ASSOCF_IS_PROTOCOL = 0x1000;
    private const int ASSOCSTR_EXECUTABLE = 2;

    [DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
    private static extern int AssocQueryString(int flags, int str, string assoc, string? extra, StringBuilder outBuf, ref uint outLen);
}
