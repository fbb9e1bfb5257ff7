using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.Web.WebView2.Core;
using Windows.Foundation;
using WinRT.Interop;

namespace IxvoLin;

/// <summary>
/// A borderless, transparent, always-on-top overlay hosting a WebView2 on the cursor's monitor.
/// The window stays behind an empty region until <see cref="Reveal"/>, and the page is loaded from
/// a string with every resource request beyond the document itself denied.
/// </summary>
internal abstract class EvronixWebWindow : Window {
  /// <summary>
  /// Created lazily by Environment and shared by all overlays.
  /// </summary>
  private static Task<CoreWebView2Environment>? _environment;

  /// <summary>Combine-mode codes accepted by the <c>CombineRgn</c> GDI import.</summary>
  private const int RGN_AND = 1;
  private const int RGN_OR = 2;

  /// <summary>Combines two regions into a third; used to build the window region from the page's rectangles.</summary>
  [DllImport("gdi32.dll")]
  private static extern int CombineRgn(IntPtr destination, IntPtr source1, IntPtr source2, int mode);

  protected readonly IntPtr Hwnd;

  /// <summary>The hosted page.</summary>
  protected readonly WebView2 WebView;

  /// <summary>Periodically re-asserts the overlay's place in the topmost band.</summary>
  private readonly DispatcherTimer _keepInBand;

  /// <summary>The cursor's monitor, in physical pixels.</summary>
  private readonly NativeMethods.RECT _bounds;

  /// <summary>
  /// Offset of the client area from the window rectangle, so that region rectangles given
  /// client-relative land where the page draws them.
  /// </summary>
  private int _clientLeft, _clientTop;

  /// <summary>
  /// Set only from NavigationCompleted after a successful load that did not follow a close.
  /// </summary>
  protected bool HasPageLoaded { get; private set; }
  /// <summary>
  /// Flips on the first navigation; every navigation after that is cancelled.
  /// </summary>
  private bool _hasNavigated;
  /// <summary>
  /// Once set, the window is never shown, scripted or raised again.
  /// </summary>
  private bool _closed;

  protected EvronixWebWindow(NativeMethods.RECT bounds) {
    _bounds = bounds;
    WebView = new WebView2 { DefaultBackgroundColor = Colors.Transparent };
    var root = new Grid {
      Background = new SolidColorBrush(Colors.Transparent),
    };
    root.Children.Add(WebView);
    Content = root;
    Hwnd = WindowNative.GetWindowHandle(this);
    SetupWindow();

    // The timer only starts in Reveal, so an unrevealed overlay is raised just once, from
    // LoadAsync.
    _keepInBand = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
    _keepInBand.Tick += (_, _) => KeepInBand();
  }

  private void SetupWindow() {
    // TOOLWINDOW keeps the overlay out of the window switcher/Alt-tab; NOACTIVATE stops it from
    // taking focus when shown.
    int exStyle = NativeMethods.GetWindowLong(Hwnd, NativeMethods.GWL_EXSTYLE);
    exStyle |= NativeMethods.WS_EX_TOOLWINDOW | NativeMethods.WS_EX_NOACTIVATE;
    NativeMethods.SetWindowLong(Hwnd, NativeMethods.GWL_EXSTYLE, exStyle);

    var appWindow = AppWindow;
    var presenter = OverlappedPresenter.Create();
    presenter.IsAlwaysOnTop = true;
    presenter.IsMaximizable = false;
    presenter.IsMinimizable = false;
    presenter.IsResizable = false;
    presenter.SetBorderAndTitleBar(false, false);
    appWindow.SetPresenter(presenter);
    appWindow.IsShownInSwitchers = false;

    // Dark frame, no border color, and square corners.
    const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;
    const int DWMWA_WINDOW_CORNER_PREFERENCE = 33;
    const int DWMWA_BORDER_COLOR = 34;
    const int DWMWA_COLOR_NONE = -2;
    const int DWMWCP_DONOTROUND = 1;
    int darkMode = 1;
    NativeMethods.DwmSetWindowAttribute(Hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE, ref darkMode, sizeof(int));
    int borderColor = DWMWA_COLOR_NONE;
    NativeMethods.DwmSetWindowAttribute(Hwnd, DWMWA_BORDER_COLOR, ref borderColor, sizeof(int));
    int cornerPreference = DWMWCP_DONOTROUND;
    NativeMethods.DwmSetWindowAttribute(Hwnd, DWMWA_WINDOW_CORNER_PREFERENCE, ref cornerPreference, sizeof(int));
    // A transparent backdrop so only what the page draws is visible.
    SystemBackdrop = new TransparentBackdrop(Hwnd);
    // Hidden until LoadAsync places and shows it, so the window never appears at its default size
    // or position.
    appWindow.Hide();
  }

