using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace ValroNor;

// The remote - a small pill that appears above the clock with the PC's own actions in it.
// It pops up when the pointer comes onto the clock and goes away a moment after the
// pointer has left both the clock and the remote.
//
// It never takes focus (WS_EX_NOACTIVATE), stays off the taskbar and out of Alt+Tab.
// Running an action closes it.
internal sealed class RemoteWindow : Window
{
    /// <summary>
    /// For the dock, Index is a slot from 0 to 4. For the grid, it is a position in _vis counted
    /// across all pages, not within the page. Being a record, it compares by value in the ==, !=
    /// and pattern checks.
    /// </summary>
    private readonly record struct Pos(bool Dock, int Index);

    /// <summary>
    /// Every size here is in device-independent units. PlaceNear turns W and H into pixels.
    /// </summary>
    private const double KeyW = 88, KeyH = 76, Gap = 8, Pad = 12, ArrowW = 24;
    private const double DotsH = 28, DockKeyH = 58, DockPad = 4;
    private const double GridW = 5 * KeyW + 4 * Gap;                          // 472
    private const double GridH = 3 * KeyH + 2 * Gap;                          // 244
    private const double DockH = DockKeyH + 2 * DockPad;                      // 66
    private const double W = GridW + 2 * (ArrowW + Gap) + 2 * Pad + 2;        // 562, with the 1px border
    private const double H = GridH + DotsH + DockH + 2 * Pad + 2;             // 364

    // Where the 5x3 grid sits inside the window, and the top of the dock - drops are hit
    // by where the pointer is.
    private const double GridLeft = 1 + Pad + ArrowW + Gap;                   // 45
    private const double GridTop = 1 + Pad;                                   // 13
    /// <summary>
    /// The grid's 244 plus the 28-unit dot row: 13 + 244 + 28.
    /// </summary>
    private const double DockTop = GridTop + GridH + DotsH;                   // 285

    private const int GapPx = 8;
    /// <summary>
    /// This is 5 columns × 3 rows. Put and TargetAt hard-code the 5 columns.
    /// </summary>
    private const int PageSize = 15;
    private const int DockSize = 5;

    private static readonly Color Blurple = Color.FromRgb(0x58, 0x65, 0xF2);
    private static readonly Color Magenta = Color.FromRgb(0xEC, 0x48, 0xBD);
    // Almost solid, so the cells read as cut out of the pill.
    private static readonly Brush CanvasBrush = Ui.Frozen(Color.FromArgb(250, 0x0A, 0x0D, 0x3A));
    private static readonly Brush KeyBrush = Ui.Frozen(Color.FromRgb(0x1E, 0x23, 0x53));
    private static readonly Brush HotBrush = Ui.Frozen(Blurple);
    private static readonly Brush BadgeBrush = Ui.Frozen(Magenta);
    private static readonly Brush GreenBrush = Ui.Frozen(Color.FromRgb(0x35, 0xED, 0x7E));
    private static readonly Brush OffBrush = Ui.Frozen(Color.FromRgb(0x14, 0x18, 0x45));
    private static readonly Brush DockBrush = Ui.Frozen(Color.FromArgb(176, 0x14, 0x18, 0x48));
    private static readonly Brush LineBrush = Ui.Frozen(Color.FromRgb(0x2B, 0x30, 0x70));
    private static readonly Brush DashBrush = Ui.Frozen(Color.FromRgb(0x4A, 0x50, 0xA0));
    private static readonly Brush DotBrush = Ui.Frozen(Color.FromRgb(0x3A, 0x3F, 0x7A));
    private static readonly Brush MinusBrush = Ui.Frozen(Color.FromRgb(0x3B, 0x40, 0x6E));
    private static readonly Brush Ink = Brushes.White;
    private static readonly Brush DimInk = Ui.Frozen(Color.FromRgb(0xB5, 0xBA, 0xE0));
    private static readonly Brush OffText = Ui.Frozen(Color.FromRgb(0x6B, 0x70, 0xA8));
    // Actions use Fluent glyphs, never emoji.
    private static readonly FontFamily IconFont = new("Segoe Fluent Icons, Segoe MDL2 Assets");
    // The glow behind an empty dock spot.
    private static readonly Brush GlowBrush = Ui.Frozen(Color.FromArgb(85, 0x58, 0x65, 0xF2));
    private static readonly Brush GlowLine = Ui.Frozen(Color.FromRgb(0x8A, 0x94, 0xFF));

    private readonly nint _hwnd;
    private readonly Grid _cells = new();
    private readonly Grid _dockRow = new();
    private readonly Canvas _overlay = new() { IsHitTestVisible = false };
    private readonly StackPanel _dots = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock _hint = new()
    {
        Text = "시계에 마우스를 올리면 언제든 열려요",
        FontFamily = Ui.Font, FontSize = 12.5, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White,
        HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
    };
    private readonly TranslateTransform _slide = new();
    private readonly Border _updateBand = Pill("새 버전 · 업데이트", "새 버전을 설치해요 (관리자 확인 창이 떠요)");
    private readonly Border _doneBand = Pill("완료", "편집 끝내기 (Esc, 빈 곳 클릭)");
    private readonly DispatcherTimer _tick;
    private readonly ClockSpot _spot;
    private readonly Action<string> _notify;
    private readonly PickerWindow _picker;

    private int _set;                 // which key set is showing
    private bool _pinned;             // a drag or a menu is holding it open

    // The clock's whole rectangle - the remote is drawn next to THIS, never at the pointer.
    private Native.RECT _clock;
    private TextBlock? _centreLive;   // the live line in the middle of the clock key
    private TextBlock? _timerLine;    // the "timer" line above it, only while a timer runs

    // --- Pop-up-when-hovering -------------------------------------------------
    private DispatcherTimer? _leave;
    private bool _fading;
    private DateTime _hintUntil;     // the hint line under the grid
    private bool _peeking;           // a peek that began on the clock (no click yet)
    private DateTime _lastFlip;      // throttles the wheel turning the keys
    private bool _hotKeys;           // Left / Right held by the remote itself
    private List<int> _vis = [];     // the keys on screen now, as indexes into RemoteStore.Keys()

    // RegisterHotKey with MOD_NOREPEAT - fires WM_HOTKEY on THIS window's thread even
    // though the window never activates. Ids only have to be unique within the window.
    private const int HotLeft = 0x5151, HotRight = 0x5152, HotEsc = 0x5153;
    /// <summary>
    /// MOD_NOREPEAT: holding an arrow key sends one WM_HOTKEY rather than auto-repeats.
    /// </summary>
    private const uint ModNoRepeat = 0x4000;
    [DllImport("user32.dll")] private static extern bool RegisterHotKey(nint hWnd, int id, uint mods, uint vk);
    [DllImport("user32.dll")] private static extern bool UnregisterHotKey(nint hWnd, int id);
    private bool _escKey;            // Esc, registered only while editing

    // The page the next ShowAbove opens on - set after a key was added.
    public static int? NextSet;

    private DateTime _raised;        // throttles re-asserting the topmost order
    private bool _peekTaken;         // the pointer took over a running peek

    // Test hook for the copied-text key.
    internal static string? TestCopied;

