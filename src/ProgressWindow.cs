using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ValroNor;

/// <summary>
/// The small window at the bottom right for a job that takes a while: what is being done, how far
/// it is, and a way to stop it. The job that made it closes it; cancelling only asks the job to
/// stop, because the job's timer may still show or hide this window until the job has ended.
/// </summary>
internal sealed class ProgressWindow : Window
{
    private readonly TextBlock _title;
    private readonly ProgressBar _bar = new()
    {
        Height = 6, Minimum = 0, Maximum = 1, Margin = new Thickness(0, 12, 8, 12),
        Foreground = Ui.Accent, Background = Ui.Track, BorderThickness = new Thickness(0),
    };
    private readonly Button _cancelButton = Ui.Button("취소");
    private readonly CancellationTokenSource _cancel;

    public ProgressWindow(string title, CancellationTokenSource cancel)
    {
        _cancel = cancel;
        Title = title + " - 퀵클릭";
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        Topmost = true;
        ShowInTaskbar = false;
        // It appears on its own while the person works elsewhere, so it must not take the keyboard.
        ShowActivated = false;
        Width = 340;
        Height = 128;
        Background = Ui.Panel;
        BorderBrush = Ui.Track;
        BorderThickness = new Thickness(1);
        Ui.PlaceBottomRight(this);

        _title = Ui.Label(title, 14, Ui.Text);
        _title.TextTrimming = TextTrimming.CharacterEllipsis;
        _title.TextWrapping = TextWrapping.NoWrap;
        _title.VerticalAlignment = VerticalAlignment.Center;
        var x = Ui.CloseX(Cancel, 12, "닫기 (작업 취소)");
        var header = new DockPanel();
        DockPanel.SetDock(x, Dock.Right);
        header.Children.Add(x);
        header.Children.Add(_title);

        _cancelButton.HorizontalAlignment = HorizontalAlignment.Right;
        _cancelButton.Margin = new Thickness(0, 0, 8, 0);
        _cancelButton.Click += (_, _) => Cancel();

        var root = new StackPanel { Margin = new Thickness(18, 12, 10, 14) };
        root.Children.Add(header);
        root.Children.Add(_bar);
        root.Children.Add(_cancelButton);
        Content = root;

        // No title bar: dragging anywhere moves it.
        MouseLeftButtonDown += (_, e) => { if (e.ButtonState == MouseButtonState.Pressed) try { DragMove(); } catch { } };
        // Alt+F4 cancels as Esc does instead of closing: the job's timer would show the closed
        // window again, which throws.
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape) Cancel();
            else if (e.SystemKey == Key.F4) { e.Handled = true; Cancel(); }
        };
        SetValue(0);
    }

    public void SetTitle(string title)
    {
        // A cancelled job keeps saying that it is stopping, whatever stage reports next.
        if (_cancel.IsCancellationRequested) return;
        _title.Text = title;
        Title = title + " - 퀵클릭";
    }

    /// <summary>0..1. Jobs that cannot tell how far they are stay at 0, shown as a moving bar.</summary>
    public void SetValue(double value)
    {
        _bar.IsIndeterminate = value <= 0;
        _bar.Value = Math.Clamp(value, 0, 1);
    }

    private void Cancel()
    {
        if (_cancel.IsCancellationRequested) return;
        _cancel.Cancel();
        _title.Text = "취소하는 중…";
        _cancelButton.IsEnabled = false;
        Log.Write("progress window: cancel asked");
    }
}
