using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace ValroNor;

// A memo is an ordinary .txt on disk, so opening the folder reads every note back
// and nothing here keeps a copy of its own. What the app draws is the sticky itself — pale
// paper with a darker strip to grab it by; clicking outside does not dismiss it (a note that
// disappeared when you clicked elsewhere would not be a note), and writing is saved as you
// go rather than waiting to be told to.
internal sealed class MemoWindow : Window
{
    /// <summary>
    /// This is static and writable; Test points it at another folder.
    /// </summary>
    internal static string Dir = Path.Combine(AppData.Dir, "memos");
    private readonly string _path;
    private readonly TextBox _box;
    private readonly DispatcherTimer _save;
    private readonly Border _pin;
    private bool _gone;

    /// <summary>
    /// Every shown note is listed here until its Closed handler removes it.
    /// </summary>
    private static readonly List<MemoWindow> _open = new();
    private static readonly Brush Paper = Ui.Frozen(Color.FromRgb(255, 244, 163));
    private static readonly Brush Bar = Ui.Frozen(Color.FromRgb(247, 226, 122));
    private static readonly Brush Ink = Ui.Frozen(Color.FromRgb(43, 38, 16));
    private static readonly Brush Soft = Ui.Frozen(Color.FromRgb(122, 106, 32));
    private static readonly Brush HoverBrush = Ui.Frozen(Color.FromArgb(48, 0, 0, 0));
    private static readonly FontFamily IconFont = new("Segoe Fluent Icons, Segoe MDL2 Assets");

    public static void Open()
    {
        try
        {
            // When notes are already open, they are only brought forward; the folder is not read
            // again.
            if (_open.Count > 0) { foreach (var w in _open.ToArray()) { w.Show(); w.Activate(); } return; }
            Directory.CreateDirectory(Dir);
            // File names are timestamps in yyyyMMdd-HHmmss-fff form, so an ordinal sort orders
            // notes by creation time.
            var files = Directory.GetFiles(Dir, "*.txt").OrderBy(f => f, StringComparer.Ordinal).ToArray();
            // An empty folder opens one blank note instead of nothing.
            if (files.Length == 0) { New(); return; }
            int i = 0;
            foreach (var f in files) Show(new MemoWindow(f, File.ReadAllText(f)), i++);
            Log.Write($"memo: opened {files.Length}");
        }
        catch (Exception ex) { Log.Write("memo open failed: " + ex.GetType().Name); }
    }

    private static void New()
    {
        Directory.CreateDirectory(Dir);
        // The name comes from local time to the millisecond. A new note takes the next cascade
        // slot after those already open.
        Show(new MemoWindow(Path.Combine(Dir, DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + ".txt"), ""), _open.Count);
        Log.Write("memo: new");
    }

    // The first one sits in the bottom-right corner; later ones step up and left so a
    // newcomer never hides the ones already there.
    private static void Show(MemoWindow w, int index)
    {
        var work = SystemParameters.WorkArea;
        // The cascade repeats every 8 notes. For example, index 9 gives n = 1, which is 28 px up
        // and left of the corner note.
        int n = index % 8;
        w.Left = work.Right - w.Width - 24 - n * 28;
        w.Top = work.Bottom - w.Height - 24 - n * 28;
        _open.Add(w);
        w.Show();
        w.Activate();
        // Focus and a caret at the end let typing continue an existing note straight away.
        w._box.Focus();
        w._box.CaretIndex = w._box.Text.Length;
    }

