/*
 * Builds the home page of the companion panel window: a header row with a mark, a voice-state dot
 * and Settings and Close buttons, then an ask field, followed by the other home sections that
 * BuildHome calls in turn. The ask field has three looks (idle, listening, thinking), and
 * ApplyAskLook switches between them by crossfading three overlaid glyph layers and changing the
 * label, border and enabled state. TickAsk runs the per-frame motion for the current look: the
 * stop square breathes while listening, and a bright band sweeps across the wave glyph while
 * thinking. The pointer colour that BuildHome reads from the companion manager is the shared tint
 * for the mic, the shimmer stops and the idle border, so it must be set before the ask field is
 * built.
 */
using System.Runtime.InteropServices;
using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Windows.Foundation;
using Windows.UI;
using WinRT.Interop;
using static IxvoLin.PanelUi;

namespace IxvoLin;

/// <summary>
/// The companion panel window. This part builds the home page's header and ask field.
/// </summary>
public sealed partial class CompanionPanelWindow : Window
{
    /// <summary>
    /// Number of gradient stops across the wave glyph, placed at offsets i/8, that is 0, 0.125, …
    /// 1; TickAsk recolours each stop by its distance from the moving peak.
    /// </summary>
    private const int ShimmerStops = 9;

    /// <summary>
    /// Opaque version of the selected cursor colour, set at the start of BuildHome; the mic brush,
    /// the shimmer stops and the idle border all derive from it.
    /// </summary>
    private Color _pointerColour;
    /// <summary>
    /// The dot's fill brush and glow are kept as fields so they can be reached after the header has
    /// been built.
    /// </summary>
    private SolidColorBrush _statusBrush = null!;
    private DropShadow _statusGlow = null!;

    private NowPlayingMonitor? _nowPlaying;
    private StackPanel _spotifyGroup = null!;
    private ImageBrush _artBrush = null!;
    private TextBlock _trackTitle = null!;
    private TextBlock _trackArtist = null!;
    private PanelButton _playPauseButton = null!;
    private LucideIcon _playPauseIcon = null!;
    private string? _artKey;
    private bool _trackPlaying;

    private TextBlock _calendarMonth = null!;
    private TextBlock _calendarDay = null!;
    private PanelButton _calendarConnect = null!;
    private TextBlock _calendarStatus = null!;
    private StackPanel _calendarEvent = null!;
    private TextBlock _calendarTitle = null!;
    private TextBlock _calendarSubtitle = null!;
    private CalendarState _calendarState;

    private Border _micBanner = null!;
    private TextBlock _micBannerMessage = null!;
    private TextBlock _micBannerAction = null!;

    private PanelButton _balanceButton = null!;
    private LucideIcon _balanceIcon = null!;
    private TextBlock _balanceText = null!;
    private bool? _balanceOut;

    // The invite-friends panel page (DravezoStoreManager owns the data).
    private const int InvitedFriendPercent = 5;
    private FrameworkElement _inviteContent = null!;
    private FrameworkElement _inviteLoading = null!;
    private FrameworkElement _inviteFailed = null!;
    private TextBlock _inviteIntro = null!;
    private TextBlock _inviteCode = null!;
    private LucideIcon _inviteCopyIcon = null!;
    private TextBlock _inviteCopyText = null!;
    private int _inviteCopyTicket;
    private TextBlock _inviteDiscount = null!;
    private TextBlock _inviteProgress = null!;
    private Grid _inviteSegments = null!;
    private FrameworkElement _invitedWith = null!;
    private TextBlock _invitedWithText = null!;
    private FrameworkElement _inviteEntry = null!;
    private TextBox _inviteEntryBox = null!;
    private PanelButton _inviteApply = null!;
    private TextBlock _inviteApplyText = null!;
    private ProgressRing _inviteApplySpinner = null!;
    private TextBlock _inviteEntryError = null!;

