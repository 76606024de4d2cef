using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace ValroNor;

/// <summary>
/// 필요할 때만 받는 기능(플러그인).
///
/// <para>보안 뼈대(꼭 지키기):
/// ① 받는 주소는 BaseUrl 에서 시작하는 것만 받고,
/// ② 묶음(zip) 하나로 받아, 풀기 전에 목록에 적힌 지문(sha256)과 맞춰 보고,
/// ③ 압축을 풀 때 묶음 밖으로 나가는 주소는 막고,
/// ④ 어셈블리를 올릴 때는 그 파일이 우리 전자서명으로 되어 있는지 하나하나 확인합니다.
/// </para>
///
/// <para>기능은 같은 실행 파일을 --plugin-run 으로 띄운 자식 프로세스에서, 그 안의
/// AssemblyLoadContext 에 올려 돌립니다. 진행률·결과·오류는 표준 출력의 JSON 줄로 돌아옵니다.</para>
/// </summary>
internal static class Plugins
{
    /// <summary>자동 확인(시험·보수용)이 주소를 가리킬 수 있게 틀어 놓는 고리.</summary>
    internal static string BaseUrl = "https://downloads.example/plugins/";

    internal static string Root = Path.Combine(AppData.Dir, "plugins");

    private const string Signer = "CN=brivalor";

    private static readonly HttpClient Http = new(new HttpClientHandler
    {
        // 주소 이동은 다섯 번까지 따라감.
        AllowAutoRedirect = true,
        MaxAutomaticRedirections = 5,
    }) { Timeout = TimeSpan.FromMinutes(30) };

    /// <summary>자동 확인(시험·보수용)에서 전자서명 확인을 건너뜁니다(지문은 봅니다) — 출시에는 쓰지 않음.</summary>
    internal static bool TestSkipSignature;

    private static readonly ConcurrentDictionary<string, SemaphoreSlim> Locks = new(); // 이름별로, 한 번에 한 사람만

    // ───────────────────────── 목록 ─────────────────────────

    private static (DateTime at, List<PluginInfo> list)? _manifest;

    /// <summary>받을 목록을 다시 받게 하기(자동 확인 도우미에서 씁니다).</summary>
    internal static void ForgetManifest() => _manifest = null;

    public static Version AppVersion => typeof(Plugins).Assembly.GetName().Version ?? new Version(1, 0, 0);

