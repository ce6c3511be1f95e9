/*
 * Cloud backup contract: read and save settings, back up a data profile now, copy an existing
 * backup, list or delete inventory, and retry pending copies.
 */
using System.Security.Cryptography;
using NorraVio.WinUI.Models.Startup;

namespace NorraVio.WinUI.Services.Startup;

public interface ICloudBackupService
{
    BackupSettingsProjection GetSettings();
    void SaveSettings(BackupSettingsProjection settings, bool copyExistingInventory = true);
    CloudBackupOperationResult BackUpNow(DataProfileDescriptor profile);
    CloudBackupOperationResult CopyBackup(TeachingDatabaseBackupDescriptor backup);
    IReadOnlyList<TeachingDatabaseBackupDescriptor> GetInventory(string? logicalDatabaseId);
    void DeleteBackup(TeachingDatabaseBackupDescriptor backup);
    void RetryPendingCopies();
}
