using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Numerics;
using System.Runtime.InteropServices;
using Windows.Foundation;
using Microsoft.UI.Composition;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Windowing;

namespace IxvoLin
{
    public sealed partial class CompanionPanelWindow : Microsoft.UI.Xaml.Window
    {
        private readonly GradientStop[] _askShimmer = new GradientStop[ShimmerStops];
        private readonly List<Border> _waveBars = new List<Border>();
        private DateTimeOffset _calendarCheckedAt = DateTimeOffset.MinValue;
        private readonly List<PointerDot> _pointerDots = new List<PointerDot>();
        private readonly List<CapabilityRow> _capabilityRows = new List<CapabilityRow>();
        private readonly List<RailRow> _railRows = new List<RailRow>();
        private int _selectedCents = 500;
        private bool _payRecurring = true;
        private readonly List<PaySegment> _paySegments = new List<PaySegment>();
        private uint _tokensAccent = 0xFF3B82F6;
        private readonly SolidColorBrush _tokensAccentBrush = PanelUi.B(0xFF3B82F6);
        private readonly DispatcherTimer _hideTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(280) };
        private readonly DispatcherTimer _deactivateTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
        private readonly RailReflection _reflection = new RailReflection();
        private readonly Dictionary<PanelPage, FrameworkElement> _pages = new Dictionary<PanelPage, FrameworkElement>();
        private readonly Stopwatch _clock = Stopwatch.StartNew();
        private DateTimeOffset _lastHidden = DateTimeOffset.MinValue;
        private double _scale = 1.0;
        private double _maxPageHeight = TallHeight;
        private double _pageHeight = HomeFallbackHeight;

        public CompanionPanelWindow(CompanionManager companionManager)
        {
            _companionManager = companionManager;
            InitializeComponent();

            _hwnd = WinRT.Interop.WindowNative.GetWindowHandle(this);
            _appWindow = Microsoft.UI.Windowing.AppWindow.GetFromWindowId(Microsoft.UI.Win32Interop.GetWindowIdFromWindow(_hwnd));

            SetupWindow();
            uint dpi = NativeMethods.GetDpiForWindow(_hwnd);
            // A DPI of zero means the call failed; the scale then falls back to 1.0. For example,
            // 144 DPI gives 1.5.
            _scale = dpi > 0 ? dpi / 96.0 : 1.0;
            // One device pixel in DIPs, so hairlines stay one pixel thick at any scale.
            PanelUi.Hairline = 1 / _scale;

            _hideTimer.Tick += (_, _) => {
                _hideTimer.Stop();
                if (!_isVisible) _appWindow.Hide();
            };
            _deactivateTimer.Tick += (_, _) => {
                _deactivateTimer.Stop();
                // The 300 ms delay lets a brief deactivation, such as the wallpaper capture,
                // reactivate the window before anything hides.
                if (!_isActive && _isVisible) HidePanel();
            };

            _buddy = new BuddyAnimator(
                BuddyStage, BuddyGlowCircle, BuddyMotion, BuddyLean, BuddyBreath, BuddySquash,
                BuddyEyesGaze, BuddyEyesOpen, BuddyEyesOpenFace, BuddyEyesHappy);
            DrawBuddy(_scale);
            BuildRail();

            // Home is declared in XAML and is already in PageHost, so only its entry in the page
            // map is added here.
            _pages[PanelPage.Home] = HomePage;
            BuildHome();
            AddPage(PanelPage.Capabilities, BuildCapabilitiesPage());
            AddPage(PanelPage.Agents, BuildAgentsPage());
            AddPage(PanelPage.Memory, BuildMemoryPage());
            AddPage(PanelPage.Connections, BuildConnectionsPage());
            AddPage(PanelPage.Tokens, BuildTokensPage());
            AddPage(PanelPage.Invite, BuildInvitePage());
            AddPage(PanelPage.Settings, BuildSettingsPage());
            AddPage(PanelPage.AgentTask, BuildAgentTaskPage());
            Subscribe();
            RefreshAll();

            // Live re-pack on DPI change: monitor moves don't resize the Win32 client rect, so handle the
            // XAML root's scale change directly and recompute the area layout.
            RootGrid.Loaded += (_, _) =>
            {
                if (RootGrid.XamlRoot != null) RootGrid.XamlRoot.Changed += OnXamlRootChanged;
            };

            // This runs before the window is visible, so the height snaps into place without
            // animating.
            ShowPage(PanelPage.Home);
        }

