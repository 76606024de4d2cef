using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace ValroNor;

// One invisible browser window, started on first use and kept for the whole
// life of the app. Recipe pages on the allowed hosts are driven through here;
// a page that asks for a robot check has to be solved by a person, so the
// window is then brought on screen until the check is gone.
sealed class WebEngine
{
    public static WebEngine Shared { get; } = new();

    // Who may be driven through a real browser at all.
    public static readonly string[] AllowedHosts =
    {
        "translate.google.co.kr", "translate.google.com",
        "search.naver.com", "m.search.naver.com",
    };

    /// <summary>
    /// Needs an absolute https address whose host exactly matches a listed one, ignoring case.
    /// Subdomains not listed, and null or unparsable input, give false.
    /// </summary>
    public static bool IsAllowed(string? url)
        => Uri.TryCreate(url, UriKind.Absolute, out var u) && u.Scheme == "https"
           && AllowedHosts.Contains(u.Host, StringComparer.OrdinalIgnoreCase);

    private Window? _window;
    private WebView2? _web;
    private Task? _starting;
    private readonly SemaphoreSlim _busy = new(1, 1);   // one page job at a time

    // Per-host courtesy gap, so hammering a host never leaks past what the
    // site allows, even between calls that come from different lookups.
    private readonly Dictionary<string, DateTime> _lastUse = new();

    /// <summary>
    /// The first call's task is cached, so every caller, early or late, awaits the same single
    /// start.
    /// </summary>
    public Task StartAsync() => _starting ??= StartCore();

    private async Task StartCore()
    {
        _web = new WebView2();

        // A visible owner window so WebView2 focuses and renders like it
        // does for a tab the user opened themselves. Parked far off-screen
        // until a robot check needs a person. The browser keeps state next
        // to the other app files.
        _window = new Window
        {
            Title = "퀵클릭 — 웹 작업",
            Width = 1100,
            Height = 820,
            Left = -32000,
            Top = -32000,
            WindowStyle = WindowStyle.ToolWindow,
            ShowInTaskbar = false,
            ShowActivated = false,
            Content = _web,
        };
        // Closing only hides the window, so it lives as long as the app does and
        // HandleCaptchaAsync can treat a hidden window as given up.
        _window.Closing += (_, e) => { e.Cancel = true; Hide(); };
        _window.Show();

        var env = await CoreWebView2Environment.CreateAsync(
            userDataFolder: Path.Combine(AppData.Dir, "WebEngine"));
        await _web.EnsureCoreWebView2Async(env);
        var s = _web.CoreWebView2.Settings;
        s.AreDefaultContextMenusEnabled = false;
        s.IsStatusBarEnabled = false;
        s.AreDevToolsEnabled = false;
        // Pop-ups are swallowed, so every page stays in this one view.
        _web.CoreWebView2.NewWindowRequested += (_, e) => e.Handled = true;
        Log.Write("web engine ready");
    }

    private void Hide()
    {
        if (_window is null) return;
        _window.Left = -32000;
        _window.Top = -32000;
        _window.ShowInTaskbar = false;
    }

    private void ShowForPerson(string title)
    {
        if (_window is null) return;
        _window.Title = title;
        _window.ShowInTaskbar = true;
        var area = SystemParameters.WorkArea;
        _window.Left = area.Left + (area.Width - _window.Width) / 2;
        _window.Top = area.Top + (area.Height - _window.Height) / 2;
        _window.Activate();
    }

    private async Task Gap(string url, int minMs, CancellationToken ct)
    {
        var host = new Uri(url).Host;
        if (_lastUse.TryGetValue(host, out var prev))
        {
            // Never less than 1000 ms apart, even when the recipe or the probe asks for 0.
            // Example: the last use was at 12.000 s with minMs 2500, so the next call waits until
            // 14.500 s. The time is recorded after the wait, so the gap runs from one start to the
            // next.
            var wait = prev.AddMilliseconds(Math.Max(1000, minMs)) - DateTime.UtcNow;
            if (wait > TimeSpan.Zero) await Task.Delay(wait, ct);
        }
        _lastUse[host] = DateTime.UtcNow;
    }

