using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace ValroNor;

/// <summary>
/// A small visible browser window for the pages a person reads for themselves: translation, the
/// speller, the dictionaries, Naver's answer boxes and the speed test. WebEngine is the hidden one
/// that reads pages for the web jobs; the two share nothing.
/// </summary>
/// <remarks>
/// Only the listed hosts open here; any other navigation, a link or a pop-up, is cancelled. Kept
/// free of WPF types until a window is built, so IsAllowed works where WPF does not.
/// </remarks>
internal static class MiniBrowser
{
    // The recipe pages (as WebEngine lists them), the dictionaries and the speed test.
    private static readonly string[] Hosts =
    {
        "translate.google.co.kr", "translate.google.com",
        "search.naver.com", "m.search.naver.com",
        "ko.dict.naver.com", "en.dict.naver.com", "m.dict.naver.com",
        "fast.com",
    };

    /// <summary>
    /// Needs an absolute https address whose host exactly matches a listed one, ignoring case, so
    /// a look-alike such as search.naver.com.evil.com is refused.
    /// </summary>
    public static bool IsAllowed(string? url)
        => Uri.TryCreate(url, UriKind.Absolute, out var u) && u.Scheme == "https"
           && Hosts.Contains(u.Host, StringComparer.OrdinalIgnoreCase);

    // One mini browser at a time: a new page closes the window of the previous one.
    private static Window? _window;
    private static WebView2? _web;
    // Whether the page just opened has loaded (and, for the speller, taken the text).
    private static Task<bool> _page = Task.FromResult(false);
    // Every window shares one browser profile; created on first use, again after a failure.
    private static Task<CoreWebView2Environment>? _env;

    /// <summary>The page at <paramref name="url"/>; a search's caller puts its query in the title and the address already.</summary>
    public static void Open(string title, string url, string? query = null)
    {
        var web = Show(title, 520, 720);
        _page = Guard(() => NavigateAsync(web, url));
    }

    /// <summary>Google Translate with the text, into English when it is mostly Korean, otherwise into Korean.</summary>
    public static void OpenTranslate(string text)
    {
        var web = Show("번역", 600, 640);
        _page = Guard(async () =>
        {
            // The recipe decides the page and the direction (Recipe.MostlyHangul through VarsFor).
            // The text travels in the address, so only its first piece goes: what one page of the
            // recipe takes.
            var r = await Recipes.GetAsync("translate");
            return await NavigateAsync(web, r.Fill(r.OpenUrl ?? r.Url, r.Split(text)[0], r.VarsFor(text)));
        });
    }

    /// <summary>The Naver speller page of the "spell" recipe, with the text put in its box and checked.</summary>
    public static void OpenSpeller(string text)
    {
        var web = Show("맞춤법 검사", 600, 720);
        _page = Guard(async () =>
        {
            var r = await Recipes.GetAsync("spell");
            // The box takes one piece of the recipe (the speller's own limit).
            var piece = r.Split(text)[0];
            if (!await NavigateAsync(web, r.Fill(r.Url, piece, r.VarsFor(text)))) return false;
            // Nothing copied: the empty speller is what there is to show.
            if (string.IsNullOrWhiteSpace(text)) return true;
            // The box is drawn by the page's own script after the load.
            var hasBox = "!!document.querySelector(" + JsonSerializer.Serialize(r.InputSelector) + ")";
            var until = DateTime.UtcNow.AddMilliseconds(r.TimeoutMs);
            while (JsonSerializer.Deserialize<bool?>(await web.CoreWebView2.ExecuteScriptAsync(hasBox)) != true)
            {
                if (DateTime.UtcNow > until) return false;
                await Task.Delay(150);
            }
            await web.CoreWebView2.ExecuteScriptAsync(WebEngine.FillScript(r, piece));
            return true;
        });
    }

    /// <summary>The Naver dictionary with the word looked up; no word opens the empty dictionary.</summary>
    public static void OpenDictionary(DictKind kind, string? word)
    {
        var (title, home, width, height) = kind switch
        {
            DictKind.Korean => ("국어사전", "https://ko.dict.naver.com/", 560.0, 720.0),
            DictKind.English => ("영어사전", "https://en.dict.naver.com/", 560.0, 720.0),
            // The mobile all-in-one dictionary fits the small window.
            _ => ("작은 사전", "https://m.dict.naver.com/", 380.0, 560.0),
        };
        word = word?.Trim();
        var url = string.IsNullOrEmpty(word) ? home : home + "#/search?query=" + Uri.EscapeDataString(word);
        var web = Show(title, width, height);
        _page = Guard(() => NavigateAsync(web, url));
    }

    /// <summary>A new visible window with no page, for the close test.</summary>
    public static void OpenBlankForTest()
    {
        Show("미니 브라우저", 520, 720);
        _page = Task.FromResult(false);
    }

