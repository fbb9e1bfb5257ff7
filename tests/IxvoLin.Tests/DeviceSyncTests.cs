using System.Net.Http.Json;
using IxvoLin.Models;
using IxvoLin.Services;
using Xunit;

namespace IxvoLin.Tests;

[Collection("Worker")]
public class DeviceSyncTests(WorkerFixture worker)
{
    private static (SavedAgentTaskStore Tasks, MemoryStore Memory) Computer()
    {
        string folder = Directory.CreateTempSubdirectory("ixvolin-computer-").FullName;
        return (new SavedAgentTaskStore(Path.Combine(folder, "agents.json")), new MemoryStore(Path.Combine(folder, "memory.json")));
    }

    [Fact]
    public async Task SyncCarriesAgentsAndMemoriesToAnotherComputerAndRemovingEmptiesTheAccountsCopy()
    {
        var auth = await worker.SignedInAsync();
        var (tasksA, memoryA) = Computer();
        var syncA = new DravezoDeviceSync(auth, tasksA, memoryA);
        await syncA.SetEnabledAsync(true);
        Assert.True(syncA.Enabled);
        memoryA.Add("Prefers dark mode");
        tasksA.Save(new SavedAgentTask { Title = "Tidy downloads", UpdatedAt = DateTimeOffset.Now });

        // The second computer signs in to the same account (the saved session).
        var (tasksB, memoryB) = Computer();
        var syncB = new DravezoDeviceSync(new AuthManager(), tasksB, memoryB);
        var synced = new TaskCompletionSource();
        syncB.Synced += () => synced.TrySetResult();
        for (int i = 0; i < 50 && (memoryB.Memories.Count == 0 || tasksB.Tasks.Count == 0); i++)
        {
            syncB.PanelOpened();
            await Task.Delay(100);
        }
        Assert.True(synced.Task.IsCompleted);
        Assert.Equal(["Prefers dark mode"], memoryB.Memories);
        Assert.Equal("Tidy downloads", tasksB.Tasks.Single().Title);

        await syncA.RemoveSyncedCopyAsync();
        Assert.False(syncA.Enabled);
        Assert.False(syncA.Removing);
        using var read = new HttpRequestMessage(HttpMethod.Get, worker.Url + "/sync");
        read.Headers.Authorization = new("Bearer", await auth.CurrentAccessTokenAsync());
        var copy = await (await worker.Http.SendAsync(read)).Content.ReadFromJsonAsync<System.Text.Json.JsonElement>();
        Assert.Equal(0, copy.GetProperty("agents").GetArrayLength() + copy.GetProperty("memories").GetArrayLength());
    }
}
