using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using System;
using System.Collections.Generic;
using System.Numerics;
using Windows.Foundation;
using Windows.UI;

namespace IxvoLin;

/// <summary>
/// The panel's one clickable shape. Nothing here carries a stock background, border or
/// pressed state: the control template below replaces the default chrome entirely.
/// </summary>
internal class PanelButton : Button
{
    static readonly TimeSpan HoverDuration = TimeSpan.FromMilliseconds(140);

    // Two named parts: a Plate that carries the hover wash and never hit-tests, and a
    // Presenter fed templated-parent properties.
    const string TemplateXaml = """
        <ControlTemplate xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation"
                         xmlns:x="http://schemas.microsoft.com/winfx/2006/xaml"
                         TargetType="Button">
            <Grid Background="Transparent">
                <Border x:Name="Plate" IsHitTestVisible="False" Background="#00FFFFFF" />
                <ContentPresenter x:Name="Presenter"
                                  Background="{TemplateBinding Background}"
                                  BorderBrush="{TemplateBinding BorderBrush}"
                                  BorderThickness="{TemplateBinding BorderThickness}"
                                  CornerRadius="{TemplateBinding CornerRadius}"
                                  Padding="{TemplateBinding Padding}"
                                  Content="{TemplateBinding Content}"
                                  ContentTemplate="{TemplateBinding ContentTemplate}"
                                  HorizontalContentAlignment="{TemplateBinding HorizontalContentAlignment}"
                                  VerticalContentAlignment="{TemplateBinding VerticalContentAlignment}" />
            </Grid>
        </ControlTemplate>
        """;

    static ControlTemplate? s_template;

    Border? _plate;
    ContentPresenter? _presenter;
    bool _hovered;
    bool _fillTransition;
    bool _selected;
    double _plateRadius;

    public PanelButton()
    {
        // The template is parsed once and shared by every instance.
        s_template ??= (ControlTemplate)XamlReader.Load(TemplateXaml);
        Template = s_template;
        // A transparent brush, not a null one, so the whole presenter area takes pointer input.
        Background = new SolidColorBrush(Color.FromArgb(0, 0, 0, 0));
        BorderThickness = new Thickness(0);
        Padding = default;
        CornerRadius = default;
        MinWidth = 0;
        MinHeight = 0;
        HorizontalContentAlignment = HorizontalAlignment.Stretch;
        VerticalContentAlignment = VerticalAlignment.Center;
        ProtectedCursor = InputSystemCursor.Create(InputSystemCursorShape.Hand);
        ScaleTransition = new Vector3Transition { Duration = HoverDuration };
        SizeChanged += (_, e) =>
        {
            // The zoom scales around the centre. Without this it would grow from the top-left
            // corner. It is recomputed on every resize.
            CenterPoint = new Vector3(
                (float)e.NewSize.Width / 2,
                (float)e.NewSize.Height / 2,
                0);
            if (Capsule)
            {
                CornerRadius = PanelUi.EndsFor(e.NewSize.Height);
            }
        };
    }

    /// <summary>How the button reacts to hover. Toggle controls use None.</summary>
    public PanelHover Hover { get; set; }
    /// <summary>Capsule corners track the height as the button resizes.</summary>
    public bool Capsule { get; set; }
    /// <summary>Scale on hover; NaN means the default (1.01 for rows, 1.12 for controls).</summary>
    public double HoverScale { get; set; } = double.NaN;
    /// <summary>Corner radius of the plate behind the button.</summary>
    public double PlateRadius
    {
        get => _plateRadius;
        set
        {
            _plateRadius = value;
            // Before the template is applied the value is only stored. OnApplyTemplate copies it
            // to the plate.
            if (_plate is not null)
            {
                _plate.CornerRadius = new CornerRadius(value);
            }
        }
    }
    /// <summary>Backgrounds that brighten on hover. Each colour at its first hover is remembered
    /// and restored when a hover ends.</summary>
    public List<SolidColorBrush> HoverBrushes { get; } = new();
    /// <summary>Animates changes of the content background as well as the wash.</summary>
    public bool FillTransition
    {
        get => _fillTransition;
        set
        {
            _fillTransition = value;
            ApplyFillTransition();
        }
    }
    public TimeSpan FillDuration { get; set; } = HoverDuration;

