/*
 * Declares management of teaching data profiles. It lists all profiles and the default one, and
 * reads a profile's TeachingDataState. New profiles come from an existing database, a copy into a
 * managed path, or a new database, and ReassignMissingProfile repoints one by id.
 */
using NorraVio.WinUI.Models.Startup;

namespace NorraVio.WinUI.Services.Startup;

public interface ITeachingDataProfileService
{
    DataProfileDescriptor GetDefaultProfile();

    IReadOnlyList<DataProfileDescriptor> GetProfiles();

    TeachingDataState GetState(DataProfileDescriptor profile);

    /// <summary>
    /// Unless overridden, a profile registered here is marked Imported and becomes the default, as
    /// makeDefault is true.
    /// </summary>
    DataProfileDescriptor RegisterExisting(
        string databasePath,
        string? displayName = null,
        DataProfileSourceKind sourceKind = DataProfileSourceKind.Imported,
        bool makeDefault = true);

    DataProfileDescriptor ImportToManagedPath(
        string sourcePath,
        string managedDatabasePath,
        string? displayName = null,
        bool makeDefault = true);

    DataProfileDescriptor CreateNew(
        string databasePath,
        string? displayName = null,
        bool makeDefault = true);

    DataProfileDescriptor ReassignMissingProfile(
        string profileId,
        string newDatabasePath);
}
