/*
 * Checks that the DOCX exists and is routed to standard teacher storage. It then extracts each
 * matching media entry into a fresh temporary folder, wraps it as a child Image resource that
 * inherits the parent's sensitivity, and transcribes the images in name order. Warnings from each
 * transcription are merged into the parent without duplicates, and non-empty results are appended
 * under a numbered header. The temporary folder is removed in the finally block. TranscriptText
 * and ProcessedAt are set only when the method gets past both early returns and no uncaught
 * exception escapes.
 */
using System.IO.Compression;
using System.Text;
using NorraVio.WinUI.Models;

namespace NorraVio.WinUI.Services.Import;

/// <summary>
/// Reads the images stored under word/media/ in a DOCX and sends each one through the local image
/// transcription. The combined text goes to the resource's TranscriptText; warnings are collected
/// on the resource. Resources routed to encrypted student storage are never sent to image
/// analysis, and temporary image copies are deleted afterwards.
/// </summary>
public static class DocxEmbeddedImageProcessingService
{
    /// <summary>
    /// Compared case-insensitively with the extension of the entry name, so "photo.PNG" qualifies;
    /// media with any other extension is skipped.
    /// </summary>
    private static readonly string[] ImageExtensions = [".png", ".jpg", ".jpeg", ".gif", ".bmp", ".tif", ".tiff"];

    public static async Task ProcessAsync(
        ImportedResource resource,
        IImportedResourceStorageRouter storageRouter,
        ITeacherContextMediaTranscriptionService transcriptionService,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(resource);
        // This early return and the next one leave TranscriptText and ProcessedAt untouched.
        if (string.IsNullOrWhiteSpace(resource.OriginalFilePath) || !File.Exists(resource.OriginalFilePath))
        {
            resource.Warnings.Add("The DOCX file could not be found, so its images were not processed.");
            return;
        }

        // Any target other than StandardTeacherStorage stops here, before any archive entry is
        // extracted.
        if (storageRouter.GetStorageTarget(resource) != ImportedResourceStorageTarget.StandardTeacherStorage)
        {
            resource.Warnings.Add("Images in documents with student data are not sent to image analysis.");
            return;
        }

        // A per-call Guid folder keeps concurrent runs apart and lets the finally block delete
        // everything recursively.
        var tempFolder = Path.Combine(Path.GetTempPath(), "NorraVio", "docx-media-" + Guid.NewGuid().ToString("N"));
        var transcript = new StringBuilder();
        try
        {
            Directory.CreateDirectory(tempFolder);
            using var archive = ZipFile.OpenRead(resource.OriginalFilePath);
            // Sorting by full name fixes the image numbering, but as text, so "image10.png" sorts
            // before "image2.png".
            var images = archive.Entries
                .Where(entry => entry.FullName.StartsWith("word/media/", StringComparison.OrdinalIgnoreCase)
                    && ImageExtensions.Contains(Path.GetExtension(entry.Name), StringComparer.OrdinalIgnoreCase))
                .OrderBy(entry => entry.FullName, StringComparer.OrdinalIgnoreCase)
                .ToList();
            var index = 0;
            foreach (var entry in images)
            {
                cancellationToken.ThrowIfCancellationRequested();
                index++;
                // Names come from the counter, not the entry. For example, the third image
                // "photo.JPEG" becomes "003.jpeg", so names are unique and ExtractToFile never
                // meets an existing file.
                var imagePath = Path.Combine(tempFolder, $"{index:000}{Path.GetExtension(entry.Name).ToLowerInvariant()}");
                entry.ExtractToFile(imagePath);
                var image = new ImportedResource
                {
                    Title = $"{resource.Title} image {index}",
                    OriginalFileName = entry.Name,
                    OriginalFilePath = imagePath,
                    Kind = ImportedResourceKind.Image,
                    Sensitivity = resource.Sensitivity
                };
                // The check runs for each image, but the first refusal ends the loop; transcripts
                // already gathered are kept.
                if (!transcriptionService.CanTranscribe(image))
                {
                    resource.Warnings.Add("Image processing is not available for the images in this document.");
                    break;
                }

                var extraction = await transcriptionService.TranscribeAsync(image, new TeacherContextMediaTranscriptionRequest
                {
                    Mode = TeacherContextImageProcessingMode.Auto,
                    Method = "DocxEmbeddedImageProcess",
                    IncludeDetectedText = true,
                    IncludeVisualDescription = true
                }, cancellationToken);
                // Deduplication also compares against warnings added by earlier images, so a
                // warning repeated for every image appears only once.
                foreach (var warning in extraction.Warnings.Where(warning => !resource.Warnings.Contains(warning)))
                {
                    resource.Warnings.Add(warning);
                }

                if (!string.IsNullOrWhiteSpace(extraction.ResultText))
                {
                    // Each block is a header line, the trimmed text and a blank line; the blank
                    // line after the last block is removed by TrimEnd below.
                    transcript.AppendLine($"[Image {index}: {entry.Name}]").AppendLine(extraction.ResultText.Trim()).AppendLine();
                }
            }
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            // Only I/O, corrupt-archive and access errors are caught. Cancellation and other
            // transcription exceptions propagate and skip the assignments after the finally block.
            resource.Warnings.Add("The images in this DOCX could not be read.");
        }
        finally
        {
            // A failed cleanup (IOException only) is ignored so that it does not replace the
            // result or an exception already in flight.
            try { if (Directory.Exists(tempFolder)) Directory.Delete(tempFolder, true); } catch (IOException) { }
        }

        // When no image produced text, the value is null rather than an empty string.
        resource.TranscriptText = transcript.Length == 0 ? null : transcript.ToString().TrimEnd();
        resource.ProcessedAt = DateTime.UtcNow;
    }
}
