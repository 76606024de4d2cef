using System.Runtime.InteropServices;

namespace ValroNor;

// 선택한 글자를 끌고 있을 때만 선반을 부릅니다.
// 버튼과 끌기 상태는 후크 없이 폴링으로 읽습니다.
// 폴링 주기는 끌기 중 10ms, 평소 30ms입니다. 손잡이 신호(길게 멈춤·흔들기)는
// 끌기 중에만 보므로 평소에는 나타나지 않습니다.
// 선반이 떠 있는 동안만 마우스 후크로 휠을 읽어 선반 칸을 넘깁니다 — 보던 창은 포커스를 잃지 않습니다.
internal sealed class DragWatcher : IDisposable
{
    /// <summary>
    /// Values in the WM_APP range stay clear of system message numbers.
    /// </summary>
    private const uint MsgInstall = 0x8001, MsgRemove = 0x8002; // WM_APP + 1, WM_APP + 2
    private readonly System.Threading.Timer _timer;
    private readonly Action<Native.POINT, PickerLayout> _onTrigger;
    private readonly Action<int> _onScroll;
    private readonly Action _onDragEnd;
    private bool _dragActive;     // 선택 중 왼쪽 버튼을 누르고 있음
    private bool _shown;          // 선반을 내보냄(토글)
    private bool _docked;         // 항상 펼치기로 선반을 내보냄: 버튼을 놓을 때 거둔다
    private bool _dismissed;      // Esc나 창 닫힘으로 물러남; 버튼을 놓을 때까지 유지
    private int _endWait;         // 버튼이 떨어졌는데 OLE 끌기가 아직 이어질 때 버틴 표본 수
    private bool _probing;        // 항상 펼치기로 방금 내보낸 선반: 메뉴가 열리면 풀린다
    private Native.POINT _lastPoint;
    private const int IdlePeriodMs = 30, DragPeriodMs = 10;

    public const int HoldMs = 700, HoldRadius = 6, RearmDistance = 24; // 멈춤 판정(ms·px)
    private Native.POINT _stillAt;
    private long _stillSince;
    private bool _holdArmed;

    public const int ShakeWindowMs = 700, ShakeLeg = 25;               // 오가기 판정
    public static int ShakeTurns = 3;
    public volatile bool ShakeEnabled = true;
    public volatile bool HoldEnabled;                                  // 설정: 길게 멈춤(기본 끔 — 보조 손잡이)
    public volatile bool AutoShow;                                    // 설정: 항상 펼치기 — 선택 끌 때 처음부터 내보냄
    private readonly Queue<long> _turns = new();
    private int _legDir;          // 가로로 간 줄기(부호; 0 = 미정)
    private int _legStartX;       // 줄기 시작 시점의 x
    private int _lastX;           // 직전 표본의 x

    // 타이머 스레드와 후크 스레드가 같은 상태를 만지므로 잠금 하나로 묶는다.
    private readonly object _gate = new();
    private int _period = IdlePeriodMs;
    private readonly Func<bool> _menuOpen;
    private readonly bool _testing;   // 테스트 경로: 후크 없이 임계만 계산한다

    // 마우스 후크는 메시지 루프를 도는 전용 스레드에 둔다.
    private readonly Native.HookProc _hookProc;
    private readonly Thread _hookThread;
    private uint _hookThreadId;
    private nint _hook;
    private bool _hookWanted;      // 스레드에 마지막으로 보낸 요청(만들기/지우기)

    public DragWatcher(Action<Native.POINT, PickerLayout> onTrigger, Action<int> onScroll, Action onDragEnd, Func<bool> menuOpen)
    {
        _menuOpen = menuOpen;
        _onTrigger = onTrigger;
        _onScroll = onScroll;
        _onDragEnd = onDragEnd;
        // Kept in a field so the delegate stays alive while the native hook holds a pointer to it.
        _hookProc = HookCallback;
        _hookThread = new Thread(HookThreadMain) { IsBackground = true, Name = "ValroNor wheel hook" };
        _hookThread.Start();
        // Ensures _hookThreadId is set and the queue exists before any request is posted.
        _hookThreadReady.Wait();
        _timer = new System.Threading.Timer(_ => Tick(), state: null, dueTime: 0, period: IdlePeriodMs);
    }

    /// <summary>테스트용: 후크·타이머 없이 Step만 돌린다.</summary>
    internal DragWatcher(Action<Native.POINT, PickerLayout> onTrigger, Func<bool> menuOpen)
    {
        _menuOpen = menuOpen;
        _onTrigger = onTrigger;
        _onScroll = _ => { };
        _onDragEnd = () => { };
        _hookProc = HookCallback;
        _hookThread = new Thread(() => { });
        // This timer never fires, and no hook thread is started, so tests must call Step directly.
        _timer = new System.Threading.Timer(_ => { }, null, Timeout.Infinite, Timeout.Infinite);
        _testing = true;
    }

