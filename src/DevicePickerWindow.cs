/*
 * Shows a small, dark, always-on-top window with one button per peer plus a Cancel button, and
 * reports the pick through a caller-supplied TaskCompletionSource. The constructor builds the
 * content, sizes the native window to a provisional height and starts a one-shot timer. A peer
 * click, Cancel, the timer or closing the window each complete the source. Only the first result
 * counts because every path uses TrySetResult. Once the layout loads, the window is resized to the
 * measured content height and re-placed on screen.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Foundation;
using Windows.Graphics;
using Windows.UI;
using WinRT.Interop;

namespace IxvoLin;

/// Compact device picker shown on top of other windows.
internal sealed class DevicePickerWindow : Window
{
    private const double ContentWidth = 400;
    /// <summary>
    /// Applied on all four sides, so the window adds twice this to the content in each dimension.
    /// </summary>
    private const double Padding = 22;

    /// Show a device choice and wait for it. null on timeout or cancel.
    public static void Show(string what, IReadOnlyList<ProjectTransfer.Peer> peers, TimeSpan timeout,
                            TaskCompletionSource<ProjectTransfer.Peer?> choice)
        => new DevicePickerWindow(what, peers, timeout, choice).Activate();

    private readonly TaskCompletionSource<ProjectTransfer.Peer?> _choice;
    private readonly DispatcherQueueTimer _timeout;
    private readonly StackPanel _content;
    private AppWindow _appWindow = null!;
    private nint _hwnd;

    private DevicePickerWindow(string what, IReadOnlyList<ProjectTransfer.Peer> peers, TimeSpan timeout,
                               TaskCompletionSource<ProjectTransfer.Peer?> choice)
    {
        _choice = choice;
        _content = PanelUi.VStack(18,
            PanelUi.VStack(6,
                PanelUi.Wrap(PanelUi.Text("Send to which device?", 15, 0xFFF8F8F8, Microsoft.UI.Text.FontWeights.SemiBold), 3),
                PanelUi.Wrap(PanelUi.Text(what, 13, 0xBFF8F8F8), 4)),
            PanelUi.VStack(8, [.. System.Linq.Enumerable.Select(peers, peer =>
            {
                var b = PanelUi.PrimaryPill(peer.Name, bg: 0xFF0A84FF, fontSize: 16);
                // Each lambda captures its own peer, so a button always reports the peer it was
                // built for.
                b.Click += (_, _) => Choose(peer);
                return (UIElement)b;
            })]),
            ((Func<UIElement>)(() =>
            {
                var cancel = PanelUi.SecondaryPill("Cancel", 0xBFF8F8F8, 0x14FFFFFF, 14);
                cancel.Click += (_, _) => Choose(null);
                cancel.HorizontalAlignment = HorizontalAlignment.Right;
                return cancel;
            }))());
        // Fixed so that FitToContent measures against the same width the layout uses.
        _content.Width = ContentWidth;

        Content = new Grid
        {
            Background = PanelUi.B(0xFF1E1E20),
            Padding = new Thickness(Padding),
            RequestedTheme = ElementTheme.Dark,
            Children = { _content },
        };
        ((Grid)Content).Loaded += (_, _) => FitToContent();

        // Must run before the timer starts and before Loaded, since Resize needs _hwnd and
        // _appWindow.
        SetupWindow();

        _timeout = DispatcherQueue.CreateTimer();
        _timeout.Interval = timeout;
        _timeout.IsRepeating = false;
        _timeout.Tick += (_, _) => Choose(null);
        _timeout.Start();

        // Covers closing from the title bar, which yields null; after Choose this TrySetResult has
        // no effect.
        Closed += (_, _) =>
        {
            _timeout.Stop();
            _choice.TrySetResult(null);
        };
    }

    private void Choose(ProjectTransfer.Peer? peer)
    {
        // The result is set before Close so the Closed handler's null cannot replace the chosen
        // peer.
        _choice.TrySetResult(peer);
        Close();
    }

    private void SetupWindow()
    {
        _hwnd = WindowNative.GetWindowHandle(this);
        _appWindow = AppWindow.GetFromWindowId(Win32Interop.GetWindowIdFromWindow(_hwnd));
        var presenter = OverlappedPresenter.Create();
        presenter.IsMaximizable = false;
        presenter.IsMinimizable = false;
        presenter.IsResizable = false;
        presenter.IsAlwaysOnTop = true;
        _appWindow.SetPresenter(presenter);
        _appWindow.Title = "Evronix";
        int dark = 1;
        NativeMethods.DwmSetWindowAttribute(_hwnd, NativeMethods.DWMWA_USE_IMMERSIVE_DARK_MODE, ref dark, sizeof(int));
        // Provisional height until Loaded gives the real one.
        Resize(200);
    }

    private void FitToContent()
    {
        // Unbounded height makes DesiredSize the content's natural height.
        _content.Measure(new Size(ContentWidth, double.PositiveInfinity));
        Resize(_content.DesiredSize.Height);
    }

    private void Resize(double contentHeight)
    {
        // Converts DIPs to pixels: at 144 DPI scale is 1.5, so width is (44 + 400) * 1.5 = 666.
        var scale = NativeMethods.GetDpiForWindow(_hwnd) / 96.0;
        var width = (int)Math.Ceiling((Padding * 2 + ContentWidth) * scale);
        var height = (int)Math.Ceiling((Padding * 2 + contentHeight) * scale);
        _appWindow.ResizeClient(new SizeInt32(width, height));
        var display = DisplayArea.GetFromWindowId(_appWindow.Id, DisplayAreaFallback.Primary).WorkArea;
        // Uses the outer size, frame included, so the whole window is placed within the work area.
        var window = _appWindow.Size;
        // Centred horizontally and one third of the way down the work area of the window's
        // display, or the primary display as a fallback.
        _appWindow.Move(new PointInt32(display.X + (display.Width - window.Width) / 2,
                                       display.Y + (display.Height - window.Height) / 3));
    }
}
