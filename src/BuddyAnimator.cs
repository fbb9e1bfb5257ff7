using System;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Windows.Foundation;

namespace IxvoLin;

/// <summary>Procedural life for the buddy's two faces. The expression is an
/// opacity crossfade between eyes and a smile on one mouth, and every living
/// effect is a CompositeTransform driven by its own WinUI Storyboard.
/// Nothing ticks, blinks or pokes while the buddy is asleep.</summary>
internal sealed class BuddyAnimator
{
    // Look-at-cursor: pixels between the eyes and the pointer that count as
    // direct, where the pupils sit at full travel, how far the body may shift
    // (and its small tilt toward you), and the stillness floor.
    private const double GazeReach = 300.0;
    private const double GazeTravelX = 3.4;
    private const double GazeTravelY = 2.6;
    private const double LeanTravelX = 3.0;
    private const double LeanTiltDeg = 2.2;
    // Eyes shut briefly - 90 ms down, 90 ms up - now and then; now and
    // then a double blink.
    private const double BlinkCollapseMs = 90.0;
    private const double DoubleBlinkChance = 0.25;
    // Poke: squint visible 640 ms after the squash bounce settles.
    private const double PokeSquintMs = 640.0;

    private readonly UIElement _eyesOpen;        // <-> happy, one mouth shape
    private readonly UIElement _eyesHappy;
    private readonly CompositeTransform _glow;
    private readonly CompositeTransform _motion;
    private readonly CompositeTransform _lean;
    private readonly CompositeTransform _breath;
    private readonly CompositeTransform _squash;
    private readonly CompositeTransform _gaze;
    private readonly CompositeTransform _eye;

    // A held-for-reuse Storyboard per channel: starting a target's new
    // animation stops its previous one explicitly.
    private Storyboard? _breathSb;
    private Storyboard? _glowSb;
    private Storyboard? _stateSb;
    private Storyboard? _gazeSb;
    private Storyboard? _pokeSb;
    private Storyboard? _blinkSb;

    private bool _awake;
    private bool _eyesAreOpen;
    private bool _squinting;
    private bool _hovering;
    private bool _poking;
    private CompanionVoiceState _voice;

    /// <summary>Whether the look has been let go and the pose is back at
    /// rest.</summary>
    private bool _relaxed = true;

    // A zero-length opacity transition jumps between the two faces instead
    // of fading - the setter swaps its duration in just before assigning.
    private readonly ScalarTransition _eyesOpenFade = new() { Duration = TimeSpan.Zero };
    private readonly ScalarTransition _eyesHappyFade = new() { Duration = TimeSpan.Zero };

    private readonly DispatcherTimer _blinkTimer = new();
    private readonly DispatcherTimer _squintTimer = new();
    private readonly Random _rng = new();

    public BuddyAnimator(FrameworkElement stage,
                         FrameworkElement glow, FrameworkElement motion, FrameworkElement lean,
                         FrameworkElement breath, FrameworkElement squash, FrameworkElement gaze,
                         FrameworkElement eyesOpen, UIElement eyesOpenFace, UIElement eyesHappy)
    {
        _eyesOpen = eyesOpenFace;
        _eyesHappy = eyesHappy;
        _glow = (CompositeTransform)glow.RenderTransform;
        _motion = (CompositeTransform)motion.RenderTransform;
        _lean = (CompositeTransform)lean.RenderTransform;
        _breath = (CompositeTransform)breath.RenderTransform;
        _squash = (CompositeTransform)squash.RenderTransform;
        _gaze = (CompositeTransform)gaze.RenderTransform;
        _eye = (CompositeTransform)eyesOpen.RenderTransform;

        // Both faces stay Visible for good and are switched only by opacity, so the
        // OpacityTransition can crossfade them.
        _eyesOpen.Visibility = Visibility.Visible;
        _eyesHappy.Visibility = Visibility.Visible;
        _eyesOpen.OpacityTransition = _eyesOpenFade;
        _eyesHappy.OpacityTransition = _eyesHappyFade;

        _blinkTimer.Tick += (_, _) => Blink();
        _squintTimer.Tick += (_, _) =>
        {
            // One shot: the squint ends, and the face goes back to the hover squint if the cursor
            // is still over the buddy.
            _squintTimer.Stop();
            _poking = false;
            _squinting = _hovering;
            ApplyFace(200);
        };

        // The idle face is the happy one until the cursor approaches.
        ApplyFace(0);
    }

