/*
 * Draws one glyph as up to three stacked XAML Path shapes inside a Grid that is Size points
 * square. Every dependency property change calls Rebuild, which clears the children and picks a
 * view box and stroke width. It then sorts the markup strings from Shapes into fill, hole, stroke
 * and knock groups and adds the fill, stroke and knock Paths in that order, so later layers paint
 * over earlier ones. Shapes returns hand-written markup for two glyphs and otherwise looks up
 * LucideIconData.Shapes, letting FilledRole choose roles when Filled is set. MakePath parses the
 * strings and scales them from view-box units to points.
 */
using System;
using System.Collections.Generic;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.Foundation;
using Windows.UI;
using Path = Microsoft.UI.Xaml.Shapes.Path;

namespace IxvoLin;

/// <summary>
/// XAML render of one catalogued glyph. Shapes come from LucideIconData.
/// </summary>
internal sealed class LucideIcon : Grid
{
    /// <summary>
    /// All six properties are created through Register, so changing any one of them triggers a full
    /// Rebuild.
    /// </summary>
    public static readonly DependencyProperty GlyphProperty = Register(
        nameof(Glyph), typeof(LucideGlyph), LucideGlyph.Circle);
    public static readonly DependencyProperty SizeProperty = Register(
        nameof(Size), typeof(double), 12.0);
    public static readonly DependencyProperty WeightProperty = Register(
        nameof(Weight), typeof(LucideWeight), LucideWeight.Regular);
    public static readonly DependencyProperty FilledProperty = Register(
        nameof(Filled), typeof(bool), false);
    public static readonly DependencyProperty ForegroundProperty = Register(
        nameof(Foreground), typeof(Brush), null);
    public static readonly DependencyProperty KnockBrushProperty = Register(
        nameof(KnockBrush), typeof(Brush), null);

    /// <summary>
    /// These colours are used only when Foreground or KnockBrush is null, and each Rebuild creates
    /// a new brush from them.
    /// </summary>
    private static readonly Color DefaultForeground = Color.FromArgb(255, 248, 248, 248);
    private static readonly Color DefaultKnock = Color.FromArgb(255, 14, 17, 23);

    public LucideIcon()
    {
        // Purely visual.
        IsHitTestVisible = false;
        // The constructor rebuilds once so the default Circle glyph at 12 points appears before
        // any property is set.
        Rebuild();
    }

    public LucideGlyph Glyph { get => (LucideGlyph)GetValue(GlyphProperty); set => SetValue(GlyphProperty, value); }
    public double Size { get => (double)GetValue(SizeProperty); set => SetValue(SizeProperty, value); }
    public LucideWeight Weight { get => (LucideWeight)GetValue(WeightProperty); set => SetValue(WeightProperty, value); }
    public bool Filled { get => (bool)GetValue(FilledProperty); set => SetValue(FilledProperty, value); }
    public Brush Foreground { get => (Brush)GetValue(ForegroundProperty); set => SetValue(ForegroundProperty, value); }
    public Brush KnockBrush { get => (Brush)GetValue(KnockBrushProperty); set => SetValue(KnockBrushProperty, value); }

    /// <summary>
    /// The change callback ignores the old and new values and always rebuilds everything from the
    /// current property values.
    /// </summary>
    private static DependencyProperty Register(string name, Type type, object fallback)
        => DependencyProperty.Register(name, type, typeof(LucideIcon),
            new PropertyMetadata(fallback, (d, _) => ((LucideIcon)d).Rebuild()));

    /// <summary>
    /// Widths are in view-box units before scaling. Regular and any unlisted weight get 2.0.
    /// </summary>
    private static double StrokeFor(LucideWeight weight) => weight switch
    {
        LucideWeight.Light => 1.5,
        LucideWeight.Medium => 2.1,
        LucideWeight.Semibold => 2.3,
        LucideWeight.Bold => 2.6,
        _ => 2.0,
    };

    private void Rebuild()
    {
        Children.Clear();

        // The Grid takes Size as both its width and its height, so the view box maps onto a
        // square.
        double pt = Size;
        Width = pt;
        Height = pt;

        Brush foreground = Foreground ?? new SolidColorBrush(DefaultForeground);
        Brush knock = KnockBrush ?? new SolidColorBrush(DefaultKnock);

        // For example, Size 12 with a 24-unit box gives scale 0.5, and a Regular stroke becomes
        // 2.0 × 0.5 = 1.0. HexagonGrid at Size 12 gives scale 0.75 and a stroke of 1.25 × 0.75 =
        // 0.9375.
        double viewBox = Glyph == LucideGlyph.HexagonGrid ? 16.0 : 24.0;
        double scale = pt / viewBox;
        double stroke = (Glyph == LucideGlyph.HexagonGrid ? 1.25 : StrokeFor(Weight)) * scale;

        var fillMarkups = new List<string>();
        var holeMarkups = new List<string>();
        var strokeMarkups = new List<string>();
        var knockMarkups = new List<string>();

        foreach (var (markup, role) in Shapes())
        {
            switch (role)
            {
                case Role.Fill: fillMarkups.Add(markup); break;
                case Role.Hole: holeMarkups.Add(markup); break;
                case Role.Stroke: strokeMarkups.Add(markup); break;
                case Role.Knock: knockMarkups.Add(markup); break;
            }
        }

        // Holes are drawn only when at least one fill part exists. Hole parts without a fill are
        // dropped.
        if (fillMarkups.Count > 0)
        {
            // Silhouette fills carry their own holes as evenodd subpaths.
            fillMarkups.AddRange(holeMarkups);
            // The fill Path also strokes with the foreground, so its edge matches the weight of
            // the outlined parts.
            Children.Add(MakePath(fillMarkups, scale, stroke, foreground, foreground));
        }
        if (strokeMarkups.Count > 0)
        {
            Children.Add(MakePath(strokeMarkups, scale, stroke, foreground, null));
        }
        // The knock Path is added last so it paints over the filled silhouette.
        if (knockMarkups.Count > 0)
        {
            // Knockout marks are opaque strokes in the knock brush.
            Children.Add(MakePath(knockMarkups, scale, stroke, knock, null));
        }
    }

