using System.IO;

namespace ValroNor;

/// <summary>Where this program keeps its own notes and diagnostics on this machine.</summary>
internal static class AppData
{
    public static readonly string Dir =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ValroNor");

    /// <summary>Moves the first-run guide flag over from the name this app used to have.</summary>
    public static void MigrateFromOldName()
    {
        // Best effort. Any failure is ignored, so the migration never stops startup.
        try
        {
            string oldFlag = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ClickZero", "guide-shown");
            string newFlag = Path.Combine(Dir, "guide-shown");
            // The copy happens only when the new flag is missing, so an existing flag is never
            // overwritten. The old flag stays in place.
            if (File.Exists(oldFlag) && !File.Exists(newFlag))
            {
                Directory.CreateDirectory(Dir);
                File.Copy(oldFlag, newFlag);
            }
        }
        catch { }
    }
}
