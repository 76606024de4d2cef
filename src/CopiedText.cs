using System.Windows;

namespace ValroNor;

/// <summary>
/// The text on the clipboard, or empty when there is none or it can't be read.
/// </summary>
internal static class CopiedText
{
    public static string Get()
    {
        // Any failure to read the clipboard is logged by type name and read as empty text.
        try { return Clipboard.ContainsText() ? Clipboard.GetText() : ""; }
        catch (Exception e) { Log.Write("clipboard read failed: " + e.GetType().Name); return ""; }
    }
}