  /// <summary>Sizes the client area to the cursor's monitor, lines it up with the monitor's origin,
  /// and clears the region.</summary>
  private void Place() {
    var appWindow = AppWindow;
    appWindow.ResizeClient(new Windows.Graphics.SizeInt32(_bounds.Width, _bounds.Height));

    // Where the window is in physical pixels vs. where the client area actually starts.
    NativeMethods.GetWindowRect(Hwnd, out var windowRect);
    var clientOrigin = new NativeMethods.POINT();
    NativeMethods.ClientToScreen(Hwnd, ref clientOrigin);
    // Position the *window* so its *client area* lands on the monitor, not the outer window edge.
    appWindow.Move(new Windows.Graphics.PointInt32(
      _bounds.Left - (clientOrigin.X - windowRect.Left),
      _bounds.Top - (clientOrigin.Y - windowRect.Top)));
    NativeMethods.GetWindowRect(Hwnd, out windowRect);
    clientOrigin = new NativeMethods.POINT();
    // Offsets are re-measured after the move, because the frame offset can differ once the window
    // sits on a monitor with another scale. If ClientToScreen fails, the previous offsets stay in
    // use.
    if (NativeMethods.ClientToScreen(Hwnd, ref clientOrigin)) {
      _clientLeft = clientOrigin.X - windowRect.Left;
      _clientTop = clientOrigin.Y - windowRect.Top;
    }

    // An empty region: nothing shows until Reveal.
    SetRegion(NativeMethods.CreateRectRgn(0, 0, 0, 0));
  }

  /// <summary>
  /// Shows the window. With <paramref name="rects"/> (client-relative left, top, width, height
  /// quadruples) the region is the union of those rectangles clipped to the client area; without
  /// them the whole client area shows. Then starts keeping the window in the topmost band.
  /// </summary>
  protected void Reveal(IReadOnlyList<int>? rects) {
    // After close the window handle may be gone, so no region is built or applied.
    if (_closed) return;
    var size = AppWindow.ClientSize;
    IntPtr region = NativeMethods.CreateRectRgn(_clientLeft, _clientTop,
      _clientLeft + size.Width, _clientTop + size.Height);
    if (rects != null) {
      IntPtr lit = NativeMethods.CreateRectRgn(0, 0, 0, 0);
      // The loop reads whole quadruples only, so a trailing group of fewer than four numbers is
      // ignored. Example: seven entries yield one rectangle. A zero or negative width or height
      // gives an empty part that adds nothing.
      for (int o = 0; o + 3 < rects.Count; o += 4) {
        int left = _clientLeft + rects[o], top = _clientTop + rects[o + 1];
        IntPtr part = NativeMethods.CreateRectRgn(left, top, left + rects[o + 2], top + rects[o + 3]);
        CombineRgn(lit, lit, part, RGN_OR);
        NativeMethods.DeleteObject(part);
      }
      // The union is clipped to the client rectangle, so page rectangles reaching past the monitor
      // or onto the frame never show. The old client region is deleted because only the combined
      // region is handed on.
      CombineRgn(lit, lit, region, RGN_AND);
      NativeMethods.DeleteObject(region);
      region = lit;
    }
    SetRegion(region);
    _keepInBand.Start();
    KeepInBand();
  }

  // SetWindowRgn takes ownership of the region on success; on failure it is still ours to delete.
  private void SetRegion(IntPtr region) {
    // A zero handle means region creation failed; the call is skipped and the current region
    // stays.
    if (region != IntPtr.Zero && NativeMethods.SetWindowRgn(Hwnd, region, true) == 0)
      NativeMethods.DeleteObject(region);
  }

