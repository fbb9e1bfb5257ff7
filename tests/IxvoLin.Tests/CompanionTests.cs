/*
 * Drives a signed-in CompanionManager end to end against the shared worker fixture and checks its
 * replies, history, sketches, saved agents, memory, transfers, credits, settings and voice state.
 * Each typed request runs as a turn, and the tests await it through CurrentTurn, so every
 * assertion sees the turn after it has ended. Replies are caught from the TypedReplyReady event.
 * Waits for a pending confirmation or a running tool poll in 10 ms steps, at most 300 times (about
 * three seconds), before asserting.
 */
using System.Net;
using System.Net.Http.Json;
using Xunit;

namespace IxvoLin.Tests;

/// <summary>
/// Joins the Worker collection, so xUnit does not run these tests in parallel with the other Worker
/// tests, and they receive the collection's WorkerFixture through the constructor.
/// </summary>
[Collection("Worker")]
public class CompanionTests(WorkerFixture worker)
{
    /// <summary>
    /// Builds a manager with its own temporary downloads folder and signs it in; the test fails if
    /// sign-in returns false. It then sets TypedReplyInText so that replies arrive as text for
    /// AskAsync to collect.
    /// </summary>
    private async Task<CompanionManager> CompanionAsync()
    {
        var manager = new CompanionManager(Directory.CreateTempSubdirectory("ixvolin-downloads-").FullName);
        Assert.True(await manager.Auth.SignInAsync());
        manager.TypedReplyInText = true;
        return manager;
    }

    /// <summary>
    /// Sends one typed question and returns the last text that TypedReplyReady raised during the
    /// turn, or an empty string if none was raised. The handler is removed after the turn, so a
    /// later question on the same manager cannot overwrite this reply.
    /// </summary>
    private static async Task<string> AskAsync(CompanionManager manager, string question)
    {
        string reply = "";
        void Take(string text) => reply = text;
        manager.TypedReplyReady += Take;
        manager.SendTypedRequest(question, true);
        await manager.CurrentTurn;
        manager.TypedReplyReady -= Take;
        return reply;
    }

