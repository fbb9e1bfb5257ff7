/*
 * Builds the companion panel's element tree in code, lays it out, and keeps it in step with the
 * companion manager. InitializeComponent creates and nests every element. It then calls LayOut for
 * sizes, brushes, eye shapes and render transforms, and only after that sets the tree as the
 * window's Content. Pointer and tap events on the root and the buddy stage are forwarded to
 * _buddy. Subscribe routes change events from the manager and its services to view updaters
 * through DispatcherQueue, and RefreshAll runs those updaters once directly. PlayCloseAnimation
 * and RefreshReflectionAsync drive the composition close motion and the wallpaper-based tint.
 */
using System.CodeDom.Compiler;
using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using IxvoLin.Models;
using IxvoLin.Services;
using System.Numerics;
using Windows.Foundation;
using WinRT;
using WinRT.Interop;

namespace IxvoLin;

public sealed partial class CompanionPanelWindow : Window
{
    static readonly TimeSpan AskFade = TimeSpan.FromMilliseconds(180);
    static readonly TimeSpan DotMotion = TimeSpan.FromMilliseconds(300);
    static readonly DravezoCursorColor[] PointerColours =
    {
        DravezoCursorColor.Blue, DravezoCursorColor.Red, DravezoCursorColor.Yellow, DravezoCursorColor.Green
    };
    static readonly TimeSpan CapabilityMotion = TimeSpan.FromMilliseconds(250);
    static readonly TimeSpan TileMotion = TimeSpan.FromMilliseconds(120);

    static readonly (LucideGlyph Glyph, string Title, string Detail)[] Capabilities =
    {
        (LucideGlyph.Copy, "See your screen", "Ask about anything you're looking at"),
        (LucideGlyph.Signature, "Draw on your screen", "Circles, arrows and marks on what I mean"),
        (LucideGlyph.Pointer, "Walk you through it", "Step by step, at your pace"),
        (LucideGlyph.AppWindow, "Do things for you", "Apps, music, files, calendar"),
        (LucideGlyph.TextCursor, "Dictate anywhere", "Hold **Alt Shift** and I type what you say"),
        (LucideGlyph.Sparkles, "Handle whole tasks", "Multi-step jobs, saved as agents"),
        (LucideGlyph.Brain, "Remember & learn", "Memory that carries between conversations"),
        (LucideGlyph.Flame, "Roast you, if you want", "Turn on roast mode, or just say roast me"),
    };

    static readonly Provider[] Providers =
    {
        new Provider("Google Calendar", "Read your schedule and create events", LucideGlyph.Calendar, "google"),
        new Provider("GitHub", "Issues and pull requests", LucideGlyph.Code, "github"),
        new Provider("Gmail", "Read and draft email", LucideGlyph.Mail, null),
        new Provider("Slack", "Send and read messages", LucideGlyph.MessageCircle, null),
        new Provider("Notion", "Search and create pages", LucideGlyph.FileText, null),
    };

    static readonly TimeSpan RailMotion = TimeSpan.FromMilliseconds(120);

    /// <summary>The rail column's width; the page takes the rest of the panel.</summary>
    const double RailWidth = 196;

    /// <summary>
    /// Pairs each visualization mode with the label shown for it, in display order from Off to
    /// both.
    /// </summary>
    static readonly (EvronixVisualizationMode Mode, string Label)[] VisualizationChoices =
    {
        (EvronixVisualizationMode.Off, "Off"),
        (EvronixVisualizationMode.Drawings, "Drawings"),
        (EvronixVisualizationMode.Models, "3D models"),
        (EvronixVisualizationMode.Both, "Drawings and 3D"),
    };

    /// <summary>
    /// At 16 ms the glass refreshes about 62 times a second; at 200 ms the idle rate drops to 5
    /// times a second.
    /// </summary>
    internal static readonly TimeSpan GlassActiveInterval = TimeSpan.FromMilliseconds(16);
    internal static readonly TimeSpan GlassIdleInterval = TimeSpan.FromMilliseconds(200);

    // MARK: - Layout

    Grid RootGrid;
    Grid PanelHost;
    Microsoft.UI.Xaml.Shapes.Path GlassPath;
    Grid Body;
    Grid RailCard;
    Grid PageHost;
    StackPanel HomePage;
    Grid HomeHeaderHost;
    StackPanel HomeContent;
    Grid HomeFooterHost;
    Grid BuddyStage;
    Ellipse BuddyGlowCircle;
    /// <summary>
    /// BuddyMotion, BuddyLean, BuddyBreath and BuddySquash nest one inside the next, so each
    /// carries its own transform and their effects multiply together instead of overwriting one
    /// another.
    /// </summary>
    Grid BuddyMotion;
    Grid BuddyLean;
    Grid BuddyBreath;
    Grid BuddySquash;
    Canvas BuddyEyesHappy;
    Grid BuddyEyesGaze;
    Grid BuddyEyesOpenFace;
    Canvas BuddyEyesOpen;
    Image BuddyPicture;
    Image RailSheen;
    Image RailRim;
    StackPanel RailRows;