    private int? _capabilityHighlight;
    private ListPage _agentsPage = null!;
    private ListPage _memoryPage = null!;
    private ProgressRing _connectionsSpinner = null!;
    private FrameworkElement _connectionsError = null!;
    private TextBlock _connectionsErrorText = null!;
    private StackPanel _connectionsList = null!;
    private bool _agentTaskActive;
    private AgentConfirmationRequest? _confirmationShown;
    private Grid _taskStatusSlot = null!;
    private StackPanel _taskBody = null!;
    private TextBlock _railConnectLabel = null!;

    private const string ClearHistoryIdle = "Forget what we've talked about this session";
    private const string EmailUpdatesIdle = "New features and releases, straight to your inbox";
    private PanelToggle _replyToggle = null!;
    private PanelToggle _roastToggle = null!;
    private PanelToggle _startupToggle = null!;
    private PanelToggle _notchToggle = null!;
    private PanelToggle _emailToggle = null!;
    private TextBlock _emailCaption = null!;
    private PanelToggle _syncToggle = null!;
    private PanelToggle _transferToggle = null!;
    private TextBlock _syncCaption = null!;
    private TextBlock _syncRemoveText = null!;
    private PanelButton _syncRemoveLink = null!;
    private bool _emailBusy;
    private LucideIcon _replyIcon = null!;
    private LucideIcon _roastIcon = null!;
    private TextBlock _updateTitle = null!;
    private TextBlock _updateCaption = null!;
    private ProgressRing _updateSpinner = null!;
    private LucideIcon _updateChevron = null!;
    private TextBlock _clearHistoryCaption = null!;
    private TextBlock _accountEmail = null!;
    private PanelButton _signOutButton = null!;
    private PanelToggle _taskbarToggle = null!;
    private PanelToggle _recordingsToggle = null!;
    private PanelToggle _pauseToggle = null!;
    private Grid _voiceGrid = null!;
    private TextBlock _voiceCaption = null!;
    private bool _voicesLoading;

    private bool _isConfirmingWithdrawal;
    private bool _amountTouched;
    private bool _syncingAmount;
    private bool _payYearly;
    private Slider _amountSlider = null!;
    private TextBlock _amountMin = null!;
    private TextBlock _amountMax = null!;
    private FrameworkElement _tokensBuyView = null!;
    private FrameworkElement _tokensCheckoutView = null!;
    private Border _tokensBalance = null!;
    private Microsoft.UI.Xaml.Documents.Run _tokensBalanceValue = null!;
    private TextBlock _outOfTokensNote = null!;
    private TextBlock _selectedTokens = null!;
    private TextBlock _alreadyRunningNote = null!;
    private FrameworkElement _subscriptionRow = null!;
    private TextBlock _subscriptionTitle = null!;
    private TextBlock _subscriptionDetail = null!;
    private TextBlock _subscriptionNote = null!;
    private PanelButton _subscriptionCancel = null!;
    private TextBlock _subscriptionCancelText = null!;
    private TextBlock _selectedPrice = null!;
    private TextBlock _selectedListPrice = null!;
    private TextBlock _selectedUnit = null!;
    private FrameworkElement _discountNote = null!;
    private TextBlock _discountNoteText = null!;
    private PanelButton _buyButton = null!;
    private TextBlock _buyText = null!;
    private TextBlock _buyTextEdge = null!;
    private ProgressRing _buySpinner = null!;
    private TextBlock _checkoutError = null!;
    private PanelButton _withdrawalTrigger = null!;
    private PanelButton _withdrawalNotNow = null!;
    private PanelButton _withdrawalSubmit = null!;
    private Border _withdrawalConfirm = null!;
    private Border _withdrawalReceived = null!;
    private TextBlock _withdrawalError = null!;
    private TextBlock _withdrawalSubmitText = null!;
    private ProgressRing _withdrawalSpinner = null!;
    private TextBlock _withdrawalMessage = null!;
    private TextBlock _withdrawalReference = null!;

    private const double PanelWidth = 664;

