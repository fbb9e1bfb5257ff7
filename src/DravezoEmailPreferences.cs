using System;

namespace IxvoLin;

/// <summary>
/// Dravezo Email Preferences - reads and saves whether the signed-in user
/// wants Dravezo product-update emails, through the /email-preferences path
/// on the Dravezo endpoint, authorised by the user's bearer token.
/// Best-effort: on any failure the result is null.
/// </summary>
public static class DravezoEmailPreferences
{
    /// <summary>
    /// One client is shared by both calls. After 12 seconds the send is cancelled, the exception is
    /// caught and the caller gets null.
    /// </summary>
    private static readonly System.Net.Http.HttpClient Http = new() {
        Timeout = TimeSpan.FromSeconds(12)
    };

    /// <summary>The proxy reply's product_updates, or null on any failure.</summary>
    public static async System.Threading.Tasks.Task<bool?> FetchAsync(string? authToken)
    {
        // A null or empty token returns null without sending a request.
        if (string.IsNullOrEmpty(authToken)) return null;
        try {
            using var request = new System.Net.Http.HttpRequestMessage(
                System.Net.Http.HttpMethod.Get,
                DravezoSettings.EmailProxyUrl + "/email-preferences");
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue(
                "Bearer", authToken);
            using var response = await Http.SendAsync(request);
            return await ReadAsync(response, "read");
        } catch (Exception e) {
            // Only the exception type is logged, never its message.
            Logger.Log("EmailPrefs", "read failed: " + e.GetType().Name);
            return null;
        }
    }

    /// <summary>Saves the preference; the proxy's product_updates, or null on any failure.</summary>
    public static async System.Threading.Tasks.Task<bool?> SaveAsync(string? authToken, bool productUpdates)
    {
        if (string.IsNullOrEmpty(authToken)) return null;
        try {
            using var request = new System.Net.Http.HttpRequestMessage(
                System.Net.Http.HttpMethod.Post,
                DravezoSettings.EmailProxyUrl + "/email-preferences");
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue(
                "Bearer", authToken);
            request.Content = new System.Net.Http.StringContent(
                System.Text.Json.JsonSerializer.Serialize(new { product_updates = productUpdates }),
                System.Text.Encoding.UTF8, "application/json");
            using var response = await Http.SendAsync(request);
            // Returns what the proxy reports back, which may differ from productUpdates.
            return await ReadAsync(response, "save");
        } catch (Exception e) {
            Logger.Log("EmailPrefs", "save failed: " + e.GetType().Name);
            return null;
        }
    }

    /// <summary>{"product_updates":bool} is what the proxy answers.</summary>
    private static async System.Threading.Tasks.Task<bool?> ReadAsync(System.Net.Http.HttpResponseMessage response, string what)
    {
        // Any non-success status gives null. The numeric code is logged, for example "save: HTTP
        // 401".
        if (!response.IsSuccessStatusCode) {
            Logger.Log("EmailPrefs", $"{what}: HTTP {(int)response.StatusCode}");
            return null;
        }
        // Malformed JSON, or a root that is not an object, throws here. It is caught by the
        // caller's catch.
        using var json = System.Text.Json.JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        // Only a JSON true or false counts. "true" as a string or 1 gives null.
        if (json.RootElement.TryGetProperty("product_updates", out var value) &&
            value.ValueKind is System.Text.Json.JsonValueKind.True or System.Text.Json.JsonValueKind.False)
            return value.GetBoolean();
        Logger.Log("EmailPrefs", what + ": unexpected reply");
        return null;
    }
}
