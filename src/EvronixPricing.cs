using System.Text.Json;

namespace IxvoLin;

/**
 * <summary>
 * Evronix's prices and the exchange rate between money and tokens, as the hub has them.
 * </summary>
 *
 * <para>
 * The numbers in <see cref="Default">Default</see> are only here so the page has something to draw with while it
 * waits: the drag range, the step, the yearly saving and the tokens per cent can each change in the hub.
 * </para>
 */
public sealed record EvronixPricing(int MinCents, int MaxCents, int StepCents, int YearlySavingCents, int TokensPerCent)
{
	/// <summary>
	/// 5 to 30 dollars in 1 dollar steps, 4 dollars off a year, 2,000 tokens per cent; so 15
	/// dollars a month buys 3,000,000 tokens.
	/// </summary>
	public static readonly EvronixPricing Default = new(5_00, 30_00, 1_00, YearlySavingCents: 4_00, TokensPerCent: 20_00);

	/**
	 * <summary>
	 * The pricing last read from the hub, shared by every page that draws prices; <see cref="Default">Default</see>
	 * until then.
	 * </summary>
	 */
	public static volatile EvronixPricing Current = Default;

	/// <summary>
	/// 1500 cents a month gives 1500 × 12 − 400 = 17600 cents a year with the default saving;
	/// nothing stops this going negative for a low price and large saving.
	/// </summary>
	public int YearlyCents(int monthlyCents) => monthlyCents * 12 - YearlySavingCents;

	/** <summary>What a payment raises Evronix's plan by: the rate, and twelve of those when the year is paid up front.</summary> */
	public long Tokens(int monthlyCents, bool yearly) => (long)monthlyCents * TokensPerCent * (yearly ? 12 : 1);

	/** <summary><c>Null</c> when the hub sent nothing this build can understand, which keeps <see cref="Default">Default</see>.</summary> */
	public static EvronixPricing? Read(JsonElement root)
	{
		// A missing or non-object pricing block keeps the current pricing rather than zeroing it.
		if (!root.TryGetProperty("pricing", out var p) || p.ValueKind != JsonValueKind.Object) return null;

		// Missing, non-integer or out-of-range fields read as 0, which the check below rejects for
		// every field but the yearly saving.
		int Num(string name) => p.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n) ? n : 0;

		// The yearly saving is accepted as zero or negative; only the other four are validated.
		var pricing = new EvronixPricing(Num("min_cents"), Num("max_cents"), Num("step_cents"),
			Num("yearly_saving_cents"), Num("tokens_per_cent"));

		// Step is not checked against the range, so a step wider than max minus min is accepted.
		return pricing.MinCents > 0 && pricing.MaxCents >= pricing.MinCents && pricing.StepCents > 0
			&& pricing.TokensPerCent > 0
			? pricing
			: null;
	}

	/**
	 * <summary>A price for the drag's end points and the presets: whole dollars as <c>"$15"</c>, anything else in the
	 * token pricing's own format.</summary>
	 */
	public static string Dollars(int cents) => cents % 100 == 0
		? "$" + (cents / 100).ToString(System.Globalization.CultureInfo.InvariantCulture)
		: DravezoTokenPricing.FormatPrice(cents);

	/** <summary><c>1_234_567</c> → <c>"1.2M"</c>, <c>420_000</c> → <c>"420K"</c>, <c>42_000</c> → <c>"42,000"</c>.</summary> */
	public static string ShortTokens(long tokens) => tokens >= 1_000_000
		? (Math.Floor(tokens / 100_000d) / 10).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + "M"
		: tokens >= 100_000
			? (tokens / 1_000).ToString(System.Globalization.CultureInfo.InvariantCulture) + "K"
			: tokens.ToString("N0", System.Globalization.CultureInfo.InvariantCulture);
}
