using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Windows.Graphics.Imaging;

namespace ValroNor;

/// <summary>
/// Prepares images for the background-removal plugin and stores the mask it returns.
/// </summary>
internal static class BgRemoval
{
    public const string Plugin = "bgremove";

    /// <summary>The model's native resolution.</summary>
    public const int Size = 320;

    /// <summary>Resizes to 320x320 and returns the pixels as RGB, three bytes each, rows top-down.</summary>
    public static async Task<byte[]> PrepareAsync(string path)
    {
        using var stream = File.OpenRead(path).AsRandomAccessStream();
        Windows.Graphics.Imaging.BitmapDecoder decoder = await Windows.Graphics.Imaging.BitmapDecoder.CreateAsync(stream);
        // Width and height are both forced to 320, so non-square images are stretched rather than
        // cropped.
        var transform = new BitmapTransform { ScaledWidth = Size, ScaledHeight = Size, InterpolationMode = BitmapInterpolationMode.Fant };
        PixelDataProvider pixels = await decoder.GetPixelDataAsync(
            BitmapPixelFormat.Bgra8, BitmapAlphaMode.Straight, transform,
            ExifOrientationMode.RespectExifOrientation, ColorManagementMode.DoNotColorManage);
        // Bgra8 gives 4 bytes per pixel: 320*320*4 = 409,600 bytes.
        byte[] bgra = pixels.DetachPixelData();

        var rgb = new byte[Size * Size * 3];
        // Swaps blue and red and drops alpha, giving 307,200 bytes. With straight alpha,
        // transparent pixels keep whatever colour they store.
        for (var pixel = 0; pixel < Size * Size; pixel++)
        {
            rgb[pixel * 3] = bgra[pixel * 4 + 2];
            rgb[pixel * 3 + 1] = bgra[pixel * 4 + 1];
            rgb[pixel * 3 + 2] = bgra[pixel * 4];
        }
        return rgb;
    }

    /// <summary>Writes the 320x320 8-bit grayscale mask, rows top-down exactly as the plugin filled them.</summary>
    public static void MaskPng(byte[] mask, string path)
    {
        // The mask must be one byte per pixel: 320*320 = 102,400 bytes.
        if (mask.Length != Size * Size)
        {
            throw new InvalidOperationException("bad mask size");
        }
        // With Gray8 a row is one byte per pixel, so the stride equals Size.
        var image = BitmapSource.Create(Size, Size, 96, 96, System.Windows.Media.PixelFormats.Gray8, null, mask, Size);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(image));
        using var stream = File.Create(path);
        encoder.Save(stream);
    }
}
