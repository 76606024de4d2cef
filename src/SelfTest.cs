/*
 * Runs an end-to-end check of the picker by feeding synthetic mouse, wheel and keyboard input
 * through SendInput while a separate source window offers a file via drag-and-drop. A background
 * thread walks the scenarios in a fixed order, and each scenario depends on the cursor position
 * and drag file left by the setup before it. Picker state is read back on the application's UI
 * thread, and output files are checked on disk. The process then exits with 0 or 1. The archive
 * extraction rules are checked first, without any UI.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using static ValroNor.Native;

namespace ValroNor;

/// <summary>
/// Drives the picker through scripted drags with synthetic mouse and keyboard
/// input, checks the results on disk, and exits with 0 on success, 1 on failure.
/// </summary>
internal static class SelfTest
{
    /// <summary>
    /// Used only to marshal reads onto the picker's dispatcher through Ui; set before the test
    /// thread starts.
    /// </summary>
    private static Application _app = null!;
    private static PickerWindow _picker = null!;
    private static string _dir = "";
    /// <summary>
    /// Written on the test thread and read on the source window's thread when a drag begins, so
    /// switching it changes what the next drag carries.
    /// </summary>
    private static volatile string _dragFile = "";   // which file the source window offers
    /// <summary>
    /// Screen coordinates of a point inside the source window, captured once it has loaded; every
    /// drag starts here.
    /// </summary>
    private static int _x, _y;                       // where the source window sits

    public static void Start(Application app, PickerWindow picker, Action<bool> setAutoShow)
    {
        _app = app;
        _picker = picker;
        // Runs off the UI thread because the helpers block with Sleep and waits while the UI
        // thread has to keep processing the injected input.
        new Thread(() =>
        {
            // Starts as failure, so an exception in Run still exits with 1.
            int code = 1;
            try { code = Run(setAutoShow) ? 0 : 1; }
            catch (Exception e) { Log.Write("SELFTEST exception: " + e); }
            finally { Key(VK_SHIFT, false); Mouse(MOUSEEVENTF_LEFTUP); }
            Log.Write(code == 0 ? "SELFTEST PASS" : "SELFTEST FAIL");
            Environment.Exit(code);
        }) { IsBackground = true }.Start();
    }

    private static bool Run(Action<bool> setAutoShow)
    {
        // A fresh folder per run, named with the first 8 hex digits of a new GUID, so output
        // counts and name checks start from empty.
        _dir = Path.Combine(Path.GetTempPath(), "valronor-selftest-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        Directory.CreateDirectory(_dir);
        string sample = Path.Combine(_dir, "sample.png");
        WriteSamplePng(sample);
        string zip = Path.Combine(_dir, "bundle.zip");
        WriteZip(zip, "a.txt", "b.txt");
        Log.Write("working folder: " + _dir);

        // Extraction is pure logic — check it before the UI maze, where a
        // mis-click could dismiss the list and hide a failure.
        if (!ExtractionRules()) return false;

        // Signalled by the source window's Loaded handler; Run waits on it before injecting any
        // input.
        var ready = new ManualResetEventSlim();
        Point src = default;
        // The source window lives on its own STA thread with its own dispatcher loop, because
        // DoDragDrop needs STA and blocks the thread that calls it until the drag ends.
        var source = new Thread(() =>
        {
            bool dragging = false;
            var win = new Window
            {
                Title = "ValroNor selftest source",
                Width = 240,
                Height = 240,
                Left = 80,
                Top = 80,
                WindowStartupLocation = WindowStartupLocation.Manual,
                Topmost = true,
                Background = System.Windows.Media.Brushes.SteelBlue,
            };
            win.MouseMove += (_, e) =>
            {
                // The flag stops further MouseMove events during an active drag from starting a
                // second, nested DoDragDrop.
                if (e.LeftButton != System.Windows.Input.MouseButtonState.Pressed || dragging) return;
                dragging = true;
                // Offers the current _dragFile as a one-item file drop allowing copy or link, so
                // switching _dragFile between scenarios changes what the picker sees.
                var data = new DataObject(DataFormats.FileDrop, new[] { _dragFile });
                var effect = DragDrop.DoDragDrop(win, data, DragDropEffects.Copy | DragDropEffects.Link);
                Log.Write("source: drag ended, effect=" + effect);
                dragging = false;
            };
            win.Loaded += (_, _) =>
            {
                // Converts the window-relative point (100, 90) into screen pixels for MoveTo.
                src = win.PointToScreen(new System.Windows.Point(100, 90));
                ready.Set();
            };
            win.Show();
            win.Activate();
            System.Windows.Threading.Dispatcher.Run();
        }) { IsBackground = true };
        source.SetApartmentState(ApartmentState.STA);
        source.Start();
        // Gives the window up to 8 seconds to load; after that the run fails instead of clicking
        // into nothing.
        if (!ready.Wait(8000)) { Log.Write("source window never appeared"); return false; }
        Thread.Sleep(600);
        _x = (int)src.X;
        _y = (int)src.Y;

        _dragFile = sample;
        // Scenarios A and B need auto show off, so the list appears only through Shift or the
        // wheel.
        setAutoShow(false);

        // A: an image is held, so the list should wait for the Shift key.
        if (!ShiftScenario()) return false;
        // A conversion must leave the dragged original in place.
        if (!File.Exists(sample)) { Log.Write("original was removed"); return false; }

        // B: wheel selects and confirms an image conversion too.
        if (!WheelScenario()) return false;

        // C-E: with "drop to show" on. Pictures must stay ordinary drag-and-drop:
        // no list, nothing left behind. Archives should still appear on their own.
        setAutoShow(true);
        if (!AutoStaysQuietForImages()) return false;

        // From here on, drags carry the zip instead of the PNG.
        _dragFile = zip;
        return AutoArchiveScenario(zip) && AutoLeaveScenario();
    }

    /// <summary>
    /// An image held without a modifier must leave the list hidden; pressing and
    /// releasing Shift brings it up, and dropping on a row converts the picture.
    /// </summary>
    private static bool ShiftScenario()
    {
        Log.Write("--- A: image, shift -> radial ---");
        // Ends the drag at (700, 500) with the button still held.
        StartDrag(700, 500);

        // Read before Shift, so the list has to stay hidden while an image is only held.
        bool before = Ui(() => _picker.IsVisible);
        Key(VK_SHIFT, true);
        Thread.Sleep(250);
        Key(VK_SHIFT, false);
        Thread.Sleep(350);
        bool after = Ui(() => _picker.IsVisible);
        var layout = Ui(() => _picker.Layout);
        Log.Write($"visible before Shift: {before}, after: {after}, layout: {layout}");
        // Fails if the list showed too early, did not show after Shift, or came up in a layout
        // other than Shake.
        if (before || !after || layout != PickerLayout.Shake) return false;

        // A short nudge after the list appears, ending at (704, 503), which DropOn then uses as
        // its starting point.
        Glide(700, 500, 704, 503, 3);
        Thread.Sleep(350);

        if (!DropOn("JPG", 704, 503)) return false;
        return ExpectImage("sample.jpg") && ExpectHidden();
    }

    /// <summary>
    /// Wheel ticks open the list and move the selection; a small jitter keeps it,
    /// and releasing the button confirms the selected conversion.
    /// </summary>
    private static bool WheelScenario()
    {
        Log.Write("--- B: image, wheel -> list ---");
        StartDrag(760, 520);

        // A negative delta is one detent toward the user; the first tick must both open the list
        // and select the first row.
        WheelTick(-120);
        Thread.Sleep(450);
        var layout = Ui(() => _picker.Layout);
        string? first = Ui(() => _picker.IsVisible ? _picker.SelectedLabel : "(hidden)");
        Log.Write($"after first tick: {first}, layout: {layout}");
        // A hidden list reads as "(hidden)", so it can never match the expected first label.
        if (first != "JPG" || layout != PickerLayout.Shake) return false;

        WheelTick(-120);
        Thread.Sleep(350);
        string? second = Ui(() => _picker.SelectedLabel);
        Log.Write("after second tick: " + second);
        if (second != "BMP") return false;

        // One tick up then one down must land back on the same row, showing that the ticks move
        // the selection in both directions.
        WheelTick(+120);                  // up ...
        WheelTick(-120);                  // ... and back down again
        Thread.Sleep(350);
        string? third = Ui(() => _picker.SelectedLabel);
        Log.Write("after up+down: " + third);
        if (third != "BMP") return false;

        Glide(760, 520, 764, 523, 3);     // a twitch must not dismiss it
        Thread.Sleep(250);
        string? stillThere = Ui(() => _picker.SelectedLabel);
        Log.Write("after jitter: " + stillThere);
        if (stillThere != "BMP") return false;

        // Releasing over the open list, without moving onto a row, confirms whatever row the wheel
        // selected.
        Mouse(MOUSEEVENTF_LEFTUP);        // let go
        return ExpectImage("sample.bmp") && ExpectHidden();
    }

    /// <summary>Ordinary pictures must never grow a list by themselves.</summary>
    private static bool AutoStaysQuietForImages()
    {
        Log.Write("--- C: image, auto show -> must stay quiet ---");
        // Entry count of the working folder, compared at the end to prove the cancelled drag
        // created nothing.
        int before = Directory.GetFileSystemEntries(_dir).Length;

        BeginDrag();
        Thread.Sleep(500);
        bool shown = Ui(() => _picker.IsVisible);
        Log.Write("nothing shown for an image: " + (!shown));
        if (shown) { Cancel(); return false; }

        WheelTick(-120);                  // the deliberate path still works
        Thread.Sleep(450);
        string? viaWheel = Ui(() => _picker.IsVisible ? _picker.SelectedLabel : "(hidden)");
        Log.Write("wheel still opens the list: " + viaWheel);
        // Escape ends the drag, so neither the image nor a chosen row is dropped.
        Cancel();
        Thread.Sleep(500);
        bool unchanged = Directory.GetFileSystemEntries(_dir).Length == before;
        return viaWheel == "JPG" && unchanged && ExpectHidden();
    }

    /// <summary>An archive appears by itself as soon as the drag begins.</summary>
    private static bool AutoArchiveScenario(string zip)
    {
        Log.Write("--- D: archive, auto show -> drop on a row ---");
        BeginDrag();
        Thread.Sleep(500);

        bool shown = Ui(() => _picker.IsVisible);
        var layout = Ui(() => _picker.Layout);
        string? selected = Ui(() => _picker.SelectedLabel);
        Log.Write($"visible without any key: {shown}, layout: {layout}, selected at start: {selected ?? "none"}");
        // With auto show on, an archive must open the list without any key or wheel and with no
        // row preselected; Cancel runs before returning so a failed check does not leave the drag
        // held.
        if (!shown || layout != PickerLayout.Shake || selected != null) { Cancel(); return false; }

        // Choose by what the row shows.
        if (!DropOn("알맞게 풀기", _x + 40, _y + 20)) { Cancel(); return false; }

        // The expected output folder is named after the archive without its extension, next to it
        // in the working folder.
        string outDir = Path.Combine(_dir, "bundle");
        // Polls up to 50 times at 100 ms, about 5 seconds, for the last entry to appear.
        for (int i = 0; i < 50 && !File.Exists(Path.Combine(outDir, "b.txt")); i++) Thread.Sleep(100);
        bool good = File.Exists(Path.Combine(outDir, "a.txt"))
                    && File.Exists(Path.Combine(outDir, "b.txt"))
                    && File.Exists(zip);
        Log.Write("extracted into its own folder, archive kept: " + good);
        Thread.Sleep(400);
        return good && ExpectHidden();
    }

    /// <summary>And the same drag appears on its own, then leaves silently when abandoned.</summary>
    private static bool AutoLeaveScenario()
    {
        Log.Write("--- E: archive, auto show -> walk away ---");
        int before = Directory.GetFileSystemEntries(_dir).Length;

        BeginDrag();
        Thread.Sleep(500);
        if (!Ui(() => _picker.IsVisible)) { Log.Write("auto list did not appear"); Cancel(); return false; }

        // Twenty-five steps from the drag point out to (900, 700) with the button held; leaving
        // the list area must hide it.
        Glide(_x + 40, _y + 20, 900, 700, 25);   // walk away without releasing
        Thread.Sleep(400);
        bool hidden = !Ui(() => _picker.IsVisible);
        Log.Write("hidden after walking away: " + hidden);
        Cancel();
        Thread.Sleep(600);

        // An equal count shows that an abandoned drag wrote nothing into the working folder.
        int after = Directory.GetFileSystemEntries(_dir).Length;
        Log.Write($"entries before/after: {before}/{after}");
        return hidden && before == after;
    }

    /// <summary>No treatment may leave its scratch folder behind, single or not.</summary>
    private static bool ExtractionRules()
    {
        Log.Write("--- F: extraction rules ---");
        // A subfolder keeps these extractions apart from the files the UI scenarios check by name.
        string dir = Path.Combine(_dir, "rules");
        Directory.CreateDirectory(dir);

        string single = Path.Combine(dir, "single.zip");
        WriteZip(single, "only.txt");
        string multi = Path.Combine(dir, "multi.zip");
        WriteZip(multi, "x.txt", "sub/y.txt");

        string s1 = FileActions.Extract(single, ActionKind.ExtractSmart);
        // Extracting the same single-entry archive twice tests the collision rule: the second copy
        // must get a " (1)" suffix before the extension.
        string s2 = FileActions.Extract(single, ActionKind.ExtractSmart);
        bool singleLooksRight = s1 == Path.Combine(dir, "only.txt")
                                && s2 == Path.Combine(dir, "only (1).txt")
                                && File.Exists(s1) && File.Exists(s2);

        // A multi-entry archive under ExtractSmart must go into a folder named after the archive,
        // and ExtractToFolder must then pick the next free name, "multi (1)".
        string m1 = FileActions.Extract(multi, ActionKind.ExtractSmart);
        string m2 = FileActions.Extract(multi, ActionKind.ExtractToFolder);
        bool multiLooksRight = m1 == Path.Combine(dir, "multi")
                               && m2 == Path.Combine(dir, "multi (1)")
                               && File.Exists(Path.Combine(m1, "sub", "y.txt"))
                               && File.Exists(Path.Combine(m2, "x.txt"));

        // ExtractHere must put the entries straight into the archive's folder and keep the sub/
        // path of nested entries.
        FileActions.Extract(multi, ActionKind.ExtractHere);
        bool here = File.Exists(Path.Combine(dir, "x.txt"))
                    && File.Exists(Path.Combine(dir, "sub", "y.txt"));

        // Scratch folders named ".valronor-*" must be gone after every kind of extraction.
        bool noneLeft = Directory.GetDirectories(dir, ".valronor-*").Length == 0;
        Log.Write($"smart/single: {singleLooksRight}, smart/multi: {multiLooksRight}, here: {here}, no scratch folders left: {noneLeft}");
        return singleLooksRight && multiLooksRight && here && noneLeft;
    }

    /// <summary>
    /// Dispatcher.Invoke blocks until the delegate has run on the UI thread and returns its result,
    /// so each read sees the picker's current state.
    /// </summary>
    private static T Ui<T>(Func<T> read) => _app.Dispatcher.Invoke(read);

    /// <summary>
    /// Presses over the source window, then glides 8 steps to (+40, +20); that movement with the
    /// button down is what makes the source's MouseMove call DoDragDrop.
    /// </summary>
    private static void BeginDrag()
    {
        Thread.Sleep(600);
        MoveTo(_x, _y);                   // over the source window first
        Thread.Sleep(150);
        Mouse(MOUSEEVENTF_LEFTDOWN);
        Thread.Sleep(150);
        Glide(_x, _y, _x + 40, _y + 20, 8);
    }

    /// <summary>
    /// Carries the started drag to (toX, toY) in 20 steps and leaves the button held.
    /// </summary>
    private static void StartDrag(int toX, int toY)
    {
        BeginDrag();
        Glide(_x + 40, _y + 20, toX, toY, 20);
        Thread.Sleep(300);
    }

    /// <summary>
    /// Escape cancels the drag; the button release that follows ends the held press without a drop.
    /// </summary>
    private static void Cancel()
    {
        Key(VK_ESCAPE, true);
        Key(VK_ESCAPE, false);
        Thread.Sleep(200);
        Mouse(MOUSEEVENTF_LEFTUP);
    }

    /// <summary>
    /// Drops the held file on the row that shows <paramref name="label"/>, wherever
    /// convenient. Labels are the name of the target format, so they double as an
    /// identity for convert options.
    /// </summary>
    private static bool DropOn(string label, int fromX, int fromY)
    {
        // ScreenPointOf returns null when no row shows the label; otherwise it gives the row's
        // screen position.
        var p = Ui(() => _picker.ScreenPointOf(label));
        if (p == null) { Log.Write("no '" + label + "' option (options not populated)"); return false; }
        // Glides in 12 steps, so the picker sees the pointer reach the row before the release.
        Glide(fromX, fromY, p.Value.X, p.Value.Y, 12);
        Thread.Sleep(350);
        Mouse(MOUSEEVENTF_LEFTUP);
        return true;
    }

    private static bool ExpectImage(string fileName)
    {
        string outPath = Path.Combine(_dir, fileName);
        // Waits up to about 5 seconds for the output to appear, then 400 ms more before opening
        // it.
        for (int i = 0; i < 50 && !File.Exists(outPath); i++) Thread.Sleep(100);
        Thread.Sleep(400);
        if (!File.Exists(outPath)) { Log.Write("output " + fileName + " was not created"); return false; }

        using var s = File.OpenRead(outPath);
        // OnLoad decodes the whole frame while the stream is still open, so the size can be read
        // before the using block closes it.
        var frame = System.Windows.Media.Imaging.BitmapDecoder
            .Create(s, System.Windows.Media.Imaging.BitmapCreateOptions.None,
                    System.Windows.Media.Imaging.BitmapCacheOption.OnLoad)
            .Frames[0];
        Log.Write($"output: {fileName} {frame.PixelWidth}x{frame.PixelHeight}, {s.Length} bytes");
        // 96x64 matches the sample written by WriteSamplePng, so any resize or wrong source fails.
        return frame.PixelWidth == 96 && frame.PixelHeight == 64;
    }

    private static bool ExpectHidden()
    {
        bool hidden = !Ui(() => _picker.IsVisible);
        Log.Write("hidden afterwards: " + hidden);
        return hidden;
    }

    private static void WriteZip(string path, params string[] entries)
    {
        // Each entry's content names the entry, so every entry has its own small text.
        using var zip = System.IO.Compression.ZipFile.Open(path, System.IO.Compression.ZipArchiveMode.Create);
        foreach (string e in entries)
        {
            using var w = new StreamWriter(zip.CreateEntry(e).Open());
            w.Write("valronor selftest " + e);
        }
    }

    private static void WriteSamplePng(string path)
    {
        const int w = 96, h = 64;
        // Four bytes per pixel in Bgra32 order (blue, green, red, alpha), so the stride passed
        // below is w * 4 = 384.
        var px = new byte[w * h * 4];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                int i = (y * w + x) * 4;
                // Blue runs 0..190 across and green 0..189 down, with red fixed at 200; for
                // example, pixel (10, 5) is B=20, G=15, R=200.
                px[i] = (byte)(x * 2); px[i + 1] = (byte)(y * 3); px[i + 2] = 200;
                // Columns 0..47 are opaque and 48..95 are fully transparent, giving the
                // conversions alpha to handle.
                px[i + 3] = (byte)(x < w / 2 ? 255 : 0);     // right half transparent
            }
        var bmp = System.Windows.Media.Imaging.BitmapSource.Create(
            w, h, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null, px, w * 4);
        var enc = new System.Windows.Media.Imaging.PngBitmapEncoder();
        enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bmp));
        using var fs = File.Create(path);
        enc.Save(fs);
    }

    private static void Glide(int x0, int y0, int x1, int y1, int steps)
    {
        // Starts at i = 1, so the first point is one step past the start, and integer division
        // still ends exactly on the target; Glide(700, 500, 704, 503, 3) visits (701, 501), (702,
        // 502) and (704, 503).
        for (int i = 1; i <= steps; i++)
        {
            MoveTo(x0 + (x1 - x0) * i / steps, y0 + (y1 - y0) * i / steps);
            Thread.Sleep(20);
        }
    }

    internal static void MoveTo(int x, int y)
    {
        int sw = GetSystemMetrics(SM_CXSCREEN), sh = GetSystemMetrics(SM_CYSCREEN);
        var inp = new INPUT { type = INPUT_MOUSE };
        // Absolute SendInput coordinates run 0..65535 across the primary screen; on a
        // 1920-pixel-wide screen x = 960 maps to round(960 * 65535 / 1919) = 32785.
        inp.U.mi.dx = (int)Math.Round(x * 65535.0 / (sw - 1));
        inp.U.mi.dy = (int)Math.Round(y * 65535.0 / (sh - 1));
        inp.U.mi.dwFlags = MOUSEEVENTF_ABSOLUTE | MOUSEEVENTF_MOVE;
        Send(inp);
    }

    /// <summary>
    /// Sends a bare button event with no movement, so it acts wherever the cursor is at that
    /// moment.
    /// </summary>
    internal static void Mouse(uint flags)
    {
        var inp = new INPUT { type = INPUT_MOUSE };
        inp.U.mi.dwFlags = flags;
        Send(inp);
    }

    /// <summary>One tick of the scroll wheel, as Windows reports it (120 per detent).</summary>
    private static void WheelTick(int delta)
    {
        var inp = new INPUT { type = INPUT_MOUSE };
        // The cast keeps the two's-complement bits, so -120 arrives as a negative wheel delta.
        inp.U.mi.mouseData = (uint)delta;
        inp.U.mi.dwFlags = MOUSEEVENTF_WHEEL;
        Send(inp);
        Thread.Sleep(40);
    }

    private static void Key(int vk, bool down)
    {
        var inp = new INPUT { type = INPUT_KEYBOARD };
        inp.U.ki.wVk = (ushort)vk;
        // A flags value of 0 is a key press; KEYEVENTF_KEYUP marks the release.
        inp.U.ki.dwFlags = down ? 0 : KEYEVENTF_KEYUP;
        Send(inp);
    }

    /// <summary>
    /// SendInput takes an array and the size of one INPUT so the marshalled struct layout matches
    /// what the call expects.
    /// </summary>
    private static void Send(INPUT input) => SendInput(1, new[] { input }, Marshal.SizeOf<INPUT>());
}
