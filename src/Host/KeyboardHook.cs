using System.Drawing;
using System.Runtime.InteropServices;
using Microsoft.UI.Dispatching;

namespace IxvoLin;

/// <summary>
/// The global shortcuts: one low-level keyboard hook feeds the shortcut rules, and each shortcut
/// is carried out unless Evronix is paused. Talking and dictating last while their keys are held;
/// a lasso is the cursor's path while Shift is held.
/// </summary>
internal sealed class KeyboardHook : IDisposable
{
    private const int WH_KEYBOARD_LL = 13;
    private const uint LLKHF_INJECTED = 0x10;

    private readonly NativeMethods.HookProc _proc;
    private readonly IntPtr _hook;
    private readonly ShortcutTracker _tracker = new();
    private readonly CompanionManager _manager;
    private readonly NotchDropdownWindow _dropdown;
    private readonly OverlayWindow _overlay;
    private readonly DispatcherQueue _ui;
    private readonly DispatcherQueueTimer _lassoTimer;
    private readonly List<Point> _lasso = new();

    public KeyboardHook(CompanionManager manager, NotchDropdownWindow dropdown, OverlayWindow overlay, DispatcherQueue ui)
    {
        (_manager, _dropdown, _overlay, _ui) = (manager, dropdown, overlay, ui);
        _lassoTimer = ui.CreateTimer();
        _lassoTimer.Interval = TimeSpan.FromMilliseconds(16);
        _lassoTimer.Tick += (_, _) => TrackLasso();
        _proc = OnKey;
        _hook = NativeMethods.SetWindowsHookEx(WH_KEYBOARD_LL, _proc, NativeMethods.GetModuleHandle(null), 0);
        if (_hook == IntPtr.Zero) Logger.Log("Shortcuts", "keyboard hook not set: " + Marshal.GetLastWin32Error());
    }

    public void Dispose()
    {
        _lassoTimer.Stop();
        if (_hook != IntPtr.Zero) NativeMethods.UnhookWindowsHookEx(_hook);
    }

    private IntPtr OnKey(int code, IntPtr wParam, IntPtr lParam)
    {
        if (code >= 0)
        {
            var key = Marshal.PtrToStructure<NativeMethods.KBDLLHOOKSTRUCT>(lParam);
            int message = (int)wParam;
            bool down = message is NativeMethods.WM_KEYDOWN or NativeMethods.WM_SYSKEYDOWN;
            bool up = message is NativeMethods.WM_KEYUP or NativeMethods.WM_SYSKEYUP;
            // Keys this program types (dictation) are not shortcuts.
            if ((down || up) && (key.flags & LLKHF_INJECTED) == 0 && _tracker.Key((int)key.vkCode, down, DateTime.UtcNow) is { } action)
            {
                // The hook must return quickly, so the shortcut runs after it.
                _ui.TryEnqueue(() => Carry(action));
            }
        }
        return NativeMethods.CallNextHookEx(_hook, code, wParam, lParam);
    }

    private void Carry(ShortcutAction action)
    {
        // Releases still end what was started, so nothing is left listening when pausing mid-hold.
        if (_manager.Paused && action is ShortcutAction.TalkStart or ShortcutAction.DictateStart or ShortcutAction.LassoStart or ShortcutAction.OpenChat)
        {
            // A lasso's end still comes: it must not find the last lasso's points.
            _lasso.Clear();
            return;
        }
        switch (action)
        {
            case ShortcutAction.TalkStart when _manager.VoiceState == CompanionVoiceState.Idle:
            case ShortcutAction.TalkEnd when _manager.VoiceState == CompanionVoiceState.Listening:
                _manager.ToggleTapToTalk();
                break;
            case ShortcutAction.TalkCancel:
                _manager.CancelListening();
                break;
            case ShortcutAction.DictateStart:
                _ = _manager.StartDictationAsync();
                break;
            case ShortcutAction.DictateEnd:
                _ = TypeDictationAsync();
                break;
            case ShortcutAction.OpenChat:
                _dropdown.ShowChat(NativeMethods.GetForegroundWindow());
                break;
            case ShortcutAction.LassoStart:
                _lasso.Clear();
                _lassoTimer.Start();
                break;
            case ShortcutAction.LassoEnd:
                _lassoTimer.Stop();
                _manager.LassoRegion = LassoPath.Closed(_lasso) ?? _manager.LassoRegion;
                _overlay.SetLasso(null);
                break;
            case ShortcutAction.LassoCancel:
                _lassoTimer.Stop();
                _overlay.SetLasso(null);
                break;
        }
    }

    private async Task TypeDictationAsync()
    {
        var result = await _manager.StopDictationAsync();
        if (result.Transcript is { Length: > 0 } text) NativeMethods.TypeText(text);
    }

    private void TrackLasso()
    {
        if (!NativeMethods.GetCursorPos(out var cursor)) return;
        var point = new Point(cursor.X, cursor.Y);
        if (_lasso.Count > 0 && _lasso[^1] == point) return;
        _lasso.Add(point);
        // A lasso is only drawn once the cursor has moved a little, so a Shift press for typing draws nothing.
        if (_lasso.Count > 3) _overlay.SetLasso(_lasso);
    }
}
