/*
 * Works out the status banner's label, accent colour and indicator from the companion manager's
 * voice state, the agent's mission and tool, and several status labels, and paints it with GDI+.
 * Current builds a record, or returns null to hide the banner, and Draw renders that record using
 * an animation time t and a scale factor. DrawDots and RoundedRect are shared drawing helpers.
 * ShownInNotch is a static flag that is independent of any record.
 */
using System.Drawing;
using System.Drawing.Drawing2D;

namespace IxvoLin;

// The state shown by the top-of-screen status banner: a label, an accent colour and
// the indicator drawn beside it.

/// The banner's title, accent hue and indicator for the current voice state.
public sealed record EvronixVoiceStatus(string Title, Color Accent, EvronixStatusIndicator Indicator)
{
    public static readonly Color ListeningAccent = Color.FromArgb(38, 209, 189);
    public static readonly Color ThinkingAccent = Color.FromArgb(158, 107, 245);
    public static readonly Color SpeakingAccent = Color.FromArgb(255, 140, 56);
    public static readonly Color YourTurnAccent = Color.FromArgb(255, 179, 36);

    /// <summary>
    /// Volatile, so a write made on one thread is visible to reads on another without a lock.
    /// </summary>
    static volatile bool _shownInNotch;

    public static bool ShownInNotch
    {
        get => _shownInNotch;
        set => _shownInNotch = value;
    }

    /// The banner for the current voice state, or null to hide it. When idle with no
    /// mission or tool running, only a pending transfer label is shown.
    public static EvronixVoiceStatus Current(CompanionManager companionManager)
    {
        CompanionVoiceState state = companionManager.VoiceState;
        DravezoAgentManager agent = companionManager.AgentManager;
        string mission = agent.MissionText, tool = agent.RunningToolLabel;

        // With nothing active, the banner shows only a transfer label and is hidden when there is
        // none.
        if (state == CompanionVoiceState.Idle && mission == null && tool == null)
        {
            string transfer = companionManager.Transfer.StatusLabel;
            return transfer is null ? null
                : new EvronixVoiceStatus(transfer, ListeningAccent, EvronixStatusIndicator.Dots);
        }

        string dictation = companionManager.DictationLabel;
        string voice = state switch
        {
            CompanionVoiceState.Listening => "Listening",
            CompanionVoiceState.Responding => "Speaking",
            CompanionVoiceState.AwaitingUserStep => companionManager.AwaitingStepLabel,
            _ => null
        };
        // Priority runs dictation, then the voice-state label, mission, tool, deep-thinking label,
        // and finally "Thinking" while Processing. For example, Processing with mission "Booking"
        // gives "Booking…", and Listening with that mission still gives "Listening".
        string label = dictation is not null ? dictation + "…"
            : voice
            ?? (mission is not null ? mission + "…"
                : tool is not null ? tool + "…"
                : companionManager.DeepThinkingLabel
                  ?? (state == CompanionVoiceState.Processing ? "Thinking" : ""));
        // Reached when nothing above applies, for example AwaitingUserStep with a null step label,
        // no mission or tool, and no deep-thinking label.
        if (label.Length == 0) label = "Working…";

        // Idle and Processing both fall through to the thinking colour.
        Color accent = state switch
        {
            CompanionVoiceState.Listening => ListeningAccent,
            CompanionVoiceState.Responding => SpeakingAccent,
            CompanionVoiceState.AwaitingUserStep => YourTurnAccent,
            _ => ThinkingAccent
        };
        EvronixStatusIndicator indicator = (state == CompanionVoiceState.Listening
            || state == CompanionVoiceState.Responding)
            ? EvronixStatusIndicator.Pulse : EvronixStatusIndicator.Dots;
        return new EvronixVoiceStatus(label, accent, indicator);
    }

    public const float SpeakingAmplitude = 0.16f;

