/*
 * Holds draft recovery records and a policy deciding whether an imported file is processed after
 * import; ShouldProcessAfterImport rejects early, applies an extension rule, then defers to
 * CanOfferImportAndProcess.
 */
using NorraVio.WinUI.Models;

namespace NorraVio.WinUI.Services;

public sealed record DraftRecoverySnapshot(
    int SchemaVersion, string DraftId, SessionDraftKind Kind, SessionDraftContextCategory Category,
    string Title, DateTime CreatedAtUtc, DateTime UpdatedAtUtc, string? ClassroomId,
    string? SequenceId, string? LessonId, string PayloadJson, string? NavigationId = null);

public sealed record DraftRecoveryWriteFailedEventArgs(string DraftId, string ExceptionType);

public static class ExternalFileImportProcessPolicy
{
    public static bool ShouldProcessAfterImport(ImportedResourceRequest request, bool importAndProcess, ContextFileProcessingCapability capability)
    {
        // Student work or evaluation placement never qualifies, even when the caller asked to
        // process.
        if (!importAndProcess || request.Type == ImportedResourceType.StudentWork || request.Placement == ImportedResourcePlacement.Evaluation) return false;
        var extension = Path.GetExtension(request.FilePath).ToLowerInvariant();
        // The extension is lowercased, so "Notes.PDF" lands here; for these formats
        // IncludeMediaAssets alone decides and capability is ignored.
        if (extension is ".docx" or ".pdf") return request.IncludeMediaAssets;
        return CanOfferImportAndProcess(request.Type, request.Placement, capability);
    }

    /// <summary>
    /// Only text- or structured-extractable capabilities qualify; any other capability value
    /// returns false.
    /// </summary>
    public static bool CanOfferImportAndProcess(
        ImportedResourceType type,
        ImportedResourcePlacement placement,
        ContextFileProcessingCapability capability) =>
        type != ImportedResourceType.StudentWork &&
        placement != ImportedResourcePlacement.Evaluation &&
        capability is ContextFileProcessingCapability.TextExtractable
            or ContextFileProcessingCapability.StructuredExtractable;
}
