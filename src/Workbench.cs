using System.Globalization;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ValroNor;

/// <summary>
/// The picture actions of the grid: one window with the picture on the left and the knobs of one
/// mode on the right. Every result is a new file beside the original; the original is never
/// touched. The modes' work is plain static methods, so the test entry points run it without a
/// window.
/// </summary>
internal sealed class Workbench : ToolWindow
{
    private static Workbench? _open;
    /// <summary>Built at idle by Prewarm, so the first Open only fills it in.</summary>
    private static Workbench? _spare;

    private static readonly string[] Formats = [".png", ".jpg", ".bmp", ".tiff", ".gif"];
    private static readonly int[] Sides = [3840, 1920, 1280, 800, 640];
    /// <summary>Korean ID photo sizes in millimetres: passport/resume, and the half-card one.</summary>
    private static readonly (string Label, double W, double H)[] IdSizes =
        [("3.5×4.5cm (여권·증명)", 35, 45), ("3×4cm (반명함)", 30, 40)];

    /// <summary>The usual 4×6 inch photo paper, landscape, that print shops and home printers take.</summary>
    private const double SheetW = 152.4, SheetH = 101.6;
    private const double Dpi = 300;

    private readonly Image _preview = new() { Stretch = Stretch.Uniform };
    private readonly Canvas _marks = new() { Background = Brushes.Transparent, ClipToBounds = true };
    private readonly TextBlock _heading = new() { FontFamily = Ui.Font, FontSize = 16, FontWeight = FontWeights.SemiBold, Foreground = Ui.Text };
    private readonly TextBlock _hint = Ui.Label("", 12, Ui.Dim);
    private readonly StackPanel _knobs = new();
    private readonly TextBlock _status = Ui.Label("", 12, Ui.Dim);
    private readonly Button _run = Ui.Button("", accent: true);
    private readonly DockPanel _nav = new() { Margin = new Thickness(0, 8, 0, 0) };
    private readonly TextBlock _count = new() { FontFamily = Ui.Font, FontSize = 12, Foreground = Ui.Dim, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
    private readonly TextBox _text = Field();
    private readonly CancellationTokenSource _cancel = new();

    private string _mode = "";
    private string[] _files = [];
    private Action<string> _notify = _ => { };
    private int _index;
    private int _choice;
    private bool _busy;
    /// <summary>Counts the pictures shown, so a slow load that finishes late does not replace a newer one.</summary>
    private int _showing;
    private BitmapSource? _shown;

    /// <summary>Areas to blur or cover, as fractions of the picture (the same units as FaceBox).</summary>
    private readonly List<Rect> _areas = [];
    private Point? _dragFrom;
    private Rect? _dragBox;
    /// <summary>The ID photo's crop on the shown picture, in its pixels; may reach past the edges.</summary>
    private Rect? _frame;
    private FaceBox? _face;

    public static void Open(string mode, string[] files, Action<string> notify)
    {
        // One workbench at a time; a new drop replaces the old one.
        _open?.Close();
        var w = _spare ?? new Workbench();
        _spare = null;
        _open = w;
        w.Start(mode, files, notify);
    }

    /// <summary>
    /// Runs at idle when a pictures-only grid opens: loads the imaging codecs with one tiny picture
    /// and builds the window, so the first Open shows at once.
    /// </summary>
    public static void Prewarm()
    {
        if (_spare != null) return;
        try
        {
            var tiny = BitmapSource.Create(2, 2, 96, 96, PixelFormats.Bgr24, null, new byte[12], 6);
            using (var s = new MemoryStream(Photos.EncodeJpeg(tiny, 80)))
                _ = BitmapDecoder.Create(s, BitmapCreateOptions.None, BitmapCacheOption.OnLoad).Frames[0].PixelWidth;
            _spare = new Workbench();
        }
        catch (Exception e) { Log.Write("workbench prewarm failed: " + e.GetType().Name); }
    }

    private Workbench() : base("사진 작업", 880, 580)
    {
        Closed += (_, _) =>
        {
            if (_open == this) _open = null;
            // Stops a background removal still running in its plugin process.
            _cancel.Cancel();
        };

        // The image sizes itself to the uniform fit and the canvas lies exactly over it, so a
        // point on the canvas divided by its size is a fraction of the picture.
        var stage = new Grid { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        stage.Children.Add(_preview);
        stage.Children.Add(_marks);
        var frame = new Border { Background = Box, Padding = new Thickness(8), Child = stage };

        var back = Ui.Button("‹");
        var next = Ui.Button("›");
        back.MinWidth = next.MinWidth = 40;
        back.Margin = next.Margin = new Thickness(0);
        back.Click += (_, _) => Step(-1);
        next.Click += (_, _) => Step(1);
        DockPanel.SetDock(back, Dock.Left);
        DockPanel.SetDock(next, Dock.Right);
        _nav.Children.Add(back);
        _nav.Children.Add(next);
        _nav.Children.Add(_count);

        var left = new DockPanel();
        DockPanel.SetDock(_nav, Dock.Bottom);
        left.Children.Add(_nav);
        left.Children.Add(frame);

        _hint.Margin = new Thickness(0, 6, 0, 12);
        _run.Margin = new Thickness(0, 8, 0, 0);
        _run.HorizontalAlignment = HorizontalAlignment.Left;
        _run.Click += (_, _) => Run();
        _status.Margin = new Thickness(0, 10, 0, 0);
        var right = new StackPanel { Margin = new Thickness(18, 0, 0, 0) };
        right.Children.Add(_heading);
        right.Children.Add(_hint);
        right.Children.Add(_knobs);
        right.Children.Add(_run);
        right.Children.Add(_status);

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(270) });
        Grid.SetColumn(right, 1);
        grid.Children.Add(left);
        grid.Children.Add(right);
        Body.Content = grid;

        _marks.SizeChanged += (_, _) => DrawMarks();
        _marks.MouseLeftButtonDown += (_, e) =>
        {
            if (_mode != "blur" || _shown == null || _busy) return;
            _dragFrom = Inside(e.GetPosition(_marks));
            _marks.CaptureMouse();
            e.Handled = true;
        };
        _marks.MouseMove += (_, e) =>
        {
            if (_dragFrom is not { } from) return;
            _dragBox = new Rect(from, Inside(e.GetPosition(_marks)));
            DrawMarks();
        };
        _marks.MouseLeftButtonUp += (_, e) =>
        {
            if (_dragFrom is not { } from) return;
            _dragFrom = null;
            _dragBox = null;
            var r = new Rect(from, Inside(e.GetPosition(_marks)));
            _marks.ReleaseMouseCapture();
            // A click without a drag is not an area.
            if (r.Width > 4 && r.Height > 4)
            {
                double w = _marks.ActualWidth, h = _marks.ActualHeight;
                _areas.Add(new Rect(r.X / w, r.Y / h, r.Width / w, r.Height / h));
            }
            DrawMarks();
        };
        _marks.LostMouseCapture += (_, _) => { _dragFrom = null; _dragBox = null; DrawMarks(); };
        _text.TextChanged += (_, _) => Status("");
    }

