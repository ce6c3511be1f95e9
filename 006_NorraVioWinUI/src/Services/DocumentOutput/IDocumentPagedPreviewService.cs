/*
 * A package and a layout profile id produce a snapshot. Pages are rendered and a PDF is exported
 * from that snapshot, and ReleaseSnapshotAsync ends it.
 */
using NorraVio.Models.DocumentOutput;

namespace NorraVio.WinUI.Services.DocumentOutput;

public interface IDocumentPagedPreviewService
{
    Task<DocumentPreviewSnapshot> CreateSnapshotAsync(
        DocumentOutputPackage package,
        string layoutProfileId,
        CancellationToken cancellationToken);

    Task<DocumentPreviewPageResult> RenderPageAsync(
        DocumentPreviewSnapshot snapshot,
        int pageNumber,
        DocumentPreviewRenderRequest request,
        CancellationToken cancellationToken);

    Task ExportSnapshotPdfAsync(
        DocumentPreviewSnapshot snapshot,
        string destinationPath,
        CancellationToken cancellationToken);

    /// <summary>
    /// Takes no cancellation token, so a release cannot be cancelled once it has started.
    /// </summary>
    Task ReleaseSnapshotAsync(DocumentPreviewSnapshot snapshot);
}
