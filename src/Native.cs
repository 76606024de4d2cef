using System.Runtime.InteropServices;
using System.Text;

namespace ValroNor;

/// <summary>
/// The Win32 calls the app makes: pointer and window placement, the low-level mouse hook,
/// synthetic input, shell icons and dialogs, and Authenticode checks.
/// </summary>
internal static class Native
{
    /// <summary>
    /// Sequential int fields match the Win32 POINT layout, eight bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct POINT { public int X, Y; }

    [StructLayout(LayoutKind.Sequential)]
    public struct RECT { public int Left, Top, Right, Bottom; }

    [StructLayout(LayoutKind.Sequential)]
    public struct MSG
    {
        /// <summary>
        /// Handle and parameter fields are nint so the layout is right in both 32- and 64-bit
        /// processes.
        /// </summary>
        public nint hwnd;
        public uint message;
        public nint wParam, lParam;
        public uint time;
        public POINT pt;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct MSLLHOOKSTRUCT
    {
        public POINT pt;
        /// <summary>
        /// For WM_MOUSEWHEEL the high word of mouseData is the signed wheel delta, 120 a notch.
        /// </summary>
        public uint mouseData, flags, time;
        public nint dwExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct MONITORINFO
    {
        public int cbSize;
        public RECT rcMonitor, rcWork;
        public uint dwFlags;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct SHFILEINFO
    {
        public nint hIcon;
        public int iIcon;
        public uint dwAttributes;
        /// <summary>
        /// SizeConst must stay 260 and 80: SHGetFileInfo writes into a buffer of exactly this
        /// layout.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string szDisplayName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)] public string szTypeName;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct OPENASINFO
    {
        public string pcszFile;
        public string? pcszClass;
        public uint oaifInFlags;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct MOUSEINPUT
    {
        public int dx, dy;
        public uint mouseData, dwFlags, time;
        public nint dwExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct KEYBDINPUT
    {
        public ushort wVk, wScan;
        public uint dwFlags, time;
        public nint dwExtraInfo;
    }

    // The union is as large as its largest member (MOUSEINPUT), which SendInput checks through cbSize.
    [StructLayout(LayoutKind.Explicit)]
    public struct InputUnion
    {
        [FieldOffset(0)] public MOUSEINPUT mi;
        [FieldOffset(0)] public KEYBDINPUT ki;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct INPUT
    {
        public uint type;
        public InputUnion U;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct GUITHREADINFO
    {
        public int cbSize;
        public uint flags;
        public nint hwndActive, hwndFocus, hwndCapture, hwndMenuOwner, hwndMoveSize, hwndCaret;
        public RECT rcCaret;
    }

    /// <summary>
    /// The delegate passed to SetWindowsHookEx must stay referenced while the hook is installed;
    /// once collected, the native thunk is freed.
    /// </summary>
    public delegate nint HookProc(int nCode, nint wParam, nint lParam);

    public const int VK_LBUTTON = 0x01, VK_RBUTTON = 0x02, VK_SHIFT = 0x10, VK_ESCAPE = 0x1B,
        VK_LEFT = 0x25, VK_RIGHT = 0x27;
    public const int WH_MOUSE_LL = 14;
    public const int WM_QUIT = 0x12, WM_MOUSEWHEEL = 0x20A, WM_HOTKEY = 0x312;
    public const int GWL_EXSTYLE = -20;
    /// <summary>
    /// NOACTIVATE keeps a window from taking focus when clicked; TOOLWINDOW keeps it off the
    /// taskbar and Alt+Tab.
    /// </summary>
    public const int WS_EX_TOOLWINDOW = 0x80, WS_EX_NOACTIVATE = 0x08000000;
    public const nint HWND_TOPMOST = -1;
    public const uint SWP_NOSIZE = 0x1, SWP_NOMOVE = 0x2, SWP_NOACTIVATE = 0x10;
    public const uint MONITOR_DEFAULTTONEAREST = 2;
    /// <summary>
    /// SHGFI_LARGEICON is 0, so large is the default and OR-ing it changes nothing.
    /// </summary>
    public const uint SHGFI_ICON = 0x100, SHGFI_LARGEICON = 0x0;
    public const uint INPUT_MOUSE = 0, INPUT_KEYBOARD = 1;
    public const uint MOUSEEVENTF_MOVE = 0x1, MOUSEEVENTF_LEFTDOWN = 0x2, MOUSEEVENTF_LEFTUP = 0x4,
        MOUSEEVENTF_WHEEL = 0x800, MOUSEEVENTF_ABSOLUTE = 0x8000;
    public const uint KEYEVENTF_KEYUP = 0x2;
    public const int SM_CXSCREEN = 0, SM_CYSCREEN = 1;

    [DllImport("user32.dll")] public static extern bool GetCursorPos(out POINT p);
    [DllImport("user32.dll")] public static extern bool GetWindowRect(nint hWnd, out RECT r);
    [DllImport("user32.dll")]
    public static extern bool SetWindowPos(nint hWnd, nint after, int x, int y, int cx, int cy, uint flags);
    // A 32-bit user32.dll exports no ...LongPtrW (there they are macros for the ...LongW calls),
    // and nint is 32 bits in such a process, so the same signature fits both.
    public static nint GetWindowLongPtr(nint hWnd, int index) =>
        IntPtr.Size == 8 ? GetWindowLongPtr64(hWnd, index) : GetWindowLong32(hWnd, index);
    public static nint SetWindowLongPtr(nint hWnd, int index, nint value) =>
        IntPtr.Size == 8 ? SetWindowLongPtr64(hWnd, index, value) : SetWindowLong32(hWnd, index, value);
    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")] static extern nint GetWindowLongPtr64(nint hWnd, int index);
    [DllImport("user32.dll", EntryPoint = "GetWindowLongW")] static extern nint GetWindowLong32(nint hWnd, int index);
    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")] static extern nint SetWindowLongPtr64(nint hWnd, int index, nint value);
    [DllImport("user32.dll", EntryPoint = "SetWindowLongW")] static extern nint SetWindowLong32(nint hWnd, int index, nint value);
    [DllImport("user32.dll")] public static extern nint MonitorFromPoint(POINT p, uint flags);
    [DllImport("user32.dll")] public static extern bool GetMonitorInfo(nint monitor, ref MONITORINFO info);
    [DllImport("user32.dll")] public static extern nint GetForegroundWindow();
    [DllImport("user32.dll")] public static extern bool SetForegroundWindow(nint hWnd);
    [DllImport("user32.dll")] public static extern bool AllowSetForegroundWindow(int processId);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern int GetClassName(nint hWnd, StringBuilder name, int max);
    [DllImport("user32.dll", SetLastError = true)]
    public static extern nint SetWindowsHookEx(int id, HookProc proc, nint module, uint threadId);
    [DllImport("user32.dll")] public static extern bool UnhookWindowsHookEx(nint hook);
    [DllImport("user32.dll")] public static extern nint CallNextHookEx(nint hook, int code, nint wParam, nint lParam);
    /// <summary>
    /// Returns -1 on error and 0 on WM_QUIT, so a loop must test for &gt; 0, not for nonzero.
    /// </summary>
    [DllImport("user32.dll")] public static extern int GetMessage(out MSG msg, nint hWnd, uint min, uint max);
    [DllImport("user32.dll")]
    public static extern bool PeekMessage(out MSG msg, nint hWnd, uint min, uint max, uint remove);
    [DllImport("user32.dll")]
    public static extern bool PostThreadMessage(uint threadId, uint msg, nint wParam, nint lParam);
    [DllImport("kernel32.dll")] public static extern uint GetCurrentThreadId();
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] public static extern nint GetModuleHandle(string? name);
    /// <summary>
    /// size must be Marshal.SizeOf&lt;INPUT&gt;() or nothing is sent. The result is the number of
    /// events inserted, 0 when input is blocked.
    /// </summary>
    [DllImport("user32.dll")] public static extern uint SendInput(uint count, INPUT[] inputs, int size);
    [DllImport("user32.dll")] public static extern int GetSystemMetrics(int index);
    [DllImport("user32.dll")] static extern short GetAsyncKeyState(int vk);
    [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(nint hWnd, out uint processId);
    [DllImport("user32.dll")] static extern bool GetGUIThreadInfo(uint threadId, ref GUITHREADINFO info);
    /// <summary>
    /// With SHGFI_ICON the returned hIcon belongs to the caller and must go to DestroyIcon; size is
    /// Marshal.SizeOf&lt;SHFILEINFO&gt;().
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    public static extern nint SHGetFileInfo(string path, uint attributes, ref SHFILEINFO info, uint size, uint flags);
    [DllImport("user32.dll")] public static extern bool DestroyIcon(nint icon);
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    public static extern bool SHObjectProperties(nint hWnd, uint type, string obj, string? page);
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    public static extern int SHOpenWithDialog(nint hWnd, ref OPENASINFO info);

    /// <summary>
    /// Only the high bit (down right now) is read. The low bit, "pressed since the last call", is
    /// shared with other callers and unreliable.
    /// </summary>
    public static bool IsDown(int vk) => (GetAsyncKeyState(vk) & 0x8000) != 0;

    /// <summary>
    /// True while some process runs an OLE drag loop (DoDragDrop). OLE captures the mouse on a
    /// hidden window of class CLIPBRDWNDCLASS for the length of the loop, on the dragging thread,
    /// which is the foreground one.
    /// </summary>
    public static bool IsOleDragInProgress()
    {
        // Without cbSize set, GetGUIThreadInfo fails.
        var info = new GUITHREADINFO { cbSize = Marshal.SizeOf<GUITHREADINFO>() };
        // With no foreground window the thread id is 0 and the check returns false.
        uint thread = GetWindowThreadProcessId(GetForegroundWindow(), out _);
        if (thread == 0 || !GetGUIThreadInfo(thread, ref info) || info.hwndCapture == 0) return false;
        var cls = new StringBuilder(64);
        // 64 characters hold the class name compared below; a longer name is cut off and cannot
        // match.
        GetClassName(info.hwndCapture, cls, cls.Capacity);
        return cls.ToString() == "CLIPBRDWNDCLASS";
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct WINTRUST_FILE_INFO
    {
        public int cbStruct;
        public string pcwszFilePath;
        public nint hFile;
        public nint pgKnownSubject;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct WINTRUST_DATA
    {
        public int cbStruct;
        public nint pPolicyCallbackData, pSIPClientData;
        public uint dwUIChoice, fdwRevocationChecks, dwUnionChoice;
        public nint pFile;
        public uint dwStateAction;
        public nint hWVTStateData;
        public nint pwszURLReference;
        public uint dwProvFlags, dwUIContext;
        public nint pSignatureSettings;
    }

    const uint WTD_UI_NONE = 2, WTD_REVOKE_NONE = 0, WTD_CHOICE_FILE = 1,
        WTD_STATEACTION_VERIFY = 1, WTD_STATEACTION_CLOSE = 2;
    static readonly Guid WINTRUST_ACTION_GENERIC_VERIFY_V2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
    static extern int WinVerifyTrust(nint hWnd, ref Guid action, ref WINTRUST_DATA data);

    /// <summary>
    /// True when the file carries a valid Authenticode signature that chains to a trusted root.
    /// Who signed it is for the caller to check.
    /// </summary>
    public static bool VerifyAuthenticode(string path)
    {
        nint file = 0;
        try
        {
            // A missing file gives false without asking WinVerifyTrust.
            if (!File.Exists(path)) return false;
            // The struct holds a string, so it is marshaled into unmanaged memory. fDeleteOld is
            // false because the fresh block holds nothing to free.
            file = Marshal.AllocHGlobal(Marshal.SizeOf<WINTRUST_FILE_INFO>());
            Marshal.StructureToPtr(new WINTRUST_FILE_INFO
            { cbStruct = Marshal.SizeOf<WINTRUST_FILE_INFO>(), pcwszFilePath = path }, file, false);
            var data = new WINTRUST_DATA
            {
                cbStruct = Marshal.SizeOf<WINTRUST_DATA>(), dwUIChoice = WTD_UI_NONE,
                fdwRevocationChecks = WTD_REVOKE_NONE, dwUnionChoice = WTD_CHOICE_FILE, pFile = file,
                dwStateAction = WTD_STATEACTION_VERIFY,
            };
            var action = WINTRUST_ACTION_GENERIC_VERIFY_V2;
            // A window handle of -1 means no interactive user, so no UI can appear.
            int result = WinVerifyTrust(-1, ref action, ref data);
            // A VERIFY call leaves state in hWVTStateData that only a CLOSE call releases,
            // whatever the result. The first result is kept.
            data.dwStateAction = WTD_STATEACTION_CLOSE;
            WinVerifyTrust(-1, ref action, ref data);
            // Only 0 counts as trusted; unsigned, untrusted and altered files all give other
            // codes.
            return result == 0;
        }
        catch (Exception e)
        {
            // Only the exception type is logged, not the path or message.
            Log.Write("VerifyAuthenticode: " + e.GetType().Name);
            return false;
        }
        finally
        {
            if (file != 0)
            {
                // DestroyStructure frees the marshaled path string; FreeHGlobal alone would leak
                // it.
                Marshal.DestroyStructure<WINTRUST_FILE_INFO>(file);
                Marshal.FreeHGlobal(file);
            }
        }
    }
}
