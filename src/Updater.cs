using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace ValroNor;

/// <summary>
/// 자기 업데이트.
///
/// 리모컨에서 가장 위험한 경로다. 여기가 뚫리면 파일이 아니라 권한을 내준다.
/// 그래서 세 가지를 막는다.
///  ① 받은 파일의 sha256 이 알림책에 적힌 값과 다르면 버린다. (무결성)
///  ② 서명자가 CN=brivalor 가 아니면 버린다. (진짜 주인)
///  ③ 즉시 설치하지 않는다. 설치 파일만 받아 두고,
///     사용자가 설치 버튼을 누를 때 돌린다.
/// </summary>
internal static class Updater
{
    /// <summary>주인의 인증서 별명. 이 이름이 서명자가 아니면 받은 파일은 그 즉시 버린다.</summary>
    private const string Signer = "CN=brivalor";

    /// <summary>알림책 주소. 시험 중에는 로컬 파일을 가리키게 해서 돌려 본다.</summary>
    internal static string FeedUrl = "https://updates.example/version.json";

    /// <summary>
    /// Test repoints this directory. Drop deletes only paths under it.
    /// </summary>
    internal static string Dir = Path.Combine(AppData.Dir, "update");

    /// <summary>
    /// HttpClient 하나. 호출마다 만들면 소켓이 묶이니까 한 번만 만든다.
    /// 설치 파일을 끝까지 받을 수 있게 기본 제한 시간을 30분으로 넉넉하게 잡고,
    /// 알림책 읽기는 20초로 따로 묶는다.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(30) };

    private static DispatcherTimer? _timer;
    private static bool _busy;

    /// <summary>설치할 수 있게 준비된 갱신.</summary>
    public static Ready? Waiting { get; private set; }
    public static event Action? WaitingChanged;

    /// <summary>설치된 버전. 빌드 번호가 없으면 0 으로 본다.</summary>
    public static Version Current
    {
        get
        {
            // An unset Build is -1, so it is clamped to 0 and Revision is dropped. This lets "2.0"
            // and "2.0.0" compare equal with the feed version.
            var v = typeof(Updater).Assembly.GetName().Version ?? new(0, 0, 0);
            return new(v.Major, v.Minor, Math.Max(0, v.Build));
        }
    }

    /// <summary>
    /// 켤 때 10분 뒤, 그 뒤에는 24시간마다 한 번씩 확인한다.
    /// 준비된 갱신이 있으면 알림을 띄운다.
    /// </summary>
    public static void Start(Dispatcher ui)
    {
        CleanOld();
        _timer = new(DispatcherPriority.Background, ui) { Interval = TimeSpan.FromMinutes(10) };
        _timer.Tick += async (_, _) =>
        {
            // Only the first tick waits 10 minutes; every later one waits 24 hours.
            _timer.Interval = TimeSpan.FromHours(24);
            Log.Write("update check: " + await CheckAsync(ui));
            if (Waiting != null) ShowBubble();
        };
        _timer.Start();
    }

