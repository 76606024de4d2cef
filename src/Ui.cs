using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace ValroNor;

/// <summary>
/// The dark look every window shares: the font, the brushes, and the few widgets built the same way
/// everywhere.
/// </summary>
internal static class Ui
{
    // Malgun Gothic carries Hangul; Segoe UI is tried first for Latin text.
    public static readonly FontFamily Font = new("Segoe UI, Malgun Gothic");

    public static readonly SolidColorBrush Text = Frozen(Color.FromRgb(0xEE, 0xEF, 0xF2));
    public static readonly SolidColorBrush Dim = Frozen(Color.FromRgb(0x9A, 0x9D, 0xA8));
    public static readonly SolidColorBrush Panel = Frozen(Color.FromRgb(0x1B, 0x1C, 0x21));
    public static readonly SolidColorBrush Track = Frozen(Color.FromRgb(0x3A, 0x3D, 0x47));
    public static readonly SolidColorBrush Accent = Frozen(Color.FromRgb(0x2F, 0x7B, 0xF6));
    static readonly SolidColorBrush Box = Frozen(Color.FromRgb(0x25, 0x27, 0x2E));

    /// <summary>A frozen brush can be shared across threads and built in static initialisers.</summary>
    public static SolidColorBrush Frozen(Color c)
    {
        var b = new SolidColorBrush(c);
        b.Freeze();
        return b;
    }

    public static TextBlock Label(string text, double size, Brush foreground) => new()
    {
        Text = text, FontFamily = Font, FontSize = size, Foreground = foreground, TextWrapping = TextWrapping.Wrap,
    };

    public static Button Button(string text, bool accent = false) => new()
    {
        Content = text, FontFamily = Font, FontSize = 13, Foreground = Text,
        Background = accent ? Accent : Box, BorderBrush = accent ? Accent : Track, BorderThickness = new Thickness(1),
        Padding = new Thickness(14, 6, 14, 6), Margin = new Thickness(6, 0, 0, 0), MinWidth = 72, Cursor = Cursors.Hand,
    };

    /// <summary>
    /// The ✕ in a window's corner. The background is transparent rather than null so the whole box
    /// takes the click, not only the glyph's strokes.
    /// </summary>
    public static Border CloseX(Action onClick, double size, string toolTip)
    {
        var x = new Border
        {
            Background = Brushes.Transparent, ToolTip = toolTip, Cursor = Cursors.Hand, Padding = new Thickness(6, 2, 6, 2),
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
            Child = new TextBlock { Text = "✕", FontFamily = Font, FontSize = size, Foreground = Dim },
        };
        // The press is kept from the title bars' DragMove, whose move loop would swallow the release.
        x.MouseLeftButtonDown += (_, e) => e.Handled = true;
        x.MouseLeftButtonUp += (_, e) => { e.Handled = true; onClick(); };
        return x;
    }

    /// <summary>Puts a window at the bottom right of the work area, above the taskbar.</summary>
    public static void PlaceBottomRight(Window w)
    {
        var area = SystemParameters.WorkArea;
        w.WindowStartupLocation = WindowStartupLocation.Manual;
        w.Left = area.Right - w.Width - 12;
        w.Top = area.Bottom - w.Height - 12;
    }

    /// <summary>
    /// A small modal box: no title bar, so it can be dragged anywhere. <see cref="DialogBody"/>
    /// fills it.
    /// </summary>
    public static Window Dialog(string title, double width)
    {
        var w = new Window
        {
            Title = title + " - 퀵클릭", WindowStyle = WindowStyle.None, ResizeMode = ResizeMode.NoResize,
            Topmost = true, ShowInTaskbar = true, Width = width, SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
            Background = Panel, BorderBrush = Track, BorderThickness = new Thickness(1),
        };
        w.MouseLeftButtonDown += (_, e) => { if (e.ButtonState == MouseButtonState.Pressed) try { w.DragMove(); } catch { } };
        w.Loaded += (_, _) => w.Activate();
        return w;
    }

    /// <summary>
    /// The box's heading with a ✕ that cancels, then the panel returned for the caller's fields,
    /// then cancel and OK, OK rightmost.
    /// </summary>
    public static StackPanel DialogBody(Window w, string heading, Button cancel, Button ok)
    {
        var head = new DockPanel();
        var x = CloseX(() => w.DialogResult = false, 12, "닫기 (Esc)");
        DockPanel.SetDock(x, Dock.Right);
        head.Children.Add(x);
        var label = Label(heading, 15, Text);
        label.VerticalAlignment = VerticalAlignment.Center;
        head.Children.Add(label);

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 14, 0, 0),
        };
        buttons.Children.Add(cancel);
        buttons.Children.Add(ok);

        var body = new StackPanel();
        var root = new StackPanel { Margin = new Thickness(18, 14, 12, 18) };
        root.Children.Add(head);
        root.Children.Add(body);
        root.Children.Add(buttons);
        w.Content = root;
        return body;
    }
}
