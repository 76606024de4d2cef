using System.IO;
using System.Threading.Tasks;
using System.Linq;
using System.Collections.Generic;
using Windows.Media.FaceAnalysis;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;

namespace ValroNor;

/// <summary>Detects human face bounding boxes for the arrange-handles mode.
/// Uses the Windows.Media.FaceAnalysis APIs that already ship
/// with the OS — no extra NuGet, no model download, everything offline. Results
/// are in the decoded image's own orientation (EXIF normalised by the decoder),
/// which is where the caller's square frame lives.</summary>
internal sealed record FaceBox(double X, double Y, double W, double H); // 0..1 fractions of image w/h

internal static class Faces
{
    /// <summary>Returns an empty list when not supported / nothing found. minFraction
    /// is the smallest face to report as a fraction of the image's SHORT side —
    /// callers still filter more strictly; this just bounds the detector's cost.</summary>
    public static async Task<List<FaceBox>> FindAsync(string path, double minFraction = 0.05)
    {
        // Unsupported systems get an empty list, the same as when nothing is found.
        if (!FaceDetector.IsSupported) return new();
        using IRandomAccessStream ras = File.OpenRead(path).AsRandomAccessStream();
        var decoder = await BitmapDecoder.CreateAsync(ras);
        // Oriented sizes match RespectExifOrientation below, so results are in the upright frame.
        uint W = decoder.OrientedPixelWidth, H = decoder.OrientedPixelHeight;
        // Caps the longer side at 1600 px, or 2400 for smaller faces, and never enlarges:
        // 4000x3000 becomes 1600x1200.
        double scale = Math.Min(1, (minFraction < 0.05 ? 2400.0 : 1600.0) / Math.Max(W, H));
        var transform = new BitmapTransform
        {
            ScaledWidth = (uint)Math.Max(1, W * scale),
            ScaledHeight = (uint)Math.Max(1, H * scale),
            InterpolationMode = BitmapInterpolationMode.Fant,
        };
        using SoftwareBitmap bgra = await decoder.GetSoftwareBitmapAsync(
            BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied, transform,
            ExifOrientationMode.RespectExifOrientation, ColorManagementMode.DoNotColorManage);
        using SoftwareBitmap gray = SoftwareBitmap.Convert(bgra, BitmapPixelFormat.Gray8); // detector input
        var detector = await FaceDetector.CreateAsync();
        // Never below the detector's default; at 1600x1200 and 0.05 it is 60 px.
        uint minSide = (uint)Math.Max(detector.MinDetectableFaceSize.Width, Math.Min(gray.PixelWidth, gray.PixelHeight) * minFraction);
        detector.MinDetectableFaceSize = new BitmapSize
        {
            Width = minSide,
            Height = minSide,
        };
        var found = await detector.DetectFacesAsync(gray);
        double w = gray.PixelWidth, h = gray.PixelHeight;
        // Fractions of the scaled bitmap apply unchanged to the full image; the largest area comes
        // first.
        return found.Select(f => new FaceBox(f.FaceBox.X / w, f.FaceBox.Y / h, f.FaceBox.Width / w, f.FaceBox.Height / h))
                    .OrderByDescending(f => f.W * f.H).ToList();
    }
}
