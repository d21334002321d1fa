/*
 * Defines the task library stored as JSON: active lists keyed by index, named saved lists, and
 * recurring tasks waiting for their due time. TaskInput turns entered text into tasks,
 * LibraryOperations edits a document in place, and LibraryMerge combines local and remote copies
 * against an optional common baseline. Recurring tasks cycle through Scheduled: cleaning or
 * deleting them adds a ScheduledTask, and ReleaseDueOccurrences later puts a fresh task back into
 * its list.
 */
using System.Text.Json.Serialization;

namespace DailyList.Core;

public sealed class TaskItem
{
    [JsonPropertyName("id")]
    public string Id { get; init; } = Guid.NewGuid().ToString();

    [JsonPropertyName("text")]
    public string Text { get; init; } = string.Empty;

    [JsonPropertyName("completed")]
    public bool Completed { get; set; }

    /// <summary>
    /// Null means no recurrence and is left out of the JSON; only values above zero schedule a
    /// replacement.
    /// </summary>
    [JsonPropertyName("recurrenceDays")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? RecurrenceDays { get; set; }
}

public sealed class LibraryDocument
{
    [JsonPropertyName("lists")]
    public Dictionary<string, List<TaskItem>> Lists { get; init; } = new();

    [JsonPropertyName("savedLists")]
    public Dictionary<string, List<TaskItem>> SavedLists { get; init; } = new();

    [JsonPropertyName("scheduled")]
    public List<ScheduledTask> Scheduled { get; init; } = new();

    public List<TaskItem> GetOrCreateList(int index)
    {
        // Invariant culture keeps keys independent of machine culture; storing the new list in the
        // dictionary lets callers mutate the returned list directly.
        var key = index.ToString(System.Globalization.CultureInfo.InvariantCulture);
        if (!Lists.TryGetValue(key, out var items))
        {
            items = new List<TaskItem>();
            Lists.Add(key, items);
        }
        return items;
    }
}

public sealed class ScheduledTask
{
    [JsonPropertyName("listIndex")]
    public int ListIndex { get; init; }

    [JsonPropertyName("text")]
    public string Text { get; init; } = string.Empty;

    [JsonPropertyName("recurrenceDays")]
    public int RecurrenceDays { get; init; }

    /// <summary>
    /// Seconds from LibraryOperations.SwiftReference, written by EncodeSwiftDate and read by
    /// DecodeSwiftDate.
    /// </summary>
    [JsonPropertyName("dueDate")]
    public double DueDate { get; init; }
}

public static class TaskInput
{
    /// <summary>
    /// Whitespace gives no tasks, and a JSON array is flattened. Any other input, including valid
    /// non-array JSON such as a bare number, becomes one trimmed task holding the whole input.
    /// Example: ["a", ["b", 3], {"text": "c", "completed": true}] yields a, b, 3 and a completed c.
    /// </summary>
    public static IReadOnlyList<TaskItem> Parse(string input)
    {
        if (string.IsNullOrWhiteSpace(input)) return Array.Empty<TaskItem>();
        try
        {
            using var document = System.Text.Json.JsonDocument.Parse(input);
            if (document.RootElement.ValueKind != System.Text.Json.JsonValueKind.Array)
                return new[] { NewTask(input) };

            var tasks = new List<TaskItem>();
            Flatten(document.RootElement, tasks);
            return tasks;
        }
        catch (System.Text.Json.JsonException)
        {
            // Parse errors are not surfaced; the raw input becomes a single task.
            return new[] { NewTask(input) };
        }
    }

    /// <summary>
    /// Recurses into nested arrays. Scalars become task text, objects count only when they have a
    /// string "text", and null adds nothing.
    /// </summary>
    private static void Flatten(System.Text.Json.JsonElement element, List<TaskItem> tasks)
    {
        switch (element.ValueKind)
        {
            case System.Text.Json.JsonValueKind.Array:
                foreach (var child in element.EnumerateArray()) Flatten(child, tasks);
                break;
            case System.Text.Json.JsonValueKind.String:
                AddIfPresent(element.GetString(), false, tasks);
                break;
            case System.Text.Json.JsonValueKind.Number:
                AddIfPresent(element.GetRawText(), false, tasks);
                break;
            case System.Text.Json.JsonValueKind.True:
            case System.Text.Json.JsonValueKind.False:
                AddIfPresent(element.GetBoolean() ? "true" : "false", false, tasks);
                break;
            case System.Text.Json.JsonValueKind.Object:
                if (element.TryGetProperty("text", out var text) && text.ValueKind == System.Text.Json.JsonValueKind.String)
                {
                    // Only a literal true marks completion; the string "true" or the number 1
                    // leaves the task open.
                    var completed = element.TryGetProperty("completed", out var c) && c.ValueKind == System.Text.Json.JsonValueKind.True;
                    AddIfPresent(text.GetString(), completed, tasks);
                }
                break;
        }
    }