    public async Task NavigateAsync(string url, int minIntervalMs, CancellationToken ct)
    {
        if (!IsAllowed(url))
            throw new InvalidOperationException("recipe address not allowed: " + new Uri(url).Host);
        await StartAsync();
        await Gap(url, minIntervalMs, ct);
        var done = new TaskCompletionSource<bool>();
        void OnDone(object? s, CoreWebView2NavigationCompletedEventArgs e)
            => done.TrySetResult(e.IsSuccess);
        _web!.CoreWebView2.NavigationCompleted += OnDone;
        try
        {
            _web.CoreWebView2.Navigate(url);
            using var reg = ct.Register(() => done.TrySetCanceled());
            // Neither a slow load nor a failed one (IsSuccess false) throws here. After 20 s the
            // job simply goes on, and the later waits for selectors or answers decide.
            if (await Task.WhenAny(done.Task, Task.Delay(20000, ct)) != done.Task)
                Log.Write("web engine: page load slow, carrying on");
        }
        finally { _web.CoreWebView2.NavigationCompleted -= OnDone; }
    }

    public string CurrentUrl => _web?.CoreWebView2?.Source ?? "";

    public async Task<JsonNode?> EvalAsync(string script)
    {
        await StartAsync();
        var raw = await _web!.CoreWebView2.ExecuteScriptAsync(script);
        // ExecuteScriptAsync hands back the result as JSON text, so a script returning null or
        // undefined parses to a null node.
        return JsonNode.Parse(raw);
    }

    // Put a file in an <input type=file> without opening any file dialog.
    // DevTools protocol: locate the element by selector and set its files.
    public async Task SetFileInputAsync(string selector, string path)
    {
        await StartAsync();
        var core = _web!.CoreWebView2;
        var doc = JsonNode.Parse(await core.CallDevToolsProtocolMethodAsync("DOM.getDocument", "{\"depth\":0}"))!;
        var root = doc["root"]!["nodeId"]!.GetValue<int>();
        var q = JsonNode.Parse(await core.CallDevToolsProtocolMethodAsync("DOM.querySelector",
            JsonSerializer.Serialize(new { nodeId = root, selector })))!;
        var node = q["nodeId"]!.GetValue<int>();
        // DOM.querySelector reports no match as nodeId 0.
        if (node == 0) throw new InvalidOperationException("file input not found: " + selector);
        await core.CallDevToolsProtocolMethodAsync("DOM.setFileInputFiles",
            JsonSerializer.Serialize(new { files = new[] { path }, nodeId = node }));
    }

    // A download link opens a save dialog in the real browser. Catch the
    // download instead and answer it with the given path.
    public async Task<bool> CaptureDownloadAsync(string path, TimeSpan timeout, CancellationToken ct)
    {
        await StartAsync();
        var core = _web!.CoreWebView2;
        var done = new TaskCompletionSource<bool>();
        void Starting(object? s, CoreWebView2DownloadStartingEventArgs e)
        {
            // Applies to every download that starts while subscribed. The first one to complete or
            // be interrupted decides the result.
            e.ResultFilePath = path;
            e.Handled = true;   // no dialog
            e.DownloadOperation.StateChanged += (op, _) =>
            {
                var state = ((CoreWebView2DownloadOperation)op).State;
                if (state == CoreWebView2DownloadState.Completed) done.TrySetResult(true);
                else if (state == CoreWebView2DownloadState.Interrupted) done.TrySetResult(false);
            };
        }
        // Callers create this task before clicking. Once the engine has started, the awaited
        // StartAsync task is already complete, so this subscription runs synchronously inside the
        // call and a download fired by the following click cannot be missed.
        core.DownloadStarting += Starting;
        try
        {
            using var reg = ct.Register(() => done.TrySetCanceled());
            // On timeout the result is false, and the handler is removed on the way out.
            if (await Task.WhenAny(done.Task, Task.Delay(timeout, ct)) != done.Task) return false;
            return await done.Task;
        }
        finally { core.DownloadStarting -= Starting; }
    }

