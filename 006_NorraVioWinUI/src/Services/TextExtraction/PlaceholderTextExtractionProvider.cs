/*
 * Supplies text for a context-item extraction job from text already stored for that item; it never
 * reads file contents. ExtractAsync finds the item among the non-workspace context items and
 * prefers the private data record's extracted text over the item's own. It returns success only
 * when that text is non-blank and the item is not metadata-only. Otherwise it picks a failure
 * status in a fixed order: another source kind gives TextRequired, a missing item gives Failed, a
 * PDF, image or audio source gives NotSupported, and metadata-only or blank text gives
 * TextRequired. Every result is flagged as needing Privacy Pass and containing raw student data.
 */
using NorraVio.Models.TextExtraction;
using NorraVio.Repositories;
using NorraVio.WinUI.Models;

namespace NorraVio.WinUI.Services.TextExtraction
{
    public sealed class PlaceholderTextExtractionProvider : ITextExtractionProvider
    {
        /// <summary>
        /// The prefix is matched case-insensitively with StartsWith, so "image/png" and
        /// "IMAGE/webp" both match.
        /// </summary>
        private static readonly string[] ImageMimePrefixes = { "image/" };
        private static readonly string[] AudioMimePrefixes = { "audio/" };
        /// <summary>
        /// Entries include the leading dot because Path.GetExtension returns it that way. They are
        /// checked only when the MIME type alone did not flag the source.
        /// </summary>
        private static readonly string[] UnsupportedExtensions =
        {
            ".pdf", ".png", ".jpg", ".jpeg", ".webp", ".bmp", ".mp3", ".wav", ".m4a", ".aac"
        };
        private readonly ContextItemRepository _contextItemRepository;
        private readonly ContextItemDataRepository _contextItemDataRepository;

        public PlaceholderTextExtractionProvider(
            ContextItemRepository contextItemRepository,
            ContextItemDataRepository contextItemDataRepository)
        {
            _contextItemRepository = contextItemRepository;
            _contextItemDataRepository = contextItemDataRepository;
        }

        public string ProviderName => "Placeholder";

        /// <summary>
        /// Accepts every source kind, MIME type and file name, so TextExtractionService always goes
        /// on to call ExtractAsync, and the per-file decisions are made there.
        /// </summary>
        public bool CanExtract(string sourceKind, string? mimeType, string? fileName)
        {
            return true;
        }

        public Task<ExtractedTextResult> ExtractAsync(
            TextExtractionJob job,
            CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Only jobs whose source kind is ContextItem, in any letter case, can be served. Any
            // other kind returns TextRequired without touching either repository.
            if (!string.Equals(job.SourceKind, "ContextItem", StringComparison.OrdinalIgnoreCase))
            {
                return Task.FromResult(Failure(
                    job,
                    "TextRequired",
                    "No extracted text is available. Text extraction is required before Privacy Pass."));
            }

            // A linear scan with a case-insensitive id match. An item that is not in the
            // non-workspace set is reported the same way as one that no longer exists.
            var item = _contextItemRepository.GetAllNonWorkspace()
                .FirstOrDefault(candidate => string.Equals(candidate.Id, job.SourceReferenceId, StringComparison.OrdinalIgnoreCase));

            if (item is null)
            {
                return Task.FromResult(Failure(
                    job,
                    "Failed",
                    "Text extraction could not run because the source item is no longer available."));
            }

            var privateData = _contextItemDataRepository.GetByContextItemId(item.Id);
            // The private record's text wins when it is non-blank, and the chosen value is
            // trimmed. For example, (null, "  essay ") gives "essay".
            var extractedText = FirstNonEmpty(privateData?.ExtractedText, item.ExtractedText);
            // Stored text is ignored for metadata-only items, which fall through to the checks
            // below.
            if (!string.IsNullOrWhiteSpace(extractedText) && !item.IsMetadataOnly)
            {
                return Task.FromResult(new ExtractedTextResult
                {
                    Success = true,
                    ExtractedText = extractedText,
                    SourceKind = job.SourceKind,
                    SourceReferenceId = job.SourceReferenceId,
                    Status = "Completed",
                    RequiresPrivacyPass = true,
                    ContainsRawStudentData = true,
                    Warnings = ["Raw extracted student text is available. Run Privacy Pass before feedback."]
                });
            }

            // This runs before the metadata-only test, so a metadata-only PDF reports NotSupported
            // rather than TextRequired.
            if (IsUnsupportedBinarySource(item, job))
            {
                return Task.FromResult(Failure(
                    job,
                    "NotSupported",
                    "Text extraction for this file type is not implemented yet. OCR is not implemented yet for this file type. The file contents were not read."));
            }

            if (item.IsMetadataOnly)
            {
                return Task.FromResult(Failure(
                    job,
                    "TextRequired",
                    "This file is metadata-only. Text extraction is required before Privacy Pass. The file contents were not read."));
            }

            return Task.FromResult(Failure(
                job,
                "TextRequired",
                "No extracted text is available. Text extraction is required before Privacy Pass."));
        }

        /// <summary>
        /// Builds a failed result marked as a placeholder, with the message repeated as its only
        /// warning.
        /// </summary>
        private static ExtractedTextResult Failure(TextExtractionJob job, string status, string message)
        {
            return new ExtractedTextResult
            {
                Success = false,
                ErrorMessage = message,
                SourceKind = job.SourceKind,
                SourceReferenceId = job.SourceReferenceId,
                Status = status,
                IsPlaceholder = true,
                RequiresPrivacyPass = true,
                ContainsRawStudentData = true,
                Warnings = [message]
            };
        }

        /// <summary>
        /// Decides by MIME type first, taking the job's value over the item's. It then falls back
        /// to the extension of the first non-blank of the job file name, item path and display
        /// name. For example, a blank MIME type with file name "scan.JPG" gives ".JPG", which
        /// matches ".jpg" ignoring case.
        /// </summary>
        private static bool IsUnsupportedBinarySource(ContextItem item, TextExtractionJob job)
        {
            var mimeType = FirstNonEmpty(job.MimeType, item.MimeType);
            // mimeType is never null here because FirstNonEmpty returns an empty string, and an
            // empty string matches no prefix.
            if (string.Equals(mimeType, "application/pdf", StringComparison.OrdinalIgnoreCase) ||
                ImageMimePrefixes.Any(prefix => mimeType.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) ||
                AudioMimePrefixes.Any(prefix => mimeType.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)))
            {
                return true;
            }

            string path = FirstNonEmpty(job.FileName, item.FilePath, item.DisplayName);
            try
            {
                var extension = Path.GetExtension(path);
                return UnsupportedExtensions.Any(candidate => string.Equals(candidate, extension, StringComparison.OrdinalIgnoreCase));
            }
            catch (ArgumentException)
            {
                // If Path.GetExtension throws ArgumentException, the source is treated as
                // supported.
                return false;
            }
        }

        /// <summary>
        /// Returns the first value that is not null, empty or whitespace, trimmed. When none
        /// qualifies it returns an empty string rather than null.
        /// </summary>
        private static string FirstNonEmpty(params string?[] values)
        {
            foreach (var value in values)
            {
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return value.Trim();
                }
            }

            return string.Empty;
        }
    }
}