    private static void AddIfPresent(string? value, bool completed, List<TaskItem> tasks)
    {
        if (!string.IsNullOrWhiteSpace(value)) tasks.Add(NewTask(value, completed));
    }

    private static TaskItem NewTask(string text, bool completed = false)
        => new() { Text = text.Trim(), Completed = completed };
}

public static class LibraryMerge
{
    /// <summary>
    /// Deep copy: every TaskItem and ScheduledTask is recreated, so edits to the clone never reach
    /// the source.
    /// </summary>
    public static LibraryDocument Clone(LibraryDocument source) => new()
    {
        Lists = source.Lists.ToDictionary(pair => pair.Key, pair => pair.Value.Select(CloneTask).ToList()),
        SavedLists = source.SavedLists.ToDictionary(pair => pair.Key, pair => pair.Value.Select(CloneTask).ToList()),
        Scheduled = source.Scheduled.Select(item => new ScheduledTask
        {
            ListIndex = item.ListIndex,
            Text = item.Text,
            RecurrenceDays = item.RecurrenceDays,
            DueDate = item.DueDate
        }).ToList()
    };

    /// <summary>
    /// List order and Scheduled order matter, but dictionary key order does not.
    /// </summary>
    public static bool Equals(LibraryDocument left, LibraryDocument right)
        => DictionariesEqual(left.Lists, right.Lists)
            && DictionariesEqual(left.SavedLists, right.SavedLists)
            && left.Scheduled.Count == right.Scheduled.Count
            && left.Scheduled.Zip(right.Scheduled).All(pair => ScheduledEqual(pair.First, pair.Second));

    /// <summary>
    /// Merges two independently edited copies of the library against an optional common baseline.
    /// Without a baseline, tasks that match by identifier or text are combined and all others are kept.
    /// </summary>
    public static LibraryDocument Merge(
        LibraryDocument? baseline,
        LibraryDocument local,
        LibraryDocument remote)
    {
        return new LibraryDocument
        {
            Lists = MergeDictionary(baseline?.Lists, local.Lists, remote.Lists),
            SavedLists = MergeDictionary(baseline?.SavedLists, local.SavedLists, remote.SavedLists),
            Scheduled = MergeScheduled(baseline?.Scheduled ?? new(), local.Scheduled, remote.Scheduled)
        };
    }

    private static Dictionary<string, List<TaskItem>> MergeDictionary(
        Dictionary<string, List<TaskItem>>? baseline,
        Dictionary<string, List<TaskItem>> local,
        Dictionary<string, List<TaskItem>> remote)
    {
        var merged = new Dictionary<string, List<TaskItem>>();
        // Baseline keys are included so keys deleted on both sides are visited; they stay deleted.
        var keys = local.Keys.Union(remote.Keys).Union(baseline?.Keys ?? Enumerable.Empty<string>());
        foreach (var key in keys)
        {
            var hasLocal = local.TryGetValue(key, out var localRows);
            var hasRemote = remote.TryGetValue(key, out var remoteRows);
            List<TaskItem>? baselineRows = null;
            baseline?.TryGetValue(key, out baselineRows);
            // A key present on one side only and unchanged from the baseline was deleted by the
            // other side, so it is dropped. If the surviving side edited it, the edit wins and the
            // key is kept.
            if (hasLocal && !hasRemote && baselineRows is not null && TasksEqual(baselineRows, localRows)) continue;
            if (hasRemote && !hasLocal && baselineRows is not null && TasksEqual(baselineRows, remoteRows)) continue;
            if (!hasLocal && !hasRemote) continue;
            // Reached for keys added on one side, or deleted on one side but edited on the other.
            if (!hasLocal) merged[key] = remoteRows!.Select(CloneTask).ToList();
            else if (!hasRemote) merged[key] = localRows!.Select(CloneTask).ToList();
            else merged[key] = MergeTasks(baselineRows ?? new(), localRows, remoteRows);
        }
        return merged;
    }

    private static List<TaskItem> MergeTasks(
        List<TaskItem> baseline,
        List<TaskItem> local,
        List<TaskItem> remote)
    {
        // Local order and contents come first. Each remote task then merges into the first entry
        // matching its Id (ignoring case) or its exact text.
        var merged = local.Select(CloneTask).ToList();
        foreach (var remoteTask in remote)
        {
            var localIndex = FindMatch(merged, remoteTask);
            if (localIndex < 0)
            {
                // An unmatched remote task absent from the baseline is new and is appended. One
                // present in the baseline counts as deleted locally and is re-added only when
                // local still holds a task matching that baseline entry.
                var original = Find(baseline, remoteTask);
                if (original is null || Find(local, original) is not null) merged.Add(CloneTask(remoteTask));
                continue;
            }
            var localTask = merged[localIndex];
            // The baseline version is looked up through the local task first, then the remote one,
            // so a text change on one side can still be found through the Id.
            var originalTask = Find(baseline, localTask) ?? Find(baseline, remoteTask);
            merged[localIndex] = MergeTask(originalTask, localTask, remoteTask);
        }
        return merged;
    }

