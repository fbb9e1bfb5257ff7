/*
 * Renders an EvronixLook into a premultiplied bitmap. Render sizes the picture from the stage,
 * margin and scale and draws into a separate layer. It copies that layer onto the result at the
 * look's opacity. Draw applies one lift, turn and squash transform about the pivot for the body,
 * face, sweat and sheet. It then restores the transform, so sparkles, orbiting stars or hearts and
 * the badge stay upright. Hop is independent of drawing: it turns a phase into a lift and two
 * squash factors.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace IxvoLin;

/// <summary>
/// Draws Evronix: a rounded blue body on a 118×108 stage with dark eyes, and whatever its look
/// asks for on the frame (expression, halo, badge, sparkles and the rest).
/// </summary>
internal static class EvronixArt
{
    /// <summary>Evronix's own blue, the body and the resting glow.</summary>
    public static readonly Color Blue = Color.FromArgb(255, 59, 130, 246);

    internal const float StageWidth = 118, StageHeight = 108;
    // The scale and squash pivot, low on the body, as the notch animates it.
    internal const float PivotX = 59, PivotY = 84;
    internal static readonly float[] EyeCentres = { 42, 76 };
    internal const float EyeY = 50;
    private const float EyeW = 10.5f, EyeH = 12.5f;
    private static readonly Color EyeInk = Color.FromArgb(255, 14, 15, 18);
    private static readonly RectangleF Body = new(14, 18, 90, 82);

    /// <summary>
    /// The look drawn into a 32bpp premultiplied bitmap of the stage plus <paramref name="margin"/>
    /// units on every side, at <paramref name="scale"/> pixels per unit.
    /// </summary>
    public static Bitmap Render(in EvronixLook look, float scale, float margin)
    {
        // Rounded up so the whole stage plus margins fits. For example, scale 2 and margin 10 give
        // (118 + 20) × 2 = 276 by (108 + 20) × 2 = 256 pixels. The Math.Max keeps the size at
        // least 1 pixel when the scale is zero or negative.
        int width = Math.Max(1, (int)Math.Ceiling((StageWidth + 2 * margin) * scale));
        int height = Math.Max(1, (int)Math.Ceiling((StageHeight + 2 * margin) * scale));
        var picture = new Bitmap(width, height, PixelFormat.Format32bppPArgb);
        // Everything is drawn into this layer first, so the opacity below applies once to the
        // finished figure. If each shape were drawn translucent, overlapping parts such as the
        // eyes over the body would show through each other.
        using (var layer = new Bitmap(width, height, PixelFormat.Format32bppPArgb))
        {
            using (var g = Graphics.FromImage(layer))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                // TranslateTransform prepends by default, so points are offset by the margin in
                // stage units before scaling. This matches the size worked out above.
                g.ScaleTransform(scale, scale);
                g.TranslateTransform(margin, margin);
                Draw(g, look);
            }
            using var target = Graphics.FromImage(picture);
            using var fade = new ImageAttributes();
            // Only the alpha row is changed from the identity matrix. Alpha is clamped to 0–255
            // and divided by 255, so 128 draws the figure at about half opacity.
            fade.SetColorMatrix(new ColorMatrix { Matrix33 = Math.Clamp(look.Alpha, 0, 255) / 255f });
            // The layer is copied at the same size, pixel for pixel, with only the fade applied.
            target.DrawImage(layer, new Rectangle(0, 0, width, height), 0, 0, width, height, GraphicsUnit.Pixel, fade);
        }
        // The caller owns the returned bitmap and must dispose it.
        return picture;
    }

    /// <summary>
    /// A hop over its phase (0 to 1): a crouch, a leap of up to 12 units with a stretch, and a
    /// squashed landing that settles back to rest.
    /// </summary>
    public static (float Up, float SquashX, float SquashY) Hop(float phase)
    {
        phase = Math.Clamp(phase, 0, 1);
        if (phase < 0.2f)
        {
            // The crouch eases in on a quarter sine over the first fifth of the phase. For
            // example, phase 0.1 gives sin(π/4) ≈ 0.707, so the width is 1.057 and the height
            // 0.929.
            float crouch = MathF.Sin(phase / 0.2f * MathF.PI / 2);
            return (0, 1 + 0.08f * crouch, 1 - 0.10f * crouch);
        }
        if (phase < 0.75f)
        {
            // Air time runs from 0 to 1 across phases 0.2 to 0.75. The lift follows a half sine
            // that peaks at 12 units at phase 0.475. The stretch is a triangle that is greatest at
            // that same midpoint.
            float air = (phase - 0.2f) / 0.55f;
            float stretch = 1 - MathF.Abs(2 * air - 1);
            return (12 * MathF.Sin(air * MathF.PI), 1 - 0.05f * stretch, 1 + 0.07f * stretch);
        }
        float land = (phase - 0.75f) / 0.25f;
        // The landing squash rises and then dies away, because the sine is damped by (1 − land).
        // At phase 1 it is zero, giving (0, 1, 1), the rest pose.
        float squash = MathF.Sin(land * MathF.PI) * (1 - land);
        return (0, 1 + 0.07f * squash, 1 - 0.09f * squash);
    }

    private static void Draw(Graphics g, in EvronixLook look)
    {
        // Saved so the body's transform can be undone before the floating parts are drawn.
        var saved = g.Save();
        // The body moves as one: lifted, turned and squashed about its pivot.
        g.TranslateTransform(0, -look.Lift);
        // Each call prepends, so a point is moved to the pivot, scaled, turned, moved back, and
        // only then lifted. The lift therefore stays straight up whatever the rotation.
        g.TranslateTransform(PivotX, PivotY);
        g.RotateTransform(look.Rotation);
        g.ScaleTransform(look.ScaleX, look.ScaleY);
        g.TranslateTransform(-PivotX, -PivotY);

        // The halo is drawn before the body so that it sits behind it.
        if (look.Halo) DrawHalo(g, look.Glow);
        DrawBody(g, look.Glow);
        if (look.Blush > 0) DrawBlush(g, look.Blush);
        if (look.Eyes == EvronixEyes.None) CutEyeHoles(g);
        else DrawEyes(g, look);
        DrawMouth(g, look);
        if (look.Sweat) DrawSweat(g);
        // A negative Document hides the sheet; 0 and above give its progress.
        if (look.Document >= 0) DrawDocument(g, look.Document);
        g.Restore(saved);

        // What floats round the body stays upright.
        if (look.Sparkles) DrawSparkles(g, look.Time, look.SparklesSince, look.Orbit);
        if (look.Stars) DrawOrbiting(g, look.Time, heart: false);
        if (look.Hearts) DrawOrbiting(g, look.Time, heart: true);
        // The badge's age is measured from BadgeSince, which drives its pop-in.
        if (look.Badge != EvronixBadge.None) DrawBadge(g, look.Badge, look.BadgeColor, look.Time - look.BadgeSince);
    }

    private static GraphicsPath RoundedRect(RectangleF r, float radius) =>
        EvronixVoiceStatus.RoundedRect(r.X, r.Y, r.Width, r.Height, radius);

    private static void DrawHalo(Graphics g, Color glow)
    {
        // The halo extends 16 units beyond the body on each side. It fades from alpha 110 of the
        // glow colour at the centre to transparent at the edge.
        var area = RectangleF.Inflate(Body, 16, 16);
        using var path = new GraphicsPath();
        path.AddEllipse(area);
        using var brush = new PathGradientBrush(path)
        {
            CenterColor = Color.FromArgb(110, glow),
            SurroundColors = [Color.FromArgb(0, glow)],
        };
        g.FillPath(brush, path);
    }

    private static void DrawBody(Graphics g, Color glow)
    {
        using var shape = RoundedRect(Body, 34);
        // The body is shaded top to bottom, from Blue lightened 35% to Blue darkened 25%. For
        // example, red 59 lightens to 59 + 196 × 0.35 ≈ 128.
        using var fill = new LinearGradientBrush(Body, Lighten(Blue, 0.35f), Darken(Blue, 0.25f), LinearGradientMode.Vertical);
        g.FillPath(fill, shape);
        // A gloss across the top of the body.
        var gloss = new RectangleF(Body.Left + 16, Body.Top + 6, Body.Width - 32, 18);
        using var glossShape = RoundedRect(gloss, 9);
        using var glossFill = new LinearGradientBrush(gloss, Color.FromArgb(90, Color.White), Color.FromArgb(0, Color.White), LinearGradientMode.Vertical);
        g.FillPath(glossFill, glossShape);
        // The rim takes the glow colour rather than Blue, so a change of glow shows as an outline
        // too.
        using var rim = new Pen(Color.FromArgb(150, Lighten(glow, 0.3f)), 1.5f);
        g.DrawPath(rim, shape);
    }

    private static void DrawBlush(Graphics g, float blush)
    {
        // Blush 0–1 maps to alpha 0–110; 0.5 gives 55. The cheeks are centred under each eye, 9
        // units below the eye line.
        using var pink = new SolidBrush(Color.FromArgb((int)(Math.Clamp(blush, 0, 1) * 110), 255, 120, 150));
        foreach (float x in EyeCentres)
            g.FillEllipse(pink, x - 9, EyeY + 9, 18, 7);
    }

    private static void DrawEyes(Graphics g, in EvronixLook look)
    {
        using var ink = new SolidBrush(EyeInk);
        using var line = new Pen(EyeInk, 2.6f) { StartCap = LineCap.Round, EndCap = LineCap.Round };
        // Gaze −1 to 1 moves both eyes together by at most 3.4 units sideways and 2.6 up or down.
        float gazeX = Math.Clamp(look.GazeX, -1, 1) * 3.4f, gazeY = Math.Clamp(look.GazeY, -1, 1) * 2.6f;
        // Spiral eyes turn at 6 radians per second of look time.
        float turn = (float)look.Time * 6;
        for (int i = 0; i < EyeCentres.Length; i++)
        {
            float x = EyeCentres[i] + gazeX, y = EyeY + gazeY;
            // A wink draws the second eye, at x 76, as a happy arc and keeps the first open.
            var eyes = look.Eyes == EvronixEyes.Wink ? (i == 1 ? EvronixEyes.Happy : EvronixEyes.Open) : look.Eyes;
            switch (eyes)
            {
                case EvronixEyes.Open:
                    float open = Math.Clamp(look.Blink, 0, 1);
                    // Blink is an openness from 0 to 1. Below 0.15 the eye becomes a flat line;
                    // otherwise its height scales, so 0.5 gives 6.25 units.
                    if (open < 0.15f) g.DrawLine(line, x - EyeW / 2, y, x + EyeW / 2, y);
                    else
                    {
                        float h = EyeH * open;
                        g.FillEllipse(ink, x - EyeW / 2, y - h / 2, EyeW, h);
                        using var shine = new SolidBrush(Color.FromArgb(220, Color.White));
                        // The shine sits up and to the left and shrinks with the eye as it closes.
                        g.FillEllipse(shine, x - EyeW / 4, y - h / 3, 3, 3 * open);
                    }
                    break;
                case EvronixEyes.Happy:
                    // The arc from 200° to 340° is the top of the ellipse, since GDI+ angles run
                    // clockwise with y down. The asleep arc from 20° to 160° below is the bottom.
                    g.DrawArc(line, x - EyeW / 2, y - 3, EyeW, EyeH * 0.7f, 200, 140);
                    break;
                case EvronixEyes.Asleep:
                    g.DrawArc(line, x - EyeW / 2, y - 5, EyeW, EyeH * 0.6f, 20, 140);
                    break;
                case EvronixEyes.Cross:
                    g.DrawLine(line, x - 4, y - 4, x + 4, y + 4);
                    g.DrawLine(line, x - 4, y + 4, x + 4, y - 4);
                    break;
                case EvronixEyes.Spirals:
                    using (var spiral = new Pen(EyeInk, 1.6f))
                    {
                        var points = Enumerable.Range(0, 40).Select(k =>
                        {
                            // There are 40 points, each 0.45 radians further round and 0.15 units
                            // further out, ending at a radius of 5.85.
                            float a = k * 0.45f + turn, r = k * 0.15f;
                            return new PointF(x + r * MathF.Cos(a), y + r * MathF.Sin(a));
                        }).ToArray();
                        g.DrawLines(spiral, points);
                    }
                    break;
                case EvronixEyes.Hearts:
                    using (var red = new SolidBrush(Color.FromArgb(255, 244, 63, 94)))
                        FillHeart(g, red, x, y, 6.5f);
                    break;
            }
        }
    }

    /// <summary>Clears the eye holes, so eyes drawn behind the picture show through them.</summary>
    private static void CutEyeHoles(Graphics g)
    {
        // SourceCopy makes the transparent fill replace pixels; ordinary blending of a transparent
        // colour would change nothing. The previous mode is put back afterwards.
        var mode = g.CompositingMode;
        g.CompositingMode = CompositingMode.SourceCopy;
        using var clear = new SolidBrush(Color.Transparent);
        foreach (float x in EyeCentres) g.FillEllipse(clear, x - EyeW / 2, EyeY - EyeH / 2, EyeW, EyeH);
        g.CompositingMode = mode;
    }

    private static void DrawMouth(Graphics g, in EvronixLook look)
    {
        float x = PivotX, y = 68;
        using var line = new Pen(EyeInk, 2.2f) { StartCap = LineCap.Round, EndCap = LineCap.Round };
        // Mouth values at or below 0.05 count as closed. They fall through to the worried curve,
        // which wins over the smile, or to no mouth at all.
        if (look.Mouth > 0.05f)
        {
            // Speaking: an open mouth whose height follows the voice.
            float h = 2 + 8 * Math.Clamp(look.Mouth, 0, 1);
            using var ink = new SolidBrush(EyeInk);
            g.FillEllipse(ink, x - 6, y - h / 2 + 2, 12, h);
        }
        else if (look.Worried)
        {
            g.DrawBezier(line, x - 7, y + 3, x - 3, y - 1, x + 3, y + 4, x + 7, y);
        }
        else if (look.Smile)
        {
            g.DrawArc(line, x - 7, y - 6, 14, 10, 20, 140);
        }
    }

    private static void DrawSweat(Graphics g)
    {
        using var drop = new GraphicsPath();
        // The drop sits at the body's top right, beside the right eye.
        drop.AddBezier(98, 24, 94, 32, 92, 36, 95, 39);
        drop.AddArc(92, 33, 7, 7, 120, 270);
        drop.CloseFigure();
        using var water = new SolidBrush(Color.FromArgb(220, 147, 197, 253));
        g.FillPath(water, drop);
    }

    /// <summary>A sheet held in front, filled with lines as far as <paramref name="progress"/> (0 to 1).</summary>
    private static void DrawDocument(Graphics g, float progress)
    {
        var sheet = new RectangleF(44, 74, 30, 26);
        using var paper = new SolidBrush(Color.FromArgb(245, 248, 248, 248));
        using var shape = RoundedRect(sheet, 3);
        g.FillPath(paper, shape);
        using var text = new Pen(Color.FromArgb(160, 100, 116, 139), 1.6f) { StartCap = LineCap.Round, EndCap = LineCap.Round };
        // Progress maps to 0–5 lines. Math.Round rounds halves to even, so 0.5 gives 2.5 and then
        // 2 lines. The fifth line stops 7 units shorter than the others.
        int lines = (int)Math.Round(Math.Clamp(progress, 0, 1) * 5);
        for (int i = 0; i < lines; i++)
            g.DrawLine(text, sheet.Left + 5, sheet.Top + 5 + i * 4, sheet.Right - (i == 4 ? 12 : 5), sheet.Top + 5 + i * 4);
    }

    /// <summary>Four-point sparkles round the body, twinkling; circling it when they orbit, faded in after they start.</summary>
    private static void DrawSparkles(Graphics g, double time, double since, bool orbit)
    {
        // Sparkles fade in over 0.3 s after SparklesSince; before that time the value clamps to 0.
        float fadeIn = (float)Math.Clamp((time - since) / 0.3, 0, 1);
        for (int i = 0; i < 4; i++)
        {
            // The four sparkles sit a quarter turn apart. They are fixed at a 0.6 radian offset,
            // or turn at 1.6 radians per second when orbiting.
            double angle = i * Math.PI / 2 + (orbit ? time * 1.6 : 0.6);
            // They lie on a 56 by 46 unit ellipse round (59, 56), outside the body.
            float x = PivotX + (float)Math.Cos(angle) * 56, y = 56 + (float)Math.Sin(angle) * 46;
            // The twinkle swings between 0.2 and 1, scaling both size and opacity. Each sparkle is
            // out of step by 1.7 radians.
            float twinkle = 0.6f + 0.4f * (float)Math.Sin(time * 5 + i * 1.7);
            using var gold = new SolidBrush(Color.FromArgb((int)(255 * fadeIn * twinkle), 253, 224, 71));
            FillSparkle(g, gold, x, y, 5 * twinkle);
        }
    }

    /// <summary>Stars (dizzy) or hearts (fond) circling over the head.</summary>
    private static void DrawOrbiting(Graphics g, double time, bool heart)
    {
        for (int i = 0; i < 3; i++)
        {
            // Three items, 120° apart, circle at 2.4 radians per second on a flat 26 by 6 ellipse.
            // It is centred at y 12, above the body's top edge at 18.
            double angle = time * 2.4 + i * 2 * Math.PI / 3;
            float x = PivotX + (float)Math.Cos(angle) * 26, y = 12 + (float)Math.Sin(angle) * 6;
            using var brush = new SolidBrush(heart ? Color.FromArgb(255, 244, 63, 94) : Color.FromArgb(255, 253, 224, 71));
            if (heart) FillHeart(g, brush, x, y, 4.5f);
            else FillSparkle(g, brush, x, y, 4);
        }
    }

    /// <summary>A badge at the top right, popping in over its first quarter second.</summary>
    private static void DrawBadge(Graphics g, EvronixBadge badge, Color colour, double age)
    {
        float pop = (float)Math.Clamp(age / 0.25, 0, 1);
        // The radius starts at 0.6 × 9 = 5.4 and nears 9.9 just before a quarter second, then
        // settles to 9. For example, an age of 0.125 s gives sin(π/4) ≈ 0.707 and a radius of
        // about 8.6.
        float r = 9 * (pop < 1 ? 0.6f + 0.5f * MathF.Sin(pop * MathF.PI / 2) : 1);
        const float x = 98, y = 20;
        using var disc = new SolidBrush(colour);
        g.FillEllipse(disc, x - r, y - r, 2 * r, 2 * r);
        using var ink = new Pen(Color.White, 2) { StartCap = LineCap.Round, EndCap = LineCap.Round };
        using var white = new SolidBrush(Color.White);
        // Any other badge value draws the coloured disc with no symbol.
        switch (badge)
        {
            case EvronixBadge.Thinking:
                for (int i = -1; i <= 1; i++) g.FillEllipse(white, x + i * 4 - 1.3f, y - 1.3f, 2.6f, 2.6f);
                break;
            case EvronixBadge.Alert:
                g.DrawLine(ink, x, y - 4, x, y + 1);
                g.FillEllipse(white, x - 1.2f, y + 3, 2.4f, 2.4f);
                break;
            case EvronixBadge.Done:
                g.DrawLines(ink, new[] { new PointF(x - 4, y), new PointF(x - 1, y + 3), new PointF(x + 4, y - 3) });
                break;
            case EvronixBadge.News:
                FillSparkle(g, white, x, y, 5);
                break;
        }
    }

    private static void FillSparkle(Graphics g, Brush brush, float x, float y, float r)
    {
        // An eight-point star: four tips at r and four waist points at 0.28 r on the diagonals.
        float w = r * 0.28f;
        g.FillPolygon(brush, new[]
        {
            new PointF(x, y - r), new PointF(x + w, y - w), new PointF(x + r, y), new PointF(x + w, y + w),
            new PointF(x, y + r), new PointF(x - w, y + w), new PointF(x - r, y), new PointF(x - w, y - w),
        });
    }

    private static void FillHeart(Graphics g, Brush brush, float x, float y, float r)
    {
        using var heart = new GraphicsPath();
        // Two mirrored Béziers run from the bottom tip at y + r to the dip between the lobes at y
        // − 0.45 r.
        heart.AddBezier(x, y + r, x - 1.6f * r, y - 0.1f * r, x - 0.8f * r, y - 1.3f * r, x, y - 0.45f * r);
        heart.AddBezier(x, y - 0.45f * r, x + 0.8f * r, y - 1.3f * r, x + 1.6f * r, y - 0.1f * r, x, y + r);
        heart.CloseFigure();
        g.FillPath(brush, heart);
    }

    private static Color Lighten(Color c, float t) => Color.FromArgb(c.A, Mix(c.R, 255, t), Mix(c.G, 255, t), Mix(c.B, 255, t));

    private static Color Darken(Color c, float t) => Color.FromArgb(c.A, Mix(c.R, 0, t), Mix(c.G, 0, t), Mix(c.B, 0, t));

    /// <summary>
    /// Linear interpolation, rounded: t = 0 keeps the channel and t = 1 reaches the target.
    /// </summary>
    private static int Mix(int from, int to, float t) => (int)Math.Round(from + (to - from) * t);
}
