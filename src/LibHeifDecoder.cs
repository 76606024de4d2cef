using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ValroNor;

// The decoder that brings HEIC into view, through libheif loaded from beside the program.
// Nothing is called until a .heic actually appears; on a PC where the libraries are missing
// the app keeps running and HEIC stays unsupported. No network — the decode is a call into
// the on-disk library, nothing sent anywhere.
//
// The two DLLs are loaded by absolute path, so the names in the DllImport attributes below
// are never searched for and cannot collide with another copy; libde265.dll comes along
// because Windows resolves heif.dll's own import of it from here too.
internal sealed class LibHeifDecoder : IImageDecoder
{
    public string Name => "libheif";

    public bool Handles(string extension) =>
        extension.Equals(".heic", StringComparison.OrdinalIgnoreCase) ||
        extension.Equals(".heif", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Null means loading has not been tried yet. Both outcomes are cached, so a failed load is
    /// logged once and never retried.
    /// </summary>
    private static bool? _loaded;
    private static readonly object Gate = new();

    public static bool Available
    {
        get
        {
            // The lock lets only one thread load the libraries and install the resolver. A second
            // SetDllImportResolver on the same assembly would throw.
            lock (Gate)
            {
                if (_loaded is { } done) return done;
                try
                {
                    var dir = AppContext.BaseDirectory;
                    // Dependency first, then the library itself, both by absolute path so
                    // the DllImport names below can never search for another copy.
                    NativeLibrary.Load(Path.Combine(dir, "libde265.dll"));
                    var heif = NativeLibrary.Load(Path.Combine(dir, "heif.dll"));
                    // Only the "heif" name is mapped. Returning IntPtr.Zero for any other name
                    // falls back to the default probing.
                    NativeLibrary.SetDllImportResolver(typeof(LibHeifDecoder).Assembly, (name, _, _) =>
                        name == Native.Lib ? heif : IntPtr.Zero);

                    // This runs once, after the resolver is in place, so the call binds to the
                    // handle loaded above.
                    Native.heif_init(IntPtr.Zero);
                    _loaded = true;
                }
                catch (Exception ex)
                {
                    // Absent or unloadable: the app keeps working, HEIC just stays
                    // unsupported. Noted in the log so the fact is on record.
                    Log.Write("libheif not available: " + ex.GetType().Name + ": " + ex.Message);
                    _loaded = false;
                }
                return _loaded.Value;
            }
        }
    }

    // Primary image only — the burst frames and the depth map stay untouched.
    public BitmapSource Decode(string path)
    {
        if (!Available) throw new NotSupportedException("libheif is not installed beside the program");
        var data = File.ReadAllBytes(path);                      // the file's own bytes only
        // The array is pinned because the context reads from this memory without copying it. It
        // must stay pinned until the context is freed.
        var pin = GCHandle.Alloc(data, GCHandleType.Pinned);
        IntPtr ctx = 0, handle = 0, image = 0;
        try
        {
            ctx = Native.heif_context_alloc();
            // A zero context is treated as an allocation failure before any read is attempted.
            if (ctx == 0) throw new OutOfMemoryException("heif_context_alloc");
            Check(Native.heif_context_read_from_memory_without_copy(ctx, pin.AddrOfPinnedObject(), (nuint)data.Length, 0));
            Check(Native.heif_context_get_primary_image_handle(ctx, out handle));
            Check(Native.heif_decode_image(handle, out image, Native.ColorspaceRgb, Native.ChromaInterleavedRgba, 0));

            int w = Native.heif_image_get_width(image, Native.ChannelInterleaved), h = Native.heif_image_get_height(image, Native.ChannelInterleaved);
            var plane = Native.heif_image_get_plane_readonly2(image, Native.ChannelInterleaved, out nuint stride);
            // The stride is held as a long so that y * step is computed in 64 bits.
            long step = (long)stride.ToUInt64();
            // Each row needs at least 4 bytes per pixel, and rows may be padded beyond that. For
            // example, a width of 100 needs a stride of at least 400.
            if (plane == 0 || w <= 0 || h <= 0 || step < 4L * w)
                throw new InvalidDataException($"libheif returned an unusable plane ({w}x{h}, stride {step})");

            int rowBytes = w * 4;
            // The size is computed in long. For example, 4000x3000 gives 48,000,000 bytes.
            var pixels = new byte[(long)rowBytes * h];
            var row = new byte[rowBytes];
            for (int y = 0; y < h; y++)
            {
                // Only the pixel bytes of each row are copied; any padding past rowBytes is
                // skipped.
                Marshal.Copy(plane + (IntPtr)(y * step), row, 0, rowBytes);
                int o = y * rowBytes;
                // Swapping bytes 0 and 2 turns RGBA into BGRA, and alpha stays in place.
                for (int x = 0; x < rowBytes; x += 4)            // RGBA (decoder-owned memory) -> BGRA
                {
                    pixels[o + x] = row[x + 2];
                    pixels[o + x + 1] = row[x + 1];
                    pixels[o + x + 2] = row[x];
                    pixels[o + x + 3] = row[x + 3];
                }
            }
            var bmp = BitmapSource.Create(w, h, 96, 96, PixelFormats.Bgra32, null, pixels, rowBytes);
            // Freezing lets the bitmap be used from a thread other than the one that decoded it.
            bmp.Freeze();
            return bmp;
        }
        finally
        {
            // Release runs in the reverse order of acquisition. The pin is freed last because the
            // context reads from the pinned bytes.
            if (image != 0) Native.heif_image_release(image);    // plane pointer dead after this
            if (handle != 0) Native.heif_image_handle_release(handle);
            if (ctx != 0) Native.heif_context_free(ctx);
            pin.Free();
        }
    }

    private static void Check(Native.HeifError e)
    {
        if (e.Code == 0) return;
        // A zero message pointer yields an empty message text.
        string msg = e.Message == 0 ? "" : (Marshal.PtrToStringUTF8(e.Message) ?? "");
        throw new InvalidDataException($"libheif error {e.Code}/{e.Subcode}: {msg}");
    }

    private static class Native
    {
        public const string Lib = "heif";
        public const int ColorspaceRgb = 1, ChromaInterleavedRgba = 11, ChannelInterleaved = 10;

        /// <summary>
        /// Sequential layout keeps the fields in the order of the native error struct this is
        /// returned as.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct HeifError { public int Code, Subcode; public IntPtr Message; }

        [DllImport(Lib)] public static extern HeifError heif_init(IntPtr parameters);
        [DllImport(Lib)] public static extern IntPtr heif_context_alloc();
        [DllImport(Lib)] public static extern void heif_context_free(IntPtr ctx);
        [DllImport(Lib)] public static extern HeifError heif_context_read_from_memory_without_copy(
            IntPtr ctx, IntPtr mem, nuint size, IntPtr options);
        [DllImport(Lib)] public static extern HeifError heif_context_get_primary_image_handle(IntPtr ctx, out IntPtr handle);
        [DllImport(Lib)] public static extern HeifError heif_decode_image(
            IntPtr handle, out IntPtr image, int colorspace, int chroma, IntPtr options);
        [DllImport(Lib)] public static extern int heif_image_get_width(IntPtr image, int channel);
        [DllImport(Lib)] public static extern int heif_image_get_height(IntPtr image, int channel);
        [DllImport(Lib)] public static extern IntPtr heif_image_get_plane_readonly2(IntPtr image, int channel, out nuint stride);
        [DllImport(Lib)] public static extern void heif_image_release(IntPtr image);
        [DllImport(Lib)] public static extern void heif_image_handle_release(IntPtr handle);
    }
}
