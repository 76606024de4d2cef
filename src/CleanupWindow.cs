/*
 * Measures the space held by the recycle bin and by old temp files, then deletes whichever the
 * user ticks once a Yes/No prompt is answered Yes. Open closes any window it still tracks and
 * builds a fresh one, and the static _open is cleared again when that window closes. Build reads
 * both sizes once for display. The button handler then deletes temp files through DeleteTemp,
 * which uses the same TempFiles filter as Temp, and re-reads the bin size just before emptying it.
 * In recycle-only mode the temp scan is skipped and its checkbox is never shown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace ValroNor;

/// <summary>
/// "용량 정리" (advanced): shows what's reclaimable and deletes it only after confirmation.
/// <para>
/// Deliberately limited to space nobody asked to keep: the recycle bin, and temp files older than a day.
/// Downloads, Documents and Pictures are not touched.
/// </para></summary>
internal sealed class CleanupWindow : ToolWindow
{
    /// <summary>Temp files newer than this are left alone — apps may still be writing/reading them.</summary>
    private static readonly TimeSpan TempAge = TimeSpan.FromDays(1);

    private static CleanupWindow? _open;
    private readonly bool _recycleOnly;

    public static void Open(bool recycleOnly)
    {
        // Closing the tracked window runs its Closed handler, which sets _open to null before the
        // new window is assigned.
        _open?.Close();
        _open = new CleanupWindow(recycleOnly);
        _open.Build();
        _open.ShowOnce();
    }

    private CleanupWindow(bool recycleOnly) : base(recycleOnly ? "휴지통 비우기" : "용량 정리", 400, 330)
    {
        _recycleOnly = recycleOnly;
        // Clears the static reference so a later Open does not call Close on a window that is
        // already gone.
        Closed += (_, _) => _open = null;
    }

    /// <summary>(bytes, item count) in the recycle bin.</summary>
    internal static (long Bytes, long Items) RecycleBinSize()
    {
        var info = new SHQUERYRBINFO { cbSize = System.Runtime.InteropServices.Marshal.SizeOf<SHQUERYRBINFO>() };
        // A nonzero HRESULT means the query failed, and the bin is then reported as (0, 0) instead
        // of throwing.
        return SHQueryRecycleBin(null, ref info) != 0 ? (0L, 0L) : (info.i64Size, info.i64NumItems);
    }

    internal static (long Bytes, int Files) Temp()
    {
        long bytes = 0;
        int count = 0;
        // A file whose Length throws, such as one removed after it was listed, is left out of both
        // the byte total and the count.
        foreach (var f in TempFiles())
            try { bytes += f.Length; count++; } catch { }
        return (bytes, count);
    }

    /// <summary>The removable temp files: old, not system files, not reparse points (never follow a link out).</summary>
    private static IEnumerable<FileInfo> TempFiles()
    {
        var dir = new DirectoryInfo(Path.GetTempPath());
        if (!dir.Exists)
            yield break;
        // For example, at 10:00 the cutoff is 10:00 the previous day.
        var cutoff = DateTime.Now - TempAge;
        IEnumerable<FileInfo> all;
        // Skipping reparse points keeps the recursion from following links out of the temp folder.
        // IgnoreInaccessible skips folders that cannot be read instead of stopping the scan.
        try { all = dir.EnumerateFiles("*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint | FileAttributes.System }); }
        catch { yield break; }
        foreach (var f in all)
        {
            bool old = false;
            // Both the write time and the access time must be older than the cutoff, so a file
            // touched in the last day stays. A file whose timestamps cannot be read is skipped.
            try { old = f.LastWriteTime < cutoff && f.LastAccessTime < cutoff; } catch { continue; }
            if (old) yield return f;
        }
    }

    private void Build()
    {
        var body = new StackPanel();
        var (binBytes, binItems) = RecycleBinSize();
        var (tmpBytes, tmpFiles) = _recycleOnly ? (0L, 0) : Temp();

        // The checkbox is ticked and enabled only when the old temp files add up to more than zero
        // bytes.
        var useTemp = new CheckBox { Content = $"임시 파일 {Gb(tmpBytes)} ({tmpFiles:N0}개, 하루 넘은 것만)", IsChecked = tmpBytes > 0, IsEnabled = tmpBytes > 0, Foreground = Ui.Text, FontFamily = Ui.Font, FontSize = 14, Margin = new Thickness(0, 6, 0, 8) };
        // The bin is pre-ticked only in recycle-only mode. In full mode the user must tick it,
        // because emptying cannot be undone.
        var useBin = new CheckBox { Content = $"휴지통 {Gb(binBytes)} ({binItems:N0}개)", IsChecked = _recycleOnly && binBytes > 0, IsEnabled = binBytes > 0, Foreground = Ui.Text, FontFamily = Ui.Font, FontSize = 14, Margin = new Thickness(0, 0, 0, 8) };

        if (!_recycleOnly)
        {
            body.Children.Add(new TextBlock { Text = "지울 수 있는 것 " + Gb(tmpBytes + binBytes), FontFamily = Ui.Font, FontSize = 18, FontWeight = FontWeights.SemiBold, Foreground = Ui.Text });
            body.Children.Add(useTemp);
        }
        body.Children.Add(useBin);
        body.Children.Add(new TextBlock { Text = "휴지통은 비우면 되돌릴 수 없어요. 다운로드·문서·사진 폴더는 건드리지 않아요.", FontFamily = Ui.Font, FontSize = 12, Foreground = Ui.Dim, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 14) });

        // The empty action is a placeholder; the real work is attached through Click below.
        var go = Btn(_recycleOnly ? "휴지통 비우기" : "정리하기", false, () => { });
        go.Background = Ui.Frozen(System.Windows.Media.Color.FromRgb(180, 60, 60));
        go.Click += (_, _) =>
        {
            bool temp = useTemp.IsChecked == true, bin = useBin.IsChecked == true;
            if (!temp && !bin)
                return;
            // The null entries for unchosen items are filtered out, so only the chosen items are
            // named.
            var what = string.Join(", ", new[] { temp ? "임시 파일" : null, bin ? "휴지통 (되돌릴 수 없음)" : null }.Where(x => x != null));
            // No is the default button, so Enter does not confirm the deletion.
            if (MessageBox.Show(this, what + "을(를) 지울까요?", "퀵클릭", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
                return;

            long freed = 0;
            if (temp) freed += DeleteTemp();
            // The size is re-read right before emptying, so the freed total reflects the bin at
            // that moment.
            if (bin) { freed += RecycleBinSize().Bytes; SHEmptyRecycleBin(IntPtr.Zero, null, SHERB_NOCONFIRMATION | SHERB_NOPROGRESSUI | SHERB_NOSOUND); }
            Log.Write($"cleanup done: temp {temp}, recycle bin {bin}");
            Body.Content = new TextBlock { Text = Gb(freed) + " 정리했어요.", FontFamily = Ui.Font, FontSize = 18, Foreground = Ui.Text, Margin = new Thickness(0, 20, 0, 0) };
        };
        body.Children.Add(go);
        Body.Content = body;
    }

    /// <summary>Deletes the same files <see cref="Temp"/> counted; files in use are skipped, not fought over.</summary>
    private static long DeleteTemp()
    {
        long freed = 0;
        // ToList finishes the directory walk before any delete starts. Length is read before
        // Delete, so only files actually deleted add to the total.
        foreach (var f in TempFiles().ToList())
            try { long n = f.Length; f.Delete(); freed += n; } catch { }
        return freed;
    }

    /// <summary>
    /// Uses decimal units: 1,500,000,000 bytes shows as "1.5GB", 250,000,000 as "250MB", and 0 as
    /// "0MB".
    /// </summary>
    private static string Gb(long bytes) => bytes >= 1e9 ? $"{bytes / 1e9:0.0}GB" : $"{bytes / 1e6:0}MB";

    #region Recycle bin (shell32)

    /// <summary>
    /// These flags are OR'd together to suppress the shell's own confirmation dialog, progress
    /// window and sound, so the app's MessageBox is the only prompt.
    /// </summary>
    private const uint SHERB_NOCONFIRMATION = 0x1;
    private const uint SHERB_NOPROGRESSUI = 0x2;
    private const uint SHERB_NOSOUND = 0x4;

    [System.Runtime.InteropServices.DllImport("shell32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern int SHQueryRecycleBin(string? root, ref SHQUERYRBINFO info);

    [System.Runtime.InteropServices.DllImport("shell32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern int SHEmptyRecycleBin(nint hwnd, string? root, uint flags);

    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 4)]
    private struct SHQUERYRBINFO
    {
        // A DWORD in shellapi.h, but padded to 8 bytes before i64Size on 64-bit Windows (packed on
        // 32-bit); pointer width gives both layouts under Pack = 4.
        public nint cbSize;
        public long i64Size;
        public long i64NumItems;
    }

    #endregion
}
