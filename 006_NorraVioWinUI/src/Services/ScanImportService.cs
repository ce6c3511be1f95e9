/*
 * Offers two ways to bring in a scan: launching the Windows scanner tool, or picking a file that
 * is copied into an app cache folder under a timestamped name. PickAndCacheScanFileAsync drives
 * the picker, extension check, copy and result in that order. A null result means nothing was
 * picked: there was no window, the user cancelled, or the picker failed. A result with an
 * ErrorMessage means the file was rejected or could not be copied; a CachedPath means it
 * succeeded.
 */
using System.Diagnostics;
using Microsoft.UI.Xaml;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace NorraVio.WinUI.Services;

public sealed class ScanImportService
{
    /// <summary>
    /// This one list serves both as the picker filter and as the extension check. Entries are
    /// lowercase with a leading dot to match Path.GetExtension output.
    /// </summary>
    private static readonly string[] SupportedScanFileTypes = [".png", ".jpg", ".jpeg", ".webp", ".pdf"];

    public string ScanCacheDirectory { get; } = Path.Combine(
        ApplicationDataPaths.CacheDirectory,
        "Scans");

    /// <summary>
    /// The launch runs synchronously and is wrapped in a completed task. It returns true only when
    /// Process.Start yields a process object. Disposing it through using releases the handle, not
    /// the launched program. The listed launch errors become false.
    /// </summary>
    public Task<bool> TryLaunchScannerAppAsync()
    {
        try
        {
            using var process = Process.Start(new ProcessStartInfo
            {
                FileName = "wiaacmgr.exe",
                UseShellExecute = true,
            });
            return Task.FromResult(process is not null);
        }
        catch (Exception ex) when (
            ex is InvalidOperationException
            or System.ComponentModel.Win32Exception
            or FileNotFoundException)
        {
            return Task.FromResult(false);
        }
    }

    public async Task<ScanImportCacheResult?> PickAndCacheScanFileAsync()
    {
        var selectedPath = await PickScanFilePathAsync();
        if (string.IsNullOrWhiteSpace(selectedPath))
        {
            return null;
        }

        // The extension is lowercased, so "Page.JPG" gives ".jpg". A file with no extension gives
        // the empty string, which fails the support check.
        var extension = GetSafeExtension(selectedPath);
        if (!IsSupportedScanFileExtension(extension))
        {
            return new ScanImportCacheResult(
                selectedPath,
                null,
                string.Empty,
                extension,
                "This scan file type is not supported. Choose a PNG, JPG, WebP, or PDF file.");
        }

        try
        {
            // CreateDirectory does nothing when the folder exists. Its failures fall into the same
            // catch as copy failures.
            Directory.CreateDirectory(ScanCacheDirectory);
            var cachedPath = CreateUniqueCachePath(extension);

            // FileShare.ReadWrite lets the source open even while another process holds it for
            // writing. Both streams are closed before the result is built.
            await using (var source = File.Open(selectedPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            await using (var destination = File.Create(cachedPath))
            {
                await source.CopyToAsync(destination);
            }

            // The name has minute precision, so two imports in the same minute share a display
            // name while their cache paths still differ.
            var displayName = $"Scan {DateTime.Now:dd.MM.yyyy HH:mm}";
            return new ScanImportCacheResult(selectedPath, cachedPath, displayName, extension, null);
        }
        catch (Exception ex) when (
            ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return new ScanImportCacheResult(
                selectedPath,
                null,
                string.Empty,
                extension,
                "The scanned file could not be copied into the local scan cache.");
        }
    }

    private async Task<string?> PickScanFilePathAsync()
    {
        // Without a window there is no owner handle for the picker, so this is treated like a
        // cancelled pick.
        if (App.CurrentWindow is null)
        {
            return null;
        }

        var picker = new FileOpenPicker
        {
            SuggestedStartLocation = PickerLocationId.PicturesLibrary,
            ViewMode = PickerViewMode.List,
        };

        foreach (var fileType in SupportedScanFileTypes)
        {
            picker.FileTypeFilter.Add(fileType);
        }

        try
        {
            var window = App.CurrentWindow;
            var windowHandle = WindowNative.GetWindowHandle(window);
            // A desktop WinUI picker must be bound to an owner window handle before it is shown.
            InitializeWithWindow.Initialize(picker, windowHandle);

            var file = await picker.PickSingleFileAsync();
            return string.IsNullOrWhiteSpace(file?.Path) ? null : file.Path;
        }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Names follow scan_&lt;yyyyMMdd_HHmmss&gt;_NNN plus the lowercase extension, counting 001 to
    /// 999 until no file exists. After that, a 32-hex-digit GUID replaces the counter.
    /// </summary>
    private string CreateUniqueCachePath(string extension)
    {
        var timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss", System.Globalization.CultureInfo.InvariantCulture);
        for (var index = 1; index < 1000; index++)
        {
            var safeFileName = $"scan_{timestamp}_{index:000}{extension.ToLowerInvariant()}";
            var candidatePath = Path.Combine(ScanCacheDirectory, safeFileName);
            if (!File.Exists(candidatePath))
            {
                return candidatePath;
            }
        }

        return Path.Combine(
            ScanCacheDirectory,
            $"scan_{timestamp}_{Guid.NewGuid():N}{extension.ToLowerInvariant()}");
    }

    private static bool IsSupportedScanFileExtension(string extension)
        => Array.Exists(SupportedScanFileTypes, supported => string.Equals(supported, extension, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// If GetExtension throws ArgumentException, the empty string is returned, which then fails the
    /// supported-type check.
    /// </summary>
    private static string GetSafeExtension(string filePath)
    {
        try
        {
            return Path.GetExtension(filePath).ToLowerInvariant();
        }
        catch (ArgumentException)
        {
            return string.Empty;
        }
    }
}

public sealed record ScanImportCacheResult(
    string SelectedPath,
    string? CachedPath,
    string DisplayName,
    string Extension,
    string? ErrorMessage);