    /// <summary>Wake: start breathing, glowing and blinking - the asleep
    /// buddy costs nothing idle.</summary>
    public void Wake()
    {
        // Repeated calls do nothing, so no animation is started twice.
        if (_awake) return;
        _awake = true;
        StartBreathing();
        StartGlow();
        ApplyVoiceMotion();
        ApplyFace(0);
        ScheduleBlink();
    }

    /// <summary>Sleep: stop every ongoing animation and restore the resting
    /// pose, so a buddy woken later starts clean.</summary>
    public void Sleep()
    {
        // Calling Sleep while already asleep does nothing.
        if (!_awake) return;
        _awake = false;
        // Storyboards are dropped as well as stopped. Every channel is rebuilt from rest on the
        // next Wake.
        foreach (var sb in new[] { _breathSb, _glowSb, _stateSb, _gazeSb, _pokeSb, _blinkSb })
            sb?.Stop();
        _breathSb = _glowSb = _stateSb = _gazeSb = _pokeSb = _blinkSb = null;
        _blinkTimer.Stop();
        _squintTimer.Stop();

        // With the eyes closed and no squint, the resting face is the happy one.
        _eyesAreOpen = false;
        _hovering = false;
        _squinting = false;
        _poking = false;
        _relaxed = true;

        _glow.ScaleX = _glow.ScaleY = 1.0;
        _motion.TranslateX = _motion.TranslateY = 0.0;
        _motion.Rotation = 0.0;
        _lean.TranslateX = 0.0;
        _lean.Rotation = 0.0;
        _breath.ScaleX = _breath.ScaleY = 1.0;
        _squash.ScaleX = _squash.ScaleY = 1.0;
        _gaze.TranslateX = _gaze.TranslateY = 0.0;
        _eye.ScaleY = 1.0;
        ApplyFace(0);
    }

    /// <summary>Voice state: speed and depth of breathing, strength of the
    /// aura, and the reaction motion owned by that state.</summary>
    public void SetVoiceState(CompanionVoiceState state)
    {
        // Setting the same state again leaves the running animations untouched.
        if (_voice == state) return;
        _voice = state;
        // The new state is stored even while asleep, so Wake starts breathing and motion for it.
        if (!_awake) return;

        StartBreathing();
        StartGlow();
        ApplyVoiceMotion();
    }

    // --- progress reaction + "look at user" (state motion) ---

    private void StartBreathing()
    {
        _breathSb?.Stop();
        var (depth, ms) = _voice switch
        {
            CompanionVoiceState.Listening => (0.045, 1450.0),
            CompanionVoiceState.Processing => (0.030, 2000.0),
            CompanionVoiceState.Responding => (0.026, 1300.0),
            CompanionVoiceState.AwaitingUserStep => (0.038, 1700.0),
            _ => (0.028, 2700.0)
        };
        var sineInOut = new SineEase { EasingMode = EasingMode.EaseInOut };
        // Up and out, ease in-out, repeating.
        _breathSb = new Storyboard();
        // AutoReverse doubles each period, so an idle breath takes 5.4 s in all.
        _breathSb.Children.Add(Loop(_breath, nameof(_breath.ScaleY), 1.0, 1.0 + depth, ms, sineInOut));
        // Breathing grows taller and slightly narrower. While Listening the buddy peaks at 1.045
        // high and 0.97975 wide.
        _breathSb.Children.Add(Loop(_breath, nameof(_breath.ScaleX), 1.0, 1.0 - depth * 0.45, ms,
            sineInOut));
        _breathSb.Begin();
    }

    private void StartGlow()
    {
        _glowSb?.Stop();
        var listening = _voice == CompanionVoiceState.Listening;
        // The aura swells further and twice as fast while listening: 1.10 every 2.9 s, against
        // 1.05 every 6 s.
        var peak = listening ? 1.10 : 1.05;
        var ms = listening ? 1450.0 : 3000.0;
        var sineInOut = new SineEase { EasingMode = EasingMode.EaseInOut };
        _glowSb = new Storyboard();
        _glowSb.Children.Add(Loop(_glow, nameof(_glow.ScaleX), 1.0, peak, ms, sineInOut));
        _glowSb.Children.Add(Loop(_glow, nameof(_glow.ScaleY), 1.0, peak, ms, sineInOut));
        _glowSb.Begin();
    }