    /// <summary>The on/off look of a segment: a lit face and full ink when selected, a clear face
    /// and dimmed ink when not.</summary>
    public bool Selected
    {
        get => _selected;
        set
        {
            _selected = value;
            Background = new SolidColorBrush(value ? Color.FromArgb(26, 255, 255, 255) : Color.FromArgb(0, 255, 255, 255));
            if (Content is TextBlock text)
            {
                text.Foreground = new SolidColorBrush(value ? Color.FromArgb(255, 248, 248, 248) : Color.FromArgb(133, 248, 248, 248));
            }
        }
    }

    public bool IsHovered => _hovered;
    public event Action<bool>? HoverChanged;

    protected override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        _plate = GetTemplateChild("Plate") as Border;
        _presenter = GetTemplateChild("Presenter") as ContentPresenter;
        if (_plate is not null)
        {
            _plate.CornerRadius = new CornerRadius(_plateRadius);
            // The wash fades in and out over 140ms instead of snapping.
            _plate.BackgroundTransition = new BrushTransition { Duration = HoverDuration };
        }
        ApplyFillTransition();
    }

    void ApplyFillTransition()
    {
        if (_presenter is not null)
        {
            // FillDuration is read only here. Changing it later has no effect until FillTransition
            // is set again or the template is reapplied.
            _presenter.BackgroundTransition = _fillTransition
                ? new BrushTransition { Duration = FillDuration }
                : null;
        }
    }

    protected override void OnPointerEntered(PointerRoutedEventArgs e)
    {
        base.OnPointerEntered(e);
        SetHovered(true);
    }

    protected override void OnPointerExited(PointerRoutedEventArgs e)
    {
        base.OnPointerExited(e);
        SetHovered(false);
    }

    protected override void OnPointerCaptureLost(PointerRoutedEventArgs e)
    {
        base.OnPointerCaptureLost(e);
        var point = e.GetCurrentPoint(this).Position;
        // Losing capture, as on a press released or cancelled, only ends the hover when the
        // pointer is outside the bounds. Inside the bounds the button stays lit.
        if (point.X < 0 || point.Y < 0 || point.X > ActualWidth || point.Y > ActualHeight)
        {
            SetHovered(false);
        }
    }

    protected override void OnPointerCanceled(PointerRoutedEventArgs e)
    {
        base.OnPointerCanceled(e);
        SetHovered(false);
    }

    /// <summary>Drops the hover state without a pointer event, for when the app deactivates.</summary>
    public void ResetHover()
    {
        SetHovered(false);
    }

    void SetHovered(bool hovered)
    {
        // Repeated enters or exits are ignored. HoverChanged therefore fires only on a real
        // change.
        if (_hovered == hovered)
        {
            return;
        }
        _hovered = hovered;
        switch (Hover)
        {
            case PanelHover.Row:
            case PanelHover.Lift:
                if (_plate is not null)
                {
                    _plate.Background = new SolidColorBrush(hovered
                        ? Color.FromArgb(18, 255, 255, 255)
                        : Color.FromArgb(0, 255, 255, 255));
                }
                ApplyScale(hovered, 1.01);
                break;
            case PanelHover.Control:
                Brighten(hovered);
                ApplyScale(hovered, 1.12);
                break;
        }
        HoverChanged?.Invoke(hovered);
    }

    void ApplyScale(bool hovered, double fallback)
    {
        // Leaving the hover always returns the scale to 1, whatever HoverScale is.
        float scale = hovered ? (float)(double.IsNaN(HoverScale) ? fallback : HoverScale) : 1;
        Scale = new Vector3(scale, scale, 1);
    }

    // Background solid <-> solid at 0.14s: each reached colour is the rest colour with its
    // alpha multiplied by 1.4, capped at 255.
    readonly Dictionary<SolidColorBrush, Color> _restColors = new();

    void Brighten(bool hovered)
    {
        foreach (var brush in HoverBrushes)
        {
            if (hovered)
            {
                // The rest colour is captured at the first hover only, so an enter during the
                // exit's fade does not store a partly brightened colour as the rest.
                _restColors.TryAdd(brush, brush.Color);
            }
            // A brush added to HoverBrushes during a hover has no remembered rest colour, so the
            // exit leaves it untouched.
            if (!_restColors.TryGetValue(brush, out var rest))
            {
                continue;
            }
            // Rest alpha 100 brightens to 140, and alpha 200 would reach 280, so it is capped at
            // 255. RGB stays the same.
            var target = hovered
                ? Color.FromArgb((byte)Math.Min(255, Math.Round(rest.A * 1.4)), rest.R, rest.G, rest.B)
                : rest;
            AnimateColor(brush, target);
        }
    }

    /// <summary>Animates a brush's solid colour (0.14s, easeOut) instead of swapping it abruptly.</summary>
    internal static void AnimateColor(SolidColorBrush brush, Color to, double milliseconds = 140)
    {
        // EnableDependentAnimation is required because a brush Color animation runs on the UI
        // thread; without it the storyboard does not run. A new storyboard is started on each
        // call.
        var animation = new ColorAnimation
        {
            To = to,
            Duration = TimeSpan.FromMilliseconds(milliseconds),
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
            EnableDependentAnimation = true,
        };
        Storyboard.SetTarget(animation, brush);
        Storyboard.SetTargetProperty(animation, "Color");
        new Storyboard { Children = { animation } }.Begin();
    }
}

