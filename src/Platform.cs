using Microsoft.Win32;

namespace IxvoLin;

/// <summary>Whether the program runs from an MSIX package (it is unpackaged when built from src).</summary>
internal static class AppPackage
{
    public static bool IsPackaged => OperatingSystem.IsWindows() && NativeMethods.HasPackageIdentity();
}

/// <summary>
/// Starting Evronix when the user signs in to Windows: the package's StartupTask when packaged,
/// the current user's Run key for this executable when not.
/// </summary>
internal static class DravezoStartup
{
    private const string TaskId = "EvronixStartup";
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string RunValue = "Evronix";

    private static string Command => $"\"{Environment.ProcessPath}\"";

    public static async Task<bool> IsEnabledAsync()
    {
        try
        {
            if (AppPackage.IsPackaged)
            {
                var task = await Windows.ApplicationModel.StartupTask.GetAsync(TaskId);
                return task.State is Windows.ApplicationModel.StartupTaskState.Enabled
                    or Windows.ApplicationModel.StartupTaskState.EnabledByPolicy;
            }
            if (!OperatingSystem.IsWindows()) return false;
            using var key = Registry.CurrentUser.OpenSubKey(RunKey);
            return string.Equals(key?.GetValue(RunValue) as string, Command, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex)
        {
            Logger.Log("Startup", "read failed: " + ex.GetType().Name);
            return false;
        }
    }

    /// <summary>Reports whether Windows took the change (a user or policy can refuse a StartupTask).</summary>
    public static async Task<bool> SetEnabledAsync(bool enabled)
    {
        try
        {
            if (AppPackage.IsPackaged)
            {
                var task = await Windows.ApplicationModel.StartupTask.GetAsync(TaskId);
                if (!enabled)
                {
                    task.Disable();
                    return true;
                }
                var state = await task.RequestEnableAsync();
                return state is Windows.ApplicationModel.StartupTaskState.Enabled or Windows.ApplicationModel.StartupTaskState.EnabledByPolicy;
            }
            if (!OperatingSystem.IsWindows()) return false;
            using var key = Registry.CurrentUser.CreateSubKey(RunKey);
            if (enabled) key.SetValue(RunValue, Command);
            else key.DeleteValue(RunValue, throwOnMissingValue: false);
            return true;
        }
        catch (Exception ex)
        {
            Logger.Log("Startup", "change failed: " + ex.GetType().Name);
            return false;
        }
    }
}

/// <summary>
/// The audio outputs Evronix can speak on. It plays on Windows' default output; choosing another
/// one is done in Windows' sound settings, which picking a device opens.
/// </summary>
internal static class DravezoAudio
{
    /// <summary>The name of Windows' default output device; null when there is none or it can't be read.</summary>
    public static string? CurrentOutputDeviceName
    {
        get
        {
            try
            {
                string id = Windows.Media.Devices.MediaDevice.GetDefaultAudioRenderId(Windows.Media.Devices.AudioDeviceRole.Default);
                return string.IsNullOrEmpty(id) ? null
                    : Windows.Devices.Enumeration.DeviceInformation.CreateFromIdAsync(id).AsTask().GetAwaiter().GetResult().Name;
            }
            catch (Exception ex)
            {
                Logger.Log("Audio", "default device unreadable: " + ex.GetType().Name);
                return null;
            }
        }
    }

    /// <summary>The names of the enabled render devices.</summary>
    public static List<string> OutputDeviceNames()
    {
        try
        {
            var devices = Windows.Devices.Enumeration.DeviceInformation.FindAllAsync(
                Windows.Media.Devices.MediaDevice.GetAudioRenderSelector()).AsTask().GetAwaiter().GetResult();
            return devices.Where(d => d.IsEnabled).Select(d => d.Name).Distinct().ToList();
        }
        catch (Exception ex)
        {
            Logger.Log("Audio", "devices unreadable: " + ex.GetType().Name);
            return new List<string>();
        }
    }

    /// <summary>Opens Windows' sound settings, where the default output is chosen.</summary>
    public static void PickOutputDevice(string deviceName)
    {
        Logger.Log("Audio", "opening sound settings to pick an output");
        Services.Browser.Open("ms-settings:sound");
    }
}

/// <summary>Evronix's short interface sounds, played on the default output unless sounds are muted.</summary>
internal sealed class DravezoSoundPlayer
{
    public static DravezoSoundPlayer Shared { get; } = new();

    private DravezoSoundPlayer()
    {
    }

    /// <summary>A soft two-note chime.</summary>
    public void PlayTestSound()
    {
        if (DravezoSettings.LoadSoundsMuted() || !OperatingSystem.IsWindows()) return;
        NativeMethods.PlayWave(Wave.Tones((660, 0.12), (880, 0.18)));
    }
}

/// <summary>16-bit mono PCM WAV files.</summary>
internal static class Wave
{
    public const int SampleRate = 22050;

    /// <summary>Sine tones one after another, each faded in and out so it doesn't click.</summary>
    public static byte[] Tones(params (double Hertz, double Seconds)[] tones)
    {
        var samples = new List<short>();
        foreach (var (hertz, seconds) in tones)
        {
            int count = (int)(seconds * SampleRate);
            for (int i = 0; i < count; i++)
            {
                double fade = Math.Min(1, Math.Min(i, count - i) / (0.01 * SampleRate));
                samples.Add((short)(Math.Sin(2 * Math.PI * hertz * i / SampleRate) * fade * 0.3 * short.MaxValue));
            }
        }
        return Pcm(samples);
    }

    /// <summary>How long a PCM WAV plays: its data size over its byte rate.</summary>
    public static TimeSpan Duration(byte[] wave) =>
        wave.Length < 44 ? TimeSpan.Zero : TimeSpan.FromSeconds((wave.Length - 44) / (double)BitConverter.ToInt32(wave, 28));

    public static byte[] Pcm(IReadOnlyCollection<short> samples)
    {
        using var stream = new MemoryStream();
        using var w = new BinaryWriter(stream);
        int data = samples.Count * 2;
        w.Write("RIFF"u8); w.Write(36 + data); w.Write("WAVE"u8);
        w.Write("fmt "u8); w.Write(16); w.Write((short)1); w.Write((short)1);
        w.Write(SampleRate); w.Write(SampleRate * 2); w.Write((short)2); w.Write((short)16);
        w.Write("data"u8); w.Write(data);
        foreach (short s in samples) w.Write(s);
        w.Flush();
        return stream.ToArray();
    }
}
