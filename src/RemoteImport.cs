/*
 * Shows one window that lists either desktop shortcuts or the bookmarks of a detected browser, and
 * adds the checked entries to the remote. ImportList.Build draws each list and hands the checked
 * entries to Import. Import saves them through ImportList.Add, sets a RemoteStore flag, reports
 * the resulting page index to the caller's callback and closes the window. If the window closes
 * without an import, the callback receives -1 instead. ConfirmBox is a separate modal window that
 * blocks until it closes and returns whether the user agreed.
 */
namespace ValroNor;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Brushes = System.Windows.Media.Brushes;

/// <summary>
/// 바탕화면 바로가기와 브라우저 즐겨찾기를 같은 모양으로 보여 주고, 체크한 것을 리모컨에 들여온다.
///
/// 저장은 ImportList.Add 하나를 거친다.
/// </summary>
internal sealed class RemoteImport : Window
{
    /// <summary>
    /// Box fills the unselected browser tabs, and Hot marks the selected tab.
    /// </summary>
    private static readonly Brush Box = Ui.Frozen(Color.FromRgb(0x25, 0x27, 0x2E));
    private static readonly Brush Hot = Ui.Frozen(Color.FromRgb(0x2F, 0x7B, 0xF6));

    /// <summary>한 번에 하나만 연다. 다른 창이 이미 떠 있으면 닫고 새로 연다.</summary>
    private static RemoteImport? _open;

    private readonly Action<int>? _done;     // 넣은 위치(0부터). 못 넣었으면 -1
    private readonly ContentControl _page;   // 브라우저를 바꾸면 목록만 갈아 끼운다
    /// <summary>
    /// Import sets this just before closing, so the Closed handler does not send -1 after a real
    /// position has already been reported.
    /// </summary>
    private bool _imported;

    public static void OpenDesktop(Action<int>? done = null) => Open(true, done);
    public static void OpenBookmarks(Action<int>? done = null) => Open(false, done);

    /// <summary>
    /// Closing the previous window runs its Closed handlers, so its caller receives -1 if that
    /// window imported nothing.
    /// </summary>
    private static void Open(bool desktop, Action<int>? done)
    {
        _open?.Close();
        _open = new RemoteImport(desktop, done);
        // Clearing the field on close keeps it from pointing at a closed window and lets the next
        // Open skip the Close call.
        _open.Closed += (_, _) => _open = null;
        _open.Show(); _open.Activate();
    }

    private RemoteImport(bool desktop, Action<int>? done)
    {
        _done = done;
        Title = "퀵클릭 — " + (desktop ? "바탕화면 바로가기 가져오기" : "즐겨찾기 가져오기");
        WindowStyle = WindowStyle.None; ResizeMode = ResizeMode.NoResize;
        Topmost = true; ShowInTaskbar = true;
        Width = 460; Height = 560;
        // 퀵 패널과 같은 팔레트, 같은 닫기 엑스.
        Background = Ui.Panel; BorderBrush = Ui.Track; BorderThickness = new Thickness(1);
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        var root = new DockPanel();
        _page = new ContentControl();

        // 제목줄 — 창을 끌 수 있는 자리는 이 줄뿐이다.
        var header = new DockPanel { Margin = new Thickness(18, 14, 10, 2) };
        // The close button is added first and docked right, so the title, as the last child, fills
        // the remaining width of the header.
        var x = Ui.CloseX(Close, 13, "닫기 (Esc)");
        DockPanel.SetDock(x, Dock.Right);
        header.Children.Add(x);
        header.Children.Add(new TextBlock
        {
            Text = desktop ? "바탕화면 바로가기 가져오기" : "브라우저 즐겨찾기 가져오기",
            FontFamily = Ui.Font, FontSize = 16, FontWeight = FontWeights.SemiBold,
            Foreground = Ui.Text, VerticalAlignment = VerticalAlignment.Center,
        });
        // DragMove works only while the left button is down, so the state check and the catch keep
        // the drag from breaking the handler.
        header.MouseLeftButtonDown += (_, e) => { if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed) try { DragMove(); } catch { } };

        var hint = new TextBlock
        {
            Text = desktop
                ? "빼고 싶은 것만 체크를 풀고 [가져오기]를 누르세요.\n바탕화면의 아이콘은 그대로 두고, 리모컨에 바로가기만 만들어요."
                : "즐겨찾기 막대에 있는 사이트예요. 빼고 싶은 것만 체크를 풀어 주세요.\n브라우저의 즐겨찾기는 읽기만 하고 바꾸지 않아요.",
            FontFamily = Ui.Font, FontSize = 12.5, Foreground = Ui.Dim,
            TextWrapping = TextWrapping.Wrap, LineHeight = 19,
            Margin = new Thickness(18, 4, 18, 10),
        };

        // Top-docked children stack in the order they are added: header, hint and then the browser
        // tabs. _page is added last, so it fills the remaining height.
        DockPanel.SetDock(header, Dock.Top);
        DockPanel.SetDock(hint, Dock.Top);
        root.Children.Add(header);
        root.Children.Add(hint);

