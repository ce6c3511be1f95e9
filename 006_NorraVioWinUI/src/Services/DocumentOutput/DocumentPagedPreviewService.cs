/*
 * Produces PDF snapshots of document output packages for paged preview, keeping them as files in a
 * shared preview cache directory. CreateSnapshotAsync exports the package to a new PDF there,
 * trims the cache first and records page count and layout in the returned snapshot.
 * RenderPageAsync reopens that file for each page request, ExportSnapshotPdfAsync copies it to a
 * chosen path and applies provenance marking, and ReleaseSnapshotAsync deletes it. A snapshot
 * therefore stays usable only while its file survives in the cache.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.UI.Xaml;
using NorraVio.Models.DocumentOutput;
using NorraVio.WinUI.Services.Provenance;

namespace NorraVio.WinUI.Services.DocumentOutput;

public sealed class DocumentPagedPreviewService(PdfExportService pdfExportService, IAiContentProvenanceService? provenance = null) : IDocumentPagedPreviewService
{
    /// <summary>
    /// Cached PDFs whose last write is more than two days old are deleted the next time a snapshot
    /// is created.
    /// </summary>
    private static readonly TimeSpan MaximumAge = TimeSpan.FromDays(2);
    /// <summary>
    /// 250 MiB, which is 262,144,000 bytes.
    /// </summary>
    private const long MaximumCacheBytes = 250L * 1024L * 1024L;
    private readonly PdfExportService _pdfExportService = pdfExportService;
    /// <summary>
    /// When no provenance service is injected, a default one is built here, so export marking
    /// always has a service to call.
    /// </summary>
    private readonly IAiContentProvenanceService _provenance = provenance ?? new AiContentProvenanceService(null);

    public async Task<DocumentPreviewSnapshot> CreateSnapshotAsync(DocumentOutputPackage package, string layoutProfileId, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(package);
        cancellationToken.ThrowIfCancellationRequested();
        // Student feedback packages are refused before any file is written unless their privacy
        // authorization has been verified.
        if (string.Equals(package.Kind, "StudentFeedback", StringComparison.OrdinalIgnoreCase)
            && !package.StudentPrivacyAuthorizationVerified)
            throw new InvalidOperationException("DocumentPreview.PrivacyAuthorizationMissing");

        var directory = GetCacheDirectory();
        // Trimming happens before the new PDF is added, so the new snapshot never counts toward
        // this cleanup.
        CleanupExpiredFiles(directory);
        var snapshotId = Guid.NewGuid().ToString("N");
        var path = Path.Combine(directory, snapshotId + ".pdf");
        var result = await _pdfExportService.ExportAsync(
            package,
            path,
            new DocumentPrintOptions
            {
                Audience = package.Audience,
                PaperSize = "A4",
                Orientation = "Portrait",
                FormattingProfile = layoutProfileId
            },
            cancellationToken);
        if (!result.Success)
            throw new InvalidOperationException(string.IsNullOrWhiteSpace(result.ErrorCode) ? "DocumentPreview.PdfGenerationFailed" : result.ErrorCode);

        try
        {
            var file = await Windows.Storage.StorageFile.GetFileFromPathAsync(path);
            var document = await Windows.Data.Pdf.PdfDocument.LoadFromFileAsync(file);
            // Every page gets A4 portrait size in PDF points (595.28 by 841.89), matching the A4
            // portrait options passed to the export, not sizes read from the PDF.
            var pages = Enumerable.Range(1, (int)document.PageCount)
                .Select(number => new DocumentPreviewPageMetadata(number, 595.28, 841.89))
                .ToArray();
            return new DocumentPreviewSnapshot(
                snapshotId,
                package.Id,
                Fingerprint(package),
                package.Audience,
                layoutProfileId,
                path,
                pages.Length,
                DateTimeOffset.UtcNow,
                pages,
                package.Provenance);
        }
        catch
        {
            // The half-made snapshot file is removed so a PDF that cannot be opened does not stay
            // in the cache.
            TryDelete(path);
            throw new InvalidOperationException("DocumentPreview.PdfOpenFailed");
        }
    }

    public async Task<DocumentPreviewPageResult> RenderPageAsync(DocumentPreviewSnapshot snapshot, int pageNumber, DocumentPreviewRenderRequest request, CancellationToken cancellationToken)
    {
        // Page numbers are 1-based; with 3 pages, 0 and 4 return an error result instead of
        // throwing.
        if (pageNumber < 1 || pageNumber > snapshot.PageCount)
            return new DocumentPreviewPageResult { ErrorCode = "DocumentPreview.PageRenderFailed", ErrorMessage = "That page does not exist." };
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            var file = await Windows.Storage.StorageFile.GetFileFromPathAsync(snapshot.PdfFilePath);
            var document = await Windows.Data.Pdf.PdfDocument.LoadFromFileAsync(file);
            // The 1-based page number becomes the zero-based index the PDF API expects.
            using var page = document.GetPage((uint)(pageNumber - 1));
            var stream = new Windows.Storage.Streams.InMemoryRandomAccessStream();
            await page.RenderToStreamAsync(stream, new Windows.Data.Pdf.PdfPageRenderOptions
            {
                DestinationWidth = Math.Clamp(request.DestinationWidth, 200u, 2400u),
                DestinationHeight = Math.Clamp(request.DestinationHeight, 200u, 3400u)
            });
            cancellationToken.ThrowIfCancellationRequested();
            // The stream is rewound so the caller reads the image from its start; the caller then
            // owns it.
            stream.Seek(0);
            return new DocumentPreviewPageResult { Stream = stream };
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown rather than turned into an error result like the other
            // failures.
            throw;
        }
        catch
        {
            return new DocumentPreviewPageResult { ErrorCode = "DocumentPreview.PageRenderFailed", ErrorMessage = "The selected PDF page could not be rendered." };
        }
    }

    public async Task ExportSnapshotPdfAsync(DocumentPreviewSnapshot snapshot, string destinationPath, CancellationToken cancellationToken)
    {
        var finalPath = Path.GetFullPath(destinationPath);
        var directory = Path.GetDirectoryName(finalPath)
            ?? throw new InvalidOperationException("DocumentPreview.ExportFailed");
        Directory.CreateDirectory(directory);
        // The temporary file sits in the destination folder, so the later move stays within one
        // directory.
        var temporaryPath = Path.Combine(directory, "." + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            await using (var source = File.OpenRead(snapshot.PdfFilePath))
            await using (var destination = File.Create(temporaryPath))
            {
                await source.CopyToAsync(destination, cancellationToken);
                await destination.FlushAsync(cancellationToken);
            }
            // The finished copy replaces any existing file at the destination in a single move.
            File.Move(temporaryPath, finalPath, overwrite: true);
            await _provenance.ApplyExportMarkingAsync(finalPath, snapshot.Provenance, "PDF snapshot export", cancellationToken);
        }
        finally
        {
            // After a successful move the temporary file is gone and this does nothing; after a
            // failure it removes the partial copy.
            TryDelete(temporaryPath);
        }
    }

    public Task ReleaseSnapshotAsync(DocumentPreviewSnapshot snapshot)
    {
        TryDelete(snapshot.PdfFilePath);
        return Task.CompletedTask;
    }

    private static string GetCacheDirectory()
    {
        var directory = ApplicationDataPaths.PreviewCacheDirectory;
        Directory.CreateDirectory(directory);
        return directory;
    }

    private static void CleanupExpiredFiles(string directory)
    {
        // Sorting oldest first means the size loop below deletes the oldest files first.
        var files = new DirectoryInfo(directory).GetFiles("*.pdf").OrderBy(file => file.LastWriteTimeUtc).ToList();
        foreach (var obsolete in files.Where(file => DateTime.UtcNow - file.LastWriteTimeUtc > MaximumAge))
            TryDelete(obsolete.FullName);
        var size = files.Where(file => file.Exists).Sum(file => file.Length);
        foreach (var file in files.Where(file => file.Exists))
        {
            // Files are deleted one by one, subtracting each length, until the running total is at
            // or below the limit.
            if (size <= MaximumCacheBytes)
                break;
            size -= file.Length;
            TryDelete(file.FullName);
        }
    }

    public static string Fingerprint(DocumentOutputPackage package)
    {
        var content = JsonSerializer.Serialize(package);
        // Any change to a serialized property of the package gives a different 64-character hex
        // value.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(content)));
    }

    private static void TryDelete(string path)
    {
        // Failures are ignored, so a locked or missing file never fails the caller.
        try { if (File.Exists(path)) File.Delete(path); }
        catch { /* best effort */ }
    }
}