        private void AddPage(PanelPage page, FrameworkElement element)
        {
            element.VerticalAlignment = VerticalAlignment.Top;
            element.Visibility = Visibility.Collapsed;
            PageHost.Children.Add(element);
            _pages[page] = element;
        }

        // A settings/integration view lent to the notch (Companion only). Lend borrows the page out of
        // the panel's host, Return puts it back — pages are singletons shared by both windows.
        internal event Action? LentPageReclaimed;

        internal FrameworkElement? LendPage(EvronixNotchView view, Action back, Action close)
        {
            var page = view switch
            {
                EvronixNotchView.Agents => PanelPage.Agents,
                EvronixNotchView.Memory => PanelPage.Memory,
                EvronixNotchView.Connections => PanelPage.Connections,
                EvronixNotchView.Tokens => PanelPage.Tokens,
                EvronixNotchView.Invite => PanelPage.Invite,
                _ => (PanelPage?)null,
            };
            return page is { } p ? Lend(p, back, close) : null;
        }

        internal FrameworkElement LendSettings(Action back, Action close) => Lend(PanelPage.Settings, back, close);

        private FrameworkElement Lend(PanelPage lent, Action back, Action close)
        {
            // Only one page is lent at a time: any earlier loan is reclaimed before the new one
            // goes out.
            ReclaimLentPage();
            // The panel is hidden first so that it never shows a host missing the page it is
            // lending.
            if (_isVisible) HidePanel();
            var element = _pages[lent];
            // The element leaves PageHost before it is handed out, because a XAML element can have
            // only one parent.
            PageHost.Children.Remove(element);
            element.Visibility = Visibility.Visible;
            _lentPage = lent;
            _lentBack = back;
            _lentClose = close;
            OnPageVisited(lent);
            return element;
        }

        internal void ReturnPage(FrameworkElement element)
        {
            // Only the page that is currently lent, and the exact element handed out, is accepted
            // back; stray or repeated returns are ignored.
            if (_lentPage is not { } page || _pages[page] != element) return;
            _lentPage = null;
            _lentBack = null;
            _lentClose = null;
            element.Visibility = Visibility.Collapsed;
            PageHost.Children.Add(element);
            // The returned page is shown again only if it is still the panel's current page, and
            // its height is reapplied because the borrower may have left it at another size.
            if (_currentPage == page)
            {
                element.Visibility = Visibility.Visible;
                TargetHeight(page);
            }
        }

        private void ReclaimLentPage()
        {
            if (_lentPage != null) LentPageReclaimed?.Invoke();
        }

        private void PageBack()
        {
            if (_lentBack != null) _lentBack();
            else ShowPage(PanelPage.Home);
        }

        private void PageClose()
        {
            if (_lentClose != null) _lentClose();
            else HidePanel();
        }

        private void SetupWindow()
        {
            // A tool window keeps the borderless panel off the taskbar.
            int exStyle = NativeMethods.GetWindowLong(_hwnd, NativeMethods.GWL_EXSTYLE);
            NativeMethods.SetWindowLong(_hwnd, NativeMethods.GWL_EXSTYLE, exStyle | NativeMethods.WS_EX_TOOLWINDOW);
            OverlayZOrder.RegisterInteractive(_hwnd);

            var presenter = Microsoft.UI.Windowing.OverlappedPresenter.Create();
            presenter.IsAlwaysOnTop = true; presenter.IsMaximizable = false; presenter.IsMinimizable = false;
            presenter.IsResizable = false; presenter.SetBorderAndTitleBar(false, false);
            _appWindow.SetPresenter(presenter);
            _appWindow.IsShownInSwitchers = false;

            // Dark frame, no DWM border colour and square corners: the window region supplies the shape.
            int dark = 1;
            NativeMethods.DwmSetWindowAttribute(_hwnd, NativeMethods.DWMWA_USE_IMMERSIVE_DARK_MODE, ref dark, sizeof(int));
            int noBorder = -2;
            NativeMethods.DwmSetWindowAttribute(_hwnd, 34, ref noBorder, sizeof(int)); // DWMWA_BORDER_COLOR = DWMWA_COLOR_NONE
            int square = 1;
            NativeMethods.DwmSetWindowAttribute(_hwnd, 33, ref square, sizeof(int));   // DWMWA_WINDOW_CORNER_PREFERENCE = DWMWCP_DONOTROUND

            // The panel always renders dark.
            if (Content is FrameworkElement themed) themed.RequestedTheme = ElementTheme.Dark;
            SystemBackdrop = new TransparentBackdrop(_hwnd);

            // Click-away drops the panel, but only on a real blur: the reflection wallpaper capture
            // activates Desktop Window Manager's thumbnail window for a frame, which deactivates this
            // window behind the scenes; hiding there flashes the whole panel off and on.
            Activated += (_, args) =>
            {
                if (args.WindowActivationState == WindowActivationState.Deactivated)
                {
                    _isActive = false;
                    if (_isVisible) _deactivateTimer.Start();
                }
                else
                {
                    _isActive = true;
                    _deactivateTimer.Stop();
                }
            };

            _appWindow.Hide();
        }

