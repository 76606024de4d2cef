/*
 * Draws test pictures into a freshly emptied folder, runs them through the code reader, checks
 * each result, and writes PASS/FAIL lines to report.txt. The pictures are built from QR and EAN-13
 * codes made by the ZXing writer in Code. Compose places them on white or on a background photo,
 * and Save writes them as PNG or JPG. All work runs inside a WPF Application's dispatcher, because
 * the WPF bitmap classes need it, and the exit code passed to Shutdown becomes Run's return value.
 */
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using ZXing;
using ZXing.Common;

namespace ValroNor;

/// <summary>
/// 개발 시험용 — QR·바코드 읽기.
/// </summary>
internal static class CodeTest
{
    public static int Run(string folder, string photos)
    {
        folder = Path.GetFullPath(folder);
        // The whole folder is deleted recursively first, so nothing from an earlier run is left in
        // it.
        if (Directory.Exists(folder)) Directory.Delete(folder, true);
        Directory.CreateDirectory(folder);
        // With no photo folder given, it falls back to testdata/photo three levels above the
        // program's own directory.
        photos ??= Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "testdata", "photo");
        var report = new StringBuilder();
        int failures = 0;
        void Check(bool ok, string what)
        { if (!ok) failures++; report.AppendLine((ok ? "PASS " : "FAIL ") + what); }
        // Remembers how long the log already is, so the check at the end reads only what this run
        // wrote.
        long logStart = File.Exists(Log.FilePath) ? new FileInfo(Log.FilePath).Length : 0;

