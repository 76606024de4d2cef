using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ValroNor;

/// <summary>
/// "글자수 세기": the counts of a text (the clipboard, which can be edited here) or of each
/// document. A file with no letters to count says why, and a scan or a picture can be counted
/// after reading its letters with OCR.
/// </summary>
internal sealed class CountWindow : ToolWindow
{
    private static CountWindow? _open;

    private readonly string[] _files;
    // Closing the window stops an OCR run that is still going.
    private readonly CancellationTokenSource _cts = new();
    private bool _ocrDone;

    public static void OpenText(string text)
    {
        // Only one count window is kept; opening another replaces it.
        _open?.Close();
        _open = new CountWindow(Array.Empty<string>(), 440, 430);
        _open.ShowText(text);
        _open.ShowOnce();
    }

    public static void OpenFiles(string[] files)
    {
        _open?.Close();
        var w = _open = new CountWindow(files, 520, 480);
        w.Body.Content = Ui.Label("세는 중…", 13, Ui.Dim);
        // Reading a long hwp or PDF takes a while, so it runs off the UI thread once the window
        // is up. Read catches its own errors.
        w.Loaded += async (_, _) =>
        {
            var rows = await Task.Run(() => files.Select(f =>
            {
                var (counts, why) = Read(f);
                return (f, counts, why);
            }).ToList());
            w.ShowFiles(rows);
        };
        w.ShowOnce();
    }

    private CountWindow(string[] files, double width, double height) : base("글자수 세기", width, height)
    {
        _files = files;
        Closed += (_, _) =>
        {
            if (_open == this) _open = null;
            _cts.Cancel();
        };
    }

    /// <summary>
    /// Counts one file: text files and documents through DocText. A picture or a PDF without a
    /// text layer has nothing to count, and the message says so.
    /// </summary>
    public static (Counts? Counts, string? Why) Read(string path)
    {
        try
        {
            if (Photos.IsPicture(path)) return (null, "사진이라 셀 글자가 없어요.");
            var text = DocText.Read(path);
            if (Path.GetExtension(path).Equals(".pdf", StringComparison.OrdinalIgnoreCase) && text.Trim().Length == 0)
                return (null, "글자가 없는 PDF예요. 스캔한 문서인 것 같아요.");
            return (TextCount.Count(text), null);
        }
        catch (UserMessageException e) { return (null, e.Message); }
        catch (Exception e)
        {
            Log.Write("count read failed: " + e.GetType().Name);
            return (null, "파일을 읽지 못했어요.");
        }
    }

    /// <summary>
    /// Counts every file in the given order; a file Read cannot count but OCR can read is counted
    /// from the letters OCR finds, with the note "OCR". A file still not counted carries why in
    /// the note.
    /// </summary>
    public static async Task<List<(string File, Counts? Counts, string? Note)>> CountWithOcrAsync(string[] files,
        CancellationToken ct = default)
    {
        var rows = new List<(string File, Counts? Counts, string? Note)>();
        foreach (var file in files)
        {
            ct.ThrowIfCancellationRequested();
            var (counts, why) = await Task.Run(() => Read(file), ct);
            if (counts != null || !Ocr.CanRead(file))
            {
                rows.Add((file, counts, why));
                continue;
            }
            try
            {
                var text = await Ocr.ReadAsync(file, null, ct);
                rows.Add(text.Trim().Length == 0
                    ? (file, null, "읽을 글자를 찾지 못했어요.")
                    : (file, TextCount.Count(text), "OCR"));
            }
            catch (UserMessageException e) { rows.Add((file, null, e.Message)); }
            catch (OperationCanceledException) { throw; }
            catch (Exception e)
            {
                Log.Write("count ocr failed: " + e.GetType().Name);
                rows.Add((file, null, "글자를 읽지 못했어요."));
            }
        }
        Log.Write($"count ocr: {rows.Count(r => r.Note == "OCR")}/{files.Length} files read by OCR");
        return rows;
    }

