using System.Runtime.InteropServices.WindowsRuntime;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.UI;

namespace IxvoLin;

/// <summary>
/// The rail's reflection of the wallpaper beside the panel: a faint sheen of its colours down the
/// rail, and a lit rim along the rail's edge that follows the page's height as it changes.
/// </summary>
internal sealed class RailReflection
{
    private const double SheenAlpha = 0.10;
    private const double RimAlpha = 0.45;

    private IReadOnlyList<Color> _colors = [];
    private WriteableBitmap? _sheen;
    private WriteableBitmap? _rim;
    private double _sourceHeight;

    /// <summary>A one-pixel-wide strip of the wallpaper's colours, for the rail's glass.</summary>
    public ImageSource? Sheen => _sheen;

    /// <summary>A one-pixel-wide lit edge, brightest at the top and gone by the page's bottom.</summary>
    public ImageSource? Rim => _rim;

    /// <summary>Takes new colours (top to bottom) for a rail <paramref name="height"/> DIPs tall at this scale.</summary>
    public void SetSource(IReadOnlyList<Color> colors, double scale, double height)
    {
        _colors = colors;
        _sourceHeight = height;
        int rows = Math.Max(1, (int)Math.Ceiling(height * scale));
        _sheen = new WriteableBitmap(1, rows);
        _rim = new WriteableBitmap(1, rows);
        Write(_sheen, row => Premultiplied(ColourAt(row / (double)rows), SheenAlpha));
        RenderRim(height);
    }

    /// <summary>Redraws the rim in its bitmap for a page <paramref name="height"/> DIPs tall; nothing before a source is set.</summary>
    public void RenderRim(double height)
    {
        if (_rim is null || _colors.Count == 0) return;
        int rows = _rim.PixelHeight;
        double end = Math.Clamp(height / _sourceHeight, 0, 1) * rows;
        Write(_rim, row =>
        {
            double fade = row >= end ? 0 : 1 - row / end;
            Color lit = Lighter(ColourAt(row / (double)rows));
            return Premultiplied(lit, RimAlpha * fade);
        });
    }

    /// <summary>The sampled colour at a fraction of the way down, blended between samples.</summary>
    private Color ColourAt(double fraction)
    {
        if (_colors.Count == 1) return _colors[0];
        double at = fraction * (_colors.Count - 1);
        int i = Math.Min((int)at, _colors.Count - 2);
        double t = at - i;
        Color a = _colors[i], b = _colors[i + 1];
        byte Mix(byte x, byte y) => (byte)Math.Round(x + (y - x) * t);
        return Color.FromArgb(255, Mix(a.R, b.R), Mix(a.G, b.G), Mix(a.B, b.B));
    }

    /// <summary>Halfway to white, so the edge reads as light catching the glass.</summary>
    private static Color Lighter(Color c) => Color.FromArgb(255, (byte)((c.R + 255) / 2), (byte)((c.G + 255) / 2), (byte)((c.B + 255) / 2));

    private static (byte B, byte G, byte R, byte A) Premultiplied(Color c, double alpha) =>
        ((byte)(c.B * alpha), (byte)(c.G * alpha), (byte)(c.R * alpha), (byte)(255 * alpha));

    /// <summary>Writes each row's pixel into the bitmap's own buffer, so an Image showing it keeps showing it.</summary>
    private static void Write(WriteableBitmap bitmap, Func<int, (byte B, byte G, byte R, byte A)> pixel)
    {
        var bytes = new byte[bitmap.PixelWidth * bitmap.PixelHeight * 4];
        for (int row = 0; row < bitmap.PixelHeight; row++)
        {
            var (b, g, r, a) = pixel(row);
            for (int x = 0; x < bitmap.PixelWidth; x++)
            {
                int i = (row * bitmap.PixelWidth + x) * 4;
                bytes[i] = b; bytes[i + 1] = g; bytes[i + 2] = r; bytes[i + 3] = a;
            }
        }
        using (var stream = bitmap.PixelBuffer.AsStream())
        {
            stream.Write(bytes, 0, bytes.Length);
        }
        bitmap.Invalidate();
    }
}
