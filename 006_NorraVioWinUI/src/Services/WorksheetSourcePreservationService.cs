/*
 * Finds workspace-scoped context items that worksheets still reference, and moves them into
 * worksheet scope so they persist with that worksheet. Candidates come from the context manager's
 * visible items. Reference lookups go through the source-reference repository, and worksheet
 * titles come from the worksheet repository. Preserving a source copies its file into managed
 * storage when needed, rewrites the item's scope, saves the item with a fresh data record, and
 * then notifies the context service. Classify reports an item's persistence state from its scope
 * and, for workspace items, from whether any worksheet references it.
 */
using NorraVio.Models;
using NorraVio.Repositories;
using NorraVio.WinUI.Models;
using NorraVio.WinUI.ViewModels;

namespace NorraVio.WinUI.Services;

public sealed record TransientReferencedSource(
    ContextItem Item,
    IReadOnlyList<string> WorksheetIds,
    IReadOnlyList<string> WorksheetTitles)
{
    /// <summary>
    /// Only a source referenced by exactly one worksheet gets a default target. With two or more,
    /// the caller must pick, and the empty string signals that there is no default.
    /// </summary>
    public string DefaultWorksheetId => WorksheetIds.Count == 1 ? WorksheetIds[0] : string.Empty;

    /// <summary>
    /// A single title is named directly; otherwise only the count is shown, so three references
    /// read "Used in 3 worksheets".
    /// </summary>
    public string UsageText => WorksheetTitles.Count == 1
        ? "Used in: " + WorksheetTitles[0]
        : $"Used in {WorksheetTitles.Count} worksheets";
}

public sealed class WorksheetSourcePreservationService
{
    private readonly ContextManagerViewModel _contextManager;
    private readonly ContextItemRepository _items;
    private readonly WorksheetSourceReferenceRepository _sourceReferences;
    private readonly TeachingWorksheetRepository _worksheets;
    private readonly ContextManagerService _contextService;

    public WorksheetSourcePreservationService(
        ContextManagerViewModel contextManager,
        ContextItemRepository items,
        WorksheetSourceReferenceRepository sourceReferences,
        TeachingWorksheetRepository worksheets,
        ContextManagerService contextService)
    {
        _contextManager = contextManager;
        _items = items;
        _sourceReferences = sourceReferences;
        _worksheets = worksheets;
        _contextService = contextService;
    }

    public IReadOnlyList<TransientReferencedSource> FindTransientReferencedSources()
    {
        // Each workspace item costs one reference query plus one worksheet lookup per referencing
        // id. Items with no references are dropped only after that lookup.
        return _contextManager.GetVisibleContextItems()
            .Where(item => item.ScopeKind == ContextScopeKind.Workspace)
            .Select(item =>
            {
                var worksheetIds = _sourceReferences.GetReferencingWorksheetIds(item.Id);
                return CreateReference(item, worksheetIds);
            })
            .Where(reference => reference.WorksheetIds.Count > 0)
            .ToList();
    }

    private TransientReferencedSource CreateReference(ContextItem item, IReadOnlyList<string> worksheetIds)
    {
        // Titles line up index for index with worksheetIds.
        return new TransientReferencedSource(
            item,
            worksheetIds,
            worksheetIds.Select(id => ResolveWorksheetDisplayTitle(_worksheets.GetById(id))).ToList());
    }

    public static string ResolveWorksheetDisplayTitle(TeachingWorksheet? worksheet)
    {
        // A null worksheet is shown as a new worksheet rather than causing a failure.
        if (worksheet is null)
        {
            return "New worksheet";
        }

        return string.IsNullOrWhiteSpace(worksheet.Title) ? "Untitled worksheet" : worksheet.Title.Trim();
    }

    public ContextSourcePersistenceClassification Classify(ContextItem item)
    {
        if (item.ScopeKind == ContextScopeKind.Workspace)
        {
            return _sourceReferences.GetReferencingWorksheetIds(item.Id).Count > 0
                ? ContextSourcePersistenceClassification.TransientReferenced
                : ContextSourcePersistenceClassification.TransientUnused;
        }

        // Any scope not listed here falls back to TransientUnused.
        return item.ScopeKind switch
        {
            ContextScopeKind.Worksheet => ContextSourcePersistenceClassification.PersistedWorksheetSource,
            ContextScopeKind.Lesson => ContextSourcePersistenceClassification.PersistedLessonSource,
            ContextScopeKind.Sequence => ContextSourcePersistenceClassification.PersistedSequenceSource,
            ContextScopeKind.Classroom => ContextSourcePersistenceClassification.PersistedClassroomSource,
            _ => ContextSourcePersistenceClassification.TransientUnused
        };
    }

    public bool PreserveToWorksheet(TransientReferencedSource reference, string worksheetId)
    {
        // The target must be one of the worksheets that referenced the source when this reference
        // was built, compared ignoring case. Otherwise nothing changes.
        if (string.IsNullOrWhiteSpace(worksheetId) || !reference.WorksheetIds.Contains(worksheetId, StringComparer.OrdinalIgnoreCase))
        {
            return false;
        }

        var item = reference.Item;
        // The item is already attached to this worksheet, so success is reported without copying
        // or saving again.
        if (item.ScopeKind == ContextScopeKind.Worksheet &&
            string.Equals(item.ScopeId, worksheetId, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        try
        {
            // The file copy runs before any field is changed. If it throws an IO or access error,
            // the item keeps its original path and scope, and the method returns false.
            item.FilePath = CopyToManagedStorageIfNeeded(item.FilePath, item.Id);
            item.ScopeKind = ContextScopeKind.Worksheet;
            item.ScopeId = worksheetId;
            item.UpdatedAt = DateTime.UtcNow;
            var timestamp = DateTime.UtcNow;
            // The data record gets a new id on every call and copies the item's text fields.
            // CreatedAt keeps the item's own creation time unless it is unset.
            _items.UpsertAggregate(
                item,
                new ContextItemData
                {
                    Id = Guid.NewGuid().ToString("N"),
                    ContextItemId = item.Id,
                    ExtractedText = item.ExtractedText,
                    TranscriptText = item.TranscriptText,
                    ExtractedPreview = item.ExtractedPreview,
                    Summary = item.Summary,
                    ContentKind = item.SourceKind.ToString(),
                    TokenEstimate = item.TokenEstimate,
                    CreatedAt = item.CreatedAt == default ? timestamp : item.CreatedAt,
                    UpdatedAt = timestamp
                });
            // Raised only after the save, so listeners see the item in its new scope.
            _contextService.NotifyContextChanged();
            return true;
        }
        catch (IOException)
        {
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
    }

    private static string CopyToManagedStorageIfNeeded(string sourcePath, string itemId)
    {
        // Blank or non-existent paths are returned unchanged, so an item without a local file is
        // still rescoped.
        if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
        {
            return sourcePath;
        }

        var storageRoot = ApplicationDataPaths.WorksheetSourcesDirectory;
        // Files already under the storage root are not copied again. The check is a
        // case-insensitive prefix match on full paths.
        if (Path.GetFullPath(sourcePath).StartsWith(Path.GetFullPath(storageRoot), StringComparison.OrdinalIgnoreCase))
        {
            return sourcePath;
        }

        Directory.CreateDirectory(storageRoot);
        var extension = Path.GetExtension(sourcePath);
        // The target name is the item id plus the original extension. For example, id abc with
        // source notes.pdf becomes abc.pdf in the storage root, and an existing file with that
        // name is overwritten.
        var target = Path.Combine(storageRoot, itemId + extension);
        File.Copy(sourcePath, target, true);
        return target;
    }
}