    /// <summary>The panel height on the home page when no other height applies.</summary>
    private const double HomeFallbackHeight = 389.5;

    /// <summary>The detail page heights, each from its design.</summary>
    private const double DetailHeight = 540;
    private const double TallHeight = 580;

    /// <summary>The largest height the real window ever uses.</summary>
    private const double WindowHeight = 590;
    /// <summary>
    /// Exactly half of PanelWidth (664 / 2 = 332).
    /// </summary>
    private const double CaretCentre = 332;
    private const double OpenSeconds = 0.6;
    private const double CloseSeconds = 0.15;
    private const double HeightSeconds = 0.34;

    internal const int GlassStillTicks = 8;

    private readonly CompanionManager _companionManager;
    private readonly IntPtr _hwnd;
    private readonly AppWindow _appWindow;
    private readonly BuddyAnimator _buddy;

    private double _buddyScale;

    private bool _isVisible;
    private bool _isActive;
    private PanelPage _currentPage = PanelPage.Home;
    private NativeMethods.POINT _anchor;
    private CaretEdge _caretEdge;
    private double _caretOffsetX;

    private int _windowWidth, _windowHeight;
private int _clientOffX, _clientOffY;
    private double _heightFrom, _heightTo;
    private double _heightStart;
    private bool _heightAnimating, _tickerOn;
    private PanelPage? _lentPage;
    private Action? _lentBack, _lentClose;

    /// <summary>The home page's ask field looks: idle shows the mic, listening the stop square,
    /// thinking the wave sweep.</summary>
    private enum AskLook { Idle, Listening, Thinking }

    #region Building

    /// <summary>
    /// Order matters: BuildAskField reads _pointerColour when it creates the mic brush and the
    /// shimmer stops, so the colour has to be assigned before any builder runs.
    /// </summary>
    private void BuildHome()
    {
        _pointerColour = ColourOf(_companionManager.SelectedCursorColor);
        BuildHomeHeader();
        BuildAskField();
        BuildMicBanner();
        BuildNowPlaying();
        BuildCalendarRow();
        BuildHomeFooter();
    }

    /// <summary>
    /// Takes only R, G and B and forces alpha to 255, so a partly transparent cursor colour still
    /// yields an opaque colour; WithAlpha later applies the wanted transparency.
    /// </summary>
    private static Color ColourOf(DravezoCursorColor colour)
    {
        System.Drawing.Color c = colour.ToDrawingColor();
        return Color.FromArgb(255, c.R, c.G, c.B);
    }

    /// <summary>The mark, the voice-state dot, and the Settings and Close buttons: a 44-point row,
    /// 24-point buttons, icons at 12.5 and 11.</summary>
    private void BuildHomeHeader()
    {
        FrameworkElement mark = BuildMark();

        // The dot's colour comes from the voice state at build time.
        Color statusColour = StatusColour(_companionManager.VoiceState);
        _statusBrush = new SolidColorBrush(statusColour);
        Ellipse disc = new() { Width = 6, Height = 6, Fill = _statusBrush };
        Grid glowHost = new() { Width = 6, Height = 6 };
        // The glow is cast into the glowHost grid, which sits behind the disc ellipse in the dot's
        // children, so the shadow shows under the visible dot.
        _statusGlow = Glow(glowHost, disc, statusColour, 0.6, 6, 0);
        Grid dot = new()
        {
            Width = 6, Height = 6,
            VerticalAlignment = VerticalAlignment.Center,
            Children = { glowHost, disc },
        };

        // An ARGB literal: alpha 0x85 (133 of 255, about 52%) over a near-white grey, the same dim
        // tone the close icon and the idle ask label use.
        SolidColorBrush iconBrush = B(0x85F8F8F8);
        PanelButton settings = new()
        {
            Content = PanelUi.Icon(LucideGlyph.Settings, 12.5, iconBrush, LucideWeight.Medium, true),
            Width = 24, Height = 24, Hover = PanelHover.Control,
            VerticalAlignment = VerticalAlignment.Center,
        };
        settings.HoverBrushes.Add(iconBrush);
        // Settings moves the panel to its Settings page; Close hides the whole panel.
        settings.Click += (_, _) => ShowPage(PanelPage.Settings);
        ToolTipService.SetToolTip(settings, "Settings");

        PanelButton close = new()
        {
            Content = PanelUi.Icon(LucideGlyph.X, 11, 0x85F8F8F8, LucideWeight.Semibold, false),
            Width = 24, Height = 24, Hover = PanelHover.None,
            VerticalAlignment = VerticalAlignment.Center,
        };
        close.Click += (_, _) => HidePanel();
        ToolTipService.SetToolTip(close, "Close");

        // The star column at index 2 stays empty, so it takes up the spare width and pushes
        // Settings and Close (columns 3 and 4) to the right edge.
        Grid header = PanelUi.Columns(8, new[] { "auto", "auto", "*", "auto", "auto" });
        // 44 high minus 12 top and 8 bottom padding leaves exactly 24 points, the height of the
        // two buttons.
        header.Padding = new Thickness(16, 12, 16, 8);
        header.Height = 44;
        PanelUi.Add(header, PanelUi.At(mark, 0), PanelUi.At(dot, 1), PanelUi.At(settings, 3), PanelUi.At(close, 4));
        HomeHeaderHost.Children.Add(header);
    }