    private static TaskItem MergeTask(TaskItem? baseline, TaskItem local, TaskItem remote)
    {
        // With no common version, Id and text come from local, completion is true if either side
        // completed it, and recurrence is local's unless that is null.
        if (baseline is null)
            return new TaskItem
            {
                Id = local.Id,
                Text = local.Text,
                Completed = local.Completed || remote.Completed,
                RecurrenceDays = local.RecurrenceDays ?? remote.RecurrenceDays
            };

        // Three-way per field: keep local when it differs from the baseline or remote does not;
        // otherwise take remote's change. Example: baseline open, local open, remote completed
        // gives completed; if both changed, local wins.
        var text = local.Text != baseline.Text || remote.Text == baseline.Text ? local.Text : remote.Text;
        var completed = local.Completed != baseline.Completed || remote.Completed == baseline.Completed
            ? local.Completed : remote.Completed;
        var recurrence = local.RecurrenceDays != baseline.RecurrenceDays || remote.RecurrenceDays == baseline.RecurrenceDays
            ? local.RecurrenceDays : remote.RecurrenceDays;
        return new TaskItem { Id = local.Id, Text = text, Completed = completed, RecurrenceDays = recurrence };
    }

    private static List<ScheduledTask> MergeScheduled(
        List<ScheduledTask> baseline,
        List<ScheduledTask> local,
        List<ScheduledTask> remote)
    {
        // Scheduled entries have no id, so identity is all four fields. A remote entry not already
        // present is added only when absent from the baseline; one in the baseline but gone
        // locally stays gone.
        var merged = local.Select(CloneScheduled).ToList();
        foreach (var item in remote)
        {
            if (merged.Any(current => ScheduledEqual(current, item))) continue;
            if (!baseline.Any(current => ScheduledEqual(current, item)) || local.Any(current => ScheduledEqual(current, item)))
                merged.Add(CloneScheduled(item));
        }
        return merged;
    }

    private static bool DictionariesEqual(
        Dictionary<string, List<TaskItem>> left,
        Dictionary<string, List<TaskItem>> right)
        => left.Count == right.Count
            && left.All(pair => right.TryGetValue(pair.Key, out var other) && TasksEqual(pair.Value, other));

    private static bool TasksEqual(List<TaskItem> left, List<TaskItem> right)
        => left.Count == right.Count && left.Zip(right).All(pair => TaskEqual(pair.First, pair.Second));

    private static bool TaskEqual(TaskItem left, TaskItem right)
        => string.Equals(left.Id, right.Id, StringComparison.OrdinalIgnoreCase)
            && left.Text == right.Text && left.Completed == right.Completed
            && left.RecurrenceDays == right.RecurrenceDays;
    private static bool ScheduledEqual(ScheduledTask left, ScheduledTask right)
        => left.ListIndex == right.ListIndex && left.Text == right.Text
            && left.RecurrenceDays == right.RecurrenceDays && left.DueDate.Equals(right.DueDate);

    private static TaskItem? Find(IEnumerable<TaskItem> source, TaskItem candidate)
        => source.FirstOrDefault(item =>
            string.Equals(item.Id, candidate.Id, StringComparison.OrdinalIgnoreCase) || item.Text == candidate.Text);

    /// <summary>
    /// Returns the index of the first task matching by Id (ignoring case) or by exact text, or -1,
    /// so MergeTasks can replace that entry in place.
    /// </summary>
    private static int FindMatch(IReadOnlyList<TaskItem> source, TaskItem candidate)
    {
        for (var i = 0; i < source.Count; i++)
            if (string.Equals(source[i].Id, candidate.Id, StringComparison.OrdinalIgnoreCase)
                || source[i].Text == candidate.Text) return i;
        return -1;
    }

    private static TaskItem CloneTask(TaskItem source) => new()
    {
        Id = source.Id,
        Text = source.Text,
        Completed = source.Completed,
        RecurrenceDays = source.RecurrenceDays
    };

    private static ScheduledTask CloneScheduled(ScheduledTask source) => new()
    {
        ListIndex = source.ListIndex,
        Text = source.Text,
        RecurrenceDays = source.RecurrenceDays,
        DueDate = source.DueDate
    };
}

public static class LibraryOperations
{
    /// <summary>
    /// Epoch for the stored DueDate seconds, fixed at zero offset so encoding does not depend on
    /// the machine's time zone.
    /// </summary>
    private static readonly DateTimeOffset SwiftReference = new(2001, 1, 1, 0, 0, 0, TimeSpan.Zero);

