/*
 * Runs a named plugin action over dropped files on a background task and reports exactly one
 * result message through notify. The worker shares a progress value with a 150 ms dispatcher timer
 * that copies it into the window. A finished flag stops the window from being opened after the
 * work ends. The window appears either after 700 ms with a generic title, or earlier with a
 * first-download title when Plugins.Ensure reports a PluginInfo.
 */
using System.IO;

namespace ValroNor;

/// <summary>
/// 이름으로 고른 외부 기능을 붙잡아 놓인 파일들에 돌리고, 오래 걸리면 진행 창을 보여 준다.
/// </summary>
internal static class PluginJob
{
    /// <summary>받는 속도를 모를 때 쓰는 값 — 초당 4MiB. 크기를 이렇게 나누면 받는 시간이 된다.</summary>
    private const double BytesPerSecond = 4 * 1024 * 1024;

    /// <summary>
    /// 기능을 붙잡아 돌리고, 끝을 <paramref name="notify"/>로 돌려준다.
    /// 기능을 받아야 하면 「처음 한 번 받기 (크기 · 약 시간)」으로 바꿔 보여 준다.
    /// </summary>
    public static void Run(System.Windows.Application app, PickOption option, string[] files, Action<string> notify)
    {
        // The limit of 2 keeps further slashes in the action: "a/b/c" gives name "a" and action
        // "b/c", while "a" alone gives an empty action.
        var part = option.Arg.Split('/', 2);
        var name = part[0];
        var action = part.Length > 1 ? part[1] : "";
        var label = option.Label.Replace("\n", " ");
        var cancel = new CancellationTokenSource();
        ProgressWindow? window = null;
        double progress = 0;
        var finished = 0;
        void ShowWindow(string title)
        {
            // A timer tick or Ensure callback can still be queued after the worker ends, and this
            // check keeps it from reopening a window that was just closed.
            if (Volatile.Read(ref finished) != 0) return;
            window ??= new ProgressWindow(title, cancel);
            window.SetTitle(title);
            if (!window.IsVisible) window.Show();
        }
        var late = new System.Windows.Threading.DispatcherTimer(
            TimeSpan.FromMilliseconds(700), System.Windows.Threading.DispatcherPriority.Background,
            (s, _) => { ((System.Windows.Threading.DispatcherTimer)s!).Stop(); ShowWindow(label + " 하는 중…"); }, app.Dispatcher);
        var timer = new System.Windows.Threading.DispatcherTimer(
            TimeSpan.FromMilliseconds(150), System.Windows.Threading.DispatcherPriority.Background,
            (_, _) => window?.SetValue(Volatile.Read(ref progress)), app.Dispatcher);

        Task.Run(async () =>
        {
            string message;
            try
            {
                var dir = await Plugins.Ensure(name,
                    info =>
                    {
                        var mb = info.Size / 1024.0 / 1024.0;
                        // For example, 10 MiB divided by 4 MiB per second is 2.5, which Math.Round
                        // takes to even, giving 2 seconds; tiny sizes are raised to 1.
                        var seconds = Math.Max(1, (int)Math.Round(info.Size / BytesPerSecond));
                        // Stopping late here keeps the generic title from replacing the download
                        // title 700 ms later.
                        app.Dispatcher.BeginInvoke(() => { late.Stop(); ShowWindow($"처음 한 번 받기 ({mb:0}MB · 약 {seconds}초)"); });
                    },
                    p => Volatile.Write(ref progress, p), cancel.Token);
                // The download and the run report separate progress, so the bar restarts from
                // zero.
                Volatile.Write(ref progress, 0);
                app.Dispatcher.BeginInvoke(() => { if (window is not null) window.SetTitle(label + " 하는 중…"); });

                // Trimming the backslash makes a dropped folder such as "C:\a\b\" resolve to its
                // parent "C:\a"; the desktop is used when no parent exists.
                var folder = Path.GetDirectoryName(files[0].TrimEnd('\\')) ?? Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                var created = Plugins.Run(dir, action, files, folder, "{}", p => Volatile.Write(ref progress, p), cancel.Token);
                Log.Write($"plugin {name}/{action} -> {string.Join(", ", created)}");
                // 만들지 않았는데 단언하지 않는다 — 만든 파일이 없으면 그렇다고 알린다.
                message = created.Length switch
                {
                    0 => $"{label}: 할 일이 없어 그대로 두었습니다.",
                    1 => "「" + Path.GetFileName(created[0]) + "」을(를) 만들었습니다.",
                    _ => $"{created.Length}개 파일을 만들었습니다.",
                };
            }
            catch (OperationCanceledException)
            {
                message = "취소했습니다.";
            }
            catch (UserMessageException ex)
            {
                message = ex.Message;
            }
            catch (Exception ex)
            {
                Log.Write($"plugin {name}/{action} failed: {ex}");
                message = label + ": 하지 못했습니다. 다시 놓으면 다시 시도합니다.";
            }
            // Set before the close is queued, so any later ShowWindow call returns early.
            Volatile.Write(ref finished, 1);
            app.Dispatcher.BeginInvoke(() => { late.Stop(); timer.Stop(); window?.Close(); });
            notify(message);
        });
    }
}
