namespace NorraVio.WinUI.Models.Startup;

/// <summary>
/// Authoritative metadata written beside every encrypted backup artifact.
/// </summary>
/// <param name="BackupId">Stable GUID without braces in lowercase hex segments.</param>
/// <param name="LogicalDatabaseId">Opaque instance identity shared by all generations.</param>
/// <param name="SourceDatabasePath">Absolute data profile path that was snapshotted.</param>
/// <param name="BackupPath">Absolute path to the encrypted artifact.</param>
/// <param name="CreatedUtc">Backup completion instant.</param>
/// <param name="Type">Semantic backup classification.</param>
/// <param name="SchemaVersion">Highest schema generation present in the snapshot.</param>
/// <param name="ApplicationVersion">Semantic version of the application that produced it.</param>
/// <param name="IsValidated">Integrity passed before descriptor emission.</param>
/// <param name="FileSizeBytes">Ciphertext plus envelope byte count.</param>
/// <param name="BoundaryState">Relationship to LastOpenedSchoolYear / ADR-0013 boundary.</param>
/// <param name="Sha256">Hex digest of ciphertext for operator verification and transport audit.</param>
/// <param name="CloudCopyState">Future ADR-0023 outbound lifecycle.</param>
/// <param name="CloudCopiedUtc">Last verified cloud copy when successful.</param>
/// <param name="SchoolYearLabel">Selected school year label at capture time for operator review.</param>
/// <param name="TriggerClassroomId">Optional classroom context when setup or boundary-driven.</param>
public sealed record TeachingDatabaseBackupDescriptor
{
    public required string BackupId { get; init; }

    public required string LogicalDatabaseId { get; init; }

    public required string SourceDatabasePath { get; init; }

    public required string BackupPath { get; init; }

    /// <summary>
    /// Required with no default. A descriptor cannot be built without a completion instant, so
    /// catalog ordering by time always has a value.
    /// </summary>
    public required DateTimeOffset CreatedUtc { get; init; }

    public TeachingDatabaseBackupType Type { get; init; } = TeachingDatabaseBackupType.Daily;

    /// <summary>
    /// Zero when not set, and zero is below any real schema generation, so restore logic should not
    /// treat it as a valid version.
    /// </summary>
    public int SchemaVersion { get; init; }

    /// <summary>
    /// Not required and has no initializer, so it can hold null despite the non-nullable type.
    /// Treat an absent value as unknown, not empty.
    /// </summary>
    public string ApplicationVersion { get; init; }

    /// <summary>
    /// Defaults to false. A descriptor that omits it reads as not integrity checked.
    /// </summary>
    public bool IsValidated { get; init; }

    public long FileSizeBytes { get; init; }

    /// <summary>
    /// Defaults to BoundaryCurrent, which makes a new descriptor cloud eligible unless the writer
    /// sets another state.
    /// </summary>
    public TeachingDatabaseBackupBoundaryState BoundaryState { get; init; } =
        TeachingDatabaseBackupBoundaryState.BoundaryCurrent;

    /// <summary>
    /// Optional. Null means no digest was recorded, so verification against it cannot be done for
    /// that artifact.
    /// </summary>
    public string? Sha256 { get; init; }

    public CloudBackupCopyState CloudCopyState { get; init; } = CloudBackupCopyState.NotConfigured;

    /// <summary>
    /// Should be set only alongside Copied. In the other copy states it is expected to stay
    /// null.
    /// </summary>
    public DateTimeOffset? CloudCopiedUtc { get; init; }

    public string? SchoolYearLabel { get; init; }

    public string? TriggerClassroomId { get; init; }

    /// <summary>
    /// True only when the backup is safe to export after the conclusion of the last opened year.
    /// </summary>
    public bool CloudEligible => BoundaryState == TeachingDatabaseBackupBoundaryState.BoundaryCurrent;
}