    private static FrameworkElement BuildMark()
    {
        // Uses the first bundled mark image that exists.
        Image image = new() { Width = 18, Height = 18, Stretch = Stretch.Uniform, VerticalAlignment = VerticalAlignment.Center };
        // Tries DravezoMark.png first, then EvronixLogo.png, both under Assets beside the app's
        // base directory; if neither exists, the 18-point image is returned with no source and
        // shows as an empty slot.
        foreach (string name in new[] { "DravezoMark.png", "EvronixLogo.png" })
        {
            string path = System.IO.Path.Combine(AppContext.BaseDirectory, "Assets", name);
            if (File.Exists(path))
            {
                image.Source = new BitmapImage(new Uri(path));
                break;
            }
        }

        return image;
    }

    /// <summary>
    /// The three active voice states share blue, AwaitingUserStep is amber, and every other state
    /// falls through to green.
    /// </summary>
    private static Color StatusColour(CompanionVoiceState state) => state switch
    {
        CompanionVoiceState.Listening or CompanionVoiceState.Processing or CompanionVoiceState.Responding
            => C(0xFF60A5FA),          // #60A5FA
        CompanionVoiceState.AwaitingUserStep
            => C(0xFFFFB224),           // #FFB224
        _ => C(0xFF34D399),             // #34D399
    };

    #region The ask field

    private SolidColorBrush _askMicBrush = null!;
    private Grid _askMicLayer = null!, _askStopLayer = null!, _askWaveLayer = null!;
    private LucideIcon _askStop = null!;
    private TextBlock _askLabel = null!;
    private AskLook _askLook = AskLook.Idle;
    /// <summary>
    /// Stays false until the first ApplyAskLook call, so that first call runs in full even when it
    /// passes Idle, which equals _askLook's initial value.
    /// </summary>
    private bool _askLookApplied;
    private Border _askField = null!;
    private PanelButton _askButton = null!;

