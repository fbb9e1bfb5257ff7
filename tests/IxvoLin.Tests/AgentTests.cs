/*
 * Tests the agent manager's tool runs and missions, the saved-task store and the memory store.
 * Each store works on a JSON file in a new temporary directory, so no two tests share files. A
 * run_command or write_file tool call waits for ApproveConfirmation, while update_journal applies
 * at once. Missions go from BeginMission to FinishMission into the task store, which can be
 * reloaded from its file.
 */
using System.Text.Json;
using IxvoLin.Models;
using Xunit;

namespace IxvoLin.Tests;

public class AgentTests
{
    /// <summary>
    /// Each call creates a new temporary directory, so two calls with the same name still give
    /// different paths.
    /// </summary>
    private static string NewFile(string name) => Path.Combine(Directory.CreateTempSubdirectory("ixvolin-agent-").FullName, name);

    /// <summary>
    /// Serializes the anonymous object and maps each property to its JsonElement, boxed, as the
    /// tool input dictionary. For example, new { goal = "one" } gives a single key "goal" holding a
    /// string element.
    /// </summary>
    private static Dictionary<string, object?> Input(object value) =>
        JsonSerializer.SerializeToElement(value).EnumerateObject().ToDictionary(p => p.Name, p => (object?)p.Value);

    private static DravezoAgentManager Agent(out SavedAgentTaskStore tasks, out MemoryStore memory)
    {
        tasks = new SavedAgentTaskStore(NewFile("agents.json"));
        memory = new MemoryStore(NewFile("memory.json"));
        // The ProjectTransfer root is yet another fresh temporary directory, apart from both store
        // files.
        return new DravezoAgentManager(tasks, memory, new ProjectTransfer(Path.GetDirectoryName(NewFile("x"))!));
    }

    private static async Task<AgentConfirmationRequest> WaitForConfirmationAsync(DravezoAgentManager agent)
    {
        // Polls every 10 ms, at most 200 times, about 2 seconds. If nothing is pending by then,
        // the result is null despite the null-forgiving operator.
        for (int i = 0; i < 200 && agent.PendingConfirmationRequest is null; i++) await Task.Delay(10);
        return agent.PendingConfirmationRequest!;
    }

    [Fact]
    public async Task ACommandWaitsForConfirmationRunsOnAllowAndIsDeniedOnDeny()
    {
        var agent = Agent(out _, out _);
        agent.BeginMission("Say hello");

        // The task is not awaited so the tool stays blocked on confirmation while the test
        // inspects the pending request.
        var run = agent.RunToolAsync("run_command", Input(new { command = "echo hello", description = "Print a greeting" }));
        var request = await WaitForConfirmationAsync(agent);
        Assert.Equal("Print a greeting", request.CommandDescription);
        Assert.Equal("echo hello", request.CommandText);
        Assert.Same(request, agent.PendingConfirmationRequest);
        Assert.Equal(AgentStepStatus.AwaitingConfirmation, agent.AgentSteps[^1].Status);
        agent.ApproveConfirmation(true);
        // Once allowed, the result is the exit code line followed by the command's output.
        Assert.Equal("Exit code 0.\nhello\n", await run);
        Assert.Null(agent.PendingConfirmationRequest);
        Assert.Equal(AgentStepStatus.Completed, agent.AgentSteps[^1].Status);

        string path = NewFile("never.txt");
        var write = agent.RunToolAsync("write_file", Input(new { path, content = "x" }));
        var second = await WaitForConfirmationAsync(agent);
        Assert.NotSame(request, second);
        // The confirmation text of write_file is the path, a blank line, then the content.
        Assert.Equal($"{path}\n\nx", second.CommandText);
        agent.ApproveConfirmation(false);
        Assert.Equal("The user denied this.", await write);
        Assert.Equal(AgentStepStatus.Denied, agent.AgentSteps[^1].Status);
        // Denying returns the denial text as the tool result and leaves the file unwritten.
        Assert.False(File.Exists(path));
    }

    [Fact]
    public async Task TheJournalToolAppliesAtOnceAndUnknownToolsFail()
    {
        var agent = Agent(out _, out _);
        agent.BeginMission("Plan the trip");
        // update_journal needs no confirmation; PromptText shows the goal, then the plan as "- "
        // lines.
        await agent.RunToolAsync("update_journal", Input(new { goal = "Plan the trip", plan = new[] { "book" } }));
        Assert.Equal("goal: Plan the trip\nplan:\n- book", agent.Journal.PromptText());
        // An unknown tool name is answered in text rather than thrown, and its step is marked
        // Failed.
        Assert.Equal("There is no tool called fly.", await agent.RunToolAsync("fly", Input(new { })));
        Assert.Equal(AgentStepStatus.Failed, agent.AgentSteps[^1].Status);
    }

    [Fact]
    public async Task FinishedMissionsAreSavedNewestFirstRemovedClearedAndSurviveAReload()
    {
        string file = NewFile("agents.json");
        var tasks = new SavedAgentTaskStore(file);
        var agent = new DravezoAgentManager(tasks, new MemoryStore(NewFile("memory.json")), new ProjectTransfer(Path.GetDirectoryName(file)!));
        agent.BeginMission("First mission");
        await agent.RunToolAsync("update_journal", Input(new { goal = "one" }));
        // Finishing saves the task with its history and ends the mission, clearing MissionText.
        var first = agent.FinishMission("Did one", [new ConversationTurn { Role = "user", Text = "do one" }]);
        Assert.Null(agent.MissionText);
        Assert.False(agent.IsRunningAgentTask);

        agent.ClearMission();
        agent.BeginMission("Second mission");
        var second = agent.FinishMission("Did two", []);
        // The second finished task lists first, as the store orders by newest.
        Assert.Equal([second.Id, first.Id], tasks.TasksNewestFirst.Select(t => t.Id));

        // A journal update alone moves a task up the list.
        first.Journal!.Apply(TaskJournalUpdate.From(Input(new { next_step = "more" })));
        Assert.Equal(first.Id, tasks.TasksNewestFirst[0].Id);

        // A new store on the same file reads back the title, the journal and the history.
        var reloaded = new SavedAgentTaskStore(file);
        var restored = reloaded.Tasks.Single(t => t.Id == first.Id);
        Assert.Equal("First mission", restored.Title);
        Assert.Equal("one", restored.Journal!.Goal);
        Assert.Equal("do one", restored.History.Single().Text);

        reloaded.Remove(second.Id);
        Assert.Equal([first.Id], reloaded.Tasks.Select(t => t.Id));
        reloaded.ClearAll();
        Assert.Empty(reloaded.Tasks);
    }

    [Fact]
    public void AMemoryIsAddedForgottenClearedAndSurvivesAReload()
    {
        // Add returns false for a memory that is only whitespace. Forget takes the exact text, and
        // each change is already in the file when a new store reads it.
        string file = NewFile("memory.json");
        var memory = new MemoryStore(file);
        Assert.True(memory.Add("Works in Rust"));
        Assert.False(memory.Add("   "));
        memory.Add("Has a cat");
        memory.Forget("Works in Rust");
        Assert.Equal(["Has a cat"], new MemoryStore(file).Memories);

        memory.ClearAll();
        Assert.Empty(new MemoryStore(file).Memories);
    }
}