    /// <summary>
    /// 새 버전 확인 + 새 버전 받기.
    /// 반환값은 왜 이렇게 됐는지 적힌 한 줄이다. 로그와 시험에서 쓴다.
    /// </summary>
    internal static async Task<string> CheckAsync(Dispatcher ui)
    {
        // An overlapping check returns "busy". The finally block always clears the flag.
        if (_busy) return "busy";
        _busy = true;
        string part = "";
        try
        {
            var json = await ReadText(FeedUrl);
            var feed = JsonSerializer.Deserialize<Feed>(json);
            if (feed == null) return "no feed";
            if (!feed.enabled) return "disabled";
            if (!Version.TryParse(feed.version, out var v)) return "bad version";
            // The feed version is normalized the same way as Current before comparing.
            v = new(v.Major, v.Minor, Math.Max(0, v.Build));
            if (v <= Current) return "up to date";
            // Bucket is 0..99. With rollout 25, buckets 0..24 update; rollout 0 excludes everyone
            // and 100 includes everyone.
            if (Bucket() >= Math.Clamp(feed.rollout, 0, 100)) return "not in rollout";
            if (string.IsNullOrWhiteSpace(feed.sha256) || string.IsNullOrWhiteSpace(feed.url) || !Allowed(feed.url)) return "bad feed";

            Directory.CreateDirectory(Dir);
            var final = Path.Combine(Dir, $"ValroNor_Setup_{v}.exe");
            // An earlier download is reused only if its hash and signature still pass; otherwise
            // it is fetched again.
            if (!File.Exists(final) || !Hash(final).Equals(feed.sha256.Trim(), StringComparison.OrdinalIgnoreCase) || !Trusted(final))
            {
                // Bytes land in a .part file so a partial download never carries the final name.
                // CleanOld deletes leftover .part files.
                part = final + ".part";
                await Download(feed.url, part);
                // The cheap hash check runs first, then Authenticode, then the signer subject.
                // Each failure deletes the .part file.
                if (!Hash(part).Equals(feed.sha256.Trim(), StringComparison.OrdinalIgnoreCase)) { Drop(part); return "dropped: sha256 mismatch"; }
                if (!Native.VerifyAuthenticode(part)) { Drop(part); return "dropped: signature not trusted"; }
                if (!SignedByUs(part)) { Drop(part); return "dropped: signed by someone else"; }
                File.Move(part, final, true);
                // Cleared so the catch block does not delete the file that is now final.
                part = "";
            }

            var ready = new Ready(v.ToString(), final, feed.notes);
            // Waiting is set and the event is raised on the UI thread.
            await ui.InvokeAsync(() => { Waiting = ready; WaitingChanged?.Invoke(); });
            return $"ready {v}";
        }
        catch (Exception ex)
        {
            if (part.Length > 0) Drop(part);
            return "failed: " + ex.GetType().Name;
        }
        finally { _busy = false; }
    }

    /// <summary>
    /// 받을 수 있는 주소는 https:// 뿐이다. 시험 중에는 file:// 도 된다.
    /// </summary>
    private static bool Allowed(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var u) && (u.Scheme == "https" || (TestMode && u.IsFile));
    internal static bool TestMode;

