/*
 * Runs an end-to-end check of the plugin code against a throwaway folder. It builds plugin zips
 * from a dummy assembly and serves them, plus a plugins.json listing, from a local HttpListener.
 * It then drives Plugins through first install, running an action, background update, clean-up,
 * refused downloads and cancellation. Run sets the shared static fields first, and the helpers
 * below read them, so they only work inside a Run. Every outcome goes through Check into report,
 * which ends up in report.txt, and any failure makes Run return 1.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace ValroNor;

static class PluginTest
{
    /// <summary>
    /// Assembly that MakeZip packs into every zip. Run's parameter has the same name and shadows
    /// this field, which is why Run writes PluginTest.dummyDll.
    /// </summary>
    public static string dummyDll;
    /// <summary>
    /// Reset at the start of each Run and written to report.txt at the end.
    /// </summary>
    static StringBuilder report;
    /// <summary>
    /// Counted by Check and by the unexpected-exception catch. It decides Run's exit code.
    /// </summary>
    static int failures;
    static HttpListener http;
    /// <summary>
    /// Folder the listener serves files from. MakeZip, InfoFor and Publish write into it.
    /// </summary>
    static string server;
    /// <summary>
    /// Listener prefix, also handed to Plugins.BaseUrl. InfoFor builds default download addresses
    /// from it.
    /// </summary>
    static string baseUrl;

    static void Say(string s) { report.AppendLine(s); Log.Write("plugin test: " + s); }
    /// <summary>
    /// A failed check is counted but does not stop the run, so later stages still report.
    /// </summary>
    static void Check(bool ok, string what) { if (!ok) failures++; Say((ok ? "PASS " : "FAIL ") + what); }

    /// <summary>
    /// Request loop, run on a pool task by Run. Path.GetFileName keeps only the last segment, so
    /// /plugins/dummy-1.0.0.zip maps to server/dummy-1.0.0.zip. A request for a file that is not
    /// there gets 404.
    /// </summary>
    static void Serve()
    {
        while (http.IsListening)
        {
            HttpListenerContext c;
            try { c = http.GetContext(); } catch { break; }    // Stop while waiting ends it.
            string file = Path.Combine(server, Path.GetFileName(c.Request.Url.AbsolutePath));
            if (File.Exists(file))
            {
                byte[] b = File.ReadAllBytes(file);
                c.Response.ContentLength64 = b.Length;
                c.Response.OutputStream.Write(b);
            }
            else c.Response.StatusCode = 404;
            // Closing is what sends the response, for the 404 case too.
            c.Response.Close();
        }
    }

    /// <summary>
    /// Returns 0 when every check passed and 1 otherwise, including when Dummy.dll is missing.
    /// </summary>
    public static int Run(string folder, string dummyDll)
    {
        report = new StringBuilder();
        failures = 0;
        folder = Path.GetFullPath(folder);
        server = Path.Combine(folder, "server");
        string work = Path.Combine(folder, "work"), appData = Path.Combine(folder, "appdata", "plugins");
        // Wiping and recreating these folders gives every run an empty install root and server.
        // appData is handed to Plugins.Root below.
        foreach (string p in new[] { server, work, appData })
        {
            if (Directory.Exists(p)) Directory.Delete(p, true);
            Directory.CreateDirectory(p);
        }
        PluginTest.dummyDll = dummyDll ?? Path.Combine(AppContext.BaseDirectory, "..", "plugins-src", "dummy",
                                                       "bin", "Release", "net8.0", "Dummy.dll");
        // This exits before the listener exists, so the report is written here rather than at the
        // end.
        if (!File.Exists(PluginTest.dummyDll))
        {
            Say("FAIL Dummy.dll not found: " + PluginTest.dummyDll);
            File.WriteAllText(Path.Combine(folder, "report.txt"), report.ToString());
            return 1;
        }
        // Worked example: process id 12345 gives 18000 + 345 = port 18345.
        int port = 18000 + Environment.ProcessId % 1000;
        baseUrl = $"http://localhost:{port}/plugins/";
        http = new HttpListener();
        try
        {
            http.Prefixes.Add(baseUrl);
            http.Start();
            Task.Run(Serve);
            // Points Plugins at the local server and the throwaway root before any Ensure or
            // Install.
            Plugins.BaseUrl = baseUrl;
            Plugins.Root = appData;
            Plugins.TestSkipSignature = true;  // these zips are built here, not signed.

            string jpg = Path.Combine(work, "사진.jpg");
            // 1234 zero bytes are enough as an input file for the actions.
            File.WriteAllBytes(jpg, new byte[1234]);
            // Name the stamp action is expected to write beside the input. The checks read the
            // version from this file.
            string result = Path.Combine(work, "사진 (시험 도장).txt");

            try
            {
                // --- first use: the download is asked about and installed on this run.
                MakeZip("1.0.0");
                Publish(InfoFor("1.0.0"));
                PluginInfo asked = null;
                var sw = System.Diagnostics.Stopwatch.StartNew();
                // The first callback receives the PluginInfo when a download is asked about, so a
                // non-null asked means the prompt happened.
                string current = Plugins.Ensure("dummy", p => asked = p, _ => { }, CancellationToken.None).GetAwaiter().GetResult();
                Check(asked != null && Path.GetFileName(current) == "1.0.0",
                    $"first use: \"처음 한 번 받기 ({asked?.Size} bytes)\" then installed {Path.GetFileName(current)} in {sw.ElapsedMilliseconds} ms");

                // --- it runs in its own process, goes to completion, and reports.
                double last = 0;
                // last keeps the final progress value, which must reach at least 1 for a pass.
                string[] outs = Plugins.Run(current, "stamp", new[] { jpg }, work, "{}", p => last = p, CancellationToken.None);
                Check(outs.Length == 1 && File.Exists(result) && File.ReadAllText(result).Contains("1.0.0") && last >= 1,
                    $"runs in its own process on the dropped file: {string.Join(", ", outs.Select(Path.GetFileName))} ({(File.Exists(result) ? File.ReadAllText(result) : "no result")})");
                // Removed so the next stage's existence check cannot see a stale result.
                File.Delete(result);

                // --- a newer version is listed: updated in the background, not used now.
                MakeZip("1.0.1");
                Publish(InfoFor("1.0.1"));
                asked = null;
                // Same call as the first use. Because 1.0.0 is installed now, no prompt is
                // expected and 1.0.0 is returned.
                current = Plugins.Ensure("dummy", p => asked = p, _ => { }, CancellationToken.None).GetAwaiter().GetResult();
                Check(asked == null && Path.GetFileName(current) == "1.0.0",
                    "newer version listed: this run uses 1.0.0 without waiting");
                // Polls for the background switch, up to 100 tries of 100 ms, about 10 s.
                for (int i = 0; i < 100 && PluginTest.CurrentVersion() != "1.0.1"; i++) Thread.Sleep(100);
                Check(PluginTest.CurrentVersion() == "1.0.1", "background update switched current to " + PluginTest.CurrentVersion());
                Plugins.CleanOld();
                Check(!Directory.Exists(Path.Combine(appData, "dummy", "1.0.0")), "old version folder removed at clean-up");
                Plugins.Run(Plugins.Installed("dummy"), "stamp", new[] { jpg }, work, "{}", _ => { }, CancellationToken.None);
                Check(File.Exists(result) && File.ReadAllText(result).Contains("1.0.1"), "next run uses 1.0.1");
                File.Delete(result);

                // --- a corrupt download is refused and leaves the working install alone.
                MakeZip("1.0.2");
                // Passes only if Install throws UserMessageException and 1.0.1 is still the
                // installed version.
                Check(RefusedWithMessage(InstallCorrupt) && PluginTest.CurrentVersion() == "1.0.1", "sha256 mismatch: refused, still 1.0.1");
                // Fails if any leftover entry under the plugin folder has a name starting with a
                // dot.
                Check(!Directory.EnumerateFileSystemEntries(Path.Combine(appData, "dummy")).Any(e => Path.GetFileName(e).StartsWith('.')),
                    "   nothing half-made left behind");

                // --- the signature check (on, as in the real app): this dll was not signed by us.
                // Both halves are needed. Unsigned is refused, and signed-but-by-someone-else is
                // refused too, which VerifyAuthenticode alone would pass.
                Plugins.TestSkipSignature = false;
                // Built with the check switched on; unlike the other stages' zips, this one must
                // be refused for its signature.
                MakeZip("1.0.3");
                Check(RefusedWithMessage(InstallUnsigned) && PluginTest.CurrentVersion() == "1.0.1", "unsigned plugin dll: refused, still 1.0.1");
                // Switched back off so the later refusals are caused by their own faults, not the
                // signature.
                Plugins.TestSkipSignature = true;
                // the app's own signed exe, where present, is accepted where the dummy is not.
                foreach (string mine in new[] { Path.Combine(AppContext.BaseDirectory, "..", "installer", "payload", "ValroNor.exe"),
                                                @"C:\valronor\installer\payload\ValroNor.exe" })
                    if (File.Exists(mine)) { Check(Plugins.IsSignedByUs(mine), "signed by brivalor accepted: " + mine); break; }
                // The dummy assembly is built locally, so the signature check must say no.
                Check(!Plugins.IsSignedByUs(PluginTest.dummyDll), "unsigned file rejected by the signature check");
                string webview = Path.Combine(AppContext.BaseDirectory, "Microsoft.Web.WebView2.Core.dll");
                Check(Native.VerifyAuthenticode(webview) && !Plugins.IsSignedByUs(webview),
                    "validly signed by someone else (Microsoft, WebView2 dll): rejected");

                // --- an address outside the plugins address never gets downloaded.
                Check(RefusedWithMessage(InstallOutside), "address outside valronor.example/plugins: refused");

                // --- a path that escapes the plugin's folder is refused and writes nothing outside.
                MakeZip("1.0.4", escape: true);
                // Also checks that the escaped.txt entry did not land beside the version folders.
                Check(RefusedWithMessage(InstallEscaping) && PluginTest.CurrentVersion() == "1.0.1" && !File.Exists(Path.Combine(appData, "dummy", "escaped.txt")),
                    "zip entry with ..\\ refused, nothing written outside");

                // --- a listed version older than the installed one leaves it alone.
                MakeZip("0.9.0");
                // Install returns the installed folder, which must still be 1.0.1 after a 0.9.0
                // listing.
                Check(Path.GetFileName(Plugins.Install(InfoFor("0.9.0"), _ => { }, CancellationToken.None).GetAwaiter().GetResult()) == "1.0.1",
                    "older version listed: stays on 1.0.1");

                // --- cancel while running.
                var cts = new CancellationTokenSource(600);
                // The token cancels after 600 ms. The check allows up to 4500 ms for the slow
                // action to stop and requires no result file.
                try
                {
                    sw.Restart();
                    bool cancelled = false;
                    try { Plugins.Run(Plugins.Installed("dummy"), "slow", new[] { jpg }, work, "{}", _ => { }, cts.Token); }
                    catch (OperationCanceledException) { cancelled = true; }
                    Check(cancelled && sw.ElapsedMilliseconds < 4500 && !File.Exists(result),
                        $"cancel while running: stopped after {sw.ElapsedMilliseconds} ms, no result file");
                    // Every entry under appdata must be the plugins folder.
                    Check(Directory.EnumerateFileSystemEntries(Path.Combine(folder, "appdata")).All(e => Path.GetFileName(e) == "plugins"),
                        "only the plugins folder was written");
                }
                finally { cts.Dispose(); }
            }
            catch (Exception ex) { failures++; Say("FAIL unexpected: " + ex); }
            finally { http.Stop(); }

            Say(failures == 0 ? "ALL PASSED" : $"{failures} FAILED");
            // Written as UTF-8 because the report holds Korean text.
            File.WriteAllText(Path.Combine(folder, "report.txt"), report.ToString(), Encoding.UTF8);
            return failures == 0 ? 0 : 1;
        }
        finally { http.Close(); }
    }

    /// <summary>
    /// Uppercase hex of the file's SHA-256, 64 characters, as InfoFor puts into listings.
    /// </summary>
    internal static string Sha256Hex(string path) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(path)));

    /// <summary>
    /// Installed folder's name is the version, or null when nothing is installed.
    /// </summary>
    internal static string CurrentVersion() { string d = Plugins.Installed("dummy"); return d == null ? null : Path.GetFileName(d); }

    // True when the task ends with a message for the user.
    internal static bool RefusedWithMessage(System.Func<Task> f)
    {
        // Completion returns false. Only UserMessageException counts as a refusal, and any other
        // exception reaches Run's catch as an unexpected failure.
        try { f().GetAwaiter().GetResult(); return false; } catch (UserMessageException) { return true; }
    }
    // One zip in the shape of the real thing: plugin.json, the dll its entry names, and licenses.
    internal static string MakeZip(string version, bool escape = false)
    {
        // One zip per version, named to match InfoFor's path and the served address.
        string path = Path.Combine(server, "dummy-" + version + ".zip");
        // ZipArchiveMode.Create opens with FileMode.CreateNew, so an existing zip has to go first.
        File.Delete(path);
        using (var z = ZipFile.Open(path, ZipArchiveMode.Create))
        {
            using (var w = new StreamWriter(z.CreateEntry("plugin.json").Open()))
                w.Write("{\"name\":\"dummy\",\"version\":\"" + version + "\",\"minApp\":\"1.0.0\",\"entry\":{\"type\":\"managed\",\"assembly\":\"Dummy.dll\",\"class\":\"ValroNorPlugin.Dummy\"},\"actions\":[{\"id\":\"stamp\",\"label\":\"시험 도장\"},{\"id\":\"slow\",\"label\":\"느린 시험\"}]}");
            z.CreateEntryFromFile(dummyDll, "Dummy.dll");
            using (var w = new StreamWriter(z.CreateEntry("licenses/LICENSE.txt").Open()))
                w.Write("test plugin");
            // Entry whose name climbs out of the extraction folder, used by the escaping stage.
            if (escape) using (var w = new StreamWriter(z.CreateEntry("../escaped.txt").Open())) w.Write("x");
        }
        return path;
    }
    internal static PluginInfo InfoFor(string version, string sha = null, string url = null)
    {
        // Size and hash come from the zip on disk, so MakeZip for that version must run first.
        string path = Path.Combine(server, "dummy-" + version + ".zip");
        return new PluginInfo("dummy", version, "시험용", new FileInfo(path).Length,
                              sha ?? Sha256Hex(path), "1.0.0", url ?? baseUrl + "dummy-" + version + ".zip");
    }
    internal static void Publish(PluginInfo p)
    {
        // A one-plugin listing built from the PluginInfo fields, in the shape the server exposes.
        File.WriteAllText(Path.Combine(server, "plugins.json"),
            $"{{\"schema\":1,\"plugins\":[{{\"name\":\"{p.Name}\",\"version\":\"{p.Version}\",\"title\":\"{p.Title}\",\"size\":{p.Size},\"sha256\":\"{p.Sha256}\",\"minApp\":\"{p.MinApp}\",\"url\":\"{p.Url}\"}}]}}");
        Plugins.ForgetManifest();
    }
    /// <summary>
    /// The sha argument replaces the zip's real hash, so the digest check has to refuse it.
    /// </summary>
    internal static Task InstallCorrupt() => Plugins.Install(InfoFor("1.0.2", new string('0', 64)), _ => { }, CancellationToken.None);
    internal static Task InstallUnsigned() => Plugins.Install(InfoFor("1.0.3"), _ => { }, CancellationToken.None);
    /// <summary>
    /// Only the address differs from a normal 1.0.3 listing.
    /// </summary>
    internal static Task InstallOutside() => Plugins.Install(InfoFor("1.0.3", url: "https://example.com/dummy-1.0.3.zip"), _ => { }, CancellationToken.None);
    /// <summary>
    /// Expects MakeZip("1.0.4", escape: true) to have built the zip.
    /// </summary>
    internal static Task InstallEscaping() => Plugins.Install(InfoFor("1.0.4"), _ => { }, CancellationToken.None);
}
