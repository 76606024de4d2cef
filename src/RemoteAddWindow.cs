namespace ValroNor;

using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Text.Json;
using System.Windows.Threading;
using Microsoft.Win32;

/// <summary>
/// Where things come from when they are put into the remote: a site, a program,
/// or a valronor feature. One chooser for all of them, so the order is learnt
/// in one place.
/// </summary>
internal sealed class RemoteAddWindow : Window
{
    static readonly FontFamily IconFont = new("Segoe Fluent Icons, Segoe MDL2 Assets");
    static readonly Brush Box = Ui.Frozen(Color.FromRgb(37, 39, 46));
    static readonly Brush Hot = Ui.Frozen(Color.FromRgb(47, 123, 246));
    /// <summary>
    /// How many icons are resolved per pump tick. It trades page speed against the thread stalling.
    /// </summary>
    const int IconBudget = 8;

    static RemoteAddWindow? _open;
    readonly int _at;
    readonly int _dockSlot;
    /// <summary>
    /// _dockSlot is -1 for the remote. Any value of zero or more names a bar slot.
    /// </summary>
    bool ForDock => _dockSlot >= 0;
    readonly Action<int> _added;
    readonly ContentControl _page = new();
    readonly List<Border> _tabs = [];
    readonly TextBlock _error = Ui.Label("", 12, Ui.Frozen(Color.FromRgb(255, 138, 128)));
    bool _picking;

    /// <summary>
    /// One of the bar's own slots, not somewhere in the remote. Same catalogue and same
    /// sections — the only difference is where the picked thing goes.
    /// </summary>
    public static void OpenForDock(int slot)
    {
        // Only one picker at a time. The old one's Closed handler clears _open before the new
        // window is assigned to it.
        _open?.Close();
        // -1 is passed as the remote index, which the bar never uses. The callback is a no-op
        // because Add never calls it for a dock slot.
        _open = new RemoteAddWindow(-1, _ => { }, slot);
        _open.Closed += (_, _) => _open = null;
        _open.Show();
        _open.Activate();
    }

