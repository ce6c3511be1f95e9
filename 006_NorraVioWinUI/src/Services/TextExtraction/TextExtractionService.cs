/*
 * Coordinates text extraction for student work items and context items, recording each provider
 * run as a stored job. A work item is first served from text it already holds:
 * Privacy-Pass-filtered text, then raw extracted text. Only when it has neither but points to a
 * source context item does extraction go through ExtractForContextItemAsync. That method inserts a
 * Pending job, marks it Running, asks the injected provider for a result, and writes the outcome
 * to the job and, when a work item id is given, to the stored work item. Temporary-artifact
 * cleanup runs after a completed run or a non-cancellation exception.
 */
using NorraVio.Models;
using NorraVio.Models.TextExtraction;
using NorraVio.Repositories;
using NorraVio.WinUI.Models;

namespace NorraVio.WinUI.Services.TextExtraction
{
    public sealed class TextExtractionService
    {
        private readonly TextExtractionJobRepository _jobRepository;
        private readonly StudentWorkItemRepository _studentWorkItemRepository;
        private readonly ContextItemRepository _contextItemRepository;
        private readonly ITextExtractionProvider _provider;
        private readonly TemporaryArtifactService _temporaryArtifactService;

        public TextExtractionService(
            TextExtractionJobRepository jobRepository,
            StudentWorkItemRepository studentWorkItemRepository,
            ContextItemRepository contextItemRepository,
            ITextExtractionProvider provider,
            TemporaryArtifactService temporaryArtifactService)
        {
            _jobRepository = jobRepository;
            _studentWorkItemRepository = studentWorkItemRepository;
            _contextItemRepository = contextItemRepository;
            _provider = provider;
            _temporaryArtifactService = temporaryArtifactService;
        }

        /// <summary>
        /// Loads the work item by id and hands it to the overload below. A missing item returns a
        /// Failed result without creating a job.
        /// </summary>
        public Task<ExtractedTextResult> ExtractForStudentWorkItemAsync(
            string? evaluationId,
            string studentWorkItemId,
            CancellationToken cancellationToken = default)
        {
            var item = _studentWorkItemRepository.GetById(studentWorkItemId);
            if (item is null)
            {
                return Task.FromResult(Failure(
                    "StudentWorkItem",
                    studentWorkItemId,
                    "Failed",
                    "Text extraction could not run because the student work item is no longer available."));
            }

            return ExtractForStudentWorkItemAsync(evaluationId, item, cancellationToken);
        }

        /// <summary>
        /// Updates the passed item's extraction fields in memory as it goes. A delegated extraction
        /// also writes those fields through the work item repository.
        /// </summary>
        public async Task<ExtractedTextResult> ExtractForStudentWorkItemAsync(
            string? evaluationId,
            StudentWorkItem item,
            CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Filtered text counts only once Privacy Pass is marked complete. It is returned with
            // both the Privacy Pass flag and the raw-data flag off.
            if (!string.IsNullOrWhiteSpace(item.FilteredText) && item.PrivacyPassCompleted)
            {
                item.TextExtractionStatus = "NotRequired";
                return new ExtractedTextResult
                {
                    Success = true,
                    ExtractedText = item.FilteredText,
                    SourceKind = "StudentWorkItem",
                    SourceReferenceId = item.Id,
                    Status = "NotRequired",
                    RequiresPrivacyPass = false,
                    ContainsRawStudentData = false,
                    Warnings = ["Privacy Pass is already complete; no extraction is required."]
                };
            }

            // Raw text already on the item is reused without creating a job, but it is still
            // flagged as needing Privacy Pass.
            if (!string.IsNullOrWhiteSpace(item.ExtractedText))
            {
                item.TextExtractionStatus = "Completed";
                return new ExtractedTextResult
                {
                    Success = true,
                    ExtractedText = item.ExtractedText,
                    SourceKind = "StudentWorkItem",
                    SourceReferenceId = item.Id,
                    Status = "Completed",
                    RequiresPrivacyPass = true,
                    ContainsRawStudentData = true,
                    Warnings = ["Raw extracted student text is available. Run Privacy Pass before feedback."]
                };
            }

            // Without a source reference there is nothing to extract from, so no job is created.
            if (string.IsNullOrWhiteSpace(item.SourceReferenceId))
            {
                item.TextExtractionStatus = "TextRequired";
                return Failure(
                    "StudentWorkItem",
                    item.Id,
                    "TextRequired",
                    "No source file or note is attached. Text extraction is required before Privacy Pass.");
            }

            // A blank evaluation id is passed as null, so the job never stores whitespace as its
            // evaluation id.
            var result = await ExtractForContextItemAsync(item.SourceReferenceId, string.IsNullOrWhiteSpace(evaluationId) ? null : evaluationId, item.Id, cancellationToken);
            // Status and job id are copied even on failure. Text and timestamp are copied only on
            // success, so a failed run leaves ExtractedText blank and TextExtractedAt unchanged.
            item.TextExtractionStatus = result.Status;
            item.TextExtractionJobId = result.JobId;
            if (result.Success)
            {
                item.ExtractedText = result.ExtractedText;
                item.TextExtractedAt = DateTime.UtcNow;
            }

            return result;
        }