    private void ApplyVoiceMotion()
    {
        // Start from rest whatever pose the state left behind.
        _stateSb?.Stop();
        _stateSb = null;
        _motion.TranslateX = _motion.TranslateY = 0.0;
        _motion.Rotation = 0.0;

        var sineInOut = new SineEase { EasingMode = EasingMode.EaseInOut };
        var reaction = new Storyboard();
        switch (_voice)
        {
            case CompanionVoiceState.Processing:
                // Thinking out loud: working to the right with a small tilt.
                reaction.Children.Add(Loop(_motion, nameof(_motion.TranslateX), 0.0, 3.5, 1700, sineInOut));
                reaction.Children.Add(Loop(_motion, nameof(_motion.Rotation), 0.0, 2.6, 1700, sineInOut));
                // Eyes up and away from the cursor while thinking, and back to centre
                // when processing ends.
                // Read before stopping: Stop puts the tween's end value back into the property.
                var gazeX0 = _gaze.TranslateX;
                var gazeY0 = _gaze.TranslateY;
                _gazeSb?.Stop();
                _gazeSb = null;
                // The resting gaze is centre, which the eyes return to when this loop stops.
                _gaze.TranslateX = _gaze.TranslateY = 0.0;
                // Starting from the current gaze lets the eyes drift up from where they were
                // looking, with no snap.
                reaction.Children.Add(Loop(_gaze, nameof(_gaze.TranslateX), gazeX0, 2.4,
                    2300, sineInOut));
                reaction.Children.Add(Loop(_gaze, nameof(_gaze.TranslateY), gazeY0, -0.6,
                    2300, sineInOut));
                break;
            case CompanionVoiceState.Responding:
                // Little announcing hop, repeating - the rhythm of speaking.
                reaction.Children.Add(Loop(_motion, nameof(_motion.TranslateY), 0.0, -5.0, 380, sineInOut));
                reaction.Children.Add(Loop(_motion, nameof(_motion.Rotation), 0.0, 1.4, 760, sineInOut));
                // Happy face while speaking.
                _eyesAreOpen = false;
                ApplyFace(200);
                break;
            case CompanionVoiceState.AwaitingUserStep:
                reaction.Children.Add(Loop(_motion, nameof(_motion.Rotation), 0.0, 3.2, 2400, sineInOut));
                break;
            // The empty reaction is never begun and _stateSb stays null. Idle and Listening have
            // no reaction motion.
            default:
                // Back to the resting pose: eyes forward like any other state.
                _gaze.TranslateX = _gaze.TranslateY = 0.0;
                return;
        }
        _stateSb = reaction;
        reaction.Begin();
    }

    /// <summary>Look at the user: glance toward the cursor when it is close
    /// enough for eye contact, otherwise hold still. Goes still while
    /// thinking. p is the cursor position in stage DIP, null when it
    /// leaves the stage.</summary>
    public void TrackPointer(Point? p)
    {
        if (!_awake) return;
        // A null point means the cursor has left the stage.
        if (_voice == CompanionVoiceState.Processing || p is not { } cursor)
        {
            Relax();
            return;
        }

        var dx = cursor.X - StageCentre.X;
        var dy = cursor.Y - StageCentre.Y;
        var dist = Math.Sqrt(dx * dx + dy * dy);
        if (dist > GazeReach)
        {
            Relax();
            return;
        }

        // Nearer the centre means a smaller glance. For example, a cursor at (256, 88) is 150 DIP
        // straight right: strength 0.5, ux 1, so the pupils shift 1.7, the body 1.5 and the tilt
        // is 1.1 degrees.
        var strength = Math.Min(1.0, dist / GazeReach);
        // A cursor exactly on the centre would divide by zero, so the direction is taken as zero
        // there.
        var ux = dist == 0 ? 0.0 : dx / dist;
        var uy = dist == 0 ? 0.0 : dy / dist;

        // Marking the look as held lets the next Relax run once. Relax returns early on every
        // later call until the cursor comes close again, so an out-of-reach cursor does not
        // restart the tween on every move.
        _relaxed = false;
        _eyesAreOpen = true;
        ApplyFace(250);

        var gazeX = ux * GazeTravelX * strength;
        var gazeY = uy * GazeTravelY * strength;
        var leanX = ux * LeanTravelX * strength;
        var tilt = ux * strength * LeanTiltDeg;
        const double inMs = 250.0;
        MoveGaze(gazeX, gazeY, leanX, tilt, inMs, new CubicEase { EasingMode = EasingMode.EaseOut });
    }

