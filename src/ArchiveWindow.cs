/*
 * Shows an archive's file list in a window and offers three extraction actions, each handed to a
 * caller-supplied run delegate. The constructor builds the header, list and footer, and on Loaded
 * lists the entries on a worker thread, asking for a password when needed. While a job runs the
 * extraction buttons are disabled; the job's report comes back through Dispatcher.BeginInvoke,
 * which re-enables them and shows the message. RenderTo draws the same content to a PNG without
 * showing the window, and RunStandalone hosts the window in its own Application until it is closed
 * and no job is left running.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media.Imaging;

namespace ValroNor;

/// <summary>
/// The contents of an archive, with the three extraction actions.
/// </summary>
internal sealed class ArchiveWindow : Window
{
    private readonly string _archive;
    /// <summary>
    /// Receives the chosen option and a report callback; AddAction wraps that callback in
    /// Dispatcher.BeginInvoke, so it may be called from any thread.
    /// </summary>
    private readonly Action<PickOption, Action<string>> _run;
    private readonly TextBlock _summary = Ui.Label("목록을 읽는 중…", 12.5, Ui.Dim);
    private readonly TextBlock _status = Ui.Label("", 12.5, Ui.Dim);
    private readonly ListView _list = new();
    private readonly List<Button> _actions = new();

    public ArchiveWindow(string archive, Action<PickOption, Action<string>> run)
    {
        _archive = archive;
        _run = run;
        var name = Path.GetFileName(archive);
        Title = name + " - 퀵클릭";
        Width = 600;
        Height = 520;
        MinWidth = 420;
        MinHeight = 300;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = Ui.Panel;
        Foreground = Ui.Text;
        FontFamily = Ui.Font;

        var title = Ui.Label(name, 16, Ui.Text);
        title.FontWeight = FontWeights.SemiBold;
        var header = new StackPanel { Margin = new Thickness(18, 14, 18, 10) };
        header.Children.Add(title);
        header.Children.Add(_summary);

        var actions = new WrapPanel
        {
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new Thickness(18, 10, 18, 14),
        };
        AddAction(actions, "알맞게 풀기", ActionKind.ExtractSmart, true);
        AddAction(actions, "여기에 풀기", ActionKind.ExtractHere, false);
        AddAction(actions, "바탕화면에 풀기", ActionKind.ExtractToDesktop, false);
        var close = Ui.Button("닫기", false);
        close.IsCancel = true;
        close.Click += (_, _) => Close();
        actions.Children.Add(close);

        var footer = new DockPanel();
        DockPanel.SetDock(actions, Dock.Right);
        footer.Children.Add(actions);
        _status.Margin = new Thickness(18, 0, 0, 0);
        _status.VerticalAlignment = VerticalAlignment.Center;
        footer.Children.Add(_status);

        // Only columns and styling are set here; rows arrive later from ShowEntries.
        BuildList();

        var root = new DockPanel();
        DockPanel.SetDock(header, Dock.Top);
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(header);
        root.Children.Add(footer);
        root.Children.Add(new Border
        {
            Margin = new Thickness(18, 0, 18, 0),
            CornerRadius = new CornerRadius(8),
            Background = Ui.Frozen(System.Windows.Media.Color.FromArgb(0xff, 0x22, 0x24, 0x2a)),
            Child = _list,
        });
        Content = root;

        Loaded += async (_, _) =>
        {
            // This window stays up while the user decides, so it claims the foreground itself.
            Activate();
            await LoadAsync();
        };
    }

    private void AddAction(Panel panel, string label, ActionKind kind, bool primary)
    {
        var button = Ui.Button(label, primary);
        button.Click += (_, _) =>
        {
            SetBusy(true, label + " 하는 중…");
            // SetBusy(false, …) is queued to the UI thread, so the buttons come back only once the
            // job has reported its message.
            _run(new PickOption(label, kind, ""), message =>
                Dispatcher.BeginInvoke(new Action(() => SetBusy(false, message))));
        };
        _actions.Add(button);
        panel.Children.Add(button);
    }

    /// <summary>
    /// Only the extraction buttons in _actions are toggled, so the close button stays usable while
    /// a job runs.
    /// </summary>
    private void SetBusy(bool busy, string message)
    {
        foreach (var button in _actions)
        {
            button.IsEnabled = !busy;
        }
        _status.Text = message;
    }

    private void BuildList()
    {
        var headerStyle = new Style(typeof(GridViewColumnHeader));
        headerStyle.Setters.Add(new Setter(BackgroundProperty, Ui.Track));
        headerStyle.Setters.Add(new Setter(ForegroundProperty, Ui.Dim));
        headerStyle.Setters.Add(new Setter(BorderThicknessProperty, new Thickness(0)));
        headerStyle.Setters.Add(new Setter(PaddingProperty, new Thickness(8, 5, 8, 5)));
        headerStyle.Setters.Add(new Setter(HorizontalContentAlignmentProperty, System.Windows.HorizontalAlignment.Left));

        var view = new GridView { ColumnHeaderContainerStyle = headerStyle };
        view.Columns.Add(new GridViewColumn { Header = "이름", Width = 420, DisplayMemberBinding = new System.Windows.Data.Binding("Name") });
        view.Columns.Add(new GridViewColumn { Header = "크기", Width = 100, DisplayMemberBinding = new System.Windows.Data.Binding("Size") });
        _list.View = view;
        _list.Background = System.Windows.Media.Brushes.Transparent;
        _list.Foreground = Ui.Text;
        _list.BorderThickness = new Thickness(0);
        _list.FontSize = 13;
        // With virtualization, an archive with thousands of files creates row containers only for
        // the visible rows.
        VirtualizingPanel.SetIsVirtualizing(_list, true);
    }

    private async Task LoadAsync()
    {
        string? password = null;
        // The first pass uses no password. The filter allows a password retry only while attempt <
        // 3, so the prompt appears at most three times; a fourth password failure falls to the
        // generic catch below.
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                // The lambda captures pw, a copy for this attempt, rather than password, which the
                // catch reassigns.
                var pw = password;
                List<ArchiveEntry> entries = await Task.Run(() => FileActions.ListEntries(_archive, pw));
                ShowEntries(entries);
                return;
            }
            catch (Exception ex) when (FileActions.NeedsPassword(ex, password) && attempt < 3)
            {
                Log.Write("archive list needs a password: " + ex.GetType().Name + ": " + ex.Message);
                // The last argument tells the dialog whether a password was already tried; a null
                // result means the user gave up.
                password = PasswordWindow.Ask(Dispatcher, Path.GetFileName(_archive), password is not null);
                if (password is null)
                {
                    _summary.Text = "암호를 입력하지 않아 내용을 볼 수 없습니다.";
                    return;
                }
            }
            catch (NotSupportedException)
            {
                _summary.Text = FileActions.UnsupportedMessage;
                foreach (var button in _actions)
                {
                    button.IsEnabled = false;
                }
                return;
            }
            catch (Exception ex)
            {
                Log.Write($"archive list failed for {_archive}: {ex}");
                _summary.Text = "내용을 읽지 못했습니다. 손상되었거나 아직 지원하지 않는 형식일 수 있습니다.";
                return;
            }
        }
    }

    private void ShowEntries(List<ArchiveEntry> entries)
    {
        // Directories are left out of both the count and the total. The size shown is the sum of
        // the entries' reported sizes.
        var files = entries.Where(e => !e.IsDirectory).ToList();
        var total = files.Sum(e => e.Size);
        _summary.Text = $"파일 {files.Count:N0}개 · 풀면 {FormatSize(total)}";
        // Sorting uses the original '/' paths; the backslash form is only for display.
        _list.ItemsSource = files
            .OrderBy(e => e.Path, StringComparer.CurrentCultureIgnoreCase)
            .Select(e => new Row(e.Path.Replace('/', '\\'), FormatSize(e.Size)))
            .ToList();
    }

    public void RenderTo(string png)
    {
        // Lists synchronously with no password, so for an archive that needs one, this call's
        // exception reaches the caller.
        ShowEntries(FileActions.ListEntries(_archive, null));
        var card = (FrameworkElement)Content;
        var host = new Border { Background = Background };
        host.Child = null;
        // The content is detached from the window first, because an element can have only one
        // logical parent before it joins the Border.
        Content = null;
        host.Child = card;

        // Once detached, the card no longer inherits the window's Foreground and FontFamily, so
        // the host sets them as inherited values.
        TextElement.SetForeground(host, Ui.Text);
        TextElement.SetFontFamily(host, Ui.Font);
        // The host is never shown, so layout is forced by hand at the window size. With 600x520
        // this gives a 600x520-pixel bitmap at 96 DPI.
        host.Measure(new Size(Width, Height));
        host.Arrange(new Rect(0, 0, Width, Height));
        host.UpdateLayout();

        var bitmap = new RenderTargetBitmap((int)Width, (int)Height, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        bitmap.Render(host);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var stream = File.Create(png);
        encoder.Save(stream);
    }

    /// <summary>
    /// Units step by 1024. For example, 1536 gives "1.5 KB", 1048576 gives "1 MB" because "0.#"
    /// drops the zero, and 5000000000 gives "4.66 GB". A negative value lands in the first branch.
    /// </summary>
    public static string FormatSize(long bytes) => bytes switch
    {
        < 1024L => $"{bytes} B",
        < 1024L * 1024 => $"{bytes / 1024.0:0.#} KB",
        < 1024L * 1024 * 1024 => $"{bytes / (1024.0 * 1024):0.#} MB",
        _ => $"{bytes / (1024.0 * 1024 * 1024):0.##} GB",
    };

    public static int RunStandalone(string archive)
    {
        // OnExplicitShutdown keeps the app alive after the window closes. TryExit shuts it down
        // only when the window is closed and the running count is zero, whichever of the two
        // happens last.
        System.Windows.Media.RenderOptions.ProcessRenderMode = System.Windows.Interop.RenderMode.SoftwareOnly;
        var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        int running = 0;
        bool closed = false;

        void TryExit()
        {
            if (closed && running == 0)
            {
                app.Shutdown();
            }
        }

        var window = new ArchiveWindow(archive, (option, report) =>
        {
            // running is changed only on the UI thread: it is incremented in the button's click
            // handler and decremented in the BeginInvoke callback.
            running++;
            Program.RunJob(app, option, [archive], message => app.Dispatcher.BeginInvoke(new Action(() =>
            {
                // The report goes to the window before the count drops, so a final status is still
                // shown when this job is the one that lets the app exit.
                report(message);
                running--;
                TryExit();
            })), null);
        });
        window.Closed += (_, _) =>
        {
            closed = true;
            TryExit();
        };
        window.Show();
        // Blocks until TryExit calls Shutdown, then returns the application's exit code.
        return app.Run();
    }

    public sealed record Row(string Name, string Size);
}
