/*
 * Checks the core rules directly, with no window and no server: parsing typed task text,
 * scheduling recurring tasks around local midnight, saved-list naming and copying, on-disk storage
 * with backups, colour lookup, three-way library merging and the device id file. Each test builds
 * its own documents through Item and Doc, so no test depends on another's data. The storage and
 * device tests work in fresh temporary folders, and the scheduling test changes the process time
 * zone through TZ and sets it back at the end.
 */
using DailyList.Core;

namespace DailyList.Tests;

public class RuleTests
{
    /// <summary>
    /// Each task gets a new GUID id unless one is passed, so two tasks with the same text stay
    /// distinct, and the merge tests pass ids only where tasks should match.
    /// </summary>
    private static TaskItem Item(string text, string? id = null, bool completed = false, int? days = null)
        => new() { Id = id ?? Guid.NewGuid().ToString(), Text = text, Completed = completed, RecurrenceDays = days };

    /// <summary>
    /// Puts the given tasks, in order, into list "0"; saved lists and scheduled tasks stay empty.
    /// </summary>
    private static LibraryDocument Doc(params TaskItem[] tasks) => new() { Lists = { ["0"] = tasks.ToList() } };

    [Fact]
    public void TaskInput_ParseEdgeCases()
    {
        // Input that is not a JSON array becomes one task holding the input with outer spaces
        // trimmed, so an object or a quoted string keeps its raw text, quotes included.
        Assert.Equal("{\"a\":1}", Assert.Single(TaskInput.Parse("  {\"a\":1} ")).Text);
        Assert.Equal("\"quoted\"", Assert.Single(TaskInput.Parse("\"quoted\"")).Text);
        // Traced element by element: null, the blank string and the object whose text is a number
        // give no task; " x " is trimmed to x; the nested arrays flatten down to deep; and the
        // number keeps its written form -0.0.
        var tasks = TaskInput.Parse("[null, \" \", {\"text\": 5}, {\"text\": \" x \", \"completed\": \"yes\"}, [[\"deep\"]], -0.0]");
        Assert.Equal(["x", "deep", "-0.0"], tasks.Select(task => task.Text));
        // "yes" is not a JSON boolean, so the task stays not completed.
        Assert.False(tasks[0].Completed);
        Assert.NotEqual(tasks[1].Id, tasks[2].Id);
    }

    [Fact]
    public void LibraryOperations_SchedulesAtLocalMidnightAndReleasesOnlyDueItems()
    {
        // A zone behind UTC, so that 22:00 local is the next day in UTC.
        Environment.SetEnvironmentVariable("TZ", "America/New_York");
        // The local zone is cached, so without clearing it the TZ change would not take effect.
        TimeZoneInfo.ClearCachedData();
        // Only the task with RecurrenceDays 1 gets scheduled: 0 days and no recurrence both
        // schedule nothing.
        var library = Doc(Item("daily", days: 1), Item("never", days: 0), Item("plain"));
        // At 22:00 local time, the due date must be the next local midnight, two hours later, not
        // 22:00 tomorrow.
        var lateEvening = new DateTimeOffset(DateTime.Today.AddHours(22));
        LibraryOperations.DeleteList(library, 0, lateEvening);
        Assert.Empty(library.GetOrCreateList(0));
        var scheduled = Assert.Single(library.Scheduled);
        // One day from 22:00 today gives 00:00 tomorrow, so the days count from the local date,
        // not from the time.
        Assert.Equal(new DateTimeOffset(DateTime.Today.AddDays(1)), LibraryOperations.DecodeSwiftDate(scheduled.DueDate));

        // An occurrence for list 4, due three days on, which neither release below may touch.
        library.Scheduled.Add(new ScheduledTask { ListIndex = 4, Text = "later", RecurrenceDays = 1, DueDate = LibraryOperations.EncodeSwiftDate(lateEvening.AddDays(3)) });
        // At 22:00 nothing is due yet, so 0 are released.
        Assert.Equal(0, LibraryOperations.ReleaseDueOccurrences(library, lateEvening));
        // At tomorrow's midnight the daily task is due and released; the one three days away is
        // not, so the count is 1.
        Assert.Equal(1, LibraryOperations.ReleaseDueOccurrences(library, new DateTimeOffset(DateTime.Today.AddDays(1))));
        var released = Assert.Single(library.GetOrCreateList(0));
        // The released copy returns to its list with its text and recurrence, not completed.
        Assert.Equal(("daily", 1, false), (released.Text, released.RecurrenceDays, released.Completed));
        Assert.Equal("later", Assert.Single(library.Scheduled).Text);
        // Sets TZ back and clears the cache again, so later tests see the machine's own zone.
        Environment.SetEnvironmentVariable("TZ", null);
        TimeZoneInfo.ClearCachedData();
    }