    public static async Task<List<PluginInfo>> Manifest(CancellationToken ct)
    {
        if (_manifest is { } hit && DateTime.UtcNow - hit.at < TimeSpan.FromHours(1)) return hit.list;
        var cache = Path.Combine(Root, "plugins.json");
        string? text = null;
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(TimeSpan.FromSeconds(8)); // 그래도 멈추면 가진 것으로
            text = await Http.GetStringAsync(BaseUrl + "plugins.json", cts.Token);
            var parsed = Parse(text);
            Directory.CreateDirectory(Root);
            WriteAtomically(cache, text);
            _manifest = (DateTime.UtcNow, parsed);
            return parsed;
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            Log.Write("plugins: manifest fetch failed: " + ex.Message);
            if (File.Exists(cache)) return Parse(File.ReadAllText(cache));
            throw new UserMessageException("받지 못했습니다. 인터넷 연결을 확인하고 다시 놓아 주세요.");
        }
    }

    internal static List<PluginInfo> Parse(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var list = new List<PluginInfo>();
        foreach (var el in doc.RootElement.GetProperty("plugins").EnumerateArray())
            list.Add(new PluginInfo(
                el.GetProperty("name").GetString()!,
                el.GetProperty("version").GetString()!,
                el.TryGetProperty("title", out var t) ? t.GetString() ?? "" : "",
                el.GetProperty("size").GetInt64(),
                el.GetProperty("sha256").GetString()!,
                el.TryGetProperty("minApp", out var m) ? m.GetString() ?? "1.0.0" : "1.0.0",
                el.GetProperty("url").GetString()!));
        return list;
    }

    // ───────────────────────── 가진 것 ─────────────────────────

    /// <summary>가져온 기능이 쓰는 폴더(current 가 가리키는 버전), 없으면 null — 인터넷을 부르지 않습니다.</summary>
    public static string? Installed(string name)
    {
        try
        {
            var current = Path.Combine(Root, name, "current");
            if (!File.Exists(current)) return null;
            var dir = Path.Combine(Root, name, File.ReadAllText(current).Trim());
            // 폴더와 설명 파일이 다 있을 때만 가진 것으로 침 — 겉껍데기만 있으면 없는 것과 같음.
            return File.Exists(Path.Combine(dir, "plugin.json")) ? dir : null;
        }
        catch (Exception ex) { Log.Write("plugins: reading " + name + " failed: " + ex.Message); return null; }
    }

    private static Version ParseVersion(string s) => Version.TryParse(s, out var v) ? v : new Version(0, 0);

    // ───────────────────────── 받기 ─────────────────────────

    /// <summary>기능을 쓸 수 있게 폴더를 내줍니다 — 가진 것이 있으면 그것을(화면을 멈추지 않으려고, 새 버전은 뒤에서 받음), 없으면 받음.</summary>
    public static async Task<string> Ensure(string name, Action<PluginInfo> downloading,
        Action<double> progress, CancellationToken ct)
    {
        var have = Installed(name);
        List<PluginInfo>? list = null;
        try { list = await Manifest(ct); }
        // 가진 것이 있으면, 목록을 받지 못해도(인터넷이 없거나로) 지금 것으로 돌립니다.
        catch (UserMessageException) when (have != null) { return have; }
        var info = list.FirstOrDefault(p => p.Name == name);
        if (info is null)
        {
            if (have != null) return have;
            throw new UserMessageException("이 기능은 아직 준비 중입니다.");
        }
        if (ParseVersion(info.MinApp) > AppVersion)
        {
            if (have != null) return have;
            throw new UserMessageException("이 기능을 쓰려면 퀵클릭을 새 버전으로 바꿔 주세요 (downloads.example).");
        }
        if (have != null)
        {
            // 새 버전이 있으면 뒤에서 받아 두고, 지금은 쓰던 것으로(화면을 멈추지 않음). 못 받으면 다음에 다시.
            if (ParseVersion(info.Version) > ParseVersion(Path.GetFileName(have)))
                _ = Task.Run(async () =>
                {
                    try { await Install(info, _ => { }, CancellationToken.None); }
                    catch (Exception ex) { Log.Write("plugins: background update of " + name + " failed: " + ex.Message); }
                });
            return have;
        }
        downloading(info);
        return await Install(info, progress, ct);
    }

    internal static async Task<string> Install(PluginInfo p, Action<double> progress, CancellationToken ct)
    {
        var gate = Locks.GetOrAdd(p.Name, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(ct);
        try
        {
            // 받는 주소는 여기서 한 번 더 확인 — 다른 곳에서 주소를 받게 고쳐져도 밖으로는 안 나감.
            if (!p.Url.StartsWith(BaseUrl, StringComparison.OrdinalIgnoreCase))
                throw new UserMessageException("받을 수 없는 주소입니다.", $"plugin {p.Name} url outside {BaseUrl}: {p.Url}");
            if (!SafeName(p.Name) || !SafeName(p.Version))
                throw new UserMessageException("플러그인 정보가 올바르지 않습니다.", $"bad plugin name/version {p.Name} {p.Version}");
            // 기다리는 사이 다른 쪽이 같은 버전을 이미 받았으면 그것을 씀.
            var installed = Installed(p.Name);
            if (installed != null && ParseVersion(p.Version) <= ParseVersion(Path.GetFileName(installed))) return installed;

            var home = Directory.CreateDirectory(Path.Combine(Root, p.Name)).FullName;
            var part = Path.Combine(home, "." + p.Version + ".zip.part");
            var tmp = Path.Combine(home, "." + p.Version + ".tmp");
            var final = Path.Combine(home, p.Version);
            try
            {
                // ① 받기(묶음 하나) — 진행률은 0…1 로.
                using (var response = await Http.GetAsync(p.Url, HttpCompletionOption.ResponseHeadersRead, ct))
                {
                    response.EnsureSuccessStatusCode();
                    var total = response.Content.Headers.ContentLength ?? p.Size;
                    using var sha = System.Security.Cryptography.IncrementalHash.CreateHash(System.Security.Cryptography.HashAlgorithmName.SHA256);
                    await using (var input = await response.Content.ReadAsStreamAsync(ct))
                    await using (var output = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        var buffer = new byte[81920]; long got = 0;
                        int n;
                        while ((n = await input.ReadAsync(buffer, ct)) > 0)
                        {
                            await output.WriteAsync(buffer.AsMemory(0, n), ct);
                            sha.AppendData(buffer, 0, n);
                            got += n;
                            if (total > 0) progress(Math.Min(1, (double)got / total));
                        }
                    }
                    var digest = Convert.ToHexString(sha.GetHashAndReset());
                    if (!digest.Equals(p.Sha256, StringComparison.OrdinalIgnoreCase))
                        throw new UserMessageException("받은 파일이 손상되었습니다. 다시 놓으면 다시 받습니다.",
                            $"plugin {p.Name} {p.Version} sha256 {digest} != {p.Sha256}");
                }

                // ② 풀기 — 임시 폴더에, 묶음 밖으로 나가는 주소는 막고.
                if (Directory.Exists(tmp)) Directory.Delete(tmp, true);
                Directory.CreateDirectory(tmp);
                var prefix = Path.GetFullPath(tmp) + Path.DirectorySeparatorChar;
                using (var zip = ZipFile.OpenRead(part))
                    foreach (var entry in zip.Entries)
                    {
                        var dest = Path.GetFullPath(Path.Combine(tmp, entry.FullName));
                        if (!dest.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                            throw new UserMessageException("플러그인 파일이 올바르지 않습니다.", $"plugin {p.Name}: entry escapes folder: {entry.FullName}");
                        if (entry.FullName.EndsWith('/')) Directory.CreateDirectory(dest);
                        else { Directory.CreateDirectory(Path.GetDirectoryName(dest)!); entry.ExtractToFile(dest, overwrite: false); }
                    }

                // ③ 설명서(plugin.json)가 약속한 것과 같은지 맞추기.
                var (name, ver, asm, _) = ReadDescription(tmp);
                if (name != p.Name || ver != p.Version)
                    throw new UserMessageException("플러그인 파일이 올바르지 않습니다.",
                        $"plugin.json says {name} {ver}, list says {p.Name} {p.Version}");

                // ④ 프로그램 파일(exe·dll)을 하나하나 확인 — 우리 전자서명이거나 마이크로소프트 것.
                foreach (var f in Directory.EnumerateFiles(tmp, "*", SearchOption.AllDirectories)
                             .Where(f => f.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ||
                                         f.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)))
                    if (!TestSkipSignature && !IsSignedByUs(f) && !IsSignedByMicrosoft(f))
                        throw new UserMessageException("플러그인 서명을 확인하지 못해 설치하지 않았습니다.",
                            $"plugin {p.Name}: not signed by {Signer}: {f}");

                // ⑤ 자리 잡기(덮어쓰기) → ⑥ current 를 바꿈(원자적으로).
                if (Directory.Exists(final)) Directory.Delete(final, true);
                Directory.Move(tmp, final);
                WriteAtomically(Path.Combine(home, "current"), p.Version);
                Log.Write($"plugins: installed {p.Name} {p.Version}");
                return final;
            }
            finally
            {
                TryDelete(part);
                try { if (Directory.Exists(tmp)) Directory.Delete(tmp, true); } catch { /* 다음 받기 때 다시 치움 */ }
            }
        }
        finally { gate.Release(); }
    }

    private static bool SafeName(string s) =>
        s.Length > 0 && s.Length < 64 &&
        s.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_') &&
        !s.StartsWith('.');

    internal static (string name, string version, string asm, string cls) ReadDescription(string dir)
    {
        using var doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(dir, "plugin.json")));
        var r = doc.RootElement;
        var entry = r.GetProperty("entry");
        return (r.GetProperty("name").GetString()!,
                r.GetProperty("version").GetString()!,
                entry.GetProperty("assembly").GetString()!,
                entry.GetProperty("class").GetString()!);
    }

    private static void WriteAtomically(string path, string text)
    {
        var t = path + ".new";
        File.WriteAllText(t, text, new UTF8Encoding(false));
        File.Move(t, path, overwrite: true);
    }
    private static void TryDelete(string path) { try { if (File.Exists(path)) File.Delete(path); } catch { } }

    /// <summary>지난번 받기가 중간에 멈춰 남긴 임시 폴더들 + 옛 버전 폴더(쓰는 것 아닌 것)를 치움.</summary>
    public static void CleanOld()
    {
        try
        {
            if (!Directory.Exists(Root)) return;
            foreach (var dir in Directory.EnumerateDirectories(Root))
            {
                var current = Path.Combine(dir, "current");
                if (!File.Exists(current)) continue;
                var keep = File.ReadAllText(current).Trim();
                foreach (var sub in Directory.EnumerateDirectories(dir))
                {
                    var name = Path.GetFileName(sub);
                    if (name == keep) continue;
                    if (SafeName(name) || name.EndsWith(".tmp"))
                        try { Directory.Delete(sub, true); Log.Write("plugins: removed old " + Path.GetFileName(dir) + " " + name); }
                        catch (Exception ex) { Log.Write("plugins: could not remove " + sub + ": " + ex.Message); }
                }
            }
        }
        catch (Exception ex) { Log.Write("plugins: clean-up failed: " + ex.Message); }
    }

    /// <summary>
    /// 2차 방어 — 이 파일이 우리 전자서명(Signer)으로 되어 있는지.
    /// 무결성만으로는 출처를 알 수 없어서 따로 확인.
    /// </summary>
    internal static bool IsSignedByUs(string file)
    {
        if (!Native.VerifyAuthenticode(file)) return false;
        try
        {
            using var cert = System.Security.Cryptography.X509Certificates.X509Certificate.CreateFromSignedFile(file);
            return cert.Subject.Split(',').Any(part => part.Trim().Equals(Signer, StringComparison.OrdinalIgnoreCase));
        }
        catch { return false; }
    }

    /// <summary>묶음에 함께 든 마이크로소프트 전자서명 파일도 허용.</summary>
    internal static bool IsSignedByMicrosoft(string file)
    {
        if (!Native.VerifyAuthenticode(file)) return false;
        try
        {
            using var cert = System.Security.Cryptography.X509Certificates.X509Certificate.CreateFromSignedFile(file);
            return cert.Subject.Split(',').Any(part => part.Trim().Equals("O=Microsoft Corporation", StringComparison.OrdinalIgnoreCase));
        }
        catch { return false; }
    }

    // ───────────────────────── 실행 ─────────────────────────

    /// <summary>
    /// 설치된 기능에게 실행을 맡깁니다. 같은 실행 파일을 --plugin-run 으로 자식 프로세스로 띄우고,
    /// 표준 출력의 JSON 줄(progress·result·error·cancelled)을 읽어 진행률(0…1)과 결과를 돌려줍니다.
    /// 취소하면 표준 입력으로 "cancel" 을 보내고, 3초 뒤에도 살아 있으면 끝냅니다.
    /// </summary>
    public static string[] Run(string dir, string action, string[] files, string outDir,
                               string optionsJson, Action<double> progress, CancellationToken ct)
    {
        var psi = new ProcessStartInfo(Environment.ProcessPath!)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardOutput = true,
            RedirectStandardInput = true,
            StandardOutputEncoding = Encoding.UTF8,
        };
        psi.ArgumentList.Add("--plugin-run");
        if (TestSkipSignature) psi.ArgumentList.Add("--unsigned-test");
        foreach (var a in new[] { dir, action, outDir, optionsJson, "--" }.Concat(files))
            psi.ArgumentList.Add(a);

        using var proc = Process.Start(psi) ?? throw new InvalidOperationException("plugin process did not start");
        using var reg = ct.Register(() =>
        {
            try { proc.StandardInput.WriteLine("cancel"); proc.StandardInput.Flush(); } catch { }
            Task.Delay(3000).ContinueWith(_ =>
            {
                try { if (!proc.HasExited) proc.Kill(true); } catch { }
            });
        });

        var results = new List<string>();
        string? error = null;
        string? line;
        while ((line = proc.StandardOutput.ReadLine()) != null)
        {
            try
            {
                using var doc = JsonDocument.Parse(line);
                var r = doc.RootElement;
                if (r.TryGetProperty("progress", out var pr)) progress(pr.GetDouble());
                else if (r.TryGetProperty("result", out var res)) results.Add(res.GetString()!);
                else if (r.TryGetProperty("error", out var er)) error = er.GetString();
                else if (r.TryGetProperty("cancelled", out _)) error = null;
            }
            catch (JsonException) { Log.Write("plugin said: " + line); }
        }
        proc.WaitForExit();
        ct.ThrowIfCancellationRequested();
        if (error != null) throw new UserMessageException(error);
        if (proc.ExitCode != 0) throw new InvalidOperationException($"plugin process exited with {proc.ExitCode}");
        return results.ToArray();
    }

    /// <summary>
    /// 자식 프로세스 쪽 — 기능 묶음을 AssemblyLoadContext 에 올려 돌림. 올리기 전에 전자서명을
    /// 확인하고, 진행률·결과·오류는 표준 출력에 JSON 한 줄씩 씁니다.
    /// </summary>
    public static int RunChild(string[] args)
    {
        var stdout = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true };
        void emit(object o) { lock (stdout) stdout.WriteLine(JsonSerializer.Serialize(o)); }   // 왜 lock: 진행률은 기능 쪽 쓰레드에서도 올 수 있음
        int argIndex = 1;                        // [0]은 --plugin-run
        // 자동 확인이 임시 어셈블리를 올릴 때만 — 출시(Release) 빌드는 이 표시를 받지 않음