    /// <summary>Drift back to centre and let the look go.</summary>
    private void Relax()
    {
        if (_relaxed) return;
        _relaxed = true;
        _eyesAreOpen = false;
        ApplyFace(450);
        const double outMs = 450.0;
        MoveGaze(0, 0, 0, 0, outMs, new SineEase { EasingMode = EasingMode.EaseInOut });
    }

    /// <summary>
    /// Moves the eyes and the body lean to a new pose over ms. Every call replaces the previous
    /// gaze tween, and the new one starts from wherever the old one had got to, so a fast cursor
    /// never makes the pose jump.
    /// </summary>
    private void MoveGaze(double gazeX, double gazeY, double leanX, double tilt, double ms,
                          EasingFunctionBase ease)
    {
        // The eyes keep the body's rhythm while thinking; otherwise they
        // meet the buddy's own motion so the pair turns as one.
        var followsEyes = _voice != CompanionVoiceState.Processing;
        // Capture before stopping: Stop writes HandOff back into the
        // property and would strand the tween.
        var gazeX0 = _gaze.TranslateX;
        var gazeY0 = _gaze.TranslateY;
        var leanX0 = _lean.TranslateX;
        var tilt0 = _lean.Rotation;
        _gazeSb?.Stop();
        if (followsEyes)
        {
            // The final values are written as the base values before the tween starts, so the pose
            // stays put when this Storyboard is later stopped or replaced.
            _gaze.TranslateX = gazeX;
            _gaze.TranslateY = gazeY;
        }
        _lean.TranslateX = leanX;
        _lean.Rotation = tilt;
        var sb = new Storyboard();
        // While thinking, the gaze belongs to the Processing loop in _stateSb, so only the lean is
        // tweened here.
        if (followsEyes)
        {
            sb.Children.Add(Tween(_gaze, nameof(_gaze.TranslateX), gazeX0, gazeX, ms, ease));
            sb.Children.Add(Tween(_gaze, nameof(_gaze.TranslateY), gazeY0, gazeY, ms, ease));
        }
        sb.Children.Add(Tween(_lean, nameof(_lean.TranslateX), leanX0, leanX, ms, ease));
        sb.Children.Add(Tween(_lean, nameof(_lean.Rotation), tilt0, tilt, ms, ease));
        _gazeSb = sb;
        sb.Begin();
    }

    /// <summary>Hover: the cursor over the buddy gives it an attentive squint.
    /// Ignored while a poke's squint is running.</summary>
    public void SetHover(bool on)
    {
        // The hover is always remembered, even while asleep or mid-poke, so the end of a poke
        // restores the right face.
        _hovering = on;
        if (!_awake || _poking) return;
        _squinting = on;
        ApplyFace(180);
    }

    /// <summary>Poke: an elastic squash - quick flatten, overshoot the other
    /// way, settle. It squints while poked, and the normal face comes back
    /// a while after the bounce lands.</summary>
    public void Poke()
    {
        // A poke during a bounce or its squint is ignored, so only one poke runs at a time.
        if (!_awake || _poking) return;
        _poking = true;
        _squinting = true;
        ApplyFace(120);
        // The squint timer is armed only once the bounce completes, so a timer left over from an
        // earlier poke must not end this squint early.
        _squintTimer.Stop();

        var easeOut = new CubicEase { EasingMode = EasingMode.EaseOut };
        var sb = new Storyboard();
        sb.Children.Add(Frames(_squash, nameof(_squash.ScaleX), easeOut,
            (0, 1.0), (100, 1.14), (260, 0.92), (400, 1.06), (600, 1.0)));
        sb.Children.Add(Frames(_squash, nameof(_squash.ScaleY), easeOut,
            (0, 1.0), (100, 0.84), (260, 1.16), (400, 0.94), (600, 1.0)));
        sb.Completed += (_, _) =>
        {
            // The base value is reset before Stop releases the HoldEnd, so the buddy does not jump
            // when the animation lets go.
            _squash.ScaleX = _squash.ScaleY = 1.0;
            sb.Stop();
            // _pokeSb is cleared only if it still holds this bounce, so a newer poke's Storyboard
            // is never dropped.
            if (ReferenceEquals(_pokeSb, sb)) _pokeSb = null;
            // The bounce is over: let the look back once the squint has been
            // on long enough to read.
            _squintTimer.Interval = TimeSpan.FromMilliseconds(PokeSquintMs);
            _squintTimer.Start();
        };
        _pokeSb?.Stop();
        _pokeSb = sb;
        sb.Begin();
    }

    // --- expression ---

