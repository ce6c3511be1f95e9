/*
 * Persists draft snapshots to one JSON file per draft under a root directory and reads them back.
 * Writes are debounced per draft: scheduling a new snapshot cancels the pending one, and the
 * surviving write goes to a temporary file that is then moved over the final file. Two
 * dictionaries track each draft's pending cancellation source and write task, so Remove can cancel
 * a write and FlushAsync can await all of them. Reading enumerates every file and skips unreadable
 * ones.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using NorraVio.WinUI.Models;

namespace NorraVio.WinUI.Services;

public sealed partial class DraftRecoveryStore
{
    public const int CurrentSchemaVersion = 1;
    /// <summary>
    /// Limit on PayloadJson length in characters, enforced by Validate.
    /// </summary>
    private const int MaximumPayloadCharacters = 5_000_000;
    private static readonly TimeSpan DefaultDebounce = TimeSpan.FromMilliseconds(750);

    private readonly string _rootPath;
    private readonly TimeSpan _debounce;
    /// <summary>
    /// Draft ids are matched case-insensitively here, and entries are removed by the write that
    /// owns them, or by Remove.
    /// </summary>
    private readonly ConcurrentDictionary<string, CancellationTokenSource> _pending =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, Task> _pendingTasks =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Observe coalesced background write failures.
    /// </summary>
    public event EventHandler<DraftRecoveryWriteFailedEventArgs>? WriteFailed;

    public DraftRecoveryStore()
        : this(ApplicationDataPaths.DraftRecoveryDirectory)
    {
    }

    public DraftRecoveryStore(string rootPath, TimeSpan? debounce = null)
    {
        // A relative root is resolved to an absolute path once, at construction. A blank root
        // throws ArgumentException.
        _rootPath = !string.IsNullOrWhiteSpace(rootPath)
            ? Path.GetFullPath(rootPath)
            : throw new ArgumentException("Recovery root is required.", nameof(rootPath));
        _debounce = debounce ?? DefaultDebounce;
    }

    public void ScheduleWrite(DraftRecoverySnapshot snapshot)
    {
        // Validation throws synchronously, so an invalid snapshot never reaches the background
        // write.
        Validate(snapshot);

        var cancellation = new CancellationTokenSource();
        if (_pending.TryGetValue(snapshot.DraftId, out CancellationTokenSource? previous))
        {
            previous.Cancel();
            previous.Dispose();
        }
        // The new source replaces the cancelled one. The superseded write's finally block then
        // sees a different instance and leaves this entry alone.
        _pending[snapshot.DraftId] = cancellation;

        Task task = WriteAfterDebounceAsync(snapshot, cancellation);
        // The task is recorded so FlushAsync can await it.
        _pendingTasks[snapshot.DraftId] = task;
    }

    public bool TryRead<T>(string draftId, out T? payload)
    {
        payload = default;
        // Because LoadAll orders newest first, the first matching snapshot is the most recent one
        // for this id. Only files with the current schema version are considered.
        DraftRecoverySnapshot? snapshot = LoadAll().FirstOrDefault(item =>
            string.Equals(item.DraftId, draftId, StringComparison.OrdinalIgnoreCase));
        if (snapshot is null)
        {
            return false;
        }

        try
        {
            payload = JsonSerializer.Deserialize<T>(snapshot.PayloadJson);
            // A payload that deserializes to null counts as not found.
            return payload is not null;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    public void Remove(string draftId)
    {
        if (_pending.TryRemove(draftId, out CancellationTokenSource? cancellation))
        {
            cancellation.Cancel();
            cancellation.Dispose();
        }
        // Cancelling the pending write before deleting keeps the debounced write from recreating
        // the file once it has not yet started.
        _pendingTasks.TryRemove(draftId, out _);

        string path = GetSnapshotPath(draftId);
        if (File.Exists(path))
        {
            File.Delete(path);
        }
    }

    /// <summary>Wait for every accepted mutation before a clean shutdown.</summary>
    public async Task FlushAsync()
    {
        // Only tasks present at this moment are awaited. Writes scheduled afterwards are not
        // included.
        Task[] tasks = _pendingTasks.Values.ToArray();
        if (tasks.Length > 0)
        {
            await Task.WhenAll(tasks);
        }
    }

    private async Task WriteAfterDebounceAsync(
        DraftRecoverySnapshot snapshot,
        CancellationTokenSource cancellation)
    {
        try
        {
            await Task.Delay(_debounce, cancellation.Token);
            Directory.CreateDirectory(_rootPath);
            string finalPath = GetSnapshotPath(snapshot.DraftId);
            // A unique temporary name keeps concurrent writes for the same draft from sharing a
            // file. Its .tmp ending keeps LoadAll's *.json pattern from matching it.
            string temporaryPath = $"{finalPath}.{Guid.NewGuid():N}.tmp";
            string json = JsonSerializer.Serialize(snapshot);
            // UTF-8 is written without a byte order mark.
            await File.WriteAllTextAsync(temporaryPath, json, new UTF8Encoding(false), cancellation.Token);
            // Overwriting with a move replaces the old snapshot in one step, so readers never see
            // a partly written final file.
            File.Move(temporaryPath, finalPath, overwrite: true);
        }
        catch (OperationCanceledException)
        {
            // A newer snapshot intentionally superseded this one.
        }
        catch (Exception exception) when (
            exception is IOException
            or UnauthorizedAccessException
            or JsonException
            or ArgumentException
            or NotSupportedException)
        {
            Trace.TraceError(
                "Draft recovery write failed. DraftId={0}; ExceptionType={1}",
                snapshot.DraftId,
                exception.GetType().Name);

            // The live in-memory draft remains authoritative. Expose only the
            // bounded draft identity and exception type, not request content.
            WriteFailed?.Invoke(this, new DraftRecoveryWriteFailedEventArgs(
                snapshot.DraftId,
                exception.GetType().Name));
        }
        finally
        {
            // Only the write that still owns the entry clears it and disposes its source. A
            // superseded write's source was already disposed by ScheduleWrite, and the newer
            // entries must stay.
            if (_pending.TryGetValue(snapshot.DraftId, out CancellationTokenSource? current) &&
                ReferenceEquals(current, cancellation))
            {
                _pending.TryRemove(snapshot.DraftId, out _);
                _pendingTasks.TryRemove(snapshot.DraftId, out _);
                cancellation.Dispose();
            }
        }
    }

    /// <summary>
    /// Reads every stored snapshot, newest first. Files that cannot be read or parsed, or that
    /// carry another schema version, are skipped so one damaged draft never hides the others.
    /// </summary>
    public IReadOnlyList<DraftRecoverySnapshot> LoadAll()
    {
        if (!Directory.Exists(_rootPath))
        {
            return Array.Empty<DraftRecoverySnapshot>();
        }

        var snapshots = new List<DraftRecoverySnapshot>();
        // The pattern matches only final snapshot files.
        foreach (string path in Directory.EnumerateFiles(_rootPath, "*.json"))
        {
            try
            {
                DraftRecoverySnapshot? snapshot = JsonSerializer.Deserialize<DraftRecoverySnapshot>(File.ReadAllText(path));
                if (snapshot is not null && snapshot.SchemaVersion == CurrentSchemaVersion)
                {
                    snapshots.Add(snapshot);
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
            {
                Trace.TraceWarning("Draft recovery snapshot skipped. ExceptionType={0}", exception.GetType().Name);
            }
        }

        // Snapshots are ordered newest first by UpdatedAtUtc.
        return snapshots.OrderByDescending(snapshot => snapshot.UpdatedAtUtc).ToList();
    }

    private string GetSnapshotPath(string draftId)
    {
        // SHA-256 of the UTF-8 id gives 64 lowercase hex characters, so any id maps to a
        // fixed-length, filesystem-safe name like "<64 hex>.json". The hash is case-sensitive,
        // unlike the pending dictionaries.
        string hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(draftId))).ToLowerInvariant();
        return Path.Combine(_rootPath, $"{hash}.json");
    }

    private static void Validate(DraftRecoverySnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        // Kinds outside these five are refused before anything is scheduled.
        if (snapshot.Kind is not SessionDraftKind.Material
            and not SessionDraftKind.Worksheet
            and not SessionDraftKind.Lesson
            and not SessionDraftKind.Resource
            and not SessionDraftKind.Chat)
        {
            throw new InvalidOperationException(
                "Only teacher-product drafts may enter the general recovery store.");
        }
        // A 5,000,001-character payload, a blank id or a blank payload all throw here.
        if (string.IsNullOrWhiteSpace(snapshot.DraftId) ||
            string.IsNullOrWhiteSpace(snapshot.PayloadJson) ||
            snapshot.PayloadJson.Length > MaximumPayloadCharacters)
        {
            throw new InvalidOperationException(
                "Recovery snapshot identity or payload is invalid.");
        }
    }
}
