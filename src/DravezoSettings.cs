using System.Text.Json;
using System.Text.Json.Nodes;

namespace IxvoLin;

/// <summary>
/// The user's settings: one JSON file (settings.json) in the data folder, read and written whole
/// on each call. The backend's addresses come from the environment, so a test or a developer can
/// point the program at the stand-in in stubs/Worker.
/// </summary>
internal static class DravezoSettings
{
    private static readonly object Gate = new();

    /// <summary>The Worker's base address, from DRAVEZO_WORKER_URL.</summary>
    public static string WorkerUrl => FromEnvironment("DRAVEZO_WORKER_URL", "https://dravezo-proxy.example");

    /// <summary>The email-preferences host's base address, from DRAVEZO_EMAIL_PROXY_URL.</summary>
    public static string EmailProxyUrl => FromEnvironment("DRAVEZO_EMAIL_PROXY_URL", "https://email-proxy.example");

    private static string FromEnvironment(string name, string fallback) =>
        (Environment.GetEnvironmentVariable(name) is { Length: > 0 } url ? url : fallback).TrimEnd('/');

    private static string FilePath => AppPaths.InDataDirectory("settings.json");

    /// <summary>Drawings and models both, until the user picks otherwise.</summary>
    public static EvronixVisualizationMode LoadVisualizationMode() =>
        Enum.TryParse(Get<string>("visualization_mode"), out EvronixVisualizationMode mode) ? mode : EvronixVisualizationMode.Both;

    public static void SaveVisualizationMode(EvronixVisualizationMode mode) => Set("visualization_mode", mode.ToString());

    /// <summary>Null means Evronix's own voice.</summary>
    public static string? LoadVoiceId() => Get<string>("voice_id");

    public static void SaveVoiceId(string? voiceId) => Set("voice_id", voiceId);

    public static DravezoCursorColor LoadCursorColor() =>
        Enum.TryParse(Get<string>("cursor_color"), out DravezoCursorColor colour) ? colour : DravezoCursorColor.Blue;

    public static void SaveCursorColor(DravezoCursorColor colour) => Set("cursor_color", colour.ToString());

    /// <summary>A companion switch kept by name (notch_enabled, roast_mode, …), with its default until first set.</summary>
    public static bool LoadSwitch(string name, bool fallback) => Get<bool?>(name) ?? fallback;

    public static void SaveSwitch(string name, bool on) => Set(name, on);

    /// <summary>The notch's shown views as comma-separated names; null when never saved.</summary>
    public static string? LoadNotchViews() => Get<string>("notch_views");

    public static void SaveNotchViews(string views) => Set("notch_views", views);

    /// <summary>"medium" or "high".</summary>
    public static string LoadAgentEffort() => Get<string>("agent_effort") ?? "medium";

    public static void SaveAgentEffort(string effort) => Set("agent_effort", effort);

    public static bool LoadSoundsMuted() => Get<bool?>("sounds_muted") ?? false;

    public static void SaveSoundsMuted(bool muted) => Set("sounds_muted", muted);

    public static bool LoadDeviceSyncEnabled() => Get<bool?>("device_sync") ?? false;

    public static void SaveDeviceSyncEnabled(bool enabled) => Set("device_sync", enabled);

    /// <summary>Sending to and receiving from the user's other computers.</summary>
    public static bool LoadTransferEnabled() => Get<bool?>("transfer") ?? false;

    public static void SaveTransferEnabled(bool enabled) => Set("transfer", enabled);

    private static T? Get<T>(string key)
    {
        lock (Gate)
        {
            var node = Read()[key];
            try { return node is null ? default : node.GetValue<T>(); }
            catch (InvalidOperationException) { return default; }
        }
    }

    private static void Set<T>(string key, T value)
    {
        lock (Gate)
        {
            var settings = Read();
            settings[key] = value is null ? null : JsonValue.Create(value);
            try { File.WriteAllText(FilePath, settings.ToJsonString(new JsonSerializerOptions { WriteIndented = true })); }
            catch (Exception ex) { Logger.Log("Settings", "save failed: " + ex.GetType().Name); }
        }
    }

    /// <summary>A missing or unreadable file reads as no settings at all.</summary>
    private static JsonObject Read()
    {
        try { return File.Exists(FilePath) ? JsonNode.Parse(File.ReadAllText(FilePath)) as JsonObject ?? new() : new(); }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { return new(); }
    }
}