        public void ShowNearTray(NativeMethods.RECT trayRect)
        {
            // The tray icon toggles the panel: a click while it is visible closes it.
            if (_isVisible) { HidePanel(); return; }
            // A tray click that lands within 250 ms of a hide is ignored, so the click that
            // blurred the panel does not reopen it straight away.
            if ((DateTimeOffset.UtcNow - _lastHidden).TotalMilliseconds < 250) return;
            ShowPanelAt(trayRect);
        }

        public bool EnsureVisibleNearTray(NativeMethods.RECT trayRect)
        {
            // Returns true only if this call opened the panel; it never toggles an open panel
            // shut.
            if (_isVisible) return false;
            if ((DateTimeOffset.UtcNow - _lastHidden).TotalMilliseconds < 250) return false;
            ShowPanelAt(trayRect);
            return true;
        }

        // Opens straight onto Capabilities.
        public void ShowCapabilitiesNearTray(NativeMethods.RECT trayRect)
        {
            if (_isVisible) { ShowPage(PanelPage.Capabilities); return; }
            ShowPanelAt(trayRect, PanelPage.Capabilities);
        }

        // Opens straight onto Settings.
        public void ShowSettingsNearTray(NativeMethods.RECT trayRect)
        {
            if (_isVisible) { ShowPage(PanelPage.Settings); return; }
            ShowPanelAt(trayRect, PanelPage.Settings);
        }

        // Anchors on the tray icon's centre, or on the cursor when the icon rectangle is unknown.
        private void ShowPanelAt(NativeMethods.RECT trayRect, PanelPage? page = null)
        {
            if (trayRect.Right > trayRect.Left)
                _anchor = new NativeMethods.POINT { X = (trayRect.Left + trayRect.Right) / 2, Y = (trayRect.Top + trayRect.Bottom) / 2 };
            else if (NativeMethods.GetCursorPos(out var cursor))
                _anchor = cursor;
            ShowPanelCore(page);
        }

        private void ShowPanelCore(PanelPage? page = null)
        {
            _hideTimer.Stop();
            _deactivateTimer.Stop();
            // Opening always reclaims a lent page, so the panel never opens while another window
            // holds one of its pages.
            ReclaimLentPage();
            Position();
            var agents = _companionManager.AgentManager;
            // A pending confirmation counts as an active task, so the panel opens on the agent
            // task page to surface it.
            _agentTaskActive = agents.IsRunningAgentTask || agents.PendingConfirmationRequest != null;
            _confirmationShown = agents.PendingConfirmationRequest;
            ShowPage(page ?? (_agentTaskActive ? PanelPage.AgentTask : PanelPage.Home));
            RefreshReflectionAsync();

            // Open with a small spring bounce, anchored at the caret apex.
            var presenter = ElementCompositionPreview.GetElementVisual(PanelHost);
            presenter.StopAnimation("Scale");
            presenter.StopAnimation("Opacity");
            // The visual is reset to the start pose before the window is shown, so the previous
            // close state never flashes on screen.
            presenter.Scale = new Vector3(.92f, .92f, 1);
            presenter.Opacity = 0;
            _appWindow.Show();
            Activate();
            NativeMethods.SetForegroundWindow(_hwnd);
            _isVisible = true;
            _isActive = true;
            PlayOpenAnimation();
            OnPanelShown();
            if (_currentPage == PanelPage.Home) _buddy.Wake();
            UpdateTicker();
        }