        // OnExplicitShutdown keeps the application alive without any window until Shutdown is
        // called at the end of the test body.
        var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        app.Dispatcher.BeginInvoke(new Action(async () =>
        {
            try
            {
                const string url = "https://shop.example/test?from=qr&n=1";
                const string korean = "퀵클릭 QR 시험 문장 — 한글이 깨지지 않아야 합니다 123";
                const string ean = "8801234567893";
                var background = new BitmapImage(new Uri(Path.GetFullPath(Path.Combine(photos, "astronaut.png"))));

                // QR — 곧은 사진
                string plain = Path.Combine(folder, "qr-link.png");
                Save(Compose(800, 800, null,
                    (Code(BarcodeFormat.QR_CODE, url, 400, 400), 200, 200, 0)), plain);

                // QR — 돌아간 사진(18도), 배경 사진 위의 한글 문장
                string turned = Path.Combine(folder, "qr-korean-photo.jpg");
                // The code is turned 18 degrees and laid on a photo, then saved as JPEG, so it
                // tests rotation, a busy background and compression together.
                Save(Compose(1600, 1200, background,
                    (Code(BarcodeFormat.QR_CODE, korean, 360, 360), 700, 380, 18)), turned);

                // 상품 바코드 — EAN-13
                string barcode = Path.Combine(folder, "ean13.jpg");
                Save(Compose(900, 500, null,
                    (Code(BarcodeFormat.EAN_13, ean, 600, 220), 150, 140, 0)), barcode);

                // 한 사진에 코드 두 개
                string both = Path.Combine(folder, "two-codes.png");
                Save(Compose(1400, 700, null,
                    (Code(BarcodeFormat.QR_CODE, url, 360, 360), 80, 170, 0),
                    (Code(BarcodeFormat.EAN_13, ean, 600, 220), 640, 240, 0)), both);

                // 못 읽는 사진 — 일러스트에 코드가 없다
                string none = Path.Combine(folder, "no-code.jpg");
                // Only the background is drawn, so the picture loads fine but holds no code.
                Save(Compose(800, 800, background), none);

                // The default token never cancels.
                var r1 = await CodeRead.RunAsync(new[] { plain }, default);
                Check(r1.Text == url && r1.Link == url
                      && r1.Note.Contains("QR 코드") && r1.Note.Contains("shop.example") && r1.OpenUrl == "",
                    $"QR link: 「{r1.Text}」, [열기] {r1.Link}, note 「{r1.Note}」");
                ResultCard.RenderTo(r1, Path.Combine(folder, "card-qr-link.png"));

                var r2 = await CodeRead.RunAsync(new[] { turned }, default);
                Check(r2.Text == korean && r2.Link == null,
                    "turned QR on a photo (JPG), Korean text: 「" + r2.Text + "」, no [열기]");

                var r3 = await CodeRead.RunAsync(new[] { barcode }, default);
                Check(r3.Text == ean && r3.Note.Contains("EAN-13"),
                    $"product barcode: 「{r3.Text}」 ({r3.Note})");

                var r4 = await CodeRead.RunAsync(new[] { both }, default);
                Check(r4.Text.Contains(url) && r4.Text.Contains(ean) && r4.Note.Contains("2개") && r4.Link == url,
                    "two codes in one picture: 「" + r4.Text.Replace("\n", " / ") + "」");
                ResultCard.RenderTo(r4, Path.Combine(folder, "card-two-codes.png"));

                // The array lists qr-link.png first, but the check expects ean13.jpg's heading to
                // come first, so it tests that files are read in name order.
                var r5 = await CodeRead.RunAsync(new[] { plain, barcode }, default);
                Check(r5.Text.Contains("── ean13.jpg ──") && r5.Text.Contains("── qr-link.png ──")
                      && r5.Text.IndexOf("ean13") < r5.Text.IndexOf("qr-link"),
                    "two pictures: each under its name, in name order");

                // The picture itself is readable, so the expected failure is the "not found"
                // message and not the "could not read" one.
                string msg = null;
                try { await CodeRead.RunAsync(new[] { none }, default); }
                catch (UserMessageException e) { msg = e.Message; }
                Check(msg != null && msg.Contains("찾지 못했습니다"), "no code: 「" + msg + "」");
                // Only the last input has an http or https scheme, so only it may become a link.
                Check(CodeRead.Link("javascript:alert(1)") == null && CodeRead.Link("file:///C:/x") == null
                      && CodeRead.Link("WIFI:S:home;T:WPA;P:pw;;") == null && CodeRead.Link("http://a.example/b") != null,
                    "[열기] only for http/https links");

                Check(OffersReadCode(new[] { plain }) && OffersReadCode(new[] { plain, turned })
                      && !OffersReadCode(new[] { Path.Combine(folder, "x.pdf") }),
                    "9칸: picture 더보기 has QR·바코드 읽기, PDF does not");

                string log = File.Exists(Log.FilePath) ? ReadFrom(Log.FilePath, logStart) : "";
                // CodeRead logs only counts and exception type names, so no code text or file name
                // should appear in this part of the log.
                Check(!log.Contains("shop.example/test") && !log.Contains(ean) && !log.Contains("qr-link"),
                    "log has no code content or file names");
            }
            catch (Exception ex) { failures++; report.AppendLine("FAIL threw " + ex); }
            report.AppendLine(failures == 0 ? "ALL PASSED" : failures + " FAILED");
            File.WriteAllText(Path.Combine(folder, "report.txt"), report.ToString(), Encoding.UTF8);
            // Exit code 0 means every check passed; 1 means any check failed or the body threw.
            app.Shutdown(failures == 0 ? 0 : 1);
        }));
        return app.Run();
    }

    private static string ReadFrom(string path, long start)
    {
        // ReadWrite sharing lets the file be opened even while the log may still have it open for
        // writing.
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        // If the file is now shorter than the saved offset, reading starts at its end and returns
        // an empty string.
        fs.Seek(Math.Min(start, fs.Length), SeekOrigin.Begin);
        return new StreamReader(fs, Encoding.UTF8).ReadToEnd();
    }

    private static BitmapSource Code(BarcodeFormat format, string text, int w, int h)
    {
        // PureBarcode is set for every format except QR, so one-dimensional codes are drawn with
        // no text under the bars.
        var writer = new BarcodeWriterPixelData
        {
            Format = format,
            Options = new EncodingOptions
            { Width = w, Height = h, Margin = 4, PureBarcode = format != BarcodeFormat.QR_CODE },
        };
        // The UTF-8 hint makes the Korean sentence encode as UTF-8, which matches the reader's
        // CharacterSet.
        if (format == BarcodeFormat.QR_CODE) writer.Options.Hints[ZXing.EncodeHintType.CHARACTER_SET] = "UTF-8";
        var px = writer.Write(text);
        // Stride is width × 4 because each Bgra32 pixel takes four bytes.
        return BitmapSource.Create(px.Width, px.Height, 96, 96, PixelFormats.Bgra32, null, px.Pixels, px.Width * 4);
    }

    /// <summary>흰 바탕(과 배경 사진) 위에 코드를 돌려 붙인다.</summary>
    private static BitmapSource Compose(int w, int h, BitmapSource background,
        params (BitmapSource bmp, double x, double y, double angle)[] items)
    {
        var v = new DrawingVisual();
        using (var dc = v.RenderOpen())
        {
            dc.DrawRectangle(Brushes.White, null, new Rect(0, 0, w, h));
            if (background != null) dc.DrawImage(background, new Rect(0, 0, w, h));
            foreach (var (bmp, x, y, angle) in items)
            {
                // The rotation turns around the code's own center. For the turned QR that is 700 +
                // 180 = 880, 380 + 180 = 560.
                dc.PushTransform(new RotateTransform(angle, x + bmp.PixelWidth / 2.0, y + bmp.PixelHeight / 2.0));
                dc.DrawImage(bmp, new Rect(x, y, bmp.PixelWidth, bmp.PixelHeight));
                // Pop undoes the rotation so the next item is drawn straight.
                dc.Pop();
            }
        }
        var rtb = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
        rtb.Render(v);
        return rtb;
    }

    private static void Save(BitmapSource bmp, string path)
    {
        // Only names ending in ".jpg" get the JPEG encoder at quality 80; any other name is
        // written as PNG.
        BitmapEncoder encoder = path.EndsWith(".jpg") ? new JpegBitmapEncoder { QualityLevel = 80 } : new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bmp));
        using var fs = File.Create(path);
        encoder.Save(fs);
    }

    /// <summary>
    /// Looks in the DownRight cell of the file-action grid; the null checks skip empty slots or
    /// slots with no option.
    /// </summary>
    internal static bool OffersReadCode(string[] f) =>
        FileActions.GridFor(f)[FileActions.DownRight].Bag.Any(c => c?.Option?.Kind == ActionKind.ReadCode);
}
