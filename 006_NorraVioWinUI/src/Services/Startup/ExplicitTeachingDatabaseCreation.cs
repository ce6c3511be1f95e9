/*
 * Creates a new teaching database at a free path derived from the requested destination. The
 * default data profile switches to it only after schema validation and the caller's activation
 * check pass. Pending database recovery entries, and relocation entries tied to the previous
 * database, are then marked completed. Any failure restores the previous default profile before
 * rethrowing. Every logged path passes through SafePath, which keeps user folder names out of
 * diagnostics.
 */
using System.IO;
using System.Text.RegularExpressions;
using NorraVio.WinUI.Models.Startup;

namespace NorraVio.WinUI.Services.Startup;

/// <summary>
/// Executes only a user-selected fresh teaching database. It never opens, relocates, renames, deletes,
/// recovers, imports, or modifies the occupied destination.
/// </summary>
public static class ExplicitTeachingDatabaseCreation
{
    public static DataProfileDescriptor Create(
        IApplicationBootstrapStore store,
        ITeachingDataProfileService profiles,
        string destination,
        Action<DataProfileDescriptor> activateAndVerify,
        Action? recordReadiness = null)
    {
        var previous = store.GetDefaultDataProfile();
        // The chosen path can differ from destination, and the log line below reports that case as
        // occupiedDestinationPreserved.
        var chosen = ApplicationStartupHost.GetUnusedDatabasePath(destination);
        StartupDiagnostics.Write($"ExplicitDatabaseCreation; action=create-fresh; root={SafePath(ApplicationDataPaths.RootDirectory)}; bootstrapExists={File.Exists(store.StorePath)}; installationMarker={store.GetInstallation() is not null}; oldProfilePresent={previous is not null}; oldPath={SafePath(previous?.DatabasePath ?? string.Empty)}; oldFileExists={File.Exists(previous?.DatabasePath)}; destination={SafePath(chosen)}; vaultExists={File.Exists(ApplicationDataPaths.DefaultStudentVaultPath)}; journals={string.Join(",", store.GetPendingRecoveryEntries().Select(e => $"{e.OperationKind}:{e.Stage}:{e.Status}"))}; occupiedDestinationPreserved={!string.Equals(chosen, destination, StringComparison.OrdinalIgnoreCase)}");
        DataProfileDescriptor? created = null;
        try
        {
            // makeDefault is false, so the default profile changes only after validation and
            // activation succeed.
            created = profiles.CreateNew(chosen, "My teaching data", makeDefault: false);
            if (TeachingDatabaseInspector.Inspect(chosen).State != TeachingDatabaseStartupState.Available)
                throw new InvalidDataException("The new teaching database failed schema validation.");
            // The callback runs before the default is switched, so if it throws, the catch block
            // rolls back.
            activateAndVerify(created);
            store.SetDefaultDataProfile(created.ProfileId);
            // Reading the default back confirms that the store really holds the new profile id.
            var verified = store.GetDefaultDataProfile();
            if (verified?.ProfileId != created.ProfileId)
                throw new InvalidOperationException("The new teaching-data profile could not be verified.");

            // Every pending Database entry is closed. A relocation entry is closed only when its
            // journal's LogicalDatabaseId equals the previous profile's.
            foreach (var entry in store.GetPendingRecoveryEntries()
                .Where(e => e.OperationKind == "Database" || IsPreviousRelocation(e, previous)))
                store.SaveRecoveryEntry(entry with
                {
                    Stage = "SupersededByExplicitCreation",
                    Status = RecoveryJournalStatus.Completed,
                    UpdatedUtc = DateTimeOffset.UtcNow
                });
            // Readiness is recorded last, so if it throws, the profile switch is still rolled
            // back.
            recordReadiness?.Invoke();
            StartupDiagnostics.Write($"ExplicitDatabaseCreation; completion=verified; database={SafePath(chosen)}; profileVerified=true; vaultBindingVerified=true");
            return store.GetDefaultDataProfile()!;
        }
        catch (Exception ex)
        {
            // With no previous profile, the new profile is saved as non-default. The created
            // database file itself is left in place.
            if (previous is not null)
                store.SetDefaultDataProfile(previous.ProfileId);
            else if (created is not null)
                store.SaveDataProfile(created with { IsDefault = false });
            StartupDiagnostics.Write($"ExplicitDatabaseCreation; completion=failed; classification={ex.GetType().Name}; destination={SafePath(chosen)}; oldDatabasePreserved=true");
            throw;
        }
    }

    /// <summary>
    /// Malformed payload JSON or a missing previous profile counts as no match, so that entry stays
    /// pending.
    /// </summary>
    private static bool IsPreviousRelocation(StartupRecoveryJournalEntry entry, DataProfileDescriptor? previous)
    {
        if (entry.OperationKind != "TeachingDatabaseRelocation" || previous is null) return false;
        try
        {
            var journal = System.Text.Json.JsonSerializer.Deserialize<TeachingDatabaseRelocationJournal>(
                entry.RecoveryPayloadJson);
            return journal?.LogicalDatabaseId == previous.LogicalDatabaseId;
        }
        catch (System.Text.Json.JsonException) { return false; }
    }

    /// <summary>
    /// The current user profile path is replaced first. Then the folder name under any drive-letter
    /// Users folder is masked, so D:\Users\someone\x.db becomes D:\Users\&lt;user&gt;\x.db.
    /// </summary>
    public static string SafePath(string path)
    {
        var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var safeProfile = string.IsNullOrEmpty(profile) ? path
            : path.Replace(profile, "%USERPROFILE%", StringComparison.OrdinalIgnoreCase);
        return Regex.Replace(safeProfile, @"(?i)([a-z]:[\\/]Users[\\/])[^\\/]+", "$1<user>");
    }
}