    /// <summary>
    /// Renders the picker to a PNG and closes it. For taking a README screenshot
    /// without clicking through the UI by hand.
    /// </summary>
    internal static void RenderDockPicker(string png)
    {
        // Slot 1 makes ForDock true, so the render includes the frequent-programs row and uses the
        // taller height.
        var win = new RemoteAddWindow(-1, _ => { }, 1);
        var shell = (FrameworkElement)win.Content!;
        win.Content = null;            // a window cannot show content that has a parent
        var root = new Border
        {
            Background = win.Background,
            BorderBrush = win.BorderBrush,
            BorderThickness = win.BorderThickness,
            Child = shell,             // and the brushes raw on an off-screen visual
        };
        TextElement.SetForeground(root, Ui.Text); // come out transparent. They resolve
        TextElement.SetFontFamily(root, Ui.Font); // against the app's theme, which an
                                                  // unrooted element never sees.
        root.Measure(new Size(win.Width, win.Height));
        root.Arrange(new Rect(0, 0, win.Width, win.Height));
        root.UpdateLayout();

        // 192 DPI is twice the 96 DPI of device-independent units. The 480×660 window renders at
        // 960×1320 pixels.
        var bmp = new System.Windows.Media.Imaging.RenderTargetBitmap(
            (int)win.Width * 2, (int)win.Height * 2, 192, 192,
            System.Windows.Media.PixelFormats.Pbgra32);
        bmp.Render(root);
        var enc = new System.Windows.Media.Imaging.PngBitmapEncoder();
        enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bmp));
        // File.Create overwrites any file already at that path.
        using var f = System.IO.File.Create(png);
        enc.Save(f);
        win.Close();
    }

    public static void Open(int listIndex, Action<int> added)
    {
        // Same single-instance rule as OpenForDock.
        _open?.Close();
        _open = new RemoteAddWindow(listIndex, added);
        _open.Closed += (_, _) => _open = null;
        _open.Show();
        _open.Activate();
    }

    RemoteAddWindow(int listIndex, Action<int> added, int dockSlot = -1)
    {
        _at = listIndex;
        _added = added;
        _dockSlot = dockSlot;

        Title = "퀵클릭 — " + (ForDock ? "하단바에 넣기" : "리모컨에 넣기");
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        Topmost = true;
        ShowInTaskbar = true; // reachable by Alt+Tab once in use
        Width = 480;
        Height = ForDock ? 660 : 580; // and more again for the ready picks along the top
        Background = Ui.Panel;
        BorderBrush = Ui.Track;
        BorderThickness = new Thickness(1);
        Ui.PlaceBottomRight(this);

        var header = new DockPanel { Margin = new Thickness(18, 14, 10, 6) };
        var close = Ui.CloseX(Close, 13, "닫기 (Esc)");
        DockPanel.SetDock(close, Dock.Right);
        header.Children.Add(close);
        header.Children.Add(new TextBlock
        {
            Text = ForDock ? "하단바에 넣기" : "리모컨에 넣기",
            FontFamily = Ui.Font,
            FontSize = 16,
            FontWeight = FontWeights.SemiBold,
            Foreground = Ui.Text,
            VerticalAlignment = VerticalAlignment.Center,
        });
        header.MouseLeftButtonDown += (_, e) =>
        {
            // DragMove throws if the left button is no longer down. That failure is ignored.
            if (e.ButtonState == MouseButtonState.Pressed)
                try { DragMove(); } catch { }
        };

        var tabs = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(14, 4, 14, 10),
        };
        tabs.Children.Add(Tab("바탕화면", ShowDesktop));
        tabs.Children.Add(Tab("프로그램", ShowPrograms));
        tabs.Children.Add(Tab("사이트", ShowSite));
        tabs.Children.Add(Tab("퀵클릭 기능", ShowFeatures));

        var shell = new DockPanel();
        DockPanel.SetDock(header, Dock.Top);
        DockPanel.SetDock(tabs, Dock.Top);
        shell.Children.Add(header);
        if (ForDock && Frequent() is { } frequent) // the remote keeps its own clean
        {
            DockPanel.SetDock(frequent, Dock.Top);
            shell.Children.Add(frequent);
        }
        shell.Children.Add(tabs);
        shell.Children.Add(_page);
        Content = shell;

        KeyDown += (_, e) => { if (e.Key == Key.Escape) Close(); };
        // Losing focus closes the picker, like a popup. _picking holds it open while a modal file
        // dialog has the focus. The IsVisible check skips windows that were never shown, such as
        // the one RenderDockPicker builds.
        Deactivated += (_, _) => { if (IsVisible && !_picking) Close(); };

        // Tab 0 is the desktop tab, matching the page shown next.
        Select(0);
        ShowDesktop(); // the most common thing, so not another click away
    }

    Border Tab(string text, Action show)
    {
        // Each tab's index is its position in _tabs, so Select(i) lines up with the order in which
        // the tabs are added.
        var i = _tabs.Count;
        var tab = new Border
        {
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(14, 7, 14, 8),
            Margin = new Thickness(0, 0, 6, 0),
            Cursor = Cursors.Hand,
            Child = Ui.Label(text, 13.5, Ui.Text),
        };
        tab.MouseLeftButtonUp += (_, _) => { Select(i); show(); };
        _tabs.Add(tab);
        return tab;
    }

    void Select(int i)
    {
        for (int k = 0; k < _tabs.Count; k++)
            _tabs[k].Background = k == i ? Hot : Box;
        // Switching tabs clears any message left from the page before.
        _error.Text = "";
    }

    void Add(IEnumerable<RemoteKey> keys)
    {
        // Only the first key that is not a live widget ("@" feature) goes into the slot. A null
        // Feature counts as allowed. If every key is a live widget, nothing is stored, but the
        // window still closes. _added is never called on this path.
        if (ForDock)
        {
            // A bar has one place per feature, so a pick replaces rather than appends.
            // Live widgets stay on the remote, not the bar.
            foreach (var k in keys)
                if (k.Feature?.StartsWith('@') != true)
                {
                    RemoteStore.SetDock(_dockSlot, k);
                    Log.Write("dock slot filled from the picker");
                    break;
                }
            Close();
            return;
        }

        // Keep the pick in the order it was asked for, rather than wherever that
        // happens to be empty.
        var at = Math.Min(_at, RemoteStore.Keys().Count);
        int first = -1;
        foreach (var k in keys)
            if (!RemoteStore.Contains(k))
            {
                var to = RemoteStore.Insert(at, k);
                if (first < 0) first = to;
                at = to + 1;
            }
        // first is the index of the first key actually inserted. The callback gets the page that
        // shows it.
        if (first >= 0) _added(RemoteWindow.PageOf(first));
        Close();
    }

    /// <summary>
    /// A few widget shortcuts for this PC, taken from recent use. Nothing to type,
    /// nothing to configure — put ValroNor in the remote and these are already there.
    /// Returns null when there is nothing worth showing yet.
    /// </summary>
    FrameworkElement? Frequent()
    {
        // Up to 8 programs, which fill two rows of the four-column grid.
        var top = FrequentPrograms.Find(8);
        if (top.Count == 0) return null;

        var panel = new StackPanel { Margin = new Thickness(16, 2, 16, 8) };
        panel.Children.Add(new TextBlock
        {
            Text = "이 PC에서 자주 쓰는 프로그램",
            FontFamily = Ui.Font,
            FontSize = 12.5,
            Foreground = Ui.Dim,
            Margin = new Thickness(4, 0, 0, 6),
        });

        var row = new System.Windows.Controls.Primitives.UniformGrid { Columns = 4 };
        // Matched by name. Empty slots are skipped, and a null name becomes "".
        var chosen = RemoteStore.Dock().Where(d => d != null).Select(d => d!.Name ?? "").ToHashSet();

        foreach (var (name, path) in top)
        {
            var already = chosen.Contains(name);
            var stack = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
            var glyph = new Image
            {
                Width = 36, Height = 36,
                Source = ShellIcon.For(path),
                Margin = new Thickness(0, 2, 0, 6),
                Opacity = already ? 0.45 : 1,
            };
            stack.Children.Add(glyph);
            stack.Children.Add(new TextBlock
            {
                Text = already ? name + " ✓" : name,
                FontFamily = Ui.Font,
                FontSize = 12,
                Foreground = already ? Ui.Dim : Ui.Text,
                TextAlignment = TextAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                MaxWidth = 96,
            });

            var cell = new Border
            {
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(4, 8, 4, 8),
                Margin = new Thickness(2),
                Background = Brushes.Transparent,
                Cursor = Cursors.Hand,
                Child = stack,
                ToolTip = name,
            };
            cell.MouseEnter += (_, _) => cell.Background = Hot;
            cell.MouseLeave += (_, _) => cell.Background = Brushes.Transparent;
            cell.MouseLeftButtonUp += (_, _) =>
            {
                // A program already on the bar can still be picked. On the bar, Add replaces the
                // slot.
                var k = RemoteStore.FromDropped(path);
                if (k != null) Add([k]);
                else _error.Text = "넣지 못했습니다.";
            };
            row.Children.Add(cell);
        }

        panel.Children.Add(row);
        panel.Children.Add(new Border
        {
            Height = 1, Background = Ui.Track, Margin = new Thickness(0, 10, 0, 0),
        });
        return panel;
    }

    // Each pick leads with its real icon, the way the bookmarks page does. They are
    // resolved one at a time on an idle pump rather than all up front: a Start Menu
    // folder plus the desktop again runs to a couple hundred shortcuts, and resolving
    // them in a block is what stalls the thread.
    FrameworkElement ClickList(IEnumerable<(string name, string path)> items, string empty)
    {
        var shell = new StackPanel { Margin = new Thickness(16, 0, 16, 12) };

        // Each row's icon is filled in later by the pump below.
        var pending = new List<(Image img, string path)>();
        foreach (var (name, path) in items)
        {
            var icon = new Image { Width = 24, Height = 24, Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center };
            pending.Add((icon, path));

            var row = new DockPanel();
            DockPanel.SetDock(icon, Dock.Left);
            row.Children.Add(icon);
            row.Children.Add(new TextBlock
            {
                Text = name, FontFamily = Ui.Font, FontSize = 13.5, Foreground = Ui.Text,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
            });

            var label = new Border
            {
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(8, 6, 8, 6),
                Margin = new Thickness(0, 0, 0, 2),
                Background = Brushes.Transparent,
                Cursor = Cursors.Hand,
                Child = row,
            };
            label.MouseEnter += (_, _) => label.Background = Hot;
            label.MouseLeave += (_, _) => label.Background = Brushes.Transparent;
            label.MouseLeftButtonUp += (_, _) =>
            {
                var k = RemoteStore.FromDropped(path);
                if (k != null) Add([k]);
                else _error.Text = "넣지 못했습니다.";
            };
            shell.Children.Add(label);
        }

        if (pending.Count == 0)
            shell.Children.Add(new TextBlock
            {
                Text = empty,
                FontFamily = Ui.Font,
                FontSize = 13,
                Foreground = Ui.Dim,
                Margin = new Thickness(4, 10, 4, 0),
            });

        // There is only one _error, and an element can have only one parent. Every page build
        // takes it from the page before and puts it on its own.
        Detach(_error);
        shell.Children.Add(_error);

        var scroll = new ScrollViewer { Content = shell, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

        // One pump for all of it. DispatcherPriority.Background, never SystemIdle —
        // the first idle tick fires the instant a window opens, which reads as the
        // page not being there until it is fetching every icon on the machine.
        var at = 0;
        // IconBudget icons per tick. About 200 shortcuts take 25 ticks.
        var timer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(1) };
        void Pump(object? _, EventArgs _2)
        {
            for (int n = 0; n < IconBudget && at < pending.Count; n++, at++)
                pending[at].img.Source = ShellIcon.For(pending[at].path);
            // This pump stops only when every icon is set. An empty list stops on the first tick.
            if (at >= pending.Count) timer.Stop();
        }
        timer.Tick += Pump;
        timer.Start();
        return scroll;
    }

    // What might be put in is read when this page opens, not when the window does.
    // Someone who adds a file this afternoon and comes straight here would otherwise
    // be shown the old list, and blame us for it being wrong.
    void ShowDesktop()
    {
        // A bar slot takes one thing, so the desktop is shown as a click list instead of the
        // checkbox import.
        if (ForDock) { _page.Content = ClickList(DesktopItems.Find(), "바탕화면에 넣을 것이 없어요."); return; }

        var page = new DockPanel();

        // Browser bookmarks are not on the desktop, so the desktop list cannot show them.
        // Offer to bring them over on their own.
        var have = ValroNor.BrowserBookmarks.Available();
        if (have.Count > 0 && !ForDock) // the catalogue has nothing to go on a bar
        {
            var from = new DockPanel { Margin = new Thickness(16, 0, 16, 8) };
            var go = Ui.Button("즐겨찾기 가져오기", accent: false);
            go.Margin = new Thickness(8, 0, 0, 0);
            go.Click += (_, _) => { _picking = true; Close(); RemoteImport.OpenBookmarks(null); };
            DockPanel.SetDock(go, Dock.Right);
            from.Children.Add(go);
            from.Children.Add(new TextBlock
            {
                Text = string.Join("·", have.Select(b => b.Name)) + " 즐겨찾기도 가져올 수 있어요",
                FontFamily = Ui.Font,
                FontSize = 12.5,
                Foreground = Ui.Dim,
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
            });
            DockPanel.SetDock(from, Dock.Top);
            page.Children.Add(from);
        }

        var excludeHint = new TextBlock
        {
            Text = "빼고 싶은 것만 체크를 풀어 주세요. 바탕화면 아이콘은 그대로 둬요.",
            FontFamily = Ui.Font,
            FontSize = 12,
            Foreground = Ui.Dim,
            Margin = new Thickness(20, 0, 16, 6),
            TextWrapping = TextWrapping.Wrap,
        };
        DockPanel.SetDock(excludeHint, Dock.Top);
        page.Children.Add(excludeHint);

        page.Children.Add(ImportList.Build(
            ImportList.DesktopEntries(),
            "넣기",
            picked =>
            {
                // The flag is set before the picked keys are added.
                RemoteStore.DesktopImported = true;
                // Make may give null. Those entries are dropped here.
                Add(picked.Select(p => p.Make()).Cast<RemoteKey>().Where(k => k != null));
            },
            empty: "바탕화면에 넣을 것이 없어요."));

        _page.Content = page;
    }

    // Every level of folders, so everything an installer has put in place comes
    // back too — most of them nested deeper than the root.
    internal static IEnumerable<string> Shortcuts(string dir)
    {
        // ToList runs inside the try. The enumeration is lazy, so an error partway through a
        // folder would otherwise escape after this method has returned. A missing folder, an empty
        // path or any failure gives an empty list.
        if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
            return Array.Empty<string>();
        try
        {
            return Directory.EnumerateFiles(dir, "*.lnk",
                new EnumerationOptions
                {
                    RecurseSubdirectories = true,
                    AttributesToSkip = FileAttributes.Hidden | FileAttributes.System,
                    IgnoreInaccessible = true,
                }).ToList();
        }
        catch { return Array.Empty<string>(); }
    }

    /// <summary>Start Menu shortcuts: every installed program, already named sensibly.</summary>
    internal static List<(string name, string path)> StartMenu()
    {
        // Duplicates are dropped by name, ignoring case, and the first one wins. The current
        // user's Programs folder is read before the common one, so the user's own shortcut is the
        // one kept.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        return Shortcuts(Environment.GetFolderPath(Environment.SpecialFolder.Programs))             // current user
            .Concat(Shortcuts(Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms))) // everyone
            .Select(f => (name: Path.GetFileNameWithoutExtension(f), path: f))
            // Uninstallers and website shortcuts are in there too.
            .Where(x => !x.name.Contains("uninstall", StringComparison.OrdinalIgnoreCase)
                     && !x.name.Contains("제거") && !x.name.Contains("언인스톨"))
            .Where(x => seen.Add(x.name)) // same program under two folders once
            .OrderBy(x => x.name, StringComparer.CurrentCulture)
            .ToList();
    }

    void ShowPrograms()
    {
        var items = StartMenu();

        // The remote already being it is the thing worth showing — everything else
        // is choice, this is reassurance. Read when the page opens, not when the
        // window did: anyone who has changed the remote since would otherwise still
        // be shown the old ticks.
        var have = (ForDock
            ? RemoteStore.Dock().Where(k => k != null).Select(k => k!)
            : RemoteStore.Keys())
            .Where(k => k.Path != null).Select(k => k.Name ?? "").ToHashSet();

        var search = new TextBox
        {
            FontFamily = Ui.Font, FontSize = 14, Padding = new Thickness(8, 6, 8, 6),
            Margin = new Thickness(16, 0, 16, 8),
            Background = Box, Foreground = Ui.Text, CaretBrush = Ui.Text, BorderBrush = Ui.Track,
            ToolTip = "이름으로 찾기",
        };

        var list = new StackPanel { Margin = new Thickness(16, 0, 16, 12) };
        var pending = new List<(Image img, string path)>();

        foreach (var (name, path) in items)
        {
            // A program counts as already in when a key with a Path has the same name. Site keys
            // have no Path, so they never match. Rows marked done can still be clicked.
            var done = have.Contains(name);
            // Filled in a little later. The fixed size in the meantime keeps each row the
            // same size, so the list settles once instead of growing under the cursor.
            var icon = new Image { Width = 24, Height = 24, Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center };
            pending.Add((icon, path));

            var columns = new DockPanel();
            DockPanel.SetDock(icon, Dock.Left);
            columns.Children.Add(icon);
            if (done)
            {
                var tick = Ui.Label("✓", 13, Ui.Dim);
                DockPanel.SetDock(tick, Dock.Right);
                columns.Children.Add(tick);
            }
            columns.Children.Add(new TextBlock
            {
                Text = name, FontFamily = Ui.Font, FontSize = 13.5,
                Foreground = done ? Ui.Dim : Ui.Text,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
            });

            // One click puts it in. No second step, no drag needed for all of this.
            var row = new Border
            {
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(8, 6, 8, 6),
                Margin = new Thickness(0, 0, 0, 2),
                Background = Brushes.Transparent,
                Cursor = Cursors.Hand,
                Child = columns,
                Tag = name,
                ToolTip = done ? "이미 들어 있어요" : null,
            };
            row.MouseEnter += (_, _) => row.Background = Hot;
            row.MouseLeave += (_, _) => row.Background = Brushes.Transparent;
            row.MouseLeftButtonUp += (_, _) =>
            {
                var k = RemoteStore.FromDropped(path);
                if (k == null) { _error.Text = "넣지 못했습니다."; return; }
                Add([k]);
            };
            list.Children.Add(row);
        }

        var pickFile = Ui.Button("다른 파일 찾아보기…", accent: false);
        pickFile.Margin = new Thickness(0, 12, 0, 0);
        pickFile.HorizontalAlignment = HorizontalAlignment.Left;
        pickFile.Click += (_, _) => PickFile();
        list.Children.Add(pickFile);

        Detach(_error);
        list.Children.Add(_error);

        search.TextChanged += (_, _) =>
        {
            var term = search.Text.Trim();
            // Only the program rows are Borders with a Tag. The file button and _error stay
            // visible whatever is typed. An empty or blank term shows every row.
            foreach (var b in list.Children.OfType<Border>())
                b.Visibility = term.Length == 0 || b.Tag is string s &&
                    s.Contains(term, StringComparison.CurrentCultureIgnoreCase)
                        ? Visibility.Visible : Visibility.Collapsed;
        };

        var page = new DockPanel();
        DockPanel.SetDock(search, Dock.Top);
        page.Children.Add(search);
        page.Children.Add(new ScrollViewer { Content = list, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });

        _page.Content = page;
        search.Focus();

        // Resolved after the page is up, a little at a time, in the background, and
        // no further once another page has taken its place.
        var at = 0;
        var timer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(1) };
        void Pump(object? _, EventArgs _2)
        {
            for (int n = 0; n < IconBudget && at < pending.Count; n++, at++)
                pending[at].img.Source = ShellIcon.For(pending[at].path);
            // Once a later page replaces this one, the leftover rows no longer matter, so the pump
            // stops. An empty list stops on the first tick.
            if (at >= pending.Count || _page.Content != page) timer.Stop();
        }
        timer.Tick += Pump;
        timer.Start();
    }

    static void Detach(FrameworkElement e)
    {
        // Only Panel parents are handled. Every page here hosts _error in a StackPanel, so this is
        // enough.
        if (e.Parent is Panel p) p.Children.Remove(e);
    }

    void PickFile()
    {
        // Set before the dialog opens. The modal dialog deactivates this window, and without this
        // flag the picker would close under it.
        _picking = true;
        var dlg = new OpenFileDialog
        {
            Title = "리모컨에 넣을 프로그램이나 파일",
            Filter = "프로그램·바로가기|*.exe;*.lnk|모든 파일|*.*",
            DereferenceLinks = false,
        };
        var picked = dlg.ShowDialog(this) == true;
        _picking = false;
        if (!picked) return;
        var k = RemoteStore.FromDropped(dlg.FileName);
        if (k == null) { _error.Text = "넣지 못했습니다."; return; }
        Add([k]);
    }

    static TextBox Field(string hint) => new()
    {
        FontFamily = Ui.Font,
        FontSize = 14,
        Padding = new Thickness(8, 6, 8, 6),
        Margin = new Thickness(0, 6, 0, 14),
        Background = Box,
        Foreground = Ui.Text,
        CaretBrush = Ui.Text,
        BorderBrush = Ui.Track,
        ToolTip = hint,
    };

    void ShowSite()
    {
        // url and name are read only when Submit runs.
        var url = Field("예: naver.com");
        var name = Field("예: 네이버");

        var page = new StackPanel { Margin = new Thickness(20, 6, 20, 16) };
        page.Children.Add(Ui.Label("주소", 13, Ui.Dim));
        page.Children.Add(url);
        page.Children.Add(Ui.Label("이름 (안 써도 돼요)", 13, Ui.Dim));
        page.Children.Add(name);
        Detach(_error);
        page.Children.Add(_error);

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 14, 0, 0),
        };
        var go = Ui.Button("넣기", accent: true);
        go.Margin = new Thickness(0);
        void Submit()
        {
            var addr = RemoteStore.NormaliseUrl(url.Text);
            if (addr == null) { _error.Text = "주소를 확인해 주세요 (예: naver.com)"; return; }
            // The duplicate check is for the remote only. On the bar, the slot is simply replaced.
            if (!ForDock && RemoteStore.Contains(new RemoteKey(null, addr, null))) { _error.Text = "이미 들어 있어요."; return; }
            // A blank name is stored as null, not as an empty string.
            Add([new RemoteKey(null, addr, string.IsNullOrWhiteSpace(name.Text) ? null : name.Text.Trim())]);
        }
        go.Click += (_, _) => Submit();
        url.KeyDown += (_, e) => { if (e.Key == Key.Enter) Submit(); };
        name.KeyDown += (_, e) => { if (e.Key == Key.Enter) Submit(); };
        buttons.Children.Add(go);

        if (ValroNor.BrowserBookmarks.Available().Count > 0 && !ForDock)
        {
            var fromFav = Ui.Button("즐겨찾기 가져오기…", accent: false);
            fromFav.Margin = new Thickness(8, 0, 0, 0);
            fromFav.Click += (_, _) => { _picking = true; Close(); RemoteImport.OpenBookmarks(null); };
            buttons.Children.Add(fromFav);
        }
        page.Children.Add(buttons);
        page.Children.Add(new TextBlock
        {
            Text = "브라우저 주소창의 주소나 바탕화면 아이콘을 리모컨에 끌어다 놓아도 들어가요.\n누르면 기본 브라우저로 열려요.",
            FontFamily = Ui.Font,
            FontSize = 12,
            Foreground = Ui.Dim,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 22, 0, 0),
            LineHeight = 19,
        });

        _page.Content = page;
        url.Focus();
    }

    void ShowFeatures()
    {
        var page = new StackPanel { Margin = new Thickness(16, 0, 16, 16) };
        page.Children.Add(new TextBlock
        {
            Text = "빼 두었던 기능을 다시 넣을 수 있어요. ✓ 표시는 이미 들어 있는 것.",
            FontFamily = Ui.Font, FontSize = 12, Foreground = Ui.Dim,
            Margin = new Thickness(4, 0, 0, 4), TextWrapping = TextWrapping.Wrap,
        });

        foreach (var (set, items) in RemoteItems.Catalogue())
        {
            page.Children.Add(new TextBlock
            {
                Text = RemoteItems.SetNames[set], FontFamily = Ui.Font, FontSize = 12.5,
                Foreground = Ui.Dim, Margin = new Thickness(4, 10, 0, 6),
            });
            // Each live widget is inserted at index 0, so "@copied" ends up ahead of "@clock". A
            // widget is shown only when RemoteItems.Live returns something for it.
            var wrap = new WrapPanel();
            // Only the ones that work yet.
            var ids = items.Where(i => !i.Soon).Select(i => (id: i.Id, label: i.Label, glyph: i.Glyph)).ToList();

            // The live widgets lead the first set on the remote, and the dictionaries
            // lead the second when they are not already in it.
            if (set == 0 && !ForDock)
                foreach (var id in new[] { RemoteItems.ClockKey, RemoteItems.CopiedKey })
                    if (RemoteItems.Live(id) is { } live)
                        ids.Insert(0, (id, live.Label, live.Glyph));
            // Going through the dictionaries in reverse while inserting at 0 leaves them at the
            // front in their original order. A dictionary already in the set is not added a second
            // time.
            if (set == 1)
                foreach (var dict in RemoteItems.Dictionaries.Reverse())
                    if (RemoteItems.Get(dict) is { } item && ids.All(c => c.id != dict))
                        ids.Insert(0, (item.Id, item.Label, item.Glyph));

            foreach (var (id, label, glyph) in ids)
            {
                // On the bar, "already there" means some slot holds this feature. On the remote,
                // it means the store contains it.
                var has = ForDock
                    ? RemoteStore.Dock().Any(d => d?.Feature == id)
                    : RemoteStore.Contains(new RemoteKey(id, null, null));
                var stack = new StackPanel { Orientation = Orientation.Horizontal };
                stack.Children.Add(new TextBlock
                {
                    Text = glyph, FontFamily = IconFont, FontSize = 15,
                    Foreground = has ? Ui.Dim : Ui.Text, Margin = new Thickness(0, 0, 8, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                });
                stack.Children.Add(Ui.Label(has ? label + "  ✓" : label, 13, has ? Ui.Dim : Ui.Text));

                var chip = new Border
                {
                    CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(10, 7, 12, 7),
                    Margin = new Thickness(0, 0, 6, 6),
                    Background = Box,
                    Cursor = has ? Cursors.Arrow : Cursors.Hand,
                    Child = stack,
                    ToolTip = has ? "이미 들어 있어요" : null,
                };
                // Chips already present get no hover or click handlers, so they cannot be added
                // twice.
                if (!has)
                {
                    chip.MouseEnter += (_, _) => chip.Background = Hot;
                    chip.MouseLeave += (_, _) => chip.Background = Box;
                    chip.MouseLeftButtonUp += (_, _) => Add([new RemoteKey(id)]);
                }
                wrap.Children.Add(chip);
            }
            page.Children.Add(wrap);
        }
        _page.Content = new ScrollViewer { Content = page, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }

}
