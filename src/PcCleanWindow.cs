using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;

namespace ValroNor;

/// <summary>
/// "컴퓨터 정리": lists the banking-site add-ons <see cref="PcClean"/> found, by category, with check
/// boxes. Clean starts this program again as administrator to remove the checked ones, waits for it,
/// then looks again, so the list always shows what is really left.
/// </summary>
internal sealed class PcCleanWindow : ToolWindow
{
    private static PcCleanWindow? _open;

    /// <summary>Where the elevated run reports back. Passed on its command line, since an
    /// administrator of another account has another AppData.</summary>
    private static readonly string ResultFile = Path.Combine(AppData.Dir, "pcclean-result.txt");

    /// <summary>True while a scan or a clean runs, so a second Open does not start another.</summary>
    private bool _busy;

    public static void Open()
    {
        // Only one window is kept; opening it again brings it to the front and looks again.
        _open ??= new PcCleanWindow();
        _open.ShowOnce();
        if (!_open._busy) _open.Rescan(null);
    }

    private PcCleanWindow() : base("컴퓨터 정리", 420, 520)
    {
        Closed += (_, _) => _open = null;
    }

    private async void Rescan(string? note) => ShowList(await Look(), note);

    /// <summary>Scans off the UI thread (the registry walk takes a moment) and updates the remote's badge count.</summary>
    private async Task<List<PcCleanItem>> Look()
    {
        _busy = true;
        Body.Content = Ui.Label("찾는 중이에요…", 14, Ui.Dim);
        var items = await Task.Run(PcClean.Scan);
        PcClean.LastCount = items.Count;
        _busy = false;
        return items;
    }

    private void ShowList(List<PcCleanItem> items, string? note)
    {
        var root = new DockPanel();

        var header = new StackPanel();
        if (note != null)
        {
            var said = Ui.Label(note, 14, Ui.Text);
            said.Margin = new Thickness(0, 2, 0, 10);
            header.Children.Add(said);
        }
        var title = Ui.Label(items.Count > 0 ? $"은행·관공서 보안 프로그램 {items.Count}개" : "지울 보안 프로그램이 없어요.", 18, Ui.Text);
        title.FontWeight = FontWeights.SemiBold;
        header.Children.Add(title);
        var about = Ui.Label("은행·관공서 사이트가 깔고 간 프로그램이에요. 지워도 필요한 사이트에 가면 다시 깔려요.", 12, Ui.Dim);
        about.Margin = new Thickness(0, 4, 0, 10);
        header.Children.Add(about);
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);

        var boxes = new List<CheckBox>();
        var col = new StackPanel();
        foreach (var group in items.GroupBy(i => i.Category))
        {
            var head = Ui.Label(group.Key, 12.5, Ui.Dim);
            head.FontWeight = FontWeights.SemiBold;
            head.Margin = new Thickness(0, 6, 0, 4);
            col.Children.Add(head);
            foreach (var it in group)
            {
                var text = new StackPanel();
                text.Children.Add(Ui.Label(it.Name, 14, Ui.Text));
                text.Children.Add(Ui.Label(it.Where, 11.5, Ui.Dim));
                var box = new CheckBox
                {
                    Content = text, IsChecked = it.DefaultChecked, Tag = it.Key, Foreground = Ui.Text,
                    VerticalContentAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 0, 0, 8),
                };
                boxes.Add(box);
                col.Children.Add(box);
            }
        }

        if (items.Count > 0)
        {
            var go = Btn("정리하기", true, () =>
            {
                var keys = boxes.Where(b => b.IsChecked == true).Select(b => (string)b.Tag).ToList();
                if (keys.Count > 0) Clean(keys);
            });
            go.Margin = new Thickness(0, 10, 0, 0);
            go.HorizontalAlignment = HorizontalAlignment.Left;
            DockPanel.SetDock(go, Dock.Bottom);
            root.Children.Add(go);
        }
        // Added last so the list takes the space between header and button and scrolls.
        root.Children.Add(new ScrollViewer { Content = col, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Body.Content = root;
    }

    /// <summary>
    /// Runs <c>--pc-clean</c> elevated for the checked keys, waits for it, then rescans and says what
    /// went. The body is replaced while it runs, so Clean cannot be pressed twice.
    /// </summary>
    private async void Clean(List<string> keys)
    {
        _busy = true;
        var wait = Ui.Label("지우는 중이에요… 프로그램 창이 뜨면 안내대로 마쳐 주세요.", 14, Ui.Text);
        wait.Margin = new Thickness(0, 20, 0, 0);
        Body.Content = wait;

        string[]? results = null;
        string? failed = null;
        try
        {
            var exe = Environment.ProcessPath ?? throw new InvalidOperationException("no process path");
            Directory.CreateDirectory(AppData.Dir);
            // A result left from an earlier run must not pass for this one.
            File.Delete(ResultFile);
            using var p = Process.Start(new ProcessStartInfo(exe, $"--pc-clean {string.Join(",", keys)} \"{ResultFile}\"")
            {
                UseShellExecute = true, Verb = "runas",
            });
            if (p != null) await p.WaitForExitAsync();
            if (File.Exists(ResultFile)) results = File.ReadAllLines(ResultFile);
            else failed = "정리하지 못했어요.";
        }
        // 1223: the person said no to the administrator prompt.
        catch (Win32Exception e) when (e.NativeErrorCode == 1223) { Log.Write("pcclean: not allowed"); failed = "정리를 취소했어요."; }
        catch (Exception e) { Log.Write("pcclean start failed: " + e.GetType().Name); failed = "정리하지 못했어요."; }

        var items = await Look();
        ShowList(items, failed ?? Summary(keys, results!, items));
    }

    /// <summary>What went, judged by the rescan; the result file only adds which ones wait for a restart.</summary>
    private static string Summary(List<string> keys, string[] results, List<PcCleanItem> items)
    {
        var left = keys.Where(k => items.Any(i => i.Key == k)).ToList();
        var restart = results.Where(l => l.EndsWith(" " + PcClean.NeedsRestart)).Select(l => l.Split(' ')[0]).ToHashSet();
        int gone = keys.Count - left.Count, stuck = left.Count(k => !restart.Contains(k));
        Log.Write($"pcclean done: {gone} removed, {restart.Count} need a restart, {stuck} left");
        var parts = new List<string>();
        if (gone > 0) parts.Add($"{gone}개 지웠어요.");
        if (restart.Count > 0) parts.Add("컴퓨터를 다시 시작하면 마저 정리돼요.");
        if (stuck > 0) parts.Add($"{stuck}개는 지우지 못했어요.");
        return string.Join(" ", parts);
    }
}
