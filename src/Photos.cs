using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using Application = System.Windows.Application;
using Clipboard = System.Windows.Clipboard;
using Forms = System.Windows.Forms;

namespace ValroNor;

static class Photos
{
    private static readonly HashSet<string> PictureExts = new(StringComparer.OrdinalIgnoreCase)
        { ".png", ".jpg", ".jpeg", ".bmp", ".tif", ".tiff", ".gif", ".webp", ".heic", ".heif", ".avif" };

    public static bool IsPicture(string path) => PictureExts.Contains(Path.GetExtension(path));

    /// <summary>Pictures → one PDF, one photo per page at its own size.</summary>
    public static string MakePdf(IReadOnlyList<string> pictures, Job job)
    {
        var imgs = new List<(int W, int H, byte[] Jpg)>();
        for (var i = 0; i < pictures.Count; i++)
        {
            job.Token.ThrowIfCancellationRequested();
            var flat = OnWhite(ImageDecoders.Load(pictures[i]));
            imgs.Add((flat.PixelWidth, flat.PixelHeight, EncodeJpeg(flat, 92)));
            job.Progress?.Invoke((i + 1.0) / pictures.Count);
        }
        var dir = Path.GetDirectoryName(pictures[0])!;
        var name = pictures.Count == 1
            ? Path.GetFileNameWithoutExtension(pictures[0])
            : Path.GetFileName(dir) is { Length: > 0 } f ? f : "사진 모음";
        var path = Converter.UniquePath(Path.Combine(dir, name + ".pdf"));
        WritePdf(path, imgs);
        return path;
    }

    /// <summary>One image → one PDF whose page is exactly <paramref name="widthMm"/>×<paramref name="heightMm"/>.</summary>
    public static void WriteSheetPdf(string path, int w, int h, byte[] jpeg, double widthMm, double heightMm) =>
        WritePdf(path, new() { (w, h, jpeg) }, (widthMm * 72 / 25.4, heightMm * 72 / 25.4));

