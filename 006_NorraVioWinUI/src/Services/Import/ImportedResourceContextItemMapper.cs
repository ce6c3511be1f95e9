/*
 * Turns an imported resource into a chat-context item for a chosen target without copying or
 * moving the file itself. Map picks the text to show and asks the storage router where the
 * resource belongs, using that answer only to label the processing message. It derives processing
 * state, review flags, previews and a token estimate from the resource's text, status, warnings
 * and extractions.
 */
using System.Text.Json;
using NorraVio.WinUI.Models;

namespace NorraVio.WinUI.Services.Import;

/// <summary>Chat-context projection only; imported files remain logical material.</summary>
public sealed class ImportedResourceContextItemMapper(IImportedResourceStorageRouter storage)
    : IImportedResourceContextItemMapper
{
    public ContextItem Map(ImportedResource resource, ContextAddTarget target)
    {
        var now = DateTime.UtcNow;
        // Extracted text wins over the transcript unless it is blank. For example, ExtractedText
        // of only spaces with TranscriptText "Hi" gives "Hi", and both missing give an empty
        // string, so the Length read for the token estimate never hits null.
        var extracted = First(resource.ExtractedText, resource.TranscriptText);
        var preview = Preview(extracted, 500);
        var storageTarget = storage.GetStorageTarget(resource);
        // One flag feeds both the AI-transcript marker and the teacher-review requirement: any
        // non-blank transcript text, or any extraction marked AI-generated, sets it.
        var aiGenerated = !string.IsNullOrWhiteSpace(resource.TranscriptText) ||
                          resource.Extractions.Any(x => x.IsAiGenerated);

        // A Failed status beats everything else for ProcessingState; otherwise any text, or an
        // Extracted or Ready status, means Processed. With no text, both previews fall back to the
        // joined warnings. TokenEstimate is characters divided by four, so 1,000 characters give
        // 250. A default CreatedAt takes the same moment as UpdatedAt.
        return new ContextItem
        {
            Id = resource.Id,
            DisplayName = string.IsNullOrWhiteSpace(resource.Title) ? resource.OriginalFileName : resource.Title,
            DescriptionLine1 = $"{Kind(resource.Kind)} - {resource.Type}",
            DescriptionLine2 = target.DisplayName,
            FilePath = resource.OriginalFilePath,
            SourceKind = resource.Type == ImportedResourceType.StudentWork
                ? ContextSourceKind.StudentWork
                : ContextSourceKind.ImportedRecord,
            ScopeKind = target.ScopeKind,
            RubricKey = target.RubricKey,
            AvailabilityState = ContextAvailabilityState.Active,
            ProcessingState = resource.Status == ImportedResourceStatus.Failed
                ? ContextProcessingState.Failed
                : !string.IsNullOrWhiteSpace(extracted) ||
                  resource.Status is ImportedResourceStatus.Extracted or ImportedResourceStatus.Ready
                    ? ContextProcessingState.Processed
                    : ContextProcessingState.Pending,
            UseMode = ContextUseMode.AutoRespect,
            ExtractedText = resource.ExtractedText,
            TranscriptText = resource.TranscriptText,
            IsAiGeneratedTranscript = aiGenerated,
            RequiresTeacherReview = aiGenerated,
            ExtractedPreview = preview ?? Preview(string.Join(" ", resource.Warnings), 500),
            Summary = preview ?? Preview(string.Join(" ", resource.Warnings), 180),
            TokenEstimate = Math.Max(0, extracted.Length / 4),
            ProcessingMessage = $"Import status: {resource.Status}. {string.Join(" ", resource.Warnings)} Storage target: {
                (storageTarget == ImportedResourceStorageTarget.EncryptedStudentStorage
                    ? "Encrypted student storage"
                    : "Standard teacher storage")}.",
            MetadataJson = resource.SourceMetadataJson ??
                           (resource.WebPage is null ? null : JsonSerializer.Serialize(resource.WebPage)),
            ProcessedAt = resource.ProcessedAt,
            CreatedAt = resource.CreatedAt == default ? now : resource.CreatedAt,
            UpdatedAt = now
        };
    }

    private static string First(string? a, string? b) => string.IsNullOrWhiteSpace(a) ? b ?? "" : a;

    /// <summary>
    /// Trims the text and returns null when nothing is left, so callers can fall back with ??.
    /// Longer text is cut to the limit plus an ellipsis: 600 characters at a 500 limit give 503.
    /// </summary>
    private static string? Preview(string? text, int length)
    {
        var value = text?.Trim() ?? "";
        return value.Length == 0
            ? null
            : value.Length <= length ? value : value[..length] + "...";
    }

    private static string Kind(ImportedResourceKind kind) =>
        kind == ImportedResourceKind.WebTextSnapshot ? "Website snapshot" : kind.ToString();
}
