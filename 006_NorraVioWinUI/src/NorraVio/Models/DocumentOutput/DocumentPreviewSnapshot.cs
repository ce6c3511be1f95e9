/*
 * A positional record of one rendered preview: the package with its fingerprint, the audience, the
 * layout profile, the PDF file path, the page count and the size of each page.
 */
namespace NorraVio.Models.DocumentOutput;

public sealed record DocumentPreviewSnapshot(
    string SnapshotId,
    string PackageId,
    string PackageFingerprint,
    string Audience,
    string LayoutProfileId,
    string PdfFilePath,
    int PageCount,
    DateTimeOffset CreatedAt,
    IReadOnlyList<DocumentPreviewPageMetadata> Pages,
    AiContentProvenance? Provenance);
