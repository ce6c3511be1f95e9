/*
 * Defines the data passed around a database move: a journal that records the logical id, source,
 * destination, scope before and after, stage label and timestamps, and the result returned to
 * callers.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using MicrosoftData = Microsoft.Data.Sqlite;
using NorraVio.WinUI.Models.Startup;

namespace NorraVio.WinUI.Services.Startup;

public sealed record TeachingDatabaseRelocationJournal(string LogicalDatabaseId, string SourcePath, string DestinationPath, TeachingDatabaseStorageScope ScopeBefore, TeachingDatabaseStorageScope ScopeAfter, string Stage, DateTimeOffset StartedUtc, DateTimeOffset UpdatedUtc);

/// <summary>
/// Optional members default to no profile, no conflict and no pending cleanup, so a plain failure
/// needs only Success and SafeMessage.
/// </summary>
public sealed record TeachingDatabaseRelocationResult(
    bool Success,
    string SafeMessage,
    DataProfileDescriptor? Profile = null,
    TeachingDatabaseRelocationConflict Conflict = TeachingDatabaseRelocationConflict.None,
    bool SourceCleanupPending = false);
