/*
 * Shows one borderless, non-activating bubble beside the given clock rectangle, and closes it
 * after six seconds, on its ✕, or when RemoteWindow raises Shown. The static Show keeps at most
 * one bubble through _open. The constructor builds the card and tail, subscribes to Shown, creates
 * the timer, sets the window styles, shows the window, places it and then starts the timer. Every
 * exit goes through Finish, which undoes the subscription and the timer, clears _open and closes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Path = System.Windows.Shapes.Path;

namespace ValroNor;

/// <summary>
/// The bubble by the taskbar clock, once after the guide, telling that the remote lives there. It
/// goes when the remote opens, on ✕, or after a few seconds.
/// </summary>
internal sealed class ClockHint : Window
{
    /// <summary>
    /// The window size, also handed to PlaceNear; BH covers the card plus the 9-high tail row.
    /// </summary>
    private const double BW = 280, BH = 84;
    private static ClockHint? _open;
    private readonly DispatcherTimer _timer;

    public static void Show(RemoteWindow remote, Native.RECT clock)
    {
        // A second call while a bubble is open is ignored rather than replacing it.
        if (_open is not null) return;
        _open = new ClockHint(remote, clock);
    }

    private ClockHint(RemoteWindow remote, Native.RECT clock)
    {
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        Topmost = true; ShowInTaskbar = false; ShowActivated = false; ResizeMode = ResizeMode.NoResize;
        // Off screen until PlaceNear moves it, as UpdateBubble does.
        Left = -10000; Top = -10000; Width = BW; Height = BH;

        var accent = Ui.Frozen(Color.FromRgb(88, 101, 242));
        var body = new StackPanel { Margin = new Thickness(16, 12, 8, 12) };
        body.Children.Add(new TextBlock { Text = "리모컨은 여기 있어요", FontFamily = Ui.Font, FontSize = 15, FontWeight = FontWeights.SemiBold, Foreground = Ui.Text });
        body.Children.Add(new TextBlock { Text = "시계에 마우스를 올리면 언제든 열려요", FontFamily = Ui.Font, FontSize = 12,
            Foreground = Ui.Dim, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) });

        var close = Ui.CloseX(() => Finish("closed"), 10, "닫기");
        close.Width = 30; close.Height = 28;
        close.Margin = new Thickness(0, 4, 4, 0);

        var row = new DockPanel();
        DockPanel.SetDock(close, Dock.Right);
        row.Children.Add(close);
        row.Children.Add(body);

        var card = new Border { CornerRadius = new CornerRadius(12), Background = Ui.Frozen(Color.FromArgb(250, 10, 13, 58)),
            BorderBrush = accent, BorderThickness = new Thickness(1.5), Child = row };
        var tail = new Path { Fill = accent, Data = Geometry.Parse("M0,0 L16,0 L8,9 Z"),
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 40, 0) };

        var grid = new Grid();
        grid.RowDefinitions.Add(new RowDefinition());
        // The 9-high row matches the tail path, which runs from y 0 to 9, so the tail hangs just
        // below the card.
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(9) });
        grid.Children.Add(card);
        Grid.SetRow(tail, 1); grid.Children.Add(tail);
        Content = grid;

        // The hint has done its job once the person opens the remote.
        RemoteWindow.Shown += OnRemoteShown;
        _timer = new DispatcherTimer(TimeSpan.FromSeconds(6), DispatcherPriority.Normal, (_, _) => Finish("timed out"), remote.Dispatcher);

        // No focus is taken from the window the person is in, as with the update bubble.
        var hwnd = new WindowInteropHelper(this).EnsureHandle();
        // EnsureHandle makes the native window before Show, so these styles hold from the first
        // frame; OR keeps the existing style bits.
        var ex = Native.GetWindowLongPtr(hwnd, Native.GWL_EXSTYLE).ToInt64();
        Native.SetWindowLongPtr(hwnd, Native.GWL_EXSTYLE, new IntPtr(ex | Native.WS_EX_NOACTIVATE | Native.WS_EX_TOOLWINDOW));
        base.Show();
        RemoteWindow.PlaceNear(this, hwnd, clock, BW, BH);
        _timer.Start();
        Log.Write("guide hint shown");
    }

    private void OnRemoteShown(int page) => Finish("remote opened");

    private void Finish(string why)
    {
        // The timer stops and the Shown handler is removed first, so the other two triggers cannot
        // call Finish again on a closed window.
        _timer.Stop();
        RemoteWindow.Shown -= OnRemoteShown;
        // Clears the slot only if it still points to this bubble.
        if (ReferenceEquals(_open, this)) _open = null;
        Log.Write("guide hint: " + why);
        Close();
    }
}
