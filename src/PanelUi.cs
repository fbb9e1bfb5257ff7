using System.Numerics;
using Microsoft.UI.Composition;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Windows.UI;

namespace IxvoLin;

/// <summary>
/// The panel's building blocks: text, icons, stacks and grids, brushes, cards, rows, pills and
/// glows, each in the look every window shares.
/// </summary>
internal static class PanelUi
{
    private static FontFamily? s_uiFont;

    /// <summary>One device pixel in DIPs; the panel sets it from its DPI.</summary>
    public static double Hairline { get; set; } = 1;

    public static FontFamily UiFont => s_uiFont ??= new FontFamily("Segoe UI Variable Text, Segoe UI");

    // MARK: Colours

    public static Color C(uint argb) =>
        Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);

    public static SolidColorBrush B(uint argb) => new(C(argb));

    /// <summary>The colour with its alpha multiplied by <paramref name="opacity"/>.</summary>
    public static SolidColorBrush B(uint argb, double opacity) => new(WithAlpha(C(argb), opacity * (argb >> 24) / 255.0));

    public static Color WithAlpha(Color color, double alpha) =>
        Color.FromArgb((byte)Math.Round(Math.Clamp(alpha, 0, 1) * 255), color.R, color.G, color.B);

    // MARK: Text

    public static TextBlock Text(string text, double size, uint argb, Windows.UI.Text.FontWeight? weight = null) =>
        Text(text, size, B(argb), weight);

    public static TextBlock Text(string text, double size, Brush brush, Windows.UI.Text.FontWeight? weight = null) => new()
    {
        Text = text,
        FontSize = size,
        Foreground = brush,
        FontWeight = weight ?? FontWeights.Normal,
        FontFamily = UiFont,
        VerticalAlignment = VerticalAlignment.Center,
    };

    /// <summary>A text whose "**" pairs are set semibold.</summary>
    public static TextBlock Rich(string markdownBold, double size, uint argb) => SetRich(Text("", size, argb), markdownBold);

    /// <summary>
    /// Text between "**" pairs is set semibold. For example, "Type with **Ctrl ×2** and…" splits
    /// into ["Type with ", "Ctrl ×2", " and…"], and index 1 is bold.
    /// </summary>
    public static TextBlock SetRich(TextBlock block, string text)
    {
        // Both the plain text and the old inlines are cleared, so repeated calls do not stack
        // runs.
        block.Text = "";
        block.Inlines.Clear();
        var parts = text.Split("**");
        for (var i = 0; i < parts.Length; i++)
        {
            // Empty pieces from adjacent or edge markers are skipped, but the index still
            // advances, so bold and plain keep alternating correctly.
            if (parts[i].Length == 0) continue;
            var run = new Run { Text = parts[i] };
            // Odd indices lie between an opening and a closing marker. With an unmatched final
            // "**", the remaining text is bold.
            if (i % 2 == 1) run.FontWeight = FontWeights.SemiBold;
            block.Inlines.Add(run);
        }
        return block;
    }

    /// <summary>Wraps the text, ending in an ellipsis after <paramref name="maxLines"/> lines (0: no limit).</summary>
    public static TextBlock Wrap(TextBlock text, int maxLines = 0)
    {
        text.TextWrapping = TextWrapping.Wrap;
        text.MaxLines = maxLines;
        text.TextTrimming = maxLines > 0 ? TextTrimming.CharacterEllipsis : TextTrimming.None;
        return text;
    }

    public static TextBlock Mono(TextBlock text)
    {
        text.FontFamily = new FontFamily("Cascadia Mono, Consolas");
        text.IsTextSelectionEnabled = true;
        return text;
    }

    public static double LineHeightFor(double fontSize) => Math.Round(fontSize * 4 / 3, 1);

    // MARK: Icons

    public static LucideIcon Icon(LucideGlyph glyph, double size, uint argb, LucideWeight weight = LucideWeight.Regular, bool filled = false) =>
        Icon(glyph, size, B(argb), weight, filled);

    public static LucideIcon Icon(LucideGlyph glyph, double size, Brush brush, LucideWeight weight = LucideWeight.Regular, bool filled = false) => new()
    {
        Glyph = glyph,
        Size = size,
        Foreground = brush,
        Weight = weight,
        Filled = filled,
        VerticalAlignment = VerticalAlignment.Center,
    };

    /// <summary>A glyph for a menu item: the Lucide outline drawn as an SVG image.</summary>
    public static IconElement LucideMenuIcon(LucideGlyph glyph, double size, uint argb)
    {
        string paths = string.Concat(LucideIconData.Shapes[glyph].Select(d => $"<path d=\"{d}\"/>"));
        string svg = $"<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"#{argb & 0xFFFFFF:X6}\" "
            + $"stroke-opacity=\"{(argb >> 24) / 255.0:0.###}\" stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\">{paths}</svg>";
        var source = new SvgImageSource { RasterizePixelWidth = size * 4, RasterizePixelHeight = size * 4 };
        var stream = new Windows.Storage.Streams.InMemoryRandomAccessStream();
        _ = LoadSvgAsync(source, stream, svg);
        return new ImageIcon { Source = source, Width = size, Height = size };
    }

    private static async Task LoadSvgAsync(SvgImageSource source, Windows.Storage.Streams.InMemoryRandomAccessStream stream, string svg)
    {
        using var writer = new Windows.Storage.Streams.DataWriter(stream);
        writer.WriteString(svg);
        await writer.StoreAsync();
        writer.DetachStream();
        stream.Seek(0);
        await source.SetSourceAsync(stream);
    }

    // MARK: Layout

    public static StackPanel VStack(double spacing, params UIElement[] children) => Stack(Orientation.Vertical, spacing, children);

    public static StackPanel HStack(double spacing, params UIElement[] children) => Stack(Orientation.Horizontal, spacing, children);

    private static StackPanel Stack(Orientation orientation, double spacing, UIElement[] children)
    {
        var stack = new StackPanel { Orientation = orientation, Spacing = spacing };
        foreach (var child in children) stack.Children.Add(child);
        return stack;
    }

    /// <summary>A grid of columns, each "auto", "*" (or "2*") or a width in points.</summary>
    public static Grid Columns(double columnSpacing, params string[] widths)
    {
        var grid = new Grid { ColumnSpacing = columnSpacing };
        foreach (var width in widths) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = Length(width) });
        return grid;
    }

    /// <summary>A grid of rows, each "auto", "*" (or "2*") or a height in points.</summary>
    public static Grid Rows(params string[] heights)
    {
        var grid = new Grid();
        foreach (var height in heights) grid.RowDefinitions.Add(new RowDefinition { Height = Length(height) });
        return grid;
    }

    private static GridLength Length(string spec) => spec switch
    {
        "auto" => GridLength.Auto,
        _ when spec.EndsWith('*') => new GridLength(spec.Length == 1 ? 1 : double.Parse(spec[..^1], System.Globalization.CultureInfo.InvariantCulture), GridUnitType.Star),
        _ => new GridLength(double.Parse(spec, System.Globalization.CultureInfo.InvariantCulture)),
    };

    public static T At<T>(this T element, int column) where T : FrameworkElement
    {
        Grid.SetColumn(element, column);
        return element;
    }

    public static FrameworkElement Row(FrameworkElement element, int row)
    {
        Grid.SetRow(element, row);
        return element;
    }

    public static void Add(Grid grid, params FrameworkElement[] children)
    {
        foreach (var child in children) grid.Children.Add(child);
    }

    public static ScrollViewer Scroll(UIElement content) => new()
    {
        Content = content,
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        HorizontalScrollMode = ScrollMode.Disabled,
    };

    /// <summary>A one-pixel divider.</summary>
    public static FrameworkElement Rule(uint argb = 0x0FFFFFFF) => new Border
    {
        Height = Hairline,
        Background = B(argb),
        HorizontalAlignment = HorizontalAlignment.Stretch,
    };

    // MARK: Cards and rows

    public static Border Card(UIElement content, uint fill = 0x0AFFFFFF, uint border = 0x0FFFFFFF, double radius = 14, Thickness pad = default) => new()
    {
        Child = content,
        Background = B(fill),
        BorderBrush = B(border),
        BorderThickness = new Thickness(Hairline),
        CornerRadius = new CornerRadius(radius),
        Padding = pad,
    };

    /// <summary>
    /// A settings row on a card: an icon (blue when asked), a title over a subtitle, and the
    /// trailing element, or a chevron when there is none.
    /// </summary>
    public static CardRowParts CardRow(LucideGlyph glyph, bool iconBlue, string title, string subtitle, FrameworkElement? trailing)
    {
        var icon = Icon(glyph, 15, iconBlue ? 0xFF3B82F6u : 0xBFF8F8F8u, LucideWeight.Medium, iconBlue);
        var titleText = Text(title, 13, 0xFFF8F8F8, FontWeights.SemiBold);
        var subtitleText = Text(subtitle, 11.5, 0x85F8F8F8);
        var texts = VStack(2, titleText, subtitleText);
        texts.VerticalAlignment = VerticalAlignment.Center;
        trailing ??= Icon(LucideGlyph.ChevronRight, 11, 0x6BF8F8F8, LucideWeight.Semibold);
        trailing.VerticalAlignment = VerticalAlignment.Center;

        var layout = Columns(11, "auto", "*", "auto");
        Add(layout, icon.At(0), texts.At(1), trailing.At(2));
        var card = Card(layout, pad: new Thickness(14, 11, 14, 11));
        card.Background = EvronixRetroFinish.CardFill();
        card.BorderBrush = EvronixRetroFinish.CardRim();
        return new CardRowParts(card, icon, titleText, subtitleText, layout);
    }

    /// <summary>The whole card row as one button that lifts its wash on hover.</summary>
    public static PanelButton AsRowButton(CardRowParts row) => new()
    {
        Content = row.Card,
        Hover = PanelHover.Row,
        PlateRadius = row.Card.CornerRadius.TopLeft,
        HorizontalAlignment = HorizontalAlignment.Stretch,
        HorizontalContentAlignment = HorizontalAlignment.Stretch,
    };

    /// <summary>A centred note for a list with nothing in it: a glyph, a title and a line under it.</summary>
    public static StackPanel EmptyState(LucideGlyph glyph, string title, string body)
    {
        LucideIcon note = Icon(glyph, 18, 0x85F8F8F8, LucideWeight.Medium, false);
        note.HorizontalAlignment = HorizontalAlignment.Center;
        TextBlock heading = Text(title, 13, 0xBFF8F8F8, FontWeights.SemiBold);
        heading.HorizontalAlignment = HorizontalAlignment.Center;
        TextBlock hint = Wrap(Text(body, 12, 0x85F8F8F8));
        hint.HorizontalAlignment = HorizontalAlignment.Center;
        hint.TextAlignment = TextAlignment.Center;
        StackPanel empty = VStack(5, note, heading, hint);
        empty.HorizontalAlignment = HorizontalAlignment.Center;
        empty.VerticalAlignment = VerticalAlignment.Center;
        return empty;
    }

    public static ProgressRing Spinner(double size, uint argb) => new()
    {
        Width = size,
        Height = size,
        MinWidth = 0,
        MinHeight = 0,
        IsActive = true,
        Foreground = B(argb),
        VerticalAlignment = VerticalAlignment.Center,
    };

    /// <summary>An entry field on the input finish: a glyph, then the box stripped of its chrome.</summary>
    public static FrameworkElement Field(LucideGlyph glyph, TextBox box, string placeholder)
    {
        StripChrome(box, placeholder);
        AutomationProperties.SetName(box, placeholder);
        var layout = Columns(8, "auto", "*");
        Add(layout, Icon(glyph, 13, 0x85F8F8F8, LucideWeight.Medium).At(0), box.At(1));
        return new Border
        {
            Child = layout,
            Background = EvronixRetroFinish.FieldFill(),
            BorderBrush = EvronixRetroFinish.FieldRim(),
            BorderThickness = new Thickness(Hairline),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(11, 8, 11, 8),
        };
    }

    /// <summary>A bare text field: no border, no box, and the panel's own ink.</summary>
    public static void StripChrome(TextBox input, string placeholder)
    {
        SolidColorBrush faint = B(0x40FFFFFF);
        SolidColorBrush ink = B(0xFFF8F8F8);
        SolidColorBrush clear = B(0x00FFFFFF);

        foreach (string state in new[] { "", "PointerOver", "Focused", "Disabled" })
        {
            input.Resources["TextControlBackground" + state] = clear;
            input.Resources["TextControlBorderBrush" + state] = clear;
            input.Resources["TextControlForeground" + state] = ink;
            input.Resources["TextControlPlaceholderForeground" + state] = faint;
        }

        input.Resources["TextControlBorderThemeThicknessFocused"] = new Thickness(0);
        input.Resources["TextControlThemeMinHeight"] = 0d;

        input.FontFamily = UiFont;
        input.FontSize = 13;
        input.Foreground = ink;
        input.Background = clear;
        input.BorderThickness = new Thickness(0);
        input.Padding = new Thickness(0);
        input.MinHeight = 0;
        input.VerticalAlignment = VerticalAlignment.Center;
        input.PlaceholderText = placeholder;
        input.IsSpellCheckEnabled = false;
        input.SelectionHighlightColor = B(0xFF2563EB);
    }

    // MARK: Buttons

    /// <summary>
    /// A round button: a disc (index 0 of its grid) under the glyph (index 1), brightening and
    /// growing by <paramref name="hoverScale"/> on hover.
    /// </summary>
    public static PanelButton CircleButton(LucideGlyph glyph, double size, double iconSize, uint background, LucideWeight weight, double hoverScale)
    {
        SolidColorBrush fill = B(background);
        Ellipse disc = new Ellipse { Width = size, Height = size, Fill = fill };

        LucideIcon icon = Icon(glyph, iconSize, 0xBFF8F8F8, weight, false);
        icon.HorizontalAlignment = HorizontalAlignment.Center;

        Grid holder = new Grid { Width = size, Height = size };
        holder.Children.Add(disc);
        holder.Children.Add(icon);

        PanelButton button = new PanelButton
        {
            Content = holder,
            Width = size,
            Height = size,
            Hover = PanelHover.Control,
            HoverScale = hoverScale,
            VerticalAlignment = VerticalAlignment.Center,
        };
        button.HoverBrushes.Add(fill);
        return button;
    }

    /// <summary>A row's icon tile: the glossy chip disc (index 0) under the glyph.</summary>
    public static Grid GlassRowIcon(LucideGlyph glyph, double size)
    {
        Grid tile = new Grid { Width = size, Height = size, VerticalAlignment = VerticalAlignment.Center };
        tile.Children.Add(Glossy(new Ellipse { Width = size, Height = size }));
        LucideIcon icon = Icon(glyph, Math.Round(size * 0.47), 0xFFF8F8F8, LucideWeight.Medium, false);
        icon.HorizontalAlignment = HorizontalAlignment.Center;
        tile.Children.Add(icon);
        return tile;
    }

    /// <summary>The glossy chip finish on a disc, so every round button matches the rest of the app.</summary>
    public static Ellipse Glossy(Ellipse disc)
    {
        disc.Fill = EvronixRetroFinish.ChipFill(false);
        disc.Stroke = EvronixRetroFinish.ChipRim();
        disc.StrokeThickness = 0.75;
        return disc;
    }

    public static PanelButton PrimaryPill(string label, uint bg, double fontSize) =>
        Pill(Text(label, fontSize, 0xFFFFFFFF, FontWeights.SemiBold), bg);

    public static PanelButton SecondaryPill(string label, uint foreground, uint background, double fontSize) =>
        Pill(Text(label, fontSize, foreground, FontWeights.SemiBold), background);

    private static PanelButton Pill(TextBlock label, uint background)
    {
        SolidColorBrush fill = B(background);
        var button = new PanelButton
        {
            Content = label,
            Background = fill,
            Capsule = true,
            Padding = new Thickness(14, 6, 14, 6),
            Hover = PanelHover.Control,
            HoverScale = 1.04,
        };
        button.HoverBrushes.Add(fill);
        return button;
    }

    public static Border Capsule(UIElement content, uint background, double padX, double padY) => RoundEnds(new Border
    {
        Child = content,
        Background = B(background),
        Padding = new Thickness(padX, padY, padX, padY),
    });

    /// <summary>Round ends that track the border's height as it resizes.</summary>
    public static Border RoundEnds(Border border)
    {
        border.SizeChanged += (_, e) => border.CornerRadius = EndsFor(e.NewSize.Height);
        return border;
    }

    /// <summary>Half the height gives fully round ends, so a 32 pt tall shape gets a radius of 16.</summary>
    public static CornerRadius EndsFor(double height) => new(height / 2);

    // MARK: Glows

    /// <summary>
    /// A coloured glow cast by <paramref name="caster"/>'s shape, drawn in a layer at the back of
    /// <paramref name="host"/>, so anything the host holds or gets later sits above it.
    /// </summary>
    public static DropShadow Glow(Grid host, Shape caster, Color color, double opacity, double blurRadius, double offsetY = 0)
    {
        var layer = new Grid { IsHitTestVisible = false };
        host.Children.Insert(0, layer);

        Compositor compositor = ElementCompositionPreview.GetElementVisual(host).Compositor;
        DropShadow shadow = compositor.CreateDropShadow();
        shadow.Mask = caster.GetAlphaMask();
        shadow.Color = color;
        shadow.Opacity = (float)opacity;
        shadow.BlurRadius = (float)blurRadius;
        shadow.Offset = new Vector3(0, (float)offsetY, 0);

        SpriteVisual sprite = compositor.CreateSpriteVisual();
        sprite.Shadow = shadow;
        void Fit() => sprite.Size = new Vector2((float)caster.ActualWidth, (float)caster.ActualHeight);
        caster.SizeChanged += (_, _) => Fit();
        if (!double.IsNaN(caster.Width)) sprite.Size = new Vector2((float)caster.Width, (float)caster.Height);
        ElementCompositionPreview.SetElementChildVisual(layer, sprite);
        return shadow;
    }

    /// <summary>Moves a glow to a new colour and opacity, from wherever it is now.</summary>
    public static void AnimateGlow(DropShadow shadow, Color color, double opacity, double milliseconds)
    {
        var compositor = shadow.Compositor;
        var colour = compositor.CreateColorKeyFrameAnimation();
        colour.InsertKeyFrame(1, color, Ease(compositor));
        colour.Duration = TimeSpan.FromMilliseconds(milliseconds);
        shadow.StartAnimation("Color", colour);
        var fade = compositor.CreateScalarKeyFrameAnimation();
        fade.InsertKeyFrame(1, (float)opacity, Ease(compositor));
        fade.Duration = TimeSpan.FromMilliseconds(milliseconds);
        shadow.StartAnimation("Opacity", fade);
    }

    public static void AnimateBlur(DropShadow shadow, double blur, double milliseconds)
    {
        var compositor = shadow.Compositor;
        var animation = compositor.CreateScalarKeyFrameAnimation();
        // A single end keyframe animates from the current BlurRadius, so a change of selection
        // halfway through continues from where the blur is rather than jumping.
        animation.InsertKeyFrame(1, (float)blur, Ease(compositor));
        animation.Duration = TimeSpan.FromMilliseconds(milliseconds);
        shadow.StartAnimation("BlurRadius", animation);
    }

    private static CubicBezierEasingFunction Ease(Compositor compositor) =>
        compositor.CreateCubicBezierEasingFunction(new Vector2(0.42f, 0), new Vector2(0.58f, 1));
}

/// <summary>The memory list's row surfaces.</summary>
internal static class PanelTheme
{
    /// <summary>A row at rest: clear, so the card shows through.</summary>
    public const uint Surface = 0x00FFFFFF;

    /// <summary>The faint wash under a hovered row.</summary>
    public const uint ToggleThumb = 0x12FFFFFF;
}
