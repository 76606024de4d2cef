using static ValroNor.Native;

namespace ValroNor;

/// <summary>
/// Keystrokes for features Windows gives no other route — the emoji and symbol panel.
/// </summary>
internal static class Keys
{
    public static void WinPeriod()
    {
        // Both presses come first, then the releases in reverse order. All four go in one
        // SendInput call so the sequence is delivered together.
        var inputs = new[] { Key(91, false), Key(190, false), Key(190, true), Key(91, true) };
        // SendInput needs the size of one INPUT, not of the array.
        SendInput((uint)inputs.Length, inputs, System.Runtime.InteropServices.Marshal.SizeOf<INPUT>());
    }

    private static INPUT Key(ushort vk, bool up) => new()
    { type = INPUT_KEYBOARD, U = new InputUnion { ki = new KEYBDINPUT { wVk = vk, dwFlags = up ? KEYEVENTF_KEYUP : 0u } } };
}