        /// <summary>
        /// Every call past the blank-id check inserts a job, even when the context item cannot be
        /// found. In that case FileName and MimeType stay null and the provider decides the
        /// outcome.
        /// </summary>
        public async Task<ExtractedTextResult> ExtractForContextItemAsync(
            string contextItemId,
            string? evaluationId,
            string? studentWorkItemId,
            CancellationToken cancellationToken = default)
        {
            // A cancellation detected here happens before any job is inserted.
            cancellationToken.ThrowIfCancellationRequested();
            if (string.IsNullOrWhiteSpace(contextItemId))
            {
                return Failure("ContextItem", string.Empty, "TextRequired", "No source item is available. Text extraction is required before Privacy Pass.");
            }

            var item = _contextItemRepository.GetAllNonWorkspace().FirstOrDefault(candidate => string.Equals(candidate.Id, contextItemId, StringComparison.OrdinalIgnoreCase));
            var job = new TextExtractionJob
            {
                SourceKind = "ContextItem",
                SourceReferenceId = contextItemId,
                EvaluationId = evaluationId,
                StudentWorkItemId = studentWorkItemId,
                Status = "Pending",
                Provider = _provider.ProviderName,
                FileName = ResolveFileName(item?.FilePath, item?.DisplayName),
                MimeType = item?.MimeType,
                CreatedAt = DateTime.UtcNow
            };
            // The job is inserted before the try block, so it is stored as Pending before its
            // status moves to Running.
            _jobRepository.Insert(job);

            try
            {
                job.Status = "Running";
                job.StartedAt = DateTime.UtcNow;
                _jobRepository.Update(job);

                ExtractedTextResult result;
                // A provider that declines the source produces NotSupported without ExtractAsync
                // being called.
                if (!_provider.CanExtract(job.SourceKind, job.MimeType, job.FileName))
                {
                    result = Failure(job.SourceKind, job.SourceReferenceId, "NotSupported", "Text extraction for this file type is not implemented yet.");
                }
                else
                {
                    result = await _provider.ExtractAsync(job, cancellationToken);
                }

                // The job id is attached to the returned result so the caller can link the work
                // item to this job.
                result.JobId = job.Id;
                job.Status = result.Status;
                job.ErrorMessage = result.Success ? null : result.ErrorMessage;
                // Warnings are stored as one newline-separated string; two warnings become two
                // lines.
                job.Warnings = string.Join(Environment.NewLine, result.Warnings);
                job.CompletedAt = DateTime.UtcNow;
                _jobRepository.Update(job);

                // Persists the outcome on the stored work item. Text and completion time are
                // written only on success and passed as null otherwise.
                if (!string.IsNullOrWhiteSpace(studentWorkItemId))
                {
                    _studentWorkItemRepository.UpdateExtractionFields(
                        studentWorkItemId,
                        result.Success ? result.ExtractedText : null,
                        result.Status,
                        job.Id,
                        result.Success ? job.CompletedAt : null);
                }

                await _temporaryArtifactService.CleanupTemporaryArtifactsAsync(job.Id);
                return result;
            }
            catch (OperationCanceledException)
            {
                // Cancellation propagates to the caller instead of becoming a Failed result, and
                // cleanup is not run on this path.
                throw;
            }
            catch (Exception ex)
            {
                // Any other exception marks the job Failed. The exception message is kept only in
                // the job's Warnings, while the returned result carries a generic message.
                job.Status = "Failed";
                job.ErrorMessage = "Text extraction failed.";
                job.Warnings = ex.Message;
                job.CompletedAt = DateTime.UtcNow;
                _jobRepository.Update(job);
                await _temporaryArtifactService.CleanupTemporaryArtifactsAsync(job.Id);
                return new ExtractedTextResult
                {
                    Success = false,
                    ErrorMessage = "Text extraction failed.",
                    SourceKind = job.SourceKind,
                    SourceReferenceId = job.SourceReferenceId,
                    Status = "Failed",
                    JobId = job.Id,
                    IsPlaceholder = true,
                    RequiresPrivacyPass = true,
                    ContainsRawStudentData = true,
                    Warnings = ["Text extraction failed."]
                };
            }
        }

        private static ExtractedTextResult Failure(string sourceKind, string sourceReferenceId, string status, string message)
        {
            return new ExtractedTextResult
            {
                Success = false,
                ErrorMessage = message,
                SourceKind = sourceKind,
                SourceReferenceId = sourceReferenceId,
                Status = status,
                IsPlaceholder = true,
                RequiresPrivacyPass = true,
                ContainsRawStudentData = true,
                Warnings = [message]
            };
        }

        /// <summary>
        /// Uses the file path when it is non-blank, otherwise the display name, and strips any
        /// directory part, so "C:\work\essay.docx" becomes "essay.docx". It returns null when both
        /// are blank.
        /// </summary>
        private static string? ResolveFileName(string? filePath, string? displayName)
        {
            var source = string.IsNullOrWhiteSpace(filePath) ? displayName : filePath;
            if (string.IsNullOrWhiteSpace(source))
            {
                return null;
            }

            try
            {
                return Path.GetFileName(source);
            }
            catch (ArgumentException)
            {
                // If Path.GetFileName throws ArgumentException, the unmodified source is returned.
                return source;
            }
        }
    }
}
