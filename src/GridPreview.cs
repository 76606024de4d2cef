using System.IO.Compression;

namespace ValroNor;

/// <summary>
/// Draws the picker grid for a few typical selections into PNGs, so the layout can be looked at
/// without dragging anything: an archive, a PDF, pictures, a folder, and the 더보기 bag.
/// </summary>
internal static class GridPreview
{
    public static int Run(string folder)
    {
        Directory.CreateDirectory(folder);
        string samples = Directory.CreateDirectory(Path.Combine(folder, "samples")).FullName;
        string S(string name) => Path.Combine(samples, name);

        // Real files, since the grid looks inside some of them (a PDF's lock, a picture's type).
        if (!File.Exists(S("자료.zip")))
            using (var zip = ZipFile.Open(S("자료.zip"), ZipArchiveMode.Create))
            using (var w = new StreamWriter(zip.CreateEntry("안녕.txt").Open())) w.Write("안녕하세요");
        if (!File.Exists(S("문서.pdf")))
        {
            using var pdf = new PdfSharp.Pdf.PdfDocument();
            pdf.AddPage();
            pdf.Save(S("문서.pdf"));
        }
        foreach (var name in new[] { "사진 1.jpg", "사진 2.jpg" })
            if (!File.Exists(S(name))) PhotoTest.MakeJpeg(S(name), withGps: false, orientation: 1);
        string dir = Directory.CreateDirectory(S("폴더")).FullName;

        var shots = new (string Png, string[] Files, string? Bag)[]
        {
            ("grid-archive.png", [S("자료.zip")], null),
            ("grid-pdf.png", [S("문서.pdf")], null),
            ("grid-pictures.png", [S("사진 1.jpg"), S("사진 2.jpg")], null),
            ("grid-folder.png", [dir], null),
            ("grid-pictures-more.png", [S("사진 1.jpg"), S("사진 2.jpg")], "더보기"),
        };
        int failures = 0;
        var picker = new PickerWindow();
        foreach (var (png, files, bag) in shots)
        {
            try
            {
                picker.RenderTo(files, Path.Combine(folder, png), openBag: bag);
                Log.Write("render-grid: " + png);
            }
            catch (Exception e)
            {
                failures++;
                Log.Write("render-grid failed: " + png + " " + e.GetType().Name);
            }
        }
        picker.Close();
        return failures;
    }
}
