/*
 * Manages teaching-database profiles kept in the bootstrap store. It lists them with their
 * availability re-checked on disk, registers existing databases, creates new ones, copies them
 * into a managed location, and points a missing profile at a new path. Registration and
 * reassignment go through EnsureActivationReady, which inspects the file, runs a pending boundary
 * migration when one is needed and possible, and throws unless the file ends up Available. A
 * profile's LogicalDatabaseId comes from the oldest user_profiles id or, failing that, a hash of
 * file metadata. ReassignMissingProfile uses it to reject a replacement that is a different
 * database.
 */
using Microsoft.Data.Sqlite;
using System.Security.Cryptography;
using System.Text;
using NorraVio.Database;
using NorraVio.WinUI.Models.Startup;
using NorraVio.WinUI.Services.Privacy;

namespace NorraVio.WinUI.Services.Startup;

/// <summary>
/// Registers valid existing machine-local teaching databases without importing
/// profile content. Profile identity lives only in the startup bootstrap store.
/// </summary>
public sealed class TeachingDataProfileService : ITeachingDataProfileService
{
    private readonly IApplicationBootstrapStore _store;
    /// <summary>
    /// Both optional collaborators are needed to migrate. If either is absent, a database that
    /// requires migration cannot be activated.
    /// </summary>
    private readonly IStudentDataVault? _studentVault;
    private readonly StudentDataBoundaryMigrationService? _boundaryMigration;

    public TeachingDataProfileService(
        IApplicationBootstrapStore store,
        IStudentDataVault? studentVault = null,
        StudentDataBoundaryMigrationService? boundaryMigration = null)
    {
        _store = store;
        _studentVault = studentVault;
        _boundaryMigration = boundaryMigration;
    }

    public DataProfileDescriptor? GetDefaultProfile()
    {
        // Reading the default profile re-inspects its file and may write an updated availability
        // back to the store.
        var profile = _store.GetDefaultDataProfile();
        return profile is null ? null : RefreshAvailability(profile);
    }

    /// <summary>
    /// Every profile is re-inspected, so listing can write changed states back to the store.
    /// </summary>
    public IReadOnlyList<DataProfileDescriptor> GetProfiles()
        => _store.GetDataProfiles().Select(RefreshAvailability).ToArray();

    /// <summary>
    /// Null maps to Missing. Otherwise the freshly inspected availability is mapped to the state
    /// with the same name, and unlisted values become Unavailable.
    /// </summary>
    public TeachingDataState GetState(DataProfileDescriptor? profile)
    {
        if (profile is null)
        {
            return TeachingDataState.Missing;
        }

        return RefreshAvailability(profile).AvailabilityState switch
        {
            DataProfileAvailabilityState.Available => TeachingDataState.Available,
            DataProfileAvailabilityState.Missing => TeachingDataState.Missing,
            DataProfileAvailabilityState.Unavailable => TeachingDataState.Unavailable,
            DataProfileAvailabilityState.NeedsMigration => TeachingDataState.NeedsMigration,
            DataProfileAvailabilityState.Corrupt => TeachingDataState.Corrupt,
            DataProfileAvailabilityState.Locked => TeachingDataState.Locked,
            DataProfileAvailabilityState.AccessDenied => TeachingDataState.AccessDenied,
            DataProfileAvailabilityState.InvalidDatabase => TeachingDataState.InvalidDatabase,
            DataProfileAvailabilityState.SchemaTooNew => TeachingDataState.SchemaTooNew,
            DataProfileAvailabilityState.MigrationFailed => TeachingDataState.MigrationFailed,
            _ => TeachingDataState.Unavailable,
        };
    }

    public DataProfileDescriptor RegisterExisting(
        string databasePath,
        string? displayName = null,
        DataProfileSourceKind sourceKind = DataProfileSourceKind.Imported,
        bool makeDefault = true)
    {
        // The path is made absolute so the stored DatabasePath matches what was inspected.
        // EnsureActivationReady may migrate the file in place before it is registered.
        var fullPath = Path.GetFullPath(databasePath);
        var state = EnsureActivationReady(fullPath);
        if (state == DataProfileAvailabilityState.Missing)
        {
            throw new FileNotFoundException("The selected teaching database does not exist.", fullPath);
        }
        if (state != DataProfileAvailabilityState.Available)
        {
            throw new InvalidDataException($"The selected teaching database is not ready to use ({state}).");
        }

        // A new 32-hex-digit id is generated on each call, so registering the same file twice
        // creates two profiles. A blank display name falls back to the file name without its
        // extension, so "class.db" gives "class".
        var profile = new DataProfileDescriptor
        {
            ProfileId = Guid.NewGuid().ToString("N"),
            DisplayName = string.IsNullOrWhiteSpace(displayName)
                ? Path.GetFileNameWithoutExtension(fullPath)
                : displayName.Trim(),
            DatabasePath = fullPath,
            LogicalDatabaseId = ResolveLogicalDatabaseId(fullPath),
            LastOpenedUtc = state == DataProfileAvailabilityState.Available ? DateTimeOffset.UtcNow : null,
            AvailabilityState = state,
            IsDefault = makeDefault,
            SourceKind = sourceKind,
            StorageScope = TeachingDatabaseLocationPolicy.InferScope(fullPath),
        };
        // Storing the profile is the last step, so a failed inspection or migration above stores
        // nothing.
        _store.SaveDataProfile(profile);
        return profile;
    }


