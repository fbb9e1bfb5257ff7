/*
 * Checks that the log keeps a single backup and rotates once the file has reached 2 MiB, writing
 * inside the temporary data folder set for the test run.
 */
using Xunit;

namespace IxvoLin.Tests;

/// <summary>Every test logs to the same file, so the log's own test runs alone.</summary>
[CollectionDefinition("Log", DisableParallelization = true)]
public sealed class LogCollection;

[Collection("Log")]
public class LoggerTests
{
    [Fact]
    public void TheLogRotatesIntoOneBackupAtTwoMegabytes()
    {
        string path = AppPaths.LogFilePath;
        Assert.StartsWith(Environment.GetEnvironmentVariable("XDG_DATA_HOME")!, path);
        File.WriteAllText(path + ".1", "older backup");
        // The file starts one byte under 2 MiB. The first entry is written without rotating and
        // pushes the file past the limit, so the second entry rotates. That rotation replaces the
        // old backup and starts a fresh file holding only the new line.
        File.WriteAllText(path, new string('x', 2 * 1024 * 1024 - 1));

        Logger.Log("step", "under the limit");
        Assert.Equal("older backup", File.ReadAllText(path + ".1"));

        Logger.Log("step", "over the limit");
        Assert.StartsWith(new string('x', 100), File.ReadAllText(path + ".1"));
        Assert.Contains("step: over the limit" + Environment.NewLine, File.ReadAllText(path));
        Assert.DoesNotContain("xxx", File.ReadAllText(path));
    }
}
