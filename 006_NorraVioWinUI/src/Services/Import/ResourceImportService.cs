/*
 * Builds an ImportedResource from an import request and hands it back with a status and warnings,
 * instead of throwing, for the exception types it catches. CreateResource fills in title, kind and
 * sensitivity before anything can fail, so failed imports still carry them. ImportAsync then
 * checks the path, adds storage-routing warnings, and runs the first registered extractor that
 * accepts the path, copying its text, warnings and extraction record onto the resource. For .docx
 * and .pdf files with media assets requested, it records in the source metadata whether image
 * processing is still pending. Files that no extractor accepts are marked for review.
 */
using System.IO.Compression;
using NorraVio.WinUI.Models;

namespace NorraVio.WinUI.Services.Import;

/// <summary>
/// Detects and extracts resource content without studying, indexing, or generating any AI output.
/// </summary>
public sealed class ResourceImportService : IResourceImportService
{
    private readonly ImportedResourceFileTypeDetector _fileTypeDetector;
    /// <summary>
    /// Order matters: the first service whose CanExtract accepts a path wins, so an earlier
    /// registration shadows later ones for the same extension.
    /// </summary>
    private readonly IReadOnlyList<ITextExtractionService> _textExtractionServices;
    private readonly IImportedResourceStorageRouter _storageRouter;

    public ResourceImportService(
        ImportedResourceFileTypeDetector fileTypeDetector,
        IEnumerable<ITextExtractionService> textExtractionServices,
        IImportedResourceStorageRouter storageRouter,
        ITeacherContextMediaTranscriptionService? imageAnalysis = null)
    {
        _fileTypeDetector = fileTypeDetector;
        _textExtractionServices = textExtractionServices.ToList();
        _storageRouter = storageRouter;
    }

