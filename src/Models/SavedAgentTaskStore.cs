using System.Collections.ObjectModel;
using System.Text.Json;

namespace IxvoLin.Models;

/// <summary>The saved agent tasks, kept in one JSON file.</summary>
public sealed class SavedAgentTaskStore
{
    private readonly string _path;

    public SavedAgentTaskStore(string path)
    {
        _path = path;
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

    /// <summary>Takes in another device's tasks: new ones are added, and a newer copy replaces an older one.</summary>
    public void Merge(IEnumerable<SavedAgentTask> incoming)
    {
        bool changed = false;
        foreach (var task in incoming)
        {
            int index = IndexOf(task.Id);
            if (index >= 0 && Tasks[index].ModifiedAt >= task.ModifiedAt) continue;
            if (index >= 0) Tasks[index] = task;
            else Tasks.Add(task);
            changed = true;
        }
        if (changed) JsonFile.Save(_path, Tasks);
    }

    private int IndexOf(Guid id)
    {
        for (int i = 0; i < Tasks.Count; i++)
        {
            if (Tasks[i].Id == id) return i;
        }
        return -1;
    }
}

/// <summary>What Evronix remembers about the user, oldest first, kept in one JSON file.</summary>
public sealed class MemoryStore
{
    private readonly string _path;

    public MemoryStore(string path)
    {
        _path = path;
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

    /// <summary>Takes in another device's facts that this one lacks.</summary>
    public void Merge(IEnumerable<string> incoming)
    {
        bool changed = false;
        foreach (string fact in incoming)
        {
            if (fact.Length == 0 || Memories.Contains(fact)) continue;
            Memories.Add(fact);
            changed = true;
        }
        if (changed) JsonFile.Save(_path, Memories);
    }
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