    public RemoteWindow(ClockSpot spot, Action<string> notify, PickerWindow picker)
    {
        _spot = spot;
        _notify = notify;
        _picker = picker;

        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        Topmost = true;
        ShowInTaskbar = false;
        ShowActivated = false;
        ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.Manual;
        // It starts far off-screen, so the first Show, before Place runs, flashes nowhere.
        Left = -10000;
        Top = -10000;
        Width = W;
        Height = H;

        // The 5x3 grid of keys, clipped so a slide of a page doesn't show the next one,
        // with the two page arrows at its ends. The arrows advance exactly like the wheel
        // and the two arrow keys.
        for (int c = 0; c < 5; c++)
            _cells.ColumnDefinitions.Add(new() { Width = new(KeyW + (c < 4 ? Gap : 0)) });
        for (int r = 0; r < 3; r++)
            _cells.RowDefinitions.Add(new() { Height = new(KeyH + (r < 2 ? Gap : 0)) });
        _cells.Width = GridW;
        _cells.Height = GridH;
        // Flip animates this transform. The clipping Border below hides what slides out.
        _cells.RenderTransform = _slide;
        Border grid = new() { Width = GridW, Height = GridH, ClipToBounds = true, Child = _cells };

        DockPanel box = new() { Margin = new(Pad, Pad, Pad, 0), Height = GridH };
        Border back = Arrow("\uE76B", -1, "이전 쪽 (←, 휠 위로)");
        Border next = Arrow("\uE76C", +1, "다음 쪽 (→, 휠 아래로)");
        DockPanel.SetDock(back, Dock.Left);
        DockPanel.SetDock(next, Dock.Right);
        box.Children.Add(back);
        box.Children.Add(next);
        box.Children.Add(grid);

        // Page dots + the hint + the bands. The hint and the dots take turns,
        // in the same place.
        Grid foot = new() { Height = DotsH };
        foot.Children.Add(_dots);
        foot.Children.Add(_hint);
        // Close does nothing when the remote is already hidden.
        _updateBand.MouseLeftButtonUp += (_, e) => { e.Handled = true; Close("update"); Updater.Install(_notify); };
        foot.Children.Add(_updateBand);
        _doneBand.MouseLeftButtonUp += (_, e) => { e.Handled = true; SetEdit(false); };
        foot.Children.Add(_doneBand);
        Updater.WaitingChanged += () => { if (IsVisible) Redraw(); };

        // The dock row under the grid, on a band of its own so it reads as different.
        for (int c = 0; c < DockSize; c++)
            _dockRow.ColumnDefinitions.Add(new() { Width = new(KeyW + (c < 4 ? Gap : 0)) });
        _dockRow.Width = GridW;
        _dockRow.Height = DockKeyH;
        Border dock = new()
        {
            CornerRadius = new(18), Background = DockBrush,
            Height = DockH, Width = GridW + 2 * DockPad, Padding = new(DockPad),
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new(0, 0, 0, Pad),
            Child = _dockRow
        };

        DockPanel all = new();
        DockPanel.SetDock(box, Dock.Top);
        DockPanel.SetDock(foot, Dock.Top);
        all.Children.Add(box);
        all.Children.Add(foot);
        all.Children.Add(dock);

        Grid root = new() { Background = Brushes.Transparent };
        // The pill's own colours - drawn under everything.
        root.Children.Add(new Border
        {
            CornerRadius = new(19),
            Background = Glow(Blurple, 56, at: new(0.0, 0.0))
        });
        root.Children.Add(new Border
        {
            CornerRadius = new(19),
            Background = Glow(Magenta, 38, at: new(1, 1))
        });
        root.Children.Add(all);
        // Drag ghosts ride above everything, with hit-testing off - the pointer never
        // lands on them, so drop targets stay the real cells underneath.
        root.Children.Add(_overlay);
        Border pill = new()
        {
            CornerRadius = new(20),
            Background = CanvasBrush,
            BorderBrush = LineBrush, BorderThickness = new(1),
            Child = root
        };
        Content = pill;

        // The handle is created before the window is ever shown. The extended style, the message
        // hook and RegisterHotKey all need it, and _hwnd is readonly.
        _hwnd = new WindowInteropHelper(this).EnsureHandle();
        // Stays off the taskbar and out of Alt+Tab, and never takes focus.
        long ex = Native.GetWindowLongPtr(_hwnd, Native.GWL_EXSTYLE).ToInt64();
        // WS_EX_NOACTIVATE keeps clicks from activating the window. ShowActivated = false covers
        // Show itself.
        Native.SetWindowLongPtr(_hwnd, Native.GWL_EXSTYLE, new(ex | Native.WS_EX_NOACTIVATE | Native.WS_EX_TOOLWINDOW));
        HwndSource.FromHwnd(_hwnd)?.AddHook(OnMessage);

        _tick = new(DispatcherPriority.Background, Dispatcher) { Interval = TimeSpan.FromSeconds(1) };
        _tick.Tick += (_, _) => UpdateLive();
        MouseWheel += (_, e) =>
        {
            e.Handled = true;
            // The wheel does nothing during a drag; edge-hovering turns pages then.
            if (e.Delta == 0 || _drag != null) return;
            // _lastFlip is set by every kind of flip, so an arrow click also holds off the wheel
            // for 250 ms. A fast spin turns about four pages a second at most.
            if (DateTime.Now - _lastFlip < TimeSpan.FromMilliseconds(250)) return;
            // A negative delta (wheel down) means the next page.
            Flip(e.Delta < 0 ? 1 : -1);
        };
        // Left / Right turn the keys without taking focus away from whatever is being
        // worked on. Registered only once the pointer is on the remote.
        MouseEnter += (_, _) => HotKeys(true);

        // These are the tunnelling versions, so the window sees moves and releases before any cell
        // does. A press or drag is finished here even if a cell marks the bubbling event handled.
        PreviewMouseMove += OnMouseMove;
        PreviewMouseLeftButtonUp += OnMouseUp;
        // Clicking the empty pill between keys leaves rearranging.
        MouseLeftButtonDown += (_, _) => { if (_edit && _press == null) SetEdit(false); };
        MouseRightButtonUp += OnRightClick;
        // Capture lost to another window ends the drag without dropping.
        LostMouseCapture += (_, _) => { if (_drag != null) EndDrag(drop: false); };

        // Dropping a shortcut, file or web address onto the remote adds it.
        AllowDrop = true;

        // --- The hooks the clock gives out -------------------------------------

        // The pointer came onto the clock - the remote shows up next to the clock and
        // stays as long as the pointer is on the clock or on it.
        spot.Entered += ShowAbove;
        spot.Moved += OnPointer;
        // A click on the clock closes it.
        spot.ClockClicked += () => { if (IsVisible) Close("clock clicked"); };
        RemoteStore.Changed += () => { if (IsVisible && _drag == null) Redraw(); };
        // A favicon that arrived while the remote is open draws in.
        Favicons.Ready += () => { if (IsVisible && _drag == null) Redraw(); };

        // A negative stored page becomes 0. ShowAbove clamps it again once the page count is
        // known.
        _set = Math.Max(0, RemoteStore.LastSet);
    }

    // A full-size glow behind everything, fading out from one corner.
    private static RadialGradientBrush Glow(Color c, byte alpha, Point at)
    {
        // Both stops share the RGB, so the fade goes to transparent in the same hue. Fading to
        // Colors.Transparent would blend toward white.
        RadialGradientBrush b = new(Color.FromArgb(alpha, c.R, c.G, c.B), Color.FromArgb(0, c.R, c.G, c.B))
        {
            Center = at, GradientOrigin = at,
            RadiusX = 0.6, RadiusY = 0.9   // an ellipse stretched across the pill
        };
        b.Freeze();
        return b;
    }

    private static Border Pill(string text, string tip) => new()
    {
        CornerRadius = new(9), Height = 18, Padding = new(9, 0, 9, 1),
        Background = Ui.Frozen(Blurple),
        HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center,
        Margin = new(0, 0, 44, 0), Cursor = Cursors.Hand, Visibility = Visibility.Collapsed, ToolTip = tip,
        Child = new TextBlock { Text = text, FontFamily = Ui.Font, FontSize = 11, FontWeight = FontWeights.SemiBold,
            Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center }
    };

    // A page arrow at either end of the grid. step is the same -1/+1 unit Flip(int)
    // takes; the wheel and the arrow keys share it.
    private Border Arrow(string glyph, int step, string tip)
    {
        TextBlock t = new()
        {
            Text = glyph, FontFamily = IconFont, FontSize = 13,
            Foreground = DimInk, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
        };
        Border b = new()
        {
            Width = ArrowW, CornerRadius = new(10), Background = Brushes.Transparent, Child = t, Cursor = Cursors.Hand, ToolTip = tip,
            Margin = step < 0 ? new(0, 0, Gap, 0) : new(Gap, 0, 0, 0)
        };
        b.MouseEnter += (_, _) => { b.Background = KeyBrush; t.Foreground = Ink; };
        b.MouseLeave += (_, _) => { b.Background = Brushes.Transparent; t.Foreground = DimInk; };
        // Marked handled so the window's own handler doesn't take an arrow click as a click on
        // empty space.
        b.MouseLeftButtonDown += (_, e) => e.Handled = true;
        b.MouseLeftButtonUp += (_, _) => { if (_drag == null) Flip(step); };
        return b;
    }

    // Left and Right are ours while the remote is on the screen, and the rest of the
    // machine's otherwise.
    private void HotKeys(bool on)
    {
        // A repeat call with the same state does nothing. The keys are never claimed while peeking
        // or hidden, so they stay with the other window.
        if (on == _hotKeys || (on && (_peeking || !IsVisible))) return;
        _hotKeys = on;
        if (on)
        {
            RegisterHotKey(_hwnd, HotLeft, ModNoRepeat, Native.VK_LEFT);
            RegisterHotKey(_hwnd, HotRight, ModNoRepeat, Native.VK_RIGHT);
        }
        else
        {
            UnregisterHotKey(_hwnd, HotLeft);
            UnregisterHotKey(_hwnd, HotRight);
        }
    }

    // Esc belongs to the remote while editing.
    private void EscKey(bool on)
    {
        if (on == _escKey) return;
        _escKey = on;
        if (on) RegisterHotKey(_hwnd, HotEsc, ModNoRepeat, Native.VK_ESCAPE);
        else UnregisterHotKey(_hwnd, HotEsc);
    }

    private nint OnMessage(nint hwnd, int msg, nint w, nint l, ref bool handled)
    {
        if (msg != Native.WM_HOTKEY) return nint.Zero;
        // For WM_HOTKEY, wParam carries the id given to RegisterHotKey.
        int id = w.ToInt32();
        if (id == HotLeft || id == HotRight)
        {
            if (_drag == null) Flip(id == HotLeft ? -1 : 1);
            handled = true;
        }
        else if (id == HotEsc)
        {
            // Esc cancels a lift without dropping, then leaves edit mode.
            if (_drag != null) EndDrag(drop: false);
            SetEdit(false);
            handled = true;
        }
        return nint.Zero;
    }

    // ------------------------------------------------------------- Showing

    // The clock's rectangle. ShowAbove is every entry point - the hover, a click, a peek.
    public void ShowAbove(Native.RECT clock)
    {
        _clock = clock;
        RebuildVisible();
        // An OLE drag coming in opens on the last page, where the '+' is.
        if (Native.IsDown(Native.VK_LBUTTON) && Native.IsOleDragInProgress()) _set = Pages - 1;
        else if (NextSet is { } open) { _set = open; NextSet = null; }
        // The clamp is applied again after the keys were rebuilt, because the number of pages may
        // have shrunk since the last opening.
        _set = Math.Clamp(_set, 0, Pages - 1);
        Redraw();
        UpdateLive();
        PcClean.RefreshCount(Dispatcher, () => { if (IsVisible && _drag == null) Redraw(); });
        if (!IsVisible) Show();
        // The remote is placed on every opening, since the clock may have moved to another screen
        // or taskbar edge.
        Place();
        _spot.RemoteUp = true;
        _tick.Start();
        Log.Write($"remote shown (page {_set + 1}/{Pages})");
        HintDockOnce();
        Shown?.Invoke(_set);
    }

