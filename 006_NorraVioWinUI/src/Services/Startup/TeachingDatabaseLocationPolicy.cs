/*
 * Works out where the teaching database file lives for the personal, all-users and custom scopes,
 * and maps a given path back to one of those scopes. Paths are compared only after Normalize has
 * made them full paths without trailing separators, and the comparison ignores case.
 * IsForbiddenLocation rejects network shares, anything inside the application's base directory,
 * and paths containing certain folder names. The shared-machine directory can be opened up to the
 * built-in Users group, and any directory can be checked for real write access.
 */
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using NorraVio.WinUI.Models.Startup;

namespace NorraVio.WinUI.Services.Startup;

public static class TeachingDatabaseLocationPolicy
{
    /// <summary>
    /// Every scope uses this same file name, so only the directory differs between scopes.
    /// </summary>
    public const string DatabaseFileName = "solderenassistant.db";

    public static string GetPersonalDirectory() => ApplicationDataPaths.TeachingDataDirectory;

    public static string GetPersonalDatabasePath() => Path.Combine(GetPersonalDirectory(), DatabaseFileName);

    /// <summary>
    /// Sits under the machine-wide application data folder, so all accounts on the computer resolve
    /// to the same path.
    /// </summary>
    public static string GetSharedMachineDirectory() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "NorraVio",
        "TeachingData");

    public static string GetSharedMachineDatabasePath() => Path.Combine(GetSharedMachineDirectory(), DatabaseFileName);

    /// <summary>
    /// Any path that matches neither fixed location is reported as Custom, including a copy of the
    /// file in another folder.
    /// </summary>
    public static TeachingDatabaseStorageScope InferScope(string databasePath)
    {
        var normalized = Normalize(databasePath);
        if (string.Equals(normalized, Normalize(GetPersonalDatabasePath()), StringComparison.OrdinalIgnoreCase))
            return TeachingDatabaseStorageScope.Personal;
        if (string.Equals(normalized, Normalize(GetSharedMachineDatabasePath()), StringComparison.OrdinalIgnoreCase))
            return TeachingDatabaseStorageScope.SharedMachine;
        return TeachingDatabaseStorageScope.Custom;
    }

    /// <summary>
    /// GetFullPath resolves relative segments against the current directory. Trimming trailing
    /// separators lets "C:\data\" and "C:\data" compare equal.
    /// </summary>
    public static string Normalize(string path) => Path.GetFullPath(path)
        .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

    /// <summary>
    /// Only Custom needs customDirectory, and a null value there throws. A relative directory is
    /// made absolute against the current working directory.
    /// </summary>
    public static string GetDatabasePath(TeachingDatabaseStorageScope scope, string? customDirectory = null)
    {
        return scope switch
        {
            TeachingDatabaseStorageScope.Personal => GetPersonalDatabasePath(),
            TeachingDatabaseStorageScope.SharedMachine => GetSharedMachineDatabasePath(),
            TeachingDatabaseStorageScope.Custom => Path.Combine(Path.GetFullPath(customDirectory ?? throw new ArgumentNullException(nameof(customDirectory))), DatabaseFileName),
            _ => throw new ArgumentOutOfRangeException(nameof(scope)),
        };
    }

    /// <summary>
    /// Unknown enum values fall back to the custom label instead of throwing, which differs from
    /// GetDatabasePath.
    /// </summary>
    public static string GetFriendlyScope(TeachingDatabaseStorageScope scope) => scope switch
    {
        TeachingDatabaseStorageScope.Personal => "Only me",
        TeachingDatabaseStorageScope.SharedMachine => "All users on this computer",
        TeachingDatabaseStorageScope.Custom => "Custom location",
        _ => "Custom location",
    };

    public static bool IsForbiddenLocation(string databasePath, string? applicationBaseDirectory = null)
    {
        var normalized = Normalize(databasePath);
        // The ordinal check on the normalized path catches UNC network paths such as
        // "\\server\share\x.db".
        if (normalized.StartsWith(@"\\", StringComparison.Ordinal)) return true;
        var app = Normalize(applicationBaseDirectory ?? AppContext.BaseDirectory);
        // Appending the separator keeps sibling folders from matching: with app "C:\App", the path
        // "C:\App2\x.db" passes but "C:\App\data\x.db" is rejected.
        if (normalized.StartsWith(app + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            return true;
        // These are substring matches anywhere in the full path, so a folder named
        // "MyStudentVault" is also rejected.
        return normalized.Contains("studentvault", StringComparison.OrdinalIgnoreCase) ||
               normalized.Contains("student_data", StringComparison.OrdinalIgnoreCase) ||
               normalized.Contains(".taivault", StringComparison.OrdinalIgnoreCase);
    }

    public static void EnsureSharedMachineAccess(string directory)
    {
        // The directory must exist before its ACL can be read.
        Directory.CreateDirectory(directory);
        try
        {
            var info = new DirectoryInfo(directory);
            var security = info.GetAccessControl();
            // The group is resolved by its well-known SID, so this works whatever the group's name
            // is on the machine.
            var users = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
            // The inheritance flags make the rule apply to subfolders and files created later, not
            // just to the directory itself.
            security.AddAccessRule(new FileSystemAccessRule(
                users,
                FileSystemRights.ListDirectory | FileSystemRights.ReadAndExecute | FileSystemRights.CreateFiles | FileSystemRights.AppendData | FileSystemRights.WriteExtendedAttributes | FileSystemRights.WriteAttributes | FileSystemRights.DeleteSubdirectoriesAndFiles,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None,
                AccessControlType.Allow));
            // AddAccessRule merges the new rule into the ACL that was read, so existing entries
            // are kept.
            info.SetAccessControl(security);
        }
        // Platforms without NTFS ACLs keep their default directory permissions.
        catch (PlatformNotSupportedException) { }
        catch (UnauthorizedAccessException) { throw new UnauthorizedAccessException("Shared-machine storage permissions could not be configured."); }
    }

    // Probe actual writability with a temporary file that is removed again.
    public static void EnsureWritableDirectory(string directory)
    {
        Directory.CreateDirectory(directory);
        // A random suffix avoids clashing with leftover or concurrent probes, because CreateNew
        // fails if the file already exists.
        var probe = Path.Combine(directory, ".tai-write-test-" + Guid.NewGuid().ToString("N"));
        try
        {
            // The empty using block opens and closes the handle immediately, which proves that a
            // file can be created here.
            using (new FileStream(probe, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { }
            File.Delete(probe);
        }
        catch
        {
            // The file is deleted only if it was created, and the bare throw rethrows the original
            // exception.
            if (File.Exists(probe)) File.Delete(probe);
            throw;
        }
    }
}
