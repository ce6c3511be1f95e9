/*
 * Enumerates the states a teaching database can be in at startup, from first run through migration
 * problems.
 */
namespace NorraVio.WinUI.Services.Startup;

public enum TeachingDatabaseStartupState
{
    FirstRun,
    Available,
    Missing,
    Corrupt,
    Unavailable,
    Locked,
    AccessDenied,
    SchemaTooNew,
    MigrationRequired,
    MigrationFailed,
    InvalidDatabase
}
