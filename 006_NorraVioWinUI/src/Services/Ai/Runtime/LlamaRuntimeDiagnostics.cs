using System.Text.Json;

namespace NorraVio.WinUI.Services.Ai.Runtime;

/// <summary>
/// Appends one JSON line per runtime event to Logs\llama-runtime-diagnostics.log. Writing never
/// throws: diagnostics must not break the request they describe.
/// </summary>
public static class LlamaRuntimeDiagnostics
{
    private static readonly object Gate = new();

    public static string LogPath => Path.Combine(ApplicationDataPaths.LogsDirectory, "llama-runtime-diagnostics.log");

    public static void Write(string stage, object? payload)
    {
        try
        {
            var line = JsonSerializer.Serialize(new { timestampUtc = DateTimeOffset.UtcNow, stage, payload });
            lock (Gate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!);
                File.AppendAllText(LogPath, line + Environment.NewLine);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException or InvalidOperationException)
        {
        }
    }

    /// <summary>
    /// Type and message of the exception and each inner exception, outermost first; empty for
    /// null.
    /// </summary>
    public static IReadOnlyList<string> ExceptionChain(Exception? exception)
    {
        var chain = new List<string>();
        for (var current = exception; current is not null && chain.Count < 10; current = current.InnerException)
        {
            chain.Add((current.GetType().FullName ?? current.GetType().Name) + ": " + current.Message);
        }

        return chain;
    }
}
