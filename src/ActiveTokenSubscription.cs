using System;
using System.Globalization;
using System.Text.Json;

namespace IxvoLin;

/// <summary>
/// The account's recurring token subscription. A plan that the user already
/// cancelled at period end is <c>CancelsAtPeriodEnd: true</c>, not absent.
/// Money fields are cents.
/// </summary>
public sealed record ActiveTokenSubscription(
    /// <summary>Cents charged per period.</summary>
    int AmountCents,
    /// <summary>Tokens granted per period; <c>null</c> when the backend cannot say.</summary>
    int? Tokens,
    /// <summary>Next charge — the renewal date while active, the access end once cancelled.</summary>
    DateTime? NextChargeAt,
    /// <summary>The cancellation is scheduled; access runs until <see cref="NextChargeAt"/>.</summary>
    bool CancelsAtPeriodEnd,
    /// <summary>The subscription is billed yearly.</summary>
    bool IsYearly = false,
    /// <summary>The monthly amount in cents, when known.</summary>
    int? MonthlyCents = null)
{
    /// <summary>Price per period as shown.</summary>
    public string FormattedPrice => DravezoTokenPricing.FormatPrice(AmountCents);

    /// <summary>Next charge, formatted as day and short month — "4 Aug".</summary>
    public string? FormattedNextCharge
        => NextChargeAt?.ToString("d MMM", CultureInfo.CurrentCulture);

    /// <summary>The account's subscription; null when it has none.</summary>
    internal static async Task<ActiveTokenSubscription?> FetchAsync(IxvoLin.Services.AuthManager auth) =>
        Read(await auth.CallWorkerAsync(HttpMethod.Get, "/subscription"));

    /// <summary>Cancels at the period's end; the Worker answers with the subscription, now ending.</summary>
    internal static async Task<ActiveTokenSubscription?> CancelAsync(IxvoLin.Services.AuthManager auth) =>
        Read(await auth.CallWorkerAsync(HttpMethod.Post, "/subscription/cancel"));

    /// <summary>The "subscription" member of a reply: null when there is none.</summary>
    private static ActiveTokenSubscription? Read(JsonElement reply) =>
        reply.GetProperty("subscription") is { ValueKind: not JsonValueKind.Null } subscription
            ? JsonSerializer.Deserialize<ActiveTokenSubscription>(subscription, DravezoStoreManager.Json)
            : null;
}