    private void BuildAskField()
    {
        // A single brush fills the mic glyph in the cursor colour.
        _askMicBrush = new SolidColorBrush(_pointerColour);

        // The mic and the stop square share one 18-wide slot; only the opacities swap.
        _askMicLayer = AskGlyphLayer(PanelUi.Icon(LucideGlyph.MicFill, 14, _askMicBrush, LucideWeight.Medium, false));
        _askStop = PanelUi.Icon(LucideGlyph.Square, 14, 0xFFFF6661, LucideWeight.Medium, true);  // red
        _askStopLayer = AskGlyphLayer(_askStop);

        // Thinking: a wave glyph with the cursor colour sweeping through it.
        LinearGradientBrush wash = new()
        {
            StartPoint = new Point(0, 0.5), EndPoint = new Point(1, 0.5),
            MappingMode = BrushMappingMode.RelativeToBoundingBox,
        };
        // With nine stops the offset is i / 8, so the middle stop (i = 4) sits at 0.5 and the last
        // at 1.0.
        for (int i = 0; i < ShimmerStops; i++)
        {
            // Every stop starts at the opaque cursor colour, so the wave is a solid colour until
            // TickAsk starts moving the band.
            _askShimmer[i] = new GradientStop { Offset = (double)i / (ShimmerStops - 1), Color = _pointerColour };
            wash.GradientStops.Add(_askShimmer[i]);
        }

        // The wave glyph is painted with the multi-stop brush, so recolouring the stops recolours
        // parts of the glyph along its width.
        _askWaveLayer = AskGlyphLayer(PanelUi.Icon(LucideGlyph.AudioLines, 14, wash, LucideWeight.Medium, false));

        // The 18-wide grid matches the "18" column of the row, and the three layers overlap at its
        // centre, so only their opacities decide which glyph shows.
        Grid glyphs = new() { Width = 18 };
        glyphs.Children.Add(_askMicLayer);
        glyphs.Children.Add(_askStopLayer);
        glyphs.Children.Add(_askWaveLayer);

        _askLabel = PanelUi.Text("Ask Evronix anything…", 13.5, 0x85F8F8F8);
        _askLabel.HorizontalAlignment = HorizontalAlignment.Left;
        _askLabel.Margin = new Thickness(0, 0, 6, 0);

        // A small rounded pill on the right shows the "Ctrl Alt" keyboard hint.
        Border pill = new()
        {
            Child = PanelUi.Text("Ctrl Alt", 11, 0xBFF8F8F8, FontWeights.Medium),
            Padding = new Thickness(7, 2, 7, 2),
            CornerRadius = new CornerRadius(6),
            Background = B(0x12FFFFFF),
            VerticalAlignment = VerticalAlignment.Center,
        };

        // Glyph slot, a stretching label column, and an auto-width column for the pill.
        Grid row = PanelUi.Columns(9, new[] { "18", "*", "auto" });
        PanelUi.Add(row, PanelUi.At(glyphs, 0), PanelUi.At(_askLabel, 1), PanelUi.At(pill, 2));

        // The card at rest is a faint white wash; ApplyAskBorder sets its border.
        _askField = new Border
        {
            Child = row,
            Height = 38,
            Padding = new Thickness(10, 0, 10, 0),
            CornerRadius = new CornerRadius(12),
            Background = B(0x0FFFFFFF),
            BorderThickness = new Thickness(1),
        };

        // Radius 12 so the hover plate rounds with the card.
        _askButton = new PanelButton { Content = _askField, Hover = PanelHover.Row, PlateRadius = 12, HorizontalAlignment = HorizontalAlignment.Stretch };
        // The click toggles tap-to-talk while idle or listening; the thinking check also stands
        // even though ApplyAskLook disables the button in that look.
        _askButton.Click += (_, _) =>
        {
            // Thinking holds the waiting slot: the click does nothing until the turn lands.
            if (_askLook != AskLook.Thinking)
                _companionManager.ToggleTapToTalk();
        };
        // Sets the starting opacities, label, colours and border; this runs in full because
        // _askLookApplied is still false at this point.
        ApplyAskLook(AskLook.Idle);
        HomeContent.Children.Add(_askButton);
    }

