using System.Text.Json.Serialization;

namespace IxvoLin;

/// <summary>
/// A task's record of what it set out to do, where it stands and what comes next, and
/// the things it has produced; every field of it is the agent's to set or replace
/// through <see cref="TaskJournalUpdate"/>.
/// </summary>
public sealed class TaskJournal
{
    /// <summary>The most plan steps an update keeps.</summary>
    public const int MaxPlanSteps = 20;

    /// <summary>
    /// How many file paths the journal keeps; <see cref="AddFiles"/> drops the oldest
    /// beyond this.
    /// </summary>
    public const int MaxFiles = 40;

    public const int MaxFieldLength = 1200;

    public const int MaxListItemLength = 400;

    public DateTimeOffset UpdatedAt { get; set; }

    /// <summary>Whether no field of the journal holds anything yet.</summary>
    [JsonIgnore]
    public bool IsEmpty => Goal.Length == 0 && Plan.Count == 0 && Files.Count == 0 && CurrentState.Length == 0 && NextStep.Length == 0;

    /// <summary>
    /// Merges an agent update into the journal: each field the update sets replaces the
    /// journal's, except files, which are added to those already recorded.
    /// </summary>
    public void Apply(TaskJournalUpdate update)
    {
        // A null field means the key was absent. From never yields an empty string, so Goal,
        // CurrentState and NextStep cannot be cleared. An empty plan array does clear Plan.
        if (update.Goal != null) Goal = update.Goal;
        // The journal takes the update's list itself, not a copy.
        if (update.Plan != null) Plan = update.Plan;
        if (update.CurrentState != null) CurrentState = update.CurrentState;
        if (update.NextStep != null) NextStep = update.NextStep;
        if (update.Files != null) AddFiles(update.Files);

        // This is stamped even when the update set no field.
        UpdatedAt = DateTimeOffset.Now;
    }

    /// <summary>
    /// Records paths the task has produced, newest last, skipping empty and repeated ones
    /// and keeping at most <see cref="MaxFiles"/>, dropping from the oldest.
    ///
    /// Reports whether the list changed.
    /// </summary>
    public bool AddFiles(IEnumerable<string> paths)
    {
        var changed = false;
        foreach (var p in paths)
        {
            // Comparison is ordinal and case-sensitive. Paths repeated within one batch are
            // skipped as well, because each is added before the next is checked.
            if (p.Length == 0 || Files.Contains(p)) continue;
            Files.Add(p);
            changed = true;
        }
        // When nothing was added, UpdatedAt is left alone.
        if (!changed) return false;

        // The cap is applied once after the batch: with 38 files and 5 new ones, the first 3 are
        // removed, leaving 40.
        if (Files.Count > MaxFiles) Files.RemoveRange(0, Files.Count - MaxFiles);

        UpdatedAt = DateTimeOffset.Now;
        return true;
    }

    /// <summary>
    /// The plain-text form folded into the agent's system prompt, and
    /// <c>""</c> when the journal holds nothing yet.
    /// </summary>
    public string PromptText()
    {
        var lines = new List<string>();
        if (Goal.Length > 0) lines.Add("goal: " + Goal);
        if (Plan.Count > 0)
        {
            lines.Add("plan:");
            lines.AddRange(Plan.Select(step => "- " + step));
        }
        if (Files.Count > 0) lines.Add("files: " + string.Join(", ", Files));
        if (CurrentState.Length > 0) lines.Add("where it stands: " + CurrentState);
        if (NextStep.Length > 0) lines.Add("next step: " + NextStep);
        // The section order here is fixed. An empty journal joins nothing and yields "".
        return string.Join("\n", lines);
    }

    /// <summary>What the task set out to do, or empty until it has been set.</summary>
    public string Goal { get; set; } = "";

    public List<string> Plan { get; set; } = new();

    public List<string> Files { get; set; } = new();

    public string CurrentState { get; set; } = "";

    public string NextStep { get; set; } = "";
}

/// <summary>What the agent chose to change in a journal: by omitting keys, nothing.</summary>
public sealed class TaskJournalUpdate
{
    /// <summary>A short name the agent gives this update.</summary>
    public string? Label { get; private init; }

    /// <summary>Whether the update continues an earlier task rather than starting a new one.</summary>
    public bool ContinuesEarlierTask { get; private init; }

    public string? Goal { get; private init; }

    public List<string>? Plan { get; private init; }

    public List<string>? Files { get; private init; }

    public string? CurrentState { get; private init; }

    public string? NextStep { get; private init; }

    /// <summary>
    /// Reads an update off a tool call's parsed input: a key that is absent or not what
    /// this field takes leaves the journal's field as it is.
    /// </summary>
    public static TaskJournalUpdate From(IReadOnlyDictionary<string, object?> input)
    {
        // Each key is capped independently: label at 80 characters, text fields at MaxFieldLength,
        // and list counts at MaxPlanSteps or MaxFiles.
        return new TaskJournalUpdate
        {
            Label = Text(input, "label", 80),
            ContinuesEarlierTask = input.TryGetValue("continues_earlier_task", out var continues)
                && continues is System.Text.Json.JsonElement { ValueKind: System.Text.Json.JsonValueKind.True },
            Goal = Text(input, "goal", TaskJournal.MaxFieldLength),
            Plan = List(input, "plan", TaskJournal.MaxPlanSteps),
            Files = List(input, "files", TaskJournal.MaxFiles),
            CurrentState = Text(input, "current_state", TaskJournal.MaxFieldLength),
            NextStep = Text(input, "next_step", TaskJournal.MaxFieldLength),
        };
    }

    /// <summary>The names of the fields this update changes (absent keys apply nothing),
    /// for the message that reports an update to the operator.</summary>
    public IReadOnlyList<string> ChangedFieldNames
    {
        // Label and ContinuesEarlierTask are never listed. The names match the input keys.
        get
        {
            var names = new List<string>();
            if (Goal != null) names.Add("goal");
            if (Plan != null) names.Add("plan");
            if (Files != null) names.Add("files");
            if (CurrentState != null) names.Add("current_state");
            if (NextStep != null) names.Add("next_step");
            return names;
        }
    }

    /// <summary>
    /// Whitespace is trimmed before the cut, so "  ab  " with a max of 1 gives "a". Blank strings
    /// and non-strings give null.
    /// </summary>
    private static string? Trimmed(System.Text.Json.JsonElement element, int max) =>
        element.ValueKind == System.Text.Json.JsonValueKind.String
            ? element.GetString()!.Trim() is { Length: > 0 } s
                ? (s.Length <= max ? s : s[..max])
                : null
            : null;

    /// <summary>
    /// A value that is not a JsonElement, such as a plain string, is treated as absent.
    /// </summary>
    private static string? Text(IReadOnlyDictionary<string, object?> input, string key, int max) =>
        input.TryGetValue(key, out var v) && v is System.Text.Json.JsonElement e ? Trimmed(e, max) : null;

    /// <summary>
    /// Non-string and blank items are dropped before Take, so ["a", 3, " ", "b"] gives ["a", "b"],
    /// and maxCount applies to the surviving items. A key that is not an array gives null, while an
    /// empty array gives an empty list.
    /// </summary>
    private static List<string>? List(IReadOnlyDictionary<string, object?> input, string key, int maxCount) =>
        input.TryGetValue(key, out var v)
        && v is System.Text.Json.JsonElement { ValueKind: System.Text.Json.JsonValueKind.Array } array
            ? array.EnumerateArray().Select(item => Trimmed(item, TaskJournal.MaxListItemLength)).OfType<string>().Take(maxCount).ToList()
            : null;
}
