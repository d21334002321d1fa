/*
 * Keeps the local library, device id, sync checkpoint and appearance settings in one indented JSON
 * file, and reconciles that library with an account copy. LibraryStorage loads and saves the file;
 * on each save it first writes a temporary file and backs up the current file.
 * LibrarySyncService.SyncAsync compares the local library and the remote library against the last
 * agreed baseline, then fast-forwards, queues an upload or merges. Uploads pass through a
 * PendingUpload held in state, and every state change goes through the caller's persist callback,
 * so a queued upload outlives a failed or interrupted sync.
 */
using System.Text.Json;

namespace DailyList.Core;

public sealed class LibraryStorage
{
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true
    };

    private readonly string _dataDirectory;
    private readonly string _filePath;

    /// <summary>
    /// A null directory falls back to a fixed folder under the user's local application data; the
    /// state file is always library.json inside that folder.
    /// </summary>
    public LibraryStorage(string? dataDirectory = null)
    {
        _dataDirectory = dataDirectory ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "PriteVel",
            "DailyList",
            "Data");
        _filePath = Path.Combine(_dataDirectory, "library.json");
    }

    public LocalLibraryState LoadState()
    {
        // A missing file yields default state, so a first run starts with an empty library and a
        // new device id.
        if (!File.Exists(_filePath))
        {
            return new LocalLibraryState();
        }

        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(_filePath));
            // A root that has a "lists" property is read as a bare LibraryDocument and wrapped in
            // fresh state, so the device id, sync checkpoint and appearance settings of that state
            // are new defaults.
            if (document.RootElement.TryGetProperty("lists", out _))
            {
                return new LocalLibraryState
                {
                    Library = JsonSerializer.Deserialize<LibraryDocument>(document.RootElement, Options)
                              ?? new LibraryDocument()
                };
            }

            return JsonSerializer.Deserialize<LocalLibraryState>(document.RootElement, Options)
                   ?? new LocalLibraryState();
        }
        catch (JsonException exception)
        {
            throw new InvalidOperationException("Daily List could not read its local library. Your file was not changed.", exception);
        }
    }

    public LibraryDocument Load()
    {
        return LoadState().Library;
    }

    /// <summary>
    /// The file is reloaded so that the sync checkpoint, device id and appearance settings already
    /// on disk are kept and only the library is replaced.
    /// </summary>
    public void Save(LibraryDocument library)
    {
        var state = LoadState();
        state.Library = library;
        SaveState(state);
    }

    public void SaveState(LocalLibraryState state)
    {
        Directory.CreateDirectory(_dataDirectory);
        var temporaryPath = _filePath + ".tmp";
        var backupDirectory = Path.Combine(_dataDirectory, "Backups");
        Directory.CreateDirectory(backupDirectory);
        // The millisecond UTC timestamp orders the backups, and the GUID keeps two saves in the
        // same millisecond from colliding, because File.Copy without overwrite throws on an
        // existing name.
        var backupPath = Path.Combine(
            backupDirectory,
            $"library-{DateTimeOffset.UtcNow:yyyyMMddHHmmssfff}-{Guid.NewGuid():N}.json");
        // Writing the full document to the .tmp file first means a failed serialize or write
        // leaves library.json untouched.
        File.WriteAllText(temporaryPath, JsonSerializer.Serialize(state, Options));

        if (File.Exists(_filePath))
        {
            File.Copy(_filePath, backupPath);
        }

        // The move comes after the backup copy, so the backup holds the previous contents and the
        // live file is replaced in one rename.
        File.Move(temporaryPath, _filePath, overwrite: true);
    }
}

public sealed class LocalLibraryState
{
    [System.Text.Json.Serialization.JsonPropertyName("library")]
    public LibraryDocument Library { get; set; } = new();

    [System.Text.Json.Serialization.JsonPropertyName("deviceId")]
    public string DeviceId { get; set; } = Guid.NewGuid().ToString();

    [System.Text.Json.Serialization.JsonPropertyName("sync")]
    public SyncCheckpoint Sync { get; set; } = new();

    [System.Text.Json.Serialization.JsonPropertyName("appearance")]
    public AppearancePreferences Appearance { get; set; } = new();
}

public sealed class SyncCheckpoint
{
    [System.Text.Json.Serialization.JsonPropertyName("accountId")]
    public string? AccountId { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("enabled")]
    public bool Enabled { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("revision")]
    public long Revision { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("baseline")]
    public LibraryDocument? Baseline { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("pendingUpload")]
    public PendingUpload? PendingUpload { get; set; }
}

public sealed class PendingUpload
{
    [System.Text.Json.Serialization.JsonPropertyName("expectedRevision")]
    public long ExpectedRevision { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("operationId")]
    public string OperationId { get; set; } = Guid.NewGuid().ToString().ToLowerInvariant();
    [System.Text.Json.Serialization.JsonPropertyName("document")]
    public LibraryDocument Document { get; set; } = new();
}

public sealed record SyncResult(bool Synchronized, string Message);

public sealed class LibrarySyncService
{
    private readonly AccountClient _client;
    public LibrarySyncService(AccountClient? client = null) => _client = client ?? new AccountClient(null);