    public async Task<ImportedResource> ImportAsync(
        ImportedResourceRequest request,
        CancellationToken cancellationToken = default)
    {
        // Created before the try so every catch handler returns this same record; an exception
        // thrown by CreateResource itself is not caught here.
        var resource = CreateResource(request);

        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Status goes Created, then Imported, then ends as Failed, ExtractedNoText,
            // ExtractedWithText or NeedsReview on the exits below.
            resource.Status = ImportedResourceStatus.Imported;

            // These two early exits leave ProcessedAt unset, while every later exit stamps it.
            if (string.IsNullOrWhiteSpace(request.FilePath))
            {
                resource.Status = ImportedResourceStatus.Failed;
                resource.Warnings.Add("No file path was provided.");
                return resource;
            }

            if (!File.Exists(request.FilePath))
            {
                resource.Status = ImportedResourceStatus.Failed;
                resource.Warnings.Add("File could not be found.");
                return resource;
            }

            // Runs only once the file is known to exist, so validation failures carry no routing
            // warning.
            AddStorageWarnings(resource);

            var extractionService = _textExtractionServices.FirstOrDefault(service => service.CanExtract(request.FilePath));
            if (extractionService is not null)
            {
                // Exceptions from the extractor propagate to the catch handlers below and turn the
                // whole import into Failed.
                var extraction = await extractionService.ExtractAsync(request.FilePath, cancellationToken);
                extraction.ResourceId = resource.Id;
                resource.ExtractedText = extraction.ResultText;
                resource.Extractions.Add(extraction);
                resource.Warnings.AddRange(extraction.Warnings);
                resource.ProcessedAt = DateTime.UtcNow;
                // Whitespace-only text such as "  \n" counts as no text, giving ExtractedNoText.
                resource.Status = string.IsNullOrWhiteSpace(extraction.ResultText)
                    ? ImportedResourceStatus.ExtractedNoText
                    : ImportedResourceStatus.ExtractedWithText;

                // A .docx is a zip package whose images sit under word/media/;
                // "word/media/image1.png" counts as media, while the directory entry "word/media/"
                // is excluded by the trailing-slash test. A package that cannot be opened as a zip
                // raises InvalidDataException, which the handler below turns into Failed even
                // though text was already extracted.
                if (request.IncludeMediaAssets && Path.GetExtension(request.FilePath).Equals(".docx", StringComparison.OrdinalIgnoreCase))
                {
                    using var document = ZipFile.OpenRead(request.FilePath);
                    var hasEmbeddedMedia = document.Entries.Any(e => e.FullName.StartsWith("word/media/", StringComparison.OrdinalIgnoreCase) && !e.FullName.EndsWith('/'));
                    resource.SourceMetadataJson = ContextDocumentMediaMetadata.SetPending(resource.SourceMetadataJson, hasEmbeddedMedia);
                    if (hasEmbeddedMedia)
                    {
                        resource.Warnings.Add("Text is available for generation. Embedded image analysis is pending; use Process later.");
                    }
                }
                else if (request.IncludeMediaAssets && Path.GetExtension(request.FilePath).Equals(".pdf", StringComparison.OrdinalIgnoreCase))
                {
                    // Pending is true when the extractor reported its image-only-pages warning,
                    // matched by exact string equality, or when no text came out at all.
                    resource.SourceMetadataJson = ContextDocumentMediaMetadata.SetPending(resource.SourceMetadataJson, extraction.Warnings.Contains("Some PDF pages contain image-only content; local scanned-page processing can add reviewed AI text.") || string.IsNullOrWhiteSpace(extraction.ResultText));
                }

                // A .docx or .pdf imported without IncludeMediaAssets returns here with its
                // metadata untouched.
                return resource;
            }

            // No extractor accepted the file, so it keeps no text and gets the detector's
            // unsupported-type warning.
            resource.Status = ImportedResourceStatus.NeedsReview;
            resource.Warnings.Add(_fileTypeDetector.GetUnsupportedWarning(request.FilePath));
            resource.ProcessedAt = DateTime.UtcNow;
            return resource;
        }
        catch (OperationCanceledException)
        {
            resource.Status = ImportedResourceStatus.Failed;
            resource.Warnings.Add("Import was canceled.");
            resource.ProcessedAt = DateTime.UtcNow;
            return resource;
        }
        catch (UnauthorizedAccessException)
        {
            resource.Status = ImportedResourceStatus.Failed;
            resource.Warnings.Add("Access to this file was denied.");
            resource.ProcessedAt = DateTime.UtcNow;
            return resource;
        }
        catch (IOException)
        {
            resource.Status = ImportedResourceStatus.Failed;
            resource.Warnings.Add("File could not be read.");
            resource.ProcessedAt = DateTime.UtcNow;
            return resource;
        }
        catch (InvalidDataException)
        {
            resource.Status = ImportedResourceStatus.Failed;
            resource.Warnings.Add("File could not be read.");
            resource.ProcessedAt = DateTime.UtcNow;
            return resource;
        }
        catch (ArgumentException)
        {
            resource.Status = ImportedResourceStatus.Failed;
            resource.Warnings.Add("File could not be imported.");
            resource.ProcessedAt = DateTime.UtcNow;
            return resource;
        }
        catch (NotSupportedException)
        {
            resource.Status = ImportedResourceStatus.Failed;
            resource.Warnings.Add("File could not be imported.");
            resource.ProcessedAt = DateTime.UtcNow;
            return resource;
        }
    }

    /// <summary>
    /// Example: TitleOverride "  Unit 3  " becomes "Unit 3"; without an override, "notes.docx"
    /// gives "notes"; a bare ".docx" has an empty stem, so the file name itself becomes the title.
    /// </summary>
    private ImportedResource CreateResource(ImportedResourceRequest request)
    {
        var originalFileName = GetFileName(request.FilePath);
        var title = string.IsNullOrWhiteSpace(request.TitleOverride)
            ? Path.GetFileNameWithoutExtension(originalFileName)
            : request.TitleOverride.Trim();
        if (string.IsNullOrWhiteSpace(title))
        {
            title = originalFileName;
        }

        var type = request.Type;
        // StudentWork resources are forced to StudentWork sensitivity whatever the request asked
        // for.
        var sensitivity = type == ImportedResourceType.StudentWork
            ? ImportedResourceSensitivity.StudentWork
            : request.Sensitivity;

        return new ImportedResource
        {
            Title = title,
            OriginalFileName = originalFileName,
            OriginalFilePath = request.FilePath,
            Kind = _fileTypeDetector.DetectKind(request.FilePath),
            Type = type,
            Placement = request.Placement,
            Sensitivity = sensitivity,
            IncludeMediaAssets = request.IncludeMediaAssets,
            Status = ImportedResourceStatus.Created
        };
    }

    /// <summary>
    /// Only the encrypted student route adds a warning; other targets add nothing.
    /// </summary>
    private void AddStorageWarnings(ImportedResource resource)
    {
        var target = _storageRouter.GetStorageTarget(resource);
        if (target == ImportedResourceStorageTarget.EncryptedStudentStorage)
        {
            resource.Warnings.Add("Encrypted student storage route selected. Persistence implementation pending.");
        }
    }

    /// <summary>
    /// Returns an empty name when the path is rejected with ArgumentException, so CreateResource
    /// can run before the path is validated.
    /// </summary>
    private static string GetFileName(string? filePath)
    {
        try
        {
            return Path.GetFileName(filePath)!;
        }
        catch (ArgumentException)
        {
            return string.Empty;
        }
    }
}
