/*
 * Four small tool windows built on ToolWindow: a countdown timer with a stopwatch, a shutdown
 * scheduler that drives shutdown.exe, a 10% VAT calculator and a QR code maker. Each class keeps
 * at most one instance in a static _open field. Open reuses that instance, and the Closed handler
 * clears it so the next Open creates a fresh window. The timer's end time, paused remainder and
 * stopwatch are static, so a countdown keeps running and still rings after its window is closed.
 * Most state changes call Build, which replaces the whole body and then refreshes it.
 */
using System.Linq;
using System.Media;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace ValroNor;

/// <summary>작은 도구들입니다(타이머·꺼짐·VAT·QR).</summary>
sealed class TimerWindow : ToolWindow
{
    static TimerWindow? _open;
    /// <summary>남은 시간. 타이머가 돌고 있지 않으면 비어 있다.</summary>
    public static TimeSpan? Remaining => _end is { } e ? (e - DateTime.Now is { Ticks: > 0 } r ? r : TimeSpan.Zero) : null;
    static DateTime? _end;
    /// <summary>
    /// Holds the remaining time while paused; _end is null for as long as this is set.
    /// </summary>
    static TimeSpan? _paused;
    static readonly System.Diagnostics.Stopwatch Watch = new();
    /// <summary>
    /// One ticker shared by every instance; it polls five times a second and is started by
    /// StartTimer or by starting the stopwatch.
    /// </summary>
    static readonly DispatcherTimer Ticker = new() { Interval = TimeSpan.FromMilliseconds(200) };

    bool _stopwatch;

    /// <summary>
    /// Hooked once for the whole type. The shared ticker refreshes whichever window is open. When
    /// the end time passes, it clears the end time and stops ticking unless the stopwatch still
    /// runs, so each run rings only once, even if the window is closed.
    /// </summary>
    static TimerWindow() => Ticker.Tick += (_, _) =>
    {
        // Refresh runs before the end check, so a window that is open shows the tick's value
        // before Ring replaces it with the done message.
        _open?.Refresh();
        if (_end is { } e && DateTime.Now >= e)
        {
            _end = null;
            // Ticking continues while the stopwatch runs, because it uses the same ticker for its
            // display.
            if (!Watch.IsRunning) Ticker.Stop();
            Log.Write("timer done");
            Ring();
        }
    };

    public static void Open(bool stopwatch)
    {
        _open ??= new TimerWindow();
        _open._stopwatch = stopwatch;
        _open.Build();
        _open.ShowOnce();
    }

    readonly TextBlock _big = new()
    {
        FontFamily = Ui.Font,
        FontSize = 52,
        FontWeight = FontWeights.SemiBold,
        Foreground = Ui.Text,
        HorizontalAlignment = HorizontalAlignment.Center,
        Margin = new Thickness(0, 6, 0, 10),
    };

    TimerWindow() : base("타이머 · 스톱워치", 380, 330) { Closed += (_, _) => _open = null; }

