using Windows.Graphics.Imaging;
using Windows.UI;

namespace IxvoLin.Services;

/// <summary>
/// The wallpaper's colours beside the panel, so its glass can reflect them, and the vivid accent
/// taken from them.
/// </summary>
internal static class WallpaperTint
{
    /// <summary>How many colours are read down the wallpaper's height.</summary>
    private const int Samples = 24;

    /// <summary>
    /// The wallpaper's colours from top to bottom, in the column under <paramref name="anchor"/>;
    /// the desktop's plain colour when there is no wallpaper picture.
    /// </summary>
    public static async Task<IReadOnlyList<Color>> SampleAsync(NativeMethods.POINT anchor)
    {
        try
        {
            if (NativeMethods.WallpaperPath() is { } path && File.Exists(path))
            {
                var file = await Windows.Storage.StorageFile.GetFileFromPathAsync(path);
                using var stream = await file.OpenReadAsync();
                var decoder = await BitmapDecoder.CreateAsync(stream);
                const uint columns = 32;
                var pixels = await decoder.GetPixelDataAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Ignore,
                    new BitmapTransform { ScaledWidth = columns, ScaledHeight = Samples, InterpolationMode = BitmapInterpolationMode.Fant },
                    ExifOrientationMode.RespectExifOrientation, ColorManagementMode.DoNotColorManage);
                byte[] bgra = pixels.DetachPixelData();
                int column = Column(anchor, (int)columns);
                return Enumerable.Range(0, Samples)
                    .Select(row => (row * (int)columns + column) * 4)
                    .Select(i => Color.FromArgb(255, bgra[i + 2], bgra[i + 1], bgra[i]))
                    .ToList();
            }
            uint plain = NativeMethods.DesktopColour();
            return [Color.FromArgb(255, (byte)plain, (byte)(plain >> 8), (byte)(plain >> 16))];
        }
        catch (Exception ex)
        {
            Logger.Log("Wallpaper", "not read: " + ex.GetType().Name);
            return [];
        }
    }

    /// <summary>The vivid accent of the sampled colours, as 0xAARRGGBB.</summary>
    public static uint Accent(IReadOnlyList<Color> colors)
    {
        byte[] bgra = colors.SelectMany(c => new[] { c.B, c.G, c.R, c.A }).ToArray();
        Color vivid = Vivid(bgra);
        return (uint)vivid.A << 24 | (uint)vivid.R << 16 | (uint)vivid.G << 8 | vivid.B;
    }

    /// <summary>The wallpaper column under the anchor, across the monitor it is on (the primary's width when unknown).</summary>
    private static int Column(NativeMethods.POINT anchor, int columns)
    {
        var monitor = NativeMethods.MonitorRects().FirstOrDefault(r => anchor.X >= r.Left && anchor.X < r.Right);
        double across = monitor.Width > 0 ? (anchor.X - monitor.Left) / (double)monitor.Width : 0.5;
        return Math.Clamp((int)(across * columns), 0, columns - 1);
    }

    // The pixels (a cover, or the wallpaper near the panel) are averaged; the hue of
    // that average is kept and its saturation and brightness brought up to
    // a strength a wash can show.
    public static Color Vivid(byte[] bgra)
    {
        double red = 0;
        double green = 0;
        double blue = 0;
        int pixels = bgra.Length / 4;
        if (pixels == 0)
        {
            return EvronixNotchViews.MusicTint;
        }

        for (int i = 0; i < bgra.Length; i += 4)
        {
            blue += bgra[i];
            green += bgra[i + 1];
            red += bgra[i + 2];
        }

        // Each average is turned into 0..1. An all-black cover gives 0 for all three, with no hue,
        // and falls to the floors below.
        red /= pixels * 255.0;
        green /= pixels * 255.0;
        blue /= pixels * 255.0;

        double max = Math.Max(red, Math.Max(green, blue));
        double min = Math.Min(red, Math.Min(green, blue));
        double delta = max - min;
        double hue = 0;
        if (delta > 0)
        {
            if (max == red)
            {
                hue = ((green - blue) / delta) % 6;
            }
            else if (max == green)
            {
                hue = (blue - red) / delta + 2;
            }
            else
            {
                hue = (red - green) / delta + 4;
            }

            hue *= 60;
            if (hue < 0)
            {
                hue += 360;
            }
        }

        double saturation = max > 0 ? delta / max : 0;
        // Saturation is boosted by half, then held between 0.45 and 1. A grey cover at 0 and a
        // muted one at 0.2 both come out at 0.45, while 0.5 becomes 0.75.
        saturation = Math.Min(Math.Max(saturation * 1.5, 0.45), 1);
        // Brightness is held in 0.55–0.80, so a dark cover still tints and a light one does not
        // wash out.
        double value = Math.Clamp(max, 0.55, 0.80);
        double chroma = value * saturation;
        // This is the standard HSV to RGB step. Example: hue 30, value 0.8, saturation 0.5 gives
        // chroma 0.4, x 0.2 and match 0.4, so the colour is (0.8, 0.6, 0.4).
        double x = chroma * (1 - Math.Abs((hue / 60) % 2 - 1));
        double match = value - chroma;

        (double r1, double g1, double b1) = hue switch
        {
            < 60 => (chroma, x, 0d),
            < 120 => (x, chroma, 0d),
            < 180 => (0d, chroma, x),
            < 240 => (0d, x, chroma),
            < 300 => (x, 0d, chroma),
            _ => (chroma, 0d, x)
        };
        return Color.FromArgb(
            255,
            (byte)Math.Round((r1 + match) * 255),
            (byte)Math.Round((g1 + match) * 255),
            (byte)Math.Round((b1 + match) * 255));
    }
}