    public static void CleanCompleted(LibraryDocument library, int listIndex, DateTimeOffset now)
    {
        var items = library.GetOrCreateList(listIndex);
        // ToArray snapshots the completed tasks because the loop removes them from the same list;
        // each recurring one is scheduled before removal.
        foreach (var task in items.Where(task => task.Completed).ToArray())
        {
            ScheduleReplacement(library, listIndex, task, now);
            items.Remove(task);
        }
    }

    public static void DeleteList(LibraryDocument library, int listIndex, DateTimeOffset now)
    {
        // Every recurring task, completed or not, gets a scheduled replacement; the list is
        // emptied but its key stays in Lists.
        var items = library.GetOrCreateList(listIndex);
        foreach (var task in items) ScheduleReplacement(library, listIndex, task, now);
        items.Clear();
    }

    public static int ReleaseDueOccurrences(LibraryDocument library, DateTimeOffset now)
    {
        // A snapshot is taken because entries are removed from Scheduled inside the loop. Released
        // tasks get fresh Ids and start open. The return value counts them: with two entries
        // already due and one due later, it returns 2 and leaves one.
        var due = library.Scheduled.Where(item => DecodeSwiftDate(item.DueDate) <= now).ToArray();
        foreach (var item in due)
        {
            library.GetOrCreateList(item.ListIndex)
                .Add(new TaskItem { Text = item.Text, Completed = false, RecurrenceDays = item.RecurrenceDays });
            library.Scheduled.Remove(item);
        }
        return due.Length;
    }

    public static void SaveList(
        LibraryDocument library,
        string name,
        IEnumerable<TaskItem> source,
        bool replace)
    {
        ValidateSavedListName(name);
        // replace=false refuses an existing name. Copies get new Ids, so saved tasks never share
        // identity with the source list.
        if (!replace && library.SavedLists.ContainsKey(name))
            throw new InvalidOperationException(
                "A saved list already has that name. Use Update A Saved List to replace it.");
        library.SavedLists[name] = source.Select(CloneWithNewId).ToList();
    }

    public static void AppendSavedList(LibraryDocument library, string name, int targetListIndex)
    {
        if (!library.SavedLists.TryGetValue(name, out var items))
            throw new KeyNotFoundException("The selected saved list no longer exists.");
        // Every append makes copies with fresh Ids, so appending the same saved list twice yields
        // two independent sets of tasks.
        library.GetOrCreateList(targetListIndex).AddRange(items.Select(CloneWithNewId));
    }

    public static double EncodeSwiftDate(DateTimeOffset date)
        => (date.ToUniversalTime() - SwiftReference).TotalSeconds;

    public static DateTimeOffset DecodeSwiftDate(double seconds)
        => SwiftReference.AddSeconds(seconds);

    private static void ScheduleReplacement(
        LibraryDocument library,
        int listIndex,
        TaskItem task,
        DateTimeOffset now)
    {
        // The pattern returns for null, zero and negative values.
        if (task.RecurrenceDays is not > 0) return;
        var localNow = now.ToLocalTime();
        // Due is local midnight N days after today, using the UTC offset in effect on that day, so
        // a daylight-saving change in between still lands on midnight. Example: completed at 15:30
        // with RecurrenceDays 1 gives 00:00 local the next day.
        var nextCalendarDay = localNow.Date.AddDays(task.RecurrenceDays.Value);
        var dueOffset = TimeZoneInfo.Local.GetUtcOffset(nextCalendarDay);
        var due = new DateTimeOffset(nextCalendarDay, dueOffset);
        library.Scheduled.Add(new ScheduledTask
        {
            ListIndex = listIndex,
            Text = task.Text,
            RecurrenceDays = task.RecurrenceDays.Value,
            DueDate = EncodeSwiftDate(due)
        });
    }

    /// <summary>
    /// Omitting Id lets the initializer generate a new GUID.
    /// </summary>
    private static TaskItem CloneWithNewId(TaskItem task) => new()
    {
        Text = task.Text,
        Completed = task.Completed,
        RecurrenceDays = task.RecurrenceDays
    };

    private static void ValidateSavedListName(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("Saved-list name cannot be blank.", nameof(name));
        // The limit counts UTF-8 bytes, not characters: 400 copies of é (2 bytes each) pass, 401
        // fail.
        if (System.Text.Encoding.UTF8.GetByteCount(name) > 800)
            throw new ArgumentException(
                "Saved-list names cannot exceed 800 UTF-8 bytes.",
                nameof(name));
    }
}
