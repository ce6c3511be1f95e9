using System;
using System.IO;
using System.Text.Json;
using NorraVio.Models;
using NorraVio.WinUI.Models;

namespace NorraVio.WinUI.Services;

/// <summary>
/// Projects an imported Source into the Studio Material graph without changing its Context lifecycle.
/// This is intentionally additive: Context remains the semantic source of truth, while the Material
/// graph receives a clearly marked original-asset link when a worksheet or material needs it.
/// </summary>
public static class ContextSourceAssetProjection
{
    /// Returns true when this source is a usable teacher-selected asset.
    /// Student Work is excluded here even as an original asset; it must never become an ordinary Material.
    public static bool IsEligible(ContextItem item)
    {
        // The file must also exist on disk right now, so eligibility can change between calls when
        // a file is moved or deleted.
        return item.AvailabilityState == ContextAvailabilityState.Active
            && item.UseMode != ContextUseMode.ForceExclude
            && item.SourceKind != ContextSourceKind.StudentWork
            && !string.IsNullOrWhiteSpace(item.FilePath)
            && File.Exists(item.FilePath);
    }

    /// Stable id prevents duplicate original-asset materials for the same source.
    public static string MaterialId(ContextItem item) => $"context-source-{item.Id}";

    public static Material Create(ContextItem item, string userId, string subjectId)
    {
        // Create enforces the same rule as IsEligible, so callers cannot project Student Work,
        // paused, excluded or missing-file items.
        if (!IsEligible(item))
        {
            throw new InvalidOperationException("Source is not an eligible teacher asset.");
        }

        // The extension is lowercased, so ".PNG" also counts as an image; anything outside this
        // list becomes a StudentResource marked "Original source".
        var extension = Path.GetExtension(item.FilePath).ToLowerInvariant();
        var isImage = extension is ".png" or ".jpg" or ".jpeg" or ".gif" or ".webp" or ".bmp";
        // Only the scope id that matches item.ScopeKind is set; Material, Worksheet, Evaluation
        // and Global scopes leave all three ids null.
        return new Material
        {
            Id = MaterialId(item),
            UserProfileId = userId,
            SubjectId = subjectId,
            ClassroomId = item.ScopeKind == ContextScopeKind.Classroom ? item.ScopeId : null,
            SequenceId = item.ScopeKind == ContextScopeKind.Sequence ? item.ScopeId : null,
            LessonId = item.ScopeKind == ContextScopeKind.Lesson ? item.ScopeId : null,
            Title = item.DisplayName,
            MaterialType = isImage ? MaterialType.Image : MaterialType.StudentResource,
            SourceType = MaterialSourceType.Upload,
            SourcePath = item.FilePath,
            StudioMaterialType = isImage ? "Image" : "Original source",
            ContentText = null,
            SummaryText = null,
            MetadataJson = JsonSerializer.Serialize(new
            {
                sourceContextItemId = item.Id,
                originalPath = item.FilePath,
                originalMetadataJson = item.MetadataJson,
                projection = "OriginalAsset"
            }),
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow
        };
    }
}
