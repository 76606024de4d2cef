/*
 * Gathers hardware and Windows details from what the system already exposes: memory status through
 * GlobalMemoryStatusEx, drive sizes through DriveInfo, and the OS, CPU and graphics names from
 * registry values. Specs() joins these into newline-separated lines. ShowSpecs runs Specs on a
 * background task and passes the text to ResultCard. MemoryPercent is also used on its own by the
 * lighten window's header.
 */
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace ValroNor;

/// <summary>내 PC 사양 카드. 아무것도 설치하지 않고 윈도우에 이미 적힌 것만 읽는다.</summary>
static class PcInfo
{
    [StructLayout(LayoutKind.Sequential)]
    struct MEMORYSTATUSEX
    {
        public uint dwLength, dwMemoryLoad;
        public ulong ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile,
                     ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual;
    }

    [DllImport("kernel32.dll")]
    static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX m);

    static MEMORYSTATUSEX Mem()
    {
        // dwLength must hold the struct size before the call. The return value is ignored, so if
        // the call fails, the zero-initialized fields are returned.
        var m = new MEMORYSTATUSEX() { dwLength = (uint)Marshal.SizeOf<MEMORYSTATUSEX>() };
        GlobalMemoryStatusEx(ref m);
        return m;
    }

    /// <summary>메모리 사용 퍼센트.</summary>
    public static int MemoryPercent() => (int)Mem().dwMemoryLoad;

    /// <summary>C 드라이브 남은/전체 용량(GB).</summary>
    public static (double freeGb, double totalGb) DriveC()
    {
        try
        {
            // The system drive root is taken from the system directory, for example
            // "C:\Windows\System32" gives "C:\". "C:\" is used only if no root comes back.
            var drive = new DriveInfo(Path.GetPathRoot(Environment.SystemDirectory) ?? "C:\\");
            // This uses decimal gigabytes, so 256,000,000,000 free bytes reads as 256.
            return (drive.AvailableFreeSpace / 1e9, drive.TotalSize / 1e9);
        }
        catch { return (0, 0); }
    }

    public static string Specs()
    {
        var lines = new List<string>();
        using var os = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
        string product = os?.GetValue("ProductName") as string ?? "Windows";
        // A missing or non-numeric build number becomes 0, which also skips the rename below.
        int build = int.TryParse(os?.GetValue("CurrentBuildNumber") as string, out var b) ? b : 0;
        // The registry product name is rewritten when the build is 22000 or higher, so "Windows 10
        // Pro" at build 22631 shows as "Windows 11 Pro".
        if (build >= 22000) product = product.Replace("Windows 10", "Windows 11");
        lines.Add($"윈도우: {product} {os?.GetValue("DisplayVersion")} (빌드 {build})");

        using var cpu = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0");
        // "?" stands in when the CPU name value is missing.
        lines.Add($"CPU: {((cpu?.GetValue("ProcessorNameString") as string) ?? "?").Trim()} ({Environment.ProcessorCount}스레드)");

        var mem = Mem();
        // Total memory is divided by 2^30, so 17,179,869,184 bytes shows as "16GB".
        lines.Add($"메모리: {mem.ullTotalPhys / 1073741824.0:0.#}GB (지금 {mem.dwMemoryLoad}% 사용)");

        foreach (var gpu in Gpus()) lines.Add("그래픽: " + gpu);

        // Only fixed drives that are ready are listed, and "D:\" is trimmed to "D:".
        foreach (var d in DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed && d.IsReady))
            lines.Add($"{d.Name.TrimEnd('\\')} 드라이브: {d.TotalSize / 1e9:0}GB 중 {d.AvailableFreeSpace / 1e9:0.#}GB 남음");

        lines.Add((Environment.Is64BitOperatingSystem ? "64" : "32") + "비트 윈도우");
        return string.Join("\n", lines);
    }

    /// <summary>장치 관리자에 적힌 그래픽카드 이름. 같은 이름이 중복으로 들어 있을 수 있어 합친다.</summary>
    static IEnumerable<string> Gpus()
    {
        var seen = new HashSet<string>();
        using var klass = Registry.LocalMachine.OpenSubKey(
            @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}");
        if (klass == null) yield break;
        // Only four-digit numeric subkeys are read as device entries; other subkey names are
        // ignored.
        foreach (var num in klass.GetSubKeyNames().Where(n => n.Length == 4 && n.All(char.IsDigit)))
        {
            string? name;
            // A subkey that cannot be opened is skipped without stopping the loop.
            try { using var k = klass.OpenSubKey(num); name = k?.GetValue("DriverDesc") as string; }
            catch { continue; }
            // Blank names and names containing "Basic Display" are dropped. seen.Add returns false
            // for a repeat, so each name is yielded once.
            if (string.IsNullOrWhiteSpace(name) || name.Contains("Basic Display", StringComparison.OrdinalIgnoreCase)
                || !seen.Add(name)) continue;
            yield return name;
        }
    }

    /// <summary>
    /// Specs runs inside Task.Run, so the registry and drive reads happen off the calling thread.
    /// </summary>
    public static void ShowSpecs() => ResultCard.Run("내 PC 사양", "이 PC", "사양 읽는 중…",
        _ => Task.Run(() => new WebResult("내 PC 사양", "이 PC", "", Specs(), null, null, null, null, null)));
}
