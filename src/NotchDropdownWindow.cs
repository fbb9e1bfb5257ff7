using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using WinRT.Interop;
using Windows.Foundation;
using Windows.Graphics;
using Windows.Graphics.Imaging;
using Windows.Media.Control;
using Windows.System;
using Windows.UI;
using Path = Microsoft.UI.Xaml.Shapes.Path;

namespace IxvoLin;

// A border-less drop-down that comes out of the Notch: a black rounded
// shape that stands out of it, holding home, chat, music, the views
// picker and any page the panel lends it. Swipe left or right on it to
// move between pages.
internal sealed class NotchDropdownWindow : Window
{
    private const double SheetWidth = 560;
    // The settings page has tabs and a list of views, so it gets more
    // room than a tile page.
    private const double DestinationHeight = 440;
    private const double TallDestinationHeight = 520;
    private const int SwipeThreshold = 120;
    private const double SwipeGapMilliseconds = 300;

    private const double BottomRadius = 20;
    private const double ShoulderRadius = 12;

    private const string EmptyPlaceholder = "Ask Evronix…";
    private const string ContinuePlaceholder = "Continue…";
    private const string FilePlaceholder = "Ask about this file…";
    private const string SummaryRequest = "Sum up this file for me.";

    // What the eye hole is drawn at, in the 118x108 box of the picture.
    private const double EyeY = 50;
    private const double EyeW = 10.5;
    private const double EyeH = 12.5;

    // Evronix is drawn with a margin round the body, so a glance or a blink
    // has room to move in without running off the bitmap.
    private const float PictureMargin = 20;

    private const double CardEvronixWidth = 74;
    private const double MiniEvronixWidth = 22;

    private const double HopSeconds = 0.7;
    private const double HopDelaySeconds = 0.18;

    private const uint CardSubtext = 0x99F8F8F8;

    // The shape the sheet grows out of and shrinks back into: the island
    // at the top of the screen.
    private const float IslandStartWidth = 180;
    private const float IslandStartHeight = 38;
    private const float IslandCorner = 14;

    private const double GlideSeconds = 0.3;

    private const double MusicPageHeight = 104;
    private const double TimelineReadSeconds = 3;

    private static readonly Color Ink = Color.FromArgb(255, 8, 10, 15);
    private static readonly Color EyeInk = Color.FromArgb(255, 14, 15, 18);
    // Eyes sit at the resting centres 42 and 76.
    private static readonly double[] EyeCentres = { 42, 76 };
    private static readonly TimeSpan ExpandDuration = TimeSpan.FromMilliseconds(420);
    private static readonly TimeSpan CollapseDuration = TimeSpan.FromMilliseconds(240);
    private static readonly Windows.UI.ViewManagement.UISettings UiSettings = new Windows.UI.ViewManagement.UISettings();

    private readonly CompanionManager _manager;
    private readonly Grid _root;
    private readonly Path _silhouette;
    private double _silhouetteHeight;
    private readonly StackPanel _sheet;
    private readonly Border _confirmHost;
    private readonly Grid _filePage;
    private readonly Grid _homePage;
    private readonly Grid _chatPage;
    private readonly DispatcherTimer _poll;
    private readonly DispatcherTimer _anim;
    private readonly nint _hwnd;
    // Tints the surface behind the current page in a colour taken
    // from it, like the mini-player's cover wash.
    private readonly Path _wash;
    private Grid _header = null!;
    private TextBlock _title = null!;
    private TextBlock _date = null!;
    private PanelButton _newChat = null!;
    private readonly Grid _viewsPage;
    private Grid _viewsGrid = null!;
    private readonly Border _destinationHost;
    private readonly Grid _carouselBar;
    private StackPanel _dots = null!;
    private CompanionPanelWindow? _panel;
    private EvronixNotchView _destination;
    // A page lent by the panel can only be parented once, so it is handed
    // back before anything else is shown.
    private FrameworkElement? _lent;
    // True while _lent is the settings page, not a single view lent
    // through _panel.LendPage.
    private bool _showingSettings;
    private DateTimeOffset _closedAt;
    private double _swipeX;
    private double _swipeY;
    private bool _swipeStepped;
    private PanelButton _soundButton = null!;
    private LucideIcon _soundIcon = null!;
    private PanelButton _effortButton = null!;
    private Border _effortMedium = null!;
    private Border _effortHigh = null!;
    private TextBlock _fileName = null!;
    private TextBlock _greeting = null!;
    private Viewbox _homeEvronix = null!;
    private CompositeTransform _motion = null!;
    private Path _winkArc = null!;
    private Path _smile = null!;
    private WriteableBitmap? _miniPicture;
    private StackPanel _thread = null!;
    private ScrollViewer _threadScroll = null!;
    private FrameworkElement _emptyChat = null!;
    private FrameworkElement? _typingRow;
    private Storyboard? _typingBoard;
    private TextBox _input = null!;
    private PanelButton _send = null!;
    private Border _chip = null!;
    private TextBlock _chipName = null!;
    private Page _page;
    private bool _isOpen;
    private bool _animating;
    private nint _windowToRestore;
    private DateTimeOffset _shownAt;
    private NativeMethods.RECT _monitor;
    private bool _openedForConfirmation;
    private AgentConfirmationRequest? _shownRequest;

    private bool _ownTurn;
    private bool _sawBusy;
    private DateTimeOffset _sentAt;
    private DateTimeOffset? _idleSince;

    // What the eyes are currently turned by, eased toward where the
    // cursor is so a glance lags and settles like an eyeball's.
    private double _gazeX;
    private double _gazeY;

    private Compositor? _compositor;
    private Visual? _rootVisual;
    private Visual? _sheetVisual;
    private CompositionRoundedRectangleGeometry? _clipShape;
    private CompositionGeometricClip? _clip;
    private CompositionScopedBatch? _motionBatch;
    private bool _expanding;
    private int _motionGeneration;

    private bool _gliding;
    private double _glideFrom;
    private double _glideTo;
    private double _glideStartedAt;

    private NowPlayingMonitor? _music;
    private NowPlayingMonitor.Track? _track;
    private GlobalSystemMediaTransportControlsSessionManager? _sessions;
    private Grid _musicPage = null!;
    private Grid _player = null!;
    private FrameworkElement _nothingPlaying = null!;
    private ImageBrush _coverBrush = null!;
    private string? _coverKey;
    private TextBlock _musicTitle = null!;
    private TextBlock _musicArtist = null!;
    private Grid _progressRow = null!;
    private TextBlock _elapsed = null!;
    private TextBlock _remaining = null!;
    private Grid _bar = null!;
    private Border _barFill = null!;
    private LucideIcon _musicPlayIcon = null!;
    private PanelButton _musicPlay = null!;
    private Color? _artTint;
    private double _position;
    private double _duration;
    private DateTimeOffset _positionAt;
    private bool _readingTimeline;
    private DispatcherTimer _musicTick = null!;

    public event Action? AttachmentRemoved;
    public event Action<bool>? OpenChanged;

    // Minute-keyed: read on every poll while the sheet is up, written only
    // when a new minute has actually come.
    private int _dateMinute = -1;
    private List<EvronixNotchView> _shownViews = EvronixNotchViews.Shown();
    private DateTimeOffset _lastWheelAt = DateTimeOffset.MinValue;
    private readonly Ellipse[] _eyes = new Ellipse[2];
    // Every drawn Evronix, with the look it was drawn for, so an opening at
    // a different scale can be redrawn at it.
    private readonly List<(Image Image, EvronixLook Look)> _cardPictures = new();
    private readonly List<Image> _miniPictures = new();
    private double _pictureScale = 1;
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private readonly Random _random = new Random();
    private double _nextBlinkAt = 2;
    private double _hopAt = double.NegativeInfinity;
    private DateTimeOffset _timelineReadAt = DateTimeOffset.MinValue;

    public NotchDropdownWindow(CompanionManager manager)
    {
        _manager = manager;

        _sheet = new StackPanel
        {
            Width = SheetWidth,
            Margin = new Thickness(ShoulderRadius, 0, 0, 0),
            Padding = new Thickness(16, 10, 16, 16),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top
        };

        // The pages are laid out together and the hidden ones collapse,
        // so the sheet is only as tall as the page on show.
        _carouselBar = BuildCarousel();
        _sheet.Children.Add(_carouselBar);
        _header = BuildHeader();
        _sheet.Children.Add(_header);

        _confirmHost = new Border
        {
            Visibility = Microsoft.UI.Xaml.Visibility.Collapsed,
            Margin = new Thickness(0, 12, 0, 0)
        };
        _sheet.Children.Add(_confirmHost);

        _filePage = BuildFileReady();
        _sheet.Children.Add(_filePage);

        _homePage = BuildHome();
        _chatPage = BuildChat();
        _sheet.Children.Add(_homePage);
        _sheet.Children.Add(_chatPage);
        _musicPage = BuildMusic();
        _sheet.Children.Add(_musicPage);
        _viewsPage = BuildViews();
        _sheet.Children.Add(_viewsPage);
        // Pages lent by the panel, shown on the Notch itself.
        _destinationHost = new Border
        {
            Margin = new Thickness(-12, -6, -12, 0),
            Visibility = Microsoft.UI.Xaml.Visibility.Collapsed
        };
        _sheet.Children.Add(_destinationHost);

        _silhouette = new Path
        {
            Fill = new SolidColorBrush(Ink),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top
        };
        _wash = new Path
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            IsHitTestVisible = false
        };

        _root = new Grid
        {
            Background = new SolidColorBrush(Color.FromArgb(0, 0, 0, 0)),
            RequestedTheme = ElementTheme.Dark
        };
        _root.Children.Add(_silhouette);
        _root.Children.Add(_wash);
        _root.Children.Add(_sheet);

        Content = _root;

        _hwnd = WindowNative.GetWindowHandle(this);
        SetupWindow();

        // The window is remeasured whenever the sheet or the monitor
        // scale changes.
        _sheet.SizeChanged += (_, _) => Fit();

        _root.Loaded += (_, _) =>
        {
            if (_root.XamlRoot != null)
            {
                _root.XamlRoot.Changed += (_, _) => Fit();
            }
        };

        _root.KeyDown += (_, e) =>
        {
            if (e.Key != VirtualKey.Escape)
            {
                return;
            }

            e.Handled = true;
            Dismiss();
        };

        // A sideways wheel shower is read as a swipe between pages.
        _root.AddHandler(UIElement.PointerWheelChangedEvent, new PointerEventHandler(OnWheel), true);

