/*
 * During startup, runs the pending student-data-boundary migration for one teaching profile, and
 * only when inspecting its database reports MigrationRequired. In every other case it returns null
 * and leaves the store untouched. After RecoverPending runs against the vault, the migration state
 * is turned into the profile's availability and saved through the bootstrap store.
 */
using NorraVio.WinUI.Services.Privacy;

namespace NorraVio.WinUI.Services.Startup;

public static class StudentDataBoundaryStartupGate
{
    public static StudentDataBoundaryMigrationResult? RecoverIfRequired(
        IApplicationBootstrapStore store,
        Models.Startup.DataProfileDescriptor profile,
        IStudentDataVault vault,
        StudentDataBoundaryMigrationService migration)
    {
        var inspection = TeachingDatabaseInspector.Inspect(profile.DatabasePath);
        if (inspection.State != TeachingDatabaseStartupState.MigrationRequired)
            return null;

        // Exceptions from inspection or recovery are not caught here, so the profile stays unsaved
        // if either one throws.
        var result = migration.RecoverPending(profile.DatabasePath, vault);
        // Completed or previously completed (NotRequired) becomes Available. The states blocked by
        // the vault or a conflict need attention, and any other result counts as a failed migration.
        var updatedProfile = profile with
        {
            AvailabilityState = result.State
                is StudentDataBoundaryMigrationState.Completed
                or StudentDataBoundaryMigrationState.NotRequired
                ? Models.Startup.DataProfileAvailabilityState.Available
                : result.State is StudentDataBoundaryMigrationState.BlockedByVault
                    or StudentDataBoundaryMigrationState.BlockedByMissingVault
                    or StudentDataBoundaryMigrationState.BlockedByCorruptVault
                    or StudentDataBoundaryMigrationState.BlockedByVaultKeyUnavailable
                    or StudentDataBoundaryMigrationState.MigrationConflict
                    ? Models.Startup.DataProfileAvailabilityState.MigrationAttentionRequired
                    : Models.Startup.DataProfileAvailabilityState.MigrationFailed
        };
        // The profile is saved for every recovery outcome, failures included. The raw result is
        // also returned, so callers can see the exact migration state.
        store.SaveDataProfile(updatedProfile);
        return result;
    }
}