    // A robot check answered by nobody: put the page in front of the person.
    // Returns true once the captcha is gone, false when the user walks away.
    public async Task<bool> HandleCaptchaAsync(Recipe r, CancellationToken ct)
    {
        if (!await IsCaptchaAsync(r)) return true;
        Log.Write("web engine: robot check on " + r.Source + ", shown to the person");
        ShowForPerson(r.Source + " 로봇 확인 — 직접 풀어 주세요 (퀵클릭)");
        var until = DateTime.UtcNow.AddMinutes(5);
        try
        {
            while (DateTime.UtcNow < until)
            {
                await Task.Delay(700, ct);
                // Closing is cancelled and only calls Hide, which parks the window at -32000;
                // ShowForPerson always centres it inside the work area, so a Left below -10000 can
                // only mean the person closed it.
                if (_window!.Left < -10000) return false;   // closed, give up
                if (!await IsCaptchaAsync(r)) return true;
            }
            return false;
        }
        finally { Hide(); }
    }

    private async Task<bool> IsCaptchaAsync(Recipe r)
    {
        var url = CurrentUrl;
        // Address fragments are tried first and cost no script. With no selectors the check ends
        // there.
        if (r.CaptchaUrlParts.Any(p => url.Contains(p, StringComparison.OrdinalIgnoreCase))) return true;
        if (r.CaptchaSelectors.Length == 0) return false;
        var script = JsonSerializer.Serialize(r.CaptchaSelectors) + ".some(s => document.querySelector(s))";
        return (await EvalAsync(script))?.GetValue<bool>() ?? false;
    }

