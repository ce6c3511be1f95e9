/*
 * Builds unsaved context items (placeholders, file metadata, notes and teacher materials), saves,
 * removes and queries them through the item repository, and raises events that tell listeners
 * about context changes. Each save splits an item into its row plus a separate data record built
 * by BuildPersistedData, which drops extracted text over the size limit, and returns whether the
 * full text was kept. PersistAddedItem clears an item's exclusion before saving, while the
 * data-saving update paths skip excluded items, so a late update does not bring back an item the
 * user removed. Queries return items already joined with their data and filter or merge them by
 * rubric and scope.
 */
using Microsoft.Data.Sqlite;
using NorraVio.Repositories;
using NorraVio.WinUI.Models;

namespace NorraVio.WinUI.Services;

public sealed class ContextManagerService
{
    /// <summary>
    /// Extracted text longer than this is not written: BuildPersistedData stores null for it, and
    /// the save methods return false so the caller knows the text was lost. For example, 250,000
    /// chars gives ExtractedText null and a false result, while exactly 200,000 is still kept.
    /// </summary>
    public const int MaxPersistedExtractedTextChars = 200_000;

    private readonly ContextItemRepository _contextItemRepository;
    private readonly ContextItemDataRepository _contextItemDataRepository;

    public ContextManagerService(
        ContextItemRepository contextItemRepository,
        ContextItemDataRepository contextItemDataRepository)
    {
        _contextItemRepository = contextItemRepository;
        _contextItemDataRepository = contextItemDataRepository;
    }

    /// <summary>
    /// Raised only through NotifyContextChanged; the save and delete methods here do not raise it
    /// themselves.
    /// </summary>
    public event EventHandler? ContextChanged;

    public event EventHandler<ContextWorksheetSectionAddedEventArgs>? WorksheetSectionAdded;

    public event EventHandler<ContextLessonPhaseMaterialAttachedEventArgs>? LessonPhaseMaterialAttached;

    /// <summary>
    /// Returns an unsaved item with a new 32-hex-digit id (the "N" format has no hyphens), queued
    /// processing and a zero token estimate; CreatedAt and UpdatedAt share one timestamp.
    /// </summary>
    public ContextItem CreatePlaceholderItem(string rubricKey, ContextScopeKind scopeKind)
    {
        var now = DateTime.UtcNow;
        return new ContextItem
        {
            Id = Guid.NewGuid().ToString("N"),
            DisplayName = "New source document",
            ScopeKind = scopeKind,
            RubricKey = rubricKey,
            SourceKind = ContextSourceKind.ExternalDocument,
            AvailabilityState = ContextAvailabilityState.Active,
            ProcessingState = ContextProcessingState.Queued,
            UseMode = ContextUseMode.AutoRespect,
            TokenEstimate = 0,
            DescriptionLine1 = "In-memory placeholder item",
            DescriptionLine2 = "No file processing has run yet.",
            CreatedAt = now,
            UpdatedAt = now,
        };
    }

    public ContextItem CreateExternalFileWorkspaceItem(string filePath)
    {
        return FileIntakeService.CreateWorkspaceContextItemMetadata(filePath);
    }

    /// <summary>
    /// The note is trimmed once, and that trimmed text feeds the text, preview and summary. The
    /// token estimate is about one per four chars with a floor of 1: 10 chars gives 2, and 3 chars
    /// gives 0, which is raised to 1.
    /// </summary>
    public ContextItem CreateTeacherNoteItem(ContextAddTarget target, string title, string text)
    {
        var now = DateTime.UtcNow;
        var note = text.Trim();
        var preview = CreatePreview(note, maxLength: 500);

        return new ContextItem
        {
            Id = Guid.NewGuid().ToString("N"),
            DisplayName = string.IsNullOrWhiteSpace(title) ? "NorraVio Note" : title.Trim(),
            ScopeKind = target.ScopeKind,
            RubricKey = target.RubricKey,
            SourceKind = ContextSourceKind.Note,
            AvailabilityState = ContextAvailabilityState.Active,
            ProcessingState = ContextProcessingState.Completed,
            UseMode = ContextUseMode.AutoRespect,
            ExtractedText = note,
            ExtractedPreview = preview,
            Summary = preview,
            TokenEstimate = Math.Max(1, note.Length / 4),
            DescriptionLine1 = "NorraVio Note",
            DescriptionLine2 = target.DisplayName,
            ProcessingMessage = "Note ready.",
            ProcessedAt = now,
            CreatedAt = now,
            UpdatedAt = now,
        };
    }

