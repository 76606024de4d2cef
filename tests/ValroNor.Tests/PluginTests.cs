using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace ValroNor.Tests;

/// <summary>
/// Plugins.Ensure against a loopback server that serves plugins.json and the zips the way
/// src/PluginTest.cs does. PluginTest.Run itself needs a built plugin dll and a child process of the
/// app, so the zips here carry a stand-in dll and the signature check is skipped as there.
/// </summary>
public sealed class PluginTests : IDisposable
{
    readonly string _folder = Path.Combine(Path.GetTempPath(), "valronor-plugins-" + Guid.NewGuid().ToString("N"));
    readonly string _server, _root, _host;
    readonly HttpListener _http = new();

    public PluginTests()
    {
        _server = Directory.CreateDirectory(Path.Combine(_folder, "server")).FullName;
        _root = Path.Combine(_folder, "plugins");
        // A port the system hands out is free now; the listener takes it straight after.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _host = $"http://127.0.0.1:{port}/";
        // The whole host is served, so an address outside the plugins path would download if asked.
        _http.Prefixes.Add(_host);
        _http.Start();
        Task.Run(Serve);
        Plugins.BaseUrl = _host + "plugins/";
        Plugins.Root = _root;
        Plugins.TestSkipSignature = true;
    }

    public void Dispose()
    {
        _http.Close();
        Directory.Delete(_folder, true);
    }

    void Serve()
    {
        while (_http.IsListening)
        {
            HttpListenerContext c;
            try { c = _http.GetContext(); } catch { break; }
            string file = Path.Combine(_server, Path.GetFileName(c.Request.Url!.AbsolutePath));
            if (File.Exists(file))
            {
                byte[] b = File.ReadAllBytes(file);
                c.Response.ContentLength64 = b.Length;
                c.Response.OutputStream.Write(b);
            }
            else c.Response.StatusCode = 404;
            c.Response.Close();
        }
    }

    /// <summary>The shape of the real thing: plugin.json, the dll its entry names, and licenses.</summary>
    string MakeZip(string version, bool escape = false)
    {
        string path = Path.Combine(_server, "dummy-" + version + ".zip");
        using (var z = ZipFile.Open(path, ZipArchiveMode.Create))
        {
            using (var w = new StreamWriter(z.CreateEntry("plugin.json").Open()))
                w.Write("{\"name\":\"dummy\",\"version\":\"" + version + "\",\"minApp\":\"1.0.0\",\"entry\":{\"type\":\"managed\",\"assembly\":\"Dummy.dll\",\"class\":\"ValroNorPlugin.Dummy\"}}");
            using (var s = z.CreateEntry("Dummy.dll").Open())
                s.Write(new byte[] { 0x4D, 0x5A, 0x90, 0x00 });
            using (var w = new StreamWriter(z.CreateEntry("licenses/LICENSE.txt").Open()))
                w.Write("test plugin");
            if (escape)
                using (var w = new StreamWriter(z.CreateEntry("../escaped.txt").Open())) w.Write("x");
        }
        return path;
    }

    void Publish(string zip, string? sha = null, string? url = null)
    {
        string version = Path.GetFileNameWithoutExtension(zip)["dummy-".Length..];
        sha ??= Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(zip)));
        url ??= Plugins.BaseUrl + Path.GetFileName(zip);
        File.WriteAllText(Path.Combine(_server, "plugins.json"),
            $"{{\"schema\":1,\"plugins\":[{{\"name\":\"dummy\",\"version\":\"{version}\",\"title\":\"시험용\",\"size\":{new FileInfo(zip).Length},\"sha256\":\"{sha}\",\"minApp\":\"1.0.0\",\"url\":\"{url}\"}}]}}");
        Plugins.ForgetManifest();
    }

    [Fact]
    public async Task EnsureDownloadsAndInstallsAListedPlugin()
    {
        Publish(MakeZip("1.0.0"));
        PluginInfo? asked = null;
        double progress = 0;

        string dir = await Plugins.Ensure("dummy", p => asked = p, p => progress = p, CancellationToken.None);

        Assert.Equal(Path.Combine(_root, "dummy", "1.0.0"), dir);
        Assert.Equal("1.0.0", asked?.Version);
        Assert.Equal(1, progress);
        Assert.Equal(dir, Plugins.Installed("dummy"));
        Assert.True(File.Exists(Path.Combine(dir, "Dummy.dll")) && File.Exists(Path.Combine(dir, "licenses", "LICENSE.txt")));
        // The download and the unpacking happen under dot names, and neither may stay.
        Assert.DoesNotContain(Directory.EnumerateFileSystemEntries(Path.Combine(_root, "dummy")),
            e => Path.GetFileName(e).StartsWith('.'));
    }

    [Theory]
    [InlineData("sha256", "받은 파일이 손상되었습니다.")]
    [InlineData("outside", "받을 수 없는 주소입니다.")]
    [InlineData("escape", "플러그인 파일이 올바르지 않습니다.")]
    public async Task EnsureRefusesABadDownloadAndLeavesNothingHalfMade(string fault, string message)
    {
        string zip = MakeZip("1.0.0", escape: fault == "escape");
        Publish(zip,
            sha: fault == "sha256" ? new string('0', 64) : null,
            // Served by the same host, so only the base address check can refuse it.
            url: fault == "outside" ? _host + "elsewhere/" + Path.GetFileName(zip) : null);

        var e = await Assert.ThrowsAsync<UserMessageException>(
            () => Plugins.Ensure("dummy", _ => { }, _ => { }, CancellationToken.None));

        Assert.StartsWith(message, e.Message);
        Assert.Null(Plugins.Installed("dummy"));
        string home = Path.Combine(_root, "dummy");
        Assert.True(!Directory.Exists(home) || !Directory.EnumerateFileSystemEntries(home).Any(),
            "left behind: " + string.Join(", ", Directory.Exists(home) ? Directory.EnumerateFileSystemEntries(home) : []));
    }
}
