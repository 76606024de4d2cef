using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ValroNor;

/// <summary>Convert the picture format, and shrink it down. Both leave the original alone.</summary>
internal static class Converter
{
    /// <summary>Convert the picture to the format the extension says. Returns the path of what came out.</summary>
    public static string ConvertImage(string source, string targetExt)
    {
        // OnLoad decodes the pixels into memory, so the stream can close when the using ends. Only
        // the first frame is kept, so a multi-frame GIF or TIFF loses the rest.
        BitmapSource frame;
        using (var s = File.OpenRead(source))
            frame = BitmapDecoder.Create(s, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0];

        // targetExt must be lowercase with its dot, as in ".jpg". Any other value throws
        // NotSupportedException before anything is written.
        BitmapEncoder enc = targetExt switch
        {
            ".png" => new PngBitmapEncoder(),
            ".jpg" => new JpegBitmapEncoder { QualityLevel = 92 },
            ".bmp" => new BmpBitmapEncoder(),
            ".tiff" => new TiffBitmapEncoder(),
            ".gif" => new GifBitmapEncoder(),
            _ => throw new NotSupportedException(targetExt),
        };

        // Neither format keeps transparency: flatten it onto white rather than black.
        if (targetExt is ".jpg" or ".bmp")
            frame = FlattenOnWhite(frame);

        enc.Frames.Add(BitmapFrame.Create(frame));
        // The output goes beside the source. UniquePath keeps the source safe even when the target
        // extension matches its own.
        var output = UniquePath(Path.Combine(Path.GetDirectoryName(source)!,
                                        Path.GetFileNameWithoutExtension(source) + targetExt));
        using (var s = File.Create(output))
            enc.Save(s);
        return output;
    }

    /// <summary>
    /// Make a picture smaller, for sending. A picture with transparency becomes a PNG,
    /// one without it a JPG. Returns null when shrinking it would not make it smaller, so it is left as it is.
    /// </summary>
    public static string ShrinkImage(string source)
    {
        BitmapSource frame;
        using (var s = File.OpenRead(source))
            frame = BitmapDecoder.Create(s, BitmapCreateOptions.DelayCreation, BitmapCacheOption.OnLoad).Frames[0];

        const double MaxSide = 2560;   // plenty for a shared picture
        var longSide = Math.Max(frame.PixelWidth, frame.PixelHeight);
        if (longSide > MaxSide)
        {
            // 4000×3000 gives f = 2560/4000 = 0.64, so the result is 2560×1920. Pictures already
            // within the limit keep their size.
            var f = MaxSide / longSide;
            frame = new TransformedBitmap(frame, new System.Windows.Media.ScaleTransform(f, f));
        }

        var keepTransparency = HasTransparency(frame);
        BitmapEncoder enc = keepTransparency ? new PngBitmapEncoder() : new JpegBitmapEncoder { QualityLevel = 82 };

        // A JPG has no transparency, and its encoder is stricter than the others about the pixel format.
        if (!keepTransparency && frame.Format != PixelFormats.Bgr24 && frame.Format != PixelFormats.Gray8)
            frame = new FormatConvertedBitmap(frame, PixelFormats.Bgr24, null, 0);

        enc.Frames.Add(BitmapFrame.Create(frame));
        using var ms = new MemoryStream();
        enc.Save(ms);
        // The encoded result is compared with the file on disk. Nothing is written unless it is
        // strictly smaller.
        if (ms.Length >= new FileInfo(source).Length) return null;   // shrinking did not help: leave it as it is

        var output = UniquePath(Path.Combine(Path.GetDirectoryName(source)!,
                                        Path.GetFileNameWithoutExtension(source) + " (줄임)" + (keepTransparency ? ".png" : ".jpg")));
        File.WriteAllBytes(output, ms.ToArray());
        return output;
    }

    /// <summary>Does the picture really use its transparency? A photo saved as PNG with an unused alpha channel does not.</summary>
    private static bool HasTransparency(BitmapSource frame)
    {
        var format = frame.Format;
        // Only formats that can carry alpha or a palette are scanned. For any other format this
        // returns false without reading a pixel.
        if (format != PixelFormats.Bgra32 && format != PixelFormats.Pbgra32 && format != PixelFormats.Prgba64 &&
            format != PixelFormats.Rgba64 && format != PixelFormats.Indexed8 && format != PixelFormats.Indexed4 &&
            format != PixelFormats.Indexed2 && format != PixelFormats.Indexed1)
            return false;

        // Alpha is the 4th byte of a pixel when read as Bgra32 (little-endian).
        var bgra = new FormatConvertedBitmap(frame, PixelFormats.Bgra32, null, 0);
        // Rows are read one at a time, so memory stays at one row however tall the picture is.
        var stride = bgra.PixelWidth * 4;
        var line = new byte[stride];
        for (var y = 0; y < bgra.PixelHeight; y++)
        {
            bgra.CopyPixels(new System.Windows.Int32Rect(0, y, bgra.PixelWidth, 1), line, stride, 0);
            for (var x = 3; x < stride; x += 4)
                if (line[x] < 255) return true;      // this pixel is not fully opaque
        }
        return false;
    }

    /// <summary>Put a transparent picture on white, so a JPG does not turn the transparency into black.</summary>
    internal static BitmapSource FlattenOnWhite(BitmapSource src)
    {
        // Pbgra32 is premultiplied, so each colour byte is already scaled by alpha. Adding
        // 255−alpha then composites over white: alpha 0 gives 255, and half-transparent black
        // (alpha 128) gives 0+127 = 127.
        var bgra = new FormatConvertedBitmap(src, PixelFormats.Pbgra32, null, 0);
        int w = bgra.PixelWidth, h = bgra.PixelHeight;
        var px = new byte[w * h * 4];
        bgra.CopyPixels(px, w * 4, 0);

        // Bgr24 rows are padded to a multiple of 4 bytes: w = 5 gives 15 bytes, rounded up to 16.
        var stride = (w * 3 + 3) & ~3;
        var dst = new byte[stride * h];
        for (var y = 0; y < h; y++)
        {
            int s = y * w * 4, d = y * stride;
            for (var x = 0; x < w; x++)
            {
                var a = 255 - px[s + 3];   // backdrop: what is still missing to make it white
                dst[d]     = (byte)Math.Min(255, px[s] + a);
                dst[d + 1] = (byte)Math.Min(255, px[s + 1] + a);
                dst[d + 2] = (byte)Math.Min(255, px[s + 2] + a);
                s += 4; d += 3;
            }
        }
        var r = BitmapSource.Create(w, h, src.DpiX, src.DpiY, PixelFormats.Bgr24, null, dst, stride);
        // A frozen bitmap is immutable and can be used from other threads.
        r.Freeze();
        return r;
    }

    /// <summary>A name that is not already taken: 층층 (1).jpg, 층층 (2).jpg, ...</summary>
    public static string UniquePath(string path)
    {
        // Directories count as taken too, so a folder of the same name is never chosen.
        if (!File.Exists(path) && !Directory.Exists(path)) return path;

        var dir = Path.GetDirectoryName(path)!;
        var name = Path.GetFileNameWithoutExtension(path);
        var ext = Path.GetExtension(path);
        // There is no upper bound. It counts from 1 until a free name appears, e.g. "notice-ko
        // (글자) (1).txt".
        for (var i = 1; ; i++)
        {
            var candidate = Path.Combine(dir, $"{name} ({i}){ext}");
            if (!File.Exists(candidate) && !Directory.Exists(candidate)) return candidate;
        }
    }
}