    private MemoWindow(string path, string text)
    {
        _path = path;
        Title = "메모";
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.CanResizeWithGrip;
        ShowInTaskbar = true;
        Width = 280;
        Height = 260;
        MinWidth = 180;
        MinHeight = 140;
        Background = Paper;
        BorderBrush = Bar;
        BorderThickness = new Thickness(1);

        // The darker strip across the top doubles as the grip to move the note by; its
        // buttons sit inside it so they are easy to point at and never ambiguous with text.
        var bar = new DockPanel { Height = 34, Background = Bar };
        var close = Tool("\uE711", "닫기 (내용은 저장돼요)", () => Close());
        var trash = Tool("\uE74D", "메모 지우기 (memos\\trash 폴더로 옮겨요)", Delete);
        _pin = Tool("\uE718", "항상 위에 두기", TogglePin);
        var fresh = Tool("\uE710", "새 메모", New);
        // Right-docked children stack inward in the order added, so close sits at the edge, then
        // trash, then pin.
        foreach (var b in new[] { close, trash, _pin }) { DockPanel.SetDock(b, Dock.Right); bar.Children.Add(b); }
        DockPanel.SetDock(fresh, Dock.Left);
        bar.Children.Add(fresh);
        // The last child fills the remaining space, which makes the empty part of the strip
        // draggable.
        bar.Children.Add(new Border { Background = Brushes.Transparent });   // the rest is the grip
        // DragMove throws unless the left button is down; that case is swallowed.
        bar.MouseLeftButtonDown += (_, e) => { if (e.ButtonState == MouseButtonState.Pressed) { try { DragMove(); } catch { } } };

        _box = new TextBox
        {
            Text = text,
            AcceptsReturn = true,
            AcceptsTab = true,
            TextWrapping = TextWrapping.Wrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            BorderThickness = new Thickness(0),
            Background = Paper,
            Foreground = Ink,
            CaretBrush = Ink,
            FontFamily = new FontFamily("Malgun Gothic, Segoe UI"),
            FontSize = 15,
            Padding = new Thickness(12, 10, 12, 10),
        };

        var root = new DockPanel();
        DockPanel.SetDock(bar, Dock.Top);
        root.Children.Add(bar);
        root.Children.Add(_box);
        Content = root;

        // Written a moment after the last keystroke, and once more when the window goes —
        // closing does not lose the tail of what was just typed.
        _save = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(600) };
        // The timer is one-shot: it stops itself before saving.
        _save.Tick += (_, _) => { _save.Stop(); Save(); };
        // Every change restarts the timer, so a save happens only 600 ms after the last keystroke.
        _box.TextChanged += (_, _) => { _save.Stop(); _save.Start(); };
        Closed += (_, _) =>
        {
            _save.Stop();
            // _gone is set by Delete so that closing does not write the file back. Closing an
            // emptied note sends its file to trash.
            if (!_gone) { if (_box.Text.Length == 0) MoveToTrash(); else Save(); }
            _open.Remove(this);
        };
    }

    // A flat button that shows a hand and fills when the pointer is over it.
    private Border Tool(string glyph, string tip, Action click)
    {
        var b = new Border
        {
            Width = 34, Height = 34, Background = Brushes.Transparent,
            Cursor = Cursors.Hand, ToolTip = tip,
            Child = new TextBlock { Text = glyph, FontFamily = IconFont, FontSize = 12,
                Foreground = Soft, HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center },
        };
        b.MouseEnter += (_, _) => b.Background = HoverBrush;
        // While pinned, the pin button keeps its fill after the pointer leaves.
        b.MouseLeave += (_, _) => b.Background = Topmost && b == _pin ? HoverBrush : Brushes.Transparent;
        // Marking the event handled keeps the strip's DragMove from also firing on a button click.
        b.MouseLeftButtonDown += (_, e) => { e.Handled = true; click(); };
        return b;
    }

    private void TogglePin()
    {
        Topmost = !Topmost;
        _pin.Background = Topmost ? HoverBrush : Brushes.Transparent;
        _pin.ToolTip = Topmost ? "항상 위 끄기" : "항상 위에 두기";
    }

    // A note with nothing in it is not kept — it is what a stray "새 메모" leaves behind —
    // but one that once had text keeps its file.
    private void Save()
    {
        if (_gone) return;
        try
        {
            Directory.CreateDirectory(Dir);
            // A note that never had text creates no file. A note that was emptied overwrites its
            // existing file with empty text.
            if (_box.Text.Length == 0 && !File.Exists(_path)) return;
            var tmp = _path + ".tmp";
            // Writing to a temp file and then replacing the note means a failed write never leaves
            // a half-written note.
            File.WriteAllText(tmp, _box.Text);
            File.Move(tmp, _path, overwrite: true);
        }
        catch (Exception ex) { Log.Write("memo save failed: " + ex.GetType().Name); }
    }

    private static string TrashDir => Path.Combine(Dir, "trash");

    private void Delete()
    {
        _save.Stop();
        Save();          // the file must exist before it can be moved aside
        MoveToTrash();
        // This is set only after the move and before Close, so the Closed handler neither saves
        // nor trashes again.
        _gone = true;
        Log.Write("memo: moved to trash");
        Close();
    }

    private void MoveToTrash()
    {
        try
        {
            if (!File.Exists(_path)) return;
            Directory.CreateDirectory(TrashDir);
            var dest = Path.Combine(TrashDir, Path.GetFileName(_path));
            // On a name clash in trash, a time-of-day suffix keeps the earlier copy.
            if (File.Exists(dest)) dest = Path.Combine(TrashDir, Path.GetFileNameWithoutExtension(_path)
                + "-" + DateTime.Now.ToString("HHmmssfff") + ".txt");
            File.Move(_path, dest);
        }
        catch (Exception ex) { Log.Write("memo trash failed: " + ex.GetType().Name); }
    }

    // A memo is a file, so "written" is checked by reading the folder back.
    internal static int Test(string folder)
    {
        // Redirecting Dir makes every file operation below use the test folder.
        Dir = folder; int bad = 0;
        // Explicit shutdown keeps the app alive while the test closes its own windows.
        var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        app.Dispatcher.BeginInvoke(new Action(async () =>
        {
            void Check(string name, bool ok) { Log.Write("test-memo " + (ok ? "ok  " : "FAIL") + " " + name); if (!ok) bad++; }
            try
            {
                Open();
                Check("a new memo opens", _open.Count == 1);
                var w = _open[0];
                w._box.Text = "시험 메모";
                // Waiting 900 ms outlasts the 600 ms save delay.
                await Task.Delay(900);
                Check("saved after typing", File.Exists(w._path) && File.ReadAllText(w._path) == "시험 메모" && !File.Exists(w._path + ".tmp"));

                w.Close();
                Check("kept after closing", File.Exists(w._path));
                Open();
                Check("opens again with its text", _open.Count == 1 && _open[0]._box.Text == "시험 메모");

                var path = _open[0]._path;
                _open[0].Delete();
                Check("delete moves it to trash", !File.Exists(path) && File.Exists(Path.Combine(folder, "trash", Path.GetFileName(path))));

                New();
                _open[0].Close();
                // GetFiles looks only at the top level, so the trash subfolder is not counted.
                Check("an empty memo leaves no file", Directory.GetFiles(folder, "*.txt").Length == 0);
            }
            catch (Exception ex) { Log.Write("test-memo failed: " + ex.GetType().Name + " " + ex.Message); bad++; }
            Log.Write($"test-memo done: {bad} failed");
            app.Shutdown();
        }));
        app.Run();
        // The return value is the number of failed checks; zero means all passed.
        return bad;
    }
}