        if (!desktop)
        {
            var browsers = BrowserBookmarks.Available();
            // Tabs appear only when there is a choice to make. A single browser goes straight to
            // its list.
            if (browsers.Count > 1)
            {
                // 첫 브라우저를 보여 주고 다른 것으로 바꿀 수 있게 해 둔다.
                var tabs = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Margin = new Thickness(14, 0, 14, 8),
                };
                var tabList = new List<Border>();
                foreach (var browser in browsers)
                {
                    var tab = new Border
                    {
                        CornerRadius = new CornerRadius(8),
                        Padding = new Thickness(14, 6, 14, 7),
                        Margin = new Thickness(0, 0, 6, 0),
                        Background = Box, Cursor = System.Windows.Input.Cursors.Hand,
                        Child = Ui.Label(browser.Name, 13, Ui.Text),
                    };
                    tabList.Add(tab);
                    tab.MouseLeftButtonUp += (_, _) =>
                    {
                        // Every tab is repainted on each click. With three browsers, clicking the
                        // second tab gives Box, Hot and Box, and then that browser's list replaces
                        // the current one.
                        foreach (var t in tabList) t.Background = t == tab ? Hot : Box;
                        Show(browser);
                    };
                    tabs.Children.Add(tab);
                }
                // Matches the list shown below, which is always the first browser.
                tabList[0].Background = Hot;
                DockPanel.SetDock(tabs, Dock.Top);
                root.Children.Add(tabs);
            }

            // When no browser is found, a message takes the place of the list.
            if (browsers.Count > 0) Show(browsers[0]);
            else _page.Content = Ui.Label("크롬·엣지·웨일 즐겨찾기를 찾지 못했어요.", 13, Ui.Dim);
        }
        else _page.Content = ImportList.Build(ImportList.DesktopEntries(), "가져오기",
            picked => Import(picked, true), "바탕화면에 가져올 것이 없어요.");
        root.Children.Add(_page);

        Content = root;
        KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Escape) Close(); };
        // This handler runs on every way of closing, including the X button, Esc, Open replacing
        // the window and Import itself. It reports -1 only when nothing was imported.
        Closed += (_, _) => { if (!_imported) _done?.Invoke(-1); };
        Log.Write("import window: " + (desktop ? "desktop" : "bookmarks"));
    }

    /// <summary>
    /// Assigning new content discards the list of the previously shown browser, together with its
    /// checkmarks.
    /// </summary>
    private void Show(BrowserBookmarks.Browser browser) =>
        _page.Content = ImportList.Build(ImportList.BookmarkEntries(browser), "가져오기",
            picked => Import(picked, false), "즐겨찾기 막대가 비어 있어요.");

    /// <summary>
    /// ImportList.Add returns a zero-based page index, or -1 when it placed nothing. For example, 2
    /// becomes "page 3" in the tray message, while -1 produces the "already all in" message.
    /// </summary>
    private void Import(List<ImportList.Entry> picked, bool desktop)
    {
        var at = ImportList.Add(picked);
        // The flag is set even when Add returned -1.
        if (desktop) RemoteStore.DesktopImported = true; else RemoteStore.BookmarksImported = true;
        Log.Write($"import: {picked.Count} picked, landed on page {at + 1}");
        // This must be set before Close, which triggers the Closed handler.
        _imported = true;
        _done?.Invoke(at);
        Program.TrayNotify(at >= 0 ? $"리모컨 {at + 1}쪽에 넣었어요. 시계에 마우스를 올려 보세요." : "이미 다 들어 있어요.");
        Close();
    }
}

/// <summary>파일 제거 같은 되돌릴 수 없는 일을 한 번 더 확인하는 자리.</summary>
internal sealed class ConfirmBox : Window
{
    /// <summary>
    /// This stays false unless OK is clicked or Enter is pressed. Cancel, Esc and any other way of
    /// closing make Ask return false.
    /// </summary>
    private bool _yes;

    public static bool Ask(string title, string text, string yes)
    {
        var box = new ConfirmBox(title, text, yes);
        // ShowDialog blocks until the box closes, so _yes is final when it is read.
        box.ShowDialog();
        return box._yes;
    }

    private ConfirmBox(string title, string text, string yes)
    {
        Title = "퀵클릭";
        WindowStyle = WindowStyle.None; ResizeMode = ResizeMode.NoResize;
        Topmost = true; ShowInTaskbar = true;
        // The width is fixed and the height grows with the length of the wrapped text.
        SizeToContent = SizeToContent.Height; Width = 400;
        Background = Ui.Panel; BorderBrush = Ui.Track; BorderThickness = new Thickness(1);
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        var body = new StackPanel { Margin = new Thickness(22, 18, 22, 18) };
        body.Children.Add(new TextBlock { Text = title, FontFamily = Ui.Font, FontSize = 16, FontWeight = FontWeights.SemiBold, Foreground = Ui.Text });
        body.Children.Add(new TextBlock
        {
            Text = text, FontFamily = Ui.Font, FontSize = 13, Foreground = Ui.Dim,
            TextWrapping = TextWrapping.Wrap, LineHeight = 20, Margin = new Thickness(0, 8, 0, 18),
        });
        var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        var cancel = Ui.Button("취소", false);
        cancel.Click += (_, _) => Close();
        var ok = Ui.Button(yes, true);
        ok.Click += (_, _) => { _yes = true; Close(); };
        row.Children.Add(cancel);
        row.Children.Add(ok);
        body.Children.Add(row);
        Content = body;

        KeyDown += (_, e) =>
        {
            if (e.Key == System.Windows.Input.Key.Escape) Close();
            else if (e.Key == System.Windows.Input.Key.Enter) { _yes = true; Close(); }
        };
    }
}
