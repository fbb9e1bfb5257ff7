using Microsoft.UI.Composition;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;

namespace IxvoLin;

/// <summary>
/// A backdrop that shows what is behind the window: a clear system brush, with DWM told to blend
/// the window over the desktop (blur-behind with an empty region, so nothing is blurred).
/// </summary>
internal sealed class TransparentBackdrop : SystemBackdrop
{
    private static Windows.UI.Composition.Compositor? s_compositor;
    private readonly IntPtr _hwnd;

    public TransparentBackdrop(IntPtr hwnd) => _hwnd = hwnd;

    protected override void OnTargetConnected(ICompositionSupportsSystemBackdrop connectedTarget, XamlRoot xamlRoot)
    {
        base.OnTargetConnected(connectedTarget, xamlRoot);
        if (s_compositor is null)
        {
            // The system compositor needs a Windows.System dispatcher queue on this thread.
            NativeMethods.EnsureSystemDispatcherQueue();
            s_compositor = new Windows.UI.Composition.Compositor();
        }
        connectedTarget.SystemBackdrop = s_compositor.CreateColorBrush(Windows.UI.Color.FromArgb(0, 0, 0, 0));
        NativeMethods.BlendOverDesktop(_hwnd);
    }

    protected override void OnTargetDisconnected(ICompositionSupportsSystemBackdrop disconnectedTarget)
    {
        base.OnTargetDisconnected(disconnectedTarget);
        disconnectedTarget.SystemBackdrop = null;
    }
}