    [Fact]
    public async Task ATypedQuestionComesBackAsAReplyAndEntersTheHistory()
    {
        var manager = await CompanionAsync();
        var states = new List<CompanionVoiceState>();
        // Records VoiceState only when it raises its own change notification, which gives the
        // sequence of states the turn passes through.
        manager.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(CompanionManager.VoiceState)) states.Add(manager.VoiceState); };

        Assert.Equal("You asked: What is this?. I was shown no screen.", await AskAsync(manager, "What is this?"));
        Assert.Equal([CompanionVoiceState.Processing, CompanionVoiceState.Idle], states);
        // Both sides of the exchange are kept, user first and then assistant.
        Assert.Equal([("user", "What is this?"), ("assistant", "You asked: What is this?. I was shown no screen.")],
            manager.History.Select(t => (t.Role, t.Text)));

        manager.ClearConversationHistory();
        Assert.Empty(manager.History);
    }

    [Fact]
    public async Task DrawAndModelRequestsYieldASketchAndAModelScene()
    {
        var manager = await CompanionAsync();
        Assert.Equal("Here's a sketch. That's a cat.", await AskAsync(manager, "draw a cat"));
        Assert.Equal("a cat", manager.LastSketches.Single().BoardTitle);

        Assert.Equal("Here is an engine.", await AskAsync(manager, "model an engine"));
        Assert.Equal("an engine", manager.LastModels.Single().Title);
    }

    [Fact]
    public async Task ACommandGoesThroughAConfirmationAndItsResultClosesTheTurnAsASavedAgent()
    {
        var manager = await CompanionAsync();
        manager.SendTypedRequest("run echo hi", true);
        // Polls until the agent asks to run the command. The turn stays open while the
        // confirmation waits.
        for (int i = 0; i < 300 && manager.AgentManager.PendingConfirmationRequest is null; i++) await Task.Delay(10);
        Assert.Equal("echo hi", manager.AgentManager.PendingConfirmationRequest!.CommandText);
        // Approving lets the command run, and the turn ends only once its result has closed it.
        manager.AgentManager.ApproveConfirmation(true);
        await manager.CurrentTurn;

        Assert.Equal("That's done. Exit code 0.", manager.History[^1].Text);
        // The finished request is saved as an agent task titled with the typed request, and
        // TasksNewestFirst puts it at index 0.
        var saved = manager.AgentTasks.TasksNewestFirst[0];
        Assert.Equal("run echo hi", saved.Title);

        // Reopened later, the agent brings its conversation back.
        var later = await CompanionAsync();
        // A second manager, signed in separately, opens the saved task and shows the same turn
        // texts, starting with the original request.
        later.OpenSavedAgent(saved);
        Assert.Equal(saved.History.Select(t => t.Text), later.History.Select(t => t.Text));
        Assert.Equal("run echo hi", later.History[0].Text);
    }

    [Fact]
    public async Task AStoppedMissionEndsItsTurnSavesNothingAndStopsItsCommand()
    {
        var manager = await CompanionAsync();
        var agent = manager.AgentManager;
        string file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "stopped.txt");
        // Starts a command and answers its confirmation with allow. When allowed, it waits for the
        // tool to start running, then stops the mission. The 5 s timeout makes a turn that never
        // ends fail the test instead of hanging it.
        async Task StopAsync(string command, bool allow)
        {
            manager.SendTypedRequest("run " + command, true);
            for (int i = 0; i < 300 && agent.PendingConfirmationRequest is null; i++) await Task.Delay(10);
            agent.ApproveConfirmation(allow);
            for (int i = 0; i < 300 && allow && agent.RunningToolLabel is null; i++) await Task.Delay(10);
            // As the panel's stop does: a waiting step is denied, then the mission cleared.
            if (agent.PendingConfirmationRequest is not null) agent.ApproveConfirmation(false);
            agent.ClearMission();
            await manager.CurrentTurn.WaitAsync(TimeSpan.FromSeconds(5));
        }

        // Stopped while it waits: the model would ask again, but the turn is over.
        await StopAsync($"echo x > {file}", allow: false);
        // After the stop, no new confirmation is pending, even though the model would have asked
        // again.
        Assert.Null(agent.PendingConfirmationRequest);
        // Stopped while it runs: the command is killed before it writes.
        await StopAsync($"sleep 1 && echo x > {file}", allow: true);
        // The sleeping command would have written after about one second, so waiting 1.5 s shows
        // that it was stopped.
        await Task.Delay(1500);
        Assert.False(File.Exists(file));
        // Neither stopped mission is saved: no saved agent's history mentions the file.
        Assert.DoesNotContain(manager.AgentTasks.TasksNewestFirst, t => t.History.Any(turn => turn.Text.Contains(file)));
    }

    [Fact]
    public async Task RememberAddsAMemory()
    {
        var manager = await CompanionAsync();
        // A request starting with remember stores the text after it as a memory.
        await AskAsync(manager, "remember I take my tea black");
        Assert.Contains("I take my tea black", manager.Memory.Memories);
    }

    [Fact]
    public async Task SendReachesTheOtherComputerThroughTheAgentsSendTool()
    {
        // A second ProjectTransfer is enabled and receives into its own folder, reached over
        // loopback.
        string downloads = Directory.CreateTempSubdirectory("ixvolin-other-").FullName;
        var receiver = new ProjectTransfer(downloads);
        receiver.SetEnabled(true);
        var manager = await CompanionAsync();
        int chosen = 0;
        // The device chooser is replaced so that it always picks the receiver and counts how often
        // it is asked.
        manager.Transfer.ChoosePeerAsync = _ =>
        {
            chosen++;
            return Task.FromResult<ProjectTransfer.Peer?>(new("Laptop", [IPAddress.Loopback], receiver.Port));
        };
        string file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "notes.txt");
        File.WriteAllText(file, "notes");

        await AskAsync(manager, "send " + file);
        Assert.Equal("notes", File.ReadAllText(Path.Combine(downloads, "notes.txt")));

        // A file that isn't there fails at once, with no device to choose.
        string missing = file + ".gone";
        Assert.Equal($"That's done. Not sent: there is no file or folder at {missing}.", await AskAsync(manager, "send " + missing));
        // Only the first send asked for a device, so the missing-file check runs before the
        // chooser and never reaches it.
        Assert.Equal(1, chosen);
    }

    [Fact]
    public async Task AZeroBalanceRunsOutOfTokens()
    {
        var manager = await CompanionAsync();
        // Sets this account's balance to zero through the worker's test endpoint, authorised with
        // the manager's own access token.
        using var empty = new HttpRequestMessage(HttpMethod.Post, worker.Url + "/test/balance") { Content = JsonContent.Create(new { balance = 0 }) };
        empty.Headers.Authorization = new("Bearer", await manager.Auth.CurrentAccessTokenAsync());
        (await worker.Http.SendAsync(empty)).EnsureSuccessStatusCode();
        bool refused = false;
        manager.OutOfTokens += () => refused = true;
        var moods = new List<EvronixMoodKind>();
        void Mood(EvronixMoodKind kind, string _) => moods.Add(kind);
        // EvronixMood.Raised is static, so the handler is removed right after the turn to keep
        // other tests' moods out of this list.
        EvronixMood.Raised += Mood;

        // An out-of-tokens turn raises no typed reply, so AskAsync returns its empty default.
        Assert.Equal("", await AskAsync(manager, "hello"));
        EvronixMood.Raised -= Mood;
        Assert.True(refused);
        Assert.Equal([EvronixMoodKind.OutOfTokens], moods);
        Assert.True(manager.IsOutOfCredits);
        Assert.Equal(0, manager.TokenBalance);
    }

    [Fact]
    public async Task TheBalanceAndPricingAreReadFromTheWorker()
    {
        var manager = await CompanionAsync();
        var changed = new List<string?>();
        manager.PropertyChanged += (_, e) => changed.Add(e.PropertyName);
        // The fetch fills the balance and the pricing from what the worker returns: 100,000
        // tokens, shown as 100K.
        await manager.FetchCreditBalanceAsync();
        Assert.Equal(100_000, manager.TokenBalance);
        Assert.Equal("100K", manager.TokenBalanceText);
        Assert.False(manager.IsOutOfCredits);
        Assert.Equal(new EvronixPricing(500, 3000, 100, 400, 2000), manager.Pricing);
        // TokenBalanceText raises its own change, so anything bound to the short text refreshes.
        Assert.Contains(nameof(CompanionManager.TokenBalanceText), changed);
    }

    [Fact]
    public async Task ASettingPersistsAndRaisesItsName()
    {
        var manager = await CompanionAsync();
        var changed = new List<string?>();
        manager.PropertyChanged += (_, e) => changed.Add(e.PropertyName);
        manager.RoastMode = true;
        manager.SelectedCursorColor = DravezoCursorColor.Green;
        manager.Paused = true;

        // Each setter raises exactly one change, in the order the settings were set.
        Assert.Equal([nameof(CompanionManager.RoastMode), nameof(CompanionManager.SelectedCursorColor), nameof(CompanionManager.Paused)], changed);
        // A new manager reads the same data folder, so RoastMode and the cursor colour come back
        // while Paused does not persist.
        var restarted = new CompanionManager();
        Assert.True(restarted.RoastMode);
        Assert.Equal(DravezoCursorColor.Green, DravezoSettings.LoadCursorColor());
        Assert.False(restarted.Paused);
        // Reset because the data folder is shared by every test in this run.
        restarted.RoastMode = false;
    }

    [Fact]
    public async Task DictationShowsItsBannerAndAMissingMicrophoneRaisesTheMicrophoneBanner()
    {
        var manager = new CompanionManager();
        string? banner = null;
        // Captures the banner title the first time the state is Listening. The ??= keeps later
        // notifications from replacing it.
        manager.PropertyChanged += (_, e) =>
        {
            if (manager.VoiceState == CompanionVoiceState.Listening) banner ??= EvronixVoiceStatus.Current(manager)?.Title;
        };
        await manager.StartDictationAsync();
        Assert.Equal("Dictating…", banner);
        // No recogniser runs here, so the dictation could not start and holds nothing.
        Assert.Equal(CompanionVoiceState.Idle, manager.VoiceState);

        // Reporting an unavailable microphone sets MicrophonePermissionNeeded.
        manager.ReportSpeechProblem(SpeechProblem.MicrophoneUnavailable);
        Assert.True(manager.MicrophonePermissionNeeded);
    }

    [Fact]
    public async Task TheShowcaseLightsEachCapabilityInTurnThenNone()
    {
        var manager = await CompanionAsync();
        var lit = new List<int?>();
        // The showcase raises one index per capability, 0 to 7 in order, then null to clear the
        // highlight, all within one turn.
        manager.CapabilityHighlightChanged += index => lit.Add(index);
        manager.RunCapabilitiesShowcase();
        await manager.CurrentTurn;
        Assert.Equal([0, 1, 2, 3, 4, 5, 6, 7, null], lit);
    }
}
