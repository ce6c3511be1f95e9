/*
 * Contract for marking AI-generated content: create or resolve provenance, mark clipboard text and
 * exported files, record provenance events, and build XMP text for PDFs.
 */
using NorraVio.Models;

namespace NorraVio.WinUI.Services.Provenance;

public interface IAiContentProvenanceService
{
    AiContentProvenance CreateProvenance(AiContentOrigin origin, string contentType, string? modelId = null, string? sourceCapability = null, Guid? generationId = null, DateTimeOffset? createdAt = null);
    /// <summary>
    /// Takes a nullable provenance yet declares a non-null return, so callers receive a record even
    /// when none was passed in.
    /// </summary>
    AiContentProvenance ResolveProvenance(AiContentProvenance? provenance, string? contentType = null);
    AiClipboardContent ApplyClipboardMarking(string content, AiContentProvenance provenance, string? language = null);
    Task<AiProvenanceMarkingResult> ApplyExportMarkingAsync(string filePath, AiContentProvenance provenance, string exportMethod, CancellationToken cancellationToken = default);
    Task RecordProvenanceEventAsync(AiProvenanceEvent provenanceEvent, CancellationToken cancellationToken = default);
    string CreatePdfXmp(AiContentProvenance provenance);
}