    private static Grid AskGlyphLayer(LucideIcon icon)
    {
        Grid layer = new()
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Children = { icon },
        };
        // Gives each layer an opacity transition of length AskFade, so the opacity changes made in
        // ApplyAskLook fade rather than jump.
        layer.OpacityTransition = new ScalarTransition { Duration = AskFade };
        return layer;
    }

    /// <summary>Switches the field's look: the glyph layers crossfade, the label and its colour
    /// change, and the field is disabled while thinking.</summary>
    private void ApplyAskLook(AskLook look)
    {
        // Repeat calls with the same look return early, so the shimmer and the hover are not reset
        // over and over.
        if (_askLookApplied && look == _askLook)
            return;
        _askLookApplied = true;
        _askLook = look;

        // Idle shows the mic, listening the stop square, thinking the wave.
        bool thinking = look == AskLook.Thinking;
        // Exactly one of the three layers is opaque for each look.
        _askMicLayer.Opacity = look == AskLook.Idle ? 1.0 : 0;
        _askStopLayer.Opacity = look == AskLook.Listening ? 1.0 : 0;
        _askWaveLayer.Opacity = thinking ? 1.0 : 0;
        // Breathing in TickAsk leaves the square somewhere between 0.4 and 1.0, so it is restored
        // to full opacity before it next appears.
        _askStop.Opacity = 1.0;
        // Puts every stop back to the plain colour, so a sweep stopped part way does not leave a
        // stale band on the glyph.
        ResetShimmer();

        _askLabel.Text = look switch
        {
            AskLook.Listening => "Listening…",
            AskLook.Thinking => "Thinking…",
            _ => "Ask Evronix anything…",
        };
        // The idle prompt uses the dim 0x85 alpha; the listening and thinking labels use full
        // alpha.
        _askLabel.Foreground = B(look == AskLook.Idle ? 0x85F8F8F8 : 0xFFF8F8F8);
        ApplyAskBorder();

        // Thinking disables the field and drops any hover.
        bool enabled = !thinking;
        // Hover is cleared before the button is disabled, so no highlight is left on a field that
        // no longer responds.
        if (!enabled) _askButton.ResetHover();
        _askButton.IsEnabled = enabled;
    }

    private void ApplyAskBorder()
    {
        // Listening tints the border #FF6661 at 60%; otherwise the cursor colour at 30%.
        bool listening = _askLook == AskLook.Listening;
        _askField.BorderBrush = listening ? B(0xFFFF6661, 0.6) : new SolidColorBrush(PanelUi.WithAlpha(_pointerColour, 0.30));
        // Listening also thickens the border from 1 to 1.2.
        _askField.BorderThickness = new Thickness(listening ? 1.2 : 1);
    }

    private void ResetShimmer()
    {
        // Sets every stop in _askShimmer to the opaque cursor colour.
        foreach (GradientStop stop in _askShimmer) stop.Color = _pointerColour;
    }

    /// <summary>Advances the thinking sweep (a 1.4 s band passing from the left) and the
    /// listening square's breathing.</summary>
    private void TickAsk(double now)
    {
        // A 1.2 s breathing cycle: at phase 0 the cosine is 1, giving opacity 1.0; at phase 0.5
        // (0.6 s in) it is −1, giving 0.4.
        if (_askLook == AskLook.Listening)
        {
            double phase = (now % 1.2) / 1.2;
            _askStop.Opacity = 0.7 + 0.3 * Math.Cos(phase * 2 * Math.PI);
        }
        else if (_askLook == AskLook.Thinking)
        {
            // Over each 1.4 s the peak runs from −0.3 to 1.3, beyond both ends of the 0–1 stop
            // range, so the band slides fully in and fully out; at 0.7 s into the cycle the peak
            // is 0.5.
            double peak = -0.3 + 1.6 * ((now % 1.4) / 1.4);
            foreach (GradientStop stop in _askShimmer)
            {
                // Linear falloff over 0.35: with the peak at 0.5, the stop at 0.5 gets nearness 1
                // and alpha 1.0; the stop at 0.75 (distance 0.25) gets about 0.29 and alpha about
                // 0.61; stops more than 0.35 away stay at the base 0.45.
                double nearness = Math.Max(0, 1 - Math.Abs(stop.Offset - peak) / 0.35);
                stop.Color = PanelUi.WithAlpha(_pointerColour, 0.45 + 0.55 * nearness);
            }
        }
    }

    #endregion

    #endregion
}