    /// <summary>
    /// Child order sets z-order, because later children of a Grid draw on top. BuddyStage sits
    /// above HomePage, and BuddyPicture is added after both eye layers so it covers them except
    /// where its eye holes let them show. LayOut runs before Content is assigned, so the tree is
    /// already sized when it is first shown.
    /// </summary>
    void InitializeComponent()
    {
        RootGrid = new Grid();
        RootGrid.PointerMoved += Root_PointerMoved;
        RootGrid.PointerExited += Root_PointerExited;

        PanelHost = new Grid();
        GlassPath = new Microsoft.UI.Xaml.Shapes.Path();
        Body = new Grid();
        RailCard = new Grid();
        PageHost = new Grid();

        HomePage = new StackPanel();
        HomeHeaderHost = new Grid();
        HomeContent = new StackPanel();
        HomeFooterHost = new Grid();
        HomePage.Children.Add(HomeHeaderHost);
        HomePage.Children.Add(HomeContent);
        HomePage.Children.Add(HomeFooterHost);

        BuddyStage = new Grid();
        BuddyStage.PointerEntered += Buddy_PointerEntered;
        BuddyStage.PointerExited += Buddy_PointerExited;
        BuddyStage.Tapped += Buddy_Tapped;

        BuddyGlowCircle = new Ellipse();
        BuddyMotion = new Grid();
        BuddyLean = new Grid();
        BuddyBreath = new Grid();
        BuddySquash = new Grid();
        BuddyEyesHappy = new Canvas();
        BuddyEyesGaze = new Grid();
        BuddyEyesOpenFace = new Grid();
        BuddyEyesOpen = new Canvas();
        BuddyPicture = new Image();

        BuddyEyesOpenFace.Children.Add(BuddyEyesOpen);
        BuddyEyesGaze.Children.Add(BuddyEyesOpenFace);
        BuddySquash.Children.Add(BuddyEyesHappy);
        BuddySquash.Children.Add(BuddyEyesGaze);
        BuddySquash.Children.Add(BuddyPicture);
        BuddyBreath.Children.Add(BuddySquash);
        BuddyLean.Children.Add(BuddyBreath);
        BuddyMotion.Children.Add(BuddyLean);
        BuddyStage.Children.Add(BuddyGlowCircle);
        BuddyStage.Children.Add(BuddyMotion);

        PageHost.Children.Add(HomePage);
        PageHost.Children.Add(BuddyStage);

        RailSheen = new Image();
        RailRim = new Image();
        RailRows = new StackPanel();

        Body.Children.Add(RailCard);
        Body.Children.Add(PageHost);
        Body.Children.Add(RailSheen);
        Body.Children.Add(RailRim);
        Body.Children.Add(RailRows);

        PanelHost.Children.Add(GlassPath);
        PanelHost.Children.Add(Body);
        RootGrid.Children.Add(PanelHost);

        LayOut();
        Content = RootGrid;
    }

