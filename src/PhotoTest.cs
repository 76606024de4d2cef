/*
 * Runs the photo actions against real files in a test folder and writes a PASS/FAIL line for each
 * check to the log and to report.txt. Run builds its own JPEGs with known metadata, strips
 * location from one, decodes any HEIC files, converts a folder of them to JPG twice, builds a PDF,
 * and loads every file in the fuzz folder. Later sections reuse files made earlier: the PDF step
 * looks for gps.jpg and plain.jpg in the out folder, and the folder and PDF steps reuse the HEIC
 * list. It returns 1 if any check failed, else 0.
 */
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Clipboard = System.Windows.Clipboard;

namespace ValroNor;

/// <summary>
/// Checks the photo actions on real files: location removed copies, HEIC reading in every
/// decoder, the HEIC to JPG folder, the PDF, and files that are broken on purpose.
/// </summary>
internal static class PhotoTest
{
    public static int Run(string folder)
    {
        var report = new StringBuilder();
        int failures = 0;
        void AddLine(string s) { report.AppendLine(s); Log.Write("photo test: " + s); }
        // A failed check bumps the count but never stops the run, so one report lists every
        // result.
        void Check(bool ok, string what)
        {
            if (!ok) failures++;
            AddLine((ok ? "PASS" : "FAIL") + " " + what);
        }
        string outRoot = Path.Combine(folder, "out");
        string OutPath(string n) => Path.Combine(outRoot, n);
        // Clearing the out folder first matters because the File.Copy calls below throw if their
        // target already exists.
        if (Directory.Exists(outRoot)) Directory.Delete(outRoot, recursive: true);
        Directory.CreateDirectory(outRoot);

        // A picture of our own, with GPS data and a rotation code, made from real pixels.
        try
        {
            string gps = Path.Combine(outRoot, "gps.jpg");
            // Orientation 6 is the EXIF code for a picture turned a quarter turn, so the 640x400
            // pixels display as portrait.
            MakeJpeg(gps, withGps: true, orientation: 6);
            string gpsHash = Hash(gps);
            Check(ReadGps(gps) != null && ReadOrientation(gps) == 6, "test picture has GPS and orientation 6");

            string cleared = Photos.StripLocation(gps);
            Check(cleared != null && File.Exists(cleared), "location removed copy made: " + Path.GetFileName(cleared));
            if (cleared != null)
            {
                Check(ReadGps(cleared) == null, "copy has no GPS");
                Check(ReadOrientation(cleared) == 6, "copy keeps orientation 6");
                Check(ReadDate(cleared) == "2026:12:07 10:00:00", "copy keeps the date taken");
                // Pixels are compared decoded, not as bytes, because removing the GPS block
                // rewrites the file while the image should stay the same.
                Check(SamePixels(gps, cleared), "picture itself unchanged (same pixels)");
                Check(new FileInfo(cleared).Length <= new FileInfo(gps).Length, "copy is not larger");
            }
            Check(Hash(gps) == gpsHash, "original untouched");

            string plain = Path.Combine(outRoot, "plain.jpg");
            MakeJpeg(plain, withGps: false, orientation: 1);
            Check(Photos.StripLocation(plain) is null, "picture without GPS: nothing made");
        }
        catch (Exception x) { failures++; AddLine("FAIL location removal threw " + x); }

        // The HEIC files in the heic folder.
        string heicFolder = Path.Combine(folder, "heic");
        string[] heic = Directory.Exists(heicFolder)
            ? Directory.GetFiles(heicFolder).Where(ImageDecoders.IsHeic).ToArray() : Array.Empty<string>();
        AddLine($"libheif available: {LibHeifDecoder.Available}");
        foreach (string file in heic)
        {
            string wicSays;
            // A failure of the Windows decoder is only noted in the text and is not counted as a
            // failure; any exception inside the next try block does count.
            try { var wic = new WicDecoder().Decode(file); wicSays = $"reads {wic.PixelWidth}x{wic.PixelHeight}"; }
            catch (Exception x) { wicSays = "cannot read (" + x.GetType().Name + ")"; }
            try
            {
                var b = ImageDecoders.Load(file);           // what the other actions use
                var lib = new LibHeifDecoder().Decode(file);
                string jpg = Path.Combine(outRoot, Path.GetFileNameWithoutExtension(file) + ".jpg");
                File.WriteAllBytes(jpg, Photos.EncodeJpeg(Photos.OnWhite(b), 85));
                Check(b.PixelWidth > 0, $"HEIC {Path.GetFileName(file)}: {b.PixelWidth}x{b.PixelHeight} (Windows decoder {wicSays}; libheif {lib.PixelWidth}x{lib.PixelHeight}) -> {Path.GetFileName(jpg)}");
            }
            catch (Exception x) { failures++; AddLine("FAIL HEIC " + Path.GetFileName(file) + ": " + x.Message); }
        }

        // The HEIC to JPG folder action on a folder holding those same HEIC files.
        if (heic.Length > 0)
        {
            try
            {
                string photos = Path.Combine(outRoot, "아이폰 사진");
                string nested = Path.Combine(photos, "하위 폴더");
                Directory.CreateDirectory(nested);
                // Even-indexed files go to the top folder and odd ones to the subfolder. With
                // three HEIC files, two land on top and one below, and the extra copy of the first
                // makes four to find.
                for (int i = 0; i < heic.Length; i++)
                    File.Copy(heic[i], Path.Combine(i % 2 == 0 ? photos : nested, Path.GetFileName(heic[i])));
                File.Copy(heic[0], Path.Combine(nested, "두번째 " + Path.GetFileName(heic[0])));

                var before = Directory.GetFiles(photos, "*", SearchOption.AllDirectories)
                    .ToDictionary(f => f, Hash);
                int made = Photos.FoldersHeicToJpg(new[] { photos }, new Job(), out int found);
                var jpgs = Directory.GetFiles(photos, "*.jpg", SearchOption.AllDirectories);
                Check(found == heic.Length + 1 && made == found && jpgs.Length == found,
                    $"folder to JPG: found {found}, made {made}, JPGs {jpgs.Length}");
                Check(before.All(kv => Hash(kv.Key) == kv.Value), "folder originals untouched");

                // The second run sees the same HEIC files with their JPGs already beside them, so
                // the JPG count must exactly double.
                int madeAgain = Photos.FoldersHeicToJpg(new[] { photos }, new Job(), out _);
                Check(Directory.GetFiles(photos, "*.jpg", SearchOption.AllDirectories).Length == found * 2,
                    $"second run makes new names, never overwrites ({madeAgain} more)");
            }
            catch (Exception x) { failures++; AddLine("FAIL folder to JPG threw " + x); }
        }
        else AddLine("SKIP HEIC tests: no files in heic\\");

        // The picture to PDF.
        try
        {
            string pdfDir = Path.Combine(outRoot, "pdf");
            Directory.CreateDirectory(pdfDir);
            // Only pictures that the location step managed to create are copied, so the page count
            // is compared with the list actually passed in.
            var pics = new[] { "gps.jpg", "plain.jpg" }.Select(OutPath).Where(File.Exists)
                .Select(p => { string q = Path.Combine(pdfDir, Path.GetFileName(p)); File.Copy(p, q); return q; }).ToList();
            if (heic.Length > 0) { string q = Path.Combine(pdfDir, Path.GetFileName(heic[0])); File.Copy(heic[0], q); pics.Add(q); }
            string pdf = Photos.MakePdf(pics, new Job());
            // Latin-1 maps every byte to one character, so binary image streams cannot break the
            // text search.
            string text = Encoding.Latin1.GetString(File.ReadAllBytes(pdf));
            // The negative lookahead skips /Pages, the page tree node, so only single page objects
            // are counted.
            int pages = Regex.Matches(text, @"/Type\s*/Page(?!s)").Count;
            Check(text.StartsWith("%PDF-") && text.TrimEnd().EndsWith("%%EOF") && pages == pics.Count,
                $"PDF {Path.GetFileName(pdf)}: {pages} page(s) for {pics.Count} picture(s), {new FileInfo(pdf).Length / 1024} KB");
            // Takes the first MediaBox in the file; with gps.jpg present the test expects height
            // above width, for example 400 wide by 640 high.
            var box = Regex.Match(text, @"/MediaBox\s*\[\s*0\s+0\s+([\d.]+)\s+([\d.]+)");
            Check(box.Success && double.Parse(box.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture) > double.Parse(box.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture),
                $"rotated picture gives a portrait page ({box.Groups[1].Value} x {box.Groups[2].Value})");
        }
        catch (Exception x) { failures++; AddLine("FAIL PDF threw " + x); }

        // Files that are broken on purpose: never a crash.
        string fuzz = Path.Combine(folder, "fuzz");
        if (Directory.Exists(fuzz))
        {
            int openedFine = 0, refused = 0;
            foreach (string f in Directory.GetFiles(fuzz))
            {
                string copy = Path.Combine(outRoot, "fuzz-" + Path.GetFileName(f));
                File.Copy(f, copy);
                // Only UserMessageException counts as a refusal; any other exception is not caught
                // here and leaves Run.
                try { ImageDecoders.Load(copy); openedFine++; }
                catch (UserMessageException) { refused++; }
            }
            // Reaching this line is the test itself, so the check is passed as true.
            Check(true, $"broken files: {openedFine} read, {refused} refused politely, no crash");
        }

        AddLine(failures == 0 ? "ALL PASSED" : $"{failures} FAILED");
        File.WriteAllText(Path.Combine(folder, "report.txt"), report.ToString(), Encoding.UTF8);
        return failures > 0 ? 1 : 0;
    }