    // Text recipe: fill the search box, wait for the answer, read it off the
    // page. `extract` lists the selectors whose text is read; `submit` is
    // a selector to click (empty means none).
    // The whole job has a deadline, so a slow service never wedges the queue.
    public async Task<string> RunPieceAsync(Recipe r, string text,
        IReadOnlyDictionary<string, string>? vars, CancellationToken ct)
    {
        // Acquired outside the try, so the finally releases only a slot that was actually taken; a
        // cancelled wait releases nothing.
        await _busy.WaitAsync(ct);
        var sw = System.Diagnostics.Stopwatch.StartNew();
        // Worked out before the try so every wrapped failure can carry the address to open.
        // OpenUrl falls back to Url.
        var openUrl = r.Fill(r.OpenUrl ?? r.Url, text, vars);
        try
        {
            var url = r.Fill(r.Url, text, vars);
            if (r.InputMode == "url")
            {
                await NavigateAsync(url, r.MinIntervalMs, ct);
            }
            else
            {
                var onPage = CurrentUrl.StartsWith(url.Split('#')[0], StringComparison.OrdinalIgnoreCase)
                             && (await EvalAsync("!!document.querySelector(" + JsonSerializer.Serialize(r.InputSelector) + ")"))?.GetValue<bool>() == true;
                if (!onPage) await NavigateAsync(url, r.MinIntervalMs, ct);
                else await Gap(url, r.MinIntervalMs, ct);
                if (!await HandleCaptchaAsync(r, ct))
                    throw new WebRecipeException("로봇 확인을 마치지 못했습니다.", r.Source, openUrl);
                await WaitForAsync("!!document.querySelector(" + JsonSerializer.Serialize(r.InputSelector) + ")", r.TimeoutMs, ct);
                // Pages keep old results around, so take their slate clean
                // BEFORE filling: the read then waits for the new answer
                // instead of grabbing the previous one.
                await EvalAsync(JsonSerializer.Serialize(r.ExtractSelectors) + ".forEach(s => document.querySelectorAll(s).forEach(e => e.innerHTML = ''))");
                await EvalAsync(FillScript(r, text));
            }

            // Wait for the answer: stable while the page is still working
            // through it, and a robot check in the middle of it is put in
            // front of the person instead of failing.
            if (!await HandleCaptchaAsync(r, ct))
                throw new WebRecipeException("로봇 확인을 마치지 못했습니다.", r.Source, openUrl);
            // The answer counts only when it is non-blank and has read the same for StableMs. With
            // polls about 150 ms apart, a StableMs of 600 needs roughly five equal reads.
            // TimeoutMs is counted from here, and time spent on a robot check inside the loop
            // counts against it.
            string? last = null;
            var stableSince = DateTime.UtcNow;
            var deadline = DateTime.UtcNow.AddMilliseconds(r.TimeoutMs);
            var filledAt = DateTime.UtcNow;
            while (DateTime.UtcNow < deadline)
            {
                ct.ThrowIfCancellationRequested();
                var now = await ReadAsync(r);

                // A page can still be warming up when we type, and then the
                // value is lost before the site is listening. Type again if
                // nothing has come back after a few seconds.
                if (r.InputMode != "url" && string.IsNullOrWhiteSpace(now)
                    && (DateTime.UtcNow - filledAt).TotalMilliseconds > 3000)
                {
                    Log.Write("web recipe " + r.Id + ": no answer yet, pressing again");
                    await EvalAsync(FillScript(r, text));
                    filledAt = DateTime.UtcNow;
                }
                if (now != last)
                {
                    last = now;
                    stableSince = DateTime.UtcNow;
                }
                else if (!string.IsNullOrWhiteSpace(now)
                         && (DateTime.UtcNow - stableSince).TotalMilliseconds >= r.StableMs)
                {
                    Log.Write($"web recipe {r.Id}: ok in {sw.ElapsedMilliseconds} ms");
                    return now;
                }
                if (await IsCaptchaAsync(r) && !await HandleCaptchaAsync(r, ct))
                    throw new WebRecipeException("로봇 확인을 마치지 못했습니다.", r.Source, openUrl);
                await Task.Delay(150, ct);
            }
            Log.Write($"web recipe {r.Id}: no result after {sw.ElapsedMilliseconds} ms");
            throw new WebRecipeException(r.Source + "에서 결과를 받지 못했습니다.", r.Source, openUrl);
        }
        catch (WebRecipeException) { throw; }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            // Every other failure becomes the same user message; only the exception type goes to
            // the log.
            Log.Write($"web recipe {r.Id}: failed ({ex.GetType().Name})");
            throw new WebRecipeException(r.Source + "에서 결과를 받지 못했습니다.", r.Source, openUrl);
        }
        finally { _busy.Release(); }
    }

    // File recipe: open the page, drop the file into its file box (no file
    // dialog, the recipe names the input by selector), press the start
    // button, then wait for the result. The result is either text on the
    // page (`extract`) or a download of some by-product the site makes (e.g.
    // the OCR time-stamped copy): if a `download` selector is set, catching
    // that download decides success and the file is saved to `savePath`.
    // Returns (text or null, whether a file was saved, detected value).
    public async Task<(string? text, bool hasFile, string? detected)> RunFileAsync(Recipe r, string file, string savePath,
        IReadOnlyDictionary<string, string>? vars, CancellationToken ct)
    {
        await _busy.WaitAsync(ct);
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var openUrl = r.Fill(r.OpenUrl ?? r.Url, "", vars);
        var stage = "load";
        try
        {
            await NavigateAsync(r.Fill(r.Url, "", vars), r.MinIntervalMs, ct);
            if (!await HandleCaptchaAsync(r, ct))
                throw new WebRecipeException("로봇 확인을 마치지 못했습니다.", r.Source, openUrl);
            stage = "file box";
            await WaitForAsync("!!document.querySelector(" + Sel(r.InputSelector) + ")", 15000, ct);
            stage = "upload";
            await SetFileInputAsync(r.InputSelector, file);

            // A submit selector is pressed once the file is in.
            if (r.SubmitSelector.Length > 0)
            {
                stage = "start button";
                var btn = Visible(r.SubmitSelector);
                await WaitForAsync("!!" + btn, 30000, ct, r);
                if (await IsCaptchaAsync(r) && !await HandleCaptchaAsync(r, ct))
                    throw new WebRecipeException("로봇 확인을 마치지 못했습니다.", r.Source, openUrl);
                await Task.Delay(400, ct);   // let the page settle before the real press
                await EvalAsync(btn + "?.click()");
            }

            // Result text on the page (OCR box under the photo).
            string? text = null;
            var deadline = DateTime.UtcNow.AddMilliseconds(r.TimeoutMs);
            // Without extract selectors the text stays null, so a download has to succeed instead.
            if (r.ExtractSelectors.Length > 0)
            {
                stage = "text result";
                string? last = null;
                var since = DateTime.UtcNow;
                while (true)
                {
                    // Thrown as a TimeoutException so the catch below logs it under this stage.
                    if (DateTime.UtcNow > deadline) throw new TimeoutException("no text");
                    ct.ThrowIfCancellationRequested();
                    var now = await ReadAsync(r);
                    if (now != last) { last = now; since = DateTime.UtcNow; }
                    else if (!string.IsNullOrWhiteSpace(now)
                             && (DateTime.UtcNow - since).TotalMilliseconds >= r.StableMs)
                    {
                        text = now; break;
                    }
                    if (await IsCaptchaAsync(r) && !await HandleCaptchaAsync(r, ct))
                        throw new WebRecipeException("로봇 확인을 마치지 못했습니다.", r.Source, openUrl);
                    await Task.Delay(200, ct);
                }
            }
            // Optional detection script from the recipe, run on the page.
            string? detected = null;
            if (r.Extra.TryGetValue("detect", out var detectScript))
                detected = (await EvalAsync(detectScript))?.GetValue<string>();
            var hasFile = false;

            // Optional by-product download (e.g. OCR's time-stamped copy),
            // grabbed the moment its button is pressed.
            stage = "download button";
            if (r.Extra.TryGetValue("download", out var dlButton))
            {
                // Waits at least 5 s, otherwise whatever is left of the job's deadline. Example:
                // with 3 s left it waits 5000 ms; with 40 s left, 40000 ms; with a deadline
                // already past, 5000 ms.
                await WaitForAsync("!!" + Visible(dlButton),
                    Math.Max(5000, (int)(deadline - DateTime.UtcNow).TotalMilliseconds), ct, r);
                if (await IsCaptchaAsync(r) && !await HandleCaptchaAsync(r, ct))
                    throw new WebRecipeException("로봇 확인을 마치지 못했습니다.", r.Source, openUrl);
                // Started before the click for the same reason as in CaptureDownloadAsync: the
                // handler must be in place when the download begins.
                var dl = CaptureDownloadAsync(savePath, TimeSpan.FromSeconds(120), ct);
                await EvalAsync(Visible(dlButton) + "?.click()");
                stage = "download";
                hasFile = await dl;
                if (!hasFile)
                {
                    // A failed or timed-out download may leave a partial file behind; it is
                    // removed, and any error while deleting is ignored.
                    try { File.Delete(savePath); } catch { }
                }
            }
            Log.Write($"web recipe {r.Id}: {(hasFile ? "saved" : "no file")}{(text != null ? ", text" : "")} in {sw.ElapsedMilliseconds} ms");
            // The job succeeds only with text, a saved file, or both.
            if (!hasFile && text == null)
                throw new WebRecipeException(r.Source + "에서 결과를 받지 못했습니다.", r.Source, openUrl);
            return (text, hasFile, detected);
        }
        catch (WebRecipeException) { throw; }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            Log.Write($"web recipe {r.Id}: failed at {stage} after {sw.ElapsedMilliseconds} ms ({ex.GetType().Name})");
            throw new WebRecipeException(r.Source + "에서 결과를 받지 못했습니다.", r.Source, openUrl);
        }
        finally { _busy.Release(); }
    }

    // Pick the element a rendered page actually offers (some sites keep a
    // hidden decoy element with the same id earlier in the page).
    private static string Visible(string selector) =>
        "[...document.querySelectorAll(" + JsonSerializer.Serialize(selector) + ")]"
        + ".find(b => b.offsetParent && !b.disabled)";

    private async Task WaitForAsync(string condition, int timeoutMs, CancellationToken ct,
        Recipe? captchaOf = null)
    {
        var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (DateTime.UtcNow < deadline)
        {
            ct.ThrowIfCancellationRequested();
            if ((await EvalAsync(condition))?.GetValue<bool>() == true) return;
            // Returns early, with the condition unmet, as soon as a robot check shows up. Every
            // caller that passes a recipe checks for the captcha again right after.
            if (captchaOf is not null && await IsCaptchaAsync(captchaOf)) return; // caller re-checks
            await Task.Delay(150, ct);
        }
        throw new TimeoutException("waited too long");
    }

    /// <summary>
    /// Selectors are tried in order and the first that matches anything wins. Rendered matches are
    /// preferred, hidden ones are used only when nothing is rendered, and null comes back when
    /// nothing matches at all.
    /// </summary>
    private static string ReadScript(Recipe r) =>
        $$"""
        (() => {
          for (const sel of {{JsonSerializer.Serialize(r.ExtractSelectors)}}) {
            const els = [...document.querySelectorAll(sel)];
            const shown = els.filter(e => e.offsetParent);
            if (shown.length) els.splice(0, els.length, ...shown); // pages keep hidden copies (the original picture, other tabs)
            if (els.length) return els.map(e => {{(r.ExtractAs == "html" ? "e.innerHTML" : r.ExtractAs == "alt" ? "e.getAttribute('alt') || ''" : "e.innerText ?? e.textContent")}}).join({{JsonSerializer.Serialize(r.ExtractJoin)}});
          }
          return null;
        })()
        """;

    private async Task<string?> ReadAsync(Recipe r)
        => (await EvalAsync(ReadScript(r)))?.GetValue<string>();

    /// <summary>
    /// The native value setter is called so pages that track the box's value themselves notice the
    /// change. An empty submit selector is falsy in the script, so nothing is clicked.
    /// </summary>
    internal static string FillScript(Recipe r, string text) =>
        $$"""
        (() => {
          const box = document.querySelector({{JsonSerializer.Serialize(r.InputSelector)}});
          box.focus();
          const proto = box.tagName === 'TEXTAREA' ? HTMLTextAreaElement.prototype : HTMLInputElement.prototype;
          Object.getOwnPropertyDescriptor(proto, 'value').set.call(box, {{JsonSerializer.Serialize(text)}});
          box.dispatchEvent(new Event('input', { bubbles: true }));
          box.dispatchEvent(new Event('change', { bubbles: true }));
          box.dispatchEvent(new KeyboardEvent('keyup', { bubbles: true }));
          const go = {{JsonSerializer.Serialize(r.SubmitSelector)}};
          if (go) document.querySelector(go)?.click();
          return true;
        })()
        """;

    // ---- probe CLI: one URL, run the script file, print results, exit ----
    // Each step separated by a line containing only '//--step'.
    public static int Probe(string url, string scriptFile, string outFile)
    {
        var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        var code = 1;
        app.Dispatcher.BeginInvoke(async () =>
        {
            try
            {
                await Shared.NavigateAsync(url, 0, CancellationToken.None);
                await Task.Delay(2500);
                // The separator must use bare "\n" line ends; a file with "\r\n" line ends stays
                // one single step.
                var steps = File.ReadAllText(scriptFile).Split("\n//--step\n");
                var results = new List<string>();
                foreach (var step in steps)
                {
                    if (step.StartsWith("@upload "))
                    {
                        // Format is "@upload selector|path". The prefix is 8 characters long.
                        var parts = step[8..].Trim().Split('|');
                        await Shared.SetFileInputAsync(parts[0], parts[1]);
                        results.Add("uploaded " + parts[1]);
                        await Task.Delay(2500);   // let the page look at the file
                    }
                    else if (step.StartsWith("@download "))
                    {
                        // Format is "@download script|savePath": the script is run to start the
                        // download, and the file goes to savePath.
                        var parts = step[10..].Trim().Split('|');
                        var dl = Shared.CaptureDownloadAsync(parts[1], TimeSpan.FromSeconds(60), CancellationToken.None);
                        await Shared.EvalAsync(parts[0]);
                        results.Add("download: " + await dl);
                    }
                    else
                    {
                        var v = await Shared.EvalAsync(step);
                        results.Add(v?.ToJsonString(new JsonSerializerOptions { WriteIndented = true,
                            Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }) ?? "null");
                        await Task.Delay(2500);
                    }
                }
                File.WriteAllText(outFile, "url: " + Shared.CurrentUrl + "\n" + string.Join("\n----\n", results));
                // The exit code turns 0 only after every step ran and the output was written.
                code = 0;
            }
            catch (Exception ex) { File.WriteAllText(outFile, "FAIL " + ex); }
            app.Shutdown();
        }, DispatcherPriority.Normal);
        app.Run();
        return code;
    }

    internal static string Sel(string s) => JsonSerializer.Serialize(s);
}