    static void Ring()
    {
        SystemSounds.Exclamation.Play();
        // Forces timer mode, creating the window again if it was closed, so the done message
        // always appears in a visible window.
        Open(false);
        _open!._big.Text = "끝났어요";
        _open.Topmost = true;
        _open.Activate();
        // Plays the sound three more times at 1.2 second intervals: n reaches 3 on the third tick,
        // which stops the timer, for four sounds in all.
        var again = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.2) };
        var n = 0;
        again.Tick += (_, _) => { SystemSounds.Exclamation.Play(); if (++n >= 3) again.Stop(); };
        again.Start();
    }

    void Build()
    {
        var panel = new StackPanel();

        var mode = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
        mode.Children.Add(Btn("타이머", !_stopwatch, () => { _stopwatch = false; Build(); }));
        mode.Children.Add(Btn("스톱워치", _stopwatch, () => { _stopwatch = true; Build(); }));
        panel.Children.Add(mode);

        // _big is reused on every rebuild, and an element can have only one parent.
        if (_big.Parent is Panel p) p.Children.Remove(_big);
        panel.Children.Add(_big);

        var row = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Center };
        if (!_stopwatch)
        {
            foreach (var m in new[] { 3, 5, 10 })
                row.Children.Add(Btn($"{m}분", false, () => StartTimer(TimeSpan.FromMinutes(m))));
            var custom = Field("");
            custom.Width = 64;
            custom.Margin = new Thickness(6, 0, 4, 6);
            custom.ToolTip = "분";
            custom.KeyDown += (_, e) =>
            {
                // Accepts fractional minutes from more than 0 up to 1440, so "1.5" starts a 90
                // second countdown.
                if (e.Key == System.Windows.Input.Key.Enter && double.TryParse(custom.Text, out var v) && v > 0 && v <= 1440)
                    StartTimer(TimeSpan.FromMinutes(v));
            };
            row.Children.Add(custom);
            row.Children.Add(Btn("분 시작", false, () =>
            {
                if (double.TryParse(custom.Text, out var v) && v > 0 && v <= 1440)
                    StartTimer(TimeSpan.FromMinutes(v));
            }));

            var pauseRow = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 6, 0, 0) };
            pauseRow.Children.Add(Btn(_paused is not null ? "계속" : "멈춤", false, () =>
            {
                // Resuming starts a new countdown from the stored remainder. Pausing stores
                // Remaining and clears _end, so the ticker cannot ring while paused.
                if (_paused is { } p) StartTimer(p);
                else if (Remaining is { } r) { _paused = r; _end = null; Build(); }
            }));
            // Clears both the end time and the pause. The ticker is left running and simply finds
            // nothing to ring.
            pauseRow.Children.Add(Btn("취소", false, () => { _end = null; _paused = null; Build(); }));
            panel.Children.Add(row);
            panel.Children.Add(pauseRow);
        }
        else
        {
            row.Children.Add(Btn(Watch.IsRunning ? "멈춤" : "시작", true, () =>
            {
                // Stopping the stopwatch leaves the ticker running. The ticker stops only at a
                // countdown's end, and only if the stopwatch is not running then.
                if (Watch.IsRunning) Watch.Stop(); else { Watch.Start(); Ticker.Start(); }
                Build();
            }));
            row.Children.Add(Btn("처음부터", false, () => { Watch.Reset(); Build(); }));
            panel.Children.Add(row);
        }
        Body.Content = panel;
        Refresh();
    }

    void StartTimer(TimeSpan length)
    {
        _paused = null;
        // Uses wall-clock time, so Remaining counts down against DateTime.Now rather than a
        // stopwatch.
        _end = DateTime.Now + length;
        Ticker.Start();
        Log.Write($"timer start {length.TotalMinutes:0.#} min");
        Build();
    }

    void Refresh()
    {
        if (_stopwatch)
        {
            var elapsed = Watch.Elapsed;
            // An elapsed time of 83.4 s shows as "01:23.4". From one hour up the tenths are
            // dropped, so 3725 s shows as "1:02:05".
            _big.Text = elapsed.TotalHours >= 1 ? elapsed.ToString(@"h\:mm\:ss") : elapsed.ToString(@"mm\:ss\.f");
            return;
        }
        // Keeps the done message shown by Ring from being overwritten with 0:00 until a new
        // countdown starts.
        if (_big.Text == "끝났어요" && _end is null && _paused is null) return;
        var left = _paused ?? Remaining ?? TimeSpan.Zero;
        // Minutes are not wrapped below an hour: 75 s left shows "1:15", and 3725 s shows
        // "1:02:05".
        _big.Text = left.TotalHours >= 1 ? left.ToString(@"h\:mm\:ss") : $"{(int)left.TotalMinutes}:{left.Seconds:00}";
    }
}

sealed class ShutdownWindow : ToolWindow
{
    static ShutdownWindow? _open;
    /// <summary>
    /// Records only the time this window scheduled. It is not read back from the system, so it is
    /// lost when the application exits.
    /// </summary>
    static DateTime? _at;

    public static void Open()
    {
        _open ??= new ShutdownWindow();
        _open.Build();
        _open.ShowOnce();
    }

    ShutdownWindow() : base("꺼짐 예약", 380, 300) { Closed += (_, _) => _open = null; }

