using System.Net.Http;
using System.Runtime.ExceptionServices;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace IxvoLin;

/// <summary>
/// The account's referral program as the backend sees it — the code, the
/// shareable link, and the rebate math.
/// </summary>
public sealed record ReferralStatus(
    /// <summary>The referral code — shared as a link.</summary>
    string Code,
    /// <summary>The shareable link carrying the code.</summary>
    string Link,
    /// <summary>Friends who registered with the code.</summary>
    int FriendsJoined,
    /// <summary>Friends who registered and then bought something.</summary>
    int FriendsBought,
    /// <summary>Cap on rewarded friends.</summary>
    int MaxFriends,
    /// <summary>The rebate cap in percent.</summary>
    int MaxPercent,
    /// <summary>Percent off per rewarded friend.</summary>
    int PercentPerFriend,
    /// <summary>The account's own discount percent right now.</summary>
    int DiscountPercent,
    /// <summary>The code this account redeemed, if it did.</summary>
    string? InvitedWith,
    /// <summary>Percent off granted for that code.</summary>
    int InvitedPercent,
    /// <summary>The account may still redeem a referral code.</summary>
    bool CanEnterCode)
{
    /// <summary>The account's referral program, as the Worker has it now.</summary>
    internal static async Task<ReferralStatus?> FetchAsync(IxvoLin.Services.AuthManager auth) =>
        JsonSerializer.Deserialize<ReferralStatus>(await auth.CallWorkerAsync(HttpMethod.Get, "/referral"), DravezoStoreManager.Json);

    /// <summary>Redeems a friend's code; the Worker refuses an unknown or own code, or one after a purchase.</summary>
    internal static async Task<ReferralStatus?> ClaimAsync(IxvoLin.Services.AuthManager auth, string code) =>
        JsonSerializer.Deserialize<ReferralStatus>(
            await auth.CallWorkerAsync(HttpMethod.Post, "/referral/claim", new { code = code.Trim() }), DravezoStoreManager.Json);
}
