/*
 * Publishes a build through the worker's test endpoint and checks the stages UpdateChecker reports
 * while checking, downloading and failing. CheckAsync records Stage on every change during one
 * CheckNowAsync call.
 */
using System.Net.Http.Json;
using Xunit;

namespace IxvoLin.Tests;

[Collection("Worker")]
public class UpdateCheckerTests(WorkerFixture worker)
{
    private async Task PublishAsync(object build) =>
        (await worker.Http.PostAsJsonAsync(worker.Url + "/test/updates/latest", build)).EnsureSuccessStatusCode();

    private static async Task<List<UpdateStage>> CheckAsync(UpdateChecker updates)
    {
        var stages = new List<UpdateStage>();
        updates.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(UpdateChecker.Stage)) stages.Add(updates.Stage); };
        await updates.CheckNowAsync();
        return stages;
    }

    [Fact]
    public async Task ANewerBuildIsDownloadedIntoTheDataFolderAndAnOlderOneLeavesItUpToDate()
    {
        // The current version in three parts is not newer, so the check stops at UpToDate without
        // downloading.
        await PublishAsync(new { version = UpdateChecker.CurrentVersion.ToString(3) });
        var current = new UpdateChecker();
        Assert.Equal([UpdateStage.Checking, UpdateStage.UpToDate], await CheckAsync(current));

        // A version in two parts is as good as one in three.
        await PublishAsync(new { version = "99.1" });
        var newer = new UpdateChecker();
        // 99.1 is newer than the running build, so it downloads to 100% and is saved in the data
        // folder under a name carrying the version.
        Assert.Equal([UpdateStage.Checking, UpdateStage.Downloading, UpdateStage.ReadyToInstall], await CheckAsync(newer));
        Assert.Equal("99.1", newer.AvailableVersion);
        Assert.Equal(100, newer.DownloadPercent);
        string installer = AppPaths.InDataDirectory("IxvoLin-Setup-99.1.exe");
        Assert.StartsWith("iiii", File.ReadAllText(installer));
    }

    [Fact]
    public async Task AnErrorFromTheUpdateServerFailsWithAMessage()
    {
        // The published status 503 is expected to fail the check and to appear in the failure
        // message.
        await PublishAsync(new { version = "99.2.0", status = 503 });
        var updates = new UpdateChecker();
        Assert.Equal([UpdateStage.Checking, UpdateStage.Failed], await CheckAsync(updates));
        Assert.Equal("The update server answered 503. Tap to try again.", updates.FailureMessage);
    }
}
