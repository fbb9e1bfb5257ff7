using System.ComponentModel;
using System.Text.Json;
using IxvoLin.Services;

namespace IxvoLin;

/// <summary>
/// The apps connected to the account. Connecting opens the provider's consent page in the browser
/// and waits for the Worker to report the connection.
/// </summary>
public sealed class DravezoIntegrationsManager : INotifyPropertyChanged
{
    private static readonly TimeSpan ConsentPoll = TimeSpan.FromSeconds(1);
    private static readonly TimeSpan ConsentWait = TimeSpan.FromMinutes(3);

    private readonly AuthManager _auth;
    private readonly HashSet<string> _connecting = new();
    private HashSet<string> _connected = new();

    public DravezoIntegrationsManager(AuthManager auth) => _auth = auth;

    public event PropertyChangedEventHandler? PropertyChanged;

    public bool IsRefreshing { get; private set; }

    public string? ErrorMessage { get; private set; }

    public bool HasAnyConnection => _connected.Count > 0;

    public bool IsGoogleConnected => IsConnected("google");

    public bool IsConnected(string providerId) => _connected.Contains(providerId);

    public bool IsConnecting(string providerId) => _connecting.Contains(providerId);

    public async Task RefreshStatusAsync()
    {
        if (IsRefreshing) return;
        IsRefreshing = true;
        ErrorMessage = null;
        Changed();
        ReadConnected(await Try(() => _auth.CallWorkerAsync(HttpMethod.Get, "/integrations")));
        IsRefreshing = false;
        Changed();
    }

    public async Task ConnectAsync(string providerId)
    {
        // Add returns false when this provider is already connecting, so a repeated click opens no
        // second consent page.
        if (!_connecting.Add(providerId)) return;
        ErrorMessage = null;
        Changed();
        var reply = await Try(() => _auth.CallWorkerAsync(HttpMethod.Post, $"/integrations/{Uri.EscapeDataString(providerId)}/connect"));
        if (reply is { } started && started.TryGetProperty("url", out var url) && url.GetString() is { } consent)
        {
            Browser.Open(consent);
            var giveUpAt = DateTime.UtcNow + ConsentWait;
            // Polls once a second until the provider shows as connected, a call fails and sets
            // ErrorMessage, or three minutes pass; the timeout itself sets no message.
            while (!IsConnected(providerId) && ErrorMessage is null && DateTime.UtcNow < giveUpAt)
            {
                await Task.Delay(ConsentPoll);
                ReadConnected(await Try(() => _auth.CallWorkerAsync(HttpMethod.Get, "/integrations")));
            }
        }
        else ErrorMessage ??= "Couldn't start connecting — try again in a moment";
        _connecting.Remove(providerId);
        Changed();
    }

    public async Task DisconnectAsync(string providerId)
    {
        ErrorMessage = null;
        ReadConnected(await Try(() => _auth.CallWorkerAsync(HttpMethod.Post, $"/integrations/{Uri.EscapeDataString(providerId)}/disconnect")));
        Changed();
    }

    /// <summary>Takes the reply's "connected" list; a failed call leaves the last one.</summary>
    private void ReadConnected(JsonElement? reply)
    {
        if (reply is { } root && root.TryGetProperty("connected", out var list) && list.ValueKind == JsonValueKind.Array)
        {
            // Non-string entries are dropped and duplicates collapse, so HasAnyConnection counts
            // distinct ids.
            _connected = list.EnumerateArray().Select(id => id.GetString()).OfType<string>().ToHashSet();
            Changed();
        }
    }

    private async Task<JsonElement?> Try(Func<Task<JsonElement>> call)
    {
        try { return await call(); }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or TaskCanceledException)
        {
            Logger.Log("Integrations", ex.GetType().Name + ": " + ex.Message);
            // A failure carrying an HTTP status shows the exception's message; no status, a bad
            // reply or a timeout gets the fixed text.
            ErrorMessage = ex is HttpRequestException { StatusCode: not null } ? ex.Message : "Couldn't reach your connections — check your connection";
            return null;
        }
    }

    private void Changed() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));
}
