using NorraVio.WinUI.Models;
using Windows.Storage.Pickers;

namespace NorraVio.WinUI.Services;

/// <summary>
/// Brings local files into the Context Manager: the picker owned by the app window, and the
/// metadata-only context items for picked, dropped or passed files. Items start queued; their
/// text is extracted later by the context processing pipeline.
/// </summary>
public sealed class FileIntakeService
{
    private static readonly string[] PickerFileTypes =
    [
        ".txt", ".md", ".csv", ".docx", ".odt", ".rtf", ".pdf",
        ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".webp",
        ".wav", ".mp3", ".m4a", ".flac", ".ogg", ".webm", ".mp4"
    ];

    public async Task<IReadOnlyList<string>> PickFilePathsAsync()
    {
        var owner = App.CurrentWindow;
        if (owner is null)
        {
            return Array.Empty<string>();
        }

        var picker = new FileOpenPicker { SuggestedStartLocation = PickerLocationId.DocumentsLibrary };
        foreach (var fileType in PickerFileTypes)
        {
            picker.FileTypeFilter.Add(fileType);
        }

        WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(owner));
        var files = await picker.PickMultipleFilesAsync();
        return files is null ? Array.Empty<string>() : files.Select(file => file.Path).Where(path => !string.IsNullOrWhiteSpace(path)).ToList();
    }

    public async Task<IReadOnlyList<ContextItem>> PickFilesForContextAsync(ContextAddTarget target)
        => await ImportPathsAsync(await PickFilePathsAsync(), target);

    /// <summary>Blank and missing paths are skipped, and each file is taken once.</summary>
    public Task<IReadOnlyList<ContextItem>> ImportPathsAsync(IReadOnlyList<string> paths, ContextAddTarget target)
    {
        IReadOnlyList<ContextItem> items = paths
            .Where(path => !string.IsNullOrWhiteSpace(path) && File.Exists(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(path => CreateContextItemFromFile(path, target))
            .ToList();
        return Task.FromResult(items);
    }

    public ContextItem CreateContextItemFromFile(string filePath, ContextAddTarget target)
    {
        ArgumentNullException.ThrowIfNull(target);
        var item = CreateWorkspaceContextItemMetadata(filePath);
        item.ScopeKind = target.ScopeKind;
        item.RubricKey = string.IsNullOrWhiteSpace(target.RubricKey) ? item.RubricKey : target.RubricKey;
        item.DescriptionLine2 = target.DisplayName;
        return item;
    }

    public ContextItem CreateWorkspaceContextItemFromFile(string filePath) => CreateWorkspaceContextItemMetadata(filePath);

    public static ContextItem CreateWorkspaceContextItemMetadata(string filePath)
    {
        var now = DateTime.UtcNow;
        var fullPath = Path.GetFullPath(filePath);
        var info = new FileInfo(fullPath);
        return new ContextItem
        {
            Id = Guid.NewGuid().ToString("N"),
            DisplayName = GetDisplayName(fullPath),
            ScopeKind = ContextScopeKind.Workspace,
            RubricKey = "general",
            SourceKind = ContextSourceKind.ExternalDocument,
            AvailabilityState = ContextAvailabilityState.Active,
            ProcessingState = ContextProcessingState.Queued,
            UseMode = ContextUseMode.AutoRespect,
            FilePath = fullPath,
            TokenEstimate = 0,
            DescriptionLine1 = info.Exists ? $"{info.Extension.TrimStart('.').ToUpperInvariant()} file · {FormatSize(info.Length)}" : "File",
            DescriptionLine2 = "Workspace",
            ProcessingMessage = "Waiting for processing.",
            CreatedAt = now,
            UpdatedAt = now
        };
    }

    public static string GetDisplayName(string filePath)
    {
        var name = Path.GetFileName(filePath ?? string.Empty);
        return string.IsNullOrWhiteSpace(name) ? "Untitled file" : name;
    }

    private static string FormatSize(long bytes) => bytes switch
    {
        < 1024 => $"{bytes} B",
        < 1024 * 1024 => $"{bytes / 1024.0:0.#} KB",
        _ => $"{bytes / (1024.0 * 1024):0.#} MB"
    };
}