    private void ApplyFace(double ms)
    {
        // The transition uses the duration in force when Opacity is assigned, so the duration is
        // set first. Negative times become zero, which jumps between the faces.
        var f = TimeSpan.FromMilliseconds(Math.Max(ms, 0));
        _eyesOpenFade.Duration = f;
        _eyesHappyFade.Duration = f;
        // A squint always wins over open eyes. Both faces stay Visible and exactly one of them is
        // opaque.
        var open = _eyesAreOpen && !_squinting;
        _eyesOpen.Opacity = open ? 1.0 : 0.0;
        _eyesHappy.Opacity = open ? 0.0 : 1.0;
    }

    // --- blink ---

    private void ScheduleBlink()
    {
        _blinkTimer.Stop();
        if (!_awake) return;
        // Random.Next excludes its upper bound, so the gap between blinks is 2200 to 5600 ms
        // inclusive.
        _blinkTimer.Interval = TimeSpan.FromMilliseconds(_rng.Next(2200, 5601));
        _blinkTimer.Start();
    }

    private void Blink()
    {
        _blinkTimer.Stop();
        if (!_awake) return;
        // Only the open eyes carry the _eye transform, so the happy or squinting face is never
        // blinked. The next blink is scheduled either way.
        if (_eyesAreOpen && !_squinting)
        {
            _blinkSb?.Stop();
            var quadInOut = new QuadraticEase { EasingMode = EasingMode.EaseInOut };
            var d = BlinkCollapseMs;
            // A double blink runs 0 to 180 ms for the first blink, holds open until 210 ms, closes
            // at 300 ms and is open again at 390 ms.
            var blink = _rng.NextDouble() < DoubleBlinkChance
                ? Frames(_eye, nameof(_eye.ScaleY), quadInOut,
                    (0, 1.0), (d, 0.08), (2 * d, 1.0), (d + 120, 1.0),
                    (2 * d + 120, 0.08), (3 * d + 120, 1.0))
                : Frames(_eye, nameof(_eye.ScaleY), quadInOut,
                    (0, 1.0), (d, 0.08), (2 * d, 1.0));
            var sb = new Storyboard();
            sb.Children.Add(blink);
            _blinkSb = sb;
            sb.Begin();
        }
        ScheduleBlink();
    }

    // --- WinUI animation builders ---

    private static Point StageCentre => new(106f, 88f);

    /// <summary>One channel tween on transform property <paramref name="property"/>.</summary>
    private static DoubleAnimation Tween(DependencyObject target, string property,
                                         double from, double to, double ms, EasingFunctionBase ease)
        => Build(target, property, from, to, ms, ease, forever: false);

    /// <summary>Forever channel tween that reverses.</summary>
    private static DoubleAnimation Loop(DependencyObject target, string property,
                                        double from, double to, double ms, EasingFunctionBase ease)
        => Build(target, property, from, to, ms, ease, forever: true);

    private static DoubleAnimation Build(DependencyObject target, string property,
                                         double from, double to, double ms,
                                         EasingFunctionBase ease, bool forever)
    {
        var a = new DoubleAnimation
        {
            From = from,
            To = to,
            Duration = TimeSpan.FromMilliseconds(ms),
            EasingFunction = ease,
            AutoReverse = forever,
            // RepeatBehavior.Forever plus AutoReverse means one full cycle
            // (go and back) per pass.
            RepeatBehavior = forever ? RepeatBehavior.Forever : new RepeatBehavior(1),
            FillBehavior = FillBehavior.HoldEnd,
            EnableDependentAnimation = true
        };
        Storyboard.SetTarget(a, target);
        Storyboard.SetTargetProperty(a, property);
        return a;
    }

    /// <summary>Key-frame tween on transform property <paramref name="property"/>;
    /// each frame is (ms from start, value), eased by <paramref name="ease"/>.</summary>
    private static DoubleAnimationUsingKeyFrames Frames(
        DependencyObject target, string property, EasingFunctionBase ease, params (double Ms, double Value)[] frames)
    {
        var a = new DoubleAnimationUsingKeyFrames
        {
            FillBehavior = FillBehavior.HoldEnd,
            EnableDependentAnimation = true
        };
        // Key times are absolute milliseconds from the start, so frames must be listed in
        // ascending time.
        foreach (var (ms, value) in frames)
            a.KeyFrames.Add(new EasingDoubleKeyFrame
            {
                KeyTime = KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(ms)),
                Value = value,
                EasingFunction = ease
            });
        Storyboard.SetTarget(a, target);
        Storyboard.SetTargetProperty(a, property);
        return a;
    }
}