    /// <summary>
    /// Refuses to overwrite an existing file, creates the schema, and then registers the new file.
    /// If registration throws, the new file is deleted and the exception is rethrown.
    /// </summary>
    public DataProfileDescriptor CreateNew(
        string databasePath,
        string? displayName = null,
        bool makeDefault = true)
    {
        var fullPath = Path.GetFullPath(databasePath);
        if (File.Exists(fullPath))
        {
            throw new IOException("A file already exists at the selected teaching-data path.");
        }

        SqliteDatabaseInitializer.EnsureCreated(fullPath);
        try
        {
            // An empty displayName is not null, so it reaches RegisterExisting and falls back to
            // the file name there.
            return RegisterExisting(
                fullPath,
                displayName ?? "My teaching data",
                DataProfileSourceKind.CreatedLocally,
                makeDefault);
        }
        catch
        {
            if (File.Exists(fullPath))
            {
                File.Delete(fullPath);
            }
            throw;
        }
    }

    /// <summary>
    /// The source is copied to a uniquely named temporary file beside the destination, checked and
    /// possibly migrated there, and then moved into place. The destination appears only after the
    /// copy passes these checks, and the source file is only read.
    /// </summary>
    public DataProfileDescriptor ImportToManagedPath(
        string sourcePath,
        string managedDatabasePath,
        string? displayName = null,
        bool makeDefault = true)
    {
        var source = Path.GetFullPath(sourcePath);
        var destination = Path.GetFullPath(managedDatabasePath);
        if (!File.Exists(source))
        {
            throw new FileNotFoundException("The selected teaching database does not exist.", source);
        }
        if (File.Exists(destination))
        {
            throw new IOException("The managed teaching-data destination already exists.");
        }

        // GetDirectoryName returns null for a root path, and that case is reported as an
        // InvalidOperationException.
        Directory.CreateDirectory(Path.GetDirectoryName(destination)
            ?? throw new InvalidOperationException("The managed teaching-data directory is unavailable."));
        // For example, "teach.db" gets a temporary name of "teach.db.importing-" followed by 32
        // hex digits.
        var temp = destination + ".importing-" + Guid.NewGuid().ToString("N");
        try
        {
            File.Copy(source, temp, overwrite: false);
            EnsureActivationReady(temp);
            // This File.Move overload throws if the destination exists, so a file that appeared
            // after the check above is not overwritten.
            File.Move(temp, destination);
            return RegisterExisting(
                destination,
                displayName ?? Path.GetFileNameWithoutExtension(source),
                DataProfileSourceKind.Imported,
                makeDefault);
        }
        catch
        {
            if (File.Exists(temp))
            {
                File.Delete(temp);
            }
            // On failure the destination is deleted only if no stored profile refers to it, using
            // a case-insensitive path comparison. A file already referenced by a profile is kept.
            if (File.Exists(destination) && !_store.GetDataProfiles().Any(p =>
                    string.Equals(p.DatabasePath, destination, StringComparison.OrdinalIgnoreCase)))
            {
                File.Delete(destination);
            }
            throw;
        }
    }

    /// <summary>
    /// Reassignment is allowed when the profile is recorded as Missing or its old file no longer
    /// exists, even if the stored state still says otherwise.
    /// </summary>
    public DataProfileDescriptor ReassignMissingProfile(string profileId, string newDatabasePath)
    {
        // SingleOrDefault also throws if two stored profiles share the id.
        var profile = _store.GetDataProfiles().SingleOrDefault(p => p.ProfileId == profileId)
            ?? throw new InvalidOperationException("The requested data profile does not exist.");
        if (profile.AvailabilityState != DataProfileAvailabilityState.Missing &&
            File.Exists(profile.DatabasePath))
        {
            throw new InvalidOperationException("Only a missing data profile can be reassigned.");
        }
        var fullPath = Path.GetFullPath(newDatabasePath);
        var state = EnsureActivationReady(fullPath);
        if (state != DataProfileAvailabilityState.Available)
        {
            throw new InvalidDataException("The replacement teaching database is not usable.");
        }
        var logicalId = ResolveLogicalDatabaseId(fullPath);
        // A profile with no recorded logical id accepts any usable replacement. Otherwise the ids
        // must match exactly. A hash-derived id depends on file size, creation time and file name,
        // so it matches only when all three are the same.
        if (!string.IsNullOrWhiteSpace(profile.LogicalDatabaseId) &&
            !string.Equals(profile.LogicalDatabaseId, logicalId, StringComparison.Ordinal))
        {
            throw new InvalidDataException("The replacement path refers to a different teaching database.");
        }
        // The profile id, display name, default flag, source kind and logical id are carried over
        // unchanged.
        var updated = profile with
        {
            DatabasePath = fullPath, AvailabilityState = state,
            LastOpenedUtc = DateTimeOffset.UtcNow,
            StorageScope = TeachingDatabaseLocationPolicy.InferScope(fullPath)
        };
        _store.SaveDataProfile(updated);
        return updated;
    }

