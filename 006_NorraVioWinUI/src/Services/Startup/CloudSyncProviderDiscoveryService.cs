/*
 * Finds local folders of cloud sync clients that could take backup copies. Discover first checks
 * three OneDrive environment variables, then scans the immediate subfolders of the user profile
 * for names that start with known provider prefixes. Only paths that exist as directories are
 * kept. Results are deduplicated by provider type and full path, ignoring case, so a folder found
 * both ways is listed once and keeps the label from the earlier find.
 */
using System.IO;
using NorraVio.WinUI.Models.Startup;
namespace NorraVio.WinUI.Services.Startup;
public sealed record CloudSyncProviderRoot(CloudBackupProviderType ProviderType, string DisplayName, string Path);
public sealed class CloudSyncProviderDiscoveryService : ICloudSyncProviderDiscoveryService
{
    private readonly string _userProfile;
    private readonly IReadOnlyDictionary<string, string?> _environment;
    /// <summary>
    /// When either argument is null, the real profile folder and the three variables are read here,
    /// once, so later changes to the process environment are not seen by Discover.
    /// </summary>
    public CloudSyncProviderDiscoveryService(string? userProfile = null, IReadOnlyDictionary<string, string?>? environment = null)
    {
        _userProfile = userProfile ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        _environment = environment ?? new Dictionary<string, string?> { ["OneDrive"]=Environment.GetEnvironmentVariable("OneDrive"),
            ["OneDriveCommercial"]=Environment.GetEnvironmentVariable("OneDriveCommercial"), ["OneDriveConsumer"]=Environment.GetEnvironmentVariable("OneDriveConsumer") };
    }
    public IReadOnlyList<CloudSyncProviderRoot> Discover()
    {
        var results = new List<CloudSyncProviderRoot>();
        // These entries must come before the profile scan so that DistinctBy keeps their labels;
        // only OneDriveCommercial gets the organization label.
        foreach (var name in new[] { "OneDrive", "OneDriveConsumer", "OneDriveCommercial" })
            AddIfDirectory(results, CloudBackupProviderType.OneDrive, name == "OneDriveCommercial" ? "OneDrive – organization" : "OneDrive", Get(name));
        foreach (var directory in SafeDirectories(_userProfile))
        {
            var name = Path.GetFileName(directory);
            // Prefix matching ignores case, so a folder such as "onedrive - Work" is picked up
            // with its own folder name as the label.
            if (name.StartsWith("OneDrive", StringComparison.OrdinalIgnoreCase)) AddIfDirectory(results, CloudBackupProviderType.OneDrive, name, directory);
            if (name.StartsWith("Dropbox", StringComparison.OrdinalIgnoreCase)) AddIfDirectory(results, CloudBackupProviderType.Dropbox, name, directory);
            if (name.StartsWith("Nextcloud", StringComparison.OrdinalIgnoreCase)) AddIfDirectory(results, CloudBackupProviderType.Nextcloud, name, directory);
            if (name.StartsWith("Google Drive", StringComparison.OrdinalIgnoreCase)) AddIfDirectory(results, CloudBackupProviderType.GoogleDrive, name, directory);
        }
        // The key joins the enum name and the path, e.g. "OneDrive|C:\Users\a\OneDrive"; the same
        // path under two provider types stays as two entries.
        return results.DistinctBy(item => item.ProviderType + "|" + item.Path, StringComparer.OrdinalIgnoreCase).ToArray();
    }
    private string? Get(string key) => _environment.TryGetValue(key, out var value) ? value : null;
    private static IEnumerable<string> SafeDirectories(string root)
    {
        // ToArray runs the enumeration inside the try, so access errors are caught here and give
        // an empty list instead of surfacing in the caller's foreach.
        try { return Directory.Exists(root) ? Directory.EnumerateDirectories(root).ToArray() : []; }
        catch (IOException) { return []; }
        catch (UnauthorizedAccessException) { return []; }
    }
    private static void AddIfDirectory(List<CloudSyncProviderRoot> results, CloudBackupProviderType type, string name, string? path)
    {
        // GetFullPath normalizes each path, so an entry from a variable and one from the scan
        // produce the same dedup key.
        if (!string.IsNullOrWhiteSpace(path) && Directory.Exists(path))
            results.Add(new CloudSyncProviderRoot(type, name, Path.GetFullPath(path)));
    }
}
public sealed record CloudBackupOperationResult(bool LocalBackupSucceeded, bool CloudCopySucceeded, string SafeMessage,
    TeachingDatabaseBackupDescriptor? Backup = null);
