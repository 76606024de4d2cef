using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using Windows.Graphics.Imaging;

namespace ValroNor;

/// <summary>
/// QR·바코드 읽기 — 이 PC(ZXing.Net)에서만 읽는다. 사진은 밖으로 나가지 않는다.
///  • 결과 화면의 [열기]는 http/https 링크만 넘긴다. 그 외 문자열은 화면에 텍스트로만
///    보여 준다.
/// </summary>
internal static class CodeRead
{
    /// <summary>읽을 수 있는 사진 확장자 — PDF는 아니다.</summary>
    public static readonly HashSet<string> Exts = new(StringComparer.OrdinalIgnoreCase)
    { ".jpg", ".jpeg", ".png", ".bmp", ".gif", ".tif", ".tiff", ".webp", ".heic", ".heif" };

    /// <summary>
    /// Extension matching ignores case, so "PHOTO.JPG" passes. A PDF or a name without an extension
    /// does not.
    /// </summary>
    public static bool CanRead(string path) => Exts.Contains(Path.GetExtension(path));

    /// <summary>
    /// 사진 한 장에 있는 코드를 모두 찾는다. 리더는 장마다 새로 만든다.
    /// 큰 사진은 긴 변 3000px로 줄여 읽고, 못 찾으면 1600px, 900px로 더 줄여 다시 읽는다
    /// (WinRT Windows.Graphics.Imaging).
    /// </summary>
    public static async Task<List<Found>> FindAsync(string path)
    {
        using var data = File.OpenRead(path).AsRandomAccessStream();
        var decoder = await BitmapDecoder.CreateAsync(data);
        uint ow = decoder.OrientedPixelWidth, oh = decoder.OrientedPixelHeight;

        var reader = new ZXing.BarcodeReaderGeneric
        {
            AutoRotate = true,
            Options = new ZXing.Common.DecodingOptions { TryHarder = true, TryInverted = true, CharacterSet = "UTF-8" },
        };
        int[] limits = { 3000, 1600, 900 }; // 긴 변의 상한. 첫 단계는 작은 사진이면 원본 크기 그대로 읽는다
        for (int i = 0; i < limits.Length; i++)
        {
            int limit = limits[i];
            // f never exceeds 1, so pictures are only ever shrunk. At limit 3000, a 4000×3000
            // picture gives f=0.75 and is read at 3000×2250.
            double f = Math.Min(1, (double)limit / Math.Max(ow, oh));
            // A picture whose long side already fits is read at full size once. A 1200×800 picture
            // skips the 1600 step and is read again at 900×600.
            if (limit != 3000 && f >= 1) continue; // 얻을 게 없으면 같은 해상도를 두 번 읽지 않는다
            // Each side stays at least 1 px, even for a very thin picture.
            uint w = (uint)Math.Max(1, Math.Round(ow * f)), h = (uint)Math.Max(1, Math.Round(oh * f));
            var transform = new BitmapTransform
            { ScaledWidth = w, ScaledHeight = h, InterpolationMode = BitmapInterpolationMode.Fant };
            using var bmp = await decoder.GetSoftwareBitmapAsync(
                BitmapPixelFormat.Bgra8, BitmapAlphaMode.Ignore, transform,
                ExifOrientationMode.RespectExifOrientation, ColorManagementMode.DoNotColorManage);
            int bw = bmp.PixelWidth, bh = bmp.PixelHeight;
            // Four bytes per pixel, matching Bgra8 here and BGRA32 below.
            var buffer = new Windows.Storage.Streams.Buffer((uint)(bw * bh * 4));
            bmp.CopyToBuffer(buffer);
            // 같은 코드를 여러 번 읽어 낼 수 있다 — 같은 결과끼리 모은다.
            var results = reader.DecodeMultiple(new ZXing.RGBLuminanceSource(
                buffer.ToArray(), bw, bh, ZXing.RGBLuminanceSource.BitmapFormat.BGRA32));
            // The first size that finds anything ends the search. Smaller sizes are tried only
            // when nothing was found. Empty texts are dropped, and duplicates keep their first
            // occurrence.
            if (results is { Length: > 0 })
                return results.Where(r => !string.IsNullOrEmpty(r.Text))
                    .GroupBy(r => (r.BarcodeFormat, r.Text)).Select(g => g.First())
                    .Select(r => new Found(path, Name(r.BarcodeFormat), r.Text)).ToList();
        }
        // Finding no code at any size gives an empty list, not an error.
        return new List<Found>();
    }