  /// <summary>
  /// Places and shows the window, creates the WebView2 on the shared environment, locks it down,
  /// and navigates to <paramref name="html"/>. Returns false when the window was closed meanwhile,
  /// or when the WebView2 could not be created, in which case the window is closed.
  /// <see cref="HasPageLoaded"/> becomes true once the page has loaded.
  /// </summary>
  protected async Task<bool> LoadAsync(string html, bool allowWebMessages) {
    try {
      Place();
      // NoActivate overlays need explicit zero-impact/no-activate show semantics.
      AppWindow.Show(false);
      KeepInBand();

      var env = await Environment();
      // The overlay is process-transient: keep the WebView2 host InPrivate so no page storage
      // persists in the shared user-data directory.
      var options = env.CreateCoreWebView2ControllerOptions();
      // InPrivate keeps cookies and storage from persisting in the shared user-data directory.
      options.IsInPrivateModeEnabled = true;
      await WebView.EnsureCoreWebView2Async(env, options);
      // The window may have been closed during either await; the controller is then not locked
      // down or navigated.
      if (_closed) return false;
      // Re-assert the transparent background once the core exists.
      WebView.DefaultBackgroundColor = Colors.Transparent;
      var core = WebView.CoreWebView2;
      var settings = core.Settings;
      settings.AreDevToolsEnabled = false;
      settings.AreDefaultContextMenusEnabled = false;
      settings.AreDefaultScriptDialogsEnabled = false;
      settings.IsStatusBarEnabled = false;
      settings.IsZoomControlEnabled = false;
      settings.IsPinchZoomEnabled = false;
      settings.AreBrowserAcceleratorKeysEnabled = false;
      settings.IsGeneralAutofillEnabled = false;
      settings.IsPasswordAutosaveEnabled = false;
      // With messages disabled the page has no channel to send anything back to the host.
      settings.IsWebMessageEnabled = allowWebMessages;
      ConfigureScripting(settings);
      // Allow only the first navigation, suppress new windows, and deny every resource request
      // other than the document itself.
      core.NavigationStarting += (_, args) => {
        // The first navigation is the NavigateToString call itself; every later one, including
        // links or script redirects inside the page, is cancelled.
        if (_hasNavigated) args.Cancel = true;
        _hasNavigated = true;
      };
      core.NewWindowRequested += (_, args) => args.Handled = true;
      core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
      core.WebResourceRequested += (_, args) => {
        // Only the document request passes; every other resource gets a 403.
        if (args.ResourceContext == CoreWebView2WebResourceContext.Document) return;
        args.Response = core.Environment.CreateWebResourceResponse(null, 403, "Forbidden", "");
      };
      core.NavigationCompleted += (_, args) => {
        // A failed navigation leaves HasPageLoaded false and never calls OnPageLoaded.
        if (_closed || !args.IsSuccess) return;
        HasPageLoaded = true;
        OnPageLoaded();
      };
      if (allowWebMessages)
        core.WebMessageReceived += (_, args) => OnWebMessage(args.TryGetWebMessageAsString());
      core.NavigateToString(html);
      return true;
    } catch (Exception ex) {
      Logger.Log(
        "Sketch",
        "web view unavailable (" + ex.GetType().Name + "), not shown");
      // Any failure here, including a missing WebView2 runtime, closes the window so an invisible
      // topmost overlay does not linger.
      CloseWindow();
      return false;
    }
  }

  private static Task<CoreWebView2Environment> Environment() {
    // One environment task is shared by every overlay in the process, so all of them use the same
    // user-data directory. A faulted task stays cached and later calls see the same failure.
    if (_environment != null)
      return _environment;
    // This variable must be set before the first environment is created for the transparent
    // default background to take effect.
    System.Environment.SetEnvironmentVariable("WEBVIEW2_DEFAULT_BACKGROUND_COLOR", "00000000");
    var options = new CoreWebView2EnvironmentOptions();
    return _environment = CoreWebView2Environment
      .CreateWithOptionsAsync(null, AppPaths.InDataDirectory("WebView2"), options)
      .AsTask();
  }

