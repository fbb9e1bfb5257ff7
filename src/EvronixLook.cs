using System.Drawing;

namespace IxvoLin;

/// <summary>
/// What the avatar should look like on a given frame.
/// </summary>
internal struct EvronixLook
{
    public int Alpha;
    public double Time;
    public Color Glow;
    public bool Halo;
    public EvronixEyes Eyes;
    public float GazeX;
    public float GazeY;
    public float Blink;
    public float ScaleX;
    public float ScaleY;
    public float Rotation;
    public float Lift;
    public float Mouth;
    public bool Smile;
    public float Blush;
    public bool Worried;
    public EvronixBadge Badge;
    public Color BadgeColor;
    public double BadgeSince;
    public bool Sparkles;
    public bool Orbit;
    public double SparklesSince;
    public bool Stars;
    public bool Hearts;
    public bool Sweat;
    public float Document;

    /// <summary>
    /// Only new EvronixLook() runs this. Both default(EvronixLook) and fresh array elements stay
    /// zero-filled, with Alpha 0, an empty Glow, ScaleX and ScaleY 0 and Halo off, so every look
    /// should start from this constructor.
    /// </summary>
    public EvronixLook()
    {
        Time = 0;
        GazeX = 0; GazeY = 0;
        Rotation = 0f; Lift = 0f; Mouth = 0f;
        Smile = false; Worried = false;
        Badge = EvronixBadge.None; BadgeSince = 0;
        Sparkles = false; Orbit = false; SparklesSince = 0;
        Stars = false; Hearts = false; Sweat = false;
        // Start from the ambient look so a subsystem that takes a step without setting
        // a field never ends up with a zero-filled member.
        Alpha = 255; Glow = EvronixArt.Blue; Halo = true;
        Eyes = EvronixEyes.Open; Blink = 1f; Blush = 0.6f;
        ScaleX = 1f; ScaleY = 1f;
        BadgeColor = EvronixArt.Blue; Document = -1f;
    }
}