    private static string Name(ZXing.BarcodeFormat f) => f switch
    {
        ZXing.BarcodeFormat.QR_CODE => "QR 코드",
        ZXing.BarcodeFormat.EAN_13 => "상품 바코드(EAN-13)",
        ZXing.BarcodeFormat.EAN_8 => "상품 바코드(EAN-8)",
        ZXing.BarcodeFormat.UPC_A or ZXing.BarcodeFormat.UPC_E => "상품 바코드(UPC)",
        ZXing.BarcodeFormat.DATA_MATRIX => "데이터 매트릭스",
        ZXing.BarcodeFormat.PDF_417 => "PDF417",
        ZXing.BarcodeFormat.AZTEC => "아즈텍 코드",
        _ => "바코드(" + f.ToString().Replace('_', '-') + ")",
    };

    /// <summary>
    /// 사진에서 찾은 코드(UTF-8). Text는 스캔한 원문 그대로다 — 앞뒤 공백이 사라지지 않는다.
    /// </summary>
    internal sealed record Found(string File, string Format, string Text);

    internal static Uri Link(string text)
    {
        // Whitespace around the scan is ignored for the link test, but the shown text keeps it.
        var t = text.Trim();
        if (t.Contains(' ') || t.Contains('\n')) return null; // 명함(VCARD)·Wi-Fi 문서 등
        // Only absolute http or https addresses return a Uri. Other schemes, such as javascript:
        // or file:, give null.
        return Uri.TryCreate(t, UriKind.Absolute, out var u) &&
               (u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps) ? u : null;
    }

    /// <summary>사진 한 장 이상에서 코드를 찾아 결과 카드에 싣는다.</summary>
    public static async Task<WebResult> RunAsync(string[] files, CancellationToken ct)
    {
        var found = new List<Found>();
        int unreadable = 0;
        // Pictures are read one at a time, in the order PdfTools.InNameOrder returns.
        foreach (var f in PdfTools.InNameOrder(files))
        {
            // Cancellation is checked only between pictures, because FindAsync takes no token.
            ct.ThrowIfCancellationRequested();
            try { found.AddRange(await FindAsync(f)); }
            // 한 장을 못 읽는다고 나머지 사진의 코드를 놓치지 않는다.
            // OperationCanceledException은 살려 둔다(사용자가 취소한 것이다).
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                unreadable++;
                // Only the exception type is logged, never the path or any code text.
                Log.Write("code read: a picture could not be read: " + ex.GetType().Name);
            }
        }
        Log.Write($"code read: {files.Length} picture(s), {found.Count} code(s), {unreadable} unreadable");
        // If every picture failed, and also for an empty list, the message says the pictures could
        // not be read. Otherwise it says no code was found.
        if (found.Count == 0)
            throw new UserMessageException(unreadable == files.Length
                ? "사진을 읽지 못했습니다."
                : "QR 코드나 바코드를 찾지 못했습니다. 코드가 크고 똑바로 보이게 찍은 사진으로 다시 해 보세요.");

        var sb = new StringBuilder();
        bool several = found.Count > 1;
        // File headers appear only when codes came from two or more pictures. Format tags appear
        // whenever there are two or more codes.
        bool multiFile = found.Select(x => x.File).Distinct().Count() > 1;
        string lastFile = null;
        foreach (var f in found)
        {
            // 사진이 여러 장이면 어느 사진에서 나온 코드인지 알 수 있게 이름을 앞에 둔다
            // (같은 순서대로 파일이 나오므로 화면만 읽어도 순서가 맞는다).
            if (multiFile && f.File != lastFile)
            {
                if (sb.Length > 0) sb.AppendLine();
                sb.AppendLine($"── {Path.GetFileName(f.File)} ──");
                lastFile = f.File;
            }
            if (several) sb.AppendLine($"[{f.Format}]");
            sb.AppendLine(f.Text);
        }
        // The [열기] target is the first http/https link among all codes. Every other code is shown
        // as text only.
        var link = found.Select(x => Link(x.Text)).FirstOrDefault(u => u != null);

        var notes = new List<string>();
        notes.Add(!several ? found[0].Format : $"코드 {found.Count}개를 찾았습니다.");
        if (link != null) notes.Add("링크 주소: " + link.Host + " — 모르는 곳이면 열지 마세요.");
        if (unreadable > 0) notes.Add($"읽지 못한 사진 {unreadable}장");
        // The title compares against the exact label Name gives QR_CODE, so renaming that label
        // changes the title.
        return new WebResult(
            found.All(f => f.Format == "QR 코드") ? "QR 코드 읽기" : "QR·바코드 읽기",
            "이 PC (ZXing.Net)", "", sb.ToString().TrimEnd(), null, null, string.Join(" · ", notes),
            null, link?.AbsoluteUri);
    }
}
