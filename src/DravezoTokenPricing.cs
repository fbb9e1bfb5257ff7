using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Text.Json;

namespace IxvoLin;

/// <summary>
/// One Dravezo token top-up bundle — what the backend bills and credits
/// (amount in cents, tokens).
/// </summary>
public sealed record TokenBundle(int Cents, int Tokens)
{
    /// <summary>Price as shown — "$2.00", "$5.50".</summary>
    public string FormattedPrice => DravezoTokenPricing.FormatPrice(Cents);

    /// <summary>Token count as shown — "400k", "5M".</summary>
    public string FormattedTokens => DravezoTokenPricing.FormatTokens(Tokens);
}

/// <summary>
/// Token-shop constants and formatting — the pack list and the formatters
/// for prices, token counts and discounts.
/// </summary>
public static class DravezoTokenPricing
{
    /// <summary>The four one-time packs, smallest first.</summary>
    public static readonly IReadOnlyList<TokenBundle> Bundles = new[]
    {
        new TokenBundle(Cents: 200, Tokens: 400_000),
        new TokenBundle(Cents: 500, Tokens: 1_000_000),
        new TokenBundle(Cents: 1000, Tokens: 2_000_000),
        new TokenBundle(Cents: 2500, Tokens: 5_000_000),
    };

    /// <summary>The 1M pack that is preselected.</summary>
    public static TokenBundle DefaultBundle => Bundles[1];

    /// <summary>
    /// The pack matching <paramref name="cents"/>, falling back to the
    /// default — for a subscription product whose cents name no one-time pack.
    /// </summary>
    public static TokenBundle BundleForCents(int cents)
    {
        // Bundles is fixed at four entries, so a linear scan is enough and the result never
        // depends on input size.
        foreach (var b in Bundles)
        {
            // Matching is on the exact price alone; the first pack in list order wins, so the list
            // must keep unique prices for the lookup to be unambiguous.
            if (b.Cents == cents)
            {
                // The shared record instance from the list is returned, so equality checks against
                // Bundles or DefaultBundle hold.
                return b;
            }
        }

        // Any cents value with no exact match lands here, including zero, negative and
        // duplicate-looking subscription amounts, so callers always get a pack and never null.
        return DefaultBundle;
    }

    /// <summary>
    /// `formatPrice` — cents as a price with a leading dollar sign and two
    /// decimals ("200" → "$2.00", "550" → "$5.50"), in the invariant culture.
    /// </summary>
    public static string FormatPrice(int cents)
        => string.Format(CultureInfo.InvariantCulture, "${0}.{1:00}",
            cents / 100, cents % 100);

    /// <summary>
    /// `formatTokens` — 400_000 → "400k", 5_000_000 → "5M".
    /// </summary>
    public static string FormatTokens(int tokens) => tokens < 1_000_000
        ? (tokens / 1000d).ToString("0.#", CultureInfo.InvariantCulture) + "k"
        : (tokens / 1_000_000d).ToString("0.#", CultureInfo.InvariantCulture) + "M";

    /// <summary>
    /// `applyDiscountPercent` — cents with the referral rebate taken off.
    /// Integer division drops the remainder of the rebate.
    /// </summary>
    public static int DiscountedCents(int cents, int percent)
        => cents - cents * percent / 100;

    /// <summary>The address of a checkout page for this amount, from the Worker.</summary>
    internal static async Task<string> OpenCheckoutAsync(IxvoLin.Services.AuthManager auth, int cents, bool yearly, bool recurring) =>
        (await auth.CallWorkerAsync(HttpMethod.Post, "/checkout", new { cents, yearly, recurring })).GetProperty("url").GetString()
            ?? throw new JsonException("no checkout url");
}