    // ---- test pictures we make ourselves, from real pixel data ----

    internal static void MakeJpeg(string path, bool withGps, ushort orientation)
    {
        // Red rises across the width and green down the height, with a stripe of full blue in the
        // first 60 columns. For example the pixel at x 639 has red 639 * 255 / 640, which is 254.
        const int w = 640, h = 400;
        var px = new byte[w * h * 3];
        for (int y = 0; y < h; y++) for (int x = 0; x < w; x++)
        {
            int i = (y * w + x) * 3;
            px[i] = (byte)(x * 255 / w); px[i + 1] = (byte)(y * 255 / h); px[i + 2] = (byte)(x < 60 ? 255 : 90);
        }
        BitmapSource photo = BitmapSource.Create(w, h, 96, 96, PixelFormats.Rgb24, null, px, w * 3);
        var meta = new BitmapMetadata("jpg");
        // Tag 274 is the EXIF orientation and tag 36867 the date taken, both written in the main
        // EXIF block.
        meta.SetQuery("/app1/ifd/{ushort=274}", orientation);
        meta.SetQuery("/app1/ifd/exif/{ushort=36867}", "2026:12:07 10:00:00");
        if (withGps)
        {
            meta.SetQuery("/app1/ifd/gps/{ushort=1}", "N");
            // Latitude and longitude are stored as three rationals (degrees, minutes, seconds), so
            // Rational(59_94, 100) stands for 59.94 seconds.
            meta.SetQuery("/app1/ifd/gps/{ushort=2}", new ulong[] { Rational(37, 1), Rational(33, 1), Rational(59_94, 100) });
            meta.SetQuery("/app1/ifd/gps/{ushort=3}", "E");
            meta.SetQuery("/app1/ifd/gps/{ushort=4}", new ulong[] { Rational(126, 1), Rational(58, 1), Rational(41_22, 100) });
        }
        var encoder = new JpegBitmapEncoder { QualityLevel = 90 };
        encoder.Frames.Add(BitmapFrame.Create(photo, null, meta, null));
        using var stream = File.Create(path);
        encoder.Save(stream);
    }