    /// <summary>
    /// The id is derived from the material id, so the same material always maps to the same item id
    /// and saving it again upserts instead of adding a copy. Null content becomes empty. The token
    /// estimate has a floor of 50: 400 chars gives 100, while 100 chars gives 25, which is raised
    /// to 50.
    /// </summary>
    public ContextItem CreateTeacherMaterialItem(NorraVio.Models.Material material, string rubricKey)
    {
        var now = DateTime.UtcNow;
        var content = material.ContentText ?? string.Empty;
        return new ContextItem
        {
            Id = $"material-{material.Id}",
            DisplayName = string.IsNullOrWhiteSpace(material.Title) ? "Untitled material" : material.Title,
            ScopeKind = ContextScopeKind.Material,
            ScopeId = material.Id,
            RubricKey = rubricKey,
            SourceKind = ContextSourceKind.TeacherMaterial,
            AvailabilityState = ContextAvailabilityState.Active,
            ProcessingState = ContextProcessingState.Completed,
            UseMode = ContextUseMode.AutoRespect,
            TokenEstimate = Math.Max(50, content.Length / 4),
            ExtractedText = content,
            ExtractedPreview = CreatePreview(content, maxLength: 500),
            Summary = CreatePreview(content, maxLength: 180),
            MetadataJson = material.MetadataJson,
            DescriptionLine1 = material.StudioMaterialType ?? material.MaterialType.ToString(),
            DescriptionLine2 = material.SubjectText ?? material.SubjectId,
            ProcessingMessage = "Material ready.",
            ProcessedAt = now,
            CreatedAt = now,
            UpdatedAt = now,
        };
    }

    public void NotifyContextChanged()
    {
        ContextChanged?.Invoke(this, EventArgs.Empty);
    }

    public void NotifyWorksheetSectionAdded(string worksheetId, NorraVio.Models.WorksheetSection section)
    {
        WorksheetSectionAdded?.Invoke(this, new ContextWorksheetSectionAddedEventArgs(worksheetId, section));
    }

    public void NotifyLessonPhaseMaterialAttached(string lessonPlanItemId, string materialId)
    {
        LessonPhaseMaterialAttached?.Invoke(this, new ContextLessonPhaseMaterialAttachedEventArgs(lessonPlanItemId, materialId));
    }

    /// <summary>
    /// Returns true when the text fit within the limit or there was nothing to save, and false when
    /// the extracted text was dropped.
    /// </summary>
    public bool PersistAddedItem(ContextItem item)
    {
        if (!ShouldPersist(item))
        {
            return true;
        }

        // The exclusion is cleared first so that an item the user re-adds after removing it is
        // stored again, and later calls that check IsExcluded are not blocked.
        _contextItemRepository.ClearExclusion(item.Id);
        var data = BuildPersistedData(item, out var fullTextPersisted);
        ApplicationLifecycleDiagnostics.Write("context-save-started", item.Id);
        _contextItemRepository.UpsertAggregate(item, data);
        ApplicationLifecycleDiagnostics.Write("context-save-completed", item.Id);
        return fullTextPersisted;
    }

    /// <summary>
    /// Writes only the item row, with no data record and no exclusion check.
    /// </summary>
    public void PersistUpdatedItem(ContextItem item)
    {
        if (!ShouldPersist(item))
        {
            return;
        }

        _contextItemRepository.UpdateOrInsert(item);
    }

    /// <summary>
    /// Unlike PersistAddedItem, this leaves any exclusion in place: an excluded item returns false
    /// and nothing is written.
    /// </summary>
    public bool PersistUpdatedItemWithData(ContextItem item)
    {
        if (_contextItemRepository.IsExcluded(item.Id))
        {
            return false;
        }

        if (!ShouldPersist(item))
        {
            return true;
        }

        var data = BuildPersistedData(item, out var fullTextPersisted);
        ApplicationLifecycleDiagnostics.Write("context-save-started", item.Id);
        _contextItemRepository.UpsertAggregate(item, data);
        ApplicationLifecycleDiagnostics.Write("context-save-completed", item.Id);
        return fullTextPersisted;
    }

