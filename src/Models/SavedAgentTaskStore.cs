using System.Collections.ObjectModel;
using System.Text.Json;

namespace IxvoLin.Models;

/// <summary>The saved agent tasks, kept in one JSON file, and beside it the ids the account's synced copy held at the last sync.</summary>
public sealed class SavedAgentTaskStore
{
    private readonly string _path;
    private readonly string _syncedPath;

    public SavedAgentTaskStore(string path)
    {
        _path = path;
        _syncedPath = Path.ChangeExtension(path, ".synced.json");
        Tasks = new ObservableCollection<SavedAgentTask>(JsonFile.Load<SavedAgentTask>(path));
    }

    public ObservableCollection<SavedAgentTask> Tasks { get; }

    /// <summary>By latest activity, the task's own or its journal's.</summary>
    public IReadOnlyList<SavedAgentTask> TasksNewestFirst => Tasks.OrderByDescending(t => t.ModifiedAt).ToList();

    /// <summary>Adds the task, or replaces the saved task with its id.</summary>
    public void Save(SavedAgentTask task)
    {
        int index = IndexOf(task.Id);
        if (index >= 0) Tasks[index] = task;
        else Tasks.Add(task);
        JsonFile.Save(_path, Tasks);
    }

    public void Remove(Guid id)
    {
        int index = IndexOf(id);
        if (index < 0) return;
        Tasks.RemoveAt(index);
        JsonFile.Save(_path, Tasks);
    }

    public void ClearAll()
    {
        Tasks.Clear();
        JsonFile.Save(_path, Tasks);
    }

    /// <summary>
    /// Takes in the account's copy: new tasks are added and a newer copy replaces an older one. A task
    /// the copy held at the last sync and holds no longer was deleted elsewhere and goes here too; one
    /// deleted here since is not brought back.
    /// </summary>
    public void Merge(IEnumerable<SavedAgentTask> incoming)
    {
        var synced = JsonFile.Load<Guid>(_syncedPath).ToHashSet();
        var copy = incoming.ToList();
        bool changed = false;
        for (int i = Tasks.Count - 1; i >= 0; i--)
        {
            if (!synced.Contains(Tasks[i].Id) || copy.Any(t => t.Id == Tasks[i].Id)) continue;
            Tasks.RemoveAt(i);
            changed = true;
        }
        foreach (var task in copy)
        {
            int index = IndexOf(task.Id);
            if (index < 0 && synced.Contains(task.Id)) continue;
            if (index >= 0 && Tasks[index].ModifiedAt >= task.ModifiedAt) continue;
            if (index >= 0) Tasks[index] = task;
            else Tasks.Add(task);
            changed = true;
        }
        if (changed) JsonFile.Save(_path, Tasks);
        MarkSynced(copy);
    }

    /// <summary>Records the tasks the account's copy holds now.</summary>
    public void MarkSynced(IEnumerable<SavedAgentTask> copy) => JsonFile.Save(_syncedPath, copy.Select(t => t.Id));

    private int IndexOf(Guid id)
    {
        for (int i = 0; i < Tasks.Count; i++)
        {
            if (Tasks[i].Id == id) return i;
        }
        return -1;
    }
}

/// <summary>What Evronix remembers about the user, oldest first, kept in one JSON file, and beside it the facts the account's synced copy held at the last sync.</summary>
public sealed class MemoryStore
{
    private readonly string _path;
    private readonly string _syncedPath;

    public MemoryStore(string path)
    {
        _path = path;
        _syncedPath = Path.ChangeExtension(path, ".synced.json");
        Memories = new ObservableCollection<string>(JsonFile.Load<string>(path));
    }

    public ObservableCollection<string> Memories { get; }

    /// <summary>Keeps a fact once; blank and repeated facts are not added. Reports whether it was added.</summary>
    public bool Add(string fact)
    {
        fact = fact.Trim();
        if (fact.Length == 0 || Memories.Contains(fact)) return false;
        Memories.Add(fact);
        JsonFile.Save(_path, Memories);
        return true;
    }

    public void Forget(string fact)
    {
        if (Memories.Remove(fact)) JsonFile.Save(_path, Memories);
    }

    public void ClearAll()
    {
        Memories.Clear();
        JsonFile.Save(_path, Memories);
    }

    /// <summary>
    /// Takes in the account's copy: facts this computer lacks are added. A fact the copy held at the
    /// last sync and holds no longer was forgotten elsewhere and is forgotten here too; one forgotten
    /// here since is not brought back.
    /// </summary>
    public void Merge(IEnumerable<string> incoming)
    {
        var synced = JsonFile.Load<string>(_syncedPath).ToHashSet();
        var copy = incoming.ToList();
        bool changed = false;
        foreach (string fact in Memories.Where(f => synced.Contains(f) && !copy.Contains(f)).ToList())
        {
            Memories.Remove(fact);
            changed = true;
        }
        foreach (string fact in copy)
        {
            if (fact.Length == 0 || Memories.Contains(fact) || synced.Contains(fact)) continue;
            Memories.Add(fact);
            changed = true;
        }
        if (changed) JsonFile.Save(_path, Memories);
        MarkSynced(copy);
    }

    /// <summary>Records the facts the account's copy holds now.</summary>
    public void MarkSynced(IEnumerable<string> copy) => JsonFile.Save(_syncedPath, copy);
}

/// <summary>A list kept as one JSON file; an unreadable file reads as empty.</summary>
internal static class JsonFile
{
    public static List<T> Load<T>(string path)
    {
        try { return File.Exists(path) ? JsonSerializer.Deserialize<List<T>>(File.ReadAllText(path)) ?? new() : new(); }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            Logger.Log("Store", $"{Path.GetFileName(path)} unreadable: {ex.GetType().Name}");
            return new();
        }
    }

    public static void Save<T>(string path, IEnumerable<T> items)
    {
        try { File.WriteAllText(path, JsonSerializer.Serialize(items.ToList())); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Logger.Log("Store", $"{Path.GetFileName(path)} not saved: {ex.GetType().Name}");
        }
    }
}