    void Build()
    {
        var panel = new StackPanel();
        panel.Children.Add(new TextBlock
        {
            Text = _at is { } t && t > DateTime.Now
                ? $"{t:tt h:mm}에 꺼져요 ({(int)(t - DateTime.Now).TotalMinutes + 1}분 뒤)"
                : "얼마 뒤에 끌까요?",
            FontFamily = Ui.Font,
            FontSize = 16,
            Foreground = Ui.Text,
            Margin = new Thickness(0, 6, 0, 12),
        });

        var row = new WrapPanel();
        // The same Schedule path runs for the preset buttons and the custom box.
        foreach (var (label, min) in new[] { ("30분 뒤", 30), ("1시간 뒤", 60), ("2시간 뒤", 120) })
            row.Children.Add(Btn(label, false, () => Schedule(min)));
        panel.Children.Add(row);

        var custom = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 0) };
        var box = Field("");
        box.Width = 70;
        box.Margin = new Thickness(0, 0, 6, 6);
        custom.Children.Add(box);
        custom.Children.Add(Btn("분 뒤", false, () =>
        {
            // Whole minutes from 1 to 1440 only; anything else is ignored without a message.
            if (int.TryParse(box.Text, out var m) && m is > 0 and <= 1440) Schedule(m);
        }));
        panel.Children.Add(custom);

        if (_at is not null) panel.Children.Add(Btn("예약 취소", true, Cancel));
        panel.Children.Add(new TextBlock { Text = "열려 있는 문서는 미리 저장해 두세요.", FontFamily = Ui.Font, FontSize = 12, Foreground = Ui.Dim, Margin = new Thickness(0, 10, 0, 0) });
        Body.Content = panel;
    }

    void Schedule(int minutes)
    {
        // Converts minutes to the seconds shutdown.exe expects, so 30 minutes becomes "/s /t
        // 1800". _at is set only when the command reports success.
        if (Run($"/s /t {minutes * 60}"))
        {
            _at = DateTime.Now.AddMinutes(minutes);
            Log.Write($"shutdown in {minutes} min");
        }
        Build();
    }

    void Cancel()
    {
        // The /a result is ignored. _at is cleared even if the abort failed.
        Run("/a");
        _at = null;
        Log.Write("shutdown cancelled");
        Build();
    }

    /// <summary>shutdown.exe — 한 번에 하나만 예약되므로 새로 잡을 때는 이전 것을 거둔다.</summary>
    static bool Run(string args)
    {
        try
        {
            // Recursing with "/a" aborts any pending shutdown before a new one is scheduled; the
            // result of that abort is discarded.
            if (args.StartsWith("/s")) Run("/a");
            var psi = new System.Diagnostics.ProcessStartInfo("shutdown.exe", args) { CreateNoWindow = true, UseShellExecute = false };
            using var p = System.Diagnostics.Process.Start(psi);
            // If the process is still running after 5 seconds, reading ExitCode throws; the catch
            // below turns that into false.
            p?.WaitForExit(5000);
            // A null process or any exit code other than 0 and 1116 returns false.
            return p?.ExitCode is 0 or 1116;
        }
        catch (Exception ex) { Log.Write("shutdown.exe failed: " + ex.GetType().Name); return false; }
    }
}

sealed class VatWindow : ToolWindow
{
    static VatWindow? _open;

    public static void Open()
    {
        _open ??= new VatWindow();
        _open.ShowOnce();
        _open._amount.Focus();
    }

    readonly TextBox _amount = Field("");
    readonly TextBlock _out = new()
    {
        FontFamily = Ui.Font,
        FontSize = 15,
        Foreground = Ui.Text,
        LineHeight = 26,
        Margin = new Thickness(0, 6, 0, 0),
    };
    bool _fromTotal;

    VatWindow() : base("부가세 계산", 380, 340)
    {
        Closed += (_, _) => _open = null;
        // Hooked before the first Build, so every edit recomputes the result.
        _amount.TextChanged += (_, _) => Calc();
        Build();
    }

    void Build()
    {
        var panel = new StackPanel();

        var mode = new StackPanel { Orientation = Orientation.Horizontal };
        mode.Children.Add(Btn("공급가액으로", !_fromTotal, () => { _fromTotal = false; Build(); }));
        mode.Children.Add(Btn("합계 금액으로", _fromTotal, () => { _fromTotal = true; Build(); }));
        panel.Children.Add(mode);

        panel.Children.Add(Ui.Label(_fromTotal ? "부가세 포함 합계 (원)" : "공급가액 (원)", 13, Ui.Dim));
        // A WPF element can have only one parent, and _amount and _out are reused on every
        // rebuild, so they must be detached from the previous panel before they are added to the
        // new one.
        if (_amount.Parent is Panel p) p.Children.Remove(_amount);
        if (_out.Parent is Panel q) q.Children.Remove(_out);
        panel.Children.Add(_amount);
        panel.Children.Add(_out);

        var copy = Btn("결과 복사", false, () => { try { Clipboard.SetText(_out.Text); } catch { } });
        copy.HorizontalAlignment = HorizontalAlignment.Left;
        copy.Margin = new Thickness(0, 10, 0, 0);
        panel.Children.Add(copy);

        Body.Content = panel;
        Calc();
    }