    /// <summary>
    /// Behaves like PersistUpdatedItemWithData, but when the item has no text fields at all it
    /// writes nothing and returns true, since no text was lost.
    /// </summary>
    public bool PersistContextItemData(ContextItem item)
    {
        if (_contextItemRepository.IsExcluded(item.Id))
        {
            return false;
        }

        if (!ShouldPersist(item) || !HasPersistableData(item))
        {
            return true;
        }

        var data = BuildPersistedData(item, out var fullTextPersisted);
        if (data is null)
        {
            return true;
        }

        ApplicationLifecycleDiagnostics.Write("context-save-started", item.Id);
        _contextItemRepository.UpsertAggregate(item, data);
        ApplicationLifecycleDiagnostics.Write("context-save-completed", item.Id);
        return fullTextPersisted;
    }

    /// <summary>
    /// The out flag is set before the emptiness check, so it is valid even when null is returned,
    /// and null text counts as fully kept. The data id is derived from the item id, giving one data
    /// record per item. A default CreatedAt is replaced by the current time.
    /// </summary>
    private static ContextItemData? BuildPersistedData(ContextItem item, out bool fullTextPersisted)
    {
        fullTextPersisted = item.ExtractedText is null || item.ExtractedText.Length <= MaxPersistedExtractedTextChars;
        if (!HasPersistableData(item))
        {
            return null;
        }

        var now = DateTime.UtcNow;
        return new ContextItemData
        {
            Id = $"data-{item.Id}",
            ContextItemId = item.Id,
            ExtractedText = fullTextPersisted ? item.ExtractedText : null,
            TranscriptText = item.TranscriptText,
            ExtractedPreview = item.ExtractedPreview,
            Summary = item.Summary,
            ContentKind = GetContentKind(item),
            TokenEstimate = item.TokenEstimate,
            CreatedAt = item.CreatedAt == default ? now : item.CreatedAt,
            UpdatedAt = now,
        };
    }

    public bool IsExcluded(string id)
    {
        return _contextItemRepository.IsExcluded(id);
    }

    public void DeletePersistedItem(ContextItem item)
    {
        if (!ShouldPersist(item))
        {
            return;
        }

        ApplicationLifecycleDiagnostics.Write("context-delete-started", item.Id);
        _contextItemRepository.RemoveFromContext(item.Id);
        ApplicationLifecycleDiagnostics.Write("context-removed", item.Id);
    }

    /// <summary>
    /// An empty map returns an empty list without querying. An item is kept only when its rubric
    /// key is in the map and its scope kind matches the mapped kind. For example, {"math": Lesson}
    /// keeps a Lesson item keyed "math" but drops a Classroom item with the same key. Key matching
    /// uses the dictionary's own comparer.
    /// </summary>
    public IReadOnlyList<ContextItem> GetPersistedItemsForVisibleRubrics(IReadOnlyDictionary<string, ContextScopeKind> visibleRubricScopes)
    {
        if (visibleRubricScopes.Count == 0)
        {
            return Array.Empty<ContextItem>();
        }

        return _contextItemRepository.GetAllNonWorkspaceWithData()
            .Where(item => visibleRubricScopes.TryGetValue(item.RubricKey, out var scopeKind)
                && item.ScopeKind == scopeKind)
            .ToList();
    }

    public IReadOnlyList<ContextItem> GetPersistedItemsByScope(ContextScopeKind scopeKind, string? scopeId)
    {
        return _contextItemRepository.GetByScopeWithData(scopeKind, scopeId);
    }

    /// <summary>
    /// Merges the workspace items and the items of each given scope by id, ignoring case. TryAdd
    /// keeps the first copy, so the call order decides which one survives when the same id comes
    /// from several scopes, and the workspace copy wins first.
    /// </summary>
    public IReadOnlyList<ContextItem> GetPersistedItemsForTeachingContext(
        string? classroomId,
        string? sequenceId,
        string? lessonId,
        string? materialId = null,
        string? worksheetId = null)
    {
        var items = new Dictionary<string, ContextItem>(StringComparer.OrdinalIgnoreCase);
        AddScopedItems(ContextScopeKind.Workspace, null);
        AddScopedItems(ContextScopeKind.Classroom, classroomId);
        AddScopedItems(ContextScopeKind.Sequence, sequenceId);
        AddScopedItems(ContextScopeKind.Lesson, lessonId);
        AddScopedItems(ContextScopeKind.Material, classroomId);
        AddScopedItems(ContextScopeKind.Material, sequenceId);
        AddScopedItems(ContextScopeKind.Material, lessonId);
        AddScopedItems(ContextScopeKind.Material, materialId);
        AddScopedItems(ContextScopeKind.Worksheet, worksheetId);
        return items.Values.ToList();

        // A non-workspace scope with a blank id is skipped, so null arguments add nothing, while
        // the workspace is queried with a null id. Items with blank ids are dropped.
        void AddScopedItems(ContextScopeKind scopeKind, string? scopeId)
        {
            if (scopeKind != ContextScopeKind.Workspace && string.IsNullOrWhiteSpace(scopeId))
            {
                return;
            }

            foreach (var item in GetPersistedItemsByScope(scopeKind, scopeId))
            {
                if (!string.IsNullOrWhiteSpace(item.Id))
                {
                    items.TryAdd(item.Id, item);
                }
            }
        }
    }

