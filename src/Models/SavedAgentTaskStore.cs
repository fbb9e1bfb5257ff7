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
        if (SyncedCopy.Merge(Tasks, incoming.ToList(), _syncedPath, t => t.Id, (theirs, ours) => theirs.ModifiedAt > ours.ModifiedAt))
            JsonFile.Save(_path, Tasks);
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
        if (SyncedCopy.Merge(Memories, incoming.Where(f => f.Length > 0).ToList(), _syncedPath, f => f, (_, _) => false))
            JsonFile.Save(_path, Memories);
    }

    /// <summary>Records the facts the account's copy holds now.</summary>
    public void MarkSynced(IEnumerable<string> copy) => JsonFile.Save(_syncedPath, copy);
}

/// <summary>
/// Takes the account's synced copy into a list, against the keys the copy held at the last sync
/// (kept in their own file): an item the copy no longer holds was removed elsewhere and goes here
/// too, one removed here since is not brought back, a new one is added and a newer one replaces
/// ours. The copy's keys are then recorded. Reports whether the list changed.
/// </summary>
internal static class SyncedCopy
{
    public static bool Merge<T, TKey>(IList<T> items, List<T> copy, string syncedPath, Func<T, TKey> key, Func<T, T, bool> newer)
    {
        var synced = JsonFile.Load<TKey>(syncedPath).ToHashSet();
        var held = copy.Select(key).ToHashSet();
        bool changed = false;
        for (int i = items.Count - 1; i >= 0; i--)
        {
            if (!synced.Contains(key(items[i])) || held.Contains(key(items[i]))) continue;
            items.RemoveAt(i);
            changed = true;
        }
        foreach (var item in copy)
        {
            int index = items.Select(key).ToList().IndexOf(key(item));
            if (index < 0 && synced.Contains(key(item))) continue;
            if (index >= 0 && !newer(item, items[index])) continue;
            if (index >= 0) items[index] = item;
            else items.Add(item);
            changed = true;
        }
        JsonFile.Save(syncedPath, held);
        return changed;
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