    /// <summary>공급가액에서 부가세는 원 아래 버림, 합계에서 되짚을 때는 원 단위 반올림(0.5 위로).</summary>
    internal static (long supply, long vat, long total) Compute(long amount, bool fromTotal)
    {
        if (!fromTotal)
        {
            // Decimal arithmetic avoids binary rounding. For a supply of 12,345 the VAT is
            // floor(1234.5) = 1,234, giving a total of 13,579.
            var vat = (long)Math.Floor(amount * 0.1m);
            return (amount, vat, amount + vat);
        }
        // Rounds to the nearest won when working back from a total: 13,579 / 1.1 = 12,344.54…,
        // which rounds to 12,345, leaving a VAT of 1,234.
        var s = (long)Math.Round(amount / 1.1m, MidpointRounding.AwayFromZero);
        return (s, amount - s, amount);
    }

    void Calc()
    {
        // Keeps only digits, so "12,345원" parses as 12345 and a minus sign is dropped.
        var digits = new string(_amount.Text.Where(char.IsDigit).ToArray());
        // Blank, zero or above one trillion clears the output, so an empty box shows nothing.
        if (!long.TryParse(digits, out var n) || n <= 0 || n > 1_000_000_000_000L) { _out.Text = ""; return; }
        var (s, v, t) = Compute(n, _fromTotal);
        _out.Text = $"공급가액  {s:N0}원\n부가세(10%)  {v:N0}원\n합계  {t:N0}원";
    }
}

sealed class QrMakeWindow : ToolWindow
{
    static QrMakeWindow? _open;

    public static void Open()
    {
        _open ??= new QrMakeWindow();
        var clip = CopiedText.Get();
        // Prefills from the copied text only when the box is empty and that text is 1 to 1000
        // characters long. Setting Text raises TextChanged, which draws the code.
        if (_open._text.Text.Length == 0 && clip.Length is > 0 and <= 1000) _open._text.Text = clip.Trim();
        _open.ShowOnce();
        _open._text.Focus();
    }

    readonly TextBox _text = Field("");
    readonly Image _img = new() { Width = 220, Height = 220, Margin = new Thickness(0, 4, 0, 8) };
    BitmapSource? _qr;

    QrMakeWindow() : base("QR 만들기", 380, 470)
    {
        Closed += (_, _) => _open = null;
        var panel = new StackPanel();
        panel.Children.Add(Ui.Label("주소나 글", 13, Ui.Dim));
        _text.TextChanged += (_, _) => Make();
        panel.Children.Add(_text);
        panel.Children.Add(_img);

        var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
        // Copying does nothing when no code exists, and clipboard errors are swallowed.
        actions.Children.Add(Btn("그림 복사", true, () => { if (_qr is not null) try { Clipboard.SetImage(_qr); } catch { } }));
        actions.Children.Add(Btn("PNG로 저장…", false, Save));
        panel.Children.Add(actions);
        Body.Content = panel;
    }

    /// <summary>정사각 비트맵으로 그린다.</summary>
    internal static BitmapSource? Render(string text, int size = 512)
    {
        // A blank or whitespace-only text yields null, which clears the image in Make.
        if (string.IsNullOrWhiteSpace(text)) return null;
        var writer = new ZXing.BarcodeWriterPixelData
        {
            Format = ZXing.BarcodeFormat.QR_CODE,
            Options = new ZXing.QrCode.QrCodeEncodingOptions { Width = size, Height = size, Margin = 2, CharacterSet = "UTF-8" },
        };
        var px = writer.Write(text);
        // The stride is four bytes per pixel because the pixels are laid out as 32-bit Bgra32.
        var img = BitmapSource.Create(px.Width, px.Height, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null, px.Pixels, px.Width * 4);
        // Freezing makes the bitmap immutable, so it can be shared by the image, the clipboard and
        // the PNG encoder.
        img.Freeze();
        return img;
    }

    void Make()
    {
        // An encoding failure clears both the stored bitmap and the preview, so Save and copy then
        // do nothing.
        try { _qr = Render(_text.Text); _img.Source = _qr; }
        catch (Exception ex) { _qr = null; _img.Source = null; Log.Write("qr make failed: " + ex.GetType().Name); }
    }

    void Save()
    {
        if (_qr is null) return;
        // When the desktop path lookup returns null, an empty InitialDirectory is used instead.
        var dlg = new Microsoft.Win32.SaveFileDialog { FileName = "QR 코드.png", Filter = "PNG|*.png", InitialDirectory = KnownFolder.Path(KnownFolder.Desktop) ?? "" };
        if (dlg.ShowDialog(this) != true) return;
        var enc = new PngBitmapEncoder();
        enc.Frames.Add(BitmapFrame.Create(_qr));
        // File.Create overwrites an existing file at the chosen path.
        using var fs = File.Create(dlg.FileName);
        enc.Save(fs);
    }
}