    private Point Inside(Point p) =>
        new(Math.Clamp(p.X, 0, _marks.ActualWidth), Math.Clamp(p.Y, 0, _marks.ActualHeight));

    private static string ModeName(string mode) => mode switch
    {
        "convert" => "포맷 변환",
        "resize" => "크기 바꾸기",
        "shrink" => "용량 줄이기",
        "erase" => "배경 지우기",
        "blur" => "편집·가리기",
        "watermark" => "워터마크 넣기",
        "merge" => "사진 합치기",
        "idphoto" => "증명 사진",
        _ => throw new ArgumentException("unknown workbench mode " + mode),
    };

    private void Start(string mode, string[] files, Action<string> notify)
    {
        _mode = mode;
        _files = files;
        _notify = notify;
        Title = "퀵클릭 — " + ModeName(mode);
        _heading.Text = ModeName(mode);
        _nav.Visibility = files.Length > 1 ? Visibility.Visible : Visibility.Collapsed;
        _marks.Cursor = mode == "blur" ? Cursors.Cross : null;
        BuildKnobs();
        ShowPicture();
        ShowOnce();
    }

    private void BuildKnobs()
    {
        var many = _files.Length > 1;
        switch (_mode)
        {
            case "convert":
                _hint.Text = "고른 형식으로 바꾼 사본을 원본 옆에 만들어요." + (many ? $" 사진 {_files.Length}장 모두 바꿔요." : "");
                _knobs.Children.Add(Choices(Formats.Select(f => f[1..].ToUpperInvariant()).ToArray(), 1));
                _run.Content = "바꾸기";
                break;
            case "resize":
                _hint.Text = "긴 쪽을 고른 픽셀 수에 맞춘 사본을 만들어요. 가로세로 비율은 그대로예요.";
                _knobs.Children.Add(Choices(Sides.Select(s => s.ToString()).ToArray(), 1));
                _run.Content = "바꾸기";
                break;
            case "shrink":
                _hint.Text = "보내기 좋게 긴 쪽을 2560픽셀까지 줄이고 알맞게 압축한 사본을 만들어요. 더 작아지지 않으면 그대로 둬요.";
                _run.Content = "줄이기";
                break;
            case "erase":
                _hint.Text = "사람이나 물건만 남기고 배경을 투명하게 지운 PNG를 만들어요. 처음 한 번은 이 기능을 받아요.";
                _run.Content = "지우기";
                break;
            case "blur":
                _hint.Text = "사진 위를 끌어서 가릴 곳을 고르세요. 여러 곳을 고를 수 있어요." + (many ? " 보이는 사진에만 해요." : "");
                _knobs.Children.Add(Choices(["흐리게", "검게 가리기"], 0));
                var row = new WrapPanel { Margin = new Thickness(0, 0, 0, 4) };
                row.Children.Add(Btn("얼굴 찾기", false, FindFaces));
                row.Children.Add(Btn("다시 고르기", false, () => { _areas.Clear(); DrawMarks(); }));
                _knobs.Children.Add(row);
                _run.Content = "저장";
                break;
            case "watermark":
                _hint.Text = "적은 글자를 사진 전체에 비스듬히 흐리게 찍은 사본을 만들어요. 신분증 사본에 쓰임새를 적어 두면 좋아요.";
                _knobs.Children.Add(Ui.Label("넣을 글자", 12, Ui.Dim));
                _knobs.Children.Add(_text);
                _run.Content = "넣기";
                break;
            case "merge":
                _hint.Text = $"사진 {_files.Length}장을 고른 순서대로 한 장에 이어 붙여요.";
                _knobs.Children.Add(Choices(["가로로", "세로로"], 0));
                _run.Content = "합치기";
                break;
            case "idphoto":
                _hint.Text = "얼굴에 맞춰 잘라 증명사진 한 장과, 10×15cm 인화지에 여러 장 놓은 인쇄용 PDF를 만들어요." + (many ? " 보이는 사진으로 만들어요." : "");
                // The frame is redrawn only once the face search has set it.
                _knobs.Children.Add(Choices(IdSizes.Select(s => s.Label).ToArray(), 0, _ => { if (_frame != null) ShowFrame(); }));
                _run.Content = "만들기";
                break;
        }
    }

