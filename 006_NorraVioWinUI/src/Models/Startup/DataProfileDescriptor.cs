using System.Diagnostics.CodeAnalysis;

namespace NorraVio.WinUI.Models.Startup;

/// <summary>
/// One registry row in data-profiles.json.
/// </summary>
/// <param name="ProfileId">Stable GUID string.</param>
/// <param name="DisplayName">Administrator label.</param>
/// <param name="DatabasePath">Absolute teaching catalog path.</param>
/// <param name="LogicalDatabaseId">Instance GUID duplicated from the backup identity contract.</param>
/// <param name="LastOpenedUtc">Last successful mount timestamp from this machine.</param>
/// <param name="AvailabilityState">Pre-open health.</param>
/// <param name="IsDefault">Opens first when no startup record exists.</param>
/// <param name="SourceKind">How the path came to exist.</param>
/// <param name="StorageScope">Semantic slice of the future unified catalog file.</param>
public sealed record DataProfileDescriptor
{
    public required string ProfileId { get; init; }

    public required string DisplayName { get; init; }

    public required string DatabasePath { get; init; }

    /// <summary>
    /// Must match the LogicalDatabaseId in backup descriptors, because that shared value links a
    /// profile to its backup generations.
    /// </summary>
    public required string LogicalDatabaseId { get; init; }

    /// <summary>
    /// Null until the profile has been mounted successfully on this machine.
    /// </summary>
    public DateTimeOffset? LastOpenedUtc { get; init; }

    /// <summary>
    /// No initializer, so an entry that omits it reads as Available (0), not NotYetValidated.
    /// Writers must set the state explicitly.
    /// </summary>
    public DataProfileAvailabilityState AvailabilityState { get; init; }

    /// <summary>
    /// Nothing here keeps this to one entry. With several defaults set, the registry reader decides
    /// which one opens first.
    /// </summary>
    public bool IsDefault { get; init; }

    /// <summary>
    /// Defaults to CommittedPath (0) when the field is absent from data-profiles.json.
    /// </summary>
    public DataProfileSourceKind SourceKind { get; init; }

    public TeachingDatabaseStorageScope StorageScope { get; init; } =
        TeachingDatabaseStorageScope.Personal;
}