    /// <summary>
    /// 알림책을 읽는다. 로컬 파일이면 그대로 읽고, 아니면 20초 안에 받는다.
    /// </summary>
    private static async Task<string> ReadText(string url)
    {
        // The feed address passes the same scheme check as the download URL.
        if (!Allowed(url)) throw new InvalidOperationException("feed address");
        var u = new Uri(url);
        if (u.IsFile) return await File.ReadAllTextAsync(u.LocalPath);
        // This 20-second limit applies only to the feed; the client's 30-minute timeout still
        // covers downloads.
        using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(20));
        return await Http.GetStringAsync(u, cts.Token);
    }

    private static async Task Download(string url, string to)
    {
        var u = new Uri(url);
        if (u.IsFile) { File.Copy(u.LocalPath, to, true); return; }
        // ResponseHeadersRead streams the body to disk instead of buffering the whole installer in
        // memory.
        using var resp = await Http.GetAsync(u, HttpCompletionOption.ResponseHeadersRead);
        resp.EnsureSuccessStatusCode();
        await using var src = await resp.Content.ReadAsStreamAsync();
        await using var dst = File.Create(to);
        await src.CopyToAsync(dst);
    }

    private static string Hash(string path)
    {
        using var fs = File.OpenRead(path);
        // ToHexString gives uppercase hex. Callers compare it to the feed value ignoring case,
        // after Trim.
        return Convert.ToHexString(SHA256.HashData(fs));
    }

    /// <summary>갱신 파일은 Authenticode 서명이 유효하고 서명자가 CN=brivalor 일 때만 믿는다.</summary>
    internal static bool Trusted(string path) => Native.VerifyAuthenticode(path) && SignedByUs(path);

    private static bool SignedByUs(string path)
    {
        try
        {
            using var cert = X509Certificate.CreateFromSignedFile(path);
            // Subject 를 쉼표로 나눠, 그 중 한 항목이 정확히 "CN=brivalor" 인지 본다.
            return cert.Subject.Split(',').Select(p => p.Trim()).Contains(Signer, StringComparer.Ordinal);
        }
        catch { return false; }
    }

    private static void Drop(string path) { try { if (path.StartsWith(Dir, StringComparison.OrdinalIgnoreCase) && File.Exists(path)) File.Delete(path); } catch { } }

    /// <summary>
    /// 현재 버전 이하의 설치 파일과 받다 만 .part 파일을 지운다.
    /// </summary>
    private static void CleanOld()
    {
        try
        {
            if (!Directory.Exists(Dir)) return;
            foreach (var f in Directory.GetFiles(Dir, "ValroNor_Setup_*"))
            {
                // "ValroNor_Setup_9.9.9.exe" becomes "9.9.9". Names that do not parse are kept
                // unless they end in .part.
                var name = Path.GetFileNameWithoutExtension(f).Replace("ValroNor_Setup_", "").Replace(".exe", "");
                if (f.EndsWith(".part") || (Version.TryParse(name, out var v) && v <= Current)) Drop(f);
            }
        }
        catch { }
    }

    /// <summary>
    /// 단계적 배포에 쓰는 0~99 번호. 설치마다 한 번 만든 id 의 sha256 으로 정하므로 늘 같다.
    /// id 를 저장할 수 없으면 컴퓨터 이름과 사용자 이름으로 대신한다.
    /// </summary>
    internal static int Bucket()
    {
        var idFile = Path.Combine(AppData.Dir, "install-id");
        string id;
        try
        {
            id = File.Exists(idFile) ? File.ReadAllText(idFile).Trim() : "";
            // Ids shorter than 8 characters are replaced. Writing to .tmp and then moving keeps a
            // half-written file from becoming the id.
            if (id.Length < 8) { id = Guid.NewGuid().ToString("N"); Directory.CreateDirectory(AppData.Dir); File.WriteAllText(idFile + ".tmp", id); File.Move(idFile + ".tmp", idFile, true); }
        }
        catch { id = Environment.MachineName + Environment.UserName; }
        // The first 4 hash bytes form a uint, and mod 100 maps it to 0..99. The same id always
        // yields the same bucket.
        return (int)(BitConverter.ToUInt32(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(id)), 0) % 100);
    }

    private static string SnoozePath => Path.Combine(Dir, "later");

    public static void ShowBubble()
    {
        if (Waiting == null) return;
        try
        {
            // A missing, unreadable or past snooze time lets the bubble show. The time is written
            // with "o" in Later, which round-trips with RoundtripKind.
            if (File.Exists(SnoozePath) && DateTime.TryParse(File.ReadAllText(SnoozePath), null, System.Globalization.DateTimeStyles.RoundtripKind, out var t) && DateTime.Now < t) return;
        }
        catch { }
        UpdateBubble.Show(Waiting);
    }

    /// <summary>하루 동안 알림을 미룬다.</summary>
    internal static void Later()
    {
        try { Directory.CreateDirectory(Dir); File.WriteAllText(SnoozePath, DateTime.Now.AddDays(1).ToString("o")); } catch { }
        Log.Write("update: later");
    }

    /// <summary>
    /// 받아 둔 설치 파일을 다시 검사하고 돌린다. 설치기가 시작되면 앱을 끈다.
    /// </summary>
    public static void Install(Action<string> notify)
    {
        var w = Waiting;
        if (w == null) return;
        // The file is checked again at install time, because it may have changed since the
        // download.
        if (!File.Exists(w.Path) || !Trusted(w.Path))
        {
            Waiting = null; Drop(w.Path);
            notify("업데이트 파일을 다시 받아야 해요. 잠시 뒤 다시 알려 드릴게요.");
            return;
        }
        // The app shuts down only when the installer process actually started.
        if (RunInstaller(w.Path, notify))
            Application.Current?.Shutdown();
    }

    /// <summary>
    /// 설치기를 조용히 돌린다. 사용자가 권한 요청을 거절하면 Win32Exception 이 난다.
    /// </summary>
    internal static bool RunInstaller(string setup, Action<string> notify)
    {
        try
        {
            Log.Write("update: installing");
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(setup,
                "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /UPDATE") { UseShellExecute = true });
            return true;
        }
        catch (System.ComponentModel.Win32Exception) { Log.Write("update: not allowed"); notify("업데이트를 취소했어요. 리모컨에서 언제든 다시 할 수 있어요."); return false; }
        catch (Exception ex) { Log.Write("update start failed: " + ex.GetType().Name); notify("업데이트를 시작하지 못했어요."); return false; }
    }

    /// <summary>
    /// 시험. file:// 알림책으로 CheckAsync 의 경우들을 차례로 돌려 보고, 실패한 수를 돌려준다.
    /// </summary>
    internal static int Test(string folder, string signedSetup)
    {
        TestMode = true;
        Dir = Path.Combine(folder, "update");

        int bad = 0;
        void Check(string name, bool ok) { Log.Write($"test-update {(ok ? "ok  " : "FAIL")} {name}"); if (!ok) bad++; }
        // OnExplicitShutdown keeps the app running with no window. CheckAsync needs this
        // dispatcher for its InvokeAsync.
        var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        app.Dispatcher.BeginInvoke(new Action(async () =>
        {
            try
            {
                var feedPath = Path.Combine(folder, "version.json");
                void FeedJson(string ver, string file, string sha, bool enabled = true, int rollout = 100) =>
                    File.WriteAllText(feedPath, JsonSerializer.Serialize(new { version = ver, url = new Uri(file).AbsoluteUri, sha256 = sha, rollout, enabled, notes = "시험" }));

                FeedUrl = new Uri(feedPath).AbsoluteUri;
                var good = Hash(signedSetup);
                var vendor = Path.Combine(AppContext.BaseDirectory, "cleanup", "vendor",
                                          "TouchEnKey_All_Cleaner.exe");
                var unsigned = Path.Combine(folder, "unsigned.exe");
                File.WriteAllBytes(unsigned, [0x4D, 0x5A, 0x01, 0x02, 0x03, 0x04]);

                FeedJson("9.9.9", signedSetup, good, enabled: false);
                Check("enabled=false does nothing", await CheckAsync(app.Dispatcher) == "disabled");

                FeedJson("1.0.0", signedSetup, good);
                Check("older version: nothing", await CheckAsync(app.Dispatcher) == "up to date");

                FeedJson("9.9.9", signedSetup, good, rollout: 0);
                Check("rollout 0: nothing", await CheckAsync(app.Dispatcher) == "not in rollout");

                FeedJson("9.9.9", signedSetup, new string('0', 64));
                var bad1 = await CheckAsync(app.Dispatcher);
                Check($"① wrong sha256 → dropped ({bad1})",
                    bad1 == "dropped: sha256 mismatch" && Waiting == null && Directory.EnumerateFiles(Dir).Count() == 0);

                // This file has a valid signature whose subject differs from Signer.
                FeedJson("9.9.9", vendor, Hash(vendor));
                var bad2 = await CheckAsync(app.Dispatcher);
                Check($"② signed by another company → dropped ({bad2})",
                    bad2 == "dropped: signed by someone else" && Waiting == null && Directory.EnumerateFiles(Dir).Count() == 0);

                FeedJson("9.9.9", unsigned, Hash(unsigned));
                var bad3 = await CheckAsync(app.Dispatcher);
                Check($"② unsigned → dropped ({bad3})",
                    bad3 == "dropped: signature not trusted" && Waiting == null && Directory.EnumerateFiles(Dir).Count() == 0);

                FeedJson("9.9.9", signedSetup, good);
                var ok = await CheckAsync(app.Dispatcher);
                Check($"③ right hash + brivalor → ready ({ok})",
                    ok == "ready 9.9.9" && Waiting?.Version == "9.9.9" && File.Exists(Waiting!.Path));

                Check("http:// feed refused", !Allowed("http://updates.example/version.json"));

                var bucket = Bucket();
                Check("rollout bucket stable", bucket == Bucket() && bucket >= 0 && bucket < 100);
            }
            catch (Exception ex) { Log.Write("test-update failed: " + ex.GetType().Name + " " + ex.Message); bad++; }
            Log.Write($"test-update done: {bad} failed");
            app.Shutdown();
        }));
        // Run blocks until the app.Shutdown call at the end of the test sequence.
        app.Run();
        return bad;
    }

    public sealed record Ready(string Version, string Path, string Notes);

    private sealed class Feed
    {
        /// <summary>
        /// Property names match the JSON keys exactly, since System.Text.Json matches
        /// case-sensitively by default.
        /// </summary>
        public string? version { get; set; }
        public string? url { get; set; }
        public string? sha256 { get; set; }
        public string? notes { get; set; }
        /// <summary>
        /// A feed missing rollout or enabled counts as full rollout and enabled.
        /// </summary>
        public int rollout { get; set; } = 100;
        public bool enabled { get; set; } = true;
    }
}
