using System.Windows.Threading;
using Microsoft.Win32;

namespace ValroNor;

/// <summary>
/// <c>--test-pc-clean</c>: checks what 컴퓨터 정리 finds on this PC without removing anything. A
/// made-up uninstall entry is put in HKCU for the run and taken out again; nothing is ever started.
/// Returns the number of failed checks.
/// </summary>
internal static class PcCleanTest
{
    private const string Fake = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\ValroNor.PcCleanTest";
    private const string FakeCode = "{0F1E2D3C-4B5A-6978-8796-A5B4C3D2E1F0}";
    private const string FakeName = "Delfino G3 (퀵클릭 시험)";

    public static int Run()
    {
        int bad = 0;
        void Check(string name, bool ok) { Log.Write($"test-pc-clean {(ok ? "ok  " : "FAIL")} {name}"); if (!ok) bad++; }

        try
        {
            var items = PcClean.Scan();
            Log.Write($"test-pc-clean found {items.Count}");
            Check("rows are known, once each, and say where",
                items.All(i => PcClean.Table.Any(k => k.Key == i.Key) && i.Name != "" && i.Category != "" && i.Where != "")
                && items.Select(i => i.Key).Distinct().Count() == items.Count);

            var vendor = Path.Combine(AppContext.BaseDirectory, "cleanup", "vendor");
            foreach (var k in PcClean.Table.Where(k => k.Tool != null))
                Check($"{k.Key}: vendor tool ships", File.Exists(Path.Combine(vendor, k.Tool!)));

            // A Windows Installer entry saying /I, as many do: found under its add-on, and removed
            // with /x and no dialog.
            try
            {
                using (var e = Registry.CurrentUser.CreateSubKey(Fake))
                {
                    e.SetValue("DisplayName", FakeName);
                    e.SetValue("UninstallString", "MsiExec.exe /I" + FakeCode);
                }
                var delfino = PcClean.Find().FirstOrDefault(f => f.Known.Key == "delfino");
                var entry = delfino?.Entries.FirstOrDefault(x => x.Name == FakeName);
                Check("HKCU entry found under its add-on", entry != null);
                Check("msiexec /I becomes a quiet /x",
                    entry?.Command == ("msiexec.exe", "/x " + FakeCode + " /qn /norestart"));
            }
            finally { Registry.CurrentUser.DeleteSubKeyTree(Fake, throwOnMissingSubKey: false); }
            Check("made-up entry gone again", !PcClean.Find().Any(f => f.Entries.Any(x => x.Name == FakeName)));

            Check("quiet string kept as it is",
                PcClean.Command("\"C:\\Program Files\\A\\un.exe\" /quiet", "x.exe") == ("C:\\Program Files\\A\\un.exe", "/quiet"));
            Check("unquoted path with spaces, NSIS /S added",
                PcClean.Command(null, "C:\\Program Files (x86)\\Wizvera\\uninstall.exe") == ("C:\\Program Files (x86)\\Wizvera\\uninstall.exe", "/S"));
            Check("Inno Setup uninstaller made silent",
                PcClean.Command(null, "\"C:\\P\\unins000.exe\"") == ("C:\\P\\unins000.exe", "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART"));

            // The remote's path: the first count reports a change and matches the scan.
            var ui = Dispatcher.CurrentDispatcher;
            var frame = new DispatcherFrame();
            bool changed = false;
            PcClean.RefreshCount(ui, () => { changed = true; frame.Continue = false; });
            var limit = new DispatcherTimer(TimeSpan.FromSeconds(30), DispatcherPriority.Normal, (_, _) => frame.Continue = false, ui);
            Dispatcher.PushFrame(frame);
            limit.Stop();
            Check("RefreshCount reports the count", changed && PcClean.LastCount == items.Count);
        }
        catch (Exception e) { Log.Write("test-pc-clean failed: " + e.GetType().Name + " " + e.Message); bad++; }
        Log.Write($"test-pc-clean done: {bad} failed");
        return bad;
    }
}
