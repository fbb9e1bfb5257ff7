using Microsoft.UI;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Media;
using Windows.UI;
using WinRT.Interop;

namespace IxvoLin;

/**
 * <summary>
 * The name each view is drawn under, its picture, its tint, and whether somebody can switch it off.
 * </summary>
 *
 * <para>
 * Meetings is not switchable, because there is no meetings notch — the tray does not offer it, and
 * <see cref="Shown">Shown</see> does not either.
 * </para>
 */
internal static class EvronixNotchViews
{
	/// <summary>
	/// Any view not listed here, including values added to the enum later, falls to the last arm
	/// and draws as invite friends.
	/// </summary>
	public static string Title(this EvronixNotchView view) => view switch
	{
		EvronixNotchView.Home => "Home",
		EvronixNotchView.Chat => "Chat",
		EvronixNotchView.Music => "Music",
		EvronixNotchView.Agents => "Agents",
		EvronixNotchView.Memory => "Memory",
		EvronixNotchView.Meetings => "Meetings",
		EvronixNotchView.Connections => "Connected apps",
		EvronixNotchView.Tokens => "Plan",
		_ => "Invite friends",
	};

	/** <summary>The picture the tray gives each row, so the list reads as the pill's own things and not a text menu.</summary> */
	public static LucideGlyph Glyph(this EvronixNotchView view) => view switch
	{
		EvronixNotchView.Home => LucideGlyph.House,
		EvronixNotchView.Chat => LucideGlyph.MessageCircle,
		EvronixNotchView.Music => LucideGlyph.Music,
		EvronixNotchView.Agents => LucideGlyph.LayoutGrid,
		EvronixNotchView.Memory => LucideGlyph.Brain,
		EvronixNotchView.Meetings => LucideGlyph.AudioLines,
		EvronixNotchView.Connections => LucideGlyph.Puzzle,
		EvronixNotchView.Tokens => LucideGlyph.HexagonGrid,
		_ => LucideGlyph.Gift,
	};

	/** <summary>The name a view is stored under in the shown list: its enum name in lower case.</summary> */
	private static string StoredName(this EvronixNotchView view) => view.ToString().ToLowerInvariant();

	/** <summary>Home and Chat are always shown; the tray offers no switch for them.</summary> */
	public static bool IsAlwaysShown(this EvronixNotchView view) => view is EvronixNotchView.Home or EvronixNotchView.Chat;

	/**
	 * <summary>Meetings is wired up nowhere, because there is no meetings notch to be wired to, so it is never shown.</summary>
	 */
	public static bool IsAvailable(this EvronixNotchView view) => view != EvronixNotchView.Meetings;

	/// <summary>
	/// Enum declaration order is the tray order that Shown and the shown-until-changed list follow.
	/// </summary>
	public static IEnumerable<EvronixNotchView> All => Enum.GetValues<EvronixNotchView>();

	/**
	 * <summary>
	 * The ones the pill may show, in tray order. Home and Chat are there whatever else is chosen. When nothing has ever
	 * been chosen, the original five.
	 * </summary>
	 */
	public static List<EvronixNotchView> Shown()
	{
		// Null means nothing has ever been saved, which selects the five defaults; an empty saved
		// string splits to an empty array, so only Home and Chat show.
		var stored = DravezoSettings.LoadNotchViews()?.Split(',', StringSplitOptions.RemoveEmptyEntries);
		// Names are matched exactly against the lower-case enum names; unknown or stale names in
		// storage are ignored.
		var chosen = stored != null
			? All.Where(v => stored.Contains(StoredName(v))).ToArray()
			: ShownUntilChanged;

		// Meetings is filtered out even if stored, and Home and Chat are added even if absent, so
		// the result is never empty.
		return All.Where(v => v.IsAvailable() && (v.IsAlwaysShown() || chosen.Contains(v))).ToList();
	}

	/**
	 * <summary>
	 * Switches one view in the pill's settings, without disturbing the others.
	 * </summary>
	 */
	public static void SetShown(EvronixNotchView view, bool isShown)
	{
		// Built from Shown rather than the raw stored string, so defaults, Home and Chat get
		// written out on the first change; the sorted set also drops duplicates and orders names
		// alphabetically, not in tray order.
		var kept = new SortedSet<string>(Shown().Select(StoredName), StringComparer.Ordinal);
		if (isShown) kept.Add(StoredName(view));
		else kept.Remove(StoredName(view));

		// Saving an empty join would store an empty string, which Shown reads as a choice of
		// nothing beyond Home and Chat, not as the defaults.
		DravezoSettings.SaveNotchViews(string.Join(",", kept));
	}

	/** <summary>The tint each view's glass uses.</summary> */
	public static Color Tint(this EvronixNotchView view) => view switch
	{
		EvronixNotchView.Home => HomeTint,
		EvronixNotchView.Chat => Color.FromArgb(255, 14, 74, 82),
		EvronixNotchView.Music => MusicTint,
		EvronixNotchView.Agents => Color.FromArgb(255, 50, 40, 116),
		EvronixNotchView.Memory => Color.FromArgb(255, 88, 34, 84),
		EvronixNotchView.Meetings => Color.FromArgb(255, 98, 36, 46),
		EvronixNotchView.Connections => Color.FromArgb(255, 18, 78, 58),
		EvronixNotchView.Tokens => Color.FromArgb(255, 92, 64, 22),
		_ => Color.FromArgb(255, 104, 34, 66),
	};

	/**
	 * <summary>
	 * The views shown until somebody changes the tray, in the order the tray lists them. Meetings is not one of them.
	 * </summary>
	 */
	private static readonly EvronixNotchView[] ShownUntilChanged = [EvronixNotchView.Home, EvronixNotchView.Chat, EvronixNotchView.Music, EvronixNotchView.Agents, EvronixNotchView.Memory];

	/** <summary>Home's tint, a deep blue.</summary> */
	public static readonly Color HomeTint = Color.FromArgb(255, 24, 52, 110);

	/** <summary>Music's tint, a purple.</summary> */
	public static readonly Color MusicTint = Color.FromArgb(255, 72, 34, 112);

    /** <summary>The neutral glass shared by notch pages that have no tint of their own.</summary> */
    public static readonly Color NeutralTint = Color.FromArgb(255, 44, 50, 64);
}
