namespace ValroNor;

using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// 글자 읽기(OCR). 그림파일·스캔/사진 PDF에서 글자를 뽑는다 — Windows의 글자읽기 엔진을 쓴다.
/// 글자층이 있는 PDF는 그것부터 — 없는 쪽만 글자읽기를 돌린다(글자읽기가 쉬운 일이 아님).
/// </summary>
internal static class Ocr
{
    /// <summary>글자 읽기를 돌리는 쪽 수의 상한 — 스캔/사진 PDF 수백 쪽은 몇 분이 걸린다.</summary>
    public const int MaxPdfPages = 300;

    private static Windows.Media.Ocr.OcrEngine? Engine()
    {
        // Korean is preferred when installed; otherwise the user profile languages are tried, and
        // that call may return null.
        if (Windows.Media.Ocr.OcrEngine.IsLanguageSupported(new Windows.Globalization.Language("ko")))
            return Windows.Media.Ocr.OcrEngine.TryCreateFromLanguage(new Windows.Globalization.Language("ko"));
        return Windows.Media.Ocr.OcrEngine.TryCreateFromUserProfileLanguages();
    }

    /// <summary>이 PC에서 글자 읽기(OCR)를 쓸 수 있는지.</summary>
    public static bool Available
    {
        // Any exception while creating the engine is treated as OCR being unavailable.
        get { try { return Engine() != null; } catch { return false; } }
    }

    /// <summary>이 파일이 글자 읽기를 쓰는 종류인지(그림·PDF).</summary>
    public static bool CanRead(string path)
        => Path.GetExtension(path).ToLowerInvariant() is ".pdf" or ".png" or ".jpg" or ".bmp"
            or ".gif" or ".tif" or ".jpeg" or ".tiff" or ".webp" or ".heic";

    /// <summary>그림·PDF에서 글자를 뽑는다. 종류가 아니거나 글자에 걸릴 게 없으면 빈 값.</summary>
    public static async Task<string> ReadAsync(string path, Action<int, int>? progress, CancellationToken ct)
        => (await ExtractAsync(path, false, progress, ct)).text;

    /// <summary>그림·PDF에서 글자를 뽑는다. textLayerFirst면 글자층을 먼저 본다(글자 PDF는 빠르다).</summary>
    public static async Task<(string text, int ocred, int total)> ExtractAsync(string path,
        bool textLayerFirst, Action<int, int>? progress, CancellationToken ct)
    {
        if (Path.GetExtension(path).Equals(".pdf", StringComparison.OrdinalIgnoreCase))
            return await ReadPdf(path, textLayerFirst, progress, ct);

        var engine = Engine() ?? throw new UserMessageException("이 PC의 Windows에는 글자 읽기(OCR) 기능이 없습니다.");
        progress?.Invoke(0, 1);
        using var bmp = await DecodePicture(path);
        var text = await Recognize(engine, bmp);
        progress?.Invoke(1, 1);
        return (text, 1, 1);
    }

    /// <summary>PDF: 글자층이 있으면 그대로, 없는 쪽만 글자 읽기를 돌려 합친다(최대 MaxPdfPages쪽).</summary>
    private static async Task<(string text, int ocred, int total)> ReadPdf(string path,
        bool textLayerFirst, Action<int, int>? progress, CancellationToken ct)
    {
        Pdfium.Doc doc;
        try { doc = Pdfium.Doc.Open(path); }
        catch (Pdfium.OpenException e) when (e.NeedsPassword)
        { throw new UserMessageException("비밀번호가 걸린 PDF입니다. 먼저 비밀번호를 풀어 주세요."); }

        using (doc)
        {
            var n = doc.PageCount;
            // 글자층이 있는 쪽은 그대로 쓰고, 글자가 없는 쪽만 글자 읽기 대상으로 센다.
            var layer = new string[n];
            var toOcr = 0;
            for (var i = 0; i < n; i++)
            {
                layer[i] = textLayerFirst ? await Task.Run(() => doc.PageText(i), ct) : "";
                // A page counts as having no text layer when its trimmed text is under 5
                // characters. With textLayerFirst false every entry is empty, so every page counts
                // toward OCR and the page limit.
                if (layer[i].Trim().Length < 5) toOcr++;
            }

            // The limit is checked before any page is rendered, so an oversized file is refused at
            // once. Only pages needing OCR count against it.
            if (toOcr > MaxPdfPages)
                throw new UserMessageException($"글자 읽기(OCR)는 {MaxPdfPages}쪽까지 합니다 (이 파일은 글자 없는 쪽이 {toOcr}쪽).");
            // The engine is only required when some page needs OCR, so a PDF with text on every
            // page reads even where OCR is unavailable.
            var engine = toOcr > 0
                ? Engine() ?? throw new UserMessageException("이 PC의 Windows에는 글자 읽기(OCR) 기능이 없습니다.")
                : null;

            var sb = new System.Text.StringBuilder();
            // 글자 읽기용 래스터 — OcrEngine.MaxImageDimension과 3000 중 작은 쪽을 넘지 않게.
            var side = (int)Math.Min(Windows.Media.Ocr.OcrEngine.MaxImageDimension, 3000u);
            for (var i = 0; i < n; i++)
            {
                ct.ThrowIfCancellationRequested();
                progress?.Invoke(i, n);
                string pageText;
                // This must use the same 5-character rule as the counting pass so that the pages
                // rendered match toOcr.
                if (layer[i].Trim().Length >= 5)
                    pageText = layer[i].Trim();
                else
                {
                    var (rw, rh, rs, rpx) = await Task.Run(() => doc.Render(i, 200, side), ct);
                    using var bmp = ToBitmap(rw, rh, rs, rpx);
                    pageText = await Recognize(engine!, bmp);
                }

                // Empty pages add nothing. Pages are separated by a blank line, and the final Trim
                // drops the trailing one.
                if (pageText.Length > 0) { sb.Append(pageText); sb.Append("\n\n"); }
            }
            progress?.Invoke(n, n);
            return (sb.ToString().Trim(), toOcr, n);
        }
    }