    /// Draws the banner in the island: a wash of the accent, the indicator at its left (the
    /// three dots, or a pulse that swells by SpeakingAmplitude while listening or speaking), and
    /// the title after it, all at the island's scale.
    public void Draw(Graphics g, RectangleF area, double t, float scale)
    {
        // The corner radius is half the height, so the wash is a pill with fully round ends.
        using (GraphicsPath wash = RoundedRect(area.X, area.Y, area.Width, area.Height, area.Height / 2f))
        using (SolidBrush washBrush = new SolidBrush(Color.FromArgb(46, Accent)))
        {
            g.FillPath(washBrush, wash);
        }

        float centerY = area.Y + area.Height / 2f;
        float indicatorX = area.X + 22f * scale;
        if (Indicator == EvronixStatusIndicator.Dots)
        {
            DrawDots(g, indicatorX, centerY, Accent, 255, t, scale, litFromAbove: true);
        }
        else
        {
            // Swell moves between 0.84 and 1.16 at 1.8 cycles per unit of t, so at scale 1 the
            // core radius ranges from 4.2 to 5.8.
            float swell = 1f + SpeakingAmplitude * (float)Math.Sin(t * 2 * Math.PI * 1.8);
            float radius = 5f * scale * swell;
            using SolidBrush core = new SolidBrush(Accent);
            using SolidBrush halo = new SolidBrush(Color.FromArgb(70, Accent));
            // The halo is 1.8 times the core radius and is filled first, so the core is painted
            // over it.
            g.FillEllipse(halo, indicatorX - radius * 1.8f, centerY - radius * 1.8f, radius * 3.6f, radius * 3.6f);
            g.FillEllipse(core, indicatorX - radius, centerY - radius, radius * 2, radius * 2);
        }

        using Font font = new Font("Segoe UI Semibold", 12f * scale, GraphicsUnit.Pixel);
        using SolidBrush ink = new SolidBrush(Color.FromArgb(245, 248, 248, 248));
        // The title starts 40 scaled pixels from the left edge and keeps 12 pixels of right
        // padding. NoWrap with ellipsis trimming holds long titles to one line.
        float textX = area.X + 40f * scale;
        using StringFormat format = new StringFormat { Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap, LineAlignment = StringAlignment.Center };
        g.DrawString(Title, font, ink, new RectangleF(textX, area.Y, area.Right - textX - 12f * scale, area.Height), format);
    }

    /// Three small dots, each pulsing on its own phase. litFromAbove shades each dot
    /// with a paler highlight near its top.
    public static void DrawDots(Graphics g, float centerX, float centerY, Color color, int alpha,
        double t, float scale, bool litFromAbove = false)
    {
        // At scale 1 the row is 3*6+2*5 = 28 wide, so it starts 14 left of centerX and the three
        // dots are centred on it.
        float dotSize = 6f * scale, spacing = 5f * scale;
        float width = 3 * dotSize + 2 * spacing;
        float left = centerX - width / 2f;
        for (int i = 0; i < 3; i++)
        {
            double phase = i * 0.6;
            // Pulse stays in 0..1. A 0.6 radian offset per dot makes the dots peak one after
            // another.
            float pulse = (float)(Math.Sin(t * 5 + phase) * 0.5 + 0.5);
            // Dots range from 55% to 110% of dotSize, so at the peak they overflow their slot
            // slightly. Alpha ranges from 45% to 100% of the given alpha.
            float scaleF = 0.55f + pulse * 0.55f;
            float dot = dotSize * scaleF;
            int alphaScaled = (int)(alpha * (0.45f + pulse * 0.55f));
            // Centres the resized dot horizontally within its fixed dotSize slot.
            float x = left + (dotSize - dot) / 2f;
            float y = centerY - dot / 2f;
            // Dots under one pixel across skip the gradient and use a plain fill.
            if (litFromAbove && dot >= 1)
            {
                using GraphicsPath path = new GraphicsPath();
                path.AddEllipse(x, y, dot, dot);
                using PathGradientBrush brush = new PathGradientBrush(path)
                {
                    CenterPoint = new PointF(x + dot * 0.5f, y + dot * 0.3f),
                    CenterColor = Color.FromArgb(alphaScaled, Paled(color)),
                    SurroundColors = new[] { Color.FromArgb(alphaScaled, color) }
                };
                g.FillPath(brush, path);
            }
            else
            {
                using SolidBrush brush = new SolidBrush(Color.FromArgb(alphaScaled, color));
                g.FillEllipse(brush, x, y, dot, dot);
            }
            left += dotSize + spacing;
        }
    }

    /// <summary>
    /// Moves each channel 55% of the way to 255. For example, R=38 becomes 38+(int)(217*0.55) =
    /// 157.
    /// </summary>
    static Color Paled(Color color) => Color.FromArgb(
        color.R + (int)((255 - color.R) * 0.55f),
        color.G + (int)((255 - color.G) * 0.55f),
        color.B + (int)((255 - color.B) * 0.55f));

    internal static GraphicsPath RoundedRect(float x, float y, float w, float h, float r)
    {
        // Clamps the radius to half the shorter side, so the four arcs never overlap. The arcs are
        // then added clockwise from the top-left corner.
        r = MathF.Min(r, MathF.Min(w / 2f, h / 2f));
        GraphicsPath path = new GraphicsPath();
        path.AddArc(x, y, r * 2, r * 2, 180, 90);
        path.AddArc(x + w - r * 2, y, r * 2, r * 2, 270, 90);
        path.AddArc(x + w - r * 2, y + h - r * 2, r * 2, r * 2, 0, 90);
        path.AddArc(x, y + h - r * 2, r * 2, r * 2, 90, 90);
        path.CloseFigure();
        return path;
    }
}
