/*
 * Captures one key combination for a settings screen through a low-level keyboard hook. Start
 * installs the hook with a fresh HotkeyCaptureSession. HookCallback feeds presses and releases to
 * the session while the host is in front and swallows them, then queues Updated, or Complete once
 * the session is finished, on the dispatcher. Complete, Cancel, a failed hook install and the idle
 * timer all end the capture; Finished reports the session that ended.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Threading;
using VoiceInput.Core;

namespace VoiceInput.Windows;

/// <summary>Marshals one Settings capture over the Windows low-level keyboard hook.</summary>
internal sealed class KeyBindCapture : IDisposable
{
    const int WhKeyboardLowLevel = 13;
    const int WmKeyDown = 0x0100;
    const int WmKeyUp = 0x0101;
    const int WmSystemKeyDown = 0x0104;
    const int WmSystemKeyUp = 0x0105;

    readonly Func<bool> _isHostForeground;
    readonly Dispatcher _dispatcher;
    /// <summary>
    /// The delegate passed to SetWindowsHookEx is kept in a field so it is not collected while the
    /// hook can still call it.
    /// </summary>
    readonly LowLevelKeyboardProc _callback;
    readonly DispatcherTimer _idleTimer;
    DateTime _lastActivityUtc = DateTime.UtcNow;
    static readonly TimeSpan IdleTimeout = TimeSpan.FromSeconds(20);
    static readonly TimeSpan IdleCheckInterval = TimeSpan.FromSeconds(2);
    nint _hook;
    HotkeyCaptureSession? _session;
    /// <summary>
    /// Ensures only one Complete is queued per session even if more keys arrive before the
    /// dispatcher runs it.
    /// </summary>
    bool _finishPosted;

    public event Action<HotkeyCaptureSession>? Updated;
    public event Action<HotkeyCaptureSession>? Finished;
    public bool IsCapturing => _session is not null;

    public KeyBindCapture(Dispatcher dispatcher, Func<bool> isHostForeground)
    {
        _dispatcher = dispatcher;
        _isHostForeground = isHostForeground;
        _callback = HookCallback;
        _idleTimer = new DispatcherTimer(DispatcherPriority.Normal, dispatcher)
        {
            Interval = IdleCheckInterval
        };
        // Checked every 2 s, so a capture with no key activity is cancelled between 20 and 22 s
        // after the last key.
        _idleTimer.Tick += (_, _) =>
        {
            if (_session is not null
                && DateTime.UtcNow - _lastActivityUtc >= IdleTimeout)
                Cancel();
        };
    }

    public void Start(Func<IEnumerable<int>, HotkeyValidation>? validate = null)
    {
        // A running capture is torn down first; its session gets no Finished event.
        Stop();
        _session = new HotkeyCaptureSession(validate);
        _finishPosted = false;
        _lastActivityUtc = DateTime.UtcNow;
        _hook = SetWindowsHookEx(WhKeyboardLowLevel, _callback, GetModuleHandle(null), 0);
        // If the hook can't be installed, the session is cancelled and reported through Finished
        // at once, with no Updated.
        if (_hook == IntPtr.Zero)
        {
            var failed = _session;
            _session = null;
            failed.Cancel();
            Finished?.Invoke(failed);
            return;
        }
        // Stopping before starting restarts the interval from now.
        _idleTimer.Stop();
        _idleTimer.Start();
        Updated?.Invoke(_session);
    }

    public void Cancel()
    {
        var session = _session;
        if (session is null) return;
        session.Cancel();
        Complete(session);
    }

    public void Stop()
    {
        _idleTimer.Stop();
        if (_hook != IntPtr.Zero) UnhookWindowsHookEx(_hook);
        _hook = IntPtr.Zero;
        _session = null;
    }

    nint HookCallback(int code, nint message, nint data)
    {
        var session = _session;
        // Negative codes and calls with no active session are passed on untouched.
        if (code < 0 || session is null)
            return CallNextHookEx(_hook, code, message, data);
        int value = message.ToInt32();
        bool pressed = value is WmKeyDown or WmSystemKeyDown;
        bool released = value is WmKeyUp or WmSystemKeyUp;
        if (!pressed && !released)
            return CallNextHookEx(_hook, code, message, data);
        // Keys pressed while another application is focused pass through.
        if (!_isHostForeground())
            return CallNextHookEx(_hook, code, message, data);
        var key = Marshal.ReadInt32(data);
        // These two key codes are passed through without being recorded.
        if (key is 231 or 255)
            return CallNextHookEx(_hook, code, message, data);
        _lastActivityUtc = DateTime.UtcNow;
        session.OnKey(key, pressed);
        if (session.IsFinished)
            PostFinish(session);
        else _dispatcher.BeginInvoke(() =>
        {
            if (ReferenceEquals(_session, session)) Updated?.Invoke(session);
        });
        // A nonzero return keeps the key from reaching other hooks and the focused window.
        return new IntPtr(1);
    }

    void PostFinish(HotkeyCaptureSession session)
    {
        if (_finishPosted) return;
        _finishPosted = true;
        _dispatcher.BeginInvoke(() => Complete(session));
    }

    void Complete(HotkeyCaptureSession session)
    {
        // Ignores a completion queued for a session that has since been stopped or replaced.
        if (!ReferenceEquals(_session, session)) return;
        Stop();
        Finished?.Invoke(session);
    }

    public void Dispose()
    {
        Stop();
    }

    delegate nint LowLevelKeyboardProc(int code, nint message, nint data);

    [DllImport("user32.dll", SetLastError = true)]
    static extern nint SetWindowsHookEx(int hookId, LowLevelKeyboardProc callback, nint module, uint threadId);

    [DllImport("user32.dll", SetLastError = true)]
    static extern bool UnhookWindowsHookEx(nint hook);

    [DllImport("user32.dll")]
    static extern nint CallNextHookEx(nint hook, int code, nint message, nint data);

    [DllImport("kernel32.dll")]
    static extern nint GetModuleHandle(string? moduleName);
}