/// <summary>
/// The panel's toggle: a flat button whose track fills with the accent and whose knob
/// slides across, both over 150ms. Track and knob sit in a grid so each part animates
/// on its own.
/// </summary>
internal sealed class PanelToggle : PanelButton
{
    static readonly TimeSpan Motion = TimeSpan.FromMilliseconds(150);

    readonly Border _track;
    readonly Border _knob;
    Color _onColor;
    bool _isOn;

    public PanelToggle(Color onColor)
    {
        _onColor = onColor;
        Hover = PanelHover.None;
        Width = 28;
        Height = 16;
        HorizontalAlignment = HorizontalAlignment.Right;
        VerticalAlignment = VerticalAlignment.Center;
        _track = new Border
        {
            Width = 28,
            Height = 16,
            CornerRadius = new CornerRadius(8),
            Background = new SolidColorBrush(Color.FromArgb(51, 255, 255, 255)),
            BackgroundTransition = new BrushTransition { Duration = Motion },
        };
        _knob = new Border
        {
            Width = 14,
            Height = 14,
            CornerRadius = new CornerRadius(7),
            Background = new SolidColorBrush(Color.FromArgb(255, 255, 255, 255)),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            Translation = new Vector3(1, 0, 0),
            TranslationTransition = new Vector3Transition { Duration = Motion },
        };
        Content = new Grid
        {
            Width = 28,
            Height = 16,
            Children = { _track, _knob },
        };
        // IsOn is flipped first, so Toggled receives the new state.
        Click += (_, _) => { IsOn = !IsOn; Toggled?.Invoke(_isOn); };
        // A disabled toggle stays visible but dimmed to 45%.
        IsEnabledChanged += (_, _) => Opacity = IsEnabled ? 1 : 0.45;
    }

    /// <summary>Changing the accent while the toggle is on recolours the track immediately.</summary>
    public Color OnColor
    {
        get => _onColor;
        set
        {
            _onColor = value;
            // While off the new accent is only stored, and it is used the next time the toggle
            // turns on.
            if (_isOn)
            {
                _track.Background = new SolidColorBrush(value);
            }
        }
    }

    public event Action<bool>? Toggled;

    public bool IsOn
    {
        get => _isOn;
        set
        {
            _isOn = value;
            // Setting IsOn in code also animates, through the track and knob transitions. Toggled
            // is not raised.
            _track.Background = new SolidColorBrush(value ? _onColor : Color.FromArgb(51, 255, 255, 255));
            // A 14 pt knob on a 28 pt track leaves 1 pt at each side. 1 is the off position and 28
            // − 14 − 1 = 13 is the on position.
            _knob.Translation = new Vector3(value ? 13 : 1, 0, 0);
        }
    }
}

