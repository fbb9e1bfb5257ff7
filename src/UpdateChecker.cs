using System.ComponentModel;
using System.Diagnostics;
using System.Text.Json;

namespace IxvoLin;

/// <summary>
/// Updates for the unpackaged build: asks the Worker for the newest build, downloads a newer
/// installer into the data folder, and runs it when asked.
/// </summary>
internal sealed class UpdateChecker : INotifyPropertyChanged
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(10) };

    private string? _installerPath;

    public static Version CurrentVersion => typeof(UpdateChecker).Assembly.GetName().Version ?? new Version(0, 0, 0);

    public event PropertyChangedEventHandler? PropertyChanged;

    public UpdateStage Stage { get; private set; }

    /// <summary>The newer version being downloaded or ready; null until one is seen.</summary>
    public string? AvailableVersion { get; private set; }

    public int DownloadPercent { get; private set; }

    public string FailureMessage { get; private set; } = "";

    public async Task CheckNowAsync()
    {
        if (Stage is UpdateStage.Checking or UpdateStage.Downloading) return;
        Move(UpdateStage.Checking);
        try
        {
            using var response = await Http.GetAsync(DravezoSettings.WorkerUrl + "/updates/latest");
            if (!response.IsSuccessStatusCode)
            {
                Fail($"The update server answered {(int)response.StatusCode}. Tap to try again.");
                return;
            }
            using var latest = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            var root = latest.RootElement;
            if (!(root.TryGetProperty("version", out var v) && Version.TryParse(v.GetString(), out var newest))
                || newest <= CurrentVersion)
            {
                Move(UpdateStage.UpToDate);
                return;
            }
            string url = root.GetProperty("url").GetString() ?? throw new JsonException("no installer url");
            AvailableVersion = newest.ToString();
            DownloadPercent = 0;
            Move(UpdateStage.Downloading);
            _installerPath = await DownloadAsync(url, AppPaths.InDataDirectory($"IxvoLin-Setup-{AvailableVersion}.exe"));
            Move(UpdateStage.ReadyToInstall);
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or IOException or InvalidOperationException or KeyNotFoundException or TaskCanceledException)
        {
            Logger.Log("Updates", ex.GetType().Name + ": " + ex.Message);
            Fail("Couldn't reach the update server. Tap to try again.");
        }
    }

    /// <summary>Runs the downloaded installer and ends the program so it can replace it.</summary>
    public void InstallNow()
    {
        if (Stage != UpdateStage.ReadyToInstall || _installerPath is null) return;
        Logger.Log("Updates", "installing " + AvailableVersion);
        Process.Start(new ProcessStartInfo(_installerPath) { UseShellExecute = true });
        (Microsoft.UI.Xaml.Application.Current as App)?.Quit();
    }

    private async Task<string> DownloadAsync(string url, string path)
    {
        using var response = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
        response.EnsureSuccessStatusCode();
        long? total = response.Content.Headers.ContentLength;
        string partial = path + ".part";
        await using (var source = await response.Content.ReadAsStreamAsync())
        await using (var target = File.Create(partial))
        {
            var buffer = new byte[81920];
            long done = 0;
            int read;
            while ((read = await source.ReadAsync(buffer)) > 0)
            {
                await target.WriteAsync(buffer.AsMemory(0, read));
                done += read;
                int percent = total > 0 ? (int)(done * 100 / total.Value) : 0;
                if (percent != DownloadPercent)
                {
                    DownloadPercent = percent;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DownloadPercent)));
                }
            }
        }
        File.Move(partial, path, overwrite: true);
        DownloadPercent = 100;
        return path;
    }

    private void Fail(string message)
    {
        FailureMessage = message;
        Move(UpdateStage.Failed);
    }

    private void Move(UpdateStage stage)
    {
        Stage = stage;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Stage)));
    }
}
