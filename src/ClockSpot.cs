using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;

namespace ValroNor;

/// <summary>
/// Treats the taskbar clock as a button. It looks up where the clock is on screen and
/// watches for the cursor to rest there. It then reports the clock's rectangle.
/// A press on the clock belongs to the system's own flyout. While a button is down
/// nothing opens, and after a press nothing opens until the cursor has left the clock.
/// </summary>
internal sealed class ClockSpot
{
    private readonly System.Windows.Threading.DispatcherTimer _poll;
    private Native.RECT _clock;
    private Native.RECT _band;       // whole taskbar
    private bool _looking;
    private int _inside;             // polls the cursor has stood on the clock
    private bool _clickedClock;      // pressed on the clock: then it's the system's click

    /// <summary>The cursor has rested on the clock. Called back with the clock's rectangle.</summary>
    public event Action<Native.RECT>? Entered;

    /// <summary>Pointer position while the remote's taskbar is up.</summary>
    public event Action<Native.POINT>? Moved;

    /// <summary>A button went down on the clock without a drag: the system's flyout
    /// handles that click.</summary>
    public event Action? ClockClicked;

    public bool Enabled { get; set; } = true;

    /// <summary>Remote's taskbar is showing. While it is, the pointer is only reported
    /// through <see cref="Moved"/> and nothing opens.</summary>
    public bool RemoteUp { get; set; }

    public Native.RECT Clock => _clock;

