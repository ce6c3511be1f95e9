/*
 * Static formatting helpers that turn storage values into short strings for the Settings page:
 * shortened paths, byte counts in binary units, and labels for backup states and types. None of
 * them keeps state.
 */
using System.Globalization;
using NorraVio.WinUI.Models.Startup;

namespace NorraVio.WinUI.ViewModels;

/// <summary>
/// Display texts for storage locations and database backups on the Settings page.
/// </summary>
public static class StorageUxText
{
    /// <summary>
    /// Keeps the start and the end of a long path (drive and file name) and puts an ellipsis in the
    /// middle, so the result is at most maxLength characters.
    /// </summary>
    public static string EllipsizePath(string? path, int maxLength)
    {
        // Null becomes empty, and a path that already fits comes back unchanged. A maxLength below
        // 5 also returns the whole path, even when it is longer than the limit.
        if (string.IsNullOrEmpty(path) || path.Length <= maxLength || maxLength < 5)
        {
            return path ?? string.Empty;
        }

        // The ellipsis takes one character and the head gets the extra one: maxLength 10 gives a
        // tail of 4 and a head of 5, so 5 + 1 + 4 = 10.
        var tailLength = (maxLength - 1) / 2;
        var headLength = maxLength - 1 - tailLength;
        return string.Concat(path.AsSpan(0, headLength), "…", path.AsSpan(path.Length - tailLength));
    }

    public static string FileSize(long bytes)
    {
        // Steps of 1024 with at most one decimal, in the current culture: 1,572,864 bytes gives
        // "1.5 MiB", and 1023 gives "1023 bytes".
        if (bytes >= 1024L * 1024L * 1024L)
        {
            return (bytes / 1024d / 1024d / 1024d).ToString("0.#", CultureInfo.CurrentCulture) + " GiB";
        }

        if (bytes >= 1024L * 1024L)
        {
            return (bytes / 1024d / 1024d).ToString("0.#", CultureInfo.CurrentCulture) + " MiB";
        }

        return bytes >= 1024L
            ? (bytes / 1024d).ToString("0.#", CultureInfo.CurrentCulture) + " KiB"
            : bytes.ToString(CultureInfo.CurrentCulture) + " bytes";
    }

    public static string BackupStatus(TeachingDatabaseBackupBoundaryState state) => state switch
    {
        TeachingDatabaseBackupBoundaryState.BoundaryCurrent => "Current",
        TeachingDatabaseBackupBoundaryState.LegacyRequiresMigration => "Older format",
        TeachingDatabaseBackupBoundaryState.Invalid => "Invalid",
        _ => "Unknown"
    };

    /// <summary>
    /// An unlisted type falls back to the enum member's name instead of a generic label.
    /// </summary>
    public static string BackupType(TeachingDatabaseBackupType type) => type switch
    {
        TeachingDatabaseBackupType.Daily => "Daily",
        TeachingDatabaseBackupType.Weekly => "Weekly",
        TeachingDatabaseBackupType.PreMigration => "Before update",
        TeachingDatabaseBackupType.SchoolYearArchive => "School year archive",
        TeachingDatabaseBackupType.Manual => "Manual",
        TeachingDatabaseBackupType.PreRelocation => "Before move",
        _ => type.ToString()
    };

    public static string DeletionTitle(TeachingDatabaseBackupType type)
        => type == TeachingDatabaseBackupType.SchoolYearArchive ? "Delete school year archive?" : "Delete backup?";
}
