// Another generation of the startup enums (cloud provider, data profile availability and source,
// storage scope, backup type, boundary and cloud copy states), from the first commit; the build
// holds one generation of each.
namespace NorraVio.WinUI.Models.Startup;

/// <summary>
/// Canonical local or future cloud copy endpoint family recognized by ADR-0023.
/// </summary>
public enum CloudBackupProviderType
{
    None = 0,
    LocalFolderFuture = 1,
    OneDriveFuture = 2,
    GoogleDriveFuture = 3,
    AmazonDriveFuture = 4,
    IcloudFuture = 5
}

/// <summary>
/// Availability of a known-physical database path from the desktop lifecycle perspective.
/// </summary>
public enum DataProfileAvailabilityState
{
    Available = 0,

    MissingFile = 1,

    InaccessibleFile = 2,

    IncompatibleSchema = 3,

    NotYetValidated = 4
}

/// <summary>
/// Provenance of a registry entry for wording and recovery prompts.
/// </summary>
public enum DataProfileSourceKind
{
    CommittedPath = 0,

    CustomerSelectedPath = 1,

    BackupRecovery = 2
}

/// <summary>
/// Database surface vocabulary shared between metadata and future runtime router wiring.
/// </summary>
public enum TeachingDatabaseStorageScope
{
    /// <summary>Classroom roster and schedule tables.</summary>
    ClassroomRoster = 0,

    /// <summary>Future ADR-0016 lesson assist tables in same file.</summary>
    ClassroomAssist = 1,

    /// <summary>Encrypted session transcript rows.</summary>
    SessionTranscript = 2
}

/// <summary>
/// Semantic reason encoded in a backup filename and catalog row.
/// </summary>
public enum TeachingDatabaseBackupType
{
    /// <summary>Nightly local protection independent of cloud policy.</summary>
    AutomaticLocal = 0,

    /// <summary>Student profile and course structure milestone.</summary>
    Setup = 1,

    /// <summary>End of school year or curriculum-safe boundary.</summary>
    YearBoundary = 2,

    /// <summary>Pre-import safety point before destructive merges.</summary>
    PreImport = 3,

    /// <summary>Manual administrator-initiated copy.</summary>
    Manual = 4,

    /// <summary>Post-restore checkpoint after replacing the live catalog.</summary>
    PostRestore = 5
}

/// <summary>
/// Ordering relationship to the last opened boundary used for cloud eligibility.
/// </summary>
public enum TeachingDatabaseBackupBoundaryState
{
    /// <summary>Backup is after the in-scope curriculum boundary.</summary>
    BoundaryCurrent = 0,

    /// <summary>Backup predates the boundary but remains restorable.</summary>
    PrecedesBoundary = 1,

    /// <summary>Integrity or validation failed for this artifact.</summary>
    InvalidOrCorrupt = 2,

    /// <summary>Restore operation is in progress.</summary>
    RestoreInProgress = 3
}

/// <summary>
/// Cloud copy workflow state without implying transport has occurred.
/// </summary>
public enum CloudBackupCopyState
{
    /// <summary>Destination configured but copy not attempted.</summary>
    NotCopied = 0,

    /// <summary>Copy or sync in progress.</summary>
    CopyInProgress = 1,

    /// <summary>Verified copy reported success.</summary>
    CopyReported = 2,

    /// <summary>Copy reported failed after verification step.</summary>
    CopyFailedReported = 3
}
