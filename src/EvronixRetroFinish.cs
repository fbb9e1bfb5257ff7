using Microsoft.UI;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;
using Windows.UI;

namespace IxvoLin;

/**
 * <summary>
 * Brushes for the Evronix cards, chips, inputs and buttons that sit on her glass. They are programmatic brushes rather
 * than a <c>ControlTemplate</c>.
 * </summary>
 */
internal static class EvronixRetroFinish
{
	/** <summary>Send's own face: <c>#3B82F6</c>, opaque.</summary> */
	public const uint SendBlue = 4282090230;

	/** <summary>Black at about 35% opacity, the rim of the action button.</summary> */
	public const uint PressedTextShadow = 1493172224;

	/** <summary>The width of the rim drawn around the glass.</summary> */
	public const double RimWidth = 0.75;

	/**
	 * <summary>
	 * The action button's fill: the given colour lit from above, with the lower half shaded so the face has somewhere
	 * to turn.
	 * </summary>
	 */
	public static LinearGradientBrush GelFill(uint colour)
	{
		// Any colour is accepted despite the local name; the alpha comes from it unchanged.
		var blue = PanelUi.C(colour);

		// The stops at 0.49 and 0.51 make a near-hard edge at the middle, the gel's horizon line.
		return Vertical(
			(Mix(blue, Colors.White, 0.45), 0),
			(Mix(blue, Colors.White, 0.10), 0.49),
			(Mix(blue, Colors.Black, 0.14), 0.51),
			(Mix(blue, Colors.White, 0.08), 1));
	}

	/** <summary>The action button's rim.</summary> */
	public static SolidColorBrush GelRim() => PanelUi.B(PressedTextShadow);

	/**
	 * <summary>
	 * A chip's face: a white wash, lit at the top and fading towards the bottom, brighter when asked.
	 * </summary>
	 */
	public static LinearGradientBrush ChipFill(bool bright = false) => Vertical(
		(White(bright ? 0.26 : 0.16), 0),
		(White(bright ? 0.10 : 0.05), 1));

	/** <summary>The rim that goes with <see cref="ChipFill">ChipFill</see>: a hairline lit at the top and walked almost to nothing at the bottom.</summary> */
	public static LinearGradientBrush ChipRim() => Vertical(
		(White(0.28), 0),
		(White(0.05), 1));

	/** <summary>A list row's face: white at about 5% alpha.</summary> */
	public static SolidColorBrush CardFill() => PanelUi.B(0x0DFFFFFFu);

	/** <summary>The lighting a card carries: a faint highlight down the top half, walked to nothing by mid-card.</summary> */
	public static LinearGradientBrush CardSheen() => Vertical(
		(White(0.06), 0),
		(White(0.015), 0.49),
		(White(0), 0.50),
		(White(0), 1));

	/** <summary>The lit hairline along a card's rim: brightest at the top and fading towards the bottom.</summary> */
	public static LinearGradientBrush CardRim() => Vertical(
		(White(0.16), 0),
		(White(0.04), 1));

	/** <summary>An input's face: white at about 5% alpha, like its card.</summary> */
	public static SolidColorBrush FieldFill() => PanelUi.B(0x0DFFFFFFu);

	/** <summary>An input's rim: dark at the top, a faint light at the bottom, so the field reads as sunk into its card.</summary> */
	public static LinearGradientBrush FieldRim() => Vertical(
		(Color.FromArgb(179, 0, 0, 0), 0),
		(White(0.12), 1));

	/// <summary>
	/// 0.16 becomes alpha 41; inputs outside 0..1 overflow the byte cast rather than clamp.
	/// </summary>
	private static Color White(double opacity) => Color.FromArgb((byte)Math.Round(opacity * 255), 255, 255, 255);

	/**
	 * <summary>A linear RGB mix of <paramref name="over"/> into <paramref name="under"/> by an amount in 0..1, keeping
	 * the alpha of <paramref name="under"/>.</summary>
	 */
	private static Color Mix(Color under, Color over, double amount) => Color.FromArgb(
		under.A,
		(byte)Math.Round(under.R + ((over.R - under.R) * amount)),
		(byte)Math.Round(under.G + ((over.G - under.G) * amount)),
		(byte)Math.Round(under.B + ((over.B - under.B) * amount)));

	/// <summary>
	/// Start and end at the brush's top and bottom centre, relative to the element, so the gradient
	/// runs straight down whatever its size.
	/// </summary>
	private static LinearGradientBrush Vertical(params (Color Colour, double Offset)[] stops)
	{
		// Stops are added in the order given; callers pass them by rising offset.
		var brush = new LinearGradientBrush { StartPoint = new(0, 0), EndPoint = new(0, 1) };

		// A new GradientStop per call, so each brush returned is independent of earlier ones.
		foreach (var (colour, offset) in stops) brush.GradientStops.Add(new() { Color = colour, Offset = offset });

		// A fresh brush every call; callers can change it without touching others.
		return brush;
	}
}
