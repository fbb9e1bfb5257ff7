using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace IxvoLin;

/// <summary>
/// Acknowledgment of a recorded withdrawal.
/// </summary>
public sealed record WithdrawalAcknowledgment(
    /// <summary>The withdrawal's reference.</summary>
    string Reference,
    /// <summary>When the withdrawal was received.</summary>
    string ReceivedAt,
    /// <summary>Confirmation sentence shown to the user.</summary>
    string Message)
{
    /// <summary>Records the account's right-of-withdrawal request.</summary>
    internal static async Task<WithdrawalAcknowledgment?> RequestAsync(IxvoLin.Services.AuthManager auth) =>
        JsonSerializer.Deserialize<WithdrawalAcknowledgment>(await auth.CallWorkerAsync(HttpMethod.Post, "/withdrawal"), DravezoStoreManager.Json);
}
