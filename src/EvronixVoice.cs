/*
 * Fetches the agent's voice list from the proxy's /voices endpoint and keeps it in a static cache,
 * so later calls after a successful fetch return the same list without a request. A non-success
 * status or any exception is logged and yields null, and the cache stays empty, so the next call
 * tries again. Entries with an empty or null id or name are skipped, and a missing traits field
 * becomes an empty string.
 */
using System.Drawing.Drawing2D;
using System.Net.Http;
using System.Text.Json;

namespace IxvoLin;

/// A voice available to the agent.
public sealed record EvronixVoice(string Id, string Name, string Traits);

/// The shared voice catalog, fetched once from the proxy and cached. Returns null
/// when the proxy is unreachable or answers with an error.
public static class EvronixVoices
{
    static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(12) };
    static List<EvronixVoice> _cached;

    public static async Task<List<EvronixVoice>> FetchAsync()
    {
        // Only a successful parse fills this field, so a failed fetch is retried on the next call.
        if (_cached is not null) return _cached;
        try
        {
            using var resp = await Http.GetAsync(DravezoSettings.WorkerUrl + "/voices");
            if (!resp.IsSuccessStatusCode) { Logger.Log("Voices", $"HTTP {(int)resp.StatusCode}"); return null; }
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
            var list = new List<EvronixVoice>();
            foreach (var v in doc.RootElement.GetProperty("voices").EnumerateArray())
            {
                // GetProperty throws when id or name is absent, so one malformed entry sends the
                // whole fetch to the catch and returns null.
                string id = v.GetProperty("id").GetString(), name = v.GetProperty("name").GetString();
                if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(name)) continue;
                string traits = v.TryGetProperty("traits", out var t) ? (t.GetString() ?? "") : "";
                list.Add(new EvronixVoice(id, name, traits));
            }
            Logger.Log("Voices", $"{list.Count} voices");
            return _cached = list;
        }
        catch (Exception ex) { Logger.Log("Voices", "read failed: " + ex.GetType().Name); return null; }
    }
}
