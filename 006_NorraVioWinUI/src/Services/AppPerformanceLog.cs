namespace NorraVio.WinUI.Services;

/// <summary>
/// Appends one line per diagnostics event to Logs\performance.log: time, event name, the number
/// of queries the action took and its detail text on the same line.
/// </summary>
public static class AppPerformanceLog
{
    private static readonly object WriteLock = new();

    public static void Record(string eventName, string detail, int queryCount)
    {
        var line = $"{DateTimeOffset.UtcNow:O} event={eventName} queries={queryCount} {detail.ReplaceLineEndings(" ")}".TrimEnd() + Environment.NewLine;
        lock (WriteLock)
        {
            Directory.CreateDirectory(ApplicationDataPaths.LogsDirectory);
            File.AppendAllText(Path.Combine(ApplicationDataPaths.LogsDirectory, "performance.log"), line);
        }
    }
}
