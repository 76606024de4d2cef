/*
 * Shows a four-step, borderless guide window that picks its first scene from a saved landing
 * value, lets the person drag a generated practice zip onto the picker menu, and ends with import
 * buttons. Static members decide whether and when to open it: marker files under AppData.Dir
 * record that the guide was shown, that it is hidden, and which scene to start from. Open keeps at
 * most one shown instance in _open. Go rebuilds the right-hand text and left-hand demo for each
 * step. OnMenuOpened and OnMenuChosen, subscribed to the picker's events, move the practice step
 * forward, and RenderSteps and Shot reuse Go to save each step as a PNG.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace ValroNor;

/// <summary>첫 실행 때 보는 사용 안내.</summary>
internal sealed class TutorialWindow : Window
{
    /// <summary>
    /// The guide window opened through Open. Its Closed handler clears it, so a second Open call
    /// brings the existing window forward instead of making another.
    /// </summary>
    static TutorialWindow? _open;
    /// <summary>
    /// Number of steps. Go rejects indexes outside 0..Steps-1, and the Next button and Enter key
    /// treat index 3 as the last step.
    /// </summary>
    const int Steps = 4;
    const string WhereUrl = "https://landing.example:8443/dl/where?id=valronor";
    /// <summary>
    /// Only whether this file exists matters here; it holds a timestamp and marks that the guide
    /// has been shown once.
    /// </summary>
    static readonly string FlagPath = Path.Combine(AppData.Dir, "guide-shown");
    /// <summary>
    /// Hidden when this file exists; SetHidden writes or deletes it.
    /// </summary>
    static readonly string HidePath = Path.Combine(AppData.Dir, "guide-hide");
    /// <summary>
    /// Holds a scene name or an empty string. ReadLanding accepts only the three known scenes.
    /// </summary>
    static readonly string LandingPath = Path.Combine(AppData.Dir, "landing");

    /// <summary>
    /// Shared brushes built once for every guide window.
    /// </summary>
    static readonly Brush Bg = Ui.Frozen(Color.FromRgb(20, 21, 24)), Line = Ui.Frozen(Color.FromRgb(42, 44, 51)),
        Hint = Ui.Frozen(Color.FromRgb(0x8F, 0xB6, 0xFF)), Good = Ui.Frozen(Color.FromRgb(0x6E, 0xE7, 0xA8)),
        DotOff = Ui.Frozen(Color.FromRgb(74, 77, 87));

    /// <summary>
    /// Read from disk on each access, so a change made by SetHidden is seen at once.
    /// </summary>
    public static bool Hidden => File.Exists(HidePath);
    public static bool IsOpen => _open != null;
    /// <summary>
    /// True from the moment a guide is requested by ShowFirstTime or OnStartedByUser until the
    /// opened window closes, which also covers the wait for the landing lookup.
    /// </summary>
    public static bool Coming { get; private set; }

    /// <summary>
    /// Raised from the Closed handler set in Open, after _open and Coming are reset.
    /// </summary>
    public static event Action? AfterClose;
    /// <summary>
    /// Read once per window as a field initializer, so the landing file has to be written before
    /// the constructor runs. RenderSteps overwrites this value per scene.
    /// </summary>
    string _intent = ReadLanding();
    static string ReadLanding()
    {
        try
        {
            // A missing file, a read error or any value other than the three known scenes gives an
            // empty string, which Go treats as the all-scenes case.
            var s = File.Exists(LandingPath) ? File.ReadAllText(LandingPath).Trim() : "";
            return s is "zip" or "photo" or "pdf" ? s : "";
        }
        catch { return ""; }
    }

    void CloseBy(string how)
    {
        // Stored so the Closed handler can log who closed the window; a close not routed through
        // here is logged as closed by Windows.
        _closedBy = how;
        Close();
    }

    /// <summary>랜딩 페이지를 연 곳(from)을 장면으로. 그 밖은 모든 장면.</summary>
    internal static string SceneFor(string? from)
    {
        // Matched by prefix after trimming and lowercasing: " /Image/cat " becomes "/image/cat"
        // and maps to photo, "/zipper" also maps to zip, and null or an unknown path maps to an
        // empty string.
        var f = (from ?? "").Trim().ToLowerInvariant();
        if (f.StartsWith("/zip")) return "zip";
        if (f.StartsWith("/image")) return "photo";
        if (f.StartsWith("/pdf")) return "pdf";
        return "";
    }

    /// <summary>
    /// 1.5초 동안 랜딩 장면을 묻는다. 묻지 못하면 전 장면으로 연다.
    /// </summary>
    static async Task AskLandingAsync()
    {
        var scene = "";
        try
        {
            // The 1.5 second timeout bounds how long the guide waits before opening; a timeout
            // surfaces as an exception and falls to the catch below.
            using var http = new HttpClient { Timeout = TimeSpan.FromMilliseconds(1500) };
            var body = await http.GetStringAsync(WhereUrl);
            // A body without a from property, or with a null string there, yields an empty from
            // and so the all-scenes case. A body that is not JSON throws and is logged.
            var from = System.Text.Json.JsonDocument.Parse(body).RootElement.TryGetProperty("from", out var f)
                ? f.GetString() ?? "" : "";
            scene = SceneFor(from);
            Log.Write($"landing scene: {(scene == "" ? "(all)" : scene)}");
        }
        catch (Exception ex) { Log.Write($"landing lookup failed: {ex.GetType().Name}"); }
        // Written even after a failed lookup, as an empty scene, so the file exists and
        // ShowFirstTime does not ask again. Write errors are ignored.
        try { Directory.CreateDirectory(AppData.Dir); File.WriteAllText(LandingPath, scene); } catch { }
    }

    public static void Open(PickerWindow? picker)
    {
        try
        {
            // Re-entry guard: only one guide window exists at a time.
            if (_open != null) { _open.BringForward(); return; }
            _open = new TutorialWindow(picker);
            // Resetting _open here is what lets a later Open create a new window, and Coming goes
            // false only once the window has really closed.
            _open.Closed += (_, _) => { _open = null; Coming = false; AfterClose?.Invoke(); };
            _open.Show();
            // BringForward also forces focus and a short topmost period, so the window is not left
            // behind the active app.
            _open.BringForward();
            Log.Write("tutorial shown");
        }
        catch (Exception ex) { Log.Write("tutorial failed: " + ex); }
    }

    /// <summary>
    /// 사용자가 직접 실행했을 때. 가이드를 숨기지 않았으면 가이드를 열고, 숨겼으면 알림만 띄운다.
    /// </summary>
    public static void OnStartedByUser(PickerWindow? picker, Action<string> notify)
    {
        // When hidden, no window is opened and Coming is left as it was. The message goes out
        // through the caller's notify callback.
        if (!Hidden)
        {
            Coming = true;
            Open(picker);
        }
        else
        {
            notify("퀵클릭이 켜져 있어요. 파일을 끌면 메뉴가 바로 떠요.");
        }
    }

    static void SetHidden(bool hide)
    {
        try
        {
            // Checking hides the guide by writing the marker, after creating the folder.
            // Unchecking deletes the marker if it is present. Failures are only logged.
            if (hide) { Directory.CreateDirectory(AppData.Dir); File.WriteAllText(HidePath, DateTime.Now.ToString("o")); }
            else if (File.Exists(HidePath)) File.Delete(HidePath);
            Log.Write("tutorial hidden: " + hide);
        }
        catch (Exception ex) { Log.Write("guide-hide failed: " + ex.Message); }
    }

    public static void ShowFirstTime(PickerWindow? picker, bool always)
    {
        // Without always, the guide opens only while the guide-shown marker is absent; with
        // always, it opens regardless.
        if (File.Exists(FlagPath) && !always) return;
        Coming = true;
        // The marker is written before the window opens, so later calls without always return at
        // the check above.
        try { Directory.CreateDirectory(Path.GetDirectoryName(FlagPath)!); File.WriteAllText(FlagPath, DateTime.Now.ToString("o")); }
        catch (Exception ex) { Log.Write("guide flag failed: " + ex.Message); }
        // Only the always path waits for the landing lookup, and only while no landing file exists
        // yet. Otherwise _intent is read from the file as it stands.
        if (always && !File.Exists(LandingPath))
        {
            // Captured on the calling UI thread because the continuation runs on a pool thread
            // while the window must be created on this dispatcher. ContinueWith fires whether the
            // lookup succeeded or not.
            var disp = Dispatcher.CurrentDispatcher;
            AskLandingAsync().ContinueWith(_ => disp.BeginInvoke(() => Open(picker)));
            return;
        }
        Open(picker);
    }

    // ─── 창 ───
    readonly ContentControl _left = new();
    readonly TextBlock _title = new() { FontFamily = Ui.Font, FontSize = 30, FontWeight = FontWeights.Bold, Foreground = Ui.Text, LineHeight = 42, TextWrapping = TextWrapping.Wrap };
    readonly TextBlock _desc = new() { FontFamily = Ui.Font, FontSize = 15, Foreground = Ui.Dim, LineHeight = 25, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 18, 0, 0) };
    readonly StackPanel _importRow = new() { Margin = new Thickness(0, 30, 0, 0), Visibility = Visibility.Collapsed };
    readonly StackPanel _dots = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, VerticalAlignment = System.Windows.VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 28, 26) };
    readonly PickerWindow? _picker;
    readonly Border _root;
    readonly Button _next, _prev;
    /// <summary>
    /// Zero-based current step, set only by Go.
    /// </summary>
    int _step;
    string? _closedBy;
    /// <summary>
    /// Animation for the current demo; stopped and replaced on every step change and on close.
    /// </summary>
    GifPlayer? _gif;
    /// <summary>
    /// Hint under the practice card. Go nulls it so picker events arriving on other steps do not
    /// touch a detached TextBlock.
    /// </summary>
    TextBlock? _practiceHint;
    /// <summary>
    /// _menuSeen is set when the picker opens for the practice file on step 1. _practiceDone is set
    /// when an option is chosen for it on any step.
    /// </summary>
    bool _menuSeen, _practiceDone;
    /// <summary>
    /// Path of the practice zip, created lazily by Practice and kept for this window; null if
    /// creation failed.
    /// </summary>
    string? _practiceFile;

    // 끌어 보는 연습용 파일 — 압축 파일과 사진. 바탕화면에 만들지 않는다.
    static string PracticeDir()
    {
        // Creates the folder on every call, so callers can write into it directly.
        var dir = FileActions.PracticeDir;
        Directory.CreateDirectory(dir);
        return dir;
    }

    static string? MakePracticeZip()
    {
        try
        {
            // An existing practice zip is reused as it is, so it is built only once per folder.
            var path = Path.Combine(PracticeDir(), "연습용 압축 파일.zip");
            if (File.Exists(path)) return path;
            // The photo is made first so it can be packed into the zip. If it fails, the zip is
            // still built without it.
            var photo = MakePracticePhoto();
            var tmp = path + ".tmp";
            File.Delete(tmp);   // left by an attempt that failed; Create mode refuses an existing file
            // Built under a .tmp name and moved into place afterwards, so a half-written archive
            // never sits at the final path where the check above would return it. Entry names are
            // stored as UTF-8.
            using (var zip = System.IO.Compression.ZipFile.Open(tmp, System.IO.Compression.ZipArchiveMode.Create, System.Text.Encoding.UTF8))
            {
                if (photo != null) zip.CreateEntryFromFile(photo, "여행 사진.jpg");
                // UTF8Encoding(true) writes a byte order mark at the start of each text entry.
                using (var w = new StreamWriter(zip.CreateEntry("읽어 보세요.txt").Open(), new System.Text.UTF8Encoding(true)))
                    w.Write("퀵클릭 연습용 압축 파일입니다.\r\n압축 파일을 끌어서 '여기에 풀기'에 놓으면 이 파일과 사진이 바로 풀려요.\r\n");
                // The slash in the entry name places this file in a subfolder inside the archive.
                using (var w = new StreamWriter(zip.CreateEntry("메모/할 일.txt").Open(), new System.Text.UTF8Encoding(true)))
                    w.Write("1. 압축 풀기 해 보기\r\n2. 사진 끌어서 용량 줄이기\r\n3. PDF 합치기\r\n");
            }
            File.Move(tmp, path, true);
            return path;
        }
        catch (Exception ex) { Log.Write("practice zip failed: " + ex.Message); return null; }
    }

    /// <summary>
    /// Compares normalized absolute paths ignoring case, so a relative form or a different letter
    /// case of the same path still matches.
    /// </summary>
    static bool SameFile(string a, string b) => string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);

    static string? MakePracticePhoto()
    {
        try
        {
            var dir = PracticeDir();
            var path = Path.Combine(dir, "연습용 사진.jpg");
            if (File.Exists(path)) return path;
            // Drawn in device-independent units and rendered at 96 DPI below, so 2400×1600 units
            // become a 2400×1600 pixel JPEG.
            const int W = 2400, H = 1600;
            var vis = new DrawingVisual();
            using (var dc = vis.RenderOpen())
            {
                // An angle of 90 runs the gradient from the first color at the top to the second
                // at the bottom.
                var sky = new LinearGradientBrush(Color.FromRgb(43, 92, 201), Color.FromRgb(246, 179, 122), 90);
                dc.DrawRectangle(sky, null, new Rect(0, 0, W, H));
                // A large radial glow that fades to transparent; a solid disc of radius 120 is
                // then drawn over the same centre.
                dc.DrawEllipse(new RadialGradientBrush(Color.FromRgb(255, 241, 198), Color.FromArgb(0, 255, 200, 128)), null, new System.Windows.Point(1650, 820), 420, 420);
                dc.DrawEllipse(new SolidColorBrush(Color.FromRgb(255, 244, 216)), null, new System.Windows.Point(1650, 820), 120, 120);
                // Fills the area under a wavy ridge. It starts at the bottom-left corner, samples
                // the ridge every 40 units from x=0 to x=2400 (61 points), then returns to the
                // bottom-right corner and closes the figure. The ridge height is baseY minus two
                // sine waves; for the first hill at x=0 that is 1020 − 120·sin(0.3) − 60·sin(0.6),
                // about 951.
                void Hill(Color c, double baseY, double amp, double phase)
                {
                    var g = new StreamGeometry();
                    using (var gc = g.Open())
                    {
                        gc.BeginFigure(new System.Windows.Point(0, H), true, true);
                        const int seg = 40;
                        for (int x = 0; x <= W; x += seg)
                            gc.LineTo(new System.Windows.Point(x, baseY - amp * Math.Sin(x / 260.0 + phase) - amp * 0.5 * Math.Sin(x / 97.0 + phase * 2)), true, false);
                        gc.LineTo(new System.Windows.Point(W, H), true, false);
                    }
                    dc.DrawGeometry(new SolidColorBrush(c), null, g);
                }
                // Drawn back to front: each later hill sits lower on the canvas and overlaps the
                // one before.
                Hill(Color.FromRgb(91, 95, 158), 1020, 120, 0.3);
                Hill(Color.FromRgb(62, 71, 126), 1160, 90, 1.7);
                Hill(Color.FromRgb(36, 48, 88), 1320, 70, 2.9);
                // The fixed seed gives the same speckle every time: 900 white 3×3 squares with
                // alpha 10 to 39, since the upper bound of Next is exclusive.
                var rnd = new Random(7);
                for (int i = 0; i < 900; i++)
                    dc.DrawRectangle(new SolidColorBrush(Color.FromArgb((byte)rnd.Next(10, 40), 255, 255, 255)), null, new Rect(rnd.Next(W), rnd.Next(H), 3, 3));
            }
            var bmp = new RenderTargetBitmap(W, H, 96, 96, PixelFormats.Pbgra32);
            bmp.Render(vis);
            var enc = new JpegBitmapEncoder { QualityLevel = 95 };
            enc.Frames.Add(BitmapFrame.Create(bmp));
            // Same temp-then-move pattern as the zip, so an interrupted save leaves only a .tmp
            // file.
            var tmp = path + ".tmp";
            using (var fs = File.Create(tmp)) enc.Save(fs);
            File.Move(tmp, path, true);
            return path;
        }
        catch (Exception ex) { Log.Write("practice photo failed: " + ex.Message); return null; }
    }

    /// <summary>
    /// Builds the whole visual tree in code. A 46-pixel custom title bar sits over a two-column
    /// body: the left 470 units hold demos, and the right holds text, buttons, step dots and the
    /// hide checkbox, all inside a rounded border. It hooks the picker's events for the practice
    /// step and ends by showing step 0.
    /// </summary>
    public TutorialWindow(PickerWindow? picker)
    {
        _picker = picker;
        Title = "퀵클릭 사용 가이드";
        // With no system chrome and a transparent background, the rounded _root border is the
        // visible edge of the window. The bar built below supplies closing and dragging.
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = true;
        // Starts topmost; BringForward clears this two seconds after it is called.
        Topmost = true;
        Width = 900; Height = 560;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        FontFamily = Ui.Font;
        // A missing or unreadable icon is ignored, and the title bar then shows no icon.
        try { Icon = BitmapFrame.Create(new Uri(Path.Combine(AppContext.BaseDirectory, "app.ico"))); } catch { }

        // 타이틀바
        var bar = new Grid { Height = 46, Background = Bg };
        var barTitle = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(16, 0, 0, 0) };
        if (Icon != null) barTitle.Children.Add(new System.Windows.Controls.Image { Source = Icon, Width = 20, Height = 20, Margin = new Thickness(0, 0, 10, 0) });
        barTitle.Children.Add(Ui.Label("퀵클릭 사용 가이드", 14, Ui.Text));
        bar.Children.Add(barTitle);
        var close = new Button
        {
            Content = "\uE8BB", FontFamily = new System.Windows.Media.FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
            FontSize = 12, Width = 46, Height = 46, Foreground = Ui.Text, Background = System.Windows.Media.Brushes.Transparent,
            BorderThickness = new Thickness(0), HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Cursor = System.Windows.Input.Cursors.Hand,
            Template = FlatTemplate(),
        };
        close.Click += (_, _) => CloseBy("X button");
        bar.Children.Add(close);
        // DragMove throws unless the left button is down, hence the state check and the swallowed
        // exception.
        bar.MouseLeftButtonDown += (_, e) => { if (e.ButtonState == MouseButtonState.Pressed) try { DragMove(); } catch { } };

        // 본문: 왼쪽 시연, 오른쪽 설명
        var grad = new LinearGradientBrush(Color.FromRgb(28, 39, 69), Color.FromRgb(42, 51, 78), 90);
        grad.Freeze();
        var leftBg = new Grid { Background = grad, ClipToBounds = true };
        // Layered in order: dot grid, then a soft glow ellipse that ignores hit testing, then the
        // step's demo content and the Prev button on top.
        leftBg.Children.Add(new System.Windows.Shapes.Rectangle { Fill = DotGrid() });
        leftBg.Children.Add(new System.Windows.Shapes.Ellipse
        {
            Width = 420, Height = 420, IsHitTestVisible = false,
            Fill = new RadialGradientBrush(Color.FromArgb(0x55, 62, 107, 240), Color.FromArgb(0, 62, 107, 240)),
        });
        leftBg.Children.Add(_left);
        _prev = new Button
        {
            Content = "←  이전", FontFamily = Ui.Font, FontSize = 15, Foreground = Ui.Dim,
            Background = System.Windows.Media.Brushes.Transparent, BorderThickness = new Thickness(0),
            Cursor = System.Windows.Input.Cursors.Hand,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left, VerticalAlignment = System.Windows.VerticalAlignment.Bottom,
            Margin = new Thickness(26, 0, 0, 22), Padding = new Thickness(8, 6, 8, 6),
            Template = FlatTemplate(),
        };
        // Go ignores -1, so Prev on the first step does nothing.
        _prev.Click += (_, _) => Go(_step - 1);
        leftBg.Children.Add(_prev);

        _next = new Button
        {
            FontFamily = Ui.Font, FontSize = 16, FontWeight = FontWeights.SemiBold,
            Foreground = Bg, Background = Ui.Text,
            BorderThickness = new Thickness(0), Cursor = System.Windows.Input.Cursors.Hand,
            Padding = new Thickness(30, 13, 30, 13), HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            Margin = new Thickness(0, 34, 0, 0), Template = RoundTemplate(10),
        };
        // Index 3 is the last step, where Next would close. The button is collapsed on that step,
        // and the import row takes its place.
        _next.Click += (_, _) => { if (_step == 3) CloseBy("start button"); else Go(_step + 1); };

        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(56, 0, 40, 30) };
        text.Children.Add(_title);
        text.Children.Add(_desc);
        text.Children.Add(_next);
        text.Children.Add(_importRow);
        BuildImportRow();

        var right = new Grid { Background = Bg };
        right.Children.Add(text);
        right.Children.Add(_dots);
        // Starts from the current marker file, so an earlier choice shows as checked.
        var hide = new System.Windows.Controls.CheckBox
        {
            Content = "다음부터 보지 않기", IsChecked = Hidden, FontFamily = Ui.Font, FontSize = 14,
            Foreground = Ui.Dim, VerticalContentAlignment = VerticalAlignment.Center, Cursor = System.Windows.Input.Cursors.Hand,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left, VerticalAlignment = System.Windows.VerticalAlignment.Bottom,
            Margin = new Thickness(56, 0, 0, 22),
        };
        hide.Checked += (_, _) => SetHidden(true);
        hide.Unchecked += (_, _) => SetHidden(false);
        right.Children.Add(hide);

        const int LeftW = 470;
        // The left column is fixed at 470; the right column takes the rest of the 900-wide window.
        var contentGrid = new Grid { ColumnDefinitions = { new ColumnDefinition { Width = new GridLength(LeftW) }, new ColumnDefinition() } };
        Grid.SetColumn(right, 1);
        contentGrid.Children.Add(leftBg);
        contentGrid.Children.Add(right);

        var dock = new DockPanel();
        DockPanel.SetDock(bar, Dock.Top);
        dock.Children.Add(bar);
        dock.Children.Add(contentGrid);
        _root = new Border
        {
            CornerRadius = new CornerRadius(12), Background = Bg, BorderBrush = Line, BorderThickness = new Thickness(1),
            Child = dock, ClipToBounds = true,
        };
        _root.Clip = null;
        Content = _root;
        // Border's CornerRadius does not clip its children, so once sizes are known a rounded
        // rectangle with the same radius of 12 is set as the clip.
        Loaded += (_, _) => _root.Clip = new RectangleGeometry(new Rect(0, 0, _root.ActualWidth, _root.ActualHeight), 12, 12);
        // Keys mirror the buttons: Esc closes, Right or Enter advance (closing on the last step),
        // and Left goes back.
        KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape) CloseBy("Esc");
            else if (e.Key is Key.Right or Key.Enter) { if (_step == 3) CloseBy("Enter"); else Go(_step + 1); }
            else if (e.Key == Key.Left) Go(_step - 1);
        };
        // These subscriptions are removed in the Closed handler below, so the picker stops calling
        // into a closed window.
        if (_picker != null)
        {
            _picker.Opened += OnMenuOpened;
            _picker.Chosen += OnMenuChosen;
        }
        Closed += (_, _) =>
        {
            // _step + 1 turns the zero-based index into the step number the person saw.
            Log.Write($"tutorial closed at step {_step + 1}: {_closedBy ?? "by Windows (not by the person)"}");
            _gif?.Stop();
            if (_picker != null)
            {
                _picker.Opened -= OnMenuOpened;
                _picker.Chosen -= OnMenuChosen;
            }
        };
        Go(0);
    }

    /// <summary>
    /// Restores a minimized window, activates it and makes it foreground through the native handle,
    /// which exists only after Show. A one-shot timer holds Topmost for two seconds and then
    /// releases it, so the guide does not keep covering other apps.
    /// </summary>
    void BringForward()
    {
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Topmost = true;
        Activate();
        var hwnd = new WindowInteropHelper(this).Handle;
        if (hwnd != IntPtr.Zero) Native.SetForegroundWindow(hwnd);
        // 잠깐만 맨 위에 두었다가 푼다
        var t = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        t.Tick += (_, _) => { t.Stop(); Topmost = false; };
        t.Start();
    }

    void Go(int step)
    {
        // Out-of-range requests are ignored rather than clamped, which makes the edges of Prev,
        // Next and the arrow keys harmless.
        if (step is < 0 or >= Steps) return;
        _step = step;
        // The previous demo's animation is stopped. _practiceHint is cleared so that only a step
        // that builds a new hint, step 1, gets picker feedback.
        _gif?.Stop(); _gif = null; _practiceHint = null;
        _prev.Visibility = step == 0 ? Visibility.Hidden : Visibility.Visible;
        // The label is reset to Next on each step, and step 1 may change it to a skip label below.
        // On the last step the import row replaces this button.
        _next.Content = "다음"; _next.Visibility = step == 3 ? Visibility.Collapsed : Visibility.Visible;
        _importRow.Visibility = step == 3 ? Visibility.Visible : Visibility.Collapsed;
        _dots.Children.Clear();
        // The current step is drawn as a 22-wide pill and the others as 7-wide dots; for step 1
        // that gives dot, pill, dot, dot.
        for (int i = 0; i < Steps; i++)
            _dots.Children.Add(new Border { Width = i == step ? 22 : 7, Height = 7, CornerRadius = new CornerRadius(3.5), Margin = new Thickness(3, 0, 3, 0), Background = i == step ? Ui.Text : DotOff });
        switch (step)
        {
            case 0:
            {
                // The first scene follows the landing scene. An empty intent shows the general
                // text with the zip animation.
                var (title, desc, gif) = _intent switch
                {
                    "zip" => ("압축 파일을 끌면\n'여기에 풀기'가 바로 떠요", "zip·7z 압축 파일을 끌기 시작하면\n풀기 메뉴가 포인터 옆에 바로 떠요.\n프로그램을 열 필요가 없어요.", "drag-zip.gif"),
                    "photo" => ("사진을 끌면\n용량 줄이기가 바로 떠요", "사진을 끌기 시작하면 용량 줄이기,\nJPG로 바꾸기, 크기 바꾸기 메뉴가\n포인터 옆에 바로 떠요.", "drag-photo.gif"),
                    "pdf" => ("PDF를 끌면\n합치기·나누기가 바로 떠요", "PDF를 끌기 시작하면 합치기, 나누기,\n용량 줄이기 메뉴가\n포인터 옆에 바로 떠요.", "drag-pdf.gif"),
                    _ => ("파일을 끌면\n바로 기능이 불러와져요", "압축 파일, 사진, PDF 무엇이든\n끌기 시작하면 그 파일에 맞는 기능이\n포인터 옆에 바로 떠요.", "drag-zip.gif"),
                };
                Say(title, desc);
                _left.Content = Demo(gif);
                break;
            }
            case 1:
                Say("언제 어디서든\n파일만 끌면 돼요", "왼쪽 연습용 압축 파일을 끌어서\n'여기에 풀기' 칸에 놓아 보세요.\n연습용이라 무엇을 골라도 괜찮아요.");
                _left.Content = Practice();
                // Until the practice is done, the button reads as a skip; OnMenuChosen sets it
                // back to Next.
                if (!_practiceDone) _next.Content = "건너뛰기";
                break;
            case 2:
            {
                // 이미 본 종류는 빼고 나머지 종류를 보여 준다
                var (title, gifs) = _intent switch
                {
                    "photo" => ("PDF도 사진처럼\n똑같이 끌면 끝", new[] { "drag-pdf.gif" }),
                    "pdf" => ("사진도 PDF처럼\n똑같이 끌면 끝", new[] { "drag-photo.gif" }),
                    _ => ("사진도 PDF도\n똑같이 끌면 끝", new[] { "drag-photo.gif", "drag-pdf.gif" }),
                };
                Say(title, "파일 종류에 따라 메뉴가 알아서 바뀌어요.\n메뉴를 지나쳐서 닫혔다면, 파일을 끈 채로\n좌우로 흔들면 그 자리에 다시 떠요.");
                _left.Content = Demo(gifs);
                break;
            }
            case 3:
                Say("바탕화면 대신,\n시계 위에서", "날짜에 마우스만 올리면 리모컨이 열려요.\n바탕화면 바로가기를 가져오면\n창을 내리고 바탕화면을 찾을 일이 없어요.");
                // The last step shows a picture from the remote, if there is one, beside the
                // import row made visible above.
                _left.Content = RemotePicture();
                break;
        }
    }

    /// <summary>
    /// Built once in the constructor and only made visible on the last step. The import callbacks
    /// close the guide only for a page of zero or more; a negative page leaves it open.
    /// </summary>
    void BuildImportRow()
    {
        var go = new Button
        {
            Content = "바탕화면 바로가기 가져오기", FontFamily = Ui.Font, FontSize = 15, FontWeight = FontWeights.SemiBold,
            Foreground = Bg, Background = Ui.Text, BorderThickness = new Thickness(0),
            Cursor = System.Windows.Input.Cursors.Hand, Padding = new Thickness(22, 12, 22, 12),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Template = RoundTemplate(10),
        };
        go.Click += (_, _) => RemoteImport.OpenDesktop(page => { if (page >= 0) CloseBy("imported desktop"); });
        _importRow.Children.Add(go);
        var extra = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 12, 0, 0) };
        // The bookmarks button is added only if bookmarks were available when the window was
        // built.
        if (BrowserBookmarks.Available().Count > 0)
        {
            var bm = new Button
            {
                Content = "즐겨찾기 가져오기", FontFamily = Ui.Font, FontSize = 14,
                Foreground = Ui.Text, Background = Ui.Frozen(Color.FromRgb(42, 44, 51)), BorderThickness = new Thickness(0),
                Cursor = System.Windows.Input.Cursors.Hand, Padding = new Thickness(16, 10, 16, 10),
                Margin = new Thickness(0, 0, 10, 0), Template = RoundTemplate(10),
            };
            bm.Click += (_, _) => RemoteImport.OpenBookmarks(page => { if (page >= 0) CloseBy("imported bookmarks"); });
            extra.Children.Add(bm);
        }
        var later = new Button
        {
            Content = "나중에", FontFamily = Ui.Font, FontSize = 14,
            Foreground = Ui.Dim, Background = System.Windows.Media.Brushes.Transparent, BorderThickness = new Thickness(0),
            Cursor = System.Windows.Input.Cursors.Hand, Padding = new Thickness(10, 10, 10, 10),
            Template = FlatTemplate(),
        };
        later.Click += (_, _) => CloseBy("later");
        extra.Children.Add(later);
        _importRow.Children.Add(extra);
    }

    FrameworkElement RemotePicture()
    {
        // With no Remote or no snapshot, an empty Grid is returned and the left panel stays blank.
        var snapshot = Program.Remote?.Snapshot(0, 2, false, false);
        return snapshot == null
            ? new Grid()
            : new System.Windows.Controls.Image
            {
                Source = snapshot,
                Width = 400,
                Stretch = System.Windows.Media.Stretch.Uniform,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 30),
            };
    }

    void Say(string title, string desc) { _title.Text = title; _desc.Text = desc; }

    /// <summary>
    /// Looks up each animation under the app's guide folder and skips any that are missing. If none
    /// are found, the framed empty image is shown and no player starts. All found paths go to one
    /// GifPlayer, which is stored in _gif so Go, Shot and the Closed handler can stop it.
    /// </summary>
    FrameworkElement Demo(params string[] gifs)
    {
        // 262.5 is 420 × 0.625, a 16:10 frame.
        var img = new System.Windows.Controls.Image { Width = 420, Height = 262.5, Stretch = System.Windows.Media.Stretch.Uniform };
        var frame = new Border
        {
            CornerRadius = new CornerRadius(10), BorderBrush = Ui.Frozen(Color.FromArgb(0x40, 0xFF, 0xFF, 0xFF)), BorderThickness = new Thickness(1),
            Child = img, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center,
            ClipToBounds = true, Margin = new Thickness(0, 0, 0, 24),
            Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 30, ShadowDepth = 8, Opacity = 0.45 },
        };
        // Clips to the rounded corners once the real size is known, as the constructor does for
        // _root.
        frame.Loaded += (_, _) => frame.Clip = new RectangleGeometry(new Rect(0, 0, frame.ActualWidth, frame.ActualHeight), 10, 10);
        var paths = new List<string>();
        foreach (var g in gifs)
        {
            var p = Path.Combine(AppContext.BaseDirectory, "guide", g);
            if (File.Exists(p)) paths.Add(p);
        }
        if (paths.Count > 0)
        {
            _gif = new GifPlayer(img, paths);
            _gif.Start();
        }
        return frame;
    }

    // 실제로 끌어 볼 수 있는 연습용 압축 파일 카드
    FrameworkElement Practice()
    {
        // Created once per window, or once per scene in RenderSteps. A failed creation leaves
        // null, and the MouseMove check below then never starts a drag.
        _practiceFile ??= MakePracticeZip();
        // 압축 파일은 미리보기 대신 아이콘으로 보인다
        System.Windows.Controls.Image? thumb = _practiceFile != null ? null
            : new System.Windows.Controls.Image { Width = 150, Height = 100, Stretch = System.Windows.Media.Stretch.UniformToFill };
        FrameworkElement shown = thumb ?? (FrameworkElement)new TextBlock
        {
            Text = "\uF012", FontFamily = new System.Windows.Media.FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"), FontSize = 64,
            Foreground = Hint, Width = 150, Height = 100, TextAlignment = TextAlignment.Center, Padding = new Thickness(0, 16, 0, 0),
        };
        var thumbBox = new Border { CornerRadius = new CornerRadius(6), Child = shown, ClipToBounds = true };
        // The rounded clip is set only in the image case.
        if (thumb != null)
            thumbBox.Loaded += (_, _) => thumbBox.Clip = new RectangleGeometry(new Rect(0, 0, 150, 100), 6, 6);

        var card = new StackPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
        card.Children.Add(thumbBox);
        card.Children.Add(new TextBlock
        {
            Text = Path.GetFileName(_practiceFile ?? "연습용 사진.jpg"), FontFamily = Ui.Font, FontSize = 14, Foreground = Ui.Text,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Margin = new Thickness(0, 10, 0, 0),
        });
        var grab = new Border
        {
            Padding = new Thickness(16, 16, 16, 12), CornerRadius = new CornerRadius(12), Cursor = System.Windows.Input.Cursors.Hand,
            Child = card,
            Background = Ui.Frozen(Color.FromArgb(0x26, 0xFF, 0xFF, 0xFF)),
            BorderBrush = Ui.Frozen(Color.FromArgb(0x55, 0x8F, 0xB6, 0xFF)), BorderThickness = new Thickness(1.5),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 40), ToolTip = "끌어서 메뉴를 열어 보세요",
        };
        // Press position inside grab; null when no press is pending or once a drag has started.
        System.Windows.Point? down = null;
        // Capturing the mouse keeps move events coming if the pointer leaves the card before the
        // drag threshold. Handled stops the press from bubbling to parent elements.
        grab.MouseLeftButtonDown += (_, e) => { down = e.GetPosition(grab); grab.CaptureMouse(); e.Handled = true; };
        grab.MouseLeftButtonUp += (_, _) => { down = null; grab.ReleaseMouseCapture(); };
        grab.MouseMove += (_, e) =>
        {
            if (down == null || e.LeftButton != MouseButtonState.Pressed || _practiceFile == null) return;
            var moved = e.GetPosition(grab) - down.Value;
            // A drag starts only once the pointer moves past the system drag distance on either
            // axis; smaller moves count as part of a click.
            if (Math.Abs(moved.X) < SystemParameters.MinimumHorizontalDragDistance && Math.Abs(moved.Y) < SystemParameters.MinimumVerticalDragDistance) return;
            // Clearing down and releasing capture before DoDragDrop keeps this handler from
            // starting a second drag.
            down = null;
            grab.ReleaseMouseCapture();
            // Topmost is dropped before the drag so the guide does not stay above other windows
            // while the file is being dragged.
            Topmost = false;
            var data = new DataObject(DataFormats.FileDrop, new[] { _practiceFile });
            // DoDragDrop returns only when the drag ends, so the lines after it run afterwards, by
            // which time the picker events may have set _menuSeen or _practiceDone.
            try { DragDrop.DoDragDrop(grab, data, DragDropEffects.Copy | DragDropEffects.Move | DragDropEffects.Link); }
            catch (Exception ex) { Log.Write("practice drag failed: " + ex.Message); }
            Log.Write($"practice drag ended (menu {_menuSeen}, chosen {_practiceDone})");
            // If the practice is not yet done, the hint tells which part was missed: the menu
            // appeared but nothing was chosen, or the menu never appeared.
            if (!_practiceDone && _practiceHint != null)
                _practiceHint.Text = _menuSeen ? "메뉴의 칸 위에서 손을 떼 보세요" : "파일을 누른 채로 조금 끌어 보세요";
        };

        // Returning to step 1 after success shows the done text in green at once.
        _practiceHint = new TextBlock
        {
            FontFamily = Ui.Font, FontSize = 16, FontWeight = FontWeights.SemiBold,
            Foreground = _practiceDone ? Good : Hint, Text = _practiceDone ? DoneText() : "↑  이 압축 파일을 끌어 보세요",
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Margin = new Thickness(0, 230, 0, 0),
        };
        var grid = new Grid();
        grid.Children.Add(grab);
        grid.Children.Add(_practiceHint);
        return grid;
    }

    void OnMenuOpened(string[] files)
    {
        // Counts only on step 1, and only for a single-file drag of the practice zip; drags of
        // other files are ignored.
        if (_step != 1 || _practiceFile == null || files.Length != 1 || !SameFile(files[0], _practiceFile)) return;
        _menuSeen = true;
        if (_practiceHint != null && !_practiceDone) _practiceHint.Text = "좋아요! 원하는 칸 위에서 놓으세요";
    }

    void OnMenuChosen(PickOption option, string[] files)
    {
        // Done is recorded for the practice file on any step, but the hint and button change only
        // while step 1 is showing. Otherwise Practice picks up _practiceDone the next time step 1
        // is built.
        if (_practiceFile == null || files.Length != 1 || !SameFile(files[0], _practiceFile)) return;
        _practiceDone = true;
        Log.Write("practice done: " + option.Kind);
        if (_step != 1) return;
        if (_practiceHint != null)
        {
            _practiceHint.Text = DoneText();
            _practiceHint.Foreground = Good;
        }
        _next.Content = "다음";
    }

    static string DoneText() => "잘하셨어요! 풀린 파일은 압축 파일 옆에 있어요";

    /// <summary>모든 장면의 단계별 화면을 PNG로 저장한다.</summary>
    public void RenderSteps(string folder)
    {
        // Saves 16 PNGs, four steps for each of the four scenes. _intent is swapped directly, and
        // _practiceFile is cleared so each scene goes through MakePracticeZip again, which reuses
        // the zip already on disk. For example, step index 1 gives 8_사용가이드_2.png for the empty
        // scene and 8_사용가이드_photo_2.png for photo.
        foreach (var intent in new[] { "", "zip", "photo", "pdf" })
        {
            _intent = intent;
            _practiceFile = null;
            for (int i = 0; i < Steps; i++)
                Shot(i, Path.Combine(folder, intent == "" ? $"8_사용가이드_{i + 1}.png" : $"8_사용가이드_{intent}_{i + 1}.png"));
        }
    }

    void Shot(int step, string png)
    {
        // Builds the step through the normal Go path, then freezes any animation on frame 20 so
        // the picture does not depend on timing.
        Go(step);
        if (_gif != null)
        {
            _gif.Stop();
            _gif.ShowFrame(20);
        }
        // Measure, arrange and layout are run by hand at the window's size so the render below
        // uses current sizes.
        _root.Measure(new Size(Width, Height));
        _root.Arrange(new Rect(0, 0, Width, Height));
        _root.UpdateLayout();
        // Rendered at twice the size and 192 DPI, so the 900×560 window becomes an 1800×1120 pixel
        // image with the same layout.
        var bmp = new RenderTargetBitmap((int)Width * 2, (int)Height * 2, 192, 192, PixelFormats.Pbgra32);
        bmp.Render(_root);
        var enc = new PngBitmapEncoder();
        enc.Frames.Add(BitmapFrame.Create(bmp));
        // File.Create overwrites any existing PNG of the same name.
        using var fs = File.Create(png);
        enc.Save(fs);
    }

    /// <summary>
    /// Replaces the default button chrome with a bare Border that takes the button's Background and
    /// Padding and centres the content. There are no hover or pressed visuals.
    /// </summary>
    static ControlTemplate FlatTemplate()
    {
        var t = new ControlTemplate(typeof(Button));
        var border = new FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        border.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
        var cp = new FrameworkElementFactory(typeof(ContentPresenter));
        cp.SetValue(FrameworkElement.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
        cp.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        border.AppendChild(cp);
        t.VisualTree = border;
        return t;
    }

    /// <summary>
    /// Same as FlatTemplate, plus a fixed corner radius on the border.
    /// </summary>
    static ControlTemplate RoundTemplate(double radius)
    {
        var t = new ControlTemplate(typeof(Button));
        var border = new FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        border.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(radius));
        var cp = new FrameworkElementFactory(typeof(ContentPresenter));
        cp.SetValue(FrameworkElement.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
        cp.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        border.AppendChild(cp);
        t.VisualTree = border;
        return t;
    }

    // 옅은 점 격자
    static DrawingBrush DotGrid()
    {
        // Each 22×22 tile holds one dot of radius 1 at its top-left corner. It is tiled in
        // absolute units, so the spacing stays 22 units at any panel size.
        var b = new DrawingBrush(new GeometryDrawing(Ui.Frozen(Color.FromArgb(0x1E, 0xFF, 0xFF, 0xFF)),
            null, new EllipseGeometry(new System.Windows.Point(1, 1), 1, 1)))
        {
            TileMode = TileMode.Tile,
            Viewport = new Rect(0, 0, 22, 22), ViewportUnits = BrushMappingMode.Absolute,
            Viewbox = new Rect(0, 0, 22, 22), ViewboxUnits = BrushMappingMode.Absolute,
        };
        // Frozen so one brush can be shared and is no longer tracked for changes.
        b.Freeze();
        return b;
    }

}