    /// <summary>A row of buttons of which one is chosen; the chosen one is drawn in the accent colour.</summary>
    private WrapPanel Choices(string[] labels, int chosen, Action<int>? picked = null)
    {
        _choice = chosen;
        var panel = new WrapPanel { Margin = new Thickness(0, 0, 0, 6) };
        var buttons = new List<Button>();
        void Paint()
        {
            for (var i = 0; i < buttons.Count; i++)
            {
                buttons[i].Background = i == _choice ? Ui.Accent : Box;
                buttons[i].BorderBrush = i == _choice ? Ui.Accent : Ui.Track;
            }
        }
        for (var i = 0; i < labels.Length; i++)
        {
            var k = i;
            var b = Btn(labels[i], false, () => { _choice = k; Paint(); picked?.Invoke(k); });
            buttons.Add(b);
            panel.Children.Add(b);
        }
        Paint();
        return panel;
    }

    private void Status(string text) => _status.Text = text;

    private void Step(int by)
    {
        if (_busy) return;
        _index = (_index + by + _files.Length) % _files.Length;
        ShowPicture();
    }

    private async void ShowPicture()
    {
        var ticket = ++_showing;
        var file = _files[_index];
        _count.Text = $"{_index + 1} / {_files.Length}";
        _areas.Clear();
        _frame = null;
        _face = null;
        _shown = null;
        _preview.Source = null;
        DrawMarks();
        Status("");
        try
        {
            var bmp = await OnSta(() => ImageDecoders.Load(file));
            if (ticket != _showing) return;
            _shown = bmp;
            _preview.Source = bmp;
        }
        catch (Exception e)
        {
            if (ticket != _showing) return;
            Log.Write("workbench preview failed: " + e.GetType().Name);
            Status(e is UserMessageException ? e.Message : "이 사진을 열 수 없어요.");
            return;
        }
        if (_mode != "idphoto") return;
        Status("얼굴을 찾는 중…");
        var face = await FindFace(file);
        if (ticket != _showing) return;
        _face = face;
        Status(face == null ? "얼굴을 찾지 못해 가운데를 잘라요." : "");
        ShowFrame();
    }

    private void ShowFrame()
    {
        if (_shown == null) return;
        var size = IdSizes[_choice];
        _frame = IdFrame(_face, _shown.PixelWidth, _shown.PixelHeight, size.W / size.H);
        DrawMarks();
    }

    private async void FindFaces()
    {
        if (_shown == null || _busy) return;
        var file = _files[_index];
        var ticket = _showing;
        Status("얼굴을 찾는 중…");
        List<FaceBox> faces;
        try { faces = await Faces.FindAsync(file); }
        catch (Exception e) { Log.Write("workbench faces failed: " + e.GetType().Name); faces = []; }
        if (ticket != _showing) return;
        _areas.AddRange(faces.Select(FaceArea));
        DrawMarks();
        Status(faces.Count == 0 ? "얼굴을 찾지 못했어요. 끌어서 직접 골라 주세요." : $"얼굴 {faces.Count}개를 골랐어요.");
    }

    private void DrawMarks()
    {
        _marks.Children.Clear();
        double w = _marks.ActualWidth, h = _marks.ActualHeight;
        if (_shown == null || w <= 0 || h <= 0) return;
        var fill = Ui.Frozen(Color.FromArgb(0x66, 0, 0, 0));
        void Mark(Rect r, Brush? inside)
        {
            var box = new System.Windows.Shapes.Rectangle
            {
                Width = r.Width, Height = r.Height, Stroke = Ui.Accent, StrokeThickness = 2, Fill = inside,
                IsHitTestVisible = false,
            };
            Canvas.SetLeft(box, r.X);
            Canvas.SetTop(box, r.Y);
            _marks.Children.Add(box);
        }
        foreach (var a in _areas) Mark(new Rect(a.X * w, a.Y * h, a.Width * w, a.Height * h), fill);
        if (_dragBox is { } d) Mark(d, fill);
        if (_frame is { } f)
        {
            var sx = w / _shown.PixelWidth;
            var sy = h / _shown.PixelHeight;
            Mark(new Rect(f.X * sx, f.Y * sy, f.Width * sx, f.Height * sy), null);
        }
    }