    // One JPEG stream per page.
    private static void WritePdf(string path, List<(int W, int H, byte[] Jpg)> images,
                                 (double, double)? pagePt = null)
    {
        var tmp = path + ".valronor-tmp";
        using var fs = new FileStream(tmp, FileMode.CreateNew);
        var offsets = new long[3 + images.Count * 3];
        void w(string s) { var b = Encoding.ASCII.GetBytes(s); fs.Write(b, 0, b.Length); }
        w("%PDF-1.4\n");
        fs.Write(new byte[] { 0x25, 0xE2, 0xE3, 0xCF, 0xD3, (byte)'\n' }); // binary marker
        var kids = string.Join(" ", images.Select((_, i) => $"{3 + i * 3} 0 R"));
        void obj(int id, Action body) { offsets[id] = fs.Position; w($"{id} 0 obj\n"); body(); w("\nendobj\n"); }
        obj(1, () => w("<< /Type /Catalog /Pages 2 0 R >>"));
        obj(2, () => w($"<< /Type /Pages /Kids [{kids}] /Count {images.Count} >>"));
        for (var i = 0; i < images.Count; i++)
        {
            var (imW, imH, jpg) = images[i];
            var page = 3 + i * 3; var img = page + 1; var cont = page + 2;
            var pageW = (pagePt?.Item1 ?? imW * 0.75).ToString("0.##", CultureInfo.InvariantCulture);
            var pageH = (pagePt?.Item2 ?? imH * 0.75).ToString("0.##", CultureInfo.InvariantCulture);
            obj(page, () => w($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {pageW} {pageH}] /Resources << /XObject << /Im{i} {img} 0 R >> >> /Contents {cont} 0 R >>"));
            obj(img, () =>
            {
                w($"<< /Type /XObject /Subtype /Image /Width {imW} /Height {imH} /ColorSpace /DeviceRGB /BitsPerComponent 8 /Filter /DCTDecode /Length {jpg.Length} >>\nstream\n");
                fs.Write(jpg); w("\nendstream");
            });
            var content = $"q {pageW} 0 0 {pageH} 0 0 cm /Im{i} Do Q";
            obj(cont, () => w($"<< /Length {content.Length} >>\nstream\n{content}\nendstream"));
        }
        var size = 3 + images.Count * 3;
        var xref = fs.Position;
        var sb = new StringBuilder($"xref\n0 {size}\n0000000000 65535 f \n");
        for (var i = 1; i < size; i++) sb.Append($"{offsets[i]:0000000000} 00000 n \n");
        w(sb.ToString());
        w($"trailer\n<< /Size {size} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF");
        fs.Close();
        System.IO.File.Move(tmp, path);
    }

    /// <summary>Every HEIC left in these folders → a .jpg sitting next to it.</summary>
    public static int FoldersHeicToJpg(IEnumerable<string> folders, Job job, out int found)
    {
        var files = folders.SelectMany(f => Directory.EnumerateFiles(f, "*", SearchOption.AllDirectories))
                           .Where(ImageDecoders.IsHeic).ToList();
        found = files.Count;
        var done = 0;
        for (var i = 0; i < files.Count; i++)
        {
            job.Token.ThrowIfCancellationRequested();
            var flat = OnWhite(ImageDecoders.Load(files[i]));
            File.WriteAllBytes(Converter.UniquePath(Path.ChangeExtension(files[i], ".jpg")), EncodeJpeg(flat, 92));
            done++;
            job.Progress?.Invoke((i + 1.0) / files.Count);
        }
        return done;
    }

    /// <summary>Writes a copy with the GPS block removed. Everything else — orientation, colour profile, the rest of the Exif segment — is copied byte for byte; the GPS IFD is
    ///  zeroed in place rather than dropped, so no other offset in the file has to move. Null when there was no GPS to take out.</summary>
    public static string? StripLocation(string path)
    {
        var b = File.ReadAllBytes(path);
        byte[]? data = b.Length > 3 && b[0] == 0xFF && b[1] == 0xD8 ? StripJpeg(b)
                     : b.Length > 8 && b[0] == 0x89 && b[1] == 0x50 ? StripPng(b)
                     : throw new UserMessageException("위치정보 지우기는 아직 JPG·PNG만 됩니다.");
        if (data is null) return null; // nothing there
        var dest = Converter.UniquePath(Path.Combine(Path.GetDirectoryName(path)!,
            Path.GetFileNameWithoutExtension(path) + " (위치정보 삭제)" + Path.GetExtension(path)));
        File.WriteAllBytes(dest, data);
        return dest;
    }

    private static byte[]? StripJpeg(byte[] b)
    {
        var o = new MemoryStream(b.Length);
        o.Write(b, 0, 2);
        var i = 2; var removed = false;
        while (i + 4 <= b.Length && b[i] == 0xFF)
        {
            var marker = b[i + 1];
            if (marker == 0xDA || marker == 0xD9) break; // scan data follows; the rest is pixels
            var len = (b[i + 2] << 8) | b[i + 3];        // includes these two length bytes
            if (len < 2 || i + 2 + len > b.Length) break;
            var payload = i + 4; var next = i + 2 + len;
            if (marker == 0xE1 && Starts(b, payload, "Exif\0\0"))
            { if (ZeroGps(b, payload + 6, next)) removed = true; }
            else if (marker == 0xE1 && Starts(b, payload, "http://ns.adobe.com/xap/1.0/\0") && Contains(b, payload, next, "GPS"))
            { removed = true; i = next; continue; } // the XMP packet carries a second copy of the location
            o.Write(b, i, next - i);
            i = next;
        }
        if (!removed) return null;
        o.Write(b, i, b.Length - i);
        return o.ToArray();
    }

    private static byte[]? StripPng(byte[] b)
    {
        var o = new MemoryStream(b.Length);
        o.Write(b, 0, 8);
        var i = 8; var removed = false;
        while (i + 12 <= b.Length)
        {
            var len = (b[i] << 24) | (b[i + 1] << 16) | (b[i + 2] << 8) | b[i + 3];
            if (len < 0 || i + 12 + len > b.Length) break;
            var type = Encoding.ASCII.GetString(b, i + 4, 4);
            var data = i + 8; var next = i + 12 + len;
            if (type == "eXIf" && ZeroGps(b, data, data + len))
            {
                removed = true;
                // The chunk's CRC covers type+data.
                var crc = Crc32(b, i + 4, len + 4);
                b[next - 4] = (byte)(crc >> 24); b[next - 3] = (byte)(crc >> 16);
                b[next - 2] = (byte)(crc >> 8); b[next - 1] = (byte)crc;
            }
            else if (type == "iTXt" && Starts(b, data, "XML:com.adobe.xmp") && Contains(b, data, data + len, "GPS"))
            { removed = true; i = next; continue; }
            o.Write(b, i, next - i);
            i = next;
        }
        if (!removed) return null;
        o.Write(b, i, b.Length - i);
        return o.ToArray();
    }

    /// <summary>TIFF structure (Exif in JPEG APP1, eXIf in PNG) → every entry of the GPS IFD and every value it points at turn to zero. True when there was one.</summary>
    private static bool ZeroGps(byte[] b, int tiff, int end)
    {
        if (end - tiff < 8) return false;
        var le = b[tiff] == 0x49;
        ushort U16(int at) => le ? (ushort)(b[at] | (b[at + 1] << 8)) : (ushort)((b[at] << 8) | b[at + 1]);
        uint U32(int at) => le
            ? (uint)(b[at] | (b[at + 1] << 8) | (b[at + 2] << 16) | (b[at + 3] << 24))
            : (uint)((b[at] << 24) | (b[at + 1] << 16) | (b[at + 2] << 8) | b[at + 3]);
        // Reject any offset that points outside this block — a damaged directory must not reach b[x].
        bool In(int at, int size) => at >= tiff && size >= 0 && at + size <= end;
        var ifd = tiff + (int)U32(tiff + 4);
        if (!In(ifd, 2)) return false;
        var n = U16(ifd);
        var ptr = -1;
        for (var k = 0; k < n; k++)
        {
            var e = ifd + 2 + k * 12;
            if (!In(e, 12)) return false;
            if (U16(e) == 0x8825) { ptr = tiff + (int)U32(e + 8); break; }
        }
        if (ptr < 0 || !In(ptr, 2)) return false;
        var m = U16(ptr);
        if (m == 0) return false;
        // Blank each entry's value, then the entry itself.
        var sizes = new[] { 0, 1, 1, 2, 4, 8, 1, 1, 2, 4, 8, 4, 8 }; // TIFF type sizes 1–12
        for (var k = 0; k < m; k++)
        {
            var e = ptr + 2 + k * 12;
            if (!In(e, 12)) break;
            var type = U16(e + 2); var count = U32(e + 4);
            var size = type is > 0 and < 13 ? sizes[type] : 1;
            // The value either fits in the entry's own slot (≤4 bytes) or sits at an offset; a huge count must never overflow into a negative length and reach Array.Clear.
            var len = (long)size * count;
            if (len > 4 && len < int.MaxValue) { var v = tiff + (int)U32(e + 8); if (In(v, (int)len)) Array.Clear(b, v, (int)len); }
            Array.Clear(b, e, 12);
        }
        b[ptr] = 0; b[ptr + 1] = 0; // the entry count: readers walk exactly this many and never find GPS
        return true;
    }

    private static bool Starts(byte[] b, int at, string s) =>
        at + s.Length <= b.Length && Encoding.ASCII.GetString(b, at, s.Length) == s;

    private static bool Contains(byte[] b, int start, int end, string s) =>
        Encoding.ASCII.GetString(b, start, end - start).Contains(s, StringComparison.Ordinal);

    private static uint Crc32(byte[] b, int start, int count)
    {
        var c = 0xFFFFFFFFu;
        for (var k = start; k < start + count; k++) { c ^= b[k]; for (var i = 0; i < 8; i++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1; }
        return c ^ 0xFFFFFFFFu;
    }

    /// <summary>Flattens alpha onto white. JPEG has no alpha, and letting the encoder guess leaves a transparent PNG pure black — a scanned signature page on black is useless.</summary>
    public static BitmapSource OnWhite(BitmapSource src) => Converter.FlattenOnWhite(src);

    public static byte[] EncodeJpeg(BitmapSource bmp, int quality)
    {
        var enc = new JpegBitmapEncoder { QualityLevel = quality };
        enc.Frames.Add(BitmapFrame.Create(bmp));
        using var ms = new MemoryStream();
        enc.Save(ms);
        return ms.ToArray();
    }
}
