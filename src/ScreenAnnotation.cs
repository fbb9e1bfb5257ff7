using System.Drawing;

namespace IxvoLin;

/// <summary>
/// Something drawn over the screen while Evronix talks: ink strokes in physical screen pixels,
/// appearing <see cref="AppearDelay"/> seconds after <see cref="CreatedAt"/>.
/// </summary>
public sealed class ScreenAnnotation
{
    private ScreenAnnotation(IReadOnlyList<PointF[]> strokes, float scale, double appearDelay, DateTimeOffset createdAt)
    {
        Strokes = strokes;
        Scale = scale;
        AppearDelay = appearDelay;
        CreatedAt = createdAt;
    }

    /// <summary>Each stroke a polyline in screen pixels.</summary>
    public IReadOnlyList<PointF[]> Strokes { get; }

    /// <summary>The monitor's scale (1.0 at 100%), so the ink keeps its weight at any DPI.</summary>
    public float Scale { get; }

    /// <summary>Seconds after <see cref="CreatedAt"/> when the ink appears.</summary>
    public double AppearDelay { get; }

    public DateTimeOffset CreatedAt { get; }

    public static ScreenAnnotation InkStrokes(List<PointF[]> strokes, float scale, double appearDelay, DateTimeOffset createdAt) =>
        new(strokes, scale, appearDelay, createdAt);

    /// <summary>Whether the ink is due by <paramref name="now"/>.</summary>
    public bool IsShownAt(DateTimeOffset now) => now >= CreatedAt + TimeSpan.FromSeconds(AppearDelay);
}