    private async void Run()
    {
        if (_busy || _files.Length == 0) return;
        var file = _files[_index];
        var ct = _cancel.Token;
        Func<string, Task<string[]>> one;
        IEnumerable<string> items = _files;
        string? plugin = null;
        switch (_mode)
        {
            case "convert":
                var ext = Formats[_choice];
                one = f => OnSta(() => new[] { Converter.ConvertImage(f, ext) });
                break;
            case "resize":
                var side = Sides[_choice];
                one = f => OnSta(() => new[] { Resize(f, side) });
                break;
            case "shrink":
                // Null means shrinking would not make it smaller: nothing is made for that one.
                one = f => OnSta(() => Converter.ShrinkImage(f) is { } smaller ? new[] { smaller } : []);
                break;
            case "erase":
                one = async f =>
                {
                    plugin ??= await Plugins.Ensure(BgRemoval.Plugin,
                        info => Dispatcher.BeginInvoke(() => Status($"처음 한 번 받는 중이에요 ({info.Size / 1024.0 / 1024.0:0}MB)…")),
                        p => Dispatcher.BeginInvoke(() => Status($"처음 한 번 받는 중이에요 ({p:P0})…")), ct);
                    Status("배경을 지우는 중…");
                    var work = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "ValroNor-erase-" + Guid.NewGuid().ToString("N"))).FullName;
                    try { return new[] { await EraseAsync(f, plugin, work, ct) }; }
                    finally { try { Directory.Delete(work, true); } catch (Exception e) { Log.Write("workbench erase clean-up: " + e.GetType().Name); } }
                };
                break;
            case "blur":
                if (_areas.Count == 0) { Status("가릴 곳을 먼저 사진 위에서 끌어서 골라 주세요."); return; }
                var areas = _areas.ToList();
                var cover = _choice == 1;
                items = [file];
                one = f => OnSta(() => new[] { Blur(f, areas, cover) });
                break;
            case "watermark":
                var text = _text.Text.Trim();
                if (text.Length == 0) { Status("넣을 글자를 먼저 적어 주세요."); _text.Focus(); return; }
                one = f => OnSta(() => new[] { Watermark(f, text) });
                break;
            case "merge":
                var files = _files;
                var across = _choice == 0;
                items = [files[0]];
                one = _ => OnSta(() => new[] { Merge(files, across) });
                break;
            case "idphoto":
                // Waits for the face search, which sets the frame when it ends.
                if (_frame == null) return;
                var face = _face;
                var size = IdSizes[_choice];
                items = [file];
                one = f => OnSta(() => IdPhoto(f, face, size.W, size.H));
                break;
            default:
                return;
        }

        _busy = true;
        _run.IsEnabled = false;
        Status(_mode == "erase" ? "배경을 지우는 중…" : "만드는 중…");
        var made = new List<string>();
        int skipped = 0, failed = 0;
        string? reason = null;
        try
        {
            foreach (var f in items)
            {
                ct.ThrowIfCancellationRequested();
                try
                {
                    var got = await one(f);
                    if (got.Length == 0) skipped++;
                    made.AddRange(got);
                }
                catch (Exception e) when (e is not OperationCanceledException)
                {
                    failed++;
                    // The type and the stack only: messages of file errors carry the file's path.
                    Log.Write($"workbench {_mode} failed: {e.GetType().Name}{e.StackTrace}");
                    if (e is UserMessageException && reason == null) reason = e.Message;
                    // The plugin could not be had (offline, too old an app): the other pictures
                    // would only wait for the same answer.
                    if (_mode == "erase" && plugin == null) break;
                }
            }
        }
        catch (OperationCanceledException)
        {
            // The window was closed while the plugin ran; nothing was kept.
            return;
        }
        finally
        {
            _busy = false;
            _run.IsEnabled = true;
        }
        Log.Write($"workbench {_mode}: {made.Count} made, {skipped} skipped, {failed} failed");

        var done = made.Count switch
        {
            0 => "",
            1 => $"「{Path.GetFileName(made[0])}」을(를) 만들었습니다.",
            _ when _mode == "idphoto" => $"「{Path.GetFileName(made[0])}」과(와) 인쇄용 PDF를 만들었습니다.",
            _ => $"사진 {made.Count}장을 만들었습니다.",
        };
        if (skipped > 0)
            done = (done + (made.Count == 0 && skipped == 1
                ? " 더 줄어들지 않아 그대로 두었습니다."
                : $" {skipped}장은 더 줄어들지 않아 그대로 두었습니다.")).Trim();
        if (failed == 0)
        {
            _notify(done);
            Close();
            return;
        }
        // Something failed: the window stays, so the person can read why and try again.
        var failure = reason ?? ModeName(_mode) + ": 하지 못했어요.";
        Status(made.Count > 0 ? $"{made.Count}장 완료, {failed}장 실패. {failure}" : failure);
        if (made.Count > 0) _notify(done);
    }

    // ───────────────────────── the modes' work ─────────────────────────

    /// <summary>The long side becomes <paramref name="longSide"/> pixels, the other follows.</summary>
    internal static string Resize(string file, int longSide)
    {
        var img = ImageDecoders.Load(file);
        var f = (double)longSide / Math.Max(img.PixelWidth, img.PixelHeight);
        var scaled = new TransformedBitmap(img, new ScaleTransform(f, f));
        return SaveBeside(scaled, file, $"{scaled.PixelWidth}x{scaled.PixelHeight}");
    }

    /// <summary>
    /// Background removal: the plugin reads the picture prepared at its 320×320 model size and
    /// returns a 320×320 mask of one byte per pixel (255 = keep). The mask is stored as a PNG in
    /// <paramref name="work"/> and read back at the picture's size, so the imaging scaler smooths it
    /// up; it becomes the alpha of a PNG beside the original.
    /// </summary>
    internal static async Task<string> EraseAsync(string file, string pluginDir, string work, CancellationToken ct)
    {
        var rgb = await BgRemoval.PrepareAsync(file);
        var input = Path.Combine(work, "input.rgb");
        await File.WriteAllBytesAsync(input, rgb, ct);
        var results = await Task.Run(() => Plugins.Run(pluginDir, "mask", [input], work, "{}", _ => { }, ct), ct);
        if (results.Length == 0) throw new InvalidOperationException("the plugin returned no mask");
        var maskPng = Path.Combine(work, "mask.png");
        BgRemoval.MaskPng(await File.ReadAllBytesAsync(results[0], ct), maskPng);
        return await OnSta(() => CutOut(file, maskPng));
    }

    private static string CutOut(string file, string maskPng)
    {
        var img = ImageDecoders.Load(file);
        int w = img.PixelWidth, h = img.PixelHeight;
        var px = Pixels(img);

        var decoded = new BitmapImage();
        decoded.BeginInit();
        decoded.UriSource = new Uri(maskPng);
        decoded.CacheOption = BitmapCacheOption.OnLoad;
        decoded.DecodePixelWidth = w;
        decoded.DecodePixelHeight = h;
        decoded.EndInit();
        var mask = new FormatConvertedBitmap(decoded, PixelFormats.Gray8, null, 0);
        int mw = mask.PixelWidth, mh = mask.PixelHeight;
        var m = new byte[mw * mh];
        mask.CopyPixels(m, mw, 0);

        // The decoder should give exactly w×h; the index is clamped anyway so a size off by one
        // cannot read past the mask.
        for (var y = 0; y < h; y++)
        {
            var my = Math.Min(mh - 1, y * mh / h);
            for (var x = 0; x < w; x++)
            {
                var a = m[my * mw + Math.Min(mw - 1, x * mw / w)];
                var i = (y * w + x) * 4 + 3;
                px[i] = (byte)(px[i] * a / 255);
            }
        }
        var cut = BitmapSource.Create(w, h, img.DpiX, img.DpiY, PixelFormats.Bgra32, null, px, w * 4);
        var output = Converter.UniquePath(Path.Combine(Path.GetDirectoryName(file)!,
            Path.GetFileNameWithoutExtension(file) + " (배경 지움).png"));
        File.WriteAllBytes(output, Encode(cut, ".png"));
        return output;
    }

    /// <summary>Blurs, or covers in black, each area (fractions of the picture).</summary>
    internal static string Blur(string file, IReadOnlyList<Rect> areas, bool cover)
    {
        var img = ImageDecoders.Load(file);
        int w = img.PixelWidth, h = img.PixelHeight;
        var px = Pixels(img);
        foreach (var a in areas)
        {
            int x0 = Math.Clamp((int)Math.Floor(a.X * w), 0, w), y0 = Math.Clamp((int)Math.Floor(a.Y * h), 0, h);
            int x1 = Math.Clamp((int)Math.Ceiling(a.Right * w), 0, w), y1 = Math.Clamp((int)Math.Ceiling(a.Bottom * h), 0, h);
            if (x1 - x0 < 1 || y1 - y0 < 1) continue;
            if (cover)
            {
                for (var y = y0; y < y1; y++)
                    for (var x = x0; x < x1; x++)
                    {
                        var i = (y * w + x) * 4;
                        px[i] = px[i + 1] = px[i + 2] = 0;
                        px[i + 3] = 255;
                    }
                continue;
            }
            // Strong enough that a face or a number cannot be read back, whatever the area's size.
            var radius = Math.Max(6, Math.Max(x1 - x0, y1 - y0) / 8);
            // Three box passes come close to a Gaussian blur.
            for (var pass = 0; pass < 3; pass++)
            {
                BoxBlur(px, w, x0, x1, y0, y1, radius, horizontal: true);
                BoxBlur(px, w, x0, x1, y0, y1, radius, horizontal: false);
            }
        }
        var result = BitmapSource.Create(w, h, img.DpiX, img.DpiY, PixelFormats.Bgra32, null, px, w * 4);
        return SaveBeside(result, file, "가림");
    }

    /// <summary>
    /// One box-blur pass over the area, along rows or along columns. Only pixels inside the area
    /// are read (the edges are repeated), so nothing outside it leaks in or changes.
    /// </summary>
    private static void BoxBlur(byte[] px, int w, int x0, int x1, int y0, int y1, int r, bool horizontal)
    {
        int lines = horizontal ? y1 - y0 : x1 - x0, len = horizontal ? x1 - x0 : y1 - y0;
        var line = new byte[len * 4];
        var span = 2 * r + 1;
        for (var l = 0; l < lines; l++)
        {
            int At(int k) => horizontal ? ((y0 + l) * w + x0 + k) * 4 : ((y0 + k) * w + x0 + l) * 4;
            for (var k = 0; k < len; k++) Buffer.BlockCopy(px, At(k), line, k * 4, 4);
            for (var c = 0; c < 4; c++)
            {
                var sum = 0;
                for (var k = -r; k <= r; k++) sum += line[Math.Clamp(k, 0, len - 1) * 4 + c];
                for (var k = 0; k < len; k++)
                {
                    px[At(k) + c] = (byte)(sum / span);
                    sum += line[Math.Min(k + r + 1, len - 1) * 4 + c] - line[Math.Max(k - r, 0) * 4 + c];
                }
            }
        }
    }

    /// <summary>The text, light with a dark edge so it shows on any photo, repeated at a slant over the whole picture.</summary>
    internal static string Watermark(string file, string text)
    {
        var img = ImageDecoders.Load(file);
        int w = img.PixelWidth, h = img.PixelHeight;
        var size = Math.Max(12, Math.Min(w, h) / 14.0);
        var typeface = new Typeface(Ui.Font, FontStyles.Normal, FontWeights.Bold, FontStretches.Normal);
        var shape = new FormattedText(text, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, typeface, size, Brushes.White, 1.0)
            .BuildGeometry(new Point(0, 0));
        shape.Freeze();
        var fill = Ui.Frozen(Color.FromArgb(0x70, 0xFF, 0xFF, 0xFF));
        var edge = new Pen(Ui.Frozen(Color.FromArgb(0x50, 0, 0, 0)), Math.Max(1, size / 28));
        edge.Freeze();
        var stamped = Render(w, h, img.DpiX, dc =>
        {
            dc.DrawImage(img, new Rect(0, 0, w, h));
            dc.PushTransform(new RotateTransform(-30, w / 2.0, h / 2.0));
            // Tiles cover the picture's diagonal, so no corner is left bare after the turn.
            var reach = Math.Sqrt((double)w * w + (double)h * h) / 2;
            var stepX = shape.Bounds.Width + size * 2;
            var stepY = size * 3.5;
            var row = 0;
            for (var y = h / 2.0 - reach; y < h / 2.0 + reach; y += stepY, row++)
                for (var x = w / 2.0 - reach - (row % 2) * stepX / 2; x < w / 2.0 + reach; x += stepX)
                {
                    dc.PushTransform(new TranslateTransform(x, y));
                    dc.DrawGeometry(fill, edge, shape);
                    dc.Pop();
                }
            dc.Pop();
        });
        return SaveBeside(stamped, file, "워터마크");
    }

    /// <summary>
    /// The pictures in order, side by side at the height of the smallest (or stacked at the width
    /// of the narrowest), so none is blown up. Saved beside the first, in its format.
    /// </summary>
    internal static string Merge(IReadOnlyList<string> files, bool across)
    {
        if (files.Count < 2) throw new UserMessageException("합치려면 사진을 두 장 이상 끌어 놓으세요.");
        var imgs = files.Select(ImageDecoders.Load).ToList();
        var common = across ? imgs.Min(i => i.PixelHeight) : imgs.Min(i => i.PixelWidth);
        // Whole pixels per piece, so the joins fall on pixel edges and leave no faint seam.
        var lengths = imgs.Select(i => Math.Max(1, (int)Math.Round(across
            ? (double)i.PixelWidth * common / i.PixelHeight
            : (double)i.PixelHeight * common / i.PixelWidth))).ToList();
        var total = lengths.Sum();
        // Far beyond what anyone views, and past it the imaging runs out of memory: scale it all down.
        const int Limit = 16000;
        var fit = Math.Min(1.0, (double)Limit / total);
        int W = across ? total : common, H = across ? common : total;
        var joined = Render((int)Math.Max(1, W * fit), (int)Math.Max(1, H * fit), imgs[0].DpiX, dc =>
        {
            dc.PushTransform(new ScaleTransform(fit, fit));
            var at = 0;
            for (var k = 0; k < imgs.Count; k++)
            {
                dc.DrawImage(imgs[k], across ? new Rect(at, 0, lengths[k], common) : new Rect(0, at, common, lengths[k]));
                at += lengths[k];
            }
            dc.Pop();
        });
        return SaveBeside(joined, files[0], "합침");
    }

    /// <summary>
    /// The ID photo's crop in the picture's pixels, <paramref name="aspect"/> = width/height. The
    /// detector's box runs about from the brows to the chin: the crown sits about half a box above
    /// it, and the head (crown to chin, ~1.55 boxes) fills about three quarters of the height, as
    /// passport rules ask (3.2–3.6cm of 4.5cm). Without a face: the largest centred crop.
    /// </summary>
    internal static Rect IdFrame(FaceBox? face, int w, int h, double aspect)
    {
        if (face == null)
        {
            var fh = Math.Min(h, w / aspect);
            return new Rect((w - fh * aspect) / 2, (h - fh) / 2, fh * aspect, fh);
        }
        double bx = face.X * w, by = face.Y * h, bw = face.W * w, bh = face.H * h;
        var height = bh * 2.1;
        var width = height * aspect;
        return new Rect(bx + bw / 2 - width / 2, by - bh * 0.72, width, height);
    }

    /// <summary>
    /// The ID photo at <paramref name="widthMm"/>×<paramref name="heightMm"/> and 300 dpi on white
    /// (a cut-out from 배경 지우기 gets a white background), and a 4×6 inch print sheet PDF with
    /// as many copies as fit, each with a thin cutting line.
    /// </summary>
    internal static string[] IdPhoto(string file, FaceBox? face, double widthMm, double heightMm)
    {
        var img = ImageDecoders.Load(file);
        int w = img.PixelWidth, h = img.PixelHeight;
        var frame = IdFrame(face, w, h, widthMm / heightMm);
        int pw = (int)Math.Round(widthMm / 25.4 * Dpi), ph = (int)Math.Round(heightMm / 25.4 * Dpi);
        var s = pw / frame.Width;
        // Parts of the frame past the picture's edges stay white.
        var photo = Photos.OnWhite(Render(pw, ph, Dpi, dc =>
        {
            dc.DrawRectangle(Brushes.White, null, new Rect(0, 0, pw, ph));
            dc.DrawImage(img, new Rect(-frame.X * s, -frame.Y * s, w * s, h * s));
        }));

        var dir = Path.GetDirectoryName(file)!;
        var name = Path.GetFileNameWithoutExtension(file);
        var photoPath = Converter.UniquePath(Path.Combine(dir, name + " (증명사진).jpg"));
        File.WriteAllBytes(photoPath, Photos.EncodeJpeg(photo, 95));

        const double Gap = 2;   // mm between copies and at the edges, room for the scissors
        int sw = (int)Math.Round(SheetW / 25.4 * Dpi), sh = (int)Math.Round(SheetH / 25.4 * Dpi);
        var cols = (int)((SheetW - Gap) / (widthMm + Gap));
        var rows = (int)((SheetH - Gap) / (heightMm + Gap));
        double pxPerMm = Dpi / 25.4, cw = widthMm * pxPerMm, ch = heightMm * pxPerMm, gap = Gap * pxPerMm;
        double left = (sw - (cols * cw + (cols - 1) * gap)) / 2, top = (sh - (rows * ch + (rows - 1) * gap)) / 2;
        var line = new Pen(Ui.Frozen(Color.FromRgb(0xC8, 0xC8, 0xC8)), 1);
        line.Freeze();
        var sheet = Photos.OnWhite(Render(sw, sh, Dpi, dc =>
        {
            dc.DrawRectangle(Brushes.White, null, new Rect(0, 0, sw, sh));
            for (var r = 0; r < rows; r++)
                for (var c = 0; c < cols; c++)
                {
                    var cell = new Rect(left + c * (cw + gap), top + r * (ch + gap), cw, ch);
                    dc.DrawImage(photo, cell);
                    cell.Inflate(0.5, 0.5);
                    dc.DrawRectangle(null, line, cell);
                }
        }));
        var sheetPath = Converter.UniquePath(Path.Combine(dir, name + " (증명사진 인쇄용).pdf"));
        Photos.WriteSheetPdf(sheetPath, sheet.PixelWidth, sheet.PixelHeight, Photos.EncodeJpeg(sheet, 95), SheetW, SheetH);
        return [photoPath, sheetPath];
    }

    // ───────────────────────── shared bits ─────────────────────────

    /// <summary>A face box grown a little, so hair and ears are covered too.</summary>
    private static Rect FaceArea(FaceBox f)
    {
        var r = new Rect(f.X, f.Y, f.W, f.H);
        r.Inflate(f.W * 0.15, f.H * 0.2);
        return Rect.Intersect(r, new Rect(0, 0, 1, 1));
    }

    /// <summary>The largest face, or null when there is none or the detector cannot read the file.</summary>
    private static async Task<FaceBox?> FindFace(string file)
    {
        try { return (await Faces.FindAsync(file)).FirstOrDefault(); }
        catch (Exception e) { Log.Write("workbench faces failed: " + e.GetType().Name); return null; }
    }

    /// <summary>The picture as Bgra32 bytes, rows top-down without padding.</summary>
    private static byte[] Pixels(BitmapSource img)
    {
        var bgra = new FormatConvertedBitmap(img, PixelFormats.Bgra32, null, 0);
        var px = new byte[bgra.PixelWidth * bgra.PixelHeight * 4];
        bgra.CopyPixels(px, bgra.PixelWidth * 4, 0);
        return px;
    }

    /// <summary>
    /// Draws <paramref name="draw"/> in pixels onto a <paramref name="w"/>×<paramref name="h"/>
    /// bitmap that says <paramref name="dpi"/>, with the high-quality scaler for the pictures drawn.
    /// </summary>
    private static BitmapSource Render(int w, int h, double dpi, Action<DrawingContext> draw)
    {
        var visual = new DrawingVisual();
        RenderOptions.SetBitmapScalingMode(visual, BitmapScalingMode.HighQuality);
        using (var dc = visual.RenderOpen())
        {
            // The bitmap counts in 1/96 inch; this makes one unit one pixel at any dpi.
            dc.PushTransform(new ScaleTransform(96 / dpi, 96 / dpi));
            draw(dc);
            dc.Pop();
        }
        var bmp = new RenderTargetBitmap(w, h, dpi, dpi, PixelFormats.Pbgra32);
        bmp.Render(visual);
        bmp.Freeze();
        return bmp;
    }

    /// <summary>
    /// Saves beside the source as "name (tag).ext" in the source's format where the Windows
    /// encoders write it; HEIC, WebP and AVIF become JPG.
    /// </summary>
    private static string SaveBeside(BitmapSource bmp, string source, string tag)
    {
        var ext = Path.GetExtension(source).ToLowerInvariant();
        if (ext is not (".png" or ".jpg" or ".jpeg" or ".bmp" or ".gif" or ".tif" or ".tiff")) ext = ".jpg";
        var output = Converter.UniquePath(Path.Combine(Path.GetDirectoryName(source)!,
            Path.GetFileNameWithoutExtension(source) + " (" + tag + ")" + ext));
        File.WriteAllBytes(output, Encode(bmp, ext));
        return output;
    }

    private static byte[] Encode(BitmapSource bmp, string ext)
    {
        // JPG and BMP keep no transparency: it goes onto white, as Converter does.
        if (ext is ".jpg" or ".jpeg") return Photos.EncodeJpeg(Photos.OnWhite(bmp), 92);
        BitmapEncoder enc = ext switch
        {
            ".png" => new PngBitmapEncoder(),
            ".bmp" => new BmpBitmapEncoder(),
            ".gif" => new GifBitmapEncoder(),
            _ => new TiffBitmapEncoder(),
        };
        enc.Frames.Add(BitmapFrame.Create(ext == ".bmp" ? Photos.OnWhite(bmp) : bmp));
        using var ms = new MemoryStream();
        enc.Save(ms);
        return ms.ToArray();
    }

    /// <summary>
    /// Runs picture work on its own STA thread: drawing with WPF visuals needs one, and the window
    /// stays responsive meanwhile. What comes back is frozen or plain data.
    /// </summary>
    private static Task<T> OnSta<T>(Func<T> work)
    {
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new Thread(() =>
        {
            try { done.SetResult(work()); }
            catch (Exception e) { done.SetException(e); }
            // A thread's dispatcher, and every picture made on it, stays in memory until it is shut down.
            finally { System.Windows.Threading.Dispatcher.FromThread(Thread.CurrentThread)?.InvokeShutdown(); }
        })
        { IsBackground = true, Name = "workbench" };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return done.Task;
    }

    // ───────────────────────── test entry points ─────────────────────────
    // Each copies its inputs into the output folder and runs the mode there, so what it made lands
    // beside the copies exactly as beside the originals; result.txt names what came out.

    /// <summary>Every mode that needs no plugin, on the pictures of <paramref name="folder"/>; report.txt in folder\out.</summary>
    public static int RunTest(string folder)
    {
        var report = new StringBuilder();
        var failures = 0;
        void Check(bool ok, string what)
        {
            if (!ok) failures++;
            report.AppendLine((ok ? "PASS " : "FAIL ") + what);
            Log.Write("workbench test: " + (ok ? "PASS " : "FAIL ") + what);
        }
        void Try(string what, Func<string> run)
        {
            try { Check(true, what + ": " + run()); }
            catch (Exception e) { Check(false, what + " threw " + e.GetType().Name + ": " + e.Message); }
        }
        string Made(params string?[] paths) => paths.All(File.Exists)
            ? string.Join(", ", paths.Select(Path.GetFileName))
            : throw new FileNotFoundException("not made");

        var outDir = Path.Combine(folder, "out");
        if (Directory.Exists(outDir)) Directory.Delete(outDir, recursive: true);
        Directory.CreateDirectory(outDir);
        var pictures = Directory.GetFiles(folder).Where(Photos.IsPicture).Order(StringComparer.Ordinal)
            .Select(f => Copy(f, outDir)).ToArray();
        Check(pictures.Length > 0, $"{pictures.Length} pictures in the folder");
        foreach (var p in pictures)
        {
            var n = Path.GetFileName(p);
            foreach (var ext in Formats) Try($"{n} convert {ext}", () => Made(Converter.ConvertImage(p, ext)));
            Try($"{n} resize 800", () => Made(Resize(p, 800)));
            Try($"{n} shrink", () => Converter.ShrinkImage(p) is { } s ? Made(s) : "already small, left alone");
            Try($"{n} blur", () => Made(Blur(p, [new Rect(0.25, 0.25, 0.5, 0.5)], cover: false)));
            Try($"{n} cover", () => Made(Blur(p, [new Rect(0.1, 0.1, 0.3, 0.2)], cover: true)));
            Try($"{n} watermark", () => Made(Watermark(p, "퀵클릭 시험")));
            Try($"{n} idphoto", () => Made(IdPhoto(p, FindFace(p).GetAwaiter().GetResult(), 35, 45)));
        }
        if (pictures.Length >= 2)
        {
            Try("merge across", () => Made(Merge(pictures, across: true)));
            Try("merge down", () => Made(Merge(pictures, across: false)));
        }
        report.AppendLine(failures == 0 ? "ALL PASSED" : $"{failures} FAILED");
        File.WriteAllText(Path.Combine(outDir, "report.txt"), report.ToString(), Encoding.UTF8);
        return failures == 0 ? 0 : 1;
    }

    public static int RunIdTest(string photo, string outDir) => Result(outDir, () =>
    {
        var copy = Copy(photo, outDir);
        var face = FindFace(copy).GetAwaiter().GetResult();
        return [(face == null ? "no face, centred crop" : $"face {face.X:F3} {face.Y:F3} {face.W:F3} {face.H:F3}"),
                .. IdPhoto(copy, face, 35, 45)];
    });

    /// <summary>Blurs the faces the detector finds, or the middle of the picture when it finds none.</summary>
    public static int RunBlurTest(string photo, string outDir) => Result(outDir, () =>
    {
        var copy = Copy(photo, outDir);
        var faces = Faces.FindAsync(copy).GetAwaiter().GetResult();
        List<Rect> areas = faces.Count > 0 ? faces.Select(FaceArea).ToList() : [new Rect(0.25, 0.25, 0.5, 0.5)];
        return [$"{faces.Count} faces", Blur(copy, areas, cover: false)];
    });

    public static int RunMergeTest(string folder, string outDir) => Result(outDir, () =>
    {
        var copies = Directory.GetFiles(folder).Where(Photos.IsPicture).Order(StringComparer.Ordinal)
            .Select(f => Copy(f, outDir)).ToList();
        return [Merge(copies, across: true), Merge(copies, across: false)];
    });

    public static int RunWatermarkTest(string photo, string text, string outDir) =>
        Result(outDir, () => [Watermark(Copy(photo, outDir), text)]);

    /// <summary>Runs the installed plugin in <paramref name="pluginDir"/>; its input, the mask and the cut-out stay in outDir.</summary>
    public static int RunEraseTest(string photo, string pluginDir, string outDir) => Result(outDir, () =>
    {
        var copy = Copy(photo, outDir);
        return [EraseAsync(copy, Path.GetFullPath(pluginDir), Path.GetFullPath(outDir), CancellationToken.None).GetAwaiter().GetResult()];
    });

    private static string Copy(string file, string outDir)
    {
        var copy = Path.Combine(Directory.CreateDirectory(outDir).FullName, Path.GetFileName(file));
        if (!string.Equals(Path.GetFullPath(file), copy, StringComparison.OrdinalIgnoreCase))
            File.Copy(file, copy, overwrite: true);
        return copy;
    }

    /// <summary>
    /// Writes result.txt: the lines <paramref name="run"/> gave, or the error. Passes when every
    /// line that is a path names a file that now exists.
    /// </summary>
    private static int Result(string outDir, Func<string[]> run)
    {
        var resultFile = Path.Combine(Directory.CreateDirectory(outDir).FullName, "result.txt");
        try
        {
            var lines = run();
            var made = lines.Where(Path.IsPathRooted).ToList();
            var ok = made.Count > 0 && made.All(File.Exists);
            File.WriteAllText(resultFile, (ok ? "PASS\n" : "FAIL nothing made\n") +
                string.Join("\n", lines.Select(l => Path.IsPathRooted(l) ? Path.GetFileName(l) : l)), Encoding.UTF8);
            return ok ? 0 : 1;
        }
        catch (Exception e)
        {
            File.WriteAllText(resultFile, "ERROR " + e.GetType().Name + ": " + e.Message, Encoding.UTF8);
            return 1;
        }
    }
}
