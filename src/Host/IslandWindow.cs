/*
 * Keeps a topmost, non-activating layered window as a black pill at the top centre of the monitor
 * that contains the screen origin. A UI-thread timer redraws it. Each frame reads the current
 * voice status, widens the pill and speeds up the timer when there is one, and records in
 * EvronixVoiceStatus.ShownInNotch whether it is shown. Changes to NotchEnabled show or hide the
 * window and start or stop the timer. The window procedure toggles the dropdown on a left-button
 * release and attaches the first dropped file.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using Microsoft.UI.Dispatching;

namespace IxvoLin;

/// <summary>
/// The island at the top of the screen that the notch's sheet grows from: a black pill hugging
/// the top edge of the main screen, widened to show the status banner while Evronix listens,
/// thinks, speaks or sends. A click opens or closes the sheet; a file dropped on it is attached
/// to the next question. A layered window drawn with GDI+.
/// </summary>
internal sealed class IslandWindow : IDisposable
{
    /// <summary>
    /// Sizes are in 96-DPI units and are scaled by the monitor's DPI in Render.
    /// </summary>
    private const float RestWidth = 180, BannerWidth = 300, Height = 38, Corner = 14;
    /// <summary>
    /// About 30 frames a second while a banner animates; four a second at rest, which is enough to
    /// notice a new status.
    /// </summary>
    private static readonly TimeSpan BannerFrame = TimeSpan.FromMilliseconds(33);
    private static readonly TimeSpan IdleFrame = TimeSpan.FromMilliseconds(250);

    /// <summary>
    /// Held in a field so the delegate whose pointer the native window keeps is not garbage
    /// collected.
    /// </summary>
    private readonly NativeMethods.WndProc _proc;
    private readonly CompanionManager _manager;
    private readonly NotchDropdownWindow _dropdown;
    private readonly DispatcherQueueTimer _frames;
    private readonly System.Diagnostics.Stopwatch _clock = System.Diagnostics.Stopwatch.StartNew();
    private bool _shown;

    public IslandWindow(CompanionManager manager, NotchDropdownWindow dropdown, DispatcherQueue ui)
    {
        (_manager, _dropdown) = (manager, dropdown);
        _proc = WndProc;
        // IDC_HAND over the island, which is a button.
        Hwnd = NativeMethods.CreateWindow("EvronixIsland", _proc,
            NativeMethods.WS_EX_LAYERED | NativeMethods.WS_EX_TOOLWINDOW | NativeMethods.WS_EX_TOPMOST | NativeMethods.WS_EX_NOACTIVATE | NativeMethods.WS_EX_ACCEPTFILES,
            NativeMethods.WS_POPUP, IntPtr.Zero, NativeMethods.LoadCursor(IntPtr.Zero, 32649));
        NativeMethods.DragAcceptFiles(Hwnd, true);

        _frames = ui.CreateTimer();
        _frames.Tick += (_, _) => Render();
        manager.PropertyChanged += (_, e) =>
        {
            // ApplyEnabled is queued onto the UI dispatcher, so the window and timer are touched
            // on that thread.
            if (e.PropertyName == nameof(CompanionManager.NotchEnabled)) ui.TryEnqueue(ApplyEnabled);
        };
        ApplyEnabled();
    }

    public IntPtr Hwnd { get; }

    public void Dispose()
    {
        _frames.Stop();
        // Cleared so ShownInNotch does not stay true once the window is gone.
        EvronixVoiceStatus.ShownInNotch = false;
        NativeMethods.DestroyWindow(Hwnd);
    }

    private void ApplyEnabled()
    {
        // _shown is set before Render is called, because Render returns early while it is false.
        // Rendering before ShowWindow means the first visible frame already has content.
        _shown = _manager.NotchEnabled;
        if (_shown)
        {
            Render();
            NativeMethods.ShowWindow(Hwnd, NativeMethods.SW_SHOWNOACTIVATE);
            _frames.Start();
        }
        else
        {
            _frames.Stop();
            NativeMethods.ShowWindow(Hwnd, NativeMethods.SW_HIDE);
            EvronixVoiceStatus.ShownInNotch = false;
        }
    }

    /// <summary>Draws the island (with the banner when there is one) at the main screen's top centre.</summary>
    private void Render()
    {
        if (!_shown) return;
        var status = EvronixVoiceStatus.Current(_manager);
        EvronixVoiceStatus.ShownInNotch = status is not null;
        _frames.Interval = status is null ? IdleFrame : BannerFrame;

        // The chosen monitor is the one containing (0, 0). If none matches, the default rectangle
        // places the island at the origin.
        var screen = NativeMethods.MonitorRects().FirstOrDefault(r => r.Left <= 0 && r.Top <= 0 && r.Right > 0 && r.Bottom > 0);
        var centre = new NativeMethods.POINT { X = (screen.Left + screen.Right) / 2, Y = screen.Top };
        IntPtr monitor = NativeMethods.MonitorFromPoint(centre, NativeMethods.MONITOR_DEFAULTTONEAREST);
        // The scale falls back to 1 when the DPI query fails or returns 0. For example, 144 dpi
        // gives 1.5, making the resting pill 270 by 57 pixels.
        float scale = NativeMethods.GetDpiForMonitor(monitor, NativeMethods.MDT_EFFECTIVE_DPI, out uint dpi, out _) == 0 && dpi > 0 ? dpi / 96f : 1f;

        int width = (int)Math.Ceiling((status is null ? RestWidth : BannerWidth) * scale);
        int height = (int)Math.Ceiling(Height * scale);
        using var picture = new Bitmap(width, height, PixelFormat.Format32bppPArgb);
        using (var g = Graphics.FromImage(picture))
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            using var pill = Pill(width, height, Corner * scale);
            using var black = new SolidBrush(Color.FromArgb(255, 0, 0, 0));
            g.FillPath(black, pill);
            // The status draws inside the pill, inset 6 units at the sides and 5 at top and
            // bottom. It receives the running clock time for its animation.
            status?.Draw(g, new RectangleF(6 * scale, 5 * scale, width - 12 * scale, height - 10 * scale), _clock.Elapsed.TotalSeconds, scale);
        }
        NativeMethods.ShowLayered(Hwnd, picture, centre.X - width / 2, screen.Top);
    }

    /// <summary>Square at the top, where it meets the screen's edge, and round below.</summary>
    private static GraphicsPath Pill(float width, float height, float corner)
    {
        var path = new GraphicsPath();
        path.AddLine(0, 0, width, 0);
        // Between the arcs and back at the close, GraphicsPath adds the straight sides, joining
        // the square top to the rounded bottom corners.
        path.AddArc(width - 2 * corner, height - 2 * corner, 2 * corner, 2 * corner, 0, 90);
        path.AddArc(0, height - 2 * corner, 2 * corner, 2 * corner, 90, 90);
        path.CloseFigure();
        return path;
    }

    private IntPtr WndProc(IntPtr hwnd, int message, IntPtr wParam, IntPtr lParam)
    {
        switch (message)
        {
            case NativeMethods.WM_LBUTTONUP:
                _dropdown.Toggle();
                return IntPtr.Zero;
            case NativeMethods.WM_DROPFILES:
                // Only the first dropped file, index 0, is used, read into a 1024-character
                // buffer. DragFinish then releases the drop handle whether or not a file was
                // accepted.
                var name = new System.Text.StringBuilder(1024);
                if (NativeMethods.DragQueryFile(wParam, 0, name, (uint)name.Capacity) > 0 && File.Exists(name.ToString()))
                {
                    string path = name.ToString();
                    _manager.AttachFile(path);
                    _dropdown.ShowFileReady(Path.GetFileName(path), NativeMethods.GetForegroundWindow());
                }
                NativeMethods.DragFinish(wParam);
                return IntPtr.Zero;
        }
        return NativeMethods.DefWindowProc(hwnd, message, wParam, lParam);
    }
}