    /// <summary>
    /// Trims the content and returns null when it is empty or whitespace. Longer text is cut and
    /// gets "..." appended, so the result can be maxLength + 3 chars: 600 chars with a limit of 500
    /// gives 503.
    /// </summary>
    private static string? CreatePreview(string content, int maxLength)
    {
        var value = content.Trim();
        if (value.Length == 0)
        {
            return null;
        }

        return value.Length <= maxLength ? value : value[..maxLength] + "...";
    }

    private static bool ShouldPersist(ContextItem item)
    {
        return true;
    }

    /// <summary>
    /// True when any of the four text fields is non-blank; the token estimate and metadata do not
    /// count.
    /// </summary>
    private static bool HasPersistableData(ContextItem item)
    {
        return !string.IsNullOrWhiteSpace(item.ExtractedText)
            || !string.IsNullOrWhiteSpace(item.TranscriptText)
            || !string.IsNullOrWhiteSpace(item.ExtractedPreview)
            || !string.IsNullOrWhiteSpace(item.Summary);
    }

    private void HydratePersistedData(ContextItem item)
    {
        var data = _contextItemDataRepository.GetByContextItemId(item.Id);
        if (data is null)
        {
            return;
        }

        item.ExtractedText = data.ExtractedText;
        item.TranscriptText = data.TranscriptText;
        item.ExtractedPreview = data.ExtractedPreview;
        item.Summary = data.Summary;
        if (data.TokenEstimate > item.TokenEstimate)
        {
            item.TokenEstimate = data.TokenEstimate;
        }
        if (string.IsNullOrWhiteSpace(item.ProcessingMessage) && HasPersistableData(item))
        {
            item.ProcessingMessage = "Persisted context data loaded.";
        }
    }

    /// <summary>
    /// The order of checks matters: notes come first. A transcript is labelled AI-generated only
    /// when the review flag is set, and a completed external document with no extracted text is
    /// metadata-only. For example, a completed document with a transcript, blank extracted text and
    /// the review flag unset gives "MetadataOnly". Any other external document gives "TextFile".
    /// </summary>
    private static string GetContentKind(ContextItem item)
    {
        if (item.SourceKind == ContextSourceKind.Note)
        {
            return "TeacherNote";
        }

        if (item.SourceKind == ContextSourceKind.ExternalDocument
            && item.ProcessingState == ContextProcessingState.Completed
            && !string.IsNullOrWhiteSpace(item.TranscriptText)
            && item.RequiresTeacherReview)
        {
            return "AiGeneratedTranscript";
        }

        if (item.SourceKind == ContextSourceKind.ExternalDocument
            && item.ProcessingState == ContextProcessingState.Completed
            && string.IsNullOrWhiteSpace(item.ExtractedText))
        {
            return "MetadataOnly";
        }

        if (item.SourceKind == ContextSourceKind.ExternalDocument)
        {
            return "TextFile";
        }

        if (item.SourceKind == ContextSourceKind.TeacherMaterial)
        {
            return "TeacherMaterial";
        }

        return "Unknown";
    }
}

/// <summary>
/// Carries the worksheet id and section passed to NotifyWorksheetSectionAdded.
/// </summary>
public sealed class ContextWorksheetSectionAddedEventArgs : EventArgs
{
    public ContextWorksheetSectionAddedEventArgs(string? worksheetId, NorraVio.Models.WorksheetSection section)
    {
        WorksheetId = worksheetId;
        Section = section;
    }

    public string? WorksheetId { get; }

    public NorraVio.Models.WorksheetSection Section { get; }
}

/// <summary>
/// Carries the lesson plan item id and material id passed to NotifyLessonPhaseMaterialAttached.
/// </summary>
public sealed class ContextLessonPhaseMaterialAttachedEventArgs : EventArgs
{
    public ContextLessonPhaseMaterialAttachedEventArgs(string? lessonPlanItemId, string? materialId)
    {
        LessonPlanItemId = lessonPlanItemId;
        MaterialId = materialId;
    }

    public string? LessonPlanItemId { get; }

    public string? MaterialId { get; }
}