    [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "FindWindow")]
    private static extern nint FindWindow(string cls, string? name);
    [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "FindWindowEx")]
    private static extern nint FindWindowEx(nint parent, nint after, string cls, string? name);
    [DllImport("shell32.dll")]
    private static extern int SHQueryUserNotificationState(out int state); // full-screen app / presentation

    public ClockSpot(System.Windows.Threading.Dispatcher dispatcher)
    {
        _poll = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Input, dispatcher)
            { Interval = TimeSpan.FromMilliseconds(100) };
        _poll.Tick += (_, _) => Sample();
        // A display change can move the clock, so the stamp is cleared and the next poll looks the
        // clock up again.
        Microsoft.Win32.SystemEvents.DisplaySettingsChanged += (_, _) => _lastLookup = DateTime.MinValue;
    }

    public void Start()
    {
        Refresh();
        _poll.Start();
    }

    // Time of the last lookup; the clock is looked up again every 30 seconds or after a display change.
    private DateTime _lastLookup = DateTime.MinValue;

    /// <summary>
    /// The right and bottom edges are exclusive, and the margin widens every side. With Left 100,
    /// Right 150 and margin 4, X from 96 to 153 is accepted. A rectangle that is empty or not yet
    /// found never contains a point.
    /// </summary>
    public static bool Contains(Native.RECT r, Native.POINT p, int margin = 0) =>
        r.Right > r.Left && p.X >= r.Left - margin && p.X < r.Right + margin &&
        p.Y >= r.Top - margin && p.Y < r.Bottom + margin;

    private void Sample()
    {
        if ((DateTime.UtcNow - _lastLookup).TotalSeconds > 30) Refresh();
        if (!Native.GetCursorPos(out var p)) return;

        var nearBand = Contains(_band, p, margin: 4);
        // The timer polls every 30 ms within 4 px of the taskbar or while the remote's taskbar is
        // up, and every 100 ms elsewhere. A rest on the clock is caught quickly without polling
        // fast all the time.
        _poll.Interval = TimeSpan.FromMilliseconds(nearBand || RemoteUp ? 30 : 100);

        var inClock = Contains(_clock, p);
        var drag = Native.IsDown(Native.VK_LBUTTON) || Native.IsDown(Native.VK_RBUTTON);
        // The drag check runs only with a button down over the clock, so a drag carried in is told
        // apart from a press there.
        var oleDrag = drag && inClock && Native.IsOleDragInProgress();
        // A press on the clock is the system's click: note it once, and keep ours shut
        // until the cursor leaves the clock. A drag carried over the clock still counts
        // as resting there.
        if (inClock && drag && !oleDrag)
        {
            // The event fires once per press. The flag stays set after release until the cursor
            // leaves the clock.
            if (!_clickedClock) { _clickedClock = true; ClockClicked?.Invoke(); }
        }
        else if (!inClock) _clickedClock = false;

        if (RemoteUp)
        {
            Moved?.Invoke(p);
            // The count is cleared so that, once the remote's taskbar goes away, it starts over
            // instead of continuing from before.
            _inside = 0;
            return;
        }
        _inside = inClock && (!drag || oleDrag) && !_clickedClock ? _inside + 1 : 0;
        // Testing for equality fires once per stay, on the second poll in a row on the clock, so a
        // pointer crossing it within one poll opens nothing. Later polls climb past 2 and never
        // fire again until the count resets.
        if (_inside == 2 && Enabled && !Busy()) Entered?.Invoke(_clock);
    }

    public static bool IsBusy => Busy();

    /// <summary>The clock's rectangle, if it has been found.</summary>
    public bool TryClock(out Native.RECT clock) { clock = _clock; return _clock.Right > _clock.Left; }

    private static bool Busy()
    {
        // Nothing opens over full-screen software, a presentation or the system's own pop-ups.
        if (SHQueryUserNotificationState(out int state) == 0 &&
            state is 2 or 3 or 4) return true; // busy / full-screen Direct3D / presentation
        var fg = Native.GetForegroundWindow();
        if (fg == IntPtr.Zero) return false;
        var cls = new System.Text.StringBuilder(64);
        Native.GetClassName(fg, cls, cls.Capacity);
        return cls.ToString() is "Windows.UI.Core.CoreWindow" or "Xaml_WindowedPopupClass";
    }

    public void Refresh()
    {
        // Only one lookup runs at a time. The flag is cleared back on the dispatcher.
        if (_looking) return;
        _looking = true;
        // The time is stamped when the lookup starts, so a lookup that finds nothing is retried
        // only every 30 seconds, not on every poll.
        _lastLookup = DateTime.UtcNow;
        // Off the UI thread: the accessibility lookup can be slow or can hang.
        Task.Run(() =>
        {
            var (clock, band) = Find();
            _poll.Dispatcher.BeginInvoke(() =>
            {
                _looking = false;
                // An empty result keeps the last good rectangles, and the band is replaced only
                // together with the clock.
                if (clock.Right > clock.Left) { _clock = clock; _band = band; }
            });
        });
    }

    private static (Native.RECT clock, Native.RECT band) Find()
    {
        Native.RECT none = default, band = default;
        try
        {
            var taskbar = FindWindow("Shell_TrayWnd", null);
            if (taskbar == IntPtr.Zero) return (none, none);

            Native.GetWindowRect(taskbar, out band);

            var tray = FindWindowEx(taskbar, IntPtr.Zero, "TrayNotifyWnd", null);
            var hwnd = tray == IntPtr.Zero ? IntPtr.Zero : FindWindowEx(tray, IntPtr.Zero, "TrayClockWClass", null);
            // The classic clock window, where the taskbar still has one.
            if (hwnd != IntPtr.Zero && Native.GetWindowRect(hwnd, out var rc) && rc.Right > rc.Left)
                return (rc, band);

            // Fallback: look through the taskbar's UIA elements for the clock button,
            // recognised by its Korean or English name.
            var root = AutomationElement.FromHandle(taskbar);
            var cond = new PropertyCondition(AutomationElement.ClassNameProperty, "SystemTray.OmniButtonLeft");
            var clock = root.FindFirst(TreeScope.Descendants, cond);
            if (clock == null || (!clock.Current.Name.StartsWith("시계") &&
                                  !clock.Current.Name.StartsWith("Clock", StringComparison.OrdinalIgnoreCase)))
            {
                foreach (AutomationElement c in root.FindAll(TreeScope.Descendants,
                    new PropertyCondition(AutomationElement.AutomationIdProperty, "SystemTrayIcon")))
                    if (c.Current.Name.StartsWith("시계") ||
                        c.Current.Name.StartsWith("Clock", StringComparison.OrdinalIgnoreCase)) { clock = c; break; }
            }
            if (clock == null) return (none, none);
            var r = clock.Current.BoundingRectangle;
            if (r.IsEmpty || r.Width < 4) return (none, none);
            // The UIA rectangle is fractional, and the casts truncate it.
            return (new Native.RECT
            {
                Left = (int)r.Left, Top = (int)r.Top, Right = (int)r.Right, Bottom = (int)r.Bottom,
            }, band);
        }
        catch (Exception ex) { Log.Write("clock lookup failed: " + ex.GetType().Name); return (none, none); }
    }
}