    /// <summary>The window drawn to a PNG without showing it, for the tests' pictures.</summary>
    public static void RenderTo(string? text, string[]? files, string png)
    {
        var w = files == null ? new CountWindow(Array.Empty<string>(), 440, 430) : new CountWindow(files, 520, 480);
        if (files == null) w.ShowText(text ?? "");
        else w.ShowFiles(files.Select(f =>
        {
            var (counts, why) = Read(f);
            return (f, counts, why);
        }).ToList());

        // A WPF element has only one parent, so the content leaves the window for a host that
        // carries the window's background and border.
        var root = (FrameworkElement)w.Content;
        w.Content = null;
        var host = new Border { Background = w.Background, BorderBrush = w.BorderBrush, BorderThickness = w.BorderThickness, Child = root };
        // The host is in no shown tree, so layout is run by hand at the window's size.
        host.Measure(new Size(w.Width, w.Height));
        host.Arrange(new Rect(0, 0, w.Width, w.Height));
        host.UpdateLayout();

        var bitmap = new RenderTargetBitmap((int)w.Width, (int)w.Height, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(host);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using (var stream = File.Create(png)) encoder.Save(stream);
        w.Close();
    }

    /// <summary>The text in an editable box, counted again on every change.</summary>
    private void ShowText(string text)
    {
        var box = Field(text);
        box.FontSize = 13.5;
        box.AcceptsReturn = true;
        box.AcceptsTab = true;
        box.TextWrapping = TextWrapping.Wrap;
        box.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        box.Height = 150;

        var numbers = new ContentControl();
        void Recount() => numbers.Content = Numbers(TextCount.Count(box.Text), 26);
        box.TextChanged += (_, _) => Recount();
        Recount();

        var panel = new StackPanel();
        panel.Children.Add(Ui.Label("복사한 글을 세었어요. 고치거나 붙여 넣으면 다시 세어요.", 12.5, Ui.Dim));
        panel.Children.Add(box);
        panel.Children.Add(numbers);
        Body.Content = panel;
    }

    /// <summary>One block per file: the counts, or why there are none.</summary>
    private void ShowFiles(List<(string File, Counts? Counts, string? Note)> rows)
    {
        var list = new StackPanel();
        foreach (var (file, counts, note) in rows)
        {
            var name = Ui.Label(Path.GetFileName(file), 13.5, Ui.Text);
            name.FontWeight = FontWeights.SemiBold;
            var block = new StackPanel { Margin = new Thickness(0, 0, 0, 14) };
            block.Children.Add(name);
            if (counts != null)
            {
                block.Children.Add(Numbers(counts, 20));
                if (note == "OCR") block.Children.Add(Ui.Label("글자 읽기(OCR)로 센 수라 조금 틀릴 수 있어요.", 12, Ui.Dim));
            }
            else block.Children.Add(Ui.Label(note ?? "", 13, Warn));
            list.Children.Add(block);
        }
        Log.Write($"count: {rows.Count(r => r.Counts != null)}/{rows.Count} files counted");

        var panel = new DockPanel();
        // Scans and pictures are offered OCR once; a file OCR could not read then keeps its message.
        if (!_ocrDone && rows.Any(r => r.Counts == null && Ocr.CanRead(r.File)))
        {
            var bar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
            var status = Ui.Label("", 12.5, Ui.Dim);
            status.VerticalAlignment = VerticalAlignment.Center;
            var go = Btn("글자 읽어서 세기", true, () => { });
            go.Click += async (_, _) =>
            {
                go.IsEnabled = false;
                status.Text = "글자 읽는 중… 쪽이 많으면 몇 분 걸려요.";
                try
                {
                    var done = await CountWithOcrAsync(_files, _cts.Token);
                    _ocrDone = true;
                    ShowFiles(done);
                }
                // The window was closed while OCR ran; nothing is left to show.
                catch (OperationCanceledException) { }
            };
            bar.Children.Add(go);
            bar.Children.Add(status);
            DockPanel.SetDock(bar, Dock.Bottom);
            panel.Children.Add(bar);
        }
        panel.Children.Add(new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = list });
        Body.Content = panel;
    }

    /// <summary>The character count in large type, the rest in two lines below it.</summary>
    private static StackPanel Numbers(Counts c, double size)
    {
        var head = new TextBlock { FontFamily = Ui.Font, Foreground = Ui.Text, Margin = new Thickness(0, 2, 0, 2) };
        head.Inlines.Add(new System.Windows.Documents.Run($"{c.Chars:N0}자") { FontSize = size, FontWeight = FontWeights.SemiBold });
        head.Inlines.Add(new System.Windows.Documents.Run($"  공백 포함 · 공백 빼고 {c.CharsNoSpace:N0}자") { FontSize = 13.5, Foreground = Ui.Dim });

        var panel = new StackPanel();
        panel.Children.Add(head);
        panel.Children.Add(Ui.Label(
            $"바이트 {c.Bytes:N0} (공백 빼고 {c.BytesNoSpace:N0}) · UTF-8 {c.Utf8Bytes:N0}바이트\n" +
            $"단어 {c.Words:N0} · 줄 {c.Lines:N0} · 문단 {c.Paragraphs:N0} · 원고지(200자) 약 {c.ManuscriptPages:N0}매",
            12.5, Ui.Dim));
        return panel;
    }
}
