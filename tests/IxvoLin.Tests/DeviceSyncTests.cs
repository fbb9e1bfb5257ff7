/*
 * Checks that two computers on one account merge saved agents and memories through the worker's
 * sync endpoint and keep each other's deletions. It also checks that removing the synced copy
 * empties the account's data. Each computer gets its own folder with agents.json and memory.json,
 * wrapped by a DravezoDeviceSync. Changes travel asynchronously, so every expectation is polled
 * with UntilAsync, and CopyAsync reads the account's server copy directly to see what has arrived.
 */
using System.Net.Http.Json;
using System.Text.Json;
using IxvoLin.Models;
using IxvoLin.Services;
using Xunit;

namespace IxvoLin.Tests;

[Collection("Worker")]
public class DeviceSyncTests(WorkerFixture worker)
{
    /// <summary>
    /// Each call makes a fresh folder, so two calls give two computers with separate stores.
    /// </summary>
    private static (SavedAgentTaskStore Tasks, MemoryStore Memory) Computer()
    {
        string folder = Directory.CreateTempSubdirectory("ixvolin-computer-").FullName;
        return (new SavedAgentTaskStore(Path.Combine(folder, "agents.json")), new MemoryStore(Path.Combine(folder, "memory.json")));
    }

    /// <summary>
    /// Reads the account's copy straight from the worker's /sync endpoint, using the given
    /// account's bearer token.
    /// </summary>
    private async Task<JsonElement> CopyAsync(AuthManager auth)
    {
        using var read = new HttpRequestMessage(HttpMethod.Get, worker.Url + "/sync");
        read.Headers.Authorization = new("Bearer", await auth.CurrentAccessTokenAsync());
        return await (await worker.Http.SendAsync(read)).Content.ReadFromJsonAsync<JsonElement>();
    }

    /// <summary>
    /// Retries the check up to 50 times, 100 ms apart, calling poke before each wait. It then
    /// asserts once more, so a timeout fails the test.
    /// </summary>
    private static async Task UntilAsync(Func<Task<bool>> done, Action? poke = null)
    {
        for (int i = 0; i < 50 && !await done(); i++)
        {
            poke?.Invoke();
            await Task.Delay(100);
        }
        Assert.True(await done());
    }

    [Fact]
    public async Task TwoComputersKeepEachOthersChangesAndRemovingEmptiesTheAccountsCopy()
    {
        var auth = await worker.SignedInAsync();
        var (tasksA, memoryA) = Computer();
        var syncA = new DravezoDeviceSync(auth, tasksA, memoryA);
        await syncA.SetEnabledAsync(true);
        Assert.True(syncA.Enabled);
        memoryA.Add("Prefers dark mode");
        var tidy = new SavedAgentTask { Title = "Tidy downloads", UpdatedAt = DateTimeOffset.Now };
        tasksA.Save(tidy);
        async Task<string> Copy() => (await CopyAsync(auth)).ToString();
        await UntilAsync(async () => (await Copy()).Contains("Tidy downloads"));

        // The second computer signs in with the first's email; what each adds reaches the other.
        var (tasksB, memoryB) = Computer();
        // Signs in a second time with the first account's email, so both syncs share one account
        // copy.
        var syncB = new DravezoDeviceSync(await worker.SignedInAsync(auth.CurrentUserEmail), tasksB, memoryB);
        memoryB.Add("Works nights");
        await UntilAsync(async () => (await Copy()).Contains("Works nights"));
        Assert.Equal(["Prefers dark mode", "Works nights"], memoryB.Memories.Order());
        Assert.Equal("Tidy downloads", tasksB.Tasks.Single().Title);
        // PanelOpened is passed as the poke, so computer A repeats what opening its panel does on
        // every retry until B's memory arrives.
        await UntilAsync(() => Task.FromResult(memoryA.Memories.Count == 2), syncA.PanelOpened);

        // Forgotten and deleted on one, they stay gone on both.
        memoryA.Forget("Prefers dark mode");
        tasksA.Remove(tidy.Id);
        // Both the task and the memory must be gone from the server copy, not only from computer
        // A.
        await UntilAsync(async () => !(await Copy()).Contains("Tidy downloads") && !(await Copy()).Contains("dark mode"));
        await UntilAsync(() => Task.FromResult(tasksB.Tasks.Count == 0 && memoryB.Memories.Count == 1), syncB.PanelOpened);
        memoryB.Add("Drinks tea");
        await UntilAsync(() => Task.FromResult(memoryA.Memories.Count == 2), syncA.PanelOpened);
        Assert.Equal(["Drinks tea", "Works nights"], memoryA.Memories.Order());
        Assert.Empty(tasksA.Tasks);

        // Removal turns syncing off and leaves Removing false once it returns. The server copy
        // then holds no agents and no memories.
        await syncA.RemoveSyncedCopyAsync();
        Assert.False(syncA.Enabled);
        Assert.False(syncA.Removing);
        var copy = await CopyAsync(auth);
        Assert.Equal(0, copy.GetProperty("agents").GetArrayLength() + copy.GetProperty("memories").GetArrayLength());
    }
}
