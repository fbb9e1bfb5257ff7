namespace IxvoLin;

/**
 * <summary>
 * One screen Evronix has drawn, ready to put in front of somebody: <see cref="Svg"/> is the picture, with the board it
 * belongs to and the screen it goes on, if any.
 * </summary>
 */
internal sealed record EvronixSketch(string Svg, string? BoardTitle, int? ScreenNumber)
{
	/** <summary>Whether this sketch belongs to a board.</summary> */
	public bool IsBoard => BoardTitle is not null;
}

/**
 * <summary>
 * A 3D scene Evronix has made, as JSON, with its title — the same kind of value as <see cref="EvronixSketch"/>, kept
 * beside it.
 * </summary>
 */
internal sealed record EvronixModelScene(string SceneJson, string Title);
