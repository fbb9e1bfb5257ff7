namespace IxvoLin;

/// <summary>
/// Where the program keeps its files: one data folder under the user's local application data.
/// </summary>
internal static class AppPaths
{
    private const string LogFileName = "ixvolin.log";

    /// <summary>The data folder, created on first use.</summary>
    public static string DataDirectory => Directory.CreateDirectory(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IxvoLin")).FullName;

    public static string LogFilePath => InDataDirectory(LogFileName);

    /// <summary>Earlier builds logged into a Logs folder of their own and into the temp folder.</summary>
    public static string LegacyLogDirectory => Path.Combine(DataDirectory, "Logs");

    public static IEnumerable<string> LegacyLogPaths =>
    [
        Path.Combine(LegacyLogDirectory, LogFileName),
        Path.Combine(Path.GetTempPath(), LogFileName),
    ];

    public static string InDataDirectory(string name) => Path.Combine(DataDirectory, name);
}