        public void HidePanel()
        {
            if (!_isVisible) return;
            _isVisible = false;
            _lastHidden = DateTimeOffset.UtcNow;
            _deactivateTimer.Stop();
            _buddy.Sleep();
            // Settle any live height animation so the next open starts from the right place.
            if (_heightAnimating) { _heightAnimating = false; _pageHeight = _heightTo; ApplyHeight(_pageHeight); ApplyRegion(_pageHeight); }
            UpdateTicker();
            // XAML hover doesn't uninvert when the window hides under the cursor, so clear every hover
            // face here — otherwise the reopened panel shows stale buttons until the mouse moves.
            ResetHovers(RootGrid);
            PlayCloseAnimation();   // scale back toward the apex as it fades, then hide the window
            // The window is hidden only after the close animation; _hideTimer hides it 280 ms
            // later, and only if nothing reopened it in between.
            _hideTimer.Start();
        }

        private static void ResetHovers(DependencyObject parent)
        {
            int n = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < n; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                // The recursion continues into each button's children, so nested buttons are reset
                // too.
                if (child is PanelButton panel) panel.ResetHover();
                ResetHovers(child);
            }
        }

        private void Position(double? scaleOverride = null)
        {
            var work = GetWorkAreaForPoint(_anchor);
            double scale = scaleOverride ?? MonitorScale(_anchor);
            _scale = scale;

            // A top-docked taskbar opens the panel downward instead of overlapping the icons; an anchor
            // beside the work area (vertical taskbar) drops the caret entirely.
            _caretEdge = _anchor.Y >= work.Bottom ? CaretEdge.Bottom
                       : _anchor.Y < work.Top ? CaretEdge.Top
                       : (_anchor.X < work.Left || _anchor.X >= work.Right) ? CaretEdge.None
                       : CaretEdge.Bottom;

            int widthPx = (int)Math.Ceiling(PanelWidth * scale);
            int heightPx = (int)Math.Ceiling(WindowHeight * scale);
            int marginPx = (int)Math.Round(8 * scale);
            int gapPx = (int)Math.Round(2 * scale);
            int x = _anchor.X - (int)Math.Round(CaretCentre * scale);
            int y;
            switch (_caretEdge)
            {
                case CaretEdge.Top: y = work.Top + gapPx; break;
                // With no caret, the panel sits in the bottom corner beside the vertical taskbar,
                // on the side the anchor is on.
                case CaretEdge.None: y = work.Bottom - marginPx - heightPx; x = _anchor.X < work.Left ? work.Left + marginPx : work.Right - marginPx - widthPx; break;
                default: y = work.Bottom - gapPx - heightPx; break;
            }
            // The upper bound never drops below the lower one, so Clamp does not throw when the
            // work area is narrower than the panel.
            x = Math.Clamp(x, work.Left + marginPx, Math.Max(work.Left + marginPx, work.Right - marginPx - widthPx));
            // With a caret, the offset in DIPs that moves the caret from its nominal centre onto
            // the anchor; for example, scale 1.5, anchor X 1000 and window x 700 give (300 / 1.5)
            // − CaretCentre.
            _caretOffsetX = _caretEdge == CaretEdge.None ? 0 : (_anchor.X - x) / scale - CaretCentre;

            // Tall pages (Capabilities, agent task) grow with their content up to the room on screen.
            double availableDip = (work.Bottom - work.Top) / scale - 2 - 8 - 9;
            // A page is never capped below 300 DIP, even on a very short work area.
            _maxPageHeight = Math.Max(300, Math.Min(TallHeight, availableDip));

            // The panel hugs the window edge nearest the anchor; the body leaves room for the caret.
            PanelHost.VerticalAlignment = _caretEdge == CaretEdge.Top ? VerticalAlignment.Top : VerticalAlignment.Bottom;
            Body.Margin = _caretEdge switch
            {
                CaretEdge.Top => new Thickness(0, 9, 0, 0),
                CaretEdge.None => new Thickness(0),
                _ => new Thickness(0, 0, 0, 9),
            };
            _appWindow.Move(new Windows.Graphics.PointInt32(x, y));
            _appWindow.ResizeClient(new Windows.Graphics.SizeInt32(widthPx, heightPx));

            // ResizeClient math leans on the frame paddings reporting 0. If they ever stop doing that,
            // the window lands a few px off and the region clips the card — so measure the
            // actually-applied offset and correct for it.
            NativeMethods.GetWindowRect(_hwnd, out var outer);
            var origin = new NativeMethods.POINT { X = 0, Y = 0 };
            NativeMethods.ClientToScreen(_hwnd, ref origin);
            _clientOffX = origin.X - outer.Left;
            _clientOffY = origin.Y - outer.Top;
            // The second Move shifts the outer window by the measured frame offset, so the client
            // origin lands exactly on (x, y) even when the frame paddings are not zero.
            _appWindow.Move(new Windows.Graphics.PointInt32(x - _clientOffX, y - _clientOffY));
            _windowWidth = widthPx;
            _windowHeight = heightPx;
            ApplyHeight(_pageHeight);   // box + polygon follow the current page height
            // While a height animation runs, the clip covers the larger of start and end, so
            // neither end of the tween gets cut off after a reposition.
            ApplyRegion(_heightAnimating ? Math.Max(_heightFrom, _heightTo) : _pageHeight);
        }

        private void OnXamlRootChanged(XamlRoot sender, XamlRootChangedEventArgs args)
        {
            DrawBuddy(sender.RasterizationScale);
            if (!_isVisible) return;
            // A change smaller than 0.01 is treated as a resize or rearrangement rather than a DPI
            // change, so the panel is not repositioned.
            if (Math.Abs(sender.RasterizationScale - _scale) < 0.01) return;   // resize/rearrange, not DPI
            Position(sender.RasterizationScale);
        }

        // The buddy is drawn once per rasterization scale and cached.
        private void DrawBuddy(double scale)
        {
            // An exact match means the picture for this scale is already drawn.
            if (scale == _buddyScale) return;
            _buddyScale = scale;
            BuddyPicture.Source = NotchDropdownWindow.EvronixPicture(new EvronixLook { Eyes = EvronixEyes.None }, (float)scale);
        }

        private static double MonitorScale(NativeMethods.POINT pt)
        {
            var hMon = NativeMethods.MonitorFromPoint(pt, NativeMethods.MONITOR_DEFAULTTONEAREST);
            // A failed monitor or DPI lookup falls back to a scale of 1.0.
            return hMon != IntPtr.Zero && NativeMethods.GetDpiForMonitor(hMon, NativeMethods.MDT_EFFECTIVE_DPI, out uint x, out _) == 0 && x > 0 ? x / 96.0 : 1.0;
        }

        private static NativeMethods.RECT GetWorkAreaForPoint(NativeMethods.POINT pt)
        {
            var hMon = NativeMethods.MonitorFromPoint(pt, NativeMethods.MONITOR_DEFAULTTONEAREST);
            var mi = new NativeMethods.MONITORINFOEX { cbSize = (uint)Marshal.SizeOf<NativeMethods.MONITORINFOEX>() };
            if (hMon != IntPtr.Zero && NativeMethods.GetMonitorInfo(hMon, ref mi)) return mi.rcWork;
            // If the monitor lookup fails, the primary work area from SystemParametersInfo is used
            // instead.
            NativeMethods.RECT rect = default;
            NativeMethods.SystemParametersInfo(NativeMethods.SPI_GETWORKAREA, 0, ref rect, 0);
            return rect;
        }

        // The clip that sizes the window to the card: a rectangle hugging the card and its caret, in
        // client coords.
        private void ApplyRegion(double pageHeight)
        {
            if (_windowWidth == 0) return;

            double liftDip = _caretEdge == CaretEdge.None ? 0 : PanelMotion.CaretHeight;
            // min() with the current window keeps the clip inside the window while a resize is still in flight.
            int cardBottomPx = Math.Min(_windowHeight, (int)Math.Ceiling((pageHeight + liftDip) * _scale) + 1);
            // The card hugs the window edge nearest the anchor, so the clip starts at the top for
            // a top caret and is measured up from the bottom otherwise.
            int top = _caretEdge == CaretEdge.Top ? 0 : _windowHeight - cardBottomPx;
            int bottom = top + cardBottomPx;

            IntPtr region = NativeMethods.CreateRectRgn(_clientOffX, _clientOffY + top, _clientOffX + _windowWidth, _clientOffY + bottom);
            // SetWindowRgn owns the region only on success; on failure the handle is still ours
            // and must be deleted here.
            if (NativeMethods.SetWindowRgn(_hwnd, region, true) == 0) NativeMethods.DeleteObject(region);
        }

        private void ShowPage(PanelPage page)
        {
            // Any show — including a member request — reclaims a lent notch tab first, so the companion
            // stack can never be left with a page it no longer owns.
            if (page == _lentPage) ReclaimLentPage();
            _currentPage = page;
            // A lent page's visibility belongs to the borrowing window, so it is skipped here.
            foreach (var kv in _pages) if (kv.Key != _lentPage) kv.Value.Visibility = kv.Key == page ? Visibility.Visible : Visibility.Collapsed;
            UpdateRailSelection();
            OnPageVisited(page);
            if (page == PanelPage.Home && _isVisible) _buddy.Wake();
            else _buddy.Sleep();
            AnimateHeight(TargetHeight(page), _isVisible);
            UpdateTicker();
        }

        // Refreshes a page's content whenever it is shown or lent.
        private void OnPageVisited(PanelPage page)
        {
            switch (page)
            {
                case PanelPage.Home: OnHomeVisited(); break;
                case PanelPage.Agents: UpdateAgentsView(); break;
                case PanelPage.Memory: UpdateMemoryView(); break;
                case PanelPage.Connections: _companionManager.Integrations.RefreshStatusAsync(); UpdateConnectionsView(); break;
                case PanelPage.Tokens: OnTokensVisited(); break;
                case PanelPage.Invite: OnInviteVisited(); break;
                case PanelPage.Settings: OnSettingsVisited(); break;
                case PanelPage.AgentTask: UpdateAgentTaskView(); break;
            }
        }

        private double TargetHeight(PanelPage page)
        {
            var element = _pages[page];
            double height;
            switch (page)
            {
                case PanelPage.Home:
                    element.Measure(new Size(440, double.PositiveInfinity));
                    // A measured height of 1 or less means Home has no layout yet, so the fallback
                    // height is used instead.
                    height = element.DesiredSize.Height > 1 ? element.DesiredSize.Height : HomeFallbackHeight;
                    break;
                case PanelPage.Capabilities:
                case PanelPage.AgentTask:
                    // The explicit Height is cleared before measuring; otherwise the last value
                    // set here would cap what the page reports.
                    element.Height = double.NaN;
                    element.Measure(new Size(440, double.PositiveInfinity));
                    height = Math.Min(element.DesiredSize.Height, TallHeight);
                    break;
                case PanelPage.Tokens:
                    height = TallHeight;   // the credits tab pins its own height
                    break;
                default:
                    height = DetailHeight;
                    break;
            }
            // Every page is limited to the room available on the current monitor.
            height = Math.Min(height, _maxPageHeight);
            // Home's page is the same measured height it stretches to (set by the Grid row) — giving
            // it an explicit Height here would force a second measure pass per height animation frame.
            if (page != PanelPage.Home) element.Height = height;
            return height;
        }

        // Keeps the visible page's height in sync with its real content.
        private void RefitHeight()
        {
            double target = TargetHeight(_currentPage);
            double shown = _heightAnimating ? _heightTo : _pageHeight;
            // A change under a quarter DIP is ignored, so that layout jitter does not restart the
            // animation.
            if (Math.Abs(target - shown) < 0.25) return;
            AnimateHeight(target, _isVisible);
        }

        private void AnimateHeight(double target, bool animate)
        {
            if (!animate)
            {
                _heightAnimating = false;
                _pageHeight = target;
                ApplyHeight(target);
                ApplyRegion(target);
                return;
            }
            // A restart anchors _heightFrom on the height currently on screen (_pageHeight), not on
            // the last queued target (_heightTo).
            if (!_heightAnimating && Math.Abs(target - _pageHeight) < 0.25) return;
            _heightFrom = _pageHeight;
            _heightTo = target;
            _heightStart = _clock.Elapsed.TotalSeconds;
            _heightAnimating = true;
            // The clip is widened to the larger height before the tween starts, so the growing
            // card is never clipped mid-animation; the exact clip is restored when the tween
            // settles.
            ApplyRegion(Math.Max(_heightFrom, _heightTo));
            UpdateTicker();
        }

        // The panel box, the clipped glass card and the callout path all share the current height;
        // _pageHeight is a DIP double straight from the animation (or the settled target).
        private void ApplyHeight(double pageHeight)
        {
            double liftDip = _caretEdge == CaretEdge.None ? 0 : PanelMotion.CaretHeight;
            double boxHeight = pageHeight + liftDip;
            PanelHost.Height = boxHeight;
            GlassPath.Data = PanelMotion.Outline(
                0.5, 0.5,
                PanelWidth - 0.5, boxHeight - 0.5,
                CaretCentre + _caretOffsetX, _caretEdge);
            Body.Clip = new RectangleGeometry { Rect = new Rect(0, 0, PanelWidth, pageHeight) };
            _reflection.RenderRim(pageHeight - 20);
        }

        private void UpdateTicker()
        {
            bool want = _isVisible && (_heightAnimating || (_currentPage == PanelPage.Home && HomeNeedsTicker()));
            if (want == _tickerOn) return;
            _tickerOn = want;
            if (want) Microsoft.UI.Xaml.Media.CompositionTarget.Rendering += OnRendering;
            else Microsoft.UI.Xaml.Media.CompositionTarget.Rendering -= OnRendering;
        }

        private void OnRendering(object? sender, object e)
        {
            double now = _clock.Elapsed.TotalSeconds;
            if (_heightAnimating)
            {
                double t = (now - _heightStart) / HeightSeconds;
                if (t >= 1)
                {
                    _heightAnimating = false;
                    _pageHeight = _heightTo;
                    ApplyHeight(_pageHeight);
                    // Only the final frame resets the region; intermediate frames move the box and
                    // outline alone, which keeps each frame cheap.
                    ApplyRegion(_pageHeight);   // settle the window exactly on the clip
                } else { _pageHeight = _heightFrom + (_heightTo - _heightFrom) * PanelMotion.HeightEase(t); ApplyHeight(_pageHeight); }
            }
            if (_currentPage == PanelPage.Home) TickHome(now);
            // The ticker is re-evaluated only once the height settles, so Home can keep it running
            // for its own animation.
            if (!_heightAnimating) UpdateTicker();
        }

        // Center the scale/opacity animation on the caret apex, so the motion stays anchored for both
        // caret directions.
        private void SetMotionAnchor(Visual presenter)
        {
            // Matches the box height set in ApplyHeight, so the anchor sits exactly on the caret
            // apex.
            double panelHeight = _pageHeight + (_caretEdge == CaretEdge.None ? 0 : PanelMotion.CaretHeight);
            float centreX = (float)(CaretCentre + _caretOffsetX);
            float centreY = _caretEdge == CaretEdge.Top ? 0f : (float)panelHeight;
            presenter.CenterPoint = new Vector3(centreX, centreY, 0);
        }

        private void PlayOpenAnimation()
        {
            var presenter = ElementCompositionPreview.GetElementVisual(PanelHost);
            var compositor = presenter.Compositor;
            SetMotionAnchor(presenter);
            var linear = compositor.CreateLinearEasingFunction();
            var scale = compositor.CreateVector3KeyFrameAnimation();
            var opacity = compositor.CreateScalarKeyFrameAnimation();
            const int steps = 36;
            for (int i = 0; i <= steps; i++)
            {
                float frac = i / (float)steps;
                // The last key frame is pinned to exactly 1, so the open animation always ends at
                // full scale and opacity whatever the spring gives.
                double spring = i == steps ? 1 : PanelMotion.Spring(frac * OpenSeconds, 0.36, 0.68);
                float factor = (float)(0.92 + 0.08 * spring);
                scale.InsertKeyFrame(frac, new Vector3(factor, factor, 1), linear);
                // The opacity is clamped because the spring can overshoot past 1, which would be
                // an invalid opacity.
                opacity.InsertKeyFrame(frac, (float)Math.Clamp(spring, 0, 1), linear);
            }
            scale.Duration = TimeSpan.FromSeconds(OpenSeconds);
            opacity.Duration = TimeSpan.FromSeconds(OpenSeconds);
            presenter.StartAnimation("Scale", scale);
            presenter.StartAnimation("Opacity", opacity);
        }
    }
}