    public async Task<SyncResult> SyncAsync(LocalLibraryState state, AccountSession session, Action<LocalLibraryState> persist, CancellationToken cancellationToken = default)
    {
        var checkpoint = state.Sync;
        if (!checkpoint.Enabled || checkpoint.AccountId != session.AccountId) throw new InvalidOperationException("Synchronization is not configured for this signed-in account.");

        // A queued upload left by an earlier run is sent before the remote copy is read, so the
        // comparison below works from the newest revision.
        if (checkpoint.PendingUpload is not null)
        {
            await ReplayPendingAsync(state, session, persist, cancellationToken).ConfigureAwait(false);
        }

        var remote = await _client.LoadLibraryAsync(session, cancellationToken).ConfigureAwait(false);
        var remoteDoc = remote.Document ?? new LibraryDocument();
        var baseline = checkpoint.Baseline;

        // First sync for this account. A non-empty local library is merged with the remote copy
        // with no common base. An empty one simply adopts the remote copy. When no remote copy
        // exists, local data is kept and the empty baseline makes it queue for upload.
        if (baseline is null)
        {
            if (remote.Document is not null && !IsEmpty(state.Library))
            {
                state.Library = LibraryMerge.Merge(null, state.Library, remoteDoc);
            }
            else if (remote.Document is not null)
            {
                state.Library = LibraryMerge.Clone(remoteDoc);
            }
            checkpoint.Baseline = LibraryMerge.Clone(remoteDoc);
            checkpoint.Revision = remote.Revision;
            QueueIfChanged(state, persist);
            persist(state);
        }
        else if (LibraryMerge.Equals(state.Library, baseline))
        {
            // Local has not changed since the baseline, so the remote copy (changed or not)
            // becomes both the library and the new baseline.
            if (!LibraryMerge.Equals(remoteDoc, baseline)) state.Library = LibraryMerge.Clone(remoteDoc);
            checkpoint.Baseline = LibraryMerge.Clone(remoteDoc);
            checkpoint.Revision = remote.Revision;
            persist(state);
        }
        else if (LibraryMerge.Equals(remoteDoc, baseline))
        {
            // Only local changed. Keeping the old baseline but taking the remote revision means
            // the queued upload expects that revision.
            checkpoint.Revision = remote.Revision;
            QueueIfChanged(state, persist);
        }
        else
        {
            // Both sides changed. For example, with baseline revision 5 and remote revision 6, the
            // three-way merge result is queued with ExpectedRevision 6.
            state.Library = LibraryMerge.Merge(baseline, state.Library, remoteDoc);
            checkpoint.Baseline = LibraryMerge.Clone(remoteDoc);
            checkpoint.Revision = remote.Revision;
            QueueIfChanged(state, persist);
        }

        if (checkpoint.PendingUpload is not null)
        {
            await ReplayPendingAsync(state, session, persist, cancellationToken).ConfigureAwait(false);
        }

        return new SyncResult(true, "Sync successful.");
    }

    /// <summary>
    /// Returns true only when it creates a new upload: sync is enabled, an account is set, nothing
    /// is already queued, and the library differs from the baseline or no baseline exists. The
    /// snapshot is a clone, so later edits do not change it.
    /// </summary>
    public static bool PreparePendingUpload(LocalLibraryState state)
    {
        if (!state.Sync.Enabled || string.IsNullOrWhiteSpace(state.Sync.AccountId) || state.Sync.PendingUpload is not null) return false;
        if (state.Sync.Baseline is not null && LibraryMerge.Equals(state.Library, state.Sync.Baseline)) return false;
        state.Sync.PendingUpload = new PendingUpload
        {
            OperationId = Guid.NewGuid().ToString().ToLowerInvariant(),
            ExpectedRevision = state.Sync.Revision,
            Document = LibraryMerge.Clone(state.Library)
        };
        return true;
    }

    private async Task ReplayPendingAsync(LocalLibraryState state, AccountSession session, Action<LocalLibraryState> persist, CancellationToken cancellationToken)
    {
        // Up to three attempts. A successful save clears PendingUpload and ends the loop. Each
        // conflict merges the server's document in and queues a fresh upload against the server's
        // revision.
        for (var attempt = 0; attempt < 3 && state.Sync.PendingUpload is not null; attempt++)
        {
            var pending = state.Sync.PendingUpload;
            var result = await _client.SaveLibraryAsync(session, pending, cancellationToken).ConfigureAwait(false);
            if (result.Saved)
            {
                state.Sync.Baseline = LibraryMerge.Clone(pending.Document);
                state.Sync.Revision = result.Revision;
                state.Sync.PendingUpload = null;
                // Persisting after each outcome means a crash between attempts resumes from the
                // latest baseline and queue.
                persist(state);
                continue;
            }

            state.Library = LibraryMerge.Merge(state.Sync.Baseline, state.Library, result.ConflictDocument);
            state.Sync.Baseline = LibraryMerge.Clone(result.ConflictDocument);
            state.Sync.Revision = result.Revision;
            state.Sync.PendingUpload = new PendingUpload
            {
                OperationId = Guid.NewGuid().ToString().ToLowerInvariant(),
                ExpectedRevision = result.Revision,
                Document = LibraryMerge.Clone(state.Library)
            };
            persist(state);
        }

        // After three conflicts the last merged upload stays queued and persisted, and the next
        // SyncAsync replays it first.
        if (state.Sync.PendingUpload is not null)
        {
            throw new InvalidOperationException("Synchronization needs another retry; your changes remain safely queued.");
        }
    }

    private static void QueueIfChanged(LocalLibraryState state, Action<LocalLibraryState> persist)
    {
        if (PreparePendingUpload(state)) persist(state);
    }

    /// <summary>
    /// A document with no lists, or only empty lists, and no saved or scheduled entries counts as
    /// empty.
    /// </summary>
    private static bool IsEmpty(LibraryDocument document) =>
        document.Lists.Values.All(list => list.Count == 0) && document.SavedLists.Count == 0 && document.Scheduled.Count == 0;
}