    /// <summary>BGRA 버퍼(줄 패딩 있음) → 소프트웨어 비트맵.</summary>
    private static Windows.Graphics.Imaging.SoftwareBitmap ToBitmap(int w, int h, int stride, byte[] pixels)
    {
        // Rows are copied without their padding. For example, w=1000 copies 4000 bytes per row,
        // and any extra stride bytes are dropped.
        var packed = new byte[w * h * 4];
        for (var y = 0; y < h; y++)
            Buffer.BlockCopy(pixels, y * stride, packed, y * w * 4, w * 4);
        // α는 불투명으로 채운다.
        for (var i = 3; i < packed.Length; i += 4) packed[i] = 255;
        return Windows.Graphics.Imaging.SoftwareBitmap.CreateCopyFromBuffer(
            packed.AsBuffer(), Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8,
            w, h, Windows.Graphics.Imaging.BitmapAlphaMode.Premultiplied);
    }

    /// <summary>그림파일을 글자 읽기가 받는 비트맵으로.</summary>
    private static async Task<Windows.Graphics.Imaging.SoftwareBitmap> DecodePicture(string path)
    {
        try
        {
            using var ms = File.OpenRead(path).AsRandomAccessStream();
            var decoder = await Windows.Graphics.Imaging.BitmapDecoder.CreateAsync(ms);
            // 글자 읽기는 크기 한도가 있다 — 큰 사진은 줄여서 읽힌다(최대 MaxImageDimension).
            var max = Windows.Media.Ocr.OcrEngine.MaxImageDimension;
            // The scale never exceeds 1. If the longer side is twice MaxImageDimension, both sides
            // are halved, and Math.Max below keeps each side at least 1 pixel.
            var scale = Math.Min(1.0, (double)max / Math.Max(decoder.OrientedPixelWidth, decoder.OrientedPixelHeight));
            var tf = new Windows.Graphics.Imaging.BitmapTransform
            {
                ScaledWidth = (uint)Math.Max(1, decoder.OrientedPixelWidth * scale),
                ScaledHeight = (uint)Math.Max(1, decoder.OrientedPixelHeight * scale),
                InterpolationMode = Windows.Graphics.Imaging.BitmapInterpolationMode.Fant
            };
            return await decoder.GetSoftwareBitmapAsync(Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8,
                Windows.Graphics.Imaging.BitmapAlphaMode.Premultiplied, tf,
                Windows.Graphics.Imaging.ExifOrientationMode.RespectExifOrientation,
                Windows.Graphics.Imaging.ColorManagementMode.DoNotColorManage);
        }
        catch (Exception e) when (e is not UserMessageException)
        {
            // Only the exception type name is logged, not the path or message.
            Log.Write("ocr decode failed: " + e.GetType().Name);
            throw new UserMessageException("이 사진을 열지 못했습니다.");
        }
    }

    private static async Task<string> Recognize(Windows.Media.Ocr.OcrEngine engine, Windows.Graphics.Imaging.SoftwareBitmap bmp)
    {
        var result = await engine.RecognizeAsync(bmp);
        return string.Join("\n", result.Lines.Select(l => l.Text)).Trim();
    }
}
