using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ValroNor;

/// <summary>An error whose message is meant for the user; an optional detail goes to the log.</summary>
internal sealed class UserMessageException : Exception
{
    public UserMessageException(string message) : base(message) { }

    public UserMessageException(string message, string detail) : base(message)
    {
        Log.Write(detail);
    }
}

/// <summary>The first frame of an image, read through the Windows imaging codecs.</summary>
internal sealed class WicDecoder : IImageDecoder
{
    public string Name => "Windows";

    public bool Handles(string extension) => true;

    public BitmapSource Decode(string path)
    {
        using var s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        var frame = BitmapDecoder.Create(s, BitmapCreateOptions.PreservePixelFormat | BitmapCreateOptions.IgnoreColorProfile, BitmapCacheOption.OnLoad).Frames[0];
        frame.Freeze();
        return frame;
    }
}

/// <summary>Tries each decoder in turn and turns the result upright.</summary>
internal static class ImageDecoders
{
    public const string HeicCodecMessage = "HEIC 사진을 열려면 Microsoft Store의 'HEVC 비디오 확장'이 필요합니다.";

    private static readonly List<IImageDecoder> All = [new WicDecoder(), new LibHeifDecoder()];

    public static bool IsHeic(string path) =>
        path.EndsWith(".heic", StringComparison.OrdinalIgnoreCase) || path.EndsWith(".heif", StringComparison.OrdinalIgnoreCase);

    public static BitmapSource Load(string path)
    {
        var ext = Path.GetExtension(path);
        foreach (var d in All.Where(d => d.Handles(ext)))
        {
            try
            {
                var img = d.Decode(path);
                return Orient(img, Orientation(img));
            }
            catch (Exception ex) { Log.Write($"decoder {d.Name} could not read {path}: {ex.GetType().Name}: {ex.Message}"); }
        }
        // A HEIC that no decoder could read: point at the missing codec.
        if (IsHeic(path)) throw new UserMessageException(HeicCodecMessage);
        throw new UserMessageException("이 사진을 열 수 없습니다.");
    }

    private static int Orientation(BitmapSource frame)
    {
        try { if (frame.Metadata is BitmapMetadata md && md.GetQuery("System.Photo.Orientation") is ushort o) return o; }
        catch { /* no EXIF block: nothing to undo */ }
        return 1;
    }

    /// <summary>EXIF orientation → the flip/rotate that puts the pixels upright, applied on top of the frame that was read. Orientation 1 — most files — returns the
    /// source untouched, so normal photos pay nothing.</summary>
    private static BitmapSource Orient(BitmapSource src, int orientation)
    {
        Transform? t = orientation switch
        {
            2 => new ScaleTransform(-1, 1),
            3 => new RotateTransform(180),
            4 => new ScaleTransform(1, -1),
            5 => new TransformGroup { Children = { new ScaleTransform(-1, 1), new RotateTransform(270) } },
            6 => new RotateTransform(90),
            7 => new TransformGroup { Children = { new ScaleTransform(-1, 1), new RotateTransform(90) } },
            8 => new RotateTransform(270),
            _ => null,
        };
        if (t is null) return src;
        var tb = new TransformedBitmap(src, t);
        tb.Freeze();
        return tb;
    }
}
