using System.ComponentModel;
using System.Diagnostics;
using System.Text.Json;
using IxvoLin.Models;

namespace IxvoLin;

/// <summary>One step of an agent mission: the tool it runs, a one-line summary and where it stands.</summary>
public sealed class AgentStep
{
    public AgentStep(string? toolName, string summary)
    {
        ToolName = toolName;
        Summary = summary;
    }

    public string? ToolName { get; }

    public string Summary { get; }

    public AgentStepStatus Status { get; internal set; } = AgentStepStatus.Pending;
}

/// <summary>An action waiting for the user's yes or no: what it does, and the full command or file change.</summary>
public sealed class AgentConfirmationRequest
{
    public AgentConfirmationRequest(string commandDescription, string commandText)
    {
        CommandDescription = commandDescription;
        CommandText = commandText;
    }

    public string CommandDescription { get; }

    public string CommandText { get; }
}

/// <summary>
/// Runs an agent mission's tool calls as steps: commands and file writes wait for the user's
/// confirmation, journal updates and memories apply at once. A finished mission is saved with
/// its journal and conversation.
/// </summary>
public sealed class DravezoAgentManager : INotifyPropertyChanged
{
    private const int MaxResultLength = 4000;
    private static readonly TimeSpan CommandTimeout = TimeSpan.FromMinutes(2);

    private readonly SavedAgentTaskStore _tasks;
    private readonly MemoryStore _memory;
    private readonly ProjectTransfer _transfer;
    private readonly object _gate = new();
    private readonly List<AgentStep> _steps = new();
    private volatile AgentConfirmationRequest? _pending;
    private TaskCompletionSource<bool>? _decision;
    private SavedAgentTask? _resumed;
    private string? _transferredPath;
    private CancellationTokenSource _mission = new();

