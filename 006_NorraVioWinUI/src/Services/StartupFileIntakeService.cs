/*
 * Collects file paths given on the command line at startup and later hands them to the context
 * manager's workspace in one batch. CaptureStartupArgs fills a queue with full paths to existing
 * files. IntakePendingFilesAsync forwards a copy of that queue and clears it, so each captured
 * path is delivered only once.
 */
using NorraVio.WinUI.ViewModels;

namespace NorraVio.WinUI.Services;

public sealed class StartupFileIntakeService
{
    private readonly ContextManagerViewModel _contextManagerViewModel;
    private readonly List<string> _pendingFilePaths = new();

    public StartupFileIntakeService(ContextManagerViewModel contextManagerViewModel)
    {
        _contextManagerViewModel = contextManagerViewModel;
    }

    /// <summary>
    /// The first element is skipped, and kept paths are deduplicated case-insensitively against
    /// those already queued.
    /// </summary>
    public void CaptureStartupArgs(string[] args)
    {
        if (args.Length <= 1)
        {
            return;
        }
        foreach (var arg in args.Skip(1))
        {
            var filePath = TryNormalizeExistingFilePath(arg);
            if (filePath is not null && !ContainsPendingPath(filePath))
            {
                _pendingFilePaths.Add(filePath);
            }
        }
    }

    public IReadOnlyList<string> GetPendingFilePaths() => _pendingFilePaths.ToList();

    /// <summary>
    /// Runs synchronously; the returned task is always already completed.
    /// </summary>
    public Task IntakePendingFilesAsync()
    {
        if (_pendingFilePaths.Count == 0)
        {
            return Task.CompletedTask;
        }
        var filePaths = _pendingFilePaths.ToList();
        _pendingFilePaths.Clear();
        _contextManagerViewModel.AddExternalFilesToWorkspace(filePaths);
        return Task.CompletedTask;
    }

    private bool ContainsPendingPath(string filePath) =>
        _pendingFilePaths.Any(pending => string.Equals(pending, filePath, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Relative args resolve against the current directory. Blank, malformed or overlong paths and
    /// missing files give null instead of throwing.
    /// </summary>
    private static string? TryNormalizeExistingFilePath(string arg)
    {
        if (string.IsNullOrWhiteSpace(arg))
        {
            return null;
        }
        try
        {
            var fullPath = Path.GetFullPath(arg.Trim());
            return File.Exists(fullPath) ? fullPath : null;
        }
        catch (ArgumentException)
        {
            return null;
        }
        catch (NotSupportedException)
        {
            return null;
        }
        catch (PathTooLongException)
        {
            return null;
        }
    }
}
