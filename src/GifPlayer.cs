using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace ValroNor;

/// <summary>
/// GIF 여러 개를 한 WriteableBitmap 에 차례로 그린다.
/// 파일마다 프레임을 bgra 로 미리 풀어 두고, 프레임의 지연 시간이 지날 때마다
/// 다음 프레임의 불투명한 픽셀만 캔버스에 덮어쓴다. 한 GIF 가 끝나면 다음 GIF 로 넘어간다.
/// </summary>
internal sealed class GifPlayer
{
    /// <summary>
    /// The canvas is sized to the largest logical screen among all loaded files, so every clip fits
    /// on the one shared bitmap.
    /// </summary>
    public GifPlayer(Image target, IEnumerable<string> paths)
    {
        _target = target;
        var canvasWidth = 0; var canvasHeight = 0;
        foreach (var p in paths)
        {
            try
            {
                using var fs = File.OpenRead(p);
                var dec = new GifBitmapDecoder(fs, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                // A file whose screen size cannot be read still adds its frames. If no size is
                // ever read, canvasWidth or canvasHeight stays 0 and no canvas is made.
                try { canvasWidth = Math.Max(canvasWidth, Convert.ToInt32(dec.Metadata.GetQuery("/logscrdesc/Width"))); canvasHeight = Math.Max(canvasHeight, Convert.ToInt32(dec.Metadata.GetQuery("/logscrdesc/Height"))); } catch { }
                var frames = new List<Frame>();
                foreach (var f in dec.Frames)
                {
                    var meta = (BitmapMetadata)f.Metadata!;
                    var l = Convert.ToInt32(meta.GetQuery("/imgdesc/Left") ?? 0);
                    var t = Convert.ToInt32(meta.GetQuery("/imgdesc/Top") ?? 0);
                    // The GIF delay is in hundredths of a second, so 4 becomes 40 ms. It is
                    // floored at 20 ms, so 0 or 1 becomes 20 ms. A missing or unreadable delay
                    // leaves 50 ms.
                    var d = 50; try { d = Math.Max(20, Convert.ToInt32(meta.GetQuery("/grctlext/Delay")) * 10); } catch { }
                    var conv = new FormatConvertedBitmap(f, PixelFormats.Bgra32, null, 0);
                    // The pixels are copied tightly packed at 4 bytes per pixel. Draw relies on
                    // this when it reads row y at offset y * W * 4.
                    var stride = conv.PixelWidth * 4;
                    var px = new byte[stride * conv.PixelHeight];
                    conv.CopyPixels(px, stride, 0);
                    frames.Add(new Frame(l, t, conv.PixelWidth, conv.PixelHeight, px, d));
                }
                // Files with no frames are skipped, so every clip has at least one frame. Start
                // and ShowFrame read index [0] without checking.
                if (frames.Count > 0) _clips.Add(frames);
            }
            catch (Exception ex) { Log.Write("gif load failed: " + ex.Message); }
        }
        // Without a canvas the timer is never hooked, and Start, ShowFrame and Draw all return
        // early.
        if (_clips.Count == 0 || canvasWidth <= 0 || canvasHeight <= 0) return;
        _canvas = new WriteableBitmap(canvasWidth, canvasHeight, 96, 96, PixelFormats.Bgra32, null);
        _target.Source = _canvas;
        _timer.Tick += (_, _) => Advance();
    }

    public void Start()
    {
        if (_canvas == null) return;
        Draw(_clips[0][0]);
        _timer.Interval = TimeSpan.FromMilliseconds(_clips[0][0].DelayMs);
        _timer.Start();
    }

    public void Stop() => _timer.Stop();

    /// <summary>첫 GIF 의 0 번부터 n 번 프레임까지 차례로 겹쳐 그린다.</summary>
    public void ShowFrame(int n)
    {
        if (_canvas == null) return;
        var clip = _clips[0];
        // Each frame only paints over its own rectangle, so frames 0..n are replayed in order. The
        // canvas is never cleared first.
        for (var i = 0; i <= Math.Min(n, clip.Count - 1); i++) Draw(clip[i]);
    }

    private void Advance()
    {
        _frame++;
        // After a clip's last frame, playback moves to the next clip, wrapping back to the first.
        if (_frame >= _clips[_clip].Count) { _frame = 0; _clip = (_clip + 1) % _clips.Count; }
        var f = _clips[_clip][_frame];
        Draw(f);
        _timer.Interval = TimeSpan.FromMilliseconds(f.DelayMs);
    }

    private unsafe void Draw(Frame f)
    {
        if (_canvas == null) return;
        // Frames are clipped to the canvas. With a 100-wide canvas, X = 90 and W = 20 gives w =
        // 10.
        var w = Math.Min(f.W, _canvas.PixelWidth - f.X);
        var h = Math.Min(f.H, _canvas.PixelHeight - f.Y);
        if (w <= 0 || h <= 0) return;
        // BackBuffer may only be written between Lock and Unlock. The dirty rect must be added
        // before Unlock.
        _canvas.Lock();
        byte* dst = (byte*)_canvas.BackBuffer;
        int stride = _canvas.BackBufferStride;
        for (var y = 0; y < h; y++)
        {
            byte* row = dst + (f.Y + y) * stride + f.X * 4;
            int si = y * f.W * 4;
            for (var x = 0; x < w; x++, si += 4)
            {
                // GIF 는 1비트 투명도다. 투명한 픽셀은 건너뛰어 캔버스에 있던 그림을 남긴다.
                if (f.Bgra[si + 3] == 0) continue;
                row[x * 4] = f.Bgra[si]; row[x * 4 + 1] = f.Bgra[si + 1]; row[x * 4 + 2] = f.Bgra[si + 2]; row[x * 4 + 3] = 255;
            }
        }
        _canvas.AddDirtyRect(new(f.X, f.Y, w, h));
        _canvas.Unlock();
    }

    private sealed record Frame(int X, int Y, int W, int H, byte[] Bgra, int DelayMs);
    private readonly Image _target;
    private readonly WriteableBitmap? _canvas;
    private readonly List<List<Frame>> _clips = new();
    private int _clip, _frame;
    private readonly DispatcherTimer _timer = new();
}