    public void Dismiss()
    {
        lock (_gate) _dismissed = true;
    }

    /// <summary>
    /// Clears the shown state so a later gesture in the same drag can show the shelf again. _docked
    /// is left set.
    /// </summary>
    public void Release()
    {
        lock (_gate)
        {
            _shown = false;
            _probing = false;
            _holdArmed = false;
            _turns.Clear();
        }
    }

    private void ResetSignals(Native.POINT p, long now)
    {
        _stillAt = p; _stillSince = now; _holdArmed = false;
        _legDir = 0; _legStartX = _lastX = p.X; _turns.Clear();
    }

    /// <summary>선택 끌기 중 표본: 손잡이 신호가 뜨면(길게 멈춤·흔들기) 어느 모양인지 돌려준다.</summary>
    private PickerLayout? Signal(Native.POINT p, long now)
    {
        int dx = p.X - _stillAt.X, dy = p.Y - _stillAt.Y;
        if (dx * dx + dy * dy > HoldRadius * HoldRadius)
        {
            // The anchor follows the cursor each time it leaves the 6 px circle, so rearming needs
            // a single step of more than 24 px between samples. A fresh drag starts unarmed.
            if (dx * dx + dy * dy > RearmDistance * RearmDistance) _holdArmed = true; // 한 번 쓰면 다시 섬
            _stillAt = p; _stillSince = now;
        }
        else if (HoldEnabled && _holdArmed && now - _stillSince >= HoldMs)
        {
            _holdArmed = false;
            return PickerLayout.Hold;
        }

        int v = p.X - _lastX;
        _lastX = p.X;
        if (v != 0)
        {
            int dir = Math.Sign(v);
            if (dir != _legDir) // 줄기가 바뀜: 이전 줄기가 충분히 멀었으면(떨림 거름) 오간 수에 넣는다
            {
                // p.X − v is the previous x. For example, a leg from 100 to 130 that now turns
                // back is 30 px long and counts as a turn.
                if (_legDir != 0 && Math.Abs(p.X - v - _legStartX) >= ShakeLeg) _turns.Enqueue(now);
                _legDir = dir;
                _legStartX = p.X - v;
            }
        }
        while (_turns.Count > 0 && now - _turns.Peek() > ShakeWindowMs) _turns.Dequeue();
        if (ShakeEnabled && _turns.Count >= ShakeTurns)
        {
            _turns.Clear();
            return PickerLayout.Shake;
        }
        return null;
    }

    private readonly ManualResetEventSlim _hookThreadReady = new();

    /// <summary>휠 후킹 전용 스레드 — 후크는 선반이 뜬 동안만 둔다(평소에는 후크가 없음).</summary>
    private void HookThreadMain()
    {
        _hookThreadId = Native.GetCurrentThreadId();
        Native.MSG warm;
        // A thread gets a message queue only on its first message call, and posting before that
        // fails. This is why the constructor waits for the ready signal.
        Native.PeekMessage(out warm, 0, 0, 0, 0); // 메시지 큐 만들기 — 그 뒤에 보낸 요청을 받을 수 있다
        _hookThreadReady.Set();
        while (Native.GetMessage(out var msg, 0, 0, 0) > 0)
        {
            if (msg.message == MsgInstall && _hook == 0)
            {
                // A low-level hook is called on the installing thread, which must keep pumping
                // messages; that is why the hook lives on this thread.
                _hook = Native.SetWindowsHookEx(Native.WH_MOUSE_LL, _hookProc, Native.GetModuleHandle(null), 0u);
                if (_hook == 0) Log.Write("mouse hook failed: " + Marshal.GetLastWin32Error());
            }
            else if (msg.message == MsgRemove && _hook != 0)
            {
                Native.UnhookWindowsHookEx(_hook);
                _hook = 0;
            }
        }
        if (_hook != 0) Native.UnhookWindowsHookEx(_hook);
    }

    /// <summary>후킹 원함 상태를 스레드에 넘긴다 — 값이 바뀔 때만 보낸다.</summary>
    private void WantHook(bool wanted)
    {
        if (wanted == _hookWanted) return;
        _hookWanted = wanted;
        Native.PostThreadMessage(_hookThreadId, wanted ? MsgInstall : MsgRemove, 0, 0);
    }