    [Fact]
    public void LibraryOperations_SavedListNameRulesAndAppendingWithNewIds()
    {
        var library = Doc(Item("a"));
        // An 800-character ASCII name is accepted.
        LibraryOperations.SaveList(library, new string('n', 800), library.GetOrCreateList(0), replace: false);
        // 401 copies of é are fewer characters but 802 UTF-8 bytes, and are refused, so the limit
        // is not a plain character count.
        Assert.Throws<ArgumentException>(() => LibraryOperations.SaveList(library, new string('é', 401), [], replace: false));
        // A blank name is refused even when replacing.
        Assert.Throws<ArgumentException>(() => LibraryOperations.SaveList(library, " ", [], replace: true));
        // An existing name without replace fails with a different exception from the name checks.
        Assert.Throws<InvalidOperationException>(() => LibraryOperations.SaveList(library, new string('n', 800), [], replace: false));
        // Appends the saved copy of list 0 onto list 0 itself, so a appears twice.
        LibraryOperations.AppendSavedList(library, new string('n', 800), 0);
        var list = library.GetOrCreateList(0);
        Assert.Equal(["a", "a"], list.Select(task => task.Text));
        // Appended tasks get new ids, distinct from the list's own task and from the saved entry.
        Assert.NotEqual(list[0].Id, list[1].Id);
        Assert.NotEqual(library.SavedLists[new string('n', 800)][0].Id, list[1].Id);
        Assert.Throws<KeyNotFoundException>(() => LibraryOperations.AppendSavedList(library, "missing", 0));
    }

    [Fact]
    public void LibraryStorage_BackupsUnreadableFilesAndBareDocuments()
    {
        // A fresh folder, so no library.json or backups from earlier runs exist.
        var folder = Directory.CreateTempSubdirectory("dailylist-storage-").FullName;
        var file = Path.Combine(folder, "library.json");
        var storage = new LibraryStorage(folder);
        storage.SaveState(new LocalLibraryState { Library = Doc(Item("first")) });
        var first = File.ReadAllText(file);
        storage.Save(Doc(Item("second")));
        // Before writing, Save copied the file's previous contents unchanged into the only file in
        // Backups.
        Assert.Equal(first, File.ReadAllText(Assert.Single(Directory.GetFiles(Path.Combine(folder, "Backups")))));

        var state = storage.LoadState();
        state.Appearance.Preset = "Plum";
        state.Sync.AccountId = "account";
        storage.SaveState(state);
        // Saving a bare document replaces only the library: the device id, sync account and
        // appearance written by SaveState survive, as the tuple shows.
        storage.Save(Doc(Item("third")));
        var reloaded = storage.LoadState();
        Assert.Equal((state.DeviceId, "account", "Plum", "third"), (reloaded.DeviceId, reloaded.Sync.AccountId, reloaded.Appearance.Preset, storage.Load().Lists["0"][0].Text));

        // A document at top level, without the state's library wrapper, still loads with its
        // fields, here completed.
        File.WriteAllText(file, "{\"lists\":{\"2\":[{\"id\":\"x\",\"text\":\"bare\",\"completed\":true}]}}");
        Assert.True(storage.Load().Lists["2"][0].Completed);

        // With a truncated file, Save throws instead of writing, and the file keeps its bytes.
        File.WriteAllText(file, "{\"library\": [");
        Assert.Throws<InvalidOperationException>(() => storage.Save(Doc()));
        Assert.Equal("{\"library\": [", File.ReadAllText(file));
    }

