using System.Collections.Specialized;
using System.Net;
using System.Text.Json;
using IxvoLin.Models;
using IxvoLin.Services;

namespace IxvoLin;

/// <summary>
/// Keeps saved agents and memories the same on the account's computers: while on, every change
/// takes in what other computers pushed to the Worker's /sync and sends the merged lists, and
/// opening the panel takes in what they pushed.
/// </summary>
public sealed class DravezoDeviceSync
{
    private readonly AuthManager _auth;
    private readonly SavedAgentTaskStore _tasks;
    private readonly MemoryStore _memory;
    // Syncs go one at a time, each taking its copy when its turn comes, so the last to arrive is the newest.
    private readonly SemaphoreSlim _syncing = new(1, 1);
    private bool _applyingPull;
    private DateTimeOffset? _lastSynced;
    private string? _problem;

    public DravezoDeviceSync(AuthManager auth, SavedAgentTaskStore tasks, MemoryStore memory)
    {
        _auth = auth;
        _tasks = tasks;
        _memory = memory;
        _tasks.Tasks.CollectionChanged += OnLocalChange;
        _memory.Memories.CollectionChanged += OnLocalChange;
    }

    /// <summary>Another computer's agents or memories were taken in.</summary>
    public event Action? Synced;

    public event Action? StatusChanged;

    public event Action<bool>? EnabledChanged;

    public bool Enabled => DravezoSettings.LoadDeviceSyncEnabled();

    public bool Removing { get; private set; }

    public string StatusText => !Enabled ? "Off — your agents and memories stay on this computer"
        : _problem is not null ? "Couldn't sync — " + _problem
        : _lastSynced is { } at ? $"On — last synced at {at.ToLocalTime():t}"
        : "On — syncing your agents and memories";

    public string RemoveLinkText => Removing ? "Removing the synced copy…" : "Remove the synced copy";

    public async Task SetEnabledAsync(bool enabled)
    {
        if (enabled == Enabled) return;
        DravezoSettings.SaveDeviceSyncEnabled(enabled);
        _problem = null;
        EnabledChanged?.Invoke(enabled);
        StatusChanged?.Invoke();
        // Turning it on takes in what the account holds, then sends what this computer adds.
        if (enabled) await SyncAsync();
    }

    /// <summary>The panel opened: take in what other computers pushed since.</summary>
    public void PanelOpened()
    {
        if (Enabled) _ = SyncAsync(send: false);
    }

    /// <summary>Empties the account's copy and turns sync off; this computer keeps its own.</summary>
    public async Task RemoveSyncedCopyAsync()
    {
        if (Removing) return;
        Removing = true;
        StatusChanged?.Invoke();
        try
        {
            await _auth.CallWorkerAsync(HttpMethod.Delete, "/sync");
            _tasks.MarkSynced([]);
            _memory.MarkSynced([]);
            DravezoSettings.SaveDeviceSyncEnabled(false);
            _problem = null;
            EnabledChanged?.Invoke(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or TaskCanceledException)
        {
            Problem(ex);
        }
        finally
        {
            Removing = false;
            StatusChanged?.Invoke();
        }
    }

    private void OnLocalChange(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (Enabled && !_applyingPull) _ = SyncAsync();
    }

    /// <summary>Takes in the account's copy; reports whether it could be read.</summary>
    private async Task<bool> PullAsync()
    {
        try
        {
            var copy = await _auth.CallWorkerAsync(HttpMethod.Get, "/sync");
            var tasks = copy.GetProperty("agents").Deserialize<List<SavedAgentTask>>(JsonSerializerOptions.Web) ?? new();
            var memories = copy.GetProperty("memories").Deserialize<List<string>>(JsonSerializerOptions.Web) ?? new();
            // An emptied copy was removed from another computer, which deletes nothing here.
            if (tasks.Count + memories.Count == 0)
            {
                _tasks.MarkSynced([]);
                _memory.MarkSynced([]);
            }
            _applyingPull = true;
            try
            {
                _tasks.Merge(tasks);
                _memory.Merge(memories);
            }
            finally
            {
                _applyingPull = false;
            }
            Done();
            Synced?.Invoke();
            return true;
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or KeyNotFoundException or InvalidOperationException or TaskCanceledException)
        {
            Problem(ex);
            return false;
        }
    }

    /// <summary>Takes in the account's copy, then, unless only taking in, sends the merged lists in its place.</summary>
    private async Task SyncAsync(bool send = true)
    {
        await _syncing.WaitAsync();
        try
        {
            if (!await PullAsync() || !send) return;
            var agents = _tasks.Tasks.ToList();
            var memories = _memory.Memories.ToList();
            await _auth.CallWorkerAsync(HttpMethod.Put, "/sync", new { agents, memories });
            _tasks.MarkSynced(agents);
            _memory.MarkSynced(memories);
            Done();
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or TaskCanceledException)
        {
            Problem(ex);
        }
        finally
        {
            _syncing.Release();
        }
    }

    private void Done()
    {
        _lastSynced = DateTimeOffset.Now;
        _problem = null;
        StatusChanged?.Invoke();
    }

    private void Problem(Exception ex)
    {
        Logger.Log("Sync", ex.GetType().Name + ": " + ex.Message);
        _problem = ex is HttpRequestException { StatusCode: HttpStatusCode.Unauthorized } ? "sign in again" : "check your connection";
        StatusChanged?.Invoke();
    }
}
