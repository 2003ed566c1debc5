/*
 * Watches one function key system-wide through a low-level keyboard hook and reports each change
 * between pressed and released through StateChanged. The hook callback maps key-down and key-up
 * messages for the chosen key to SetPressed, which raises the event only when the state actually
 * changes. A 250 ms timer polls the live key state so that a key-up the hook never saw does not
 * leave the state stuck as pressed. SetFunctionKey and Dispose both force a release first, so
 * listeners are not left in the pressed state.
 */
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Windows.Threading;

namespace TorveLia.Client.Windows.Audio;

/// <summary>Publishes press, release, and safety-timer transitions.</summary>
public sealed class GlobalPushToTalkHook : IDisposable
{
    private const int WhKeyboardLl = 13;
    private const int WmKeyDown = 0x0100;
    private const int WmKeyUp = 0x0101;
    // F10 arrives as a system key.
    private const int WmSysKeyDown = 0x0104;
    private const int WmSysKeyUp = 0x0105;

    /// <summary>
    /// Holding the delegate in a field keeps it reachable for as long as native code can call it
    /// through the hook.
    /// </summary>
    private readonly HookProc _callback;
    private readonly DispatcherTimer _safetyTimer;
    private nint _hook;
    private bool _pressed;
    /// <summary>
    /// This default is the same code that SetFunctionKey(9) produces.
    /// </summary>
    private int _virtualKey = 0x78;

    public event Action<bool>? StateChanged;

    /// <summary>Replaces the global key and releases any pressed state.</summary>
    public void SetFunctionKey(int number)
    {
        if (number is < 1 or > 12) throw new ArgumentOutOfRangeException(nameof(number));
        // Releasing first matters because the old key's key-up would no longer match once the key
        // changes, which would leave the state pressed.
        SetPressed(false);
        // Function key n maps to 0x6F + n, so F1 gives 0x70 and F12 gives 0x7B.
        _virtualKey = 0x6F + number;
    }

    public GlobalPushToTalkHook()
    {
        _callback = HookCallback;
        using var process = Process.GetCurrentProcess();
        using var module = process.MainModule!;
        _hook = SetWindowsHookEx(WhKeyboardLl, _callback, GetModuleHandle(module.ModuleName), 0);
        if (_hook == 0) throw new InvalidOperationException("Windows could not install push-to-talk.");
        _safetyTimer = new DispatcherTimer(DispatcherPriority.Normal) { Interval = TimeSpan.FromMilliseconds(250) };
        _safetyTimer.Tick += (_, _) =>
        {
            // The high bit of GetAsyncKeyState is set while the key is down, so a clear bit with
            // _pressed still true means a release was missed.
            if (_pressed && (GetAsyncKeyState(_virtualKey) & 0x8000) == 0) SetPressed(false);
        };
        _safetyTimer.Start();
    }

    private nint HookCallback(int code, nint message, nint data)
    {
        // The first field of the low-level keyboard data is the virtual-key code, and a negative
        // code must be passed on without processing.
        if (code >= 0 && Marshal.ReadInt32(data) == _virtualKey)
        {
            if (message is WmKeyDown or WmSysKeyDown) SetPressed(true);
            else if (message is WmKeyUp or WmSysKeyUp) SetPressed(false);
        }
        // Every message is forwarded, so the key still reaches other hooks and applications.
        return CallNextHookEx(_hook, code, message, data);
    }

    private void SetPressed(bool value)
    {
        // Auto-repeat key-down messages arrive while the key is held, but this check turns them
        // into a single true event.
        if (_pressed == value) return;
        _pressed = value;
        StateChanged?.Invoke(value);
    }

    public void Dispose()
    {
        _safetyTimer.Stop();
        SetPressed(false);
        // Zeroing the handle after unhooking makes a second Dispose skip the unhook call.
        if (_hook != 0)
        {
            UnhookWindowsHookEx(_hook);
            _hook = 0;
        }
    }

    private delegate nint HookProc(int code, nint message, nint data);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint SetWindowsHookEx(int id, HookProc callback, nint module, uint threadId);

    [DllImport("user32.dll")]
    private static extern bool UnhookWindowsHookEx(nint hook);

    [DllImport("user32.dll")]
    private static extern nint CallNextHookEx(nint hook, int code, nint message, nint data);

    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int key);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern nint GetModuleHandle(string moduleName);
}