    /// <summary>
    /// Waits waitMs for the page just opened to load and show its answer, then writes what the
    /// window shows to png. False when no page loaded, the window is gone or the capture failed.
    /// </summary>
    public static async Task<bool> CaptureAsync(string png, int waitMs)
    {
        var (web, page) = (_web, _page);
        await Task.Delay(waitMs);
        // A page still loading after waitMs counts as not loaded.
        // The window check comes first: a closed window's control is disposed and throws when read.
        if (web is null || web != _web || web.CoreWebView2 is null || !page.IsCompleted || !page.Result) return false;
        try
        {
            using var f = File.Create(png);
            await web.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, f);
            return true;
        }
        catch (Exception e) { Log.Write("mini browser: capture failed (" + e.GetType().Name + ")"); return false; }
    }

    /// <summary>Closes the previous mini browser and opens a new one, bottom right, in front.</summary>
    private static WebView2 Show(string title, double width, double height)
    {
        _window?.Close();
        var web = new WebView2();
        var w = new Window
        {
            Title = "퀵클릭 — " + title,
            // Without the system caption, the bar built below is the only way to drag or close.
            WindowStyle = WindowStyle.None,
            ResizeMode = ResizeMode.NoResize,
            Topmost = true,
            ShowInTaskbar = true,
            Width = width,
            Height = height,
            Background = Ui.Panel,
            BorderBrush = Ui.Track,
            BorderThickness = new Thickness(1),
        };
        Ui.PlaceBottomRight(w);

        var bar = new DockPanel { Margin = new Thickness(14, 8, 8, 6) };
        var x = Ui.CloseX(w.Close, 12, "닫기 (Esc)");
        DockPanel.SetDock(x, Dock.Right);
        bar.Children.Add(x);
        bar.Children.Add(new TextBlock
        {
            Text = title, FontFamily = Ui.Font, FontSize = 15, FontWeight = FontWeights.SemiBold,
            Foreground = Ui.Text, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis,
        });
        // DragMove throws unless the left button is down.
        bar.MouseLeftButtonDown += (_, e) => { if (e.ButtonState == MouseButtonState.Pressed) try { w.DragMove(); } catch { } };

        var root = new DockPanel();
        DockPanel.SetDock(bar, Dock.Top);
        root.Children.Add(bar);
        root.Children.Add(web);
        w.Content = root;

        // The WebView2 control passes Esc on to the window as a key event even while the page has
        // the focus, so one handler covers both. The close waits until that event has finished
        // routing: disposing the control inside its own key forwarding can throw.
        w.PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape) w.Dispatcher.BeginInvoke(w.Close); };
        // Every new core gets the host check before its first navigation.
        web.CoreWebView2InitializationCompleted += (_, e) => { if (e.IsSuccess) KeepToHosts(web.CoreWebView2); };
        w.Closed += (_, _) =>
        {
            web.Dispose();
            if (_window == w) { _window = null; _web = null; }
        };
        _window = w;
        _web = web;
        w.Show();
        w.Activate();
        return web;
    }

    private static void KeepToHosts(CoreWebView2 core)
    {
        var s = core.Settings;
        s.AreDevToolsEnabled = false;
        s.IsStatusBarEnabled = false;
        // Redirects pass through NavigationStarting as well, so a listed page cannot lead away.
        core.NavigationStarting += (_, e) =>
        {
            if (IsAllowed(e.Uri)) return;
            e.Cancel = true;
            Log.Write("mini browser: navigation off the list cancelled");
        };
        // A pop-up to a listed page opens in this window; any other is dropped.
        core.NewWindowRequested += (_, e) =>
        {
            e.Handled = true;
            if (IsAllowed(e.Uri)) core.Navigate(e.Uri);
        };
    }

    /// <summary>True once the page has loaded; a failed load, a cancelled one or 20 s without an end give false.</summary>
    private static async Task<bool> NavigateAsync(WebView2 web, string url)
    {
        if (web.CoreWebView2 is null)
        {
            if (_env is null || _env.IsFaulted)
                _env = CoreWebView2Environment.CreateAsync(userDataFolder: Path.Combine(AppData.Dir, "MiniBrowser"));
            await web.EnsureCoreWebView2Async(await _env);
        }
        var core = web.CoreWebView2!;
        var done = new TaskCompletionSource<bool>();
        void OnDone(object? s, CoreWebView2NavigationCompletedEventArgs e) => done.TrySetResult(e.IsSuccess);
        core.NavigationCompleted += OnDone;
        try
        {
            core.Navigate(url);
            return await Task.WhenAny(done.Task, Task.Delay(20000)) == done.Task && done.Task.Result;
        }
        finally { core.NavigationCompleted -= OnDone; }
    }

    /// <summary>
    /// The page work runs on its own after Open returns, so a failure (no WebView2 runtime, the
    /// window closed while loading) is logged here by type and read as a page that did not load.
    /// </summary>
    private static async Task<bool> Guard(Func<Task<bool>> load)
    {
        try { return await load(); }
        catch (Exception e) { Log.Write("mini browser: page failed (" + e.GetType().Name + ")"); return false; }
    }
}
