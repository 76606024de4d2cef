using System.IO;

namespace ValroNor;

/// <summary>What the quick conversion and the counting actually did, so that it can be looked at afterwards.</summary>
internal static class Log
{
    public static string FilePath = Path.Combine(AppData.Dir, "valronor.log");
    private static readonly object Gate = new();

    public static void Write(string message)
    {
        try
        {
            // The lock serialises appends from several threads in this process. Failures are
            // swallowed so logging never throws into the caller.
            lock (Gate)
            {
                // The directory is created on every write, so the first write works on a fresh
                // machine.
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                File.AppendAllText(FilePath, $"{DateTime.Now:HH:mm:ss.fff} {message}{Environment.NewLine}");
            }
        }
        catch { }
    }
}
