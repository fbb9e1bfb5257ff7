using System.Runtime.InteropServices;

namespace IxvoLin;

/// <summary>
/// Evronix's icon in the notification area, on a hidden window of its own: a left click opens the
/// panel by the icon, and its menu opens the capabilities or the settings there, or quits.
/// </summary>
internal sealed class TrayIcon : IDisposable
{
    private const int CallbackMessage = NativeMethods.WM_APP + 1;
    private const uint IconId = 1;
    private const uint NIM_ADD = 0, NIM_DELETE = 2, NIF_MESSAGE = 1, NIF_ICON = 2, NIF_TIP = 4;
    private const uint MF_STRING = 0, MF_SEPARATOR = 0x800, TPM_RETURNCMD = 0x100, TPM_RIGHTBUTTON = 2;
    private const int CommandCapabilities = 1, CommandSettings = 2, CommandQuit = 3;

    private readonly NativeMethods.WndProc _proc;
    private readonly IntPtr _hwnd;
    private readonly Action<NativeMethods.RECT> _open, _capabilities, _settings;
    private readonly Action _quit;
    private bool _added;

    public TrayIcon(Action<NativeMethods.RECT> open, Action<NativeMethods.RECT> capabilities, Action<NativeMethods.RECT> settings, Action quit)
    {
        (_open, _capabilities, _settings, _quit) = (open, capabilities, settings, quit);
        _proc = WndProc;
        // Hidden and top-level, so it can take the foreground and its menu closes on a click elsewhere.
        _hwnd = NativeMethods.CreateWindow("EvronixTray", _proc, NativeMethods.WS_EX_TOOLWINDOW, 0, IntPtr.Zero);

        IntPtr instance = NativeMethods.GetModuleHandle(null);
        IntPtr icon = Environment.ProcessPath is { } exe ? NativeMethods.ExtractIcon(instance, exe, 0) : IntPtr.Zero;
        // IDI_APPLICATION when the program carries no icon of its own.
        if (icon == IntPtr.Zero || icon == 1) icon = NativeMethods.LoadIcon(IntPtr.Zero, 32512);
        var data = Data();
        data.uFlags = NIF_MESSAGE | NIF_ICON | NIF_TIP;
        data.uCallbackMessage = CallbackMessage;
        data.hIcon = icon;
        data.szTip = "Evronix";
        _added = NativeMethods.Shell_NotifyIcon(NIM_ADD, ref data);
        if (!_added) Logger.Log("Tray", "icon not added");
    }

    public void Dispose()
    {
        if (_added)
        {
            var data = Data();
            NativeMethods.Shell_NotifyIcon(NIM_DELETE, ref data);
            _added = false;
        }
        NativeMethods.DestroyWindow(_hwnd);
    }

    private NativeMethods.NOTIFYICONDATA Data() => new()
    {
        cbSize = (uint)Marshal.SizeOf<NativeMethods.NOTIFYICONDATA>(),
        hWnd = _hwnd,
        uID = IconId,
        szTip = "",
        szInfo = "",
        szInfoTitle = "",
    };

    private IntPtr WndProc(IntPtr hwnd, int message, IntPtr wParam, IntPtr lParam)
    {
        if (message == CallbackMessage)
        {
            switch ((int)lParam & 0xFFFF)
            {
                case NativeMethods.WM_LBUTTONUP:
                    _open(IconRect());
                    break;
                case NativeMethods.WM_RBUTTONUP or NativeMethods.WM_CONTEXTMENU:
                    ShowMenu();
                    break;
            }
            return IntPtr.Zero;
        }
        return NativeMethods.DefWindowProc(hwnd, message, wParam, lParam);
    }

    private void ShowMenu()
    {
        IntPtr menu = NativeMethods.CreatePopupMenu();
        NativeMethods.AppendMenu(menu, MF_STRING, CommandCapabilities, "What can Evronix do?");
        NativeMethods.AppendMenu(menu, MF_STRING, CommandSettings, "Settings");
        NativeMethods.AppendMenu(menu, MF_SEPARATOR, IntPtr.Zero, null);
        NativeMethods.AppendMenu(menu, MF_STRING, CommandQuit, "Quit");
        NativeMethods.GetCursorPos(out var cursor);
        // The menu closes on a click elsewhere only when its owner is in front.
        NativeMethods.SetForegroundWindow(_hwnd);
        int command = NativeMethods.TrackPopupMenuEx(menu, TPM_RETURNCMD | TPM_RIGHTBUTTON, cursor.X, cursor.Y, _hwnd, IntPtr.Zero);
        NativeMethods.DestroyMenu(menu);
        switch (command)
        {
            case CommandCapabilities: _capabilities(IconRect()); break;
            case CommandSettings: _settings(IconRect()); break;
            case CommandQuit: _quit(); break;
        }
    }

    /// <summary>Where the icon is on screen; a small box round the cursor when Windows won't say.</summary>
    private NativeMethods.RECT IconRect()
    {
        var id = new NativeMethods.NOTIFYICONIDENTIFIER { cbSize = (uint)Marshal.SizeOf<NativeMethods.NOTIFYICONIDENTIFIER>(), hWnd = _hwnd, uID = IconId };
        if (NativeMethods.Shell_NotifyIconGetRect(ref id, out var rect) == 0) return rect;
        NativeMethods.GetCursorPos(out var cursor);
        return new NativeMethods.RECT { Left = cursor.X - 8, Top = cursor.Y - 8, Right = cursor.X + 8, Bottom = cursor.Y + 8 };
    }
}
