/*
 * Checks how TaskJournalUpdate.From reads an agent's tool input and how TaskJournal applies it,
 * limits it and renders it for the prompt. Input parses JSON into a dictionary of cloned
 * JsonElements, the form From takes, and cloning lets the values outlive the parsed document.
 */
using System.Text.Json;
using Xunit;

namespace IxvoLin.Tests;

public class TaskJournalTests
{
    private static Dictionary<string, object?> Input(string json) =>
        JsonDocument.Parse(json).RootElement.EnumerateObject()
            .ToDictionary(p => p.Name, p => (object?)p.Value.Clone());

    [Fact]
    public void AnUpdateFromTheAgentIsFoldedIntoThePrompt()
    {
        // The goal is trimmed, the plan keeps only non-blank strings, and files are de-duplicated
        // with blanks dropped. label is not reported as a changed field.
        var update = TaskJournalUpdate.From(Input("""
            {"label":"start","goal":"  Ship the site  ","plan":["build", 3, " ", "deploy"],
             "files":["index.html","index.html",""],"current_state":"built","next_step":"deploy"}
            """));
        var journal = new TaskJournal();
        journal.Apply(update);

        Assert.Equal(["goal", "plan", "files", "current_state", "next_step"], update.ChangedFieldNames);
        Assert.Equal("goal: Ship the site\nplan:\n- build\n- deploy\nfiles: index.html\nwhere it stands: built\nnext step: deploy",
            journal.PromptText());
    }

    [Fact]
    public void AbsentKeysKeepFieldsWhileAnEmptyPlanClearsAndFilesAccumulate()
    {
        var journal = new TaskJournal();
        journal.Apply(TaskJournalUpdate.From(Input("""{"goal":"g","plan":["a"],"files":["one"]}""")));
        // The blank goal and the non-string next_step are not taken, the empty plan clears the
        // plan, and the new file is added to the earlier one.
        journal.Apply(TaskJournalUpdate.From(Input("""{"goal":"   ","plan":[],"files":["two"],"next_step":7}""")));

        Assert.Equal("g", journal.Goal);
        Assert.Empty(journal.Plan);
        Assert.Equal(["one", "two"], journal.Files);
        Assert.Equal("", journal.NextStep);

        // A plain string is not a JSON value from a tool call, so it is not taken.
        journal.Apply(TaskJournalUpdate.From(new Dictionary<string, object?> { ["goal"] = "plain" }));
        Assert.Equal("g", journal.Goal);
    }

    [Fact]
    public void LimitsCutTextListsAndTheOldestFiles()
    {
        var journal = new TaskJournal();
        string longGoal = new('x', TaskJournal.MaxFieldLength + 50);
        var steps = Enumerable.Range(0, TaskJournal.MaxPlanSteps + 5).Select(i => $"\"s{i}\"");
        journal.Apply(TaskJournalUpdate.From(Input($$"""{"goal":"{{longGoal}}","plan":[{{string.Join(",", steps)}}]}""")));
        Assert.Equal(TaskJournal.MaxFieldLength, journal.Goal.Length);
        Assert.Equal(TaskJournal.MaxPlanSteps, journal.Plan.Count);

        // 38 plus 5 files makes 43. The journal keeps the newest and drops f0 to f2, so f3 comes
        // first.
        journal.AddFiles(Enumerable.Range(0, 38).Select(i => $"f{i}"));
        Assert.True(journal.AddFiles(["n1", "n2", "n3", "n4", "n5"]));
        Assert.Equal(TaskJournal.MaxFiles, journal.Files.Count);
        Assert.Equal("f3", journal.Files[0]);
        // AddFiles reports false when nothing new is added: n5 is already there and the empty name
        // is skipped.
        Assert.False(journal.AddFiles(["n5", ""]));
    }

    [Fact]
    public void AnEmptyJournalGivesNoPromptText()
    {
        var journal = new TaskJournal();
        // An update with no keys leaves the journal empty, and an empty journal gives no prompt
        // text.
        journal.Apply(TaskJournalUpdate.From(new Dictionary<string, object?>()));
        Assert.True(journal.IsEmpty);
        Assert.Equal("", journal.PromptText());
    }
}