    /// <summary>
    /// The layout the tree needs: the glass under everything, the rail column beside the page
    /// column, the buddy's stage, and the transforms BuddyAnimator drives.
    /// </summary>
    void LayOut()
    {
        PanelHost.Width = PanelWidth;
        PanelHost.HorizontalAlignment = HorizontalAlignment.Left;
        GlassPath.Fill = PanelUi.B(0xF20E1117);
        GlassPath.Stroke = PanelUi.B(0x1FFFFFFF);
        GlassPath.StrokeThickness = 1;

        Body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(RailWidth) });
        Body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        RailCard.Background = PanelUi.B(0x08FFFFFF);
        RailRows.Padding = new Thickness(10, 16, 10, 16);
        RailSheen.Stretch = Stretch.Fill;
        RailRim.Stretch = Stretch.Fill;
        RailRim.Width = 1;
        RailRim.HorizontalAlignment = HorizontalAlignment.Right;
        // The sheen and rim images lie over the rail card, so they are kept out of hit testing and
        // cannot catch pointer input meant for what lies beneath them.
        RailRim.IsHitTestVisible = RailSheen.IsHitTestVisible = false;
        PanelUi.At(PageHost, 1);

        // The buddy stands on the home page's right, on the stage its picture is drawn for.
        BuddyStage.Width = EvronixArt.StageWidth;
        BuddyStage.Height = EvronixArt.StageHeight;
        BuddyStage.HorizontalAlignment = HorizontalAlignment.Right;
        BuddyStage.VerticalAlignment = VerticalAlignment.Top;
        // Pins the stage 58 units below the page's top and 26 units in from its right edge.
        BuddyStage.Margin = new Thickness(0, 58, 26, 0);
        // With a fixed size inside the stage, the 112-unit glow circle is centred rather than
        // stretched.
        BuddyGlowCircle.Width = BuddyGlowCircle.Height = 112;
        BuddyGlowCircle.Fill = PanelUi.B(0x2E3B82F6);
        // The picture carries a 20-unit margin round the stage, so it hangs over every side.
        BuddyPicture.Width = 158;
        BuddyPicture.Height = 148;
        BuddyPicture.Margin = new Thickness(-20);
        BuddyPicture.Stretch = Stretch.Fill;

        // The eyes sit behind the picture's eye holes: open eyes with a glint that follows the
        // gaze, and the happy face's closed arcs on the body's blue.
        const double eyeY = EvronixArt.EyeY;
        foreach (double centre in EvronixArt.EyeCentres)
        {
            // The offsets are half the eye's size, so the eye is centred on (centre, eyeY). For
            // example, with centre 40 it spans 33.5 to 46.5 across and eyeY-7.5 to eyeY+7.5 down.
            var eye = new Ellipse { Width = 13, Height = 15, Fill = PanelUi.B(0xFF0E0F12) };
            Canvas.SetLeft(eye, centre - 6.5);
            Canvas.SetTop(eye, eyeY - 7.5);
            // The glint runs from centre-3 to centre+0.2 across and from eyeY-4.5 to eyeY-1.3
            // down, which places it up and to the left of the eye's middle.
            var glint = new Ellipse { Width = 3.2, Height = 3.2, Fill = PanelUi.B(0xDDFFFFFF) };
            Canvas.SetLeft(glint, centre - 3);
            Canvas.SetTop(glint, eyeY - 4.5);
            BuddyEyesOpen.Children.Add(eye);
            BuddyEyesOpen.Children.Add(glint);

            // The lid is one unit larger than the eye each way and centred the same, so it fully
            // hides an open eye drawn at the same spot.
            var lid = new Ellipse { Width = 14, Height = 16, Fill = PanelUi.B(0xFF4F8EF7) };
            Canvas.SetLeft(lid, centre - 7);
            Canvas.SetTop(lid, eyeY - 8);
            var smile = new Microsoft.UI.Xaml.Shapes.Path
            {
                Data = new PathGeometry { Figures = { new PathFigure
                {
                    // The curve runs 10 units across, from centre-5 to centre+5 at eyeY+2, and
                    // both control points sit at eyeY-3.5, so the stroke bows upward into an arc.
                    StartPoint = new Point(centre - 5, eyeY + 2),
                    Segments = { new BezierSegment { Point1 = new Point(centre - 3, eyeY - 3.5), Point2 = new Point(centre + 3, eyeY - 3.5), Point3 = new Point(centre + 5, eyeY + 2) } },
                } } },
                Stroke = PanelUi.B(0xFF0E0F12),
                StrokeThickness = 2.4,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
            };
            BuddyEyesHappy.Children.Add(lid);
            BuddyEyesHappy.Children.Add(smile);
        }

        // Breath and squash pull toward the pivot low on the body; the rest turn about the centre.
        const double pivotY = EvronixArt.PivotY / EvronixArt.StageHeight;
        // The glow, motion and gaze layers turn about their centres. BuddyEyesOpen scales about
        // its own eye line, so scaling it shrinks toward the eyes rather than toward the middle of
        // the stage.
        foreach (var (element, originY) in new (FrameworkElement, double)[]
        {
            (BuddyGlowCircle, 0.5), (BuddyMotion, 0.5), (BuddyLean, pivotY), (BuddyBreath, pivotY),
            (BuddySquash, pivotY), (BuddyEyesGaze, 0.5), (BuddyEyesOpen, eyeY / EvronixArt.StageHeight),
        })
        {
            // Each listed element gets a fresh CompositeTransform, so the later code that moves
            // these layers has scale, rotation and translation all on one object.
            element.RenderTransform = new CompositeTransform();
            element.RenderTransformOrigin = new Point(0.5, originY);
        }
        // Giving the canvas the stage's size makes its relative origin of eyeY/StageHeight land
        // exactly at eyeY in stage units.
        BuddyEyesOpen.Width = EvronixArt.StageWidth;
        BuddyEyesOpen.Height = EvronixArt.StageHeight;
    }

    /// <summary>
    /// Animates the panel's composition visual rather than XAML properties. SetMotionAnchor is
    /// applied to the visual before either animation starts.
    /// </summary>
    void PlayCloseAnimation()
    {
        var visual = ElementCompositionPreview.GetElementVisual(PanelHost);
        var compositor = visual.Compositor;
        SetMotionAnchor(visual);

        // Thirteen keyframes, steps 0 to 12, sample the cubic-bezier curve, and linear easing
        // joins them, so the curve's shape comes from the sampled points. The scale factor is 1 -
        // 0.08 × eased: eased 0 gives full size and full opacity, and eased 1 gives 0.92 scale and
        // zero opacity.
        var ease = compositor.CreateLinearEasingFunction();
        var scale = compositor.CreateVector3KeyFrameAnimation();
        var opacity = compositor.CreateScalarKeyFrameAnimation();
        const int steps = 12;
        for (var step = 0; step <= steps; step++)
        {
            var progress = (float)step / steps;
            var eased = PanelMotion.CubicBezier(0.42, 0, 1, 1, progress);
            var factor = (float)(1 - 0.08 * eased);
            scale.InsertKeyFrame(progress, new Vector3(factor, factor, 1), ease);
            opacity.InsertKeyFrame(progress, (float)(1 - eased), ease);
        }

        // Both animations share CloseSeconds, so the shrink and the fade end together.
        scale.Duration = TimeSpan.FromSeconds(CloseSeconds);
        opacity.Duration = TimeSpan.FromSeconds(CloseSeconds);
        visual.StartAnimation("Scale", scale);
        visual.StartAnimation("Opacity", opacity);
    }

    async Task RefreshReflectionAsync()
    {
        // One capture feeds the reflection and the tokens accent, so they never drift apart.
        var colors = await WallpaperTint.SampleAsync(_anchor);
        // Sheen and Rim are read only after SetSource, so the rail images show the newly sampled
        // colours. The page height passed in is reduced by 20.
        _reflection.SetSource(colors, _scale, _pageHeight - 20);
        RailSheen.Source = _reflection.Sheen;
        RailRim.Source = _reflection.Rim;
        SetTokensAccent(WallpaperTint.Accent(colors));
    }

    private void Root_PointerMoved(object sender, PointerRoutedEventArgs e)
    {
        // Gaze tracking is ignored while the panel is hidden or another page is open. The point is
        // measured relative to BuddyStage, so it can fall outside the stage's bounds anywhere else
        // in the panel.
        if (!_isVisible || _currentPage != PanelPage.Home) return;
        _buddy.TrackPointer(e.GetCurrentPoint(BuddyStage).Position);
    }

    private void Root_PointerExited(object sender, PointerRoutedEventArgs e)
    {
        // Leaving the root clears tracking with null whatever page is showing.
        _buddy.TrackPointer(null);
    }

    /// <summary>
    /// Hover and poke react only to the stage, not to the whole panel.
    /// </summary>
    private void Buddy_PointerEntered(object sender, PointerRoutedEventArgs e) => _buddy.SetHover(true);
    private void Buddy_PointerExited(object sender, PointerRoutedEventArgs e) => _buddy.SetHover(false);
    private void Buddy_Tapped(object sender, TappedRoutedEventArgs e) => _buddy.Poke();

    // MARK: - Observation

    private void Subscribe()
    {
        // The property name is copied before the hop onto the dispatcher queue. Every handler in
        // this method defers its view work through DispatcherQueue.TryEnqueue rather than touching
        // elements on the raising thread.
        _companionManager.PropertyChanged += (_, e) =>
        {
            var name = e.PropertyName;
            DispatcherQueue.TryEnqueue(() =>
            {
                switch (name)
                {
                    case nameof(CompanionManager.VoiceState):
                        _buddy.SetVoiceState(_companionManager.VoiceState);
                        UpdateVoiceState();
                        break;

                // Any of these four names triggers the same pair of refreshes, covering both the
                // balance display and the tokens view.
                case nameof(CompanionManager.TokenBalance):
                case nameof(CompanionManager.TokenBalanceText):
                case nameof(CompanionManager.IsOutOfCredits):
                case nameof(CompanionManager.Pricing):
                    UpdateBalance();
                    UpdateTokensView();
                    break;

                case nameof(CompanionManager.SelectedCursorColor):
                    UpdateCursorColor();
                    break;

                case nameof(CompanionManager.MicrophonePermissionNeeded):
                case nameof(CompanionManager.SpeechProblemMessage):
                    UpdateMicBanner();
                    break;

                case nameof(CompanionManager.NotchEnabled):
                case nameof(CompanionManager.TypedReplyInText):
                case nameof(CompanionManager.RoastMode):
                    RefreshSettingsToggles();
                    break;
                }
            });
        };

        _companionManager.AgentManager.PropertyChanged += (_, e) =>
        {
            // Only these three property names schedule OnAgentTaskChanged; other agent-manager
            // changes are ignored here.
            if (e.PropertyName is nameof(DravezoAgentManager.PendingConfirmationRequest)
                or nameof(DravezoAgentManager.IsRunningAgentTask)
                or nameof(DravezoAgentManager.AgentSteps))
                DispatcherQueue.TryEnqueue(OnAgentTaskChanged);
        };

        // Integrations changes are not filtered by name: any notification refreshes both the
        // connections view and the rail's connect label.
        _companionManager.Integrations.PropertyChanged += (_, _) =>
            DispatcherQueue.TryEnqueue(() =>
            {
                UpdateConnectionsView();
                UpdateRailConnectLabel();
            });

        _companionManager.Store.PropertyChanged += (_, _) =>
            DispatcherQueue.TryEnqueue(() => { UpdateTokensView(); UpdateInviteView(); });

        _companionManager.Updates.PropertyChanged += (_, _) =>
            DispatcherQueue.TryEnqueue(RefreshUpdateRow);

        _companionManager.Memory.Memories.CollectionChanged += (_, _) =>
            DispatcherQueue.TryEnqueue(UpdateMemoryView);

        _companionManager.AgentTasks.Tasks.CollectionChanged += (_, _) =>
            DispatcherQueue.TryEnqueue(UpdateAgentsView);

        // A completed sync refreshes both the agents and memory views.
        _companionManager.DeviceSync.Synced += () =>
            DispatcherQueue.TryEnqueue(() => { UpdateAgentsView(); UpdateMemoryView(); });

        _companionManager.Auth.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(AuthManager.CurrentUserEmail))
                DispatcherQueue.TryEnqueue(UpdateAccountEmail);
        };

        _companionManager.CapabilityHighlightChanged += index =>
            DispatcherQueue.TryEnqueue(() => HighlightCapability(index));
    }

    /// <summary>
    /// Calls the same updaters the Subscribe handlers use, once each and synchronously on the
    /// calling thread, so the panel matches current state without waiting for change events.
    /// OnAgentTaskChanged and HighlightCapability are not among them.
    /// </summary>
    private void RefreshAll()
    {
        _buddy.SetVoiceState(_companionManager.VoiceState);
        UpdateVoiceState();
        UpdateBalance();
        UpdateCursorColor();
        UpdateRailConnectLabel();
        UpdateConnectionsView();
        UpdateTokensView();
        UpdateInviteView();
        UpdateMemoryView();
        UpdateAgentsView();
        UpdateAccountEmail();
        UpdateMicBanner();
        RefreshSettingsToggles();
        RefreshUpdateRow();
    }

    static void OpenUri(string uri)
    {
        // UseShellExecute lets the shell choose the handler for the URI. Any exception is logged
        // and swallowed, so callers get no sign of failure.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri) { UseShellExecute = true }); }
        catch (Exception ex) { Logger.Log("Panel", $"Could not open {uri}: {ex.Message}"); }
    }

    /// <summary>
    /// Ties one cursor colour to its ring and the two drop shadows drawn with it.
    /// </summary>
    private sealed record PointerDot(DravezoCursorColor Colour, Ellipse Ring, DropShadow Tight, DropShadow Wide);

    /// <summary>
    /// Keeps a capability row's plate with the fill and edge brushes and the overlay ellipse, so
    /// each can be changed later without searching the tree.
    /// </summary>
    private sealed record CapabilityRow(Border Plate, SolidColorBrush Fill, SolidColorBrush Edge, Ellipse Overlay);

    private sealed partial record ListPage
    {
        /// <summary>
        /// Stores the six parts of a list page. Init accessors let an object initializer or a
        /// with-expression set these values, but nothing can change them after that.
        /// </summary>
        public ListPage(Grid root, DetailHeader header, StackPanel list, ScrollViewer scroller, FrameworkElement empty, FrameworkElement footer)
        {
            Root = root;
            Header = header;
            List = list;
            Scroller = scroller;
            Empty = empty;
            Footer = footer;
        }

        public Grid Root { get; init; }
        public DetailHeader Header { get; init; }
        public StackPanel List { get; init; }
        public ScrollViewer Scroller { get; init; }
    }
}
