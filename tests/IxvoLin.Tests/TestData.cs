using System.Runtime.CompilerServices;

namespace IxvoLin.Tests;

internal static class TestData
{
    /// <summary>Every test runs against a data folder of its own, never the user's.</summary>
    [ModuleInitializer]
    internal static void UseTemporaryDataFolder() =>
        Environment.SetEnvironmentVariable("XDG_DATA_HOME",
            Directory.CreateTempSubdirectory("ixvolin-tests-").FullName);
}
