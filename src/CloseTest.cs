/*
 * Runs its own WPF application that opens each listed pop-up in turn, finds its close button by
 * walking the visual tree, clicks it with synthesized mouse input and logs each check. All checks
 * run as one async action queued on the app's dispatcher, so they start only once app.Run begins
 * pumping messages. Run returns the exit code passed to Shutdown, which is the number of failed
 * checks. A last check drags VatWindow by its title area and expects it to move, and the cursor is
 * then put back where it started.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Point = System.Windows.Point;

namespace ValroNor;

/// <summary>
/// Opens every small pop-up and closes it the way a person would: move the cursor on
/// the ✕ and click. Returns the number of failed checks.
/// </summary>
internal static class CloseTest
{
    public static int Run()
    {
        // With OnExplicitShutdown, closing test windows never ends the application; only the
        // Shutdown call at the end does.
        var app = new System.Windows.Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        int bad = 0;

        void Expect(string name, bool ok)
        {
            Log.Write("test-close " + (ok ? "ok  " : "FAIL") + " " + name);
            if (!ok) bad++;
        }

        app.Dispatcher.BeginInvoke(new Action(async () =>
        {
            Native.GetCursorPos(out var home);
            var wins = new List<(string name, Action open)>
            {
                ("부가세",  () => VatWindow.Open()),
                ("QR 만들기",   () => QrMakeWindow.Open()),
                ("타이머",  () => TimerWindow.Open(false)),
                ("꺼짐 예약",  () => ShutdownWindow.Open()),
                ("멈춘 프로그램 끄기", () => LightenWindow.Open(true)),
                ("휴지통 비우기", () => CleanupWindow.Open(true)),
                ("컴퓨터 정리", () => PcCleanWindow.Open()),
                ("리모컨에 넣기", () => RemoteAddWindow.Open(0, _ => { })),
                ("글자수 세기", () => CountWindow.OpenText("시험 문장입니다.")),
                ("결과 카드",   () => ResultCard.Run("시험", "이 PC", "…", _ => Task.FromResult(new WebResult("시험", "이 PC", "", "내용", null, null, null, null, null)))),
                ("미니 브라우저", () => MiniBrowser.OpenBlankForTest()),
            };
            foreach (var (name, open) in wins)
            {
                try
                {
                    // Snapshot taken before opening, so the pop-up is the first visible window not
                    // in this set and a window already open is never picked.
                    var before = app.Windows.Cast<Window>().ToHashSet();
                    open();
                    // If no new visible window exists after 700 ms, the check fails and the loop
                    // moves on.
                    await Task.Delay(700);
                    var w = app.Windows.Cast<Window>().FirstOrDefault(x => !before.Contains(x) && x.IsVisible);
                    if (w == null) { Expect(name + ": opened", false); continue; }
                    w.Activate();
                    await Task.Delay(200);
                    var closeButton = Find(w);
                    if (closeButton == null) { Expect(name + ": X found", false); w.Close(); continue; }
                    // Near the button's lower left corner, still inside it.
                    var p = closeButton.PointToScreen(new Point(4, closeButton.ActualHeight - 4));
                    // Input is sent from a worker thread, so the sleeps between move, press and
                    // release do not block the dispatcher that has to handle them.
                    await Task.Run(() =>
                    {
                        SelfTest.MoveTo((int)p.X, (int)p.Y);
                        Thread.Sleep(80);
                        SelfTest.Mouse(Native.MOUSEEVENTF_LEFTDOWN);
                        Thread.Sleep(70);
                        SelfTest.Mouse(Native.MOUSEEVENTF_LEFTUP);
                    });
                    await Task.Delay(500);
                    bool gone = !w.IsVisible;
                    Expect(name + ": X closes on a real click", gone);
                    // A window that ignored the click is closed here so the next round starts
                    // without it.
                    if (!gone) w.Close();
                }
                catch (Exception e) { Expect(name + ": " + e.GetType().Name, false); }
            }

            // Dragging by the title area must still move the window.
            try
            {
                VatWindow.Open();
                await Task.Delay(600);
                var w = app.Windows.Cast<Window>().First(x => x.IsVisible && x is VatWindow);
                double left = w.Left;
                // The point 60, 22 in window coordinates is taken as a spot in the title area.
                var grip = w.PointToScreen(new Point(60, 22));
                await Task.Run(() =>
                {
                    SelfTest.MoveTo((int)grip.X, (int)grip.Y);
                    Thread.Sleep(80);
                    SelfTest.Mouse(Native.MOUSEEVENTF_LEFTDOWN);
                    // Ten steps of 8 px left and 3 px up move the cursor 80 px left and 30 px up
                    // in all, well past the 20 px the check requires.
                    for (int i = 1; i <= 10; i++)
                    {
                        SelfTest.MoveTo((int)grip.X - i * 8, (int)grip.Y - i * 3);
                        Thread.Sleep(20);
                    }
                    SelfTest.Mouse(Native.MOUSEEVENTF_LEFTUP);
                });
                await Task.Delay(400);
                Expect("title drag still moves the window", w.IsVisible && Math.Abs(w.Left - left) > 20);
                w.Close();
            }
            catch (Exception e) { Expect("title drag: " + e.GetType().Name, false); }

            SelfTest.MoveTo(home.X, home.Y);
            Log.Write($"test-close done: {bad} failed");
            // Shutdown(bad) makes app.Run return the failure count.
            app.Shutdown(bad);
        }));
        return app.Run();
    }

    /// <summary>The close button: a border whose tooltip starts with "닫기".</summary>
    private static Border? Find(DependencyObject root)
    {
        // Depth-first search: a border is tested before its children, and the first match in child
        // order wins.
        if (root is Border b && b.ToolTip is string tip && tip.StartsWith("닫기")) return b;
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
        {
            var found = Find(VisualTreeHelper.GetChild(root, i));
            if (found != null) return found;
        }
        return null;
    }
}