    /// <summary>
    /// The store is written only when the inspected state differs, so repeated reads of an
    /// unchanged file cause no writes.
    /// </summary>
    private DataProfileDescriptor RefreshAvailability(DataProfileDescriptor profile)
    {
        var state = Inspect(profile.DatabasePath);
        if (state == profile.AvailabilityState)
        {
            return profile;
        }

        var updated = profile with { AvailabilityState = state };
        _store.SaveDataProfile(updated);
        return updated;
    }

    /// <summary>
    /// Maps the inspector's state to the profile availability of the same meaning, with
    /// MigrationRequired becoming NeedsMigration and unlisted states becoming Unavailable.
    /// </summary>
    internal static DataProfileAvailabilityState Inspect(string path)
    {
        var inspection = TeachingDatabaseInspector.Inspect(path);
        return inspection.State switch
        {
            TeachingDatabaseStartupState.Available => DataProfileAvailabilityState.Available,
            TeachingDatabaseStartupState.Missing => DataProfileAvailabilityState.Missing,
            TeachingDatabaseStartupState.Corrupt => DataProfileAvailabilityState.Corrupt,
            TeachingDatabaseStartupState.Locked => DataProfileAvailabilityState.Locked,
            TeachingDatabaseStartupState.AccessDenied => DataProfileAvailabilityState.AccessDenied,
            TeachingDatabaseStartupState.InvalidDatabase => DataProfileAvailabilityState.InvalidDatabase,
            TeachingDatabaseStartupState.SchemaTooNew => DataProfileAvailabilityState.SchemaTooNew,
            TeachingDatabaseStartupState.MigrationRequired => DataProfileAvailabilityState.NeedsMigration,
            TeachingDatabaseStartupState.MigrationFailed => DataProfileAvailabilityState.MigrationFailed,
            _ => DataProfileAvailabilityState.Unavailable,
        };
    }

    /// <summary>
    /// Returns only Available. Every other outcome throws: FileNotFoundException for a missing file
    /// and InvalidDataException for anything else.
    /// </summary>
    private DataProfileAvailabilityState EnsureActivationReady(string fullPath)
    {
        var inspection = TeachingDatabaseInspector.Inspect(fullPath);
        if (inspection.State == TeachingDatabaseStartupState.MigrationRequired)
        {
            if (_studentVault is null || _boundaryMigration is null)
            {
                throw new InvalidDataException("The selected teaching database requires Student Data Boundary migration.");
            }
            // A migration result of Completed or NotRequired is accepted. Any other result turns
            // its SafeMessage into the exception message.
            var recovered = _boundaryMigration.RecoverPending(fullPath, _studentVault);
            if (recovered.State is not (StudentDataBoundaryMigrationState.Completed or StudentDataBoundaryMigrationState.NotRequired))
            {
                throw new InvalidDataException(recovered.SafeMessage);
            }
            // The file is re-inspected so the Missing check below reflects the state after
            // migration.
            inspection = TeachingDatabaseInspector.Inspect(fullPath);
        }

        var state = Inspect(fullPath);
        if (state != DataProfileAvailabilityState.Available)
        {
            // For example, a Locked file throws InvalidDataException with the message "not ready
            // to use (Locked)".
            if (inspection.State == TeachingDatabaseStartupState.Missing)
            {
                throw new FileNotFoundException("The selected teaching database does not exist.", fullPath);
            }
            throw new InvalidDataException($"The selected teaching database is not ready to use ({state}).");
        }
        return state;
    }
    /// <summary>
    /// Prefers the id of the earliest-created user_profiles row. An open or query failure, no row,
    /// or a NULL or blank id falls through to a SHA-256 hash of "length|creation ticks|file name",
    /// written as "taa-db-" followed by 64 lower-case hex digits.
    /// </summary>
    private static string ResolveLogicalDatabaseId(string path)
    {
        try
        {
            using var connection = TeachingDatabaseConnectionPolicy.Create(
                path, mode: Microsoft.Data.Sqlite.SqliteOpenMode.ReadOnly, pooling: false);
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT id FROM user_profiles ORDER BY created_at LIMIT 1;";
            // Convert.ToString turns a null or DBNull result into an empty string, which is then
            // rejected by the blank check.
            var value = Convert.ToString(command.ExecuteScalar());
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value;
            }
        }
        catch
        {
            // Identity extraction is best-effort for ready databases.
        }

        var file = new FileInfo(path);
        var raw = $"{file.Length}|{file.CreationTimeUtc.Ticks}|{Path.GetFileName(path)}";
        return "taa-db-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw))).ToLowerInvariant();
    }
}