/// <summary>
/// Geometry and motion for the panel: the caret-wrapped shell outline, an under-damped
/// spring (0.36s response, 0.68 damping) and a cubic Bezier easing evaluator.
/// </summary>
internal static class PanelMotion
{
    public const double CaretHeight = 9;
    public const double CaretHalfWidth = 10;
    public const double BodyRadius = 22;

    // Where the caret's straight sides meet its rounded 3 pt tip, measured from the tip.
    const double TipTx = 2.0069;
    const double TipTy = 1.8062;

    /// <summary>
    /// The shell's outline. CaretEdge None is a plain rounded rectangle with corners of up
    /// to BodyRadius. Top and Bottom wrap a caret of CaretHeight × CaretHalfWidth into the
    /// wall centred on tipX (kept 34 pt inside each side), with corners of up to BodyRadius;
    /// Bottom mirrors the shape vertically so the caret points downward. The outline runs
    /// clockwise in screen coordinates.
    /// </summary>
    public static PathGeometry Outline(double left, double top, double right, double bottom, double tipX, CaretEdge edge)
    {
        var width = right - left;
        if (edge == CaretEdge.None)
        {
            // For a 100 × 30 shape the radius is min(22, 50, 15) = 15.
            var points = Math.Min(BodyRadius, Math.Min(width / 2, (bottom - top) / 2));
            return RoundedRect(left, top, right, bottom, points);
        }
        // Bottom is the vertical mirror image of top across the midline (y -> top + bottom - y).
        // Radii and clamping do not change under the reflection; the arc sweep flips.
        var mirror = edge == CaretEdge.Bottom;
        double P(double y) => mirror ? top + bottom - y : y;
        // Wall is where the body's top edge sits below the caret's tip. In Bottom mode P moves it
        // to the lower edge.
        var wall = top + CaretHeight; // unmirrored depth, mirrored below
        // Max(0) keeps the radius non-negative when the body below the caret is shorter than
        // nothing. Width / 2 stops opposite corners from overlapping.
        var radius = Math.Max(0, Math.Min(BodyRadius, Math.Min(width / 2, (bottom - wall) / 2)));
        // The tip is clamped so the caret never runs into a corner arc.
        var tipXc = ClampTip(tipX, left, right);
        // Mirroring across the midline reverses the outline's orientation. Every arc therefore has
        // to sweep the other way to stay convex.
        var sweep = mirror ? SweepDirection.Counterclockwise : SweepDirection.Clockwise;
        var figure = new PathFigure { StartPoint = new Point(left + radius, P(wall)), IsClosed = true, IsFilled = true };
        // Every coordinate is given unmirrored and passed through P; Arc's radius is either the
        // corner radius or the 3 pt caret tip.
        void Line(double x, double y) => figure.Segments.Add(new LineSegment { Point = new Point(x, P(y)) });
        void Arc(double x, double y, double radius) => figure.Segments.Add(new ArcSegment
        {
            Point = new Point(x, P(y)),
            Size = new Size(radius, radius),
            SweepDirection = sweep,
        });
        // Order matters: the figure goes clockwise from the top-left corner, up the caret, over
        // its rounded 3 pt tip, along the wall, then around the four corners. Reordering the
        // segments would cross the outline.
        Line(tipXc - CaretHalfWidth, wall);
        Line(tipXc - TipTx, top + TipTy);
        Arc(tipXc + TipTx, top + TipTy, 3);
        Line(tipXc + CaretHalfWidth, wall);
        Line(right - radius, wall);
        Arc(right, wall + radius, radius);
        Line(right, bottom - radius);
        Arc(right - radius, bottom, radius);
        Line(left + radius, bottom);
        Arc(left, bottom - radius, radius);
        Line(left, wall + radius);
        Arc(left + radius, wall, radius);
        var geometry = new PathGeometry();
        geometry.Figures.Add(figure);
        return geometry;
    }

    /// <summary>Keeps the caret tip 34 pt inside each side.</summary>
    public static double ClampTip(double tipX, double left, double right) =>
        Math.Clamp(tipX, left + BodyRadius + CaretHalfWidth + 2, right - BodyRadius - CaretHalfWidth - 2);

