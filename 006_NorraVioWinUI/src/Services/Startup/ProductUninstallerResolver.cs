/*
 * Locates the installed uninstaller and drives the actions offered when the beta expires. The
 * resolver reads one fixed uninstall entry from the current-user hive, then the machine hive. It
 * returns the uninstaller path only when the entry's name, install folder, app subfolder,
 * executable name, files on disk and an ownership marker all agree. Any mismatch moves on to the
 * next hive, while any exception ends the whole search with null. BetaExpiryActions launches that
 * uninstaller or falls back to the Installed apps settings page, and it calls the close callback
 * only after a launch succeeds.
 */
using Microsoft.Win32;
using NorraVio.WinUI.Models.Startup;
namespace NorraVio.WinUI.Services.Startup;
public sealed class ProductUninstallerResolver : IProductUninstallerResolver
{
    private const string UninstallRegistryKey =
        @"Software\Microsoft\Windows\CurrentVersion\Uninstall\{76A5F3CA-0B31-4AB7-9252-C87A1DE2A109}_is1";
    public string? ResolveInstalledUninstaller()
    {
        try
        {
            // Per-user entries are checked first, and the 64-bit view is forced so the same key is
            // read whatever the process bitness.
            foreach (var hive in new[] { RegistryHive.CurrentUser, RegistryHive.LocalMachine })
            {
                using var baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
                using var key = baseKey.OpenSubKey(UninstallRegistryKey, writable: false);
                if (key?.GetValue("DisplayName") is not string displayName ||
                    !displayName.Equals("NorraVio Public Beta", StringComparison.Ordinal))
                    continue;
                var installLocation = key.GetValue("InstallLocation") as string;
                var payloadLocation = key.GetValue("AppPayloadLocation") as string;
                var uninstallCommand = key.GetValue("UninstallString") as string;
                if (string.IsNullOrWhiteSpace(installLocation) ||
                    string.IsNullOrWhiteSpace(payloadLocation) ||
                    string.IsNullOrWhiteSpace(uninstallCommand))
                    continue;
                // Trailing separators are trimmed so that later comparisons against Path.Combine
                // and GetDirectoryName results match; e.g. "C:\Apps\X\" becomes "C:\Apps\X".
                var installRoot = Path.GetFullPath(
                    installLocation.Trim().TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                // Only rooted local folders are accepted, so network (UNC) install roots are
                // skipped.
                if (!Path.IsPathRooted(installRoot) || new Uri(installRoot).IsUnc)
                    continue;
                var appRoot = Path.GetFullPath(
                    payloadLocation.Trim().TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                // The payload must sit exactly in the "app" subfolder of the install root.
                if (!appRoot.Equals(Path.Combine(installRoot, "app"), StringComparison.OrdinalIgnoreCase))
                    continue;
                var uninstaller = Path.GetFullPath(ExtractExecutablePath(uninstallCommand));
                if (!Path.GetFileName(uninstaller).Equals("unins000.exe", StringComparison.OrdinalIgnoreCase))
                    continue;
                // The uninstaller must sit directly in the install root, not in a subfolder or
                // elsewhere.
                if (!Path.GetDirectoryName(uninstaller)!.Equals(installRoot, StringComparison.OrdinalIgnoreCase))
                    continue;
                if (!File.Exists(uninstaller) ||
                    !File.Exists(Path.Combine(appRoot, "NorraVio.exe")))
                    continue;
                const string payloadIdentity = "NorraVio-PublicBeta-Payload-v1";
                var markerPath = Path.Combine(appRoot, "payload-owner.txt");
                // The marker's trimmed contents must equal the fixed identity exactly, case
                // included.
                if (!File.Exists(markerPath) ||
                    !File.ReadAllText(markerPath).Trim().Equals(payloadIdentity, StringComparison.Ordinal))
                    continue;
                return uninstaller;
            }
            return null;
        }
        catch { return null; }
    }
    private static string ExtractExecutablePath(string command)
    {
        var trimmed = command.Trim();
        if (trimmed.StartsWith('"'))
        {
            var end = trimmed.IndexOf('"', 1);
            return end > 1 ? trimmed[1..end] : string.Empty;
        }
        var exeEnd = trimmed.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
        return exeEnd < 0 ? string.Empty : trimmed[..(exeEnd + 4)].Trim();
    }
}
/// <summary>
/// The caller supplies launch, which reports whether the target opened, plus close and an optional
/// log. Failures are logged by action name and exception type only, never rethrown.
/// </summary>
public sealed class BetaExpiryActions
{
    public const string Website = "https://www.product-site.example/";
    public const string InstalledApps = "ms-settings:appsfeatures";
    private readonly IProductUninstallerResolver _uninstaller;
    private readonly Func<string, Task<bool>> _launch;
    private readonly Action _close;
    private readonly Action<string>? _log;
    public BetaExpiryActions(IProductUninstallerResolver uninstaller, Func<string, Task<bool>> launch,
        Action close, Action<string>? log = null)
    {
        _uninstaller = uninstaller;
        _launch = launch;
        _close = close;
        _log = log;
    }
    public Task<bool> VisitWebsiteAsync() => LaunchAsync(Website, "website");
    /// <summary>
    /// Tries the resolved uninstaller first. If none is found, resolution throws, or the launch
    /// fails, it opens the Installed apps page instead. It returns whether anything opened and
    /// closes only in that case.
    /// </summary>
    public async Task<bool> UninstallAsync()
    {
        try
        {
            var uninstaller = _uninstaller.ResolveInstalledUninstaller();
            if (!string.IsNullOrWhiteSpace(uninstaller) && await LaunchAsync(uninstaller, "uninstall"))
            {
                _close();
                return true;
            }
        }
        catch (Exception exception) { _log?.Invoke($"uninstall-resolve-failed error={exception.GetType().Name}"); }
        var opened = await LaunchAsync(InstalledApps, "uninstall-fallback");
        if (opened) _close();
        return opened;
    }
    public void Close() => _close();
    private async Task<bool> LaunchAsync(string target, string action)
    {
        // A false result and a thrown exception both log and return false, so callers get a single
        // failure signal.
        try { if (await _launch(target)) return true; _log?.Invoke($"{action}-launch-failed"); }
        catch (Exception exception) { _log?.Invoke($"{action}-launch-failed error={exception.GetType().Name}"); }
        return false;
    }
}
