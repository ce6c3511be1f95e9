/*
 * Defines teaching database backup types, backup boundary states, and the source and availability
 * of data profiles, each numbered from zero.
 */
using System.Text.Json.Serialization;

namespace NorraVio.WinUI.Models.Startup;

public enum TeachingDatabaseBackupType
{
    Daily,
    Weekly,
    PreMigration,
    SchoolYearArchive,
    Manual,
    PreRelocation,
}

public enum TeachingDatabaseBackupBoundaryState
{
    Unknown,
    BoundaryCurrent,
    LegacyRequiresMigration,
    Invalid,
}

public enum DataProfileSourceKind
{
    CreatedLocally,
    Imported,
    CloudRestored,
    LegacyDiscovered,
}

public enum DataProfileAvailabilityState
{
    Available,
    Missing,
    Unavailable,
    Locked,
    AccessDenied,
    InvalidDatabase,
    SchemaTooNew,
    MigrationFailed,
    NeedsMigration,
    Corrupt,
    /// <summary>
    /// MigrationAttentionRequired is 10. It is the only availability member with no same-named
    /// counterpart in TeachingDataState.
    /// </summary>
    MigrationAttentionRequired,
}