    /// <summary>
    /// r must not exceed half the width or height, or the corner arcs overlap. Outline clamps it
    /// before calling.
    /// </summary>
    public static PathGeometry RoundedRect(double left, double top, double right, double bottom, double r)
    {
        var figure = new PathFigure { StartPoint = new Point(left + r, top), IsClosed = true, IsFilled = true };
        void Line(double x, double y) => figure.Segments.Add(new LineSegment { Point = new Point(x, y) });
        void Arc(double x, double y) => figure.Segments.Add(new ArcSegment
        {
            Point = new Point(x, y),
            Size = new Size(r, r),
            SweepDirection = SweepDirection.Clockwise,
        });
        Line(right - r, top);
        Arc(right, top + r);
        Line(right, bottom - r);
        Arc(right - r, bottom);
        Line(left + r, bottom);
        Arc(left, bottom - r);
        Line(left, top + r);
        Arc(left + r, top);
        var geometry = new PathGeometry();
        geometry.Figures.Add(figure);
        return geometry;
    }

    /// <summary>
    /// Fractional progress of an under-damped spring at `seconds` after a step.
    /// Slight overshoot before settling.
    /// </summary>
    public static double Spring(double seconds, double response = 0.36, double damping = 0.68)
    {
        // Before the step, and at it, progress is 0.
        if (seconds <= 0)
        {
            return 0;
        }
        // With response 0.36s, omega = 2π / 0.36 ≈ 17.45 rad/s.
        var omega = 2 * Math.PI / response;
        // Damping must stay below 1. At 1 or above, the square root is of zero or a negative
        // number and the result is infinite or NaN.
        var damped = omega * Math.Sqrt(1 - damping * damping);
        var envelope = Math.Exp(-damping * omega * seconds);
        // The sine term makes the slope start at zero. Progress then overshoots 1 slightly and
        // decays toward it.
        return 1 - envelope * (Math.Cos(damped * seconds) + damping * omega / damped * Math.Sin(damped * seconds));
    }

    /// <summary>
    /// Evaluates a cubic Bezier easing curve (x1, y1, x2, y2) at input time x.
    /// </summary>
    public static double CubicBezier(double x1, double y1, double x2, double y2, double x)
    {
        // These are the x or y coordinates of a cubic Bezier whose endpoints are fixed at 0 and 1.
        // Only the two control values vary.
        double Curve(double h, double i, double t) =>
            3 * h * t * (1 - t) * (1 - t) + 3 * i * t * t * (1 - t) + t * t * t;
        double Slope(double j, double k, double t) =>
            3 * j * (1 - t) * (1 - t) + 6 * (k - j) * t * (1 - t) + 3 * (1 - k) * t * t;

        // Inputs outside 0..1 are clamped to the curve's endpoints.
        if (x <= 0)
        {
            return 0;
        }
        if (x >= 1)
        {
            return 1;
        }
        // Newton's method starts from t = x, which is exact for a linear curve. It runs at most 8
        // steps and stops on a small error or a near-flat slope.
        var t = x;
        for (var iteration = 0; iteration < 8; iteration++)
        {
            var error = Curve(x1, x2, t) - x;
            if (Math.Abs(error) < 1e-6)
            {
                break;
            }
            var slope = Slope(x1, x2, t);
            if (Math.Abs(slope) < 1e-6)
            {
                break;
            }
            t = Math.Clamp(t - error / slope, 0, 1);
        }
        // Bisection fallback for the flat regions Newton steps over.
        var low = 0.0;
        var high = 1.0;
        // This is skipped when Newton already landed within 1e-5. Otherwise the interval is halved
        // up to 20 times around t.
        for (var iteration = 0; iteration < 20 && Math.Abs(Curve(x1, x2, t) - x) > 1e-5; iteration++)
        {
            if (Curve(x1, x2, t) < x)
            {
                low = t;
            }
            else
            {
                high = t;
            }
            t = (low + high) / 2;
        }
        // The solved parameter t maps the input time to output progress through the y control
        // values.
        return Curve(y1, y2, t);
    }

    /// <summary>The ease-out curve Bezier(0.2, 0.9, 0.3, 1.0) as a fold-height factor.</summary>
    public static double HeightEase(double x) => CubicBezier(0.2, 0.9, 0.3, 1, x);
}
