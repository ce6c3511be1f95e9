/*
 * Appends a line with a UTC ISO 8601 timestamp and the stage name to startup.log in the logs
 * directory, creating the directory first and ignoring any failure.
 */
using System;
using System.IO;
using NorraVio.WinUI.Services;

namespace NorraVio.WinUI;

internal static class StartupDiagnostics
{
    internal static void Write(string stage)
    {
        try
        {
            var path = Path.Combine(ApplicationDataPaths.LogsDirectory, "startup.log");
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.AppendAllText(path, $"{DateTimeOffset.UtcNow:O} {stage}{Environment.NewLine}");
        }
        catch
        {
            // Startup tracing must not change application behavior.
        }
    }
}