  /// <summary>Lets a subclass adjust the page settings after the base lockdown. Default is none.</summary>
  protected virtual void ConfigureScripting(CoreWebView2Settings settings) {
  }

  /// <summary>Called once the navigated page reports a successful load.</summary>
  protected virtual void OnPageLoaded() {
  }

  /// <summary>Called with each string message the page posts through <c>chrome.webview.postMessage</c>;
  /// only wired when web messages are allowed.</summary>
  protected virtual void OnWebMessage(string message) {
  }

  protected async Task RunScriptAsync(string script) => await EvaluateAsync(script);

  /// <summary>Runs a script that returns a value; nothing but that value leaves the page.
  /// Returns null when the page is gone or the script fails.</summary>
  protected async Task<string?> EvaluateAsync(string script) {
    try {
      if (_closed || WebView.CoreWebView2 == null)
        return null;
      return await WebView.CoreWebView2.ExecuteScriptAsync(script);
    } catch (Exception ex) {
      Logger.Log("Sketch", "script failed (" + ex.GetType().Name + ")");
      return null;
    }
  }

  /// <summary>Fires after the window has been asserted back into the topmost band.</summary>
  public event Action? KeptInBand;

  private void KeepInBand() {
    if (_closed) return;
    // Only the z-order is set; the flags keep position, size and focus unchanged.
    NativeMethods.SetWindowPos(Hwnd, OverlayZOrder.InsertAfter(),
      0, 0, 0, 0,
      NativeMethods.SWP_NOMOVE | NativeMethods.SWP_NOSIZE | NativeMethods.SWP_NOACTIVATE);
    KeptInBand?.Invoke();
  }

  public void CloseWindow() {
    if (_closed)
      return;
    // Set first so timer ticks, pending awaits and load callbacks arriving during teardown return
    // early.
    _closed = true;
    _keepInBand.Stop();
    // Close() is what actually ends the overlay; the explicit Hide() just keeps it from lingering
    // for a frame while the window is still tearing down, and a teardown race must not throw.
    try {
      AppWindow.Hide();
      WebView.Close();
      Close();
    } catch {
    }
  }

  /// <summary>The physical rectangle of the monitor the cursor is currently on.</summary>
  public static NativeMethods.RECT CursorMonitor() => CursorMonitor(out _);

  /// <summary>
  /// Same rectangle plus that monitor's DPI scale (1.0 at 96 DPI). Falls back to a 1920x1080
  /// rectangle at the origin when the monitor cannot be queried.
  /// </summary>
  public static NativeMethods.RECT CursorMonitor(out double scale) {
    scale = 1.0;
    NativeMethods.GetCursorPos(out var point);
    var monitor = NativeMethods.MonitorFromPoint(point, NativeMethods.MONITOR_DEFAULTTONEAREST);
    // A zero return is success; any failure or zero DPI leaves the scale at 1.0. Example: 144 DPI
    // gives 1.5.
    if (monitor != IntPtr.Zero && NativeMethods.GetDpiForMonitor(monitor, NativeMethods.MDT_EFFECTIVE_DPI, out uint dpi, out _) == 0 && dpi > 0)
      scale = dpi / 96.0;
    var info = new NativeMethods.MONITORINFOEX {
      cbSize = (uint)Marshal.SizeOf<NativeMethods.MONITORINFOEX>(),
    };
    if (monitor != IntPtr.Zero && NativeMethods.GetMonitorInfo(monitor, ref info))
      return info.rcMonitor;
    // Used only when no monitor info is available.
    return new NativeMethods.RECT { Left = 0, Top = 0, Right = 1920, Bottom = 1080 };
  }

  /// <summary>The configured cursor color as #rrggbb.</summary>
  public static string PenHex() {
    var color = DravezoSettings.LoadCursorColor().ToDrawingColor();
    // Each channel is written as two upper-case hex digits, so red 255, green 128, blue 0 gives
    // #FF8000.
    return $"#{color.R:X2}{color.G:X2}{color.B:X2}";
  }
}