    public static event Action<int>? Shown;

    // The page a visible key is on.
    public static int PageOf(int listIndex) => Math.Max(0, listIndex) / PageSize;

    private void Place() => PlaceNear(this, _hwnd, _clock, W, H);

    internal static void PlaceNear(Window win, nint hwnd, Native.RECT clock, double width, double height)
    {
        // Moved onto the clock's screen first, so the DPI read below is that screen's.
        Native.SetWindowPos(hwnd, Native.HWND_TOPMOST, clock.Left, clock.Top - 50, 0, 0,
            Native.SWP_NOSIZE | Native.SWP_NOACTIVATE);
        DpiScale dpi = VisualTreeHelper.GetDpi(win);
        double k = dpi.DpiScaleX;
        // This converts units to physical pixels. The same scale serves both axes. Example: 562 ×
        // 364 at 150% is 843 × 546 pixels.
        int pw = (int)Math.Ceiling(width * k), ph = (int)Math.Ceiling(height * k);
        Native.MONITORINFO info = new() { cbSize = Marshal.SizeOf<Native.MONITORINFO>() };
        Native.GetMonitorInfo(Native.MonitorFromPoint(new() { X = (clock.Left + clock.Right) / 2, Y = (clock.Top + clock.Bottom) / 2 }, Native.MONITOR_DEFAULTTONEAREST), ref info);
        Native.RECT work = info.rcWork;
        // The right edges line up with the clock, but never closer than 8 pixels to the right edge
        // of the work area.
        int x = Math.Min(clock.Right, work.Right - GapPx) - pw;
        int y;
        // A 2-pixel tolerance decides whether the clock sits below the work area, which means a
        // bottom taskbar.
        if (clock.Top >= work.Bottom - 2)
        {
            y = Math.Min(clock.Top, work.Bottom) - GapPx - ph;      // the clock is in a bottom taskbar - above it
        }
        else if (clock.Bottom <= work.Top + 2)
        {
            y = Math.Max(clock.Bottom, work.Top) + GapPx;           // the clock is at the top - below it
        }
        else
        {
            // The clock is inside the work area - beside it, bottom edges in line, on the
            // side of the screen with more room.
            y = clock.Bottom - ph;
            // This is a side taskbar. A clock left of the centre of the work area means a taskbar
            // on the left, so the remote goes to the clock's right, and the other way round.
            x = clock.Left < (work.Left + work.Right) / 2 ? clock.Right + GapPx : clock.Left - GapPx - pw;
        }
        // The left and top edges stay at least 8 pixels inside the work area. This wins over the
        // alignment above when there isn't room.
        x = Math.Max(work.Left + GapPx, x); y = Math.Max(work.Top + GapPx, y);
        // The final move also puts the window back at the top of the topmost order.
        Native.SetWindowPos(hwnd, Native.HWND_TOPMOST, x, y, 0, 0, Native.SWP_NOSIZE | Native.SWP_NOACTIVATE);
    }

