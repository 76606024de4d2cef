/*
 * Shows a topmost, non-activating 3x3 picker under the pointer during a file drag, and turns the
 * drop into an action choice. ShowAt resets state and places the window in a catching mode with no
 * grid. The first drag event reads the dropped paths through EnsureFiles, builds the grid, and
 * redraws it. Each later drag event runs UpdateHot, which maps the pointer to a cell, starts the
 * dwell timer that opens or closes a bag, and sets the drop effect. OnDrop raises Chosen for the
 * highlighted option and then Dismissed. ShellIcon supplies the dragged file's icon for the centre
 * cell.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using static ValroNor.Native;
using Path = System.IO.Path;

namespace ValroNor;

/// Picker shown under the pointer while files are dragged: a 3x3 grid of actions around the dragged
/// files. Hovering selects, resting on a bag opens it, and a drop runs the selected action. Each
/// scroll step moves the selection clockwise.
internal sealed class PickerWindow : Window
{
    /// <summary>
    /// Panel size follows from the cells: PanelW = 3*104 + 2*6 + 2*8 = 340 and PanelH = 3*92 + 12 +
    /// 16 = 304. W and H add a 16-unit transparent margin on every side, giving 372 by 336.
    /// </summary>
    const double CellW = 104, CellH = 92, Gap = 6, Pad = 8, PanelX = 16, PanelY = 16,
                 PanelW = 3 * CellW + 2 * Gap + 2 * Pad, PanelH = 3 * CellH + 2 * Gap + 2 * Pad,
                 W = PanelW + 2 * PanelX, H = PanelH + 2 * PanelY;
    const int DwellMs = 450;

    /// <summary>
    /// Alpha 1 rather than 0, so the catching rectangle is painted and can take hit tests for the
    /// drop while staying practically invisible.
    /// </summary>
    static readonly Brush CatchBrush = Ui.Frozen(Color.FromArgb(0x01, 0, 0, 0));
    static readonly Brush PanelBrush = Ui.Frozen(Color.FromArgb(0xF4, 0x14, 0x15, 0x19));
    static readonly Brush CellBrush = Ui.Frozen(Color.FromArgb(0xFF, 0x25, 0x27, 0x2E));
    static readonly Brush BagBrush = Ui.Frozen(Color.FromArgb(0xFF, 0x2B, 0x2E, 0x37));
    static readonly Brush HotBrush = Ui.Frozen(Color.FromArgb(0xFF, 0x2F, 0x7B, 0xF6));
    static readonly Brush OffBrush = Ui.Frozen(Color.FromArgb(0xFF, 0x1B, 0x1C, 0x21));
    static readonly Brush CentreBrush = Ui.Frozen(Color.FromArgb(0xFF, 0x0E, 0x0F, 0x12));
    static readonly Brush LineBrush = Ui.Frozen(Color.FromArgb(0xFF, 0x3A, 0x3D, 0x47));
    static readonly Brush OffTextBrush = Ui.Frozen(Color.FromArgb(0xFF, 0x5C, 0x60, 0x6B));
    static readonly FontFamily IconFont = new("Segoe Fluent Icons, Segoe MDL2 Assets");

    /// <summary>
    /// Created in the constructor before the window is shown, so extended styles and SetWindowPos
    /// can act on it immediately.
    /// </summary>
    private readonly nint _hwnd;
    private readonly Canvas _canvas = new() { Width = W, Height = H };
    private readonly Border[] _cells = new Border[9];
    private readonly DispatcherTimer _dwell;
    /// <summary>
    /// _root is the top-level grid for the current files, and _grid is what is drawn: either _root
    /// or an opened bag. Both are null while catching, before any files are known.
    /// </summary>
    private GridCell[]? _root, _grid;
    private string _bagTitle = "";
    private string[] _files = [];
    /// <summary>
    /// _hot is the highlighted cell index and _under is the cell last seen under the pointer. -1
    /// means none for both.
    /// </summary>
    private int _hot = -1, _under = -1;
    /// <summary>
    /// _sticky is set by the scroll wheel and lasts until the next ShowAt. _holdSelection freezes
    /// the highlight until the pointer travels from _anchor.
    /// </summary>
    private bool _sticky, _holdSelection;
    private Point? _anchor;   // where the pointer was when the selection started being held

    /// Wired by Program.Main, which owns the detector and the queue.
    public event Action<PickOption, string[]>? Chosen;
    public event Action? Dismissed, Released;
    public event Action<string[]>? Opened;

    /// True while a file drag is over this window; cleared when the window hides.
    public volatile bool MenuOpen;
    public PickerLayout Layout { get; private set; }
    /// <summary>
    /// True only when a bag's grid has replaced the root grid.
    /// </summary>
    public bool InBag => _grid != null && _grid != _root;

    /// <summary>
    /// Prefers the option's label over the cell's own label, and is null when nothing is
    /// highlighted.
    /// </summary>
    public string? SelectedLabel => _hot >= 0 && _grid?[_hot] is { } c ? c.Option?.Label ?? c.Label : null;

    public PickerWindow()
    {
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        Topmost = true;
        ShowInTaskbar = false;
        ShowActivated = false;
        ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.Manual;
        // Parked far off screen until CentreOn positions the window in device pixels.
        Left = Top = -10000;
        Width = W;
        Height = H;
        AllowDrop = true;
        Content = _canvas;

        // EnsureHandle creates the HWND before Show, so the tool-window and no-activate styles are
        // already in place when it first appears.
        _hwnd = new WindowInteropHelper(this).EnsureHandle();
        var ex = GetWindowLongPtr(_hwnd, GWL_EXSTYLE).ToInt64();
        SetWindowLongPtr(_hwnd, GWL_EXSTYLE, (nint)(ex | WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE));

        _dwell = new DispatcherTimer(DispatcherPriority.Normal, Dispatcher) { Interval = TimeSpan.FromMilliseconds(DwellMs) };
        _dwell.Tick += (_, _) => { _dwell.Stop(); OnDwell(); };
        // Hiding by any path clears MenuOpen, so readers of the flag never see a stale true.
        IsVisibleChanged += (_, _) => { if (!IsVisible) MenuOpen = false; };
    }

    // Shown the instant a drag begins as a shake, so there is no panel-to-picker swap to get wrong.
    public void ShowAt(POINT p, PickerLayout layout)
    {
        Layout = layout;
        _files = [];
        // A null grid puts Redraw into catching mode until a drag event supplies the files.
        _root = _grid = null;
        _sticky = false;
        MenuOpen = false;
        _holdSelection = false;
        _anchor = null;
        _dwell.Stop();
        Redraw();
        // Show runs before CentreOn, because positioning reads the window's DPI and needs it on
        // screen.
        Show();
        CentreOn(p);
        Log.Write($"picker shown ({layout}) for pointer {p.X},{p.Y}");
    }

    /// One detent up or down: moves the selection to the next/previous option, clockwise, skipping
    /// anything that cannot act. Wraps, so scrolling never runs out between detents.
    public void Scroll(int direction)
    {
        // Ignored while catching, since no grid means no options to step through.
        if (!IsVisible || _grid == null) return;
        _sticky = true;   // scrolling is pulling the pointer back — settle the result and go
        StepSelection(direction);
    }

    void StepSelection(int steps)
    {
        // Collects the cell indices that carry an option, in FileActions.Clockwise order, so
        // stepping skips empty and label-only cells.
        var active = Array.FindAll(FileActions.Clockwise, i => _grid![i]?.Option != null);
        if (active.Length == 0) return;
        int at = Array.IndexOf(active, _hot);
        // With nothing selected, a forward step lands on the first active cell and a backward step
        // on the last. For example, with 4 active cells and steps = -1, next is -1, and the line
        // below maps it to 3.
        int next = at < 0 ? (steps > 0 ? steps - 1 : steps) : at + steps;
        // A true modulo that also wraps negatives: at = 3, steps = 1 gives 4 % 4 = 0, back to the
        // first cell.
        next = ((next % active.Length) + active.Length) % active.Length;
        SetHot(active[next]);
        _holdSelection = true;
        // Clearing the anchor makes the next drag event record a fresh one. The pointer's current
        // spot then does not override the stepped choice.
        _anchor = null;
    }

    /// A label's screen point on the current grid — for tests and the self-test.
    public POINT? ScreenPointOf(string label)
    {
        if (_grid == null) return null;
        int i = Array.FindIndex(_grid, c => c != null && (c.Option?.Label == label || c.Label == label));
        if (i < 0) return null;
        // PointToScreen returns device pixels, which are truncated to whole pixels for the POINT.
        var p = _canvas.PointToScreen(CellCentre(i));
        return new POINT { X = (int)p.X, Y = (int)p.Y };
    }

    /// <summary>
    /// Cells fill row by row: column is i % 3 and row is i / 3. Cell 4 starts at (16 + 8 + 110, 16
    /// + 8 + 98) = (134, 122), so its centre is (186, 168).
    /// </summary>
    static Rect CellRect(int i) => new(PanelX + Pad + (i % 3) * (CellW + Gap),
                                       PanelY + Pad + (i / 3) * (CellH + Gap), CellW, CellH);
    static Point CellCentre(int i) { var r = CellRect(i); return new Point(r.X + r.Width / 2, r.Y + r.Height / 2); }

    // Puts the pointer on the centre of the middle cell, so each option sits one cell away from it.
    void CentreOn(POINT p)
    {
        // The first move puts the window on the pointer's monitor, so the DPI read next matches
        // the screen it will appear on.
        SetWindowPos(_hwnd, HWND_TOPMOST, p.X, p.Y, 0, 0, SWP_NOSIZE | SWP_NOACTIVATE);
        var dpi = VisualTreeHelper.GetDpi(this).DpiScaleX;
        var centre = CellCentre(FileActions.Centre);
        SetWindowPos(_hwnd, HWND_TOPMOST,
            p.X - (int)(centre.X * dpi), p.Y - (int)(centre.Y * dpi), 0, 0, SWP_NOSIZE | SWP_NOACTIVATE);
        KeepOnScreen();
    }

    // The pointer stays where the user left it; the panel slides in if it would run off the edge.
    void KeepOnScreen()
    {
        if (!GetWindowRect(_hwnd, out var w)) return;
        var dpi = VisualTreeHelper.GetDpi(this).DpiScaleX;

        // Measures only the drawn panel, leaving out the transparent margin, so the margin may
        // hang off screen without causing a shift.
        int left = w.Left +     (int)(PanelX * dpi),   top = w.Top +    (int)(PanelY * dpi);
        int right = w.Left +    (int)Math.Ceiling((PanelX + PanelW) * dpi);
        int bottom = w.Top +    (int)Math.Ceiling((PanelY + PanelH) * dpi);
        var p = new POINT { X = (left + right) / 2, Y = (top + bottom) / 2 };
        var mi = new MONITORINFO { cbSize = Marshal.SizeOf<MONITORINFO>() };
        // The monitor is picked by the panel's centre, and nearest is used if that centre lies off
        // every monitor.
        if (!GetMonitorInfo(MonitorFromPoint(p, MONITOR_DEFAULTTONEAREST), ref mi)) return;
        var work = mi.rcWork;
        // One correction per axis, with the left and top edges checked first. If the panel is 20
        // pixels past the work area's left edge, dx = 20. A panel wider than the work area ends up
        // aligned to the left.
        int dx = left < work.Left ? work.Left - left : right > work.Right ? work.Right - right : 0;
        int dy = top < work.Top ? work.Top - top : bottom > work.Bottom ? work.Bottom - bottom : 0;
        if (dx == 0 && dy == 0) return;

        SetWindowPos(_hwnd, HWND_TOPMOST, w.Left + dx, w.Top + dy, 0, 0, SWP_NOSIZE | SWP_NOACTIVATE);
        // The panel slides under the pointer, and on top of some other cell than the one it was over.
        // Hold the selection until the pointer moves.
        _holdSelection = true;
        // Null anchor, so the hold is measured from the first drag event after the move.
        _anchor = null;
        Log.Write($"picker moved {dx},{dy} to stay on screen");
    }

    void Redraw()
    {
        _canvas.Children.Clear();
        // Every cell and the highlight are dropped, so callers that want a selection must call
        // SetHot after redrawing.
        Array.Clear(_cells);
        _hot = _under = -1;

        if (_grid == null)   // catching: just lets the drop land
        {
            if (Layout == PickerLayout.Drag)
            {
                // Nothing drawn at all — any box would just cover the cursor. The window still has to
                // be solid to catch the drop.
                var catcher = new Rectangle { Width = PanelW, Height = PanelH };
                catcher.Fill = CatchBrush;
                Place(catcher, PanelX, PanelY);
            }
            else
            {
                var tight = new Rectangle { Width = PanelW, Height = PanelH, RadiusX = 14, RadiusY = 14 };
                tight.Fill = PanelBrush;
                Place(tight, PanelX, PanelY);
            }
            return;
        }

        // With a grid, draws the panel background and then the nine cells. The centre slot always
        // shows the dragged files or the bag title, never a grid entry.
        Place(new Rectangle { Width = PanelW, Height = PanelH, RadiusX = 14, RadiusY = 14, Fill = PanelBrush }, PanelX, PanelY);
        for (int i = 0; i < 9; i++)
        {
            var r = CellRect(i);
            var cell = i == FileActions.Centre ? CentreCell() : Square(_grid[i]);
            cell.Width = r.Width;
            cell.Height = r.Height;
            Place(cell, r.X, r.Y);
            _cells[i] = cell;
        }
    }

    /// <summary>
    /// Builds one cell: an empty dimmed square for a null entry, otherwise icon glyph, label, an
    /// optional extra line for Soon cells, and a corner mark for bags.
    /// </summary>
    Border Square(GridCell? c)
    {
        var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
        var border = new Border { CornerRadius = new CornerRadius(10) };
        border.Child = new Grid();   // lets the arrow pin to the corner on top of the centred stack
        var overlay = (Grid)border.Child;
        overlay.Children.Add(stack);

        if (c == null) { border.Background = OffBrush; return border; }

        bool on = c.Enabled;
        // Disabled cells stay dimmed even when they hold a bag. SetHot restores a cell to the bag
        // or plain colour, not this one.
        border.Background = !on ? OffBrush : c.Bag != null ? BagBrush : CellBrush;

        stack.Children.Add(new TextBlock { Text = c.Glyph, FontFamily = IconFont, FontSize = 24,
                                           HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 6),
                                           Foreground = on ? Ui.Text : OffTextBrush });
        stack.Children.Add(new TextBlock {
            Text = c.Label, FontFamily = Ui.Font, FontSize = 13, FontWeight = FontWeights.SemiBold,
            TextAlignment = TextAlignment.Center, Foreground = on ? Ui.Text : OffTextBrush,
            // Fixed leading, so every label sits at the same height whatever its font metrics; the
            // width clips anything too long.
            LineHeight = 16, LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
            HorizontalAlignment = HorizontalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis,
            MaxWidth = CellW - 10
        });
        if (c.Soon)
            stack.Children.Add(new TextBlock {
                Text = "준비 중", FontFamily = Ui.Font, FontSize = 10.5,
                Foreground = OffTextBrush, HorizontalAlignment = HorizontalAlignment.Center
            });

        if (c.Bag != null)
            overlay.Children.Add(new TextBlock {
                Text = "\uE76C", FontFamily = IconFont, FontSize = 10, Foreground = Ui.Dim,
                HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 7, 8, 0)
            });
        return border;
    }

    Border CentreCell()
    {
        var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
        if (InBag)
        {
            stack.Children.Add(new TextBlock { Text = "\uE72B", FontFamily = IconFont, FontSize = 20, Foreground = Ui.Dim,
                                               HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 6) });
            stack.Children.Add(new TextBlock { Text = _bagTitle, FontFamily = Ui.Font, FontSize = 12.5, FontWeight = FontWeights.SemiBold,
                                               Foreground = Ui.Text, HorizontalAlignment = HorizontalAlignment.Center });
            stack.Children.Add(new TextBlock { Text = "머물면 뒤로", FontFamily = Ui.Font, FontSize = 10.5, Foreground = Ui.Dim,
                                               HorizontalAlignment = HorizontalAlignment.Center });
        }
        else
        {
            // At root level the centre shows the first file's shell icon, when one is found, and
            // its name, or a file count for several files.
            if (ShellIcon.For(_files.Length > 0 ? _files[0] : "") is { } icon)
                stack.Children.Add(new Image { Source = icon, Width = 32, Height = 32, Margin = new Thickness(0, 0, 0, 5) });
            // TrimEnd lets a folder path ending in a backslash still yield its last name for
            // GetFileName.
            string what = _files.Length == 1 ? Path.GetFileName(_files[0].TrimEnd('\\')) : $"파일 {_files.Length}개";
            stack.Children.Add(new TextBlock { Text = what, FontFamily = Ui.Font, FontSize = 12,
                                               Foreground = Ui.Text, TextTrimming = TextTrimming.CharacterEllipsis,
                                               MaxWidth = CellH, HorizontalAlignment = HorizontalAlignment.Center });
            stack.Children.Add(new TextBlock { Text = "놓으면 취소", FontFamily = Ui.Font, FontSize = 10.5, Foreground = Ui.Dim,
                                               HorizontalAlignment = HorizontalAlignment.Center });
        }
        var border = new Border { Background = CentreBrush, BorderBrush = LineBrush, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10) };
        border.Child = stack;
        return border;
    }

    void Place(UIElement element, double x, double y) { Canvas.SetLeft(element, x); Canvas.SetTop(element, y); _canvas.Children.Add(element); }

    /// <summary>
    /// The inset shrinks the accepted area on every side; OnDragLeave uses 2 so points right on the
    /// border count as outside.
    /// </summary>
    static bool InsidePanel(Point p, double inset = 0) =>
        p.X >= PanelX + inset && p.X <= PanelX + PanelW - inset && p.Y >= PanelY + inset && p.Y <= PanelY + PanelH - inset;

    /// <summary>
    /// Returns -1 outside the cell block. Inside, a point in a gap maps to the cell before it: x =
    /// 105 falls after column 0's 104 units, but 105 / 110 truncates to 0.
    /// </summary>
    static int IndexAt(Point p)
    {
        double x = p.X - PanelX - Pad, y = p.Y - PanelY - Pad;
        double span = 3 * CellW + 2 * Gap, height = 3 * CellH + 2 * Gap;
        if (x < 0 || y < 0 || x >= span || y >= height) return -1;
        return (int)(y / (CellH + Gap)) * 3 + (int)(x / (CellW + Gap));
    }

    void SetHot(int index)
    {
        if (index == _hot) return;
        // Only the previous cell's background is restored; it falls back to the bag or plain
        // colour.
        if (_hot >= 0 && _cells[_hot] is { } prev)
        {
            var c = _grid?[_hot];
            if (c != null) prev.Background = c.Bag != null ? BagBrush : CellBrush;
        }
        if (index >= 0 && _cells[index] is { } next) next.Background = HotBrush;
        _hot = index;
        Log.Write("selected: " + (SelectedLabel ?? "none"));
    }

    void UpdateHot(DragEventArgs e)
    {
        var p = e.GetPosition(_canvas);

        // The selection was just stepped or the panel just moved, so keep it until the pointer has
        // really travelled from where the hold began.
        if (_holdSelection)
        {
            // The first event after a hold starts records its position as the anchor. Later events
            // release the hold once the pointer is more than 8 units from it.
            var a = _anchor ?? (_anchor = p).Value;
            if ((p - a).Length > 8) _holdSelection = false;
        }

        if (!_holdSelection && _grid != null)
        {
            int under = IndexAt(p);
            // The dwell timer restarts only when the cell under the pointer changes. It runs over
            // a bag at root level, or over the centre while inside a bag, where resting goes back.
            if (under != _under)
            {
                _under = under;
                _dwell.Stop();
                if (under >= 0 && (_grid[under]?.Bag != null && !InBag || (under == FileActions.Centre && InBag))) _dwell.Start();
            }
            // Only enabled, non-centre cells can become hot; the centre acts as cancel.
            bool on = under >= 0 && under != FileActions.Centre && _grid[under] is { Enabled: true };
            // Once scrolling has made the picker sticky, a pointer over a dead cell inside the
            // panel keeps the current selection. Leaving the panel still clears it.
            if (!_sticky || on || !InsidePanel(p))
                SetHot(on ? under : -1);
        }
        // Cells without an option, such as bag cells, refuse the drop even when highlighted.
        bool hot = _hot >= 0 && _grid?[_hot]?.Option != null;   // only act on a cell that does something

        // Offers Copy if the source allows it, otherwise Link if allowed. If neither is allowed,
        // the masked value is None.
        e.Effects = hot ? ((e.AllowedEffects & DragDropEffects.Copy) != 0 ? DragDropEffects.Copy
                                                                          : e.AllowedEffects & DragDropEffects.Link)
                        : DragDropEffects.None;
        e.Handled = true;
    }

    void OnDwell()
    {
        if (_grid == null || _under < 0) return;
        // Opening a bag replaces _grid and keeps _root so the centre can lead back. Any other
        // dwell, such as a moved state, does nothing.
        if (!InBag && _grid[_under] is { Bag: { } bag } cell) { _bagTitle = cell.Label; _grid = bag; Log.Write("opened bag: " + cell.Label); }
        else if (InBag && _under == FileActions.Centre) { _grid = _root; Log.Write("closed bag"); }
        else return;

        Redraw();
        // Re-centres on the current cursor so the centre cell is under the pointer in the new
        // grid.
        if (GetCursorPos(out var q)) CentreOn(q);
        // Redraw reset _under to -1. Marking the centre as already under the pointer stops the
        // next drag event from restarting the dwell, so a freshly opened bag does not close at
        // once.
        _under = FileActions.Centre;
    }

    bool EnsureFiles(DragEventArgs e)
    {
        // Files are read only on the first drag event of a session; later events reuse the built
        // grid.
        if (_grid != null) return true;
        var files = e.Data.GetDataPresent(DataFormats.FileDrop) ? e.Data.GetData(DataFormats.FileDrop) as string[] : null;
        if (files == null || files.Length == 0)
        {
            Log.Write("drag has no files, hiding picker");
            e.Effects = DragDropEffects.None;
            e.Handled = true;
            Dismissed?.Invoke();
            // Hiding is queued on the dispatcher instead of done inside the drag handler.
            Dispatcher.BeginInvoke(Hide);
            return false;
        }
        var grid = FileActions.GridFor(files);
        _files = files;
        _root = _grid = grid;
        Redraw();
        // The freshly drawn grid may run off screen, so it is checked once here too.
        KeepOnScreen();
        MenuOpen = true;
        // Raised once per session, when the grid is first built.
        Opened?.Invoke(files);
        Log.Write($"drag entered with {files.Length} file(s)");
        return true;
    }

    protected override void OnDragEnter(DragEventArgs e) { if (EnsureFiles(e)) UpdateHot(e); }
    protected override void OnDragOver(DragEventArgs e) { if (EnsureFiles(e)) UpdateHot(e); }

    protected override void OnDragLeave(DragEventArgs e)
    {
        if (!GetCursorPos(out var sp)) return;
        if (InsidePanel(_canvas.PointFromScreen(new Point(sp.X, sp.Y)), 2)) return;   // still over it
        _dwell.Stop();
        // When sticky, leaving the panel keeps the picker up and only the timer is stopped.
        if (_sticky) return;   // only the scroll wheel lets go
        Log.Write("pointer left the picker, hiding");
        SetHot(-1);
        Dispatcher.BeginInvoke(Hide);
        // Released is raised only on this path; a drop raises Dismissed instead.
        Released?.Invoke();   // let the detector start counting closeness again
    }

    protected override void OnDrop(DragEventArgs e)
    {
        _dwell.Stop();
        if (EnsureFiles(e))
        {
            // Refreshes the highlight from the drop position, so a drop without a preceding
            // drag-over event still selects a cell.
            UpdateHot(e);
            if (_hot >= 0 && _grid?[_hot]?.Option is { } opt) { Log.Write("dropped on " + opt.Label); Chosen?.Invoke(opt, _files); }
            else Log.Write("dropped on nothing (cancel)");
        }
        // Raised after either a choice or a cancel, and after a failed EnsureFiles too.
        Dismissed?.Invoke();
        Dispatcher.BeginInvoke(Hide);
    }

    /// Renders the picker to a PNG: the real window, for checking the layout.
    public void RenderTo(string[] files, string png, string? hotLabel = null, string? openBag = null)
    {
        // Uses the shake layout and sets the state directly, without showing the window or
        // handling drag events.
        Layout = PickerLayout.Shake;
        _files = files;
        _root = _grid = FileActions.GridFor(files);
        if (openBag != null && _grid != null
            && Array.Find(_grid, c => c?.Label == openBag) is { Bag: { } bag } opened)
        {
            _bagTitle = opened.Label;
            _grid = bag;
        }
        Redraw();
        if (hotLabel != null && _grid != null)
            SetHot(Array.FindIndex(_grid, c => c != null && (c.Label == hotLabel || c.Option?.Label == hotLabel)));

        // The canvas is laid out by hand because the window need not be visible for the render.
        _canvas.Measure(new Size(W, H));
        _canvas.Arrange(new Rect(0, 0, W, H));
        _canvas.UpdateLayout();
        // Twice the window size at 192 DPI, which is 2x the 96 DPI base: 372*2 = 744 and 336*2 =
        // 672.
        var bmp = new RenderTargetBitmap(744, 672, 192, 192, PixelFormats.Pbgra32);
        bmp.Render(_canvas);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bmp));
        using var s = File.Create(png);
        encoder.Save(s);
    }
}

/// <summary>
/// Looks up a file's icon through the shell, returning null when none can be built.
/// </summary>
internal static class ShellIcon
{
    [StructLayout(LayoutKind.Sequential)]
    struct BITMAP { public int bmType, bmWidth, bmHeight, bmWidthBytes; public ushort bmPlanes, bmBitsPixel; public nint bmBits; }

    /// The image list SHGetFileInfo hands back has no alpha, so anti-aliased icons drew over a black
    /// box (and only some of them). Asking the item factory directly gives a real PARGB bitmap.
    static ImageSource? FromFactory(string path, int size)
    {
        nint hbmp = 0;
        try
        {
            var iid = typeof(IShellItemImageFactory).GUID;
            SHCreateItemFromParsingName(path, 0, ref iid, out var factory);
            int hr = factory.GetImage(new SIZE { cx = size, cy = size }, 0x4 /* SIIGBF_BIGGERSIZEOK */, out hbmp);
            Marshal.ReleaseComObject(factory);
            // Accepts only a 32-bit bitmap whose pixel bits are readable; GetObject fills the
            // BITMAP description from the handle.
            if (hr != 0 || hbmp == 0 || GetObject(hbmp, Marshal.SizeOf<BITMAP>(), out var bm) == 0
                || bm.bmBits == 0 || bm.bmBitsPixel != 32) return null;

            int w = bm.bmWidth, h = Math.Abs(bm.bmHeight), stride = bm.bmWidthBytes;
            var px = new byte[stride * h];
            Marshal.Copy(bm.bmBits, px, 0, px.Length);
            // A positive height means the rows are stored bottom-up. Rows 0 and h-1, 1 and h-2,
            // and so on are swapped, and an odd middle row stays put. With h = 48, rows 23 and 24
            // are the last pair.
            if (bm.bmHeight > 0)   // bottom-up: flip rows in place
            {
                var row = new byte[stride];
                for (int y = 0; y < h / 2; y++)
                {
                    Buffer.BlockCopy(px, y * stride, row, 0, stride);
                    Buffer.BlockCopy(px, (h - 1 - y) * stride, px, y * stride, stride);
                    Buffer.BlockCopy(row, 0, px, (h - 1 - y) * stride, stride);
                }
            }
            // The bytes are handed to WPF as premultiplied BGRA at 96 DPI, with the bitmap's own
            // stride.
            var src = BitmapSource.Create(w, h, 96, 96, PixelFormats.Pbgra32, null, px, stride);
            src.Freeze();
            return src;
        }
        catch { return null; }
        finally { if (hbmp != 0) DeleteObject(hbmp); }
    }

    [StructLayout(LayoutKind.Sequential)]
    struct SIZE { public int cx, cy; }

    [ComImport, Guid("bcc18b79-ba16-442f-80c4-8a59c30c463b"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IShellItemImageFactory
    {
        [PreserveSig] int GetImage(SIZE size, int flags, out nint phbm);
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode, PreserveSig = false)]
    static extern void SHCreateItemFromParsingName(string path, nint pbc, ref Guid riid,
        [MarshalAs(UnmanagedType.Interface)] out IShellItemImageFactory ppv);

    [DllImport("gdi32.dll")] extern static int GetObject(nint h, int size, out BITMAP bmp);
    [DllImport("gdi32.dll")] extern static bool DeleteObject(nint h);

    /// The file's shell icon. A .lnk asks the item factory first, so its icon keeps its alpha.
    public static ImageSource? For(string path)
    {
        if (string.IsNullOrEmpty(path)) return null;
        // A relative path is resolved against the current directory before the shell sees it.
        path = Path.GetFullPath(path).TrimEnd('\\');   // SHGetFileInfo wants no trailing backslash

        // A shortcut whose factory image fails falls through to the SHGetFileInfo path below.
        if (path.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase) && FromFactory(path, 48) is { } preview)
            return preview;

        var info = new SHFILEINFO();
        nint ok = SHGetFileInfo(path, 0, ref info, (uint)Marshal.SizeOf<SHFILEINFO>(), SHGFI_ICON | SHGFI_LARGEICON);
        if (ok == 0 || info.hIcon == 0) { Log.Write($"no shell icon (ok={ok}, hIcon={info.hIcon})"); return null; }
        try
        {
            var src = Imaging.CreateBitmapSourceFromHIcon(info.hIcon, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            src.Freeze();
            return src;
        }
        finally { DestroyIcon(info.hIcon); }
    }
}