#if DEBUG
        bool unsignedTest = argIndex < args.Length && args[argIndex] == "--unsigned-test";
#else
        bool unsignedTest = false;
#endif
        if (unsignedTest) { argIndex++; }
        try
        {
            string dir = args[argIndex], action = args[argIndex + 1], outDir = args[argIndex + 2], optionsJson = args[argIndex + 3];
            var files = args.Skip(argIndex + 5).ToArray();
            var (pluginName, _, asm, cls) = ReadDescription(dir);
            var entry = Path.GetFullPath(Path.Combine(dir, asm));
            if (!entry.StartsWith(Path.GetFullPath(dir), StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("entry outside the plugin folder");
            if (!unsignedTest && !IsSignedByUs(entry))
                throw new UserMessageException("플러그인 서명을 확인하지 못해 실행하지 않았습니다.");
            // 없애기 부탁(stdin "cancel") — 기능이 토큰을 받음
            var cancel = new CancellationTokenSource();
            new Thread(() =>
            {
                try
                {
                    using var stdin = Console.OpenStandardInput();
                    using var reader = new StreamReader(stdin);
                    string? line;
                    while ((line = reader.ReadLine()) != null)
                        if (line.Trim() == "cancel") { cancel.Cancel(); break; }
                }
                catch { /* 입력줄이 없는 곳 */ }
            }) { IsBackground = true }.Start();

            var ctx = new System.Runtime.Loader.AssemblyLoadContext("plugin:" + pluginName, isCollectible: false);
            ctx.Resolving += (_, name) =>     // 기능의 딸림 파일은 같은 폴더에서만 찾음
            {
                var path = Path.Combine(dir, name.Name + ".dll");
                return File.Exists(path) ? ctx.LoadFromAssemblyPath(path) : null;
            };
            var runMethod = ctx.LoadFromAssemblyPath(entry).GetType(cls, throwOnError: true)!
                .GetMethod("Run", new[] { typeof(string), typeof(string[]), typeof(string), typeof(string), typeof(Action<double>), typeof(CancellationToken) })
                ?? throw new InvalidOperationException("plugin has no Run method");
            Action<double> report = v => emit(new { progress = Math.Clamp(v, 0.0, 1.0) });
            string[] results;
            try { results = (string[])runMethod.Invoke(null, new object[] { action, files, outDir, optionsJson, report, cancel.Token })!; }
            catch (System.Reflection.TargetInvocationException tie) when (tie.InnerException != null) { throw tie.InnerException; }
            foreach (var r in results) emit(new { result = r });
            return 0;
        }
        catch (OperationCanceledException) { emit(new { cancelled = true }); return 2; }
        catch (Exception ex)
        {
            Log.Write("plugin process failed: " + ex);
            bool friendly = ex is UserMessageException || ex.GetType().Name == "UserMessageException"
                            || ex.Message.Any(c => c is >= '\uAC00' and <= '\uD7A3');
            emit(new { error = friendly ? ex.Message : "작업하지 못했습니다." });
            return 1;
        }
    }
}
