/*
 * Lists the programs in the current session that have a titled main window and shows them in a
 * single tool window, with a button on each row to close or force-kill that program. Programs()
 * reads and sorts the process list, and Build() turns that list into the whole window content
 * every time it runs. The static _open field holds the one open instance, and Open() reuses it,
 * closes and replaces it, or creates it. Later() schedules a one-shot rebuild so the list can
 * catch up after a close or kill.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ValroNor;

/// <summary>
/// '가볍게 하기'. 작업 관리자는 이름이 어렵고 뭘 끌지 막막해서 안 연다.
/// 기본 목록은 <b>창이 열린 프로그램만</b> 보여 준다. 보이지 않는 프로세스까지 섞으면
/// 눌러도 화면에 아무 변화가 없다. 응답 없는 프로그램은 목록 위에 따로 모은다.
/// </summary>
sealed class LightenWindow : ToolWindow
{
    /// <summary>
    /// The one open instance. The Closed handler clears it, so the next Open creates a fresh
    /// window.
    /// </summary>
    static LightenWindow? _open;

    [DllImport("user32.dll")] static extern bool IsHungAppWindow(nint hwnd);

    /// <param name="hung">true면 '멈춘 것'을 펼쳐서</param>
    public static void Open(bool hung = false)
    {
        // 이미 연 창으로 요청이 들어오면 모드가 안 바뀐다. 기존 창을 닫고 새로 연다.
        if (_open != null && _open._hungMode != hung) _open.Close();
        // This relies on the Closed handler having reset _open after the mode-mismatch Close
        // above, so a new window is built in the requested mode.
        _open ??= new LightenWindow(hung);
        // Build runs on every Open, so reopening an existing window also refreshes its list.
        _open.Build();
        _open.ShowOnce();
    }

    readonly bool _hungMode;
    private LightenWindow(bool hung) : base(hung ? "멈춘 프로그램 끄기" : "가볍게 하기", width: 460, height: 560)
    {
        _hungMode = hung;
        Closed += (_, _) => _open = null;
    }

    /// <summary>
    /// Bytes is the process working set, and Hung is the result of IsHungAppWindow on the main
    /// window handle.
    /// </summary>
    internal sealed record WindowedProgram(int Pid, string Name, string Window, long Bytes, bool Hung);

    internal static List<WindowedProgram> Programs()
    {
        int selfPid = Environment.ProcessId;
        // 내 세션만.
        int mySession = Process.GetCurrentProcess().SessionId;
        var list = new List<WindowedProgram>();
        foreach (var p in Process.GetProcesses())
        {
            try
            {
                // Skipped here: this process, other sessions' processes, processes without a main
                // window, and processes whose title is blank.
                if (p.Id == selfPid || p.SessionId != mySession || p.MainWindowHandle == 0
                    || string.IsNullOrWhiteSpace(p.MainWindowTitle)) continue;
                if (p.ProcessName is "explorer" or "ApplicationFrameHost" or "TextInputHost" or "SystemSettings") continue;
                // Each Process property can throw if the process exits or denies access during the
                // loop; the catch drops that one entry, and finally disposes every Process object.
                list.Add(new WindowedProgram(p.Id, p.ProcessName, p.MainWindowTitle, p.WorkingSet64, IsHungAppWindow(p.MainWindowHandle)));
            }
            catch { }
            finally { p.Dispose(); }
        }
        // Descending on a bool puts true first, so hung programs lead the list and each group is
        // ordered by largest memory.
        return list.OrderByDescending(x => x.Hung).ThenByDescending(x => x.Bytes).ToList();
    }

    static readonly Brush Red = Ui.Frozen(Color.FromRgb(0xFF, 0x6B, 0x6B));

    /// <summary>응답을 끊자마자 다시 그리면 목록에 아직 남아 '끄기'를 또 누르게 된다.</summary>
    void Later(double seconds)
    {
        var t = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(seconds) };
        // The timer stops itself on its first tick, so it fires only once, and it skips the
        // rebuild if the window has since been hidden or closed.
        t.Tick += (_, _) => { t.Stop(); if (IsVisible) Build(); };
        t.Start();
    }

    void Build()
    {
        var all = Programs();
        var hung = all.Where(x => x.Hung).ToList();
        // Every hung program is kept, but the responsive ones are capped at the 15 with the most
        // memory.
        var windowed = all.Where(x => !x.Hung).Take(15).ToList();

        var root = new DockPanel();

        // 위·아래는 DockPanel에 고정하고 목록만 스크롤한다. 한 StackPanel에 쌓으면
        // 최대 높이가 없는 목록 때문에 창이 화면 밖으로 뻗는다.
        var header = new StackPanel();
        // In hung mode the heading always appears, so an empty result reads as "nothing is frozen
        // right now" instead of a missing section.
        if (_hungMode || hung.Count > 0)
            header.Children.Add(new TextBlock
            {
                Text = hung.Count > 0 ? $"응답 없는 프로그램 {hung.Count}개" : "지금 멈춘 프로그램이 없어요",
                FontFamily = Ui.Font, FontSize = 17, FontWeight = FontWeights.SemiBold,
                Foreground = hung.Count > 0 ? Red : Ui.Text, Margin = new Thickness(0, 2, 0, 8),
            });
        header.Children.Add(new TextBlock
        {
            Text = $"메모리 {PcInfo.MemoryPercent()}% 사용 중. 안 쓰는 프로그램을 닫으면 가벼워져요.",
            FontFamily = Ui.Font, FontSize = 13, Foreground = Ui.Dim,
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 10),
        });
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);

        var footer = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
        footer.Children.Add(new TextBlock
        {
            Text = "닫기는 저장할지 물으면 직접 답해 주세요. 응답 없는 프로그램만 강제로 꺼요.",
            FontFamily = Ui.Font, FontSize = 12, Foreground = Ui.Dim, TextWrapping = TextWrapping.Wrap,
        });
        var taskManagerLink = new TextBlock
        {
            Text = "작업 관리자 열기", FontFamily = Ui.Font, FontSize = 12, Foreground = Ui.Dim,
            TextDecorations = TextDecorations.Underline, Cursor = System.Windows.Input.Cursors.Hand,
            Margin = new Thickness(0, 8, 0, 0), HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
        };
        taskManagerLink.MouseLeftButtonUp += (_, _) => { try { Process.Start(new ProcessStartInfo("taskmgr.exe") { UseShellExecute = true }); } catch { } };
        footer.Children.Add(taskManagerLink);
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);

        var col = new StackPanel();
        foreach (var p in hung.Concat(windowed))
        {
            var row = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
            // The pid is copied into a local so each button's lambda targets its own row's
            // process.
            int pid = p.Pid;
            Button btn;
            if (p.Hung)
            {
                btn = ToolWindow.Btn("끄기", true, () =>
                {
                    // The default button is No, so pressing Enter on the dialog leaves the program
                    // running.
                    if (MessageBox.Show(this, "응답 없는 프로그램을 끌까요?\n저장하지 않은 내용은 사라질 수 있어요.",
                        "퀵클릭", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes) return;
                    // A failed Kill is logged with only the exception type name, and the list is
                    // refreshed after one second either way.
                    try { using var t = Process.GetProcessById(pid); t.Kill(); Log.Write("hung program ended by the person"); }
                    catch (Exception e) { Log.Write("hung end failed: " + e.GetType().Name); }
                    Later(1);
                });
                btn.Background = Ui.Frozen(Color.FromRgb(0xB4, 0x3C, 0x3C));
            }
            else
            {
                btn = ToolWindow.Btn("닫기", false, () =>
                {
                    // CloseMainWindow only sends a close request, so the program may still ask to
                    // save; the 1.5-second delay gives it time to close before the list is
                    // rebuilt.
                    try { using var t = Process.GetProcessById(pid); t.CloseMainWindow(); Log.Write("lighten: asked a program to close"); }
                    catch { }
                    Later(1.5);
                });
            }
            btn.Margin = new Thickness(8, 0, 0, 0);
            DockPanel.SetDock(btn, Dock.Right);
            row.Children.Add(btn);
            var info = new StackPanel();
            info.Children.Add(Ui.Label(p.Window, 13.5, p.Hung ? Red : Ui.Text));
            // Bytes are divided by 1,048,576, so a working set of 524,288,000 bytes shows as
            // 500MB.
            info.Children.Add(Ui.Label($"{(p.Hung ? "응답 없음 · " : "")}{p.Name} · {p.Bytes / 1048576.0:N0}MB",
                11.5, p.Hung ? Red : Ui.Dim));
            row.Children.Add(info);
            col.Children.Add(row);
        }
        // Added last, the ScrollViewer fills the DockPanel space left between the header and the
        // footer.
        root.Children.Add(new ScrollViewer { Content = col, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Body.Content = root;

        // '멈춘 것'으로 열었으면 짧게 다시 본다.
        if (_hungMode) Later(4);
    }
}