    /// <summary>A number the way a camera stores it: numerator and denominator.</summary>
    static ulong Rational(uint num, uint den) => ((ulong)den << 32) | num;

    static BitmapMetadata? Meta(string path)
    {
        using var stream = File.OpenRead(path);
        // OnLoad makes the decoder read everything before the stream is disposed at the end of the
        // method.
        return BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad)
            .Frames[0].Metadata as BitmapMetadata;
    }

    /// <summary>
    /// Any exception, from a missing tag to a file that cannot be decoded, comes back as null, the
    /// same as an absent value.
    /// </summary>
    static object? Query(string path, string q) { try { return Meta(path)?.GetQuery(q); } catch { return null; } }

    /// <summary>
    /// A file counts as having GPS if either the latitude or the longitude tag is readable.
    /// </summary>
    internal static object? ReadGps(string path)
        => Query(path, "/app1/ifd/gps/{ushort=2}") ?? Query(path, "/app1/ifd/gps/{ushort=4}");

    internal static int ReadOrientation(string path)
        => Query(path, "System.Photo.Orientation") is ushort o ? o : 1;
    static string? ReadDate(string path) => Query(path, "/app1/ifd/exif/{ushort=36867}") as string;

    /// <summary>True if the two pictures show the same pixels, however either is stored.</summary>
    static bool SamePixels(string a, string b)
    {
        byte[] Px(string p)
        {
            using var s = File.OpenRead(p);
            var f = BitmapDecoder.Create(s, BitmapCreateOptions.IgnoreColorProfile, BitmapCacheOption.OnLoad).Frames[0];
            // The stride rounds bits up to whole bytes. For example 640 pixels at 24 bits per
            // pixel give (15360 + 7) / 8 = 1920 bytes per row.
            var d = new byte[f.PixelHeight * ((f.PixelWidth * f.Format.BitsPerPixel + 7) / 8)];
            f.CopyPixels(d, (f.PixelWidth * f.Format.BitsPerPixel + 7) / 8, 0);
            return d;
        }
        // Pictures decoded to different pixel formats give different arrays and so compare as
        // unequal.
        return Px(a).AsSpan().SequenceEqual(Px(b));
    }

    /// <summary>
    /// Hashes the whole file as SHA-256 hex, so any changed byte in an original shows up as a
    /// different string.
    /// </summary>
    static string Hash(string path) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(path)));
}