    [Fact]
    public void Appearance_CustomOverPresetFallbackAndSwitchingToCustom()
    {
        // Setting one custom colour switches the preset to Custom; roles are looked up ignoring
        // case, and a role with no custom colour falls back to the earlier preset, here Midnight's
        // background.
        var preferences = new AppearancePreferences { Preset = "Midnight" };
        Appearance.SetCustomColor(preferences, "accent", "#000001");
        Assert.Equal(("Custom", "#000001", "#182331"), (preferences.Preset, Appearance.Get(preferences, "ACCENT"), Appearance.Get(preferences, "background")));
        // An unknown preset name still gives a background colour.
        Assert.Equal("#FFFFFF", Appearance.Get(new AppearancePreferences { Preset = "Unknown" }, "background"));
        Assert.Equal("#B63847", Appearance.Get(new AppearancePreferences { Preset = "Custom" }, "destructive"));
    }

    [Fact]
    public void LibraryMerge_WithoutBaselineCombinesMatchedTasks()
    {
        // Without a baseline, tasks match by id ignoring case (ID1 and id1), each matched pair is
        // combined, and local tasks come first, then tasks only the remote has.
        var merged = LibraryMerge.Merge(null, Doc(Item("same", "ID1", days: 2), Item("local")), Doc(Item("same", "id1", completed: true), Item("remote")));
        Assert.Equal(["same", "local", "remote"], merged.Lists["0"].Select(task => task.Text));
        // Completed from the remote and recurrence 2 from the local copy both survive in the
        // matched task.
        Assert.Equal((true, 2), (merged.Lists["0"][0].Completed, merged.Lists["0"][0].RecurrenceDays));
    }

    [Fact]
    public void LibraryMerge_WithBaselineTakesEachFieldFromTheSideThatChangedIt()
    {
        // Task 1: local changed the days, remote the text; task 2: remote completed it; task 3:
        // local deleted it while remote left it as in baseline; task 4: only remote has it.
        var baseline = Doc(Item("a", "1"), Item("b", "2"), Item("gone", "3"));
        var local = Doc(Item("a", "1", days: 5), Item("b", "2"));
        var remote = Doc(Item("A!", "1"), Item("b", "2", completed: true), Item("gone", "3"), Item("new", "4"));
        baseline.Scheduled.Add(new ScheduledTask { Text = "dropped" });
        remote.Scheduled.AddRange([new ScheduledTask { Text = "dropped" }, new ScheduledTask { Text = "added" }]);
        baseline.SavedLists["kept"] = [Item("k", "5")];
        local.SavedLists["kept"] = [Item("k", "5")];
        // Removals carry over too: the scheduled task local dropped and the saved list remote
        // dropped are gone, while remote's new scheduled task is added.
        var merged = LibraryMerge.Merge(baseline, local, remote);
        Assert.Equal(["A!", "b", "new"], merged.Lists["0"].Select(task => task.Text));
        Assert.Equal((5, true), (merged.Lists["0"][0].RecurrenceDays, merged.Lists["0"][1].Completed));
        Assert.Equal("added", Assert.Single(merged.Scheduled).Text);
        Assert.Empty(merged.SavedLists);
    }

    [Fact]
    public void DeviceIdentity_IsStableAndReplacesAnUnreadableFile()
    {
        var folder = Directory.CreateTempSubdirectory("dailylist-device-").FullName;
        // A second DeviceIdentity on the same folder returns the same id, so the id lives in the
        // file.
        var identity = new DeviceIdentity(folder);
        var id = identity.GetOrCreate();
        Assert.Equal(id, new DeviceIdentity(folder).GetOrCreate());
        // A file that is not a GUID is not used: the same object makes a new id and writes it back
        // as the whole file.
        File.WriteAllText(Path.Combine(folder, "device-id.txt"), "not a guid");
        var replaced = identity.GetOrCreate();
        Assert.NotEqual(id, replaced);
        Assert.Equal(replaced, File.ReadAllText(Path.Combine(folder, "device-id.txt")));
    }
}
