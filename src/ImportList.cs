/*
 * Builds a scrollable checklist of import candidates with an import button below it, and turns
 * desktop items or browser bookmarks into those candidates. Each Entry is compared by its Identity
 * string against the keys already in RemoteStore. Matching rows are greyed out and are never
 * selectable, so only new rows can reach the onImport callback. Row icons are not loaded while the
 * list is built; a dispatcher timer fills them in afterwards. Add turns the chosen entries into
 * keys, appends them, and returns the page where the first one landed.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace ValroNor;

/// <summary>
/// &quot;데스크톱 등록&quot;과 &quot;브라우저 책갈피 가져오기&quot; 창이 같이 쓰는 목록 화면.
/// </summary>
internal static class ImportList
{
    private static readonly Brush Box = Ui.Frozen(Color.FromRgb(37, 39, 46));
    private static readonly FontFamily IconFont = new("Segoe Fluent Icons, Segoe MDL2 Assets");

    /// <param name="entries">보여줄 항목. 이미 목록에 있는 건 회색으로 비활성화됨.</param>
    /// <param name="buttonText">버튼에 붙는 &quot;(N)&quot; 앞의 글자.</param>
    /// <param name="onImport">선택된 항목을 넘겨주는 콜백.</param>
    /// <param name="empty">항목이 하나도 없을 때 회색으로 보여줄 설명.</param>
    public static FrameworkElement Build(IReadOnlyList<Entry> entries, string buttonText,
        Action<List<Entry>> onImport, string? empty)
    {
        var panel = new StackPanel { Margin = new Thickness(16, 0, 16, 8) };
        var checks = new List<(CheckBox Box, Entry Entry)>();
        var icons = new List<(System.Windows.Controls.Image Img, Func<ImageSource?> Load)>();
        // The existing identities are read once, when the list is built, so keys added later do
        // not change how the rows look.
        var existing = RemoteStore.Keys().Select(k => k.Identity).ToHashSet();
        var go = Ui.Button(buttonText, accent: true);
        go.Margin = new Thickness(0);

        void Refresh()
        {
            // Duplicate rows never enter checks, so this counts only selectable rows. For example,
            // 3 checked rows give "buttonText (3)", and 0 gives the bare text with the button
            // disabled.
            int n = checks.Count(c => c.Box.IsChecked == true);
            go.Content = n > 0 ? $"{buttonText} ({n})" : buttonText;
            go.IsEnabled = n > 0;
        }

        foreach (var e in entries)
        {
            bool dup = existing.Contains(e.Identity);
            var row = new DockPanel { Margin = new Thickness(0, 0, 0, 2) };
            // New entries start checked, so everything importable is preselected. Duplicates start
            // unchecked and cannot be toggled.
            var cb = new CheckBox
            {
                IsChecked = !dup, IsEnabled = !dup,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(4, 0, 10, 0), Cursor = Cursors.Hand,
            };
            DockPanel.SetDock(cb, Dock.Left);
            row.Children.Add(cb);

            FrameworkElement img;
            if (e.Icon is not null)
            {
                var im = new System.Windows.Controls.Image { Width = 22, Height = 22 };
                // The Image gets no Source here. Its loader is queued in icons and runs later on
                // the timer.
                icons.Add((im, e.Icon));
                img = im;
            }
            else
            {
                // Entries without an icon function show their glyph, or a default glyph if they
                // have none, in the icon font.
                img = new TextBlock { Text = e.Glyph ?? "\uE774", FontFamily = IconFont,
                    FontSize = 16, Foreground = Ui.Dim, Width = 22,
                    TextAlignment = TextAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            }
            img.Margin = new Thickness(0, 0, 10, 0);
            DockPanel.SetDock(img, Dock.Left);
            row.Children.Add(img);

            if (dup)
            {
                var tag = Ui.Label("✓ 들어 있음", 12, Ui.Dim);
                tag.VerticalAlignment = VerticalAlignment.Center;
                DockPanel.SetDock(tag, Dock.Right);
                row.Children.Add(tag);
            }

            // 이름(+부제) 칸. 행 전체를 눌러도 체크가 바뀌도록 아래에서 투명 배경을 두름.
            var info = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            info.Children.Add(new TextBlock { Text = e.Name, FontFamily = Ui.Font, FontSize = 13.5,
                Foreground = dup ? Ui.Dim : Ui.Text, TextTrimming = TextTrimming.CharacterEllipsis });
            if (e.Detail is not null) info.Children.Add(new TextBlock { Text = e.Detail,
                FontFamily = Ui.Font, FontSize = 11, Foreground = Ui.Dim,
                TextTrimming = TextTrimming.CharacterEllipsis });
            row.Children.Add(info);

            var rowBg = new Border
            {
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(6, 5, 6, 5),
                Background = Brushes.Transparent,  // hit-testing용(투명하지만 클릭은 받음)
                Child = row,
                Cursor = dup ? Cursors.Arrow : Cursors.Hand,
            };
            if (!dup)
            {
                // A click on the checkbox has already toggled it. Toggling again here would undo
                // that click, so only clicks elsewhere in the row flip the box.
                rowBg.MouseLeftButtonUp += (_, ev) =>
                {
                    if (ev.OriginalSource is not System.Windows.Controls.CheckBox)
                        cb.IsChecked = !cb.IsChecked;  // Checked/Unchecked → 버튼 라벨 재계산(아래 등록)
                };
                // Only selectable rows are tracked. Select-all and the import button therefore
                // never touch duplicates.
                checks.Add((cb, e));
                cb.Checked += (_, _) => Refresh();
                cb.Unchecked += (_, _) => Refresh();
            }
            panel.Children.Add(rowBg);
        }
        // The empty message appears only when there are no entries at all. If every entry is a
        // duplicate, the list shows the greyed rows and the button stays disabled.
        if (entries.Count == 0) panel.Children.Add(new TextBlock {
            Text = empty, FontFamily = Ui.Font, FontSize = 13, Foreground = Ui.Dim,
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(4, 10, 4, 0) });

        // 버튼 바로 옆에 두는 "모두 선택/해제".
        var all = new TextBlock { Text = "모두 해제", FontFamily = Ui.Font, FontSize = 12.5,
            Foreground = Ui.Accent, Cursor = Cursors.Hand, VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(14, 0, 0, 0) };
        all.MouseLeftButtonUp += (_, _) =>
        {
            // If any row is checked, all rows are cleared; if none is checked, all are checked.
            // The starting label "모두 해제" matches the all-preselected start.
            bool turnOn = !checks.Any(c => c.Box.IsChecked == true);
            foreach (var (box, _) in checks) box.IsChecked = turnOn;
            all.Text = turnOn ? "모두 해제" : "모두 선택";
        };
        go.Click += (_, _) => onImport(checks.Where(c => c.Box.IsChecked == true)
                                             .Select(c => c.Entry).ToList());

        // The initial IsChecked values are set before the Checked handlers are attached, so no
        // event fires for them. This call sets the first label and enabled state.
        Refresh();

        var bar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(18, 8, 18, 14) };
        bar.Children.Add(go);
        // The select-all toggle is only offered when there are at least two selectable rows.
        if (checks.Count > 1) bar.Children.Add(all);
        var root = new DockPanel();
        // The bar is added first and docked to the bottom, so the ScrollViewer, as the last child,
        // fills the space left above it.
        DockPanel.SetDock(bar, Dock.Bottom);
        root.Children.Add(bar);
        root.Children.Add(new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });

        // 아이콘은 한꺼번에 읽지 않고 타이머로 몇 개씩 나눠 채움.
        int i = 0;
        var iconTimer = new System.Windows.Threading.DispatcherTimer(
            System.Windows.Threading.DispatcherPriority.Background)
            { Interval = TimeSpan.FromMilliseconds(1) };
        // Each tick loads at most 8 icons. For 20 icons, the ticks load 8, 8 and 4, and the timer
        // then stops. Background priority lets layout and input run between batches.
        iconTimer.Tick += (_, _) =>
        {
            for (int n = 0; n < 8 && i < icons.Count; n++, i++)
                icons[i].Img.Source = icons[i].Load();
            if (i >= icons.Count) iconTimer.Stop();
        };
        iconTimer.Start();

        return root;
    }

    /// <summary>목록에 보여줄 항목 하나 — 이름, 부제, 아이콘(또는 글리프), 등록할 키를 만드는 함수, 중복 판단용 식별.</summary>
    public sealed record Entry(string Name, string? Detail, Func<ImageSource?>? Icon,
        string? Glyph, Func<RemoteKey> Make, string Identity);

    /// <summary>바탕화면에 놓인 것 → 목록 항목.</summary>
    public static List<Entry> DesktopEntries() =>
        [.. DesktopItems.Find().Select(d => new Entry(d.Name, null,
            () => ShellIcon.For(d.Path), null,
            () => RemoteStore.FromDropped(d.Path), IdentityOfPath(d.Path, d.Name)))];

    /// <summary>브라우저 책갈피 한 종류 → 목록 항목 (부제 칸에 호스트 이름).</summary>
    public static List<Entry> BookmarkEntries(BrowserBookmarks.Browser b) =>
        [.. BrowserBookmarks.Read(b).Select(x => new Entry(x.Name, RemoteStore.HostOf(x.Url),
            null, "\uE774" /* 지구본 */,
            () => new RemoteKey(null, x.Url, x.Name, null),
            new RemoteKey(null, x.Url, null, null).Identity))];

    /// <summary>&quot;들어 있음&quot; 판단용 식별 — .lnk/.url은 링크 폴더에 같은 이름으로 등록된 항목을 찾아
    /// 그 식별을 쓰고, 못 찾으면 경로로 만든 식별을 씀.</summary>
    private static string IdentityOfPath(string path, string name)
    {
        // For .lnk and .url files, a stored key in the link folder with the same display name
        // counts as the same item.
        string ext = Path.GetExtension(path).ToLowerInvariant();
        if (ext is ".lnk" or ".url"
            && RemoteStore.Keys().FirstOrDefault(k => k.Path != null && k.Name == name
                && k.Path.StartsWith(RemoteStore.LinkDir, StringComparison.OrdinalIgnoreCase))
                is { } hit)
            return hit.Identity;
        // Otherwise the identity comes from a key built only from the file path.
        return new RemoteKey(null, null, null, path).Identity;
    }

    /// <summary>고른 항목들을 목록 끝에 이어 넣고 그 첫 항목의 페이지 번호를 돌려줌 (-1=실패).</summary>
    public static int Add(List<Entry> picked)
    {
        // OfType drops any null results from Make before they are appended. AppendMany returns the
        // index of the first appended key.
        int start = RemoteStore.AppendMany(picked.Select(p => p.Make()).OfType<RemoteKey>().ToList());
        // A negative start means the append failed, and the caller receives -1.
        if (start < 0) return -1;
        int page = RemoteWindow.PageOf(start);
        // The page is also recorded in RemoteWindow.NextSet, besides being returned.
        RemoteWindow.NextSet = page;
        return page;
    }
}