    // The pointer moving over the clock. Leaving both the clock and the remote lets it go
    // after a beat.
    private void OnPointer(Native.POINT p)
    {
        if (!IsVisible) return;
        // Keeps it above other topmost windows.
        if (!_pinned && DateTime.Now - _raised > TimeSpan.FromMilliseconds(250))
        {
            _raised = DateTime.Now;
            Native.SetWindowPos(_hwnd, Native.HWND_TOPMOST, 0, 0, 0, 0, Native.SWP_NOMOVE | Native.SWP_NOSIZE | Native.SWP_NOACTIVATE);
        }
        if (_pinned) return;
        bool inReach = InReach(p);

        // During a peek, a pointer out of reach changes nothing, because the peek timer decides
        // when to go. A pointer in reach takes the peek over.
        if (_peeking)
        {
            if (inReach) TakeOverPeek();
            return;
        }
        if (inReach) { CancelLeave(); return; }
        // There is only one leave timer at a time. Further moves outside don't restart the 1.5
        // seconds.
        if (_leave != null) return;
        _leave = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.5) };
        _leave.Tick += (_, _) =>
        {
            StopLeave();
            // The cursor is read again when the timer fires. The pointer may have come back onto
            // the remote without another Moved report, and that must keep it open.
            if (_pinned || !IsVisible || (Native.GetCursorPos(out Native.POINT pp) && InReach(pp))) return;
            FadeClose("pointer left");
        };
        _leave.Start();
    }

    // The clock, the remote, and a corridor between them, so crossing the corner between
    // them doesn't close it.
    private bool InReach(Native.POINT p)
    {
        if (ClockSpot.Contains(_clock, p, 4)) return true;
        if (!Native.GetWindowRect(_hwnd, out Native.RECT w)) return false;
        if (ClockSpot.Contains(w, p, 10)) return true;
        // The corridor spans the horizontal overlap of the two rectangles, widened by 12 on each
        // side, and the full height of both. Example: remote x 1300–1862 and clock x 1800–1900
        // give a corridor at x 1788–1874. When the two rectangles don't overlap horizontally, Left
        // ends up greater than Right, and the two are swapped below.
        var band = new Native.RECT
        {
            Left = Math.Max(w.Left, _clock.Left) - 12,
            Right = Math.Min(w.Right, _clock.Right) + 12,
            Top = Math.Min(w.Bottom, _clock.Bottom) - 4,
            Bottom = Math.Max(w.Top, _clock.Top) + 4
        };
        return ClockSpot.Contains(new Native.RECT
        {
            Left = Math.Min(band.Left, band.Right), Right = Math.Max(band.Left, band.Right),
            Top = Math.Min(Math.Min(w.Bottom, _clock.Top), Math.Min(_clock.Bottom, w.Top)) - 4,
            Bottom = Math.Max(Math.Max(w.Bottom, _clock.Top), Math.Max(_clock.Bottom, w.Top)) + 4
        }, p, 0);
    }

    private void StopLeave()
    {
        _leave?.Stop(); _leave = null;
    }

    private void CancelLeave()
    {
        StopLeave();
        // Removing the animation lets the local value take effect again. Without that, the held
        // end value would keep covering it.
        if (_fading) { _fading = false; BeginAnimation(OpacityProperty, null); Opacity = 1; }
    }

    private void FadeClose(string why)
    {
        if (_fading) return;
        _fading = true;
        DoubleAnimation fade = new(1, 0, TimeSpan.FromMilliseconds(200));
        fade.Completed += (_, _) =>
        {
            // CancelLeave clears _fading if the pointer returned during the 200 ms fade. Completed
            // still fires and must then leave the remote open.
            if (!_fading) return;   // taken over in the meantime
            _fading = false;
            // The animation is removed before closing. Otherwise it holds Opacity at 0 and the
            // next Show would be invisible.
            BeginAnimation(OpacityProperty, null);
            Opacity = 1;
            Close(why);
        };
        BeginAnimation(OpacityProperty, fade);
    }

    // The pointer came onto the remote while a peek was running - the peek ends where it
    // is and the remote stays. The peek timer or its fade still ends; it sees _peekTaken and
    // leaves the remote open.
    private void TakeOverPeek()
    {
        // _peeking must be false before HotKeys(true) below, because HotKeys refuses to register
        // anything while a peek runs.
        _peeking = false;
        _peekTaken = true;
        _hintUntil = DateTime.MinValue;
        CancelLeave();
        Redraw();
        HotKeys(true);
        Log.Write("peek taken over by the pointer");
    }

    private void Close(string why)
    {
        // Closing twice does nothing the second time.
        if (!IsVisible) return;
        // The drag ends before hiding, so capture, the ghost and the pin are released.
        if (_drag != null) EndDrag(drop: false);
        _press = null; _hold?.Stop();
        _edit = false;   // don't carry the mode over to the next opening
        EscKey(false);
        _peeking = false;
        StopLeave();
        _fading = false;
        _tick.Stop();
        _spot.RemoteUp = false;
        HotKeys(false);
        Hide();
        // The page is stored when the remote hides, so the next opening lands on it.
        RemoteStore.LastSet = _set;   // opens on the same page next time
        Log.Write($"remote hidden: {why}");
    }

    // No click - the keys show for a while and go on their own.
    public void Peek(Native.RECT clock, TimeSpan forHowLong, Action<bool>? done = null)
    {
        // The hint stays 2 seconds past the peek. Example: a 3.5-second peek keeps it until 5.5
        // seconds after the start. Redraw hides it after that time, or TakeOverPeek clears it
        // sooner.
        _hintUntil = DateTime.Now + forHowLong + TimeSpan.FromSeconds(2);
        // This is set before ShowAbove, so a MouseEnter during the peek doesn't claim the arrow
        // keys.
        _peeking = true;
        _peekTaken = false;
        ShowAbove(clock);
        Log.Write("remote peek");
        DispatcherTimer t = new() { Interval = forHowLong };
        t.Tick += (_, _) =>
        {
            t.Stop();
            // The pointer already walked in during the peek: the peek hands over rather
            // than hiding the remote out from under it.
            if (_peekTaken)
            {
                _peekTaken = false;
                done?.Invoke(true);
                return;
            }
            bool stays = Native.GetCursorPos(out Native.POINT p)
                && Native.GetWindowRect(_hwnd, out Native.RECT w)
                && (ClockSpot.Contains(w, p, 6) || ClockSpot.Contains(_clock, p, 0));
            Log.Write(stays ? "peek timer: pointer on it, stays" : "peek timer: fading");
            // If the remote was closed some other way during the peek, there is nothing to fade.
            // The caller is told whether the pointer kept it.
            if (stays || !IsVisible)
            {
                _peeking = false;
                _hintUntil = DateTime.MinValue;
                if (IsVisible) Redraw();
                done?.Invoke(stays);
                return;
            }
            // Marked as a fade so TakeOverPeek's CancelLeave can stop it.
            _fading = true;
            DoubleAnimation fade = new(1, 0, TimeSpan.FromMilliseconds(600));
            fade.Completed += (_, _) =>
            {
                if (_peekTaken) { _peekTaken = false; done?.Invoke(true); return; }
                _fading = false;
                _peeking = false;
                _hintUntil = DateTime.MinValue;
                BeginAnimation(OpacityProperty, null); Opacity = 1;
                if (IsVisible) Close("peek over");
                done?.Invoke(false);
            };
            BeginAnimation(OpacityProperty, fade);
        };
        t.Start();
    }

    /// <summary>The remote as a finished picture - the live keys at exactly the size
    /// they show at. Null while the remote is on the screen.</summary>
    internal BitmapSource? Snapshot(int set, double scale = 2, bool edit = false, bool hint = false)
    {
        // It refuses while visible, because it rewrites _set, _edit and the live visual tree that
        // the window is showing.
        if (IsVisible) return null;
        int was = _set; bool wasEdit = _edit;
        try
        {
            RebuildVisible();
            _set = Math.Clamp(set, 0, Pages - 1);
            _edit = edit;        // the editing mode shows the Done pill
            _hintFrame = hint;   // the dock's glow hint
            // No wiggle while drawing, so the picture is still.
            _still = true;
            Redraw(); UpdateLive();
            FrameworkElement root = (FrameworkElement)Content;
            // The window is hidden, so layout won't run on its own. Measure and Arrange are forced
            // at the window size.
            root.Measure(new Size(W, H));
            root.Arrange(new Rect(0, 0, W, H));
            root.UpdateLayout();
            // Pixels are scaled while the DPI scales with them, so the picture stays W × H in
            // units. Example: at scale 2 it is 1124 × 728 pixels at 192 DPI.
            RenderTargetBitmap bmp = new((int)Math.Ceiling(W * scale), (int)Math.Ceiling(H * scale),
                96 * scale, 96 * scale, PixelFormats.Pbgra32);
            bmp.Render(root);
            bmp.Freeze();
            return bmp;
        }
        catch (Exception ex)
        {
            Log.Write("remote snapshot failed: " + ex.GetType().Name);
            return null;
        }
        finally
        {
            // The live state comes back and is redrawn, even when the render failed.
            _set = was; _edit = wasEdit; _still = false; _hintFrame = false;
            Redraw();
        }
    }

    // Pages = however many key pages it takes. A trailing '+' cell goes on the last
    // page with room - or a page of its own when the last one is full.
    internal int Pages => Math.Max(1, ((_vis.Count + 1) + PageSize - 1) / PageSize);

    // Shown once, the moment the tutorial closes.
    public void ShowAfterTutorial()
    {
        if (!_spot.TryClock(out Native.RECT clock) || ClockSpot.IsBusy) { Log.Write("after-tutorial peek skipped"); return; }
        Peek(clock, TimeSpan.FromSeconds(3.5), took =>
        {
            if (took) { Log.Write("guide hint: remote opened by the person (during peek)"); return; }
            ClockHint.Show(this, clock);
        });
    }

    // ------------------------------------------------------------- The keys

    // Set around the frame that gets printed, so nothing moves in it.
    private bool _still;
    // The dock's glow hint - on while a picture is printed.
    private bool _hintFrame;

    private void RebuildVisible()
    {
        var keys = RemoteStore.Keys();
        // _vis maps each visible position to an index in RemoteStore.Keys(). A key that doesn't
        // show keeps its index in the store.
        _vis = Enumerable.Range(0, keys.Count).Where(i => Shows(keys[i])).ToList();
    }

    // A shared key this computer can't run right now is kept while it's only on its way.
    private static bool Shows(RemoteKey k)
    {
        if (k.Feature is not null)
        {
            if (RemoteItems.Live(k.Feature) is not null) return true;
            RemoteItem? kept = RemoteItems.Get(k.Feature);
            return kept is not null && !kept.Soon;
        }
        // Path and address keys always show.
        return true;
    }

    private void SetSet(int set)
    {
        _set = Math.Clamp(set, 0, Pages - 1);
        RemoteStore.LastSet = _set;   // pages stick between opens
        Redraw();
        UpdateLive();
    }

    // Turning the keys: the wheel, the two arrows, the arrow keys and the dots all come
    // here. A short slide - wraps around at the ends.
    private void Flip(int step)
    {
        _lastFlip = DateTime.Now;
        int pages = Pages;
        // A single page neither flips nor slides.
        if (pages <= 1) return;
        // The double modulo keeps the result non-negative when the step is backwards. Example:
        // _set 0, step -1, 3 pages gives (-1 % 3 + 3) % 3 = 2, the last page. A dot click passes
        // the whole distance, for example 3 to go from page 0 to page 3.
        SetSet(((_set + step) % pages + pages) % pages);
        // The slide starts step × 36 units to that side and eases back to 0. A dot jump of three
        // pages starts 108 units out.
        DoubleAnimation a = new(step * 36, 0, TimeSpan.FromMilliseconds(150)) { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } };
        _slide.BeginAnimation(TranslateTransform.XProperty, a);
    }

    // The page - the 15 shown right now, top-left to bottom-right, with the '+' right
    // after the last key.
    private void Redraw()
    {
        // _vis is rebuilt on every redraw. Positions held from an earlier build can point at other
        // keys after the store changes.
        RebuildVisible();
        _set = Math.Clamp(_set, 0, Pages - 1);
        bool hover = DateTime.Now < _hintUntil;
        _hint.Visibility = hover ? Visibility.Visible : Visibility.Collapsed;
        _dots.Visibility = hover ? Visibility.Collapsed : Visibility.Visible;
        _doneBand.Visibility = _edit ? Visibility.Visible : Visibility.Collapsed;
        // The update pill and the Done pill sit in the same spot, so the update pill yields to
        // editing. It also yields to the hint.
        _updateBand.Visibility = !hover && !_edit && Updater.Waiting != null
            ? Visibility.Visible : Visibility.Collapsed;

        _dots.Children.Clear();
        int pages = Pages;
        for (int i = 0; i < pages; i++)
        {
            int page = i;
            Border dot = new()
            {
                Height = 6, Width = i == _set ? 20 : 6, CornerRadius = new(3),
                Background = i == _set ? HotBrush : DotBrush
            };
            // The dot sits in a slightly wider invisible box so the click is easy.
            Border hit = new()
            {
                Padding = new(pages > 9 ? 2 : 4, 8, pages > 9 ? 2 : 4, 8), Background = Brushes.Transparent, Child = dot,
                Cursor = Cursors.Hand, ToolTip = $"{i + 1}쪽"
            };
            hit.MouseLeftButtonDown += (_, e) => e.Handled = true;
            // page is a copy made per pass, so each dot flips to its own page.
            hit.MouseLeftButtonUp += (_, _) => { if (page != _set && _drag == null) Flip(page - _set); };
            _dots.Children.Add(hit);
        }

        _cells.Children.Clear();
        // ClockFace sets these two again only if the clock key is on this page. Until then
        // UpdateLive does nothing.
        _centreLive = null;
        _timerLine = null;
        var keys = RemoteStore.Keys();
        int onPage = _set * PageSize;
        int plusCell = -1;   // the cell where the '+' lands on this page
        for (int cell = 0; cell < PageSize; cell++)
        {
            int pos = onPage + cell;
            if (pos < _vis.Count)
                Put(_cells, cell, KeyElement(keys[_vis[pos]], new(false, pos)), KeyH);
            else if (pos == _vis.Count)
            {
                plusCell = cell;
                Put(_cells, cell, PlusKey(), KeyH);
            }
        }
        // The card needs the row under the '+'. A '+' in row 0 puts the card in row 1, a '+' in
        // row 1 puts it in row 2, and a '+' in row 2 gets no card.
        if (plusCell >= 0 && !_edit && !RemoteStore.OfferDone
            && !keys.Any(k => k.IsMine)      // only until the person has keys of their own
            && (plusCell / 5 + 1) <= 2)      // a row under the '+' has to be free
            _cells.Children.Add(OfferCard(row: plusCell / 5 + 1));
        // The marker is drawn only when the target is on this page, in its cell on the page, and
        // on top of the key already there.
        if (_dropTarget is { Dock: false } mark && mark.Index >= onPage && mark.Index < onPage + PageSize)
            Put(_cells, mark.Index - onPage, DropMark(KeyH), KeyH);

        // The dock row.
        _dockRow.Children.Clear();
        _dockGlows.Clear();
        var bar = RemoteStore.Dock();
        for (int c = 0; c < DockSize; c++)
        {
            RemoteKey? k = bar[c];
            // '@' keys (the clock and copied text) and keys that don't show appear as empty dock
            // spots.
            FrameworkElement art = k == null || !Shows(k) || k.Feature?.StartsWith('@') == true
                ? DockEmpty(c)
                : KeyElement(k, new(true, c));
            Put(_dockRow, c, art, DockKeyH);
            if (_dropTarget is { Dock: true } m && m.Index == c) Put(_dockRow, c, DropMark(DockKeyH), DockKeyH);
        }
    }

    private static void Put(Grid grid, int pos, FrameworkElement e, double h)
    {
        // The cell is fixed in size and pinned top-left, so the gap built into each column stays
        // empty.
        e.Width = KeyW; e.Height = h;
        e.HorizontalAlignment = HorizontalAlignment.Left;
        e.VerticalAlignment = VerticalAlignment.Top;
        // Example: cell 7 is row 1, column 2.
        Grid.SetRow(e, pos / 5); Grid.SetColumn(e, pos % 5);
        grid.Children.Add(e);
    }

    // The ring drawn over the cell a drop would land on.
    private static Border DropMark(double h) => new()
    {
        CornerRadius = new(16), BorderBrush = HotBrush, BorderThickness = new(2.5),
        Background = Ui.Frozen(Color.FromArgb(48, 0x58, 0x65, 0xF2)),
        IsHitTestVisible = false
    };

    // ------------------------------------------------------------- Cells

    // A key's name. `compact` is the 58-pixel dock key: one line, trimmed.
    private static TextBlock Label(string text, Brush fg, bool compact = false) => new()
    {
        Text = text, FontFamily = Ui.Font,
        FontSize = compact ? 11 : 12, FontWeight = FontWeights.SemiBold, Foreground = fg,
        TextAlignment = TextAlignment.Center,
        TextWrapping = compact ? TextWrapping.NoWrap : TextWrapping.Wrap,
        TextTrimming = compact ? TextTrimming.CharacterEllipsis : TextTrimming.None,
        // A name never runs past two lines.
        MaxWidth = 78, LineHeight = 15, MaxHeight = compact ? 16 : 31, HorizontalAlignment = HorizontalAlignment.Center
    };

    // An icon glyph over a label, optionally a smaller line under it.
    private static Border Face(string glyph, string label, Brush bg, Brush fg, string? small = null, bool compact = false)
    {
        StackPanel stack = new() { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
        stack.Children.Add(new TextBlock
        {
            Text = glyph, FontFamily = IconFont, FontSize = compact ? 19 : 22, Foreground = fg,
            HorizontalAlignment = HorizontalAlignment.Center, Margin = new(0, 0, 0, compact ? 4 : 7)
        });
        if (label.Length > 0) stack.Children.Add(Label(label, fg, compact));
        if (small != null && !compact)
            stack.Children.Add(new TextBlock
            {
                Text = small, FontFamily = Ui.Font, FontSize = 10, Foreground = OffText,
                HorizontalAlignment = HorizontalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 78
            });
        return new Border { CornerRadius = new(compact ? 14 : 16), Background = bg, Child = stack };
    }

    // A face that carries a real picture where there is one - otherwise the fallback glyph.
    private static Border PictureFace(ImageSource? pic, string fallbackGlyph, string label, string? small, bool compact)
    {
        Border b = Face(fallbackGlyph, label, KeyBrush, Ink, small, compact);
        if (pic != null && b.Child is StackPanel s && s.Children.Count > 0)
        {
            s.Children.RemoveAt(0);
            double d = compact ? 22 : 26;
            s.Children.Insert(0, new Image
            {
                Source = pic, Width = d, Height = d, Margin = new(0, 0, 0, compact ? 4 : 6),
                HorizontalAlignment = HorizontalAlignment.Center
            });
        }
        return b;
    }

    private FrameworkElement KeyFace(RemoteKey k, bool compact)
    {
        // The two live keys - the clock and the copied-text count.
        if (k.Feature == RemoteItems.ClockKey) return ClockFace();
        if (k.Feature == RemoteItems.CopiedKey) return CopiedFace();

        if (k.Feature is { } id)
        {
            RemoteItem it = RemoteItems.Get(id)!;
            Border face = Face(it.Glyph, it.Label, KeyBrush, Ink, compact: compact);
            // An action with an icon of its own shows it in place of the glyph.
            var icon = it.Icon?.Invoke();
            if (icon != null && face.Child is StackPanel stack && stack.Children.Count > 0)
            {
                stack.Children.RemoveAt(0);
                double size = compact ? 21 : 24;
                stack.Children.Insert(0, new System.Windows.Controls.Image
                {
                    Source = icon, Width = size, Height = size, Margin = new(0, 0, 0, compact ? 4 : 7),
                    HorizontalAlignment = HorizontalAlignment.Center
                });
            }

            // The count sits on the key's top right, a small coloured circle, and the
            // glyph stays centred.
            if (it.Badge?.Invoke() is { } n)
            {
                // An element can have only one parent, so the stack is detached before it goes
                // into the Grid under the badge.
                var keep = face.Child; face.Child = null;
                Grid pile = new(); pile.Children.Add(keep);
                pile.Children.Add(new Border
                {
                    MinWidth = 20, Height = 20, CornerRadius = new(10), Padding = new(5, 0, 5, 0),
                    Margin = new(0, 5, 5, 0), HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
                    Background = n > 0 ? BadgeBrush : Brushes.Transparent,   // a zero count is shown dim, without the circle
                    Child = new TextBlock
                    {
                        Text = n > 99 ? "99+" : n.ToString(), FontFamily = Ui.Font,
                        FontSize = n > 0 ? 11.5 : 10.5, FontWeight = n > 0 ? FontWeights.Bold : FontWeights.Normal,
                        Foreground = n > 0 ? Ink : OffText, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
                    }
                });
                face.Child = pile;
            }

            return face;
        }

        if (k.Path is { } path)
        {
            // A missing path gets the fallback glyph rather than a shell icon lookup.
            bool real = File.Exists(path) || Directory.Exists(path);
            return PictureFace(real ? ShellIcon.For(path) : null, "\uE8E5", k.Name ?? System.IO.Path.GetFileName(path), null, compact);
        }

        // A key with neither a Feature nor a Path is taken to hold an address.
        string u = k.Url!;
        return PictureFace(Favicons.For(u), "\uE774", k.Name ?? RemoteStore.ShortName(u), RemoteStore.HostOf(u), compact);
    }

    // What a key does when clicked.
    private Action RunFor(RemoteKey k)
    {
        // The clock key does nothing when clicked and leaves the remote open.
        if (k.Feature == RemoteItems.ClockKey) return () => { };
        if (k.Feature == RemoteItems.CopiedKey) return () => { var it = RemoteItems.Get("count"); if (it != null) Run(it); };
        if (k.Feature != null) return () => { var it = RemoteItems.Get(k.Feature); if (it != null) Run(it); };
        if (k.Path != null)
        {
            string path = k.Path;
            return () =>
            {
                // The remote closes before the path check, so the notice about a missing file
                // shows with the remote gone.
                Close("ran path");
                RemoteStore.Count("path");
                if (!File.Exists(path) && !Directory.Exists(path))
                {
                    _notify("원래 파일을 찾지 못했어요. 오른쪽 클릭 → 빼기 후 다시 넣어 주세요.");
                    return;
                }
                RemoteItems.Shell(path, new(_notify, _picker));
            };
        }
        string? url = k.Url;
        return () => { Close("ran site"); RemoteStore.Count("site"); RemoteItems.Shell(url!, new(_notify, _picker)); };
    }

    private void Run(RemoteItem it)
    {
        Close("ran " + it.Id);   // closed first, the way the tray menu works
        RemoteStore.Count(it.Id);
        Log.Write("remote: " + it.Id);
        try { it.Run(new(_notify, _picker)); }
        catch (Exception ex) { Log.Write($"remote item failed: {it.Id} {ex.GetType().Name} {ex.Message}"); _notify("열지 못했습니다."); }
    }

    // One key, whatever it holds - with the remove button on top while editing.
    private FrameworkElement KeyElement(RemoteKey k, Pos pos)
    {
        FrameworkElement face = KeyFace(k, pos.Dock);
        // Keys don't light up under the pointer while editing.
        if (face is Border b) { if (!_edit) Hover(b); }

        Grid key = new() { Background = Brushes.Transparent, Cursor = _edit ? Cursors.SizeAll : Cursors.Hand,
            ToolTip = _edit ? null : Tip(k) };
        key.Children.Add(face);
        // The lifted key shows faded where it is; the ghost follows the pointer.
        if (_drag is { } from && from == pos) key.Opacity = 0.3;
        if (_edit)
        {
            Border remove = new()
            {
                Width = 20, Height = 20, CornerRadius = new(10), Background = MinusBrush,
                BorderBrush = Ui.Frozen(Color.FromArgb(96, 255, 255, 255)), BorderThickness = new(1),
                HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top,
                Margin = new(3, 3, 0, 0), Cursor = Cursors.Hand,
                ToolTip = pos.Dock ? "하단바에서 빼기" : "리모컨에서 빼기 (＋ → 퀵클릭 기능에서 다시 넣을 수 있어요)",
                Child = new TextBlock { Text = "\uE738", FontFamily = IconFont, FontSize = 9,
                    Foreground = Ink, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
            };
            // Marked handled so the key underneath doesn't start a press or a drag.
            remove.MouseLeftButtonDown += (_, e) => e.Handled = true;
            remove.MouseLeftButtonUp += (_, e) => { e.Handled = true; RemoveAt(pos); };
            key.Children.Add(remove);
            if (!_still) Jiggle(key, pos);
        }
        // Window coordinates, matching the arithmetic in StartDrag and TargetAt.
        key.MouseLeftButtonDown += (_, e) => { e.Handled = true; Press(pos, e.GetPosition(this)); };
        key.Tag = k;
        return key;
    }

    private static string Tip(RemoteKey k) => k.Feature != null ? "" : k.Url ?? k.Name ?? "";

    // Each key tilts with its own phase and speed, so the grid doesn't sway as one body.
    private void Jiggle(FrameworkElement e, Pos pos)
    {
        RotateTransform rt = new();
        e.RenderTransformOrigin = new(0.5, 0.5);
        e.RenderTransform = rt;
        // Example: grid index 3 gives phase 21, a 128 ms swing and a 23 ms delay. Dock slot 3
        // gives phase 24, 120 ms and 92 ms.
        int phase = pos.Index * 7 + (pos.Dock ? 3 : 0);
        DoubleAnimation wig = new(-1.4, 1.4, TimeSpan.FromMilliseconds(120 + phase % 4 * 8))
        {
            AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever,
            BeginTime = TimeSpan.FromMilliseconds(phase % 5 * 23)
        };
        rt.BeginAnimation(RotateTransform.AngleProperty, wig);
    }

    private static void Hover(Border b)
    {
        // This compares references to the shared brush, so the clock key (HotBrush) never hovers.
        // The captured brush is what the key falls back to.
        Brush normal = b.Background;   // only plain keys hover
        if (normal != KeyBrush) return;
        b.MouseEnter += (_, _) => b.Background = HotBrush;
        b.MouseLeave += (_, _) => b.Background = normal;
    }

    // The cell after the last key, where a new key comes in: a dashed outline and a '+'.
    private FrameworkElement PlusKey()
    {
        Grid inner = new();
        inner.Children.Add(new Rectangle
        {
            RadiusX = 16, RadiusY = 16, Stroke = DashBrush, StrokeThickness = 1.5,
            StrokeDashArray = [3, 3]
        });
        StackPanel c = new() { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
        c.Children.Add(new TextBlock { Text = "\uE710", FontFamily = IconFont, FontSize = 18, Foreground = DimInk, HorizontalAlignment = HorizontalAlignment.Center, Margin = new(0, 0, 0, 6) });
        c.Children.Add(new TextBlock { Text = "추가", FontFamily = Ui.Font, FontSize = 11.5, FontWeight = FontWeights.SemiBold, Foreground = DimInk, HorizontalAlignment = HorizontalAlignment.Center });
        inner.Children.Add(c);
        Border b = new() { CornerRadius = new(16), Background = Brushes.Transparent, Child = inner,
            ToolTip = "바탕화면 아이콘·프로그램·사이트·퀵클릭 기능 넣기 (리모컨에 끌어다 놓아도 돼요)", Cursor = Cursors.Hand };
        b.MouseEnter += (_, _) => b.Background = KeyBrush;
        b.MouseLeave += (_, _) => b.Background = Brushes.Transparent;
        b.MouseLeftButtonDown += (_, e) => e.Handled = true;
        // -1 means the end of the list.
        b.MouseLeftButtonUp += (_, e) => { e.Handled = true; if (_drag == null) AddAt(-1); };
        return b;
    }

    // The glows of the empty dock spots, collected once per build in Redraw().
    private readonly List<UIElement> _dockGlows = [];
    // A file or address is being dragged over the remote from outside.
    private bool _oleDrag;

    // An empty dock spot - a small plus card sized for the 58-pixel row.
    private FrameworkElement DockEmpty(int slot)
    {
        bool dragging = _drag != null || _oleDrag;
        // A soft glow behind the empty spot - on while something is being dragged.
        Border glow = new()
        {
            CornerRadius = new(14), Background = GlowBrush,
            BorderBrush = GlowLine, BorderThickness = new(1.5), Opacity = dragging || _hintFrame ? 1.0 : 0,
            IsHitTestVisible = false
        };
        Grid inner = new() { Children =
        {
            glow,
            new Rectangle { RadiusX = 14, RadiusY = 14, Stroke = dragging ? GlowLine : DashBrush, StrokeThickness = 1.5,
                StrokeDashArray = [3, 3] },
            new TextBlock { Text = "\uE710", FontFamily = IconFont, FontSize = 15, Foreground = dragging ? Ink : DimInk,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
        }};
        // Only glows at rest are collected for the one-time pulse.
        if (!dragging) _dockGlows.Add(glow);
        Border b = new() { CornerRadius = new(14), Background = Brushes.Transparent, Child = inner, Cursor = Cursors.Hand };
        b.MouseEnter += (_, _) => { if (_drag == null) b.Background = KeyBrush; };
        b.MouseLeave += (_, _) => b.Background = Brushes.Transparent;
        b.MouseLeftButtonDown += (_, e) => e.Handled = true;
        b.MouseLeftButtonUp += (_, e) =>
        {
            e.Handled = true;
            if (_drag != null) return;
            Close("dock picker");
            RemoteAddWindow.OpenForDock(slot);
        };
        return b;
    }

    // The dock glows once, the very first time the remote shows - two pulses, then at
    // rest from then on.
    private void HintDockOnce()
    {
        // With no empty dock spot, the flag stays unset, so the hint waits for an opening that has
        // one.
        if (RemoteStore.DockHinted || _dockGlows.Count == 0) return;
        RemoteStore.DockHinted = true;
        // A copy is taken because Redraw clears and refills _dockGlows before the timer fires.
        var glows = _dockGlows.ToList();
        var t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(450) };
        t.Tick += (_, _) =>
        {
            t.Stop();
            DoubleAnimation pulse = new(0, 1, TimeSpan.FromMilliseconds(300))
            { AutoReverse = true, RepeatBehavior = new(2), EasingFunction = new SineEase() };
            foreach (var e in glows) e.BeginAnimation(OpacityProperty, pulse);
            Log.Write("remote dock hint shown");
        };
        t.Start();
    }

    // The one-time offer below the '+': bring the desktop shortcuts (or the browser's
    // favourites) onto the remote. Nothing is automatic - the desktop stays as it is.
    private FrameworkElement OfferCard(int row)
    {
        StackPanel words = new() { VerticalAlignment = VerticalAlignment.Center, Margin = new(16, 0, 8, 0) };
        words.Children.Add(new TextBlock { Text = "바탕화면 대신, 시계 위에서", FontFamily = Ui.Font, FontSize = 14, FontWeight = FontWeights.SemiBold, Foreground = Ink });
        words.Children.Add(new TextBlock { Text = "쓰던 바로가기를 한 번에 가져와요. 바탕화면은 그대로 둬요.", FontFamily = Ui.Font, FontSize = 11.5, Foreground = DimInk, Margin = new(0, 3, 0, 8) });
        StackPanel buttons = new() { Orientation = Orientation.Horizontal };
        buttons.Children.Add(CardButton("바탕화면 바로가기 가져오기", () => { Close("import desktop"); RemoteImport.OpenDesktop(null); }));
        // The browser's favourites, when there are any.
        if (BrowserBookmarks.Available().Count > 0)
            buttons.Children.Add(CardButton("즐겨찾기 가져오기", () => { Close("import bookmarks"); RemoteImport.OpenBookmarks(null); }));
        words.Children.Add(buttons);

        // Its own close button.
        Border cross = new()
        {
            Width = 26, Height = 26, CornerRadius = new(13), Background = Brushes.Transparent,
            Cursor = Cursors.Hand, ToolTip = "닫기 (다시 안 떠요)",
            VerticalAlignment = VerticalAlignment.Top, Margin = new(0, 6, 6, 0),
            Child = new TextBlock { Text = "\uE711", FontFamily = IconFont, FontSize = 10,
                Foreground = DimInk, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
        };
        cross.MouseLeftButtonDown += (_, e) => { e.Handled = true; };
        cross.MouseLeftButtonUp += (_, e) => { e.Handled = true; RemoteStore.OfferDone = true; };
        DockPanel card = new();
        DockPanel.SetDock(cross, Dock.Right);
        card.Children.Add(cross);
        card.Children.Add(words);

        Border shell = new() { CornerRadius = new(16), Background = KeyBrush, BorderBrush = LineBrush, BorderThickness = new(1), Child = card };
        shell.Height = KeyH;   // exactly one row of the grid
        shell.VerticalAlignment = VerticalAlignment.Top;
        // Clicking the card's own empty spots must not leave edit mode or the remote.
        shell.MouseLeftButtonDown += (_, e) => e.Handled = true;
        // The card spans all 5 columns of its row.
        Grid.SetRow(shell, row); Grid.SetColumn(shell, 0); Grid.SetColumnSpan(shell, 5);
        return shell;
    }

    private static Border CardButton(string text, Action click)
    {
        Border b = new()
        {
            CornerRadius = new(8), Background = HotBrush, Padding = new(10, 4, 10, 5),
            Margin = new(0, 0, 6, 0), Cursor = Cursors.Hand,
            Child = new TextBlock { Text = text, FontFamily = Ui.Font, FontSize = 11.5, FontWeight = FontWeights.SemiBold, Foreground = Ink }
        };
        b.MouseLeftButtonDown += (_, e) => e.Handled = true;
        b.MouseLeftButtonUp += (_, e) => { e.Handled = true; click(); };
        return b;
    }

    private static TextBlock Line(StackPanel stack, string t, double size, Brush fg, bool bold = false)
    {
        TextBlock l = new()
        {
            Text = t, FontFamily = Ui.Font, FontSize = size, Foreground = fg,
            FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        stack.Children.Add(l);
        return l;
    }

    // The clock key: the weekday (or the running timer's countdown), the date and the
    // lunar day underneath.
    private Border ClockFace()
    {
        StackPanel stack = new() { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
        // DownOnly shrinks a stack wider than 80 units but never enlarges a narrow one.
        System.Windows.Controls.Viewbox clockView = new() { Stretch = Stretch.Uniform, StretchDirection = StretchDirection.DownOnly,
            MaxWidth = 80, Child = stack };

        _timerLine = Line(stack, "타이머", 10.5, Ink);   // hidden while no timer runs (UpdateLive)
        _timerLine.Margin = new(0, 0, 0, -2);
        _centreLive = Line(stack, "", 21, Ink, bold: true);
        // The date is fixed when the face is built. Only the weekday or timer line is refreshed
        // each second.
        Line(stack, DateTime.Now.ToString("M월 d일", new CultureInfo("ko-KR")), 10.5, Ink);
        Line(stack, LunarDays.LunarText(DateTime.Today), 10, Ui.Frozen(Color.FromArgb(204, 255, 255, 255)));
        UpdateLive();

        return new Border { CornerRadius = new(16), Background = HotBrush, Child = clockView };
    }

    // The copied-text key: how many characters the clipboard text has.
    private Border CopiedFace()
    {
        StackPanel stack = new() { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
        System.Windows.Controls.Viewbox view = new() { Stretch = Stretch.Uniform, StretchDirection = StretchDirection.DownOnly,
            MaxWidth = 78, Child = stack };

        string? text = TestCopied ?? CopiedText.Get();
        if (string.IsNullOrEmpty(text))
        {
            Line(stack, "복사한 글", 10.5, DimInk);
            Line(stack, "없음", 17, Ink, bold: true);
            Line(stack, "복사하면 바로 셈", 9.5, OffText);
        }
        else
        {
            // Only the first 300,000 characters are counted, so longer clipboard text shows the
            // count of that part.
            Counts c = TextCount.Count(text.Length > 300_000 ? text.Substring(0, 300_000) : text);
            Line(stack, "복사한 글", 10.5, DimInk);
            Line(stack, $"{c.Chars:N0}자", 19, GreenBrush, bold: true);
            Line(stack, $"공백 빼고 {c.CharsNoSpace:N0}", 9.5, DimInk);
        }

        return new Border { CornerRadius = new(16), Background = KeyBrush, BorderBrush = GreenBrush, BorderThickness = new(1.5),
            Child = view, ToolTip = "눌러서 자세히 세기" };
    }

    private void UpdateLive()
    {
        if (_centreLive == null) return;
        TimeSpan? left = TimerWindow.Remaining;
        // Total minutes are used, so a countdown of an hour or more reads, for example, 75:05.
        _centreLive.Text = left is { } t ? $"{(int)t.TotalMinutes}:{t.Seconds:00}" : DateTime.Now.ToString("dddd", new System.Globalization.CultureInfo("ko-KR"));
        // The "timer" line only belongs over a countdown.
        if (_timerLine != null) _timerLine.Visibility = left is { } ? Visibility.Visible : Visibility.Collapsed;
    }

    // ------------------------------------------------------------ Editing

    // Press a key and hold a beat - that's edit mode. A key released before that without
    // moving is a click.
    private (Pos Pos, Point Pressed)? _press;
    private DispatcherTimer? _hold;
    private bool _held;
    private bool _edit;

    private void Press(Pos at, Point where)
    {
        _press = (at, where);
        _held = false;
        _hold?.Stop();
        // A new 600 ms timer is made for each press. The previous one is stopped first.
        _hold = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(600) };
        _hold.Tick += (_, _) =>
        {
            _hold?.Stop();
            // Nothing happens if the key was released or a drag already began.
            if (_press == null || _drag != null) return;
            _held = true;
            if (!_edit) { SetEdit(true); Log.Write("remote edit: long press"); }
        };
        _hold.Start();
    }

    private void OnMouseMove(object sender, MouseEventArgs e)
    {
        Point p = e.GetPosition(this);
        if (_drag != null) { MoveGhost(p); return; }
        if (_press is not { } press || e.LeftButton != MouseButtonState.Pressed) return;
        // Outside edit mode, a drag only starts once the hold has fired.
        if (_edit || _held)
        {
            // Dragging starts only once the pointer has moved more than 6 pixels.
            if (Math.Abs(p.X - press.Pressed.X) > 6 || Math.Abs(p.Y - press.Pressed.Y) > 6)
                StartDrag(press.Pos, press.Pressed, p);
        }
    }

    // Released before the hold beat and without moving - the key just ran.
    private void OnMouseUp(object sender, MouseButtonEventArgs e)
    {
        _hold?.Stop();
        if (_drag != null) { e.Handled = true; EndDrag(drop: true); _press = null; return; }
        // Outside edit mode, a short press without a drag runs the key. In edit mode, a plain
        // click only ends the press.
        if (_press is { Pos: var at } && !_held && !_edit)
        {
            _press = null;
            // The key is looked up again by position. Nothing runs if the spot is now empty.
            if (KeyAt(at) is { } k) RunFor(k)();
            return;
        }
        _press = null;
    }

    // What's in a spot - the grid by visible position, the dock by its fixed 5 slots.
    private RemoteKey? KeyAt(Pos p)
    {
        var all = RemoteStore.Keys();
        if (p.Dock)
        {
            var bar = RemoteStore.Dock();
            return p.Index >= 0 && p.Index < DockSize ? bar[p.Index] : null;
        }
        return p.Index >= 0 && p.Index < _vis.Count ? all[_vis[p.Index]] : null;
    }

    private void SetEdit(bool on)
    {
        if (_edit == on) return;
        _edit = on;
        // Esc is claimed only while the remote is on the screen.
        EscKey(on && IsVisible);
        if (!on && _drag != null) EndDrag(drop: false);
        Log.Write("remote edit " + (on ? "on" : "off"));
        Redraw();
    }

    private void RemoveAt(Pos p)
    {
        if (p.Dock) RemoteStore.SetDock(p.Index, null);
        else if (p.Index >= 0 && p.Index < _vis.Count) RemoteStore.RemoveAt(_vis[p.Index]);
        Redraw();
    }

    // --------------------------------------------------- Drag to rearrange
    private Pos? _drag, _dropTarget;
    private Point _grab;              // where on the lifted key it was picked up
    private FrameworkElement? _ghost;
    private DispatcherTimer? _edgeTimer;
    private int _edgeDir;

    private void StartDrag(Pos from, Point pressed, Point now)
    {
        _hold?.Stop();
        _drag = from;
        _pinned = true;   // the remote stays open while a drag is alive
        // The top-left of the lifted cell in window units. For the grid, Index is taken modulo
        // PageSize to find the cell on the page. Example: index 22 is cell 7, so column 2 and row
        // 1, which gives (45 + 2·96, 13 + 84) = (237, 97). Dock slot 2 gives (237, 289).
        Point at = from.Dock
            ? new(GridLeft + from.Index % 5 * (KeyW + Gap), DockTop + DockPad)
            : new(GridLeft + from.Index % PageSize % 5 * (KeyW + Gap), GridTop + from.Index % PageSize / 5 * (KeyH + Gap));
        // The ghost keeps the pointer at the same spot on the key where it was picked up, instead
        // of jumping so that its corner sits under the pointer.
        _grab = new(pressed.X - at.X, pressed.Y - at.Y);
        // The ghost is the key itself, slightly lifted.
        if (KeyAt(from) is { } k)
        {
            FrameworkElement g = KeyFace(k, from.Dock);
            g.Width = KeyW; g.Height = from.Dock ? DockKeyH : KeyH;
            g.Opacity = 0.92;
            g.RenderTransform = new ScaleTransform(1.06, 1.06, KeyW / 2, (from.Dock ? DockKeyH : KeyH) / 2);
            g.Effect = new DropShadowEffect { BlurRadius = 18, ShadowDepth = 4, Opacity = 0.5 };
            _ghost = g;
            _overlay.Children.Add(g);
        }
        // Capture keeps moves and the release coming to the window after the pointer leaves it.
        CaptureMouse();
        Log.Write($"remote drag started{(from.Dock ? " (dock)" : "")}");
        MoveGhost(now);
    }

    private void MoveGhost(Point p)
    {
        if (_ghost != null)
        {
            Canvas.SetLeft(_ghost, p.X - _grab.X);
            Canvas.SetTop(_ghost, p.Y - _grab.Y);
        }
        Edge(p);
        Pos? to = TargetAt(p, outside: false);
        // A key lifted from the dock can only go to another dock slot. A grid target is dropped,
        // so no marker shows and EndDrag has nothing to do.
        if (_drag is { Dock: true } && to is { Dock: false }) to = null;   // a dock key doesn't go into the grid
        if (to != _dropTarget)
        {
            _dropTarget = to;
            Redraw();
        }
    }

    // Hit-testing by where the pointer is, with half a gap of slack around the cells.
    private Pos? TargetAt(Point p, bool outside)
    {
        // The slack is 4 units, half a gap, on every side of the cells.
        const double Slack = Gap / 2;
        double gx = p.X - GridLeft;                            // relative to the grid
        if (gx < -Slack || gx > GridW + Slack) return null;
        // Example: gx = 100 gives (100 + 4) / 96 = 1, so column 1.
        int col = Math.Clamp((int)((gx + Slack) / (KeyW + Gap)), 0, 4);
        // The dock band, from 281 to 355, is checked before the grid. The grid's band ends at 261.
        if (p.Y >= DockTop - Slack && p.Y <= DockTop + DockH + Slack) return new(true, col);
        double gy = p.Y - GridTop;
        if (gy < -Slack || gy > GridH + Slack) return null;
        int row = Math.Clamp((int)((gy + Slack) / (KeyH + Gap)), 0, 2);
        int pos = _set * PageSize + row * 5 + col;
        // A drop from outside may land on the '+' cell (index _vis.Count), but a rearrange stops
        // at the last key. Example: with 17 keys and the pointer on page 1, cell 10, pos is 25. A
        // rearrange clamps it to 16 and a drop clamps it to 17. With no keys at all, last is -1
        // and Max turns it into 0.
        int last = outside ? _vis.Count : _vis.Count - 1;
        return new(false, Math.Min(pos, Math.Max(0, last)));  // never past the '+'
    }

    // Dragging into the left or right edge turns the page, for as long as it stays there.
    private void Edge(Point p)
    {
        // The edge zone starts 2 units outside the grid on either side, where the page arrows are.
        int dir = p.X < GridLeft - Gap / 4 ? -1 : p.X > GridLeft + GridW + Gap / 4 ? 1 : 0;
        if (p.Y > DockTop) dir = 0;                            // the dock row isn't paged
        // The timer restarts only when the direction changes.
        if (dir == _edgeDir) return;
        _edgeDir = dir;
        _edgeTimer?.Stop();
        if (dir == 0) return;
        // The first turn comes after 450 ms, then one every 700 ms while the pointer stays.
        _edgeTimer = new() { Interval = TimeSpan.FromMilliseconds(450) };
        _edgeTimer.Tick += (_, _) =>
        {
            _edgeTimer.Interval = TimeSpan.FromMilliseconds(700);
            if (_edgeDir == 0) { _edgeTimer.Stop(); return; }
            Flip(_edgeDir);
        };
        _edgeTimer.Start();
    }

    private void EndDrag(bool drop)
    {
        // Both fields are copied and cleared first, so the Redraw below and any capture-loss
        // handler already see no drag in progress.
        Pos? from = _drag, to = _dropTarget;
        _drag = null; _dropTarget = null;
        _edgeTimer?.Stop(); _edgeDir = 0;
        if (_ghost != null) { _overlay.Children.Remove(_ghost); _ghost = null; }
        _pinned = false;
        // ReleaseMouseCapture raises LostMouseCapture. _drag is already null by then, so that
        // handler does not call EndDrag a second time.
        if (IsMouseCaptured) ReleaseMouseCapture();

        if (drop && from is { } a && to is { } b && a != b)
        {
            if (!a.Dock && !b.Dock)
            {
                // Both indexes are visible positions, mapped through _vis to store indexes. Keys
                // that are hidden keep their own places in the store.
                RemoteStore.Move(_vis[a.Index], _vis[Math.Min(b.Index, _vis.Count - 1)]);
                Log.Write("remote key moved");
            }
            else if (!a.Dock && b.Dock && KeyAt(a) is { } key)
            {
                // The clock and copied-text keys have no place in the dock row.
                if (key.Feature?.StartsWith('@') ?? false)
                    _notify("시계·복사한 글 칸은 하단바에 넣을 수 없어요.");
                else
                {
                    RemoteStore.SetDock(b.Index, key);
                    Log.Write("remote key put in the dock");
                }
            }
            else if (a.Dock && b.Dock) RemoteStore.SwapDock(a.Index, b.Index);
        }
        Redraw();
    }

    // --------------------------------------------------------------- Menu

    // A right-click turns on edit mode and opens the remote's menu - with "remove" when it
    // landed on a key.
    private void OnRightClick(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        if (_drag != null) return;

        Pos? at = TargetAt(e.GetPosition(this), outside: false);
        RemoteKey? k = null;
        // The clamp in TargetAt can pull a grid position back onto an earlier page. Example: with
        // 15 keys, a click on page 1 (only the '+') clamps to 14, which is on page 0. So the key
        // only counts if it is on the page being shown; a dock slot only counts if it holds a key.
        if (at is { } p && (p.Dock ? RemoteStore.Dock()[p.Index] != null : p.Index < _vis.Count && p.Index / PageSize == _set))
            k = KeyAt(p);
        else at = null;   // a right-click in the empty band has no key
        // A right-click always enters edit mode, even when the menu is then dismissed.
        if (!_edit) SetEdit(true);

        ContextMenu menu = new();
        void Item(string header, Action run)
        {
            MenuItem item = new() { Header = header };
            item.Click += (_, _) => run();
            menu.Items.Add(item);
        }
        Item("편집 끝내기", () => SetEdit(false));
        if (k != null && at is { } spot)
            Item(spot.Dock ? "하단바에서 빼기" : "빼기", () => RemoveAt(spot));
        menu.Items.Add(new Separator());
        Item("추가…", () => AddAt(-1));
        Item("바탕화면 바로가기 가져오기…", () => { Close("import desktop"); RemoteImport.OpenDesktop(null); });
        if (BrowserBookmarks.Available().Count > 0)
            Item("즐겨찾기 가져오기…", () => { Close("import bookmarks"); RemoteImport.OpenBookmarks(null); });
        menu.Items.Add(new Separator());
        Item("처음 상태로 되돌리기…", () =>
        {
            Close("reset asked");
            if (ConfirmBox.Ask("처음 상태로 되돌릴까요?",
                    "퀵클릭 기본 기능의 순서와 자리를 처음대로 되돌려요.\n내가 넣은 프로그램·사이트·파일은 지우지 않고 뒤쪽에 그대로 둬요.",
                    "되돌리기"))
                RemoteStore.ResetLayout();
        });
        // The remote stays open while its menu is up.
        menu.Opened += (_, _) => _pinned = true;
        menu.Closed += (_, _) => _pinned = false;
        menu.PlacementTarget = this;
        menu.IsOpen = true;
    }

    // Adding goes in at the given visible position, or at the end; the remote reopens on
    // the page where the new key landed.
    private void AddAt(int position)
    {
        // A visible position becomes a store index. -1, or a position past the end, means
        // appending.
        int from = position < 0 || position >= _vis.Count ? RemoteStore.Keys().Count : _vis[position];
        Close("adding");
        RemoteAddWindow.Open(from, page => NextSet = page);
    }

    private static string? DroppedUrl(System.Windows.IDataObject d)
    {
        try
        {
            // The browser address format is tried first, then plain text.
            foreach (string fmt in new[] { "UniformResourceLocatorW", DataFormats.UnicodeText, DataFormats.Text })
                if (d.GetDataPresent(fmt))
                {
                    object raw = d.GetData(fmt);
                    // Browsers give this format back as a MemoryStream of UTF-16 text.
                    string? s = raw as string;
                    if (s == null && raw is System.IO.MemoryStream ms)
                        s = System.Text.Encoding.Unicode.GetString(ms.ToArray()).TrimEnd('\0');
                    if (string.IsNullOrWhiteSpace(s)) continue;   // format present, text not - the next format is the answer
                    // Only the first line is used.
                    s = s.Trim().Split('\n')[0].Trim();
                    // Only what's recognisably a web address - plain text isn't a key.
                    if ((s.StartsWith("http", StringComparison.OrdinalIgnoreCase) || s.StartsWith("www.", StringComparison.OrdinalIgnoreCase))
                        && RemoteStore.NormaliseUrl(s) is { } v) return v;
                }
        }
        catch { }
        return null;
    }

    private bool Accepts(DragEventArgs e)
        => e.Data.GetDataPresent(DataFormats.FileDrop) || DroppedUrl(e.Data) != null;

    protected override void OnDragEnter(DragEventArgs e) => OnDragOver(e);   // same marker from the very first move

    protected override void OnDragOver(DragEventArgs e)
    {
        e.Handled = true;
        if (!Accepts(e)) { e.Effects = DragDropEffects.None; return; }
        // The first accepted drag-over redraws once, so the dock glows light up.
        if (!_oleDrag) { _oleDrag = true; Redraw(); }

        Point p = e.GetPosition(this);
        Edge(p);                                    // a drag over the edge turns the page, as in edit mode
        Pos? to = TargetAt(p, outside: true);       // a drop past the last key lands on the '+'
        if (to != _dropTarget) { _dropTarget = to; Redraw(); }   // the only change is the marker cell
        // Link is preferred, then Copy if offered. None is returned outside the cells.
        e.Effects = to == null ? DragDropEffects.None : e.AllowedEffects.HasFlag(DragDropEffects.Link) ? DragDropEffects.Link : e.AllowedEffects & DragDropEffects.Copy;
    }

    protected override void OnDragLeave(DragEventArgs e)
    {
        _edgeTimer?.Stop(); _edgeDir = 0;
        // Redraw runs only if something was being shown.
        bool was = _oleDrag || _dropTarget != null;
        _oleDrag = false; _dropTarget = null;
        if (was) Redraw();
    }

    protected override void OnDrop(DragEventArgs e)
    {
        e.Handled = true;
        Pos? at = TargetAt(e.GetPosition(this), outside: true);
        _dropTarget = null; _oleDrag = false; _edgeTimer?.Stop(); _edgeDir = 0;
        if (at == null) { Redraw(); return; }
        e.Effects = DragDropEffects.Link;
        List<RemoteKey> keys = [];
        if (e.Data.GetDataPresent(DataFormats.FileDrop) && e.Data.GetData(DataFormats.FileDrop) is string[] paths)
            foreach (string p in paths.Take(30))    // at most 30 at once
                if (RemoteStore.FromDropped(p) is { } pk) keys.Add(pk);
        // An address is used only when no file made a key.
        if (keys.Count == 0 && DroppedUrl(e.Data) is { } url) keys.Add(new RemoteKey(null, url, null, null));
        if (keys.Count == 0) { _notify("넣지 못했어요."); Redraw(); return; }

        Pos target = at.Value;
        if (target.Dock)
            RemoteStore.SetDock(target.Index, keys[0]);          // a spot holds one key
        else
        {
            // Inserted at the visible position, or after the last key for the '+'.
            int insert = target.Index < _vis.Count ? _vis[target.Index] : RemoteStore.Keys().Count;
            // Each key goes after the previous one, so the dropped order is kept.
            foreach (var k in keys) insert = RemoteStore.Insert(insert, k) + 1;
        }
        if (e.Data.GetData(DataFormats.FileDrop) is string[] all && all.Length > 30)
            _notify("한 번에 30개까지 넣었어요.");
        Log.Write($"remote drop: {keys.Count} key(s){(target.Dock ? " into the dock" : "")}");
        RebuildVisible(); Redraw();
    }
}
