using System.Runtime.InteropServices;

namespace ValroNor;

/// <summary>
/// A known folder's actual path, so a folder the user has moved (Documents,
/// Pictures, …) is still found where it is.
/// </summary>
internal static class KnownFolder
{
    public static readonly Guid Downloads = new("374DE290-123F-4565-9164-39C4925E467B");
    public static readonly Guid Documents = new("FDD39AD0-238F-46AF-ADB4-6C85480369C7");
    public static readonly Guid Desktop = new("B4BFCC3A-DB2C-424C-B029-7FE99A87C641");
    public static readonly Guid Screenshots = new("B7BEDE81-DF94-4682-A7D8-57A52620B86F");

    [DllImport("shell32.dll")]
    private static extern int SHGetKnownFolderPath([MarshalAs(UnmanagedType.LPStruct)] Guid id, uint flags, nint token, out nint path);

    public static string? Path(Guid id)
    {
        // Flags 0 and a null token ask for the current user's folder. A nonzero result means no
        // path, returned as null.
        if (SHGetKnownFolderPath(id, 0, 0, out var ptr) != 0) return null;
        // The shell allocates the returned string, so it is freed here even if the conversion
        // throws.
        try   { return Marshal.PtrToStringUni(ptr); }
        finally { Marshal.FreeCoTaskMem(ptr); }
    }
}
