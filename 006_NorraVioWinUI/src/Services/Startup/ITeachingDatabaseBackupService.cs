/*
 * Declares backups of a data profile, either automatic or of a chosen type, with an optional
 * timestamp. It also covers finding the latest validated backup for a logical database id, which
 * may be null, and restoring into a target profile.
 */
using NorraVio.WinUI.Models.Startup;

namespace NorraVio.WinUI.Services.Startup;

public interface ITeachingDatabaseBackupService
{
    TeachingDatabaseBackupDescriptor CreateAutomaticBackup(
        DataProfileDescriptor profile,
        DateTimeOffset? now = null);

    TeachingDatabaseBackupDescriptor CreateBackup(
        DataProfileDescriptor profile,
        TeachingDatabaseBackupType type,
        DateTimeOffset? now = null);

    TeachingDatabaseBackupDescriptor? GetLatestValidatedBackup(string logicalDatabaseId);

    void Restore(
        TeachingDatabaseBackupDescriptor backup,
        DataProfileDescriptor targetProfile);
}
