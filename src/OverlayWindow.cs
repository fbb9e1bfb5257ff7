using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.Foundation;

namespace IxvoLin;

/// <summary>
/// A clear, click-through window over every screen for Evronix's ink: the marks of a reply, each
/// as its moment in the speech comes, and the lasso while it is drawn. Hidden when there is
/// nothing to draw.
/// </summary>
public sealed partial class OverlayWindow
{
    /// <summary>How long a mark stays once it has appeared.</summary>
    private static readonly TimeSpan MarkShown = TimeSpan.FromSeconds(8);

    private Canvas _canvas = null!;
    private IntPtr _hwnd;
    private NativeMethods.RECT _screens;
    private IScreenAnnotationSource? _source;
    private DispatcherQueueTimer? _frames;
    private IReadOnlyList<System.Drawing.Point>? _lasso;
    private bool _shown;

    // OverlayWindow.xaml is an empty Window, and no XAML compiler runs: the tree is a bare canvas.
    private void InitializeComponent()
    {
        _canvas = new Canvas { Background = new SolidColorBrush(Colors.Transparent), IsHitTestVisible = false };
        Content = _canvas;
    }

    /// <summary>Sets the window up as the ink layer and draws the source's annotations from now on.</summary>
    internal void Attach(IScreenAnnotationSource source)
    {
        _hwnd = WinRT.Interop.WindowNative.GetWindowHandle(this);
        int exStyle = NativeMethods.GetWindowLong(_hwnd, NativeMethods.GWL_EXSTYLE);
        NativeMethods.SetWindowLong(_hwnd, NativeMethods.GWL_EXSTYLE, exStyle | NativeMethods.WS_EX_TRANSPARENT
            | NativeMethods.WS_EX_LAYERED | NativeMethods.WS_EX_TOOLWINDOW | NativeMethods.WS_EX_NOACTIVATE | NativeMethods.WS_EX_TOPMOST);
        NativeMethods.SetLayeredWindowAttributes(_hwnd, 0, 255, NativeMethods.LWA_ALPHA);
        var presenter = OverlappedPresenter.Create();
        presenter.SetBorderAndTitleBar(false, false);
        presenter.IsAlwaysOnTop = true;
        presenter.IsResizable = presenter.IsMaximizable = presenter.IsMinimizable = false;
        AppWindow.SetPresenter(presenter);
        AppWindow.IsShownInSwitchers = false;
        SystemBackdrop = new TransparentBackdrop(_hwnd);

        _source = source;
        _frames = DispatcherQueue.CreateTimer();
        _frames.Interval = TimeSpan.FromMilliseconds(50);
        _frames.Tick += (_, _) => Redraw();
        source.ScreenAnnotationsChanged += () => DispatcherQueue.TryEnqueue(Redraw);
    }

    /// <summary>The lasso's path in screen pixels while it is drawn; null when it is done.</summary>
    internal void SetLasso(IReadOnlyList<System.Drawing.Point>? path)
    {
        _lasso = path?.ToList();
        Redraw();
    }

    private void Redraw()
    {
        _canvas.Children.Clear();
        var now = DateTimeOffset.Now;
        var annotations = _source?.ScreenAnnotations ?? [];
        bool pending = annotations.Any(a => now < a.CreatedAt + TimeSpan.FromSeconds(a.AppearDelay) + MarkShown);
        var showing = annotations.Where(a => a.IsShownAt(now) && now < a.CreatedAt + TimeSpan.FromSeconds(a.AppearDelay) + MarkShown).ToList();
        if (!pending && _lasso is null)
        {
            Hide();
            return;
        }
        Show();

        double scale = Math.Max(1, NativeMethods.GetDpiForWindow(_hwnd) / 96.0);
        var pen = new SolidColorBrush(ToColor(DravezoSettings.LoadCursorColor().ToDrawingColor()));
        foreach (var annotation in showing)
        {
            foreach (var stroke in annotation.Strokes)
                _canvas.Children.Add(Line(stroke.Select(p => new Point((p.X - _screens.Left) / scale, (p.Y - _screens.Top) / scale)), pen, 3.5 * annotation.Scale / scale));
        }
        if (_lasso is { Count: > 1 } lasso)
            _canvas.Children.Add(Line(lasso.Select(p => new Point((p.X - _screens.Left) / scale, (p.Y - _screens.Top) / scale)), pen, 3));
    }

    private static Polyline Line(IEnumerable<Point> points, Brush pen, double thickness)
    {
        var line = new Polyline
        {
            Stroke = pen,
            StrokeThickness = thickness,
            StrokeLineJoin = PenLineJoin.Round,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
        };
        foreach (var point in points) line.Points.Add(point);
        return line;
    }

    /// <summary>Covers every screen and shows without taking the focus.</summary>
    private void Show()
    {
        if (_shown) return;
        _shown = true;
        var rects = NativeMethods.MonitorRects();
        _screens = new NativeMethods.RECT
        {
            Left = rects.Min(r => r.Left), Top = rects.Min(r => r.Top),
            Right = rects.Max(r => r.Right), Bottom = rects.Max(r => r.Bottom),
        };
        AppWindow.MoveAndResize(new Windows.Graphics.RectInt32(_screens.Left, _screens.Top, _screens.Width, _screens.Height));
        AppWindow.Show(false);
        _frames?.Start();
    }

    private void Hide()
    {
        if (!_shown) return;
        _shown = false;
        _frames?.Stop();
        AppWindow.Hide();
    }

    private static Windows.UI.Color ToColor(System.Drawing.Color c) => Windows.UI.Color.FromArgb(c.A, c.R, c.G, c.B);
}