    private IEnumerable<(string Markup, Role Role)> Shapes()
    {
        switch (Glyph)
        {
            // MicFill ignores Filled and always draws a filled capsule with an outlined stand.
            case LucideGlyph.MicFill:
                // Silhouette grammar: the capsule is filled, the stand is
                // outline.
                yield return ("M8.5 5.5A3.5 3.5 0 0 1 15.5 5.5V11A3.5 3.5 0 0 1 8.5 11Z", Role.Fill);
                yield return ("M18.5 11a6.5 6.5 0 0 1-13 0", Role.Stroke);
                yield return ("M12 17.5V21.5", Role.Stroke);
                yield break;
            case LucideGlyph.HexagonGrid:
                // Hand built closed circles.
                yield return (Circle(8, 8, 1.95), Role.Stroke);
                for (int i = 0; i < 6; i++)
                {
                    double theta = i * Math.PI / 3;
                    yield return (Circle(8 + 4.55 * Math.Cos(theta), 8 + 4.55 * Math.Sin(theta), 1.95), Role.Stroke);
                }
                yield break;
        }

        // An uncatalogued glyph yields nothing, which leaves an empty Grid of the requested size.
        if (!LucideIconData.Shapes.TryGetValue(Glyph, out string[] parts))
        {
            yield break;
        }
        for (int i = 0; i < parts.Length; i++)
        {
            // When unfilled, every part is an outline. When filled, the part's index decides its
            // role.
            yield return (parts[i], Filled ? FilledRole(Glyph, i) : Role.Stroke);
        }
    }

    // The catalogued filled silhouettes. Holes are cut out with evenodd;
    // knockout parts are drawn over the fill.
    private static Role FilledRole(LucideGlyph glyph, int index) => glyph switch
    {
        LucideGlyph.House => index == 0 ? Role.Hole : Role.Fill,
        LucideGlyph.Settings => index == 0 ? Role.Fill : Role.Hole,
        LucideGlyph.CircleUser => index == 0 ? Role.Fill : Role.Hole,
        LucideGlyph.Mail => index == 1 ? Role.Fill : Role.Knock,
        LucideGlyph.CircleAlert or LucideGlyph.TriangleAlert
            or LucideGlyph.FileText or LucideGlyph.BadgeCheck => index == 0 ? Role.Fill : Role.Knock,
        LucideGlyph.Lock => index == 0 ? Role.Fill : Role.Stroke,
        LucideGlyph.Gift => index == 1 ? Role.Knock : Role.Fill,
        LucideGlyph.SkipBack => index == 0 ? Role.Fill : Role.Stroke,
        LucideGlyph.SkipForward => index == 1 ? Role.Fill : Role.Stroke,
        _ => Role.Fill,
    };

    // Two half arcs close a circle of radius r around (cx, cy).
    private static string Circle(double cx, double cy, double r)
        => string.Format(System.Globalization.CultureInfo.InvariantCulture,
            "M{0} {1}a{2} {2} 0 1 0 {3} 0a{2} {2} 0 1 0 {4} 0z",
            cx - r, cy, r, 2 * r, -2 * r);

    private static Path MakePath(List<string> markups, double scale, double stroke, Brush strokeBrush, Brush fillBrush)
    {
        // With the even-odd rule, a hole subpath lying inside a fill subpath renders transparent.
        GeometryGroup group = new() { FillRule = FillRule.EvenOdd };
        // The transform scales only the geometry and not the pen. This is why the stroke width is
        // multiplied by scale beforehand.
        group.Transform = new ScaleTransform { ScaleX = scale, ScaleY = scale };
        foreach (string markup in markups)
        {
            // XamlBindingHelper.ConvertValue parses each string as XAML path markup into a
            // Geometry.
            group.Children.Add((Geometry)XamlBindingHelper.ConvertValue(typeof(Geometry), markup));
        }
        // Left and top alignment keep the path origin at the Grid's corner, so view-box
        // coordinates land where expected.
        return new Path
        {
            Data = group,
            Stroke = strokeBrush,
            Fill = fillBrush,
            StrokeThickness = stroke,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
        };
    }

    /// <summary>
    /// Fill and Hole share the fill Path, Stroke becomes an outline in the foreground, and Knock
    /// becomes an outline in the knock brush.
    /// </summary>
    private enum Role { Fill, Hole, Stroke, Knock }
}