        _poll = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(120) };
        _poll.Tick += (_, _) => Poll();
        _anim = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(33) };
        _anim.Tick += (_, _) => Animate();
        EvronixMood.Raised += OnMood;

        UpdateSoundButton();

        UpdateChatChrome();
        UpdateSendEnabled();
        SelectPage(Page.Home);
    }

    public bool IsOpen => _isOpen;

    // The panel lends its pages to this sheet.
    public void SetPanel(CompanionPanelWindow panel)
    {
        _panel = panel;
        _panel.LentPageReclaimed += OnLentPageReclaimed;
    }

    public bool HasThread => _thread.Children.Count > 0;

    private bool IsBusy => _manager.VoiceState is CompanionVoiceState.Processing
        or CompanionVoiceState.Responding or CompanionVoiceState.Searching;

    public void ShowHome(nint windowToRestore)
    {
        _openedForConfirmation = false;
        SelectPage(Page.Home);
        Open(windowToRestore, activate: true);
    }

    public void ShowChat(nint windowToRestore)
    {
        _openedForConfirmation = false;
        SelectPage(Page.Chat);
        Open(windowToRestore, activate: true);
        FocusInput();
    }

    // Opens or closes the sheet. A toggle that comes within moments of the
    // sheet closing is the same click that closed it, so it is ignored.
    // Reopening goes back to the chat if there is one.
    public void Toggle()
    {
        if (_isOpen)
        {
            Dismiss();
            return;
        }

        // The same 300ms as the swipe gap. Clicking the Notch while the sheet is open first
        // deactivates the sheet, which closes it, and then delivers the toggle. Without this check
        // that toggle would reopen it.
        if ((DateTimeOffset.UtcNow - _closedAt).TotalMilliseconds < SwipeGapMilliseconds)
        {
            return;
        }

        if (HasThread)
        {
            ShowChat(IntPtr.Zero);
            return;
        }

        ShowHome(IntPtr.Zero);
    }

    // The tokens popover: the sheet opens with the tokens view lifted into it.
    public void ShowTokens(nint windowToRestore)
    {
        _openedForConfirmation = false;
        Open(windowToRestore, activate: true);
        ShowDestination(EvronixNotchView.Tokens);
    }

    // A file was picked up: the sheet shows it, ready to question or to
    // sum up.
    public void ShowFileReady(string fileName, nint windowToRestore)
    {
        _openedForConfirmation = false;
        ShowChip(fileName);
        _fileName.Text = "I've read " + fileName + ".";
        SelectPage(Page.File);
        Open(windowToRestore, activate: true);
    }

    // The answer that came back for a turn.
    public void ShowReply(string text)
    {
        // The typing row goes even when the reply is empty, so a blank answer still ends the wait.
        RemoveTyping();
        if (!string.IsNullOrWhiteSpace(text))
        {
            AddEvronixMessage(text.Trim());
        }

        // A reply that arrives while the sheet is down for a confirmation does not pull the chat
        // page over the card.
        if (_isOpen && !_openedForConfirmation)
        {
            SelectPage(Page.Chat);
        }

        UpdateSendEnabled();
    }

    // A run wants a tool that changes something. The sheet comes down on
    // its own and the confirmation waits under the Notch for Allow or Deny.
    public void ShowConfirmation()
    {
        if (!_isOpen)
        {
            _openedForConfirmation = true;
            // Re-selecting the current page reapplies visibility under the confirmation flag.
            // Every page then collapses and only the confirmation card and header remain.
            SelectPage(_page);
            Open(IntPtr.Zero, activate: false);
        }

        SyncConfirmation();
    }

    // A fresh start: the thread, the attachment and the input all go.
    public void HideAndClear()
    {
        _ownTurn = false;
        ClearThread();
        HideChip();
        _input.Text = "";
        // Cleared before Dismiss, so this close never moves focus to another window.
        _windowToRestore = IntPtr.Zero;
        Dismiss();
        // The poll stops after Dismiss. _ownTurn was already cleared, so nothing is left for it to
        // watch.
        _poll.Stop();
    }

    private void Open(nint windowToRestore, bool activate)
    {
        bool wasOpen = _isOpen;
        // The restore target is taken only on a fresh open, or when none is held yet. A second
        // ShowX call while open cannot overwrite the window focus should go back to with one from
        // inside the sheet.
        if (!wasOpen || _windowToRestore == IntPtr.Zero)
        {
            // Remember the window focus goes back to when the sheet closes,
            // never this one.
            if (windowToRestore != _hwnd)
            {
                _windowToRestore = windowToRestore;
            }
        }

        // Every open restarts the 300ms grace against click-away. The activation change this open
        // causes is then not taken as focus leaving.
        _shownAt = DateTimeOffset.UtcNow;
        _isOpen = true;
        AppWindow appWindow = CurrentAppWindow();

        if (!wasOpen)
        {
            _monitor = MonitorUnderCursor();
            _silhouette.Fill = SheetFill(_manager.NotchSolid);

            UpdateGreeting();
            UpdateSoundButton();
            UpdateEffortSwitch();
            _dateMinute = -1;
            UpdateDate();
            _shownViews = EvronixNotchViews.Shown();
            RefreshViewToggles();
            UpdateCarousel();
            if (_shownViews.Contains(EvronixNotchView.Music))
            {
                EnsureMusicStarted();
            }

            // Still on screen while not taking input means a collapse is
            // under way; the expand then picks up from where it got to.
            bool collapsing = !_root.IsHitTestVisible && appWindow.IsVisible;
            // Sized before it is shown, so the first frame is the page and
            // not the window sized for the previous one.
            Fit();

            // Shown before the expand starts, so the composition animation has a visible window to
            // run in. With activate false, as for a confirmation, focus stays where it was.
            appWindow.Show(activate);
            PlayExpand(!collapsing);
            // The hop begins a little after the open, so it plays while the sheet is growing
            // rather than before it is seen.
            _hopAt = _clock.Elapsed.TotalSeconds + HopDelaySeconds;
        }

        if (activate)
        {
            Activate();
            NativeMethods.ForceForeground(_hwnd);
        }

        // Fit runs again after activation, because showing the window can give XamlRoot a
        // different rasterization scale.
        Fit();
        UpdateAnimations();
        UpdateMusicTick();
        UpdateSendEnabled();
        _poll.Start();
        if (!wasOpen)
        {
            Logger.Log("Notch", activate ? "Dropdown opened" : "Dropdown opened for a confirmation");
            OpenChanged?.Invoke(true);
        }
    }

    // A solid Notch gets the same plain fill; otherwise the sheet fades
    // from nearly black at the top into a translucent body.
    private static Brush SheetFill(bool solid)
    {
        if (solid)
        {
            return new SolidColorBrush(Ink);
        }

        LinearGradientBrush brush = new LinearGradientBrush();
        brush.MappingMode = BrushMappingMode.Absolute;
        brush.StartPoint = new Point(0, 0);
        brush.EndPoint = new Point(0, 34);
        brush.GradientStops.Add(new GradientStop { Color = Color.FromArgb(250, 0, 0, 0), Offset = 0 });
        brush.GradientStops.Add(new GradientStop { Color = Color.FromArgb(228, 1, 2, 3), Offset = 0.25 });
        brush.GradientStops.Add(new GradientStop { Color = Color.FromArgb(194, 3, 4, 8), Offset = 0.55 });
        brush.GradientStops.Add(new GradientStop { Color = Color.FromArgb(194, 3, 4, 8), Offset = 1 });
        return brush;
    }

    public void Dismiss()
    {
        if (!_isOpen)
        {
            return;
        }

        _isOpen = false;
        _closedAt = DateTimeOffset.UtcNow;
        _openedForConfirmation = false;
        PlayCollapse(() => CurrentAppWindow().Hide());
        // A lent page is handed back as the sheet closes, so the panel has it again while the
        // Notch is hidden.
        if (_page == Page.Destination)
        {
            SelectPage(Page.Home);
        }

        UpdateAnimations();
        UpdateMusicTick();

        // A turn of our own is still being watched by the poll, so it keeps
        // running until that turn ends.
        if (!_ownTurn)
        {
            _poll.Stop();
        }

        // Hand focus back to the window it was taken from.
        if (_windowToRestore != IntPtr.Zero)
        {
            NativeMethods.SetForegroundWindow(_windowToRestore);
        }

        _windowToRestore = IntPtr.Zero;

        Logger.Log("Notch", "Dropdown closed");
        OpenChanged?.Invoke(false);
    }

    // Window chrome: a borderless, always-on-top tool window with no
    // switcher entry, no frame border and square corners.
    private void SetupWindow()
    {
        int extended = NativeMethods.GetWindowLong(_hwnd, NativeMethods.GWL_EXSTYLE);
        NativeMethods.SetWindowLong(_hwnd, NativeMethods.GWL_EXSTYLE, extended | NativeMethods.WS_EX_TOOLWINDOW);

        OverlayZOrder.RegisterInteractive(_hwnd);

        AppWindow appWindow = CurrentAppWindow();

        OverlappedPresenter presenter = OverlappedPresenter.Create();
        presenter.IsAlwaysOnTop = true;
        presenter.IsMaximizable = false;
        presenter.IsMinimizable = false;
        presenter.IsResizable = false;
        presenter.SetBorderAndTitleBar(false, false);
        appWindow.SetPresenter(presenter);
        appWindow.IsShownInSwitchers = false;

        // DWMWA_USE_IMMERSIVE_DARK_MODE
        int userDark = 1;
        NativeMethods.DwmSetWindowAttribute(_hwnd, NativeMethods.DWMWA_USE_IMMERSIVE_DARK_MODE, ref userDark, sizeof(int));

        // DWMWA_BORDER_COLOR: DWMWA_COLOR_NONE
        int noBorder = -2;
        NativeMethods.DwmSetWindowAttribute(_hwnd, 34, ref noBorder, sizeof(int));

        // DWMWA_WINDOW_CORNER_PREFERENCE: DWMWCP_DONOTROUND
        int corner = 1;
        NativeMethods.DwmSetWindowAttribute(_hwnd, 33, ref corner, sizeof(int));

        SystemBackdrop = new TransparentBackdrop(_hwnd);

        // Click-away: the sheet closes when another window takes focus,
        // unless it has only just opened or a confirmation is waiting.
        Activated += (_, args) =>
        {
            if (args.WindowActivationState != WindowActivationState.Deactivated || !_isOpen)
            {
                return;
            }

            // The activation that arrives as the sheet opens can read as a deactivation. Within
            // 300ms of showing it is not treated as click-away.
            if ((DateTimeOffset.UtcNow - _shownAt).TotalMilliseconds < SwipeGapMilliseconds)
            {
                return;
            }

            // The restore target is dropped before the confirmation check. Focus has already moved
            // to another window, and forcing it back would take it from the window the user just
            // chose.
            _windowToRestore = IntPtr.Zero;
            // A waiting confirmation keeps the sheet down even when focus leaves, so Allow and
            // Deny stay reachable.
            if (_manager.AgentManager.PendingConfirmationRequest is not null)
            {
                return;
            }

            Dismiss();
        };

        appWindow.Hide();
    }

    private AppWindow CurrentAppWindow() => Microsoft.UI.Windowing.AppWindow.GetFromWindowId(Win32Interop.GetWindowIdFromWindow(_hwnd));

    // The silhouette grows with the sheet and the window grows with it.
    private void Fit()
    {
        if (!_isOpen)
        {
            return;
        }

        double dipHeight = _sheet.ActualHeight;
        if (dipHeight <= 0)
        {
            // Before first layout, ActualHeight is 0. Measuring with unbounded height gives the
            // height the sheet wants, so the window can be sized before it is shown.
            _sheet.Measure(new Size(SheetWidth, double.PositiveInfinity));
            dipHeight = _sheet.DesiredSize.Height;
        }

        // A sheet that still measures 0 would give a zero-height window and clip, so nothing is
        // changed.
        if (dipHeight <= 0)
        {
            return;
        }

        // XamlRoot can be missing before the content is loaded. Window DPI over 96 gives the same
        // scale in that case (144 DPI → 1.5).
        double scale = _root.XamlRoot?.RasterizationScale ?? NativeMethods.GetDpiForWindow(_hwnd) / 96.0;
        if (scale <= 0)
        {
            scale = 1;
        }

        // The pictures are redrawn here because this is where the monitor scale is first known for
        // this opening.
        RedrawPictures(scale);

        // A change of height while the sheet is up eases through instead
        // of snapping.
        AppWindow appWindow = CurrentAppWindow();
        // A height change glides only under all of these conditions: the sheet has a previous
        // height, is not mid-expand, is on screen, is taking input (not collapsing), and
        // animations are allowed. In every other case the shape snaps straight to the new height.
        bool gliding = _silhouetteHeight > 0 && dipHeight != _silhouetteHeight
            && !_expanding && appWindow.IsVisible && _root.IsHitTestVisible && MotionAllowed();
        if (gliding)
        {
            StartHeightGlide(dipHeight);
        }
        else
        {
            StopHeightGlide();
            SetShownHeight(dipHeight);
        }

        // The window stays the height of the taller of the two, so a sheet
        // that is shrinking keeps its shape for as long as it is on screen.
        SizeWindow(Math.Max(dipHeight, _silhouetteHeight), scale);

        // An open still running chases the new size.
        RetargetExpand();
    }

    private void SetShownHeight(double dipHeight)
    {
        if (dipHeight == _silhouetteHeight)
        {
            return;
        }

        _silhouetteHeight = dipHeight;

        _silhouette.Data = Silhouette(dipHeight);
        _wash.Data = Silhouette(dipHeight);
    }

    private void SizeWindow(double dipHeight, double scale)
    {
        // Width covers the sheet plus a shoulder on each side, in device pixels. At scale 1.25
        // that is ceil(584 × 1.25) = 730.
        int width = (int)Math.Ceiling((SheetWidth + ShoulderRadius * 2) * scale);
        int height = (int)Math.Ceiling(dipHeight * scale);

        AppWindow appWindow = CurrentAppWindow();
        appWindow.ResizeClient(new SizeInt32(width, height));

        // The client can come out a pixel off at fractional scales, so it
        // is set once more to make up the difference.
        int expected = appWindow.ClientSize.Height - height;
        if (expected != 0)
        {
            appWindow.ResizeClient(new SizeInt32(width, height - expected));
        }

        NativeMethods.RECT window;
        NativeMethods.GetWindowRect(_hwnd, out window);
        // Where the client starts within the window, in device pixels, so
        // the window's own frame is not counted as sheet.
        NativeMethods.POINT clientOrigin = default;
        NativeMethods.ClientToScreen(_hwnd, ref clientOrigin);
        int inX = clientOrigin.X - window.Left;
        int inY = clientOrigin.Y - window.Top;

        int clientWidth = appWindow.ClientSize.Width;
        // The client, not the outer window, is centred on the monitor. The frame offset inX is
        // taken off, so the visible sheet sits exactly in the middle. A client wider than the
        // monitor is pinned to its left edge instead of going negative.
        int centred = (_monitor.Left + Math.Max(0, (_monitor.Width - clientWidth) / 2)) - inX;
        // Subtracting inY puts the client's top on the monitor's top edge, so the shoulders meet
        // the screen edge.
        appWindow.Move(new PointInt32(centred, _monitor.Top - inY));

        NativeMethods.GetWindowRect(_hwnd, out window);
        // The window rect is read again after the move, because the region must be in the window's
        // own coordinates for where it now is.
        ClipToClient(window, appWindow.ClientSize);
    }

    // Cuts the window to its client area, in the window's own coordinates.
    // Does nothing before ClientSize has a size.
    private void ClipToClient(NativeMethods.RECT window, SizeInt32 client)
    {
        if (client.Width <= 0 || client.Height <= 0)
        {
            return;
        }

        NativeMethods.POINT origin = default;
        if (!NativeMethods.ClientToScreen(_hwnd, ref origin))
        {
            return;
        }

        int left = origin.X - window.Left;
        int top = origin.Y - window.Top;

        nint region = NativeMethods.CreateRectRgn(left, top, left + client.Width, top + client.Height);
        if (region == IntPtr.Zero)
        {
            return;
        }

        // The system owns the region once the call succeeds; on failure it
        // is still ours to free.
        if (NativeMethods.SetWindowRgn(_hwnd, region, true) == 0)
        {
            NativeMethods.DeleteObject(region);
        }
    }

    // Shoulders curving out of the top edge, straight sides and rounded
    // bottom corners, as one continuous path.
    private static Microsoft.UI.Xaml.Media.PathGeometry Silhouette(double height)
    {
        double x = ShoulderRadius;
        double bottom = BottomRadius;
        double left = x;
        double right = x + SheetWidth;
        double width = SheetWidth + x * 2;

        Microsoft.UI.Xaml.Media.PathFigure figure = new Microsoft.UI.Xaml.Media.PathFigure { StartPoint = new Point(0, 0), IsClosed = true, IsFilled = true };
        figure.Segments.Add(Arc(left, x, x, Microsoft.UI.Xaml.Media.SweepDirection.Clockwise));
        figure.Segments.Add(new Microsoft.UI.Xaml.Media.LineSegment { Point = new Point(left, height - bottom) });
        figure.Segments.Add(Arc(left + bottom, height, bottom, Microsoft.UI.Xaml.Media.SweepDirection.Counterclockwise));
        figure.Segments.Add(new Microsoft.UI.Xaml.Media.LineSegment { Point = new Point(right - bottom, height) });
        figure.Segments.Add(Arc(right, height - bottom, bottom, Microsoft.UI.Xaml.Media.SweepDirection.Counterclockwise));
        figure.Segments.Add(new Microsoft.UI.Xaml.Media.LineSegment { Point = new Point(right, x) });
        figure.Segments.Add(Arc(width, 0, x, Microsoft.UI.Xaml.Media.SweepDirection.Clockwise));

        Microsoft.UI.Xaml.Media.PathGeometry geometry = new Microsoft.UI.Xaml.Media.PathGeometry();
        geometry.Figures.Add(figure);
        return geometry;
    }

    private static Microsoft.UI.Xaml.Media.ArcSegment Arc(double x, double y, double radius, Microsoft.UI.Xaml.Media.SweepDirection sweep)
    {
        return new Microsoft.UI.Xaml.Media.ArcSegment { Point = new Point(x, y), Size = new Size(radius, radius), SweepDirection = sweep };
    }

    private static NativeMethods.RECT MonitorUnderCursor()
    {
        NativeMethods.GetCursorPos(out NativeMethods.POINT cursor);

        nint monitor = NativeMethods.MonitorFromPoint(cursor, NativeMethods.MONITOR_DEFAULTTONEAREST);
        NativeMethods.MONITORINFOEX info = new NativeMethods.MONITORINFOEX { cbSize = (uint)System.Runtime.InteropServices.Marshal.SizeOf<NativeMethods.MONITORINFOEX>() };
        if (monitor != IntPtr.Zero && NativeMethods.GetMonitorInfo(monitor, ref info))
        {
            return info.rcMonitor;
        }

        NativeMethods.RECT workArea = default;
        NativeMethods.SystemParametersInfo(NativeMethods.SPI_GETWORKAREA, 0u, ref workArea, 0u);
        return workArea;
    }

    private Grid BuildHeader()
    {
        _title = PanelUi.Text("", 13, 0xFFF8F8F8, FontWeights.SemiBold);
        _title.VerticalAlignment = VerticalAlignment.Center;

        // The day and time beside the title, kept current by the poll
        // while the sheet is up.
        _date = PanelUi.Text("", 12, 0xBFF8F8F8, FontWeights.Medium);
        _date.VerticalAlignment = VerticalAlignment.Center;

        _newChat = GlossyCircle(PanelUi.CircleButton(LucideGlyph.Plus, 24, 11, 0x0FFFFFFF, LucideWeight.Semibold, 1.12));
        ToolTipService.SetToolTip(_newChat, "New chat");
        _newChat.Click += (_, _) => NewChat();

        PanelButton menu = GlossyCircle(PanelUi.CircleButton(LucideGlyph.Settings, 24, 11, 0x0FFFFFFF, LucideWeight.Semibold, 1.12));
        ToolTipService.SetToolTip(menu, "Choose your views");
        menu.Click += (_, _) =>
        {
            _openedForConfirmation = false;
            SelectPage(Page.Views);
        };

        Grid row = PanelUi.Columns(6, "auto", "*", "auto", "*", "auto", "auto");
        row.Height = 24;
        PanelUi.Add(row, PanelUi.At(_title, 0), PanelUi.At(_date, 2), PanelUi.At(_newChat, 4), PanelUi.At(menu, 5));
        return row;
    }

    private void UpdateDate()
    {
        DateTime now = DateTime.Now;
        // The key is the minute of the day. 14:07 gives 847, so the text is rebuilt at most once a
        // minute. Resetting it to −1 on open forces a rebuild.
        int minute = now.Hour * 60 + now.Minute;
        if (minute == _dateMinute)
        {
            return;
        }

        _dateMinute = minute;
        System.Globalization.CultureInfo culture = System.Globalization.CultureInfo.CurrentCulture;
        _date.Text = now.ToString("ddd d MMM", culture) + " " + now.ToString("t", culture);
    }

    private void OpenAllSettings()
    {
        _openedForConfirmation = false;
        ReturnLentPage();

        FrameworkElement? view = null;
        try
        {
            // The panel gets two callbacks: one to go back to the views picker, and Dismiss to
            // close the sheet.
            view = _panel?.LendSettings(() => SelectPage(Page.Views), Dismiss);
        }
        catch (Exception ex)
        {
            Logger.Log("Notch", "Settings not lent: " + ex.Message);
        }

        if (view is null)
        {
            return;
        }

        double scale = _root.XamlRoot?.RasterizationScale ?? 1;
        if (scale <= 0)
        {
            scale = 1;
        }

        // More room than a single view, but never more than the monitor
        // under the cursor leaves on screen.
        view.Height = Math.Min(TallDestinationHeight,
            Math.Max(240, _monitor.Height / scale - 140));
        view.VerticalAlignment = VerticalAlignment.Top;
        try
        {
            _destinationHost.Child = view;
            _lent = view;
            _showingSettings = true;
        }
        catch (Exception ex)
        {
            // A rejected page goes straight back to the panel.
            Logger.Log("Notch", "Settings not shown: " + ex.Message);
            _destinationHost.Child = null;
            _panel?.ReturnPage(view);
            return;
        }

        SelectPage(Page.Destination);
    }

    // The views menu: one toggle per view, then effort, sound and a way
    // to all settings.
    private Grid BuildViews()
    {
        _viewsGrid = new Grid { ColumnSpacing = 6, RowSpacing = 4 };
        _viewsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        _viewsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        RefreshViewToggles();

        _effortMedium = EffortSegment("Medium");
        _effortHigh = EffortSegment("High");
        PanelButton effort = new PanelButton
        {
            Content = PanelUi.HStack(0, _effortMedium, _effortHigh),
            Background = EvronixRetroFinish.ChipFill(false),
            BorderBrush = EvronixRetroFinish.ChipRim(),
            BorderThickness = new Thickness(0.75),
            Capsule = true,
            Padding = new Thickness(2),
            VerticalAlignment = VerticalAlignment.Center
        };
        _effortButton = effort;
        ToolTipService.SetToolTip(_effortButton, "Effort — takes effect on the next message");
        _effortButton.Click += (_, _) =>
        {
            // Toggled between the two, like the sound button.
            DravezoSettings.SaveAgentEffort(DravezoSettings.LoadAgentEffort() == "high" ? "medium" : "high");
            UpdateEffortSwitch();
        };
        UpdateEffortSwitch();

        _soundButton = GlossyCircle(PanelUi.CircleButton(LucideGlyph.Volume2, 24, 11, 0x0FFFFFFF, LucideWeight.Semibold, 1.12));
        // This relies on CircleButton's content being a Grid with the icon at index 1.
        // GlossyCircle relies on the disc being at index 0.
        _soundIcon = (LucideIcon)((Grid)_soundButton.Content).Children[1];
        _soundButton.Click += (_, _) =>
        {
            DravezoSettings.SaveSoundsMuted(!DravezoSettings.LoadSoundsMuted());
            UpdateSoundButton();
        };

        PanelButton all = new PanelButton
        {
            Content = PanelUi.Text("All settings", 12, 0xFFF8F8F8, FontWeights.SemiBold),
            Background = EvronixRetroFinish.ChipFill(false),
            BorderBrush = EvronixRetroFinish.ChipRim(),
            BorderThickness = new Thickness(0.75),
            Capsule = true,
            Padding = new Thickness(12, 5, 12, 5),
            VerticalAlignment = VerticalAlignment.Center,
            Hover = PanelHover.Control,
            HoverScale = 1.03
        };
        all.Click += (_, _) => OpenAllSettings();

        Grid push = PanelUi.Columns(6, "auto", "auto", "*", "auto");
        PanelUi.Add(push, PanelUi.At(_effortButton, 0), PanelUi.At(_soundButton, 1), PanelUi.At(all, 3));

        Grid form = PanelUi.Rows("auto", "auto");
        form.RowSpacing = 12;
        form.Margin = new Thickness(0, 12, 0, 0);
        PanelUi.Add(form, PanelUi.Row(_viewsGrid, 0), PanelUi.Row(push, 1));
        return form;
    }

    private void RefreshViewToggles()
    {
        _viewsGrid.Children.Clear();
        _viewsGrid.RowDefinitions.Clear();

        int cell = 0;
        foreach (EvronixNotchView view in EvronixNotchViews.All)
        {
            if (!EvronixNotchViews.IsAvailable(view))
            {
                continue;
            }

            // Two toggles per row: a new row starts at every even cell. Example: five views fill
            // rows 0, 0, 1, 1, 2.
            if (cell % 2 == 0)
            {
                _viewsGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            }

            PanelButton toggle = ViewToggle(view, _shownViews.Contains(view));
            Grid.SetRow(toggle, cell / 2);
            Grid.SetColumn(toggle, cell % 2);
            _viewsGrid.Children.Add(toggle);
            cell++;
        }
    }

    private PanelButton ViewToggle(EvronixNotchView view, bool shown)
    {
        uint ink = shown ? 0xFFF8F8F8 : 0x85F8F8F8;

        // A fixed column width keeps every title starting on the same line
        // whatever glyph the view has.
        LucideIcon mark = PanelUi.Icon(EvronixNotchViews.Glyph(view), 11, ink, LucideWeight.Semibold, false);
        Grid markCell = new Grid { Width = 16 };
        markCell.Children.Add(mark);

        Grid content = PanelUi.Columns(8, "auto", "*", "auto");
        PanelUi.Add(content,
            PanelUi.At(markCell, 0),
            PanelUi.At(PanelUi.Text(EvronixNotchViews.Title(view), 12.5, ink, FontWeights.Medium), 1));
        if (shown)
        {
            PanelUi.Add(content, PanelUi.At(
                PanelUi.Icon(LucideGlyph.Check, 10, 0xFF3B82F6, LucideWeight.Bold, false), 2));
        }

        bool forced = EvronixNotchViews.IsAlwaysShown(view);
        PanelButton toggle = new PanelButton
        {
            Content = content,
            Height = 28,
            Padding = new Thickness(8, 0, 8, 0),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Hover = forced ? PanelHover.None : PanelHover.Lift,
            HoverScale = 1,
            PlateRadius = 8
        };
        // A view that is always shown has a disabled toggle, so it cannot be taken out of the
        // list.
        toggle.IsEnabled = !forced;
        toggle.Click += (_, _) =>
        {
            // The captured shown state is the one the toggle was built with. Every click rebuilds
            // the toggles, so the next click sees the new state.
            EvronixNotchViews.SetShown(view, !shown);
            _shownViews = EvronixNotchViews.Shown();
            RefreshViewToggles();
            UpdateCarousel();
            // Turning Music on starts the media watch at once, so the page has a track before it
            // is first visited.
            if (view == EvronixNotchView.Music && !shown)
            {
                EnsureMusicStarted();
            }
        };

        return toggle;
    }

    // Arrows either side of a row of dots, one per shown view.
    private Grid BuildCarousel()
    {
        PanelButton left = CarouselArrow(LucideGlyph.ChevronLeft);
        left.Click += (_, _) => MoveCarousel(-1);

        PanelButton right = CarouselArrow(LucideGlyph.ChevronRight);
        right.Click += (_, _) => MoveCarousel(1);

        _dots = new StackPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 5 };
        _dots.HorizontalAlignment = HorizontalAlignment.Center;
        _dots.VerticalAlignment = VerticalAlignment.Center;

        Grid row = PanelUi.Columns(0, "auto", "*", "auto");
        row.Margin = new Thickness(0, 0, 0, 8);
        PanelUi.Add(row, PanelUi.At(left, 0), PanelUi.At(_dots, 1), PanelUi.At(right, 2));
        return row;
    }

    private static PanelButton CarouselArrow(LucideGlyph glyph)
    {
        PanelButton button = PanelUi.CircleButton(glyph, 22, 10, 0x00FFFFFF, LucideWeight.Bold, 1);
        Grid holder = (Grid)button.Content;
        Ellipse disc = (Ellipse)holder.Children[0];
        LucideIcon icon = (LucideIcon)holder.Children[1];
        icon.Foreground = PanelUi.B(0x6BFFFFFF);
        button.HoverChanged += hovered =>
        {
            disc.Fill = PanelUi.B(hovered ? 0x1AFFFFFFu : 0x00FFFFFFu);
            icon.Foreground = PanelUi.B(hovered ? 0xF7FFFFFFu : 0x6BFFFFFFu);
        };
        return button;
    }

    // Which of the shown views the carousel is on.
    private int? CurrentViewIndex()
    {
        EvronixNotchView? view = _page switch
        {
            Page.Home => EvronixNotchView.Home,
            Page.Chat => EvronixNotchView.Chat,
            Page.Music => EvronixNotchView.Music,
            // A view lent into the sheet; the settings page is not one.
            Page.Destination when !_showingSettings => _destination,
            _ => null
        };

        if (view is null)
        {
            return null;
        }

        int at = _shownViews.IndexOf(view.Value);
        // A page whose view has been hidden from the list gives no index, so no dot is lit.
        return at < 0 ? null : at;
    }

    private void UpdateCarousel()
    {
        _dots.Children.Clear();
        int? current = CurrentViewIndex();
        for (int i = 0; i < _shownViews.Count; i++)
        {
            // Copied per dot, so each one takes the page of its own position.
            EvronixNotchView view = _shownViews[i];
            bool active = i == current;

            // The bright, wide dot says where the carousel is.
            Border dot = new Border
            {
                Width = active ? 16 : 5,
                Height = 5,
                CornerRadius = new CornerRadius(2.5),
                Background = PanelUi.B(active ? 0xF2FFFFFFu : 0x4DFFFFFFu),
                VerticalAlignment = VerticalAlignment.Center
            };

            Grid hit = new Grid { Height = 16 };
            hit.Children.Add(dot);

            PanelButton button = new PanelButton { Content = hit };
            button.Click += (_, _) => GoToView(view);
            _dots.Children.Add(button);
        }
    }

    private void MoveCarousel(int step)
    {
        int count = _shownViews.Count;
        if (count == 0)
        {
            return;
        }

        int at = CurrentViewIndex() ?? 0;
        // Adding count before the modulo keeps the index non-negative. With 4 views at index 0, a
        // step of −1 gives (0 − 1 + 4) % 4 = 3, the last view. A page that is not in the shown
        // list counts as index 0.
        GoToView(_shownViews[(at + step + count) % count]);
    }

    // Home, Chat and Music are the sheet's own pages; everything else is
    // lent by the panel.
    private void GoToView(EvronixNotchView view)
    {
        _openedForConfirmation = false;
        switch (view)
        {
            case EvronixNotchView.Home:
                SelectPage(Page.Home);
                break;
            case EvronixNotchView.Chat:
                SelectPage(Page.Chat);
                FocusInput();
                break;
            case EvronixNotchView.Music:
                SelectPage(Page.Music);
                break;
            default:
                ShowDestination(view);
                break;
        }
    }

    // A two-finger swipe left or right moves one page per wheel shower.
    private void OnWheel(object sender, PointerRoutedEventArgs e)
    {
        if (!_isOpen || _openedForConfirmation)
        {
            return;
        }

        DateTimeOffset now = DateTimeOffset.UtcNow;
        // A gap longer than 300ms between wheel events starts a fresh shower. The running totals
        // and the one-step latch reset.
        if ((now - _lastWheelAt).TotalMilliseconds > SwipeGapMilliseconds)
        {
            _swipeX = 0;
            _swipeY = 0;
            _swipeStepped = false;
        }

        _lastWheelAt = now;

        var point = e.GetCurrentPoint(_root).Properties;
        if (point.IsHorizontalMouseWheel)
        {
            _swipeX += point.MouseWheelDelta;
        }
        else
        {
            _swipeY += point.MouseWheelDelta;
        }

        // A step needs sideways travel of at least 120, and more than 1.4 times the vertical
        // travel. Example: X 150 with Y 100 does not step, since 150 ≤ 140 fails only once Y is
        // under about 107. Only one step is taken per shower, until a pause longer than 300ms
        // starts a new one.
        if (_swipeStepped || Math.Abs(_swipeX) <= Math.Abs(_swipeY) * 1.4 || Math.Abs(_swipeX) < SwipeThreshold)
        {
            return;
        }

        _swipeStepped = true;
        // Marked handled only when it steps, so ordinary vertical wheeling still reaches scrolling
        // content such as the thread.
        e.Handled = true;
        MoveCarousel(_swipeX > 0 ? 1 : -1);
    }

    private void ShowDestination(EvronixNotchView view)
    {
        // Asking again for the view already lent is a no-op. Returning and re-lending it would
        // reparent the same page for nothing.
        if (_page == Page.Destination && _destination == view && _lent != null && !_showingSettings)
        {
            return;
        }

        // The previous lent page must go back before another is asked for, since a page can only
        // have one parent.
        ReturnLentPage();
        _destination = view;

        // Lifted out of the panel and into this sheet. If the panel has no
        // such page to lend, the sheet offers to open settings instead.
        FrameworkElement? page = null;
        try
        {
            // A lent page's back action goes to Home. Its close action dismisses the sheet.
            page = _panel?.LendPage(view, () => GoToView(EvronixNotchView.Home), Dismiss);
        }
        catch (Exception ex)
        {
            Logger.Log("Notch", "Panel page not lent: " + ex.Message);
        }

        if (page != null)
        {
            double scale = _root.XamlRoot?.RasterizationScale ?? 1;
            if (scale <= 0)
            {
                scale = 1;
            }

            // This caps the height to the monitor under the cursor, less 140 for the top of the
            // sheet, and never below 240. Example: a 1080-pixel monitor at scale 1.5 leaves 720 −
            // 140 = 580. The tokens view then gets min(520, 580) = 520 and any other view min(440,
            // 580) = 440.
            double available = Math.Max(240, _monitor.Height / scale - 140);
            page.Height = Math.Min(view == EvronixNotchView.Tokens ? TallDestinationHeight : DestinationHeight, available);
            page.VerticalAlignment = VerticalAlignment.Top;
            try
            {
                _destinationHost.Child = page;
                _lent = page;
            }
            catch (Exception ex)
            {
                // Same as OpenAllSettings: a rejected page goes back to the
                // panel, as if none had been lent at all.
                Logger.Log("Notch", "Panel page not shown: " + ex.Message);
                _destinationHost.Child = null;
                _panel?.ReturnPage(page);
                page = null;
            }
        }

        // With nothing lent, the host still gets a page, so the destination never shows empty.
        if (page == null)
        {
            _destinationHost.Child = OpenInPanel();
        }

        SelectPage(Page.Destination);
    }

    private Grid OpenInPanel()
    {
        PanelButton button = CardPill("Open settings", false);
        button.HorizontalAlignment = HorizontalAlignment.Center;
        button.Click += (_, _) => OpenAllSettings();

        Grid grid = new Grid { Padding = new Thickness(0, 40, 0, 30) };
        grid.Children.Add(button);
        return grid;
    }

    // Hands a lent page back to the panel once the Notch is done with it.
    private void ReturnLentPage()
    {
        if (_lent is null)
        {
            return;
        }

        FrameworkElement page = _lent;
        _lent = null;
        _showingSettings = false;
        _destinationHost.Child = null;
        _panel?.ReturnPage(page);
    }

    // The panel is taking its page back. If the sheet was showing it, the
    // sheet closes, or goes home if it was already closed.
    private void OnLentPageReclaimed()
    {
        // Read before the hand-back, which is what decides whether the sheet has to react at all.
        bool showingLent = _page == Page.Destination;
        ReturnLentPage();

        if (!showingLent)
        {
            return;
        }

        if (_isOpen)
        {
            _windowToRestore = IntPtr.Zero;
            Dismiss();
        }
        else
        {
            SelectPage(Page.Home);
        }
    }

    // Every page's wash, in the colour of what it shows.
    private void UpdateTint()
    {
        Color rgb = _page switch
        {
            Page.Home or Page.File => EvronixNotchViews.HomeTint,
            Page.Chat => EvronixNotchViews.Tint(EvronixNotchView.Chat),
            Page.Music => _artTint ?? EvronixNotchViews.MusicTint,
            Page.Views => EvronixNotchViews.NeutralTint,
            _ when _showingSettings => EvronixNotchViews.NeutralTint,
            _ => EvronixNotchViews.Tint(_destination)
        };

        LinearGradientBrush gradient = new LinearGradientBrush
        {
            StartPoint = new Point(0.5, 0.25),
            EndPoint = new Point(0.5, 1)
        };
        gradient.GradientStops.Add(new GradientStop { Color = Color.FromArgb(0, rgb.R, rgb.G, rgb.B), Offset = 0 });
        gradient.GradientStops.Add(new GradientStop { Color = Color.FromArgb(158, rgb.R, rgb.G, rgb.B), Offset = 1 });
        _wash.Fill = gradient;
    }

    // A pill per half, so the pair reads as one switch.
    private static Border EffortSegment(string label)
    {
        return PanelUi.RoundEnds(new Border { Child = PanelUi.Text(label, 11, 0x85F8F8F8, FontWeights.SemiBold), Padding = new Thickness(8, 3, 8, 3) });
    }

    private void UpdateEffortSwitch()
    {
        bool high = DravezoSettings.LoadAgentEffort() == "high";
        // Exactly one segment is lit: Medium when the saved effort is anything but "high".
        foreach ((Border segment, bool on) in new[] { (_effortMedium, !high), (_effortHigh, high) })
        {
            segment.Background = PanelUi.B(on ? 0x1AFFFFFFu : 0x00FFFFFFu);
            TextBlock text = (TextBlock)segment.Child;
            text.Foreground = PanelUi.B(on ? 0xFFF8F8F8u : 0x85F8F8F8u);
        }
    }

    // The glossy chip finish on a circle button's disc, so the sheet's own
    // buttons match the rest of the app.
    private static PanelButton GlossyCircle(PanelButton button)
    {
        PanelUi.Glossy((Ellipse)((Grid)button.Content).Children[0]);
        return button;
    }

    private void SelectPage(Page page)
    {
        // Leaving the destination for any other page always hands the lent page back.
        if (page != Page.Destination)
        {
            ReturnLentPage();
        }
        _page = page;

        // A hidden page collapses, so the sheet shrinks to fit whatever is
        // left.
        bool go = !_openedForConfirmation;
        _filePage.Visibility = Shown(go && page == Page.File);
        _homePage.Visibility = Shown(go && page == Page.Home);
        _chatPage.Visibility = Shown(go && page == Page.Chat);
        _musicPage.Visibility = Shown(go && page == Page.Music);
        _viewsPage.Visibility = Shown(go && page == Page.Views);
        _destinationHost.Visibility = Shown(go && page == Page.Destination);
        // A lent page carries its own heading, so the header hides only there. During a
        // confirmation it stays as the card's title row.
        _header.Visibility = Shown(!go || page != Page.Destination);
        _carouselBar.Visibility = Shown(go);
        _title.Text = page switch
        {
            Page.Home => "Home",
            Page.Chat => "Chat",
            Page.File => "Your file",
            Page.Music => "Music",
            Page.Views => "Views",
            _ => ""
        };

        _newChat.Visibility = Shown(page == Page.Chat);
        if (page == Page.Music)
        {
            EnsureMusicStarted();
        }

        UpdateCarousel();
        UpdateTint();
        UpdateAnimations();
        UpdateMusicTick();
    }

    private static Microsoft.UI.Xaml.Visibility Shown(bool shown) => shown ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;

    private void UpdateSoundButton()
    {
        bool muted = DravezoSettings.LoadSoundsMuted();
        _soundIcon.Glyph = muted ? LucideGlyph.VolumeX : LucideGlyph.Volume2;
        ToolTipService.SetToolTip(_soundButton, muted ? "Turn sounds on" : "Mute sounds");
    }

    // A fresh chat. The conversation history is only cleared when no turn
    // is running.
    private void NewChat()
    {
        _openedForConfirmation = false;
        ClearThread();
        // Clearing history mid-turn could pull the conversation from under a running reply, so
        // only the visible thread goes then.
        if (_manager.VoiceState == CompanionVoiceState.Idle)
        {
            _manager.ClearConversationHistory();
        }

        RemoveChip();
        _input.Text = "";
        SelectPage(Page.Chat);
        FocusInput();
    }

    // The file page: the happy Evronix, the file's name and the ways on
    // from it.
    private Grid BuildFileReady()
    {
        _fileName = PanelUi.Text("", 15, 0xFFF8F8F8, FontWeights.Bold);

        TextBlock prompt = PanelUi.Wrap(PanelUi.Text("Ask me anything about it, or I can sum it up.", 13, CardSubtext), 2);

        PanelButton ask = CardPill("Ask about it", true);
        ask.Click += (_, _) =>
        {
            SelectPage(Page.Chat);
            FocusInput();
        };

        PanelButton summaryButton = CardPill("Sum it up", false);
        summaryButton.Click += (_, _) =>
        {
            SelectPage(Page.Chat);
            // The summary is sent through the normal path. It is refused the same way when a turn
            // is already busy, and the text then stays in the box.
            _input.Text = SummaryRequest;
            Send();
            FocusInput();
        };

        StackPanel ways = PanelUi.HStack(8, ask, summaryButton);
        ways.Margin = new Thickness(0, 12, 0, 0);

        Viewbox evronix = new Viewbox { Width = CardEvronixWidth, Child = BuildHappyEvronix() };

        Grid content = new Grid { Margin = new Thickness(0, 12, 0, 0) };
        content.Children.Add(EvronixRow(evronix, PanelUi.VStack(2, _fileName, prompt, ways)));

        return content;
    }

    // The picture standing on its shadow; the words beside it.
    private static Grid EvronixRow(Viewbox evronix, FrameworkElement words)
    {
        Ellipse shadow = new Ellipse
        {
            Width = 50,
            Height = 7,
            Fill = new SolidColorBrush(Color.FromArgb(0x50, 0, 0, 0)),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Bottom
        };

        evronix.VerticalAlignment = VerticalAlignment.Bottom;
        evronix.Margin = new Thickness(0, 0, 0, 2);

        Grid stage = new Grid { VerticalAlignment = VerticalAlignment.Center };
        stage.Children.Add(shadow);
        stage.Children.Add(evronix);

        words.VerticalAlignment = VerticalAlignment.Center;
        Grid row = PanelUi.Columns(16, "auto", "*");
        row.Margin = new Thickness(6, 6, 6, 6);
        PanelUi.Add(row, PanelUi.At(stage, 0), PanelUi.At(words, 1));
        return row;
    }

    private static PanelButton CardPill(string label, bool primary = false)
    {
        PanelButton button = new PanelButton
        {
            // A blue gel face for the call to action, with the label
            // pressed into the glass.
            Content = primary ? PressedText(label, 13) : PanelUi.Text(label, 13, 0xFFF8F8F8, FontWeights.SemiBold),
            Background = primary ? EvronixRetroFinish.GelFill(0xFF3B82F6) : EvronixRetroFinish.ChipFill(false),
            BorderBrush = primary ? EvronixRetroFinish.GelRim() : EvronixRetroFinish.ChipRim(),
            BorderThickness = new Thickness(0.75),
            Capsule = true,
            Padding = new Thickness(16, 8, 16, 8),
            HorizontalAlignment = HorizontalAlignment.Left,
            Hover = PanelHover.Control,
            HoverScale = 1.03
        };
        return button;
    }

    // The label drawn twice — a dark copy a pixel high under a white one —
    // reads as pressed into a gel's glass rather than printed on it.
    private static Grid PressedText(string label, double size)
    {
        TextBlock shadow = PanelUi.Text(label, size, 0x59000000, FontWeights.SemiBold);
        shadow.Translation = new System.Numerics.Vector3(0, -1, 0);

        TextBlock highlight = PanelUi.Text(label, size, 0xFFFFFFFF, FontWeights.SemiBold);

        Grid grid = new Grid { HorizontalAlignment = HorizontalAlignment.Center };
        grid.Children.Add(shadow);
        grid.Children.Add(highlight);
        return grid;
    }

    // The home page: the live Evronix, a greeting and a way into the chat.
    private Grid BuildHome()
    {
        _greeting = PanelUi.Text("", 15, 0xFFF8F8F8, FontWeights.Bold);

        TextBlock hint = PanelUi.Wrap(PanelUi.Text("Type a question, drop a file on me, or just talk to me.", 13, CardSubtext), 2);

        PanelButton start = CardPill("Start a chat", false);
        start.Margin = new Thickness(0, 12, 0, 0);
        start.Click += (_, _) =>
        {
            _openedForConfirmation = false;
            SelectPage(Page.Chat);
            FocusInput();
        };

        _motion = new CompositeTransform();
        _homeEvronix = new Viewbox { Width = CardEvronixWidth, Child = BuildLiveEvronix(), RenderTransform = _motion };

        Grid content = new Grid { Margin = new Thickness(0, 12, 0, 0) };
        content.Children.Add(EvronixRow(_homeEvronix, PanelUi.VStack(2, _greeting, hint, start)));
        return content;
    }

    // A greeting for the time of day.
    private void UpdateGreeting()
    {
        int hour = DateTime.Now.Hour;
        _greeting.Text = hour switch
        {
            >= 5 and < 12 => "Morning! What are we doing today?",
            >= 12 and < 18 => "Afternoon. What can I help with?",
            >= 18 and < 23 => "Evening. Need a hand with something?",
            _ => "Up late? I'm here if you need me."
        };
    }

    // The picture of the home page, drawn without eyes so the blink, wink
    // and glance can be drawn over it; the wink and its flat smile are
    // strokes that are shown only while winking.
    private Canvas BuildLiveEvronix()
    {
        Canvas canvas = CardCanvas(new EvronixLook { Eyes = EvronixEyes.None });
        SolidColorBrush ink = new SolidColorBrush(EyeInk);

        for (int i = 0; i < 2; i++)
        {
            _eyes[i] = Place(new Ellipse { Width = EyeW, Height = EyeH, Fill = ink }, EyeCentres[i] - EyeW / 2, EyeY - EyeH / 2);
            canvas.Children.Add(_eyes[i]);
        }

        // The wink: a closed, upturned arc over the right eye.
        double roofX = EyeCentres[1];
        _winkArc = InkCurve(new Point(roofX - 8.5, 53), new Point(roofX - 4, 44.5), new Point(roofX + 4, 44.5), new Point(roofX + 8.5, 53), 3.7);

        _smile = InkCurve(new Point(55.5, 60), new Point(57.3, 63), new Point(60.7, 63), new Point(62.5, 60), 2.6);
        _winkArc.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
        _smile.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
        canvas.Children.Add(_winkArc);
        canvas.Children.Add(_smile);

        return canvas;
    }

    // The same face with the happy reaction drawn on, for the file page.
    private Canvas BuildHappyEvronix() => CardCanvas(new EvronixLook { Eyes = EvronixEyes.Happy, Smile = true, Blush = 0.8f, Sparkles = true, Time = 1 });

    // A 22px Evronix beside the chat's replies and typing row, drawn at its
    // real size so it stays sharp.
    private Viewbox MiniEvronix()
    {
        // All mini pictures share one bitmap. RedrawPictures swaps it for every registered image
        // at once.
        Canvas canvas = EvronixCanvas(_miniPicture ??= MiniPicture(), out Image image);
        _miniPictures.Add(image);

        return new Viewbox
        {
            Width = MiniEvronixWidth,
            Child = canvas,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 1, 0, 0)
        };
    }

    private WriteableBitmap MiniPicture()
    {
        EvronixLook look = new EvronixLook { Halo = false };
        return EvronixPicture(in look, PixelsPerUnit(MiniEvronixWidth));
    }

    private Canvas CardCanvas(EvronixLook look)
    {
        // Remembered with its look, so RedrawPictures can redraw it at a
        // new scale.
        Image image;
        Canvas canvas = EvronixCanvas(EvronixPicture(in look, PixelsPerUnit(CardEvronixWidth)), out image);
        _cardPictures.Add((image, look));
        return canvas;
    }

    // Pixels per unit of the 118-unit Evronix shown this wide, at this
    // window's scale.
    private float PixelsPerUnit(double width) => (float)(width / EvronixArt.StageWidth * _pictureScale);

    // Redraws the pictures when the monitor's scale no longer matches them.
    private void RedrawPictures(double scale)
    {
        // This compares against the scale last drawn at, so opening on the same monitor costs
        // nothing.
        if (scale == _pictureScale)
        {
            return;
        }

        _pictureScale = scale;
        foreach ((Image image, EvronixLook look) in _cardPictures)
        {
            image.Source = EvronixPicture(in look, PixelsPerUnit(CardEvronixWidth));
        }

        _miniPicture = MiniPicture();
        foreach (Image mini in _miniPictures)
        {
            mini.Source = _miniPicture;
        }
    }

    // The 118x108-unit Evronix stage with the picture behind it, its 20-unit
    // margin hanging outside the stage on every side.
    private static Canvas EvronixCanvas(ImageSource picture, out Image image)
    {
        Canvas canvas = new Canvas
        {
            Width = EvronixArt.StageWidth,
            Height = EvronixArt.StageHeight,
            IsHitTestVisible = false
        };

        image = new Image
        {
            Source = picture,
            Width = 158,
            Height = 148,
            Stretch = Microsoft.UI.Xaml.Media.Stretch.Fill
        };
        // The bitmap is 158×148, which is 118×108 plus the 20-unit PictureMargin on each side.
        // Placing it at −20 lines the body up with the stage.
        canvas.Children.Add(Place(image, -20, -20));
        return canvas;
    }

    // Renders the look into a bitmap the sheet can show, at the given
    // pixels per unit.
    internal static WriteableBitmap EvronixPicture(in EvronixLook look, float scale)
    {
        using var flat = EvronixArt.Render(in look, scale, PictureMargin);
        System.Drawing.Imaging.BitmapData data = flat.LockBits(
            new System.Drawing.Rectangle(0, 0, flat.Width, flat.Height),
            System.Drawing.Imaging.ImageLockMode.ReadOnly,
            System.Drawing.Imaging.PixelFormat.Format32bppPArgb);

        // This copies whole rows including the stride. For 32-bit pixels the stride equals width ×
        // 4, which is what the bitmap's buffer expects.
        var bytes = new byte[data.Stride * data.Height];
        System.Runtime.InteropServices.Marshal.Copy(data.Scan0, bytes, 0, bytes.Length);
        flat.UnlockBits(data);

        var bitmap = new WriteableBitmap(flat.Width, flat.Height);
        using (var stream = bitmap.PixelBuffer.AsStream())
        {
            stream.Write(bytes, 0, bytes.Length);
        }

        // Pixels written straight into the buffer show only after Invalidate.
        bitmap.Invalidate();
        return bitmap;
    }

    // A round-capped ink stroke along one cubic curve, in picture units.
    private static Path InkCurve(Point from, Point control1, Point control2, Point to, double width)
    {
        PathFigure figure = new PathFigure { StartPoint = from };
        figure.Segments.Add(new BezierSegment { Point1 = control1, Point2 = control2, Point3 = to });

        PathGeometry geometry = new PathGeometry();
        geometry.Figures.Add(figure);

        Path stroke = new Path
        {
            Data = geometry,
            Stroke = new SolidColorBrush(EyeInk),
            StrokeThickness = width,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round
        };
        return stroke;
    }

    private static T Place<T>(T element, double left, double top) where T : UIElement
    {
        Canvas.SetLeft(element, left);
        Canvas.SetTop(element, top);
        return element;
    }

    // The home page's idle life, played while it is what is on screen.
    private void UpdateAnimations()
    {
        // The idle loop runs only while the home page is really visible. A confirmation-only
        // opening collapses it, so no frames are spent there.
        bool want = _isOpen && _homePage.Visibility == Microsoft.UI.Xaml.Visibility.Visible;
        if (want == _animating)
        {
            return;
        }

        _animating = want;
        if (want)
        {
            _anim.Start();
        }
        else
        {
            _anim.Stop();
        }
    }

    // Every value below is a function of time, so the frame rate the timer
    // manages does not matter: a slow breath and bob, a hop with a wink
    // shortly after opening, blinks every few seconds and eyes that follow
    // the cursor.
    private void Animate()
    {
        double t = _clock.Elapsed.TotalSeconds;
        double scale = _homeEvronix.ActualWidth / EvronixArt.StageWidth;

        // Breathing has a 2.7s period. Width gives up 1.4% as height gains 2.8%, so the body
        // squashes instead of just growing.
        double sine = Math.Sin(2 * Math.PI * t / 2.7);
        double scaleX = 1 - 0.014 * sine;
        double scaleY = 1 + 0.028 * sine;
        double lift = 0;

        // Phase runs 0 to 1 over the 0.7s hop, starting at _hopAt. Before the first open _hopAt is
        // −∞, so phase is +∞ and no hop plays.
        float phase = (float)((t - _hopAt) / HopSeconds);
        bool hopping = phase > 0 && phase < 1;
        if (hopping)
        {
            (float up, float squashX, float squashY) = EvronixArt.Hop(phase);
            lift = up;
            scaleX *= squashX;
            scaleY *= squashY;
        }

        _motion.CenterX = _homeEvronix.ActualWidth / 2;
        // The scale pivot sits 84 units down the 118×108 stage, scaled to the shown size, so the
        // breath and the squash pull toward that point.
        _motion.CenterY = 84 * scale;
        _motion.ScaleX = scaleX;
        _motion.ScaleY = scaleY;
        // The bob has its own 3.2s period, so it drifts in and out of step with the breath. The
        // hop's lift is in picture units and is scaled to the shown width.
        _motion.TranslateY = 2 * Math.Sin(t * 2 * Math.PI / 3.2) - lift * scale;

        // The wink, held through the middle of the hop.
        bool wink = hopping && phase > 0.25 && phase < 0.9;
        Microsoft.UI.Xaml.Visibility closed = wink ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
        _winkArc.Visibility = closed;
        _smile.Visibility = closed;

        // A blink of 0.18s, every two and a half to five and a half seconds.
        double open = 1;
        if (t >= _nextBlinkAt)
        {
            // This is how far into the 0.18s blink we are. Openness follows |1 − 2h|, so it falls
            // to the 0.08 floor at h = 0.5 and reopens by h = 1.
            double held = (t - _nextBlinkAt) / 0.18;
            if (held >= 1)
            {
                // The next blink is scheduled 2.5 to 5.5 seconds after this one ends.
                _nextBlinkAt = t + 2.5 + _random.NextDouble() * 3;
            }
            else
            {
                open = Math.Max(0.08, Math.Abs(1 - 2 * held));
            }
        }

        // The glance: the eyes turn toward the cursor, measured in physical
        // pixels so the reach is the same at any display scale.
        if (NativeMethods.GetCursorPos(out NativeMethods.POINT cursor))
        {
            double rasterScale = _root.XamlRoot?.RasterizationScale ?? 1.0;
            NativeMethods.POINT origin = default;
            NativeMethods.ClientToScreen(_hwnd, ref origin);
            var point = _homeEvronix.TransformToVisual(_root)
                .TransformPoint(new Point(_homeEvronix.ActualWidth / 2, _homeEvronix.ActualHeight / 2));

            double anchorX = origin.X + point.X * rasterScale;
            double anchorY = origin.Y + point.Y * rasterScale;
            // Full reach is 400 physical pixels sideways and 300 up or down, clamped. Example: a
            // cursor 200 pixels right at scale 1 turns the eyes 0.5 × 7 = 3.5 units. At scale 2
            // the same eye turn takes 400 pixels.
            double reachX = Math.Clamp((cursor.X - anchorX) / (400 * rasterScale), -1, 1) * 7;
            double reachY = Math.Clamp((cursor.Y - anchorY) / (300 * rasterScale), -1, 1) * 5;

            // Eased rather than followed, so the eyes lag a beat behind a
            // quick flick.
            _gazeX += (reachX - _gazeX) * 0.2;
            _gazeY += (reachY - _gazeY) * 0.2;
        }

        // No blink while winking.
        if (wink)
        {
            open = 1;
        }

        // Eyes never get thinner than 2.6 units, so a closed eye still shows as a line rather than
        // vanishing.
        double shut = Math.Max(EyeH * open, 2.6);
        for (int i = 0; i < 2; i++)
        {
            // During the wink the right eye is hidden and the arc is drawn in its place.
            bool hidden = wink && i == 1;
            _eyes[i].Visibility = hidden ? Microsoft.UI.Xaml.Visibility.Collapsed : Microsoft.UI.Xaml.Visibility.Visible;
            _eyes[i].Height = shut;
            Canvas.SetLeft(_eyes[i], EyeCentres[i] - EyeW / 2 + _gazeX);
            Canvas.SetTop(_eyes[i], EyeY - shut / 2 + _gazeY);
        }
    }

    // The chat page: the empty state or the thread, then the message box
    // with its attachment chip.
    private Grid BuildChat()
    {
        _thread = new StackPanel { Spacing = 10, Padding = new Thickness(0, 2, 8, 2) };
        _threadScroll = PanelUi.Scroll(_thread);
        _threadScroll.MaxHeight = 320;

        StackPanel empty = PanelUi.EmptyState(LucideGlyph.MessageCircle, "Nothing here yet", "Ask me something and I'll answer right here.");
        empty.Padding = new Thickness(40, 14, 40, 14);
        _emptyChat = empty;

        _chipName = PanelUi.Text("", 12, 0xFFF8F8F8);
        _chipName.MaxWidth = 300;

        PanelButton remove = PanelUi.CircleButton(LucideGlyph.X, 16, 8, 0x1AFFFFFF, LucideWeight.Semibold, 1.1);
        ToolTipService.SetToolTip(remove, "Remove file");
        remove.Click += (_, _) =>
        {
            RemoveChip();
            FocusInput();
        };

        _chip = new Border
        {
            Child = PanelUi.HStack(6, PanelUi.Icon(LucideGlyph.FileText, 11, 0xBFF8F8F8, LucideWeight.Regular, false), _chipName, remove),
            Background = PanelUi.B(0x14FFFFFF),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(8, 4, 5, 4),
            HorizontalAlignment = HorizontalAlignment.Left,
            Visibility = Microsoft.UI.Xaml.Visibility.Collapsed
        };

        _input = new TextBox
        {
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MaxHeight = 120
        };
        PanelUi.StripChrome(_input, EmptyPlaceholder);
        AutomationProperties.SetName(_input, "Message Evronix");
        ScrollViewer.SetVerticalScrollBarVisibility(_input, ScrollBarVisibility.Auto);
        _input.PreviewKeyDown += OnInputKeyDown;
        _input.TextChanged += (_, _) => UpdateSendEnabled();

        _send = BuildSendButton();
        _send.Click += (_, _) => Send();

        Grid bottom = PanelUi.Columns(8, "*", "auto");
        PanelUi.Add(bottom, PanelUi.At(_input, 0), PanelUi.At(_send, 1));

        Border bubble = PanelUi.Card(PanelUi.VStack(8, _chip, bottom), 0x0FFFFFFF, 0x14FFFFFF, 14, new Thickness(12, 9, 9, 9));
        // The panel's own entry-field finish and rim.
        bubble.Background = EvronixRetroFinish.FieldFill();
        bubble.BorderBrush = EvronixRetroFinish.FieldRim();
        bubble.BorderThickness = new Thickness(1);
        bubble.Margin = new Thickness(0, 10, 0, 0);

        Grid chat = PanelUi.Rows("auto", "auto", "auto");
        chat.Margin = new Thickness(0, ShoulderRadius, 0, 0);
        PanelUi.Add(chat, PanelUi.Row(_emptyChat, 0), PanelUi.Row(_threadScroll, 1), PanelUi.Row(bubble, 2));

        return chat;
    }

    // The same glossy blue gel the panel sends with.
    private static PanelButton BuildSendButton()
    {
        Ellipse disc = new Ellipse { Width = 28, Height = 28, Fill = EvronixRetroFinish.GelFill(0xFF3B82F6), Stroke = EvronixRetroFinish.GelRim(), StrokeThickness = 0.75 };

        Grid behindDisc = new Grid { Width = 28, Height = 28, IsHitTestVisible = false };

        Grid face = new Grid { Width = 28, Height = 28 };
        face.Children.Add(behindDisc);
        face.Children.Add(disc);
        face.Children.Add(PanelUi.Icon(LucideGlyph.ArrowUp, 13, 0xFFFFFFFF, LucideWeight.Semibold, false));

        // The glow sits behind the disc only, so the arrow stays crisp.
        PanelUi.Glow(behindDisc, disc, PanelUi.C(0xFF3B82F6), 0.45, 10, 2);

        PanelButton send = new PanelButton { Content = face, Width = 28, Height = 28, Hover = PanelHover.Control, HoverScale = 1.08, VerticalAlignment = VerticalAlignment.Bottom };
        ToolTipService.SetToolTip(send, "Send");
        return send;
    }

    private void FocusInput()
    {
        // Focus is not taken while closed, because that could activate a hidden window.
        if (!_isOpen)
        {
            return;
        }

        _input.Focus(FocusState.Programmatic);
        // The caret goes to the end, so text already in the box, such as the summary request, is
        // continued and not overwritten.
        _input.SelectionStart = _input.Text.Length;
    }

    private void OnInputKeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key == VirtualKey.Escape)
        {
            e.Handled = true;
            Dismiss();
            return;
        }

        if (e.Key != VirtualKey.Enter)
        {
            return;
        }

        // Enter sends; Shift+Enter is a new line. 160 and 161 are the left
        // and right Shift keys.
        if (NativeMethods.IsKeyDown(160) || NativeMethods.IsKeyDown(161))
        {
            return;
        }

        e.Handled = true;
        Send();
    }

    private void UpdateSendEnabled()
    {
        bool can = _input.Text.Trim().Length > 0 && !IsBusy;
        // Both properties already match, so writing them would do nothing. The poll calls this
        // often.
        if (_send.IsEnabled == can && _send.Opacity == (can ? 1 : 0.35))
        {
            return;
        }

        _send.IsEnabled = can;
        _send.Opacity = can ? 1 : 0.35;
    }

    private void Send()
    {
        string text = _input.Text.Trim();
        // Sending is refused while busy. Enter, the button and the summary pill all pass through
        // here.
        if (text.Length == 0 || IsBusy)
        {
            return;
        }

        _openedForConfirmation = false;

        // The name of the attached file is shown with the message.
        string? file = _chip.Visibility == Microsoft.UI.Xaml.Visibility.Visible ? _chipName.Text : null;
        _input.Text = "";
        HideChip();
        AddUserMessage(text, file);

        // The turn's state is set before the request goes out, so a poll that runs during the call
        // sees a turn that has started.
        _ownTurn = true;
        _sawBusy = false;
        _idleSince = null;
        _sentAt = DateTimeOffset.UtcNow;
        ShowTyping();
        _poll.Start();
        _manager.SendTypedRequest(text, true);

        // A turn that is already busy here need not wait for the poll to
        // see it.
        if (IsBusy)
        {
            _sawBusy = true;
        }

        UpdateSendEnabled();
    }

    private void ShowChip(string fileName)
    {
        _chipName.Text = fileName;
        _chip.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
        UpdatePlaceholder();
    }

    private void HideChip()
    {
        _chip.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
        _chipName.Text = "";
        UpdatePlaceholder();
    }

    // Dropping the attachment without a message; only when there is one
    // to drop.
    private void RemoveChip()
    {
        if (_chip.Visibility != Microsoft.UI.Xaml.Visibility.Visible)
        {
            return;
        }

        HideChip();
        AttachmentRemoved?.Invoke();
    }

    private void UpdatePlaceholder()
    {
        // The attachment wins over the thread. With neither, the first-message prompt shows.
        _input.PlaceholderText = _chip.Visibility == Microsoft.UI.Xaml.Visibility.Visible ? FilePlaceholder : HasThread ? ContinuePlaceholder : EmptyPlaceholder;
    }

    private void UpdateChatChrome()
    {
        bool empty = !HasThread;
        _emptyChat.Visibility = empty ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
        _threadScroll.Visibility = empty ? Microsoft.UI.Xaml.Visibility.Collapsed : Microsoft.UI.Xaml.Visibility.Visible;
        UpdatePlaceholder();
    }

    private void ClearThread()
    {
        RemoveTyping();
        _thread.Children.Clear();
        // The images being removed go out of the redraw list with them, so they are not redrawn or
        // kept alive.
        _miniPictures.Clear();
        UpdateChatChrome();
    }

    private void AppendToThread(FrameworkElement element)
    {
        // The typing row stays last, under whatever lands above it.
        if (_typingRow != null && element != _typingRow && _thread.Children.Contains(_typingRow))
        {
            _thread.Children.Insert(_thread.Children.IndexOf(_typingRow), element);
        }
        else
        {
            _thread.Children.Add(element);
        }

        UpdateChatChrome();

        // Scrolled to the latest once the new line has been measured, which
        // is why this is queued rather than done at once.
        DispatcherQueue.TryEnqueue(Microsoft.UI.Dispatching.DispatcherQueuePriority.Low, () => _threadScroll.ChangeView(null, _threadScroll.ScrollableHeight, null, true));
    }

    // A line of the thread's text, selectable so it can be copied.
    private static TextBlock MessageText(string text)
    {
        TextBlock message = PanelUi.Wrap(PanelUi.Text(text, 13, 0xFFF8F8F8), 0);
        message.TextWrapping = TextWrapping.Wrap;
        message.LineHeight = 19;
        message.IsTextSelectionEnabled = true;
        message.SelectionHighlightColor = PanelUi.B(0xFF2563EB);
        return message;
    }

    private void AddUserMessage(string text, string? fileName)
    {
        StackPanel stack = new StackPanel
        {
            Spacing = 6,
            HorizontalAlignment = HorizontalAlignment.Right,
            MaxWidth = 340
        };

        if (fileName is not null)
        {
            TextBlock name = PanelUi.Text(fileName, 12, 0xBFF8F8F8);
            name.MaxWidth = 280;
            Border chip = new Border
            {
                Child = PanelUi.HStack(6, PanelUi.Icon(LucideGlyph.FileText, 11, 0xBFF8F8F8, LucideWeight.Regular, false), name),
                Background = PanelUi.B(0x0FFFFFFF),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(8, 4, 8, 4),
                HorizontalAlignment = HorizontalAlignment.Right
            };
            stack.Children.Add(chip);
        }

        TextBlock message = MessageText(text);

        Border bubble = new Border
        {
            Child = message,
            Background = PanelUi.B(0x1AFFFFFF),
            CornerRadius = new CornerRadius(14, 14, 4, 14),
            Padding = new Thickness(12, 8, 12, 8),
            HorizontalAlignment = HorizontalAlignment.Right
        };
        stack.Children.Add(bubble);

        AppendToThread(stack);
    }

    // Evronix's lines get the mini Evronix beside them.
    private void AddEvronixMessage(string text)
    {
        Grid row = PanelUi.Columns(8, "auto", "*");
        PanelUi.Add(row, PanelUi.At(MiniEvronix(), 0), PanelUi.At(MessageText(text), 1));

        AppendToThread(row);
    }

    // A short warning in the thread, such as a turn that failed.
    private void AddNote(string text)
    {
        LucideIcon mark = PanelUi.Icon(LucideGlyph.TriangleAlert, 11, 0xFFFFB224, LucideWeight.Regular, true);
        mark.VerticalAlignment = VerticalAlignment.Top;
        mark.Margin = new Thickness(0, 2, 0, 0);

        Grid note = PanelUi.Columns(6, "auto", "*");
        note.Margin = new Thickness(30, 0, 0, 0);
        PanelUi.Add(note, PanelUi.At(mark, 0), PanelUi.At(PanelUi.Wrap(PanelUi.Text(text, 12, 0x85F8F8F8), 0), 1));

        AppendToThread(note);
    }

    private void ShowTyping()
    {
        RemoveTyping();

        StackPanel dots = new StackPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 4, VerticalAlignment = VerticalAlignment.Center };
        Storyboard board = new Storyboard();

        for (int i = 0; i < 3; i++)
        {
            Ellipse dot = new Ellipse { Width = 6, Height = 6, Fill = PanelUi.B(0xBFF8F8F8), Opacity = 0.25 };
            dots.Children.Add(dot);

            DoubleAnimation dim = new DoubleAnimation
            {
                From = 0.25,
                To = 1.0,
                Duration = new Duration(TimeSpan.FromMilliseconds(450)),
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever,
                BeginTime = TimeSpan.FromMilliseconds(i * 150)
            };
            Storyboard.SetTarget(dim, dot);
            Storyboard.SetTargetProperty(dim, "Opacity");
            board.Children.Add(dim);
        }

        // The dots sit in a light bubble beside the mini Evronix, where a
        // reply will appear.
        Border bubble = new Border
        {
            Child = dots,
            Background = PanelUi.B(0x0FFFFFFF),
            CornerRadius = new CornerRadius(ShoulderRadius),
            Padding = new Thickness(10, 8, 10, 8),
            HorizontalAlignment = HorizontalAlignment.Left
        };

        Grid row = PanelUi.Columns(8, "auto", "*");
        PanelUi.Add(row, PanelUi.At(MiniEvronix(), 0), PanelUi.At(bubble, 1));

        _typingRow = row;
        _typingBoard = board;
        AppendToThread(row);
        board.Begin();
    }

    private void RemoveTyping()
    {
        _typingBoard?.Stop();
        _typingBoard = null;

        if (_typingRow is null)
        {
            return;
        }

        _thread.Children.Remove(_typingRow);
        _typingRow = null;
        UpdateChatChrome();
    }

    // Mirrors the pending confirmation of the running agent, if any.
    private void SyncConfirmation()
    {
        AgentConfirmationRequest? request = _manager.AgentManager.PendingConfirmationRequest;
        // This compares by reference. The same request object is seen on every poll, and
        // rebuilding its card would reset the 400ms arm each time.
        if (ReferenceEquals(request, _shownRequest))
        {
            return;
        }

        _shownRequest = request;
        if (request is null)
        {
            _confirmHost.Child = null;
            _confirmHost.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;

            // The answer was given; a sheet that opened only for it closes.
            if (_openedForConfirmation && _isOpen)
            {
                _windowToRestore = IntPtr.Zero;
                Dismiss();
            }

            return;
        }

        // The card heading comes from the most recent step still waiting. With no such step, it
        // reads as a command.
        AgentStep? step = _manager.AgentManager.AgentSteps.LastOrDefault(s => s.Status == AgentStepStatus.AwaitingConfirmation);
        bool fileChange = step?.ToolName == "write_file";
        _confirmHost.Child = BuildConfirmCard(request, fileChange);
        _confirmHost.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
    }

    private Border BuildConfirmCard(AgentConfirmationRequest request, bool fileChange)
    {
        LucideIcon warning = PanelUi.Icon(LucideGlyph.TriangleAlert, 11, 0xFFFF9F0A, LucideWeight.Regular, true);

        StackPanel header = PanelUi.HStack(6, warning, PanelUi.Text(fileChange ? "Confirm file change" : "Confirm command", 12, 0xFFFF9F0A, FontWeights.SemiBold));

        TextBlock description = PanelUi.Wrap(PanelUi.Text(request.CommandDescription, 12, 0xBFF8F8F8), 0);

        Border preview = new Border
        {
            Child = PanelUi.Wrap(PanelUi.Mono(PanelUi.Text(request.CommandText, 11, 0xFFF8F8F8)), 4),
            Padding = new Thickness(8),
            CornerRadius = new CornerRadius(8),
            Background = PanelUi.B(0x0FFFFFFF)
        };

        PanelButton deny = ConfirmButton("Deny", false);
        deny.Click += (_, _) => _manager.AgentManager.ApproveConfirmation(false);

        PanelButton allow = ConfirmButton("Allow", true);
        allow.Click += (_, _) => _manager.AgentManager.ApproveConfirmation(true);

        // Not armed when the card first shows, so an Enter or Space still
        // down from whatever opened it cannot press Allow.
        allow.IsEnabled = false;
        allow.Opacity = 0.5;
        DispatcherTimer arm = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
        arm.Tick += (_, _) =>
        {
            arm.Stop();
            allow.IsEnabled = true;
            allow.Opacity = 1;
        };
        arm.Start();

        Grid row = PanelUi.Columns(8, "*", "*");
        PanelUi.Add(row, PanelUi.At(deny, 0), PanelUi.At(allow, 1));

        return PanelUi.Card(PanelUi.VStack(10, header, description, preview, row), 0x0AFFFFFF, 0x0FFFFFFF, 14, new Thickness(14));
    }

    private static PanelButton ConfirmButton(string label, bool gel)
    {
        FrameworkElement face = gel ? PressedText(label, 13) : PanelUi.Text(label, 13, 0xFFF8F8F8, FontWeights.SemiBold);
        face.HorizontalAlignment = HorizontalAlignment.Center;

        PanelButton button = new PanelButton
        {
            Content = face,
            Background = gel ? EvronixRetroFinish.GelFill(0xFFFF9F0A) : EvronixRetroFinish.ChipFill(false),
            BorderBrush = gel ? EvronixRetroFinish.GelRim() : EvronixRetroFinish.ChipRim(),
            BorderThickness = new Thickness(0.75),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(0, 8, 0, 8),
            Hover = PanelHover.None,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        return button;
    }

    // Watches a turn of our own until it has been busy and then idle for
    // 600ms, or never went busy within three seconds. A sheet open for no
    // turn of its own closes when the assistant gets busy elsewhere.
    private void Poll()
    {
        if (_isOpen)
        {
            UpdateDate();
        }

        SyncConfirmation();

        bool busy = IsBusy;

        if (_ownTurn)
        {
            DateTimeOffset now = DateTimeOffset.UtcNow;
            if (busy)
            {
                _sawBusy = true;
                _idleSince = null;
            }
            else if (_sawBusy)
            {
                // Idle is timed from the first idle poll after being busy. Any busy poll clears
                // it, so a short gap between tool runs does not end the turn.
                _idleSince ??= now;
                if ((now - _idleSince.Value).TotalMilliseconds >= 600)
                {
                    EndOwnTurn();
                }
            }
            else if ((now - _sentAt).TotalSeconds >= 3)
            {
                EndOwnTurn();
            }
        }
        else if (_isOpen && busy
            && !_openedForConfirmation
            && _manager.AgentManager.PendingConfirmationRequest is null)
        {
            Dismiss();
        }

        UpdateSendEnabled();

        // The poll stops itself only once nothing is left for it to do: the sheet is closed and no
        // turn of ours is running.
        if (!_isOpen && !_ownTurn)
        {
            _poll.Stop();
        }
    }

    private void EndOwnTurn()
    {
        _ownTurn = false;
        RemoveTyping();
        UpdateSendEnabled();
    }

    // A failed turn or one that ran out of tokens is noted in the thread
    // in place of the typing row.
    private void OnMood(EvronixMoodKind kind, string title)
    {
        // Handled on the window's dispatcher, so the thread is changed only there. A mood for a
        // turn that is not ours, or that has already ended, is ignored.
        DispatcherQueue.TryEnqueue(() =>
        {
            if (!_ownTurn || _typingRow is null)
            {
                return;
            }

            if (kind == EvronixMoodKind.Error)
            {
                RemoveTyping();
                AddNote(string.IsNullOrWhiteSpace(title) ? "That didn't work. Try again?" : title);
            }
            else if (kind == EvronixMoodKind.OutOfTokens)
            {
                RemoveTyping();
                AddNote("You're out of tokens. Open Evronix's Plan page to get more.");
            }
        });
    }

    private bool EnsureMotion()
    {
        if (_compositor != null)
        {
            return true;
        }

        try
        {
            _rootVisual = ElementCompositionPreview.GetElementVisual(_root);
            _sheetVisual = ElementCompositionPreview.GetElementVisual(_sheet);
            _compositor = _rootVisual.Compositor;
            _clipShape = _compositor.CreateRoundedRectangleGeometry();
            _clip = _compositor.CreateGeometricClip(_clipShape);
            return true;
        }
        catch (Exception ex)
        {
            // Once the compositor is set, later calls skip this setup. A failure leaves it unset,
            // so every later call tries again.
            Logger.Log("Notch", "Sheet motion unavailable: " + ex.GetType().Name);
            return false;
        }
    }

    private static bool MotionAllowed()
    {
        try
        {
            // UISettings can throw where it is not available. Motion is then allowed by default.
            return UiSettings.AnimationsEnabled;
        }
        catch
        {
            return true;
        }
    }

    private System.Numerics.Vector2 FullSize()
    {
        // Height is at least 38, the island's height. A sheet that has not been measured yet still
        // gives the clip something to shrink into or grow from.
        return new System.Numerics.Vector2((float)(SheetWidth + ShoulderRadius * 2), (float)Math.Max(_silhouetteHeight, IslandStartHeight));
    }

    // The sheet grows out of the island's shape, its content fading in a
    // moment after.
    private void PlayExpand(bool fromIsland)
    {
        _root.IsHitTestVisible = true;
        // Every expand or collapse bumps this count, and each batch remembers the count it started
        // under. A completion arriving after a newer motion has begun sees a different number and
        // does nothing. Without that check, a collapse that finishes late could hide a window that
        // has just been reopened.
        _motionGeneration++;
        _motionBatch = null;
        if (!EnsureMotion() || !MotionAllowed())
        {
            // With no compositor or with animations turned off, the sheet simply appears.
            // EndMotion still runs, so no clip or opacity left over from a previous motion remains
            // behind.
            EndMotion();
            return;
        }

        System.Numerics.Vector2 full = FullSize();
        // A fresh open starts the clip at the island. An open that interrupts a collapse keeps the
        // clip where the collapse left it, and so grows from there. With no clip at all there is
        // nothing to continue, so it starts from the island too.
        if (fromIsland || _rootVisual!.Clip == null)
        {
            _clipShape!.Size = new System.Numerics.Vector2(IslandStartWidth, IslandStartHeight);
            // This centres the island horizontally in the full width. At the full 584-unit width
            // (560 + 2×12), the offset is (584 − 180) / 2 = 202.
            _clipShape.Offset = new System.Numerics.Vector2((full.X - IslandStartWidth) / 2, 0);
            _clipShape.CornerRadius = new System.Numerics.Vector2(IslandCorner, IslandCorner);
            _sheetVisual!.Opacity = 0;
        }

        _rootVisual!.Clip = _clip;
        _expanding = true;

        CompositionScopedBatch batch = _compositor!.CreateScopedBatch(CompositionBatchTypes.Animation);
        AnimateClipTo(full, (float)BottomRadius, ExpandDuration, _compositor.CreateCubicBezierEasingFunction(new System.Numerics.Vector2(0.2f, 1), new System.Numerics.Vector2(0.3f, 1)));

        ScalarKeyFrameAnimation fade = _compositor.CreateScalarKeyFrameAnimation();
        // Starting from "this.StartingValue" lets an interrupted animation carry on from wherever
        // it stands, with no jump.
        fade.InsertExpressionKeyFrame(0, "this.StartingValue");
        fade.InsertKeyFrame(1, 1, _compositor.CreateCubicBezierEasingFunction(new System.Numerics.Vector2(0.3f, 0), new System.Numerics.Vector2(0.2f, 1)));
        fade.DelayTime = TimeSpan.FromMilliseconds(90);
        // The fade holds its starting value through the 90ms delay. A sheet just set to opacity 0
        // therefore stays hidden until the clip has begun to grow, instead of flashing at its old
        // opacity first.
        fade.DelayBehavior = AnimationDelayBehavior.SetInitialValueBeforeDelay;
        fade.Duration = TimeSpan.FromMilliseconds(220);
        _sheetVisual!.StartAnimation("Opacity", fade);
        batch.End();

        int generation = _motionGeneration;
        _motionBatch = batch;
        batch.Completed += (_, _) => DispatcherQueue.TryEnqueue(() =>
        {
            // Only the latest motion may tidy up, and only while the sheet is still meant to be
            // open. A stale or overtaken expand leaves the clip alone for whatever replaced it.
            if (generation != _motionGeneration || !_isOpen)
            {
                return;
            }

            EndMotion();
        });
    }

    // An open still running is aimed at the new full size.
    private void RetargetExpand()
    {
        if (!_expanding || _compositor == null)
        {
            return;
        }

        // Retargeting restarts the clip animations from their present values toward the new size,
        // over a shorter 220ms. The batch of the running expand is left as it is.
        AnimateClipTo(FullSize(), (float)BottomRadius, TimeSpan.FromMilliseconds(220), _compositor.CreateCubicBezierEasingFunction(new System.Numerics.Vector2(0.2f, 1), new System.Numerics.Vector2(0.3f, 1)));
    }

    // The sheet shrinks back into the island's shape and fades, then the
    // window is hidden.
    private void PlayCollapse(Action hide)
    {
        // Turning off hit testing here does two things. It stops clicks on a sheet that is going
        // away, and it marks a collapse in progress for Open, which reads "not hit-testable but
        // still visible" as "collapsing".
        _root.IsHitTestVisible = false;
        _expanding = false;
        _motionGeneration++;
        if (!EnsureMotion() || !MotionAllowed())
        {
            // Likewise, without motion the window hides at once. The order matters: it hides
            // first, then restores the visuals.
            hide();
            EndMotion();
            return;
        }

        System.Numerics.Vector2 full = FullSize();
        // With no clip in place, the sheet is showing at full size, for example after an expand
        // finished and EndMotion removed the clip. So the clip is first set to the full rounded
        // shape, and the shrink then starts from what is on screen.
        if (_rootVisual!.Clip == null)
        {
            _clipShape!.Size = full;
            _clipShape.Offset = System.Numerics.Vector2.Zero;
            _clipShape.CornerRadius = new System.Numerics.Vector2((float)BottomRadius, (float)BottomRadius);
            _rootVisual.Clip = _clip;
        }

        CompositionScopedBatch batch = _compositor!.CreateScopedBatch(CompositionBatchTypes.Animation);
        CubicBezierEasingFunction easing = _compositor.CreateCubicBezierEasingFunction(new System.Numerics.Vector2(0.4f, 0), new System.Numerics.Vector2(0.8f, 0.2f));
        // The collapse aims the offset back at the same centred spot, so the sheet shrinks into
        // the middle of the top edge rather than its left corner.
        AnimateClipTo(new System.Numerics.Vector2(IslandStartWidth, IslandStartHeight), IslandCorner, CollapseDuration, easing, new System.Numerics.Vector2((full.X - IslandStartWidth) / 2, 0));

        ScalarKeyFrameAnimation fade = _compositor.CreateScalarKeyFrameAnimation();
        fade.InsertExpressionKeyFrame(0, "this.StartingValue");
        fade.InsertKeyFrame(1, 0, easing);
        fade.Duration = TimeSpan.FromMilliseconds(120);
        _sheetVisual!.StartAnimation("Opacity", fade);
        batch.End();

        int generation = _motionGeneration;
        _motionBatch = batch;
        batch.Completed += (_, _) => DispatcherQueue.TryEnqueue(() =>
        {
            // A reopen during the collapse bumps the generation and sets _isOpen again, so this
            // completion must not hide the window that is coming back.
            if (generation != _motionGeneration || _isOpen)
            {
                return;
            }

            hide();
            EndMotion();
        });
    }

    private void AnimateClipTo(System.Numerics.Vector2 size, float corner, TimeSpan duration, CompositionEasingFunction easing, System.Numerics.Vector2? offset = null)
    {
        Compositor compositor = _compositor!;

        Vector2KeyFrameAnimation sizeAnimation = compositor.CreateVector2KeyFrameAnimation();
        sizeAnimation.InsertExpressionKeyFrame(0, "this.StartingValue");
        sizeAnimation.InsertKeyFrame(1, size, easing);
        sizeAnimation.Duration = duration;

        Vector2KeyFrameAnimation offsetAnimation = compositor.CreateVector2KeyFrameAnimation();
        offsetAnimation.InsertExpressionKeyFrame(0, "this.StartingValue");
        offsetAnimation.InsertKeyFrame(1, offset ?? System.Numerics.Vector2.Zero, easing);
        offsetAnimation.Duration = duration;

        Vector2KeyFrameAnimation cornerAnimation = compositor.CreateVector2KeyFrameAnimation();
        cornerAnimation.InsertExpressionKeyFrame(0, "this.StartingValue");
        cornerAnimation.InsertKeyFrame(1, new System.Numerics.Vector2(corner, corner), easing);
        cornerAnimation.Duration = duration;

        _clipShape!.StartAnimation("Size", sizeAnimation);
        _clipShape.StartAnimation("Offset", offsetAnimation);
        _clipShape.StartAnimation("CornerRadius", cornerAnimation);
    }

    // Eases the shown height toward a new one, frame by frame.
    private void StartHeightGlide(double to)
    {
        // A second request for the same target leaves the running glide alone. A new target
        // restarts the easing from the height shown now, without adding a second Rendering
        // handler.
        if (_gliding && to == _glideTo)
        {
            return;
        }

        _glideFrom = _silhouetteHeight;
        _glideTo = to;
        _glideStartedAt = _clock.Elapsed.TotalSeconds;
        if (_gliding)
        {
            return;
        }

        _gliding = true;
        Microsoft.UI.Xaml.Media.CompositionTarget.Rendering += OnGlideFrame;
        // The content is cut at the current height before the first frame. Otherwise a growing
        // page would show below the shape until the glide caught up.
        CutSheetAt(_silhouetteHeight);
    }

    private void OnGlideFrame(object? sender, object e)
    {
        double progress = Math.Clamp((_clock.Elapsed.TotalSeconds - _glideStartedAt) / GlideSeconds, 0, 1);
        // This is a quartic ease-out. Halfway through the 0.3s (progress 0.5), the height has
        // already covered 1 − 0.5⁴ = 0.9375 of the distance.
        double eased = 1 - Math.Pow(1 - progress, 4);
        SetShownHeight(_glideFrom + (_glideTo - _glideFrom) * eased);
        CutSheetAt(_silhouetteHeight);
        // A glide also stops early when the sheet closes, so no per-frame handler stays hooked
        // while the sheet is hidden.
        if (progress < 1 && _isOpen)
        {
            return;
        }

        SetShownHeight(_glideTo);
        StopHeightGlide();
        // Once the glide has landed, Fit runs again. It resizes the window down to the final
        // height, which was held at the larger value during the glide.
        Fit();
    }

    private void StopHeightGlide()
    {
        if (!_gliding)
        {
            return;
        }

        _gliding = false;
        Microsoft.UI.Xaml.Media.CompositionTarget.Rendering -= OnGlideFrame;
        // Dropping the clip lets the content lay out at full height again once the shape has
        // settled.
        _sheet.Clip = null;
    }

    // The sheet's content is cut at the shape's current height, so nothing
    // shows below it while it glides.
    private void CutSheetAt(double height)
    {
        _sheet.Clip = new RectangleGeometry { Rect = new Rect(-ShoulderRadius, 0, SheetWidth + ShoulderRadius * 2, Math.Max(0, height)) };
    }

    private void EndMotion()
    {
        _expanding = false;
        _motionBatch = null;
        if (_rootVisual == null)
        {
            return;
        }

        _clipShape?.StopAnimation("Size");
        _clipShape?.StopAnimation("Offset");
        _clipShape?.StopAnimation("CornerRadius");
        _sheetVisual?.StopAnimation("Opacity");
        // With the clip removed and opacity forced back to 1, a finished or skipped motion leaves
        // the sheet fully drawn. This is the state every later motion checks against.
        _rootVisual.Clip = null;
        if (_sheetVisual != null)
        {
            _sheetVisual.Opacity = 1;
        }
    }

    // The music page: the cover, what is playing, its progress and the
    // transport, read from and driven through Windows' media session.
    private Grid BuildMusic()
    {
        Border placeholder = new Border { Background = PanelUi.B(0xFFFFFFFF, 0.08), CornerRadius = new CornerRadius(ShoulderRadius) };
        _coverBrush = new ImageBrush { Stretch = Microsoft.UI.Xaml.Media.Stretch.UniformToFill };

        Grid cover = new Grid { Width = 96, Height = 96, VerticalAlignment = VerticalAlignment.Center };
        cover.Children.Add(placeholder);
        cover.Children.Add(new Border { Background = _coverBrush, CornerRadius = new CornerRadius(ShoulderRadius) });

        _musicTitle = PanelUi.Text("", 15, 0xFFF8F8F8, FontWeights.Bold);
        _musicTitle.HorizontalAlignment = HorizontalAlignment.Left;
        _musicArtist = PanelUi.Text("", 12.5, CardSubtext);
        _musicArtist.HorizontalAlignment = HorizontalAlignment.Left;

        _elapsed = ClockText();
        _remaining = ClockText();
        _barFill = new Border { Background = PanelUi.B(0xFFFFFFFF, 0.9), CornerRadius = new CornerRadius(2), HorizontalAlignment = HorizontalAlignment.Left, Width = 0 };
        _bar = new Grid { Height = 4, VerticalAlignment = VerticalAlignment.Center };
        _bar.Children.Add(new Border { Background = PanelUi.B(0xFFFFFFFF, 0.2), CornerRadius = new CornerRadius(2) });
        _bar.Children.Add(_barFill);
        // The bar's width is only known after layout, so the fill is drawn again whenever it
        // changes.
        _bar.SizeChanged += (_, _) => DrawProgress();

        _progressRow = PanelUi.Columns(8, "auto", "*", "auto");
        _progressRow.Margin = new Thickness(0, 5, 0, 0);
        PanelUi.Add(_progressRow, PanelUi.At(_elapsed, 0), PanelUi.At(_bar, 1), PanelUi.At(_remaining, 2));

        _musicPlayIcon = PanelUi.Icon(LucideGlyph.Play, 17, 0xFFF8F8F8, LucideWeight.Semibold, true);
        _musicPlay = MusicButton(_musicPlayIcon, "Play", () => _music?.TogglePlayPause());

        StackPanel transport = PanelUi.HStack(22,
            MusicButton(PanelUi.Icon(LucideGlyph.SkipBack, 13, 0xFFF8F8F8, LucideWeight.Semibold, true), "Previous", () => _music?.SkipPrevious()),
            _musicPlay,
            MusicButton(PanelUi.Icon(LucideGlyph.SkipForward, 13, 0xFFF8F8F8, LucideWeight.Semibold, true), "Next", () => _music?.SkipNext()));
        transport.HorizontalAlignment = HorizontalAlignment.Center;
        transport.Margin = new Thickness(0, 3, 0, 0);

        StackPanel details = PanelUi.VStack(4, _musicTitle, _musicArtist, _progressRow, transport);
        details.VerticalAlignment = VerticalAlignment.Center;

        _player = PanelUi.Columns(16, "96", "*");
        PanelUi.Add(_player, PanelUi.At(cover, 0), PanelUi.At(details, 1));

        _nothingPlaying = PanelUi.EmptyState(LucideGlyph.Music, "Nothing playing", "Play something in Spotify and it shows up here.");

        Grid page = new Grid { Height = MusicPageHeight, Margin = new Thickness(0, ShoulderRadius, 0, 0) };
        page.Children.Add(_player);
        page.Children.Add(_nothingPlaying);

        _musicTick = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _musicTick.Tick += (_, _) => TickMusic();

        // Starting from no track, so the page opens on "Nothing playing" with the progress row
        // hidden.
        ShowTrack(null);
        return page;
    }

    private static TextBlock ClockText()
    {
        TextBlock text = PanelUi.Text("0:00", 11, 0xBFF8F8F8, FontWeights.Medium);
        Microsoft.UI.Xaml.Documents.Typography.SetNumeralAlignment(text, FontNumeralAlignment.Tabular);
        return text;
    }

    private static PanelButton MusicButton(LucideIcon icon, string tip, Action act)
    {
        PanelButton button = new PanelButton { Content = icon, Width = 28, Height = 28, Hover = PanelHover.Control, VerticalAlignment = VerticalAlignment.Center };
        if (icon.Foreground is SolidColorBrush brush)
        {
            button.HoverBrushes.Add(brush);
        }

        button.Click += (_, _) => act();
        ToolTipService.SetToolTip(button, tip);
        return button;
    }

    private void EnsureMusicStarted()
    {
        if (_music != null)
        {
            return;
        }

        _music = new NowPlayingMonitor(DispatcherQueue);
        _music.Changed += ShowTrack;
        _music.StartAsync();
    }

    private void ShowTrack(NowPlayingMonitor.Track? track)
    {
        _track = track;
        _player.Visibility = track != null ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
        _nothingPlaying.Visibility = track == null ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
        if (track == null)
        {
            // With no track the key is cleared, so the next track's cover always loads, even if it
            // has the same key as before.
            _coverKey = null;
            _coverBrush.ImageSource = null;
            _duration = 0;
            DrawProgress();
            return;
        }

        _musicTitle.Text = track.Title;
        // Without an artist name, the line still has text.
        _musicArtist.Text = track.Artist.Length > 0 ? track.Artist : "Now playing";
        _musicPlayIcon.Glyph = track.IsPlaying ? LucideGlyph.Pause : LucideGlyph.Play;
        ToolTipService.SetToolTip(_musicPlay, track.IsPlaying ? "Pause" : "Play");
        // The cover reloads only when the artwork key changes. New play state or position for the
        // same track keeps the current image.
        if (track.ArtworkKey != _coverKey)
        {
            _coverKey = track.ArtworkKey;
            _coverBrush.ImageSource = null;
            _ = LoadCoverAsync(track);
        }

        _ = ReadTimelineAsync();
    }

    // Loads the cover and takes the wash's colour from it. A cover that
    // arrives after the track has changed is dropped.
    private async Task LoadCoverAsync(NowPlayingMonitor.Track track)
    {
        if (track.Artwork == null)
        {
            return;
        }

        try
        {
            using var stream = await track.Artwork.OpenReadAsync();
            // The track may have changed while the stream was opening. A newer cover has taken the
            // key, so this one stops here.
            if (_coverKey != track.ArtworkKey)
            {
                return;
            }

            BitmapDecoder decoder = await BitmapDecoder.CreateAsync(stream);
            // Decoded down to 16×16 pixels, since only an average colour is needed from it.
            PixelDataProvider pixels = await decoder.GetPixelDataAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Ignore,
                new BitmapTransform { ScaledWidth = 16, ScaledHeight = 16, InterpolationMode = BitmapInterpolationMode.Fant },
                ExifOrientationMode.RespectExifOrientation, ColorManagementMode.DoNotColorManage);
            Color tint = IxvoLin.Services.WallpaperTint.Vivid(pixels.DetachPixelData());
            // The same stream is rewound and read a second time for the full-size cover, so it is
            // opened only once.
            stream.Seek(0);
            BitmapImage cover = new BitmapImage();
            await cover.SetSourceAsync(stream);
            // Checked again after the second await, so a slow cover cannot replace the brush or
            // wash of a newer track.
            if (_coverKey != track.ArtworkKey)
            {
                return;
            }

            _coverBrush.ImageSource = cover;
            _artTint = tint;
            UpdateTint();
        }
        catch (Exception ex)
        {
            Logger.Log("NowPlaying", "Cover failed: " + ex.Message);
        }
    }

    // Reads the current session's position and length; one read at a time.
    private async Task ReadTimelineAsync()
    {
        // A read already in flight makes later calls return at once. The one-second tick can
        // therefore never stack reads behind a slow session.
        if (_readingTimeline)
        {
            return;
        }

        _readingTimeline = true;
        _timelineReadAt = DateTimeOffset.UtcNow;
        try
        {
            // The session manager is requested once and kept for later reads.
            _sessions ??= await GlobalSystemMediaTransportControlsSessionManager.RequestAsync();
            var timeline = _sessions.GetCurrentSession()?.GetTimelineProperties();
            if (timeline is null)
            {
                _duration = 0;
            }
            else
            {
                _duration = (timeline.EndTime - timeline.StartTime).TotalSeconds;
                _position = (timeline.Position - timeline.StartTime).TotalSeconds;
                var updated = timeline.LastUpdatedTime;
                // A LastUpdatedTime before 2000 is taken as unset, and the read time is used
                // instead. Position then runs on from now rather than from a date long past.
                _positionAt = updated.Year < 2000 ? DateTimeOffset.UtcNow : updated.ToUniversalTime();
            }
        }
        catch (Exception ex)
        {
            Logger.Log("NowPlaying", "Timeline failed: " + ex.Message);
            _duration = 0;
        }
        finally
        {
            _readingTimeline = false;
        }

        DrawProgress();
    }

    // Once a second while the music page is up; the timeline itself is
    // read again every few seconds.
    private void TickMusic()
    {
        if ((DateTimeOffset.UtcNow - _timelineReadAt).TotalSeconds >= TimelineReadSeconds)
        {
            _ = ReadTimelineAsync();
        }

        DrawProgress();
    }

    // The fill width and the two clocks, run on from the last timeline
    // read while the track plays.
    private void DrawProgress()
    {
        if (_track == null || _duration <= 0)
        {
            _progressRow.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
            return;
        }

        _progressRow.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
        // While paused, the clock stays where the last read left it.
        double since = _track.IsPlaying ? (DateTimeOffset.UtcNow - _positionAt).TotalSeconds : 0;
        // Kept between 0 and the track length, so a read that has gone stale never shows past the
        // end.
        double at = Math.Clamp(_position + Math.Max(since, 0), 0, _duration);
        _elapsed.Text = ClockString(at);
        _remaining.Text = "-" + ClockString(_duration - at);
        // Example: at 60 of 240 seconds on a 300-wide bar, the fill is 75 wide.
        _barFill.Width = Math.Max(0, _bar.ActualWidth * at / _duration);
    }

    private static string ClockString(double seconds)
    {
        // Example: 125.7 seconds shows as "2:05". Minutes are not wrapped into hours.
        int whole = Math.Max((int)seconds, 0);
        return $"{whole / 60}:{whole % 60:00}";
    }

    private void UpdateMusicTick()
    {
        // The tick runs only while the music page is what is shown. A confirmation-only sheet
        // hides it.
        bool want = _isOpen && _page == Page.Music && !_openedForConfirmation;
        if (want == _musicTick.IsEnabled)
        {
            return;
        }

        if (want)
        {
            // A fresh read on entering the page, so the clocks do not start from a stale position.
            _ = ReadTimelineAsync();
            _musicTick.Start();
            return;
        }

        _musicTick.Stop();
    }

    private enum Page
    {
        Home,
        Chat,
        File,
        Music,
        Views,
        Destination
    }
}