    internal DravezoAgentManager(SavedAgentTaskStore tasks, MemoryStore memory, ProjectTransfer transfer)
    {
        _tasks = tasks;
        _memory = memory;
        _transfer = transfer;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>What the running mission set out to do; null when none runs.</summary>
    public string? MissionText { get; private set; }

    /// <summary>What the running step is doing, for the status banner; null between steps.</summary>
    public string? RunningToolLabel { get; private set; }

    public bool IsRunningAgentTask { get; private set; }

    /// <summary>The action waiting for a decision: the same object while it waits. Safe to poll from any thread.</summary>
    public AgentConfirmationRequest? PendingConfirmationRequest => _pending;

    /// <summary>A snapshot of the mission's steps, in order.</summary>
    public IReadOnlyList<AgentStep> AgentSteps
    {
        get { lock (_gate) return _steps.ToArray(); }
    }

    /// <summary>Cancelled when the running mission is cleared: the turn running it ends and its command is stopped.</summary>
    public CancellationToken MissionStopped => _mission.Token;

    /// <summary>The running mission's journal, folded into the agent's prompt.</summary>
    public TaskJournal Journal { get; private set; } = new();

    /// <summary>Starts a mission, or goes on with the one reopened by <see cref="Resume"/>.</summary>
    public void BeginMission(string mission)
    {
        lock (_gate) _steps.Clear();
        _transferredPath = null;
        if (_resumed is null) Journal = new TaskJournal();
        _mission = new CancellationTokenSource();
        MissionText = mission;
        IsRunningAgentTask = true;
        Changed(nameof(MissionText), nameof(IsRunningAgentTask), nameof(AgentSteps));
    }

    /// <summary>Reopens a saved task: its journal becomes the mission's, and finishing saves over it.</summary>
    public void Resume(SavedAgentTask task)
    {
        _resumed = task;
        Journal = task.Journal ?? new TaskJournal();
    }

    /// <summary>Ends the mission and saves it, with its journal and conversation, as a saved agent task.</summary>
    public SavedAgentTask FinishMission(string summary, IEnumerable<ConversationTurn> history)
    {
        var now = DateTimeOffset.Now;
        var task = _resumed ?? new SavedAgentTask { CreatedAt = now, Title = Title(MissionText ?? Journal.Goal) };
        task.Summary = summary;
        task.UpdatedAt = now;
        task.Journal = Journal;
        task.History = history.ToList();
        if (_transferredPath is not null) task.TransferredPath = _transferredPath;
        task.LastDeviceName = Environment.MachineName;
        task.LastPlatform = OperatingSystem.IsWindows() ? "Windows" : Environment.OSVersion.Platform.ToString();
        _tasks.Save(task);
        MissionText = null;
        IsRunningAgentTask = false;
        Changed(nameof(MissionText), nameof(IsRunningAgentTask));
        return task;
    }

    /// <summary>Stops the mission on view and forgets it: its steps, its journal and a reopened task.</summary>
    public void ClearMission()
    {
        _mission.Cancel();
        lock (_gate) _steps.Clear();
        _resumed = null;
        Journal = new TaskJournal();
        MissionText = null;
        IsRunningAgentTask = false;
        Changed(nameof(MissionText), nameof(IsRunningAgentTask), nameof(AgentSteps));
    }

    /// <summary>Allow runs the waiting step; deny marks it Denied.</summary>
    public void ApproveConfirmation(bool approved) => _decision?.TrySetResult(approved);

    /// <summary>
    /// Runs one tool call as a step and returns what the model is told of it. The input's values
    /// are the tool call's JSON values.
    /// </summary>
    public async Task<string> RunToolAsync(string name, IReadOnlyDictionary<string, object?> input)
    {
        string Text(string key) => input.TryGetValue(key, out var v) && v is JsonElement { ValueKind: JsonValueKind.String } e ? e.GetString()! : "";

        switch (name)
        {
            case "run_command":
            {
                string command = Text("command");
                string description = Text("description") is { Length: > 0 } d ? d : "Run a command on this PC";
                var stopped = MissionStopped;
                return await ConfirmedAsync(name, description, command, "Running a command", () => RunCommandAsync(command, stopped));
            }
            case "write_file":
            {
                string path = Text("path");
                string content = Text("content");
                return await ConfirmedAsync(name, $"Write {Path.GetFileName(path)}", $"{path}\n\n{content}", $"Writing {Path.GetFileName(path)}", async () =>
                {
                    if (Path.GetDirectoryName(Path.GetFullPath(path)) is { } folder) Directory.CreateDirectory(folder);
                    await File.WriteAllTextAsync(path, content);
                    Journal.AddFiles([Path.GetFullPath(path)]);
                    return $"Wrote {content.Length} characters to {path}.";
                });
            }
            case "update_journal":
            {
                var update = TaskJournalUpdate.From(input);
                return await Immediate(name, update.Label ?? "Updated its notes", () =>
                {
                    Journal.Apply(update);
                    return "Journal updated: " + string.Join(", ", update.ChangedFieldNames);
                });
            }
            case "send_to_device":
            {
                string? path = Text("path") is { Length: > 0 } p ? Path.GetFullPath(p) : null;
                string note = Text("text");
                var step = AddStep(name, path is null ? "Send a note to another computer" : $"Send {Path.GetFileName(path)} to another computer");
                if (path is not null && !File.Exists(path) && !Directory.Exists(path))
                {
                    SetStatus(step, AgentStepStatus.Failed);
                    return $"Not sent: there is no file or folder at {path}.";
                }
                RunningToolLabel = "Sending to another computer";
                SetStatus(step, AgentStepStatus.Running, nameof(RunningToolLabel));
                bool sent = await _transfer.SendAsync(path, path is null ? note : null);
                RunningToolLabel = null;
                SetStatus(step, sent ? AgentStepStatus.Completed : AgentStepStatus.Failed, nameof(RunningToolLabel));
                if (sent && path is not null) _transferredPath = path;
                return sent ? "Sent." : "Not sent: " + (_transfer.StatusLabel ?? "no device was chosen") + ".";
            }
            case "remember":
            {
                string fact = Text("fact");
                return await Immediate(name, "Remembered: " + fact, () => _memory.Add(fact) ? "Remembered." : "Already known.");
            }
            default:
            {
                var step = AddStep(name, "Unknown tool " + name);
                SetStatus(step, AgentStepStatus.Failed);
                return $"There is no tool called {name}.";
            }
        }
    }

    private Task<string> Immediate(string tool, string summary, Func<string> run) =>
        CompleteAsync(AddStep(tool, summary), tool, () => Task.FromResult(run()));

    /// <summary>Waits for the user's decision, then runs the action or marks the step Denied.</summary>
    private async Task<string> ConfirmedAsync(string tool, string description, string commandText, string runningLabel, Func<Task<string>> run)
    {
        var step = AddStep(tool, description);
        var decision = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        _decision = decision;
        _pending = new AgentConfirmationRequest(description, commandText);
        SetStatus(step, AgentStepStatus.AwaitingConfirmation, nameof(PendingConfirmationRequest));

        bool approved = await decision.Task;
        _pending = null;
        _decision = null;
        if (!approved)
        {
            SetStatus(step, AgentStepStatus.Denied, nameof(PendingConfirmationRequest));
            return "The user denied this.";
        }

        RunningToolLabel = runningLabel;
        SetStatus(step, AgentStepStatus.Running, nameof(PendingConfirmationRequest), nameof(RunningToolLabel));
        try
        {
            return await CompleteAsync(step, tool, run);
        }
        finally
        {
            RunningToolLabel = null;
            Changed(nameof(RunningToolLabel));
        }
    }

    /// <summary>Runs the step's action: Completed with its result, or Failed with what went wrong.</summary>
    private async Task<string> CompleteAsync(AgentStep step, string tool, Func<Task<string>> run)
    {
        try
        {
            string result = await run();
            SetStatus(step, AgentStepStatus.Completed);
            return result;
        }
        catch (Exception ex)
        {
            Logger.Log("Agent", $"{tool} failed: {ex.GetType().Name}");
            SetStatus(step, AgentStepStatus.Failed);
            return $"{tool} failed: {ex.Message}";
        }
    }

    /// <summary>Runs the command in the system shell and returns its exit code and output; a stopped mission kills it.</summary>
    private static async Task<string> RunCommandAsync(string command, CancellationToken stopped)
    {
        var start = OperatingSystem.IsWindows()
            ? new ProcessStartInfo("cmd.exe") { ArgumentList = { "/c", command } }
            : new ProcessStartInfo("/bin/sh") { ArgumentList = { "-c", command } };
        start.RedirectStandardOutput = true;
        start.RedirectStandardError = true;
        start.UseShellExecute = false;
        start.CreateNoWindow = true;
        start.WorkingDirectory = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        using var process = Process.Start(start)!;
        var output = process.StandardOutput.ReadToEndAsync();
        var errors = process.StandardError.ReadToEndAsync();
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(stopped);
        timeout.CancelAfter(CommandTimeout);
        try { await process.WaitForExitAsync(timeout.Token); }
        catch (OperationCanceledException)
        {
            process.Kill(entireProcessTree: true);
            return stopped.IsCancellationRequested ? "The task was stopped." : $"The command was stopped after {CommandTimeout.TotalMinutes:0} minutes.";
        }
        string text = $"Exit code {process.ExitCode}.\n{await output}{await errors}";
        return text.Length <= MaxResultLength ? text : text[..MaxResultLength] + "\n[output cut]";
    }

    /// <summary>A mission's first line, cut to fit a tile.</summary>
    private static string Title(string mission)
    {
        string line = mission.Split('\n')[0].Trim();
        return line.Length <= 60 ? line : line[..57] + "…";
    }

    private AgentStep AddStep(string tool, string summary)
    {
        var step = new AgentStep(tool, summary);
        lock (_gate) _steps.Add(step);
        return step;
    }

    private void SetStatus(AgentStep step, AgentStepStatus status, params string[] alsoChanged)
    {
        step.Status = status;
        Changed([nameof(AgentSteps), .. alsoChanged]);
    }

    private void Changed(params string[] names)
    {
        foreach (string name in names) PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
