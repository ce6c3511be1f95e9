using System.ComponentModel;
using System.Diagnostics;

namespace NorraVio.WinUI.Services;

/// <summary>
/// Opens a file with the app the system associates with it. Failures come back as a reason
/// text for the user instead of an exception.
/// </summary>
public static class FileOpenService
{
    public static bool TryOpenWithDefaultApp(string? filePath, out string failureReason, string? displayName = null)
    {
        var name = string.IsNullOrWhiteSpace(displayName) ? Path.GetFileName(filePath ?? string.Empty) : displayName;
        if (string.IsNullOrWhiteSpace(filePath))
        {
            failureReason = "No file path is available for this item.";
            return false;
        }

        if (!File.Exists(filePath))
        {
            failureReason = $"{name} was not found at {filePath}. It may have been moved or deleted.";
            return false;
        }

        try
        {
            using var process = Process.Start(new ProcessStartInfo(filePath) { UseShellExecute = true });
            failureReason = string.Empty;
            return true;
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or Win32Exception)
        {
            failureReason = $"No app could open {name}: {ex.Message}";
            return false;
        }
    }
}