    private nint HookCallback(int code, nint wParam, nint lParam)
    {
        try
        {
            if (code >= 0 && wParam == Native.WM_MOUSEWHEEL && Native.IsDown(Native.VK_LBUTTON))
            {
                var info = Marshal.PtrToStructure<Native.MSLLHOOKSTRUCT>(lParam);
                // The high word is signed. A negative value means the wheel turned toward the
                // user, which maps to +1.
                int delta = (short)(info.mouseData >> 16); // 높은 16비트가 휠 회전량
                // Returning nonzero swallows the wheel event.
                if (delta != 0 && OnWheel(delta < 0 ? 1 : -1)) return 1; // 선반이 받음: 아래 창에는 넘기지 않음
            }
        }
        catch (Exception ex)
        {
            Log.Write("hook error: " + ex.Message); // 후크 밖으로 예외를 내보내지 않고 남겨 둠
        }
        return Native.CallNextHookEx(0, code, wParam, lParam);
    }

    /// <summary>선반이 떠 있으면 휠을 선반에 넘기고 true를 돌려준다.</summary>
    private bool OnWheel(int direction)
    {
        lock (_gate)
        {
            if (_dismissed || !_shown || !_menuOpen()) return false;
            _onScroll(direction);
            return true;
        }
    }

    // 타이머 스레드에서 돈다 — 상태를 읽어 Step에 넘기고 폴링 주기를 맞춘다.

    private void Tick()
    {
        // Timer callbacks can overlap on pool threads. A busy gate skips this sample instead of
        // queuing it.
        if (!Monitor.TryEnter(_gate)) return; // 이전 표본이 아직 돌고 있으면 넘김
        try
        {
            bool down = Native.IsDown(Native.VK_LBUTTON);
            bool ole = Native.IsOleDragInProgress();
            Native.POINT? pt = (down && ole && Native.GetCursorPos(out var cp)) ? cp : null;
            Step(down, ole, pt, Environment.TickCount64);

            int want = (down && ole) ? DragPeriodMs : IdlePeriodMs; // 드래그 중엔 촘촘히 — 놓는 순간을 흔들림 없이 쥔다
            if (want != _period) { _period = want; _timer.Change(want, want); }
        }
        catch (Exception ex) { Log.Write("watcher error: " + ex.Message); }
        finally { Monitor.Exit(_gate); }
    }

    /// <summary>표본 한 점 — OS 호출과 분리돼 테스트가 짓는다.</summary>
    internal void Step(bool left, bool ole, Native.POINT? pt, long now)
    {
        if (!left)
        {
            // 버튼이 떨어져도 OLE 끌기가 이어지는 동안은(약 1.5초까지) 선반을 그대로 둔다.
            if ((_shown || _docked) && ole && ++_endWait < 1500 / _period) return;
            _endWait = 0;
            if (_shown || _docked) { _shown = false; _docked = false; _onDragEnd(); }
            _dragActive = false;
            _dismissed = false;
            _probing = false;
            if (!_testing) WantHook(false); // 후크는 선반이 떠 있는 동안만 둔다
            return;
        }
        // The hook is wanted only while the drag continues and a shelf is shown. An auto-shown
        // shelf gets no hook until its menu opens.
        if (!_testing) WantHook(ole && _shown && !_probing);

        // 항상 펼치기로 내보낸 선반은 메뉴가 열리면 확정된다.
        if (_probing && _menuOpen()) _probing = false;

        if (_dismissed) return; // 선반 밖이나 Esc로 물러난 뒤에는 버튼을 놓을 때까지 다시 띄우지 않음

        if (ole && pt.HasValue)
        {
            var p = pt.Value;
            _lastPoint = p;
            if (!_shown)
            {
                // The first sample of a drag only sets the anchors and never reports a gesture.
                if (!_dragActive) ResetSignals(p, now); // 이번 선택 첫 표본
                var gesture = _dragActive ? Signal(p, now) : null;
                _dragActive = true;
                if (gesture is { } g)
                {
                    _shown = true;
                    Log.Write("signal: " + g);
                    _onTrigger(p, g);
                }
                else if (AutoShow && !_docked)
                {
                    // 항상 펼치기: 끌기가 시작되면 손잡이 신호 없이 선반을 바로 내보낸다.
                    _docked = true;
                    _shown = true;
                    _probing = true;
                    _onTrigger(p, PickerLayout.Auto);
                }
            }
        }
        else if (!_shown) _dragActive = false;
    }

    public void Dispose()
    {
        _timer.Dispose();
        // WM_QUIT ends the GetMessage loop, after which the thread removes any hook it still
        // holds.
        Native.PostThreadMessage(_hookThreadId, Native.WM_QUIT, 0, 0);
    }
}
