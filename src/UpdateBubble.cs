/*
 * Shows at most one update notice as a speech-bubble window beside the clock spot. Show returns
 * early while the static _open slot is filled, or when no clock rectangle can be had. The
 * constructor builds the card, applies no-activate styles to the window handle, shows it and then
 * positions it. Both buttons end in Finish, which empties _open and closes the window.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;
using Path = System.Windows.Shapes.Path;

namespace ValroNor;

/// <summary>클럭 옆 말풍선 팝업 — 한 번에 하나만 뜹니다.</summary>
internal sealed class UpdateBubble : Window
{
    /// <summary>
    /// Set by Show and cleared only by Finish, so a second Show call returns early while this is
    /// non-null.
    /// </summary>
    private static UpdateBubble? _open;
    /// <summary>
    /// Used both as the window size and as the size handed to RemoteWindow.PlaceNear.
    /// </summary>
    private const double BW = 300, BH = 128;

    public static void Show(Updater.Ready ready)
    {
        if (_open is not null) return;                      // 같은 말풍선이 두 번 안 뜹니다
        var spot = Program.Remote is null ? null : Program.ClockSpotForUpdate;
        // Any of the three conditions (no spot, no clock rectangle, ClockSpot busy) only logs and
        // skips the bubble; nothing is retried here.
        if (spot is null || !spot.TryClock(out var clock) || ClockSpot.IsBusy)
        { Log.Write("update bubble: no clock now"); return; }
        _open = new UpdateBubble(ready, clock);
    }

    private UpdateBubble(Updater.Ready ready, Native.RECT clock)
    {
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        Topmost = true; ShowInTaskbar = false; ShowActivated = false; ResizeMode = ResizeMode.NoResize;
        // The window starts far off-screen and is moved next to the clock only after base.Show.
        Left = -10000; Top = -10000; Width = BW; Height = BH;

        var accent = Ui.Frozen(Color.FromRgb(88, 101, 242));
        var body = new StackPanel { Margin = new Thickness(16, 12, 8, 12) };
        body.Children.Add(new TextBlock { Text = "새 버전이 나왔어요", FontFamily = Ui.Font, FontSize = 15, FontWeight = FontWeights.SemiBold, Foreground = Ui.Text });
        // Notes are appended only when not blank, e.g. Version "1.2" with Notes "fixes" gives "퀵클릭
        // 1.2 · fixes"; blank notes give "퀵클릭 1.2".
        body.Children.Add(new TextBlock { Text = "퀵클릭 " + ready.Version
            + (string.IsNullOrWhiteSpace(ready.Notes) ? "" : " · " + ready.Notes),
            FontFamily = Ui.Font, FontSize = 12, Foreground = Ui.Dim, TextWrapping = TextWrapping.Wrap, MaxHeight = 34, Margin = new Thickness(0, 4, 0, 8) });

        var pill = new Border { CornerRadius = new CornerRadius(8), Background = accent,
            Padding = new Thickness(14, 6, 14, 7), HorizontalAlignment = HorizontalAlignment.Left, Cursor = System.Windows.Input.Cursors.Hand,
            Child = new TextBlock { Text = "업데이트", FontFamily = Ui.Font, FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White } };
        // Finish runs first, so the bubble is cleared and closed before Updater.Install starts.
        pill.MouseLeftButtonUp += (_, _) => { Finish("install"); Updater.Install(Program.TrayNotify); };
        body.Children.Add(pill);

        var close = Ui.CloseX(() => { Updater.Later(); Finish("later"); }, 10, "나중에 (내일 다시 알려 드려요)");
        close.Width = 30; close.Height = 28; close.VerticalAlignment = VerticalAlignment.Top;
        close.Margin = new Thickness(0, 4, 4, 0);

        var row = new DockPanel();
        DockPanel.SetDock(close, Dock.Right);
        row.Children.Add(close);
        row.Children.Add(body);

        var card = new Border { CornerRadius = new CornerRadius(12), Background = Ui.Frozen(Color.FromArgb(250, 10, 13, 58)),
            BorderBrush = accent, BorderThickness = new Thickness(1.5), Child = row };
        // The triangle is 16 wide and 9 tall, which matches the fixed 9-pixel second grid row. Its
        // 40 right margin sets where the tail points.
        var tail = new Path { Fill = accent, Data = Geometry.Parse("M0,0 L16,0 L8,9 Z"),
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 40, 0) };

        var grid = new Grid();
        grid.RowDefinitions.Add(new RowDefinition());
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(9) });
        grid.Children.Add(card);
        Grid.SetRow(tail, 1); grid.Children.Add(tail);
        Content = grid;

        // 떠도 포커스는 안 뺏고, 마우스 입력은 받는다
        var helper = new WindowInteropHelper(this);
        // EnsureHandle creates the handle before showing, so the extended styles are in place when
        // the window first appears.
        var hwnd = helper.EnsureHandle();
        var ex = Native.GetWindowLongPtr(hwnd, Native.GWL_EXSTYLE).ToInt64();
        Native.SetWindowLongPtr(hwnd, Native.GWL_EXSTYLE, new IntPtr(ex | Native.WS_EX_NOACTIVATE | Native.WS_EX_TOOLWINDOW));
        base.Show();
        RemoteWindow.PlaceNear(this, hwnd, clock, BW, BH);
        Log.Write("update bubble shown");
    }

    private void Finish(string why)
    {
        // The reference check clears the slot only when it still points at this instance.
        if (ReferenceEquals(_open, this)) _open = null;
        Log.Write("update bubble: " + why);
        Close();
    }
}
