/*
 * Turns teacher-supplied images and scanned PDFs into AI-generated transcripts for context items,
 * and maps raw pipeline warnings to teacher-facing messages. ProcessTeacherContextMediaCoreAsync
 * sends a MixedPdf resource through the PDF page service and any other resource through the image
 * transcription service. It drops the result if the item changed during the await. With no text,
 * it parks the item in Ready or NeedsRuntimeLicence; otherwise it stores a generated transcript,
 * persists it and may project structured material. Warnings, labels and the predicates that pick
 * image, audio and reprocess candidates all work by case-insensitive substring matching, so
 * wording written by one helper is read back by another.
 */
using System.Text.RegularExpressions;
using NorraVio.Models;
using NorraVio.Models.PdfProcessing;
using NorraVio.Repositories;
using NorraVio.WinUI.Infrastructure;
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Services;
using NorraVio.WinUI.Services.Audio;
using NorraVio.WinUI.Services.Import;

namespace NorraVio.WinUI.ViewModels;

public sealed partial class ContextManagerViewModel : ViewModelBase
{
    /// <summary>
    /// The item is expected to be in Processing state when the awaited work ends; otherwise the
    /// result is dropped silently. allowProjection gates structured-material creation, and a
    /// non-blank successStatus replaces the usual success text unless some warning text contains
    /// "guessed".
    /// </summary>
    private async Task ProcessTeacherContextMediaCoreAsync(
        ContextItem item,
        CancellationToken cancellationToken,
        TeacherContextMediaTranscriptionRequest? request,
        bool allowProjection,
        string? successStatus)
    {
        // The resource is built fresh from the item, so extractions and warnings added below live
        // on this local object; only the item is persisted directly.
        var resource = CreateImportedResourceFromContextItem(item);
        if (!_teacherContextMediaTranscriptionService.CanTranscribe(resource))
        {
            // Unsupported media goes to Ready rather than Failed, with the reason passed to the
            // transition and a teacher message that always speaks of an image.
            ContextProcessingTransitionService.TryTransition(
                item,
                ContextProcessingState.Ready,
                "Media type is not supported");
            item.ProcessingMessage = "This image cannot be processed here.";
            item.UpdatedAt = DateTime.UtcNow;
            _contextManagerService.PersistUpdatedItem(item);
            StatusText = item.ProcessingMessage;
            RaiseSelectionPropertiesChanged();
            NotifyContextChanged();
            return;
        }

        ImportedResourceExtraction extraction;
        if (resource.Kind == ImportedResourceKind.MixedPdf)
        {
            // The callback formats one status line per update; for page 3 with 2 of 5 done it
            // shows "Processing PDF page 3 (2/5)...".
            var progress = new Progress<PdfPageProcessingProgress>(update =>
            {
                item.ProcessingMessage =
                    $"Processing PDF page {update.CurrentPageNumber} ({update.CompletedPages}/{update.TotalPages})...";
                StatusText = item.ProcessingMessage;
            });
            // Teacher-reviewed page text is handed to the PDF service only when the whole
            // transcript is marked reviewed; otherwise an empty map is passed.
            var reviewedPages = HasTeacherReviewedTranscript(item)
                ? ExtractReviewedPdfPageText(item.TranscriptText)
                : new Dictionary<int, string>();
            var pdfResult = await _teacherPdfPageProcessingService.ProcessAsync(
                resource,
                new TeacherPdfProcessingRequest
                {
                    ExistingReviewedPageText = reviewedPages
                },
                progress,
                cancellationToken);
            // This metadata write happens before the staleness check below, so it stays on the
            // item even when the rest of the result is discarded.
            item.MetadataJson = ContextPdfIntakeMetadata.Store(item.MetadataJson, item.FilePath, pdfResult);
            // The extraction counts as AI-generated if at least one page had a successful vision
            // pass.
            extraction = new ImportedResourceExtraction
            {
                ResourceId = resource.Id,
                Method = "TeacherContextScannedPdfPageProcessing",
                ResultText = pdfResult.MergedTranscript,
                IsAiGenerated = pdfResult.Pages.Any(page => page.VisionSucceeded)
            };
            // Page warnings are prefixed with their page number, such as "Page 2: low-resolution",
            // and deduplicated case-insensitively before the overall message is appended.
            extraction.Warnings.AddRange(pdfResult.Pages
                .SelectMany(page => page.Warnings.Select(warning => $"Page {page.PageNumber}: {warning}"))
                .Distinct(StringComparer.OrdinalIgnoreCase));
            if (!string.IsNullOrWhiteSpace(pdfResult.Message))
            {
                extraction.Warnings.Add(pdfResult.Message);
            }
        }
        else
        {
            // The request is completed with a default Auto mode and a teacher language before
            // transcription.
            extraction = await _teacherContextMediaTranscriptionService.TranscribeAsync(
                resource,
                PrepareTeacherContextImageRequest(request),
                cancellationToken);
        }
        // Guards against state that changed during the await: removal, exclusion, cancellation, or
        // another path moving the item out of Processing. Nothing is persisted or announced in
        // that case.
        if (item.IsPendingRemoval ||
            _contextManagerService.IsExcluded(item.Id) ||
            cancellationToken.IsCancellationRequested ||
            item.ProcessingState != ContextProcessingState.Processing)
        {
            return;
        }

        // Links the extraction to this resource whichever branch produced it.
        extraction.ResourceId = resource.Id;
        resource.Extractions.Add(extraction);
        resource.Warnings.AddRange(extraction.Warnings);
        // Computed before the empty-text branch, so both the failure and the success paths show
        // this message.
        item.ProcessingMessage = BuildTeacherFacingImageProcessingMessage(extraction.Warnings, !string.IsNullOrWhiteSpace(extraction.ResultText));
        item.UpdatedAt = DateTime.UtcNow;

        if (string.IsNullOrWhiteSpace(extraction.ResultText))
        {
            // Runtime problems are detected by keywords in raw warnings; these same keywords make
            // IsBlockingImageProcessingWarning treat the warning as blocking.
            var needsVisionRuntime = extraction.Warnings.Any(warning =>
                warning.Contains("LocalVisionNotVerified", StringComparison.OrdinalIgnoreCase)
                || warning.Contains("Test image processing", StringComparison.OrdinalIgnoreCase));
            var visionRuntimeCrashed = extraction.Warnings.Any(warning =>
                warning.Contains("local vision model crashed", StringComparison.OrdinalIgnoreCase)
                || warning.Contains("ControlledLlamaCppVisionServerCrash", StringComparison.OrdinalIgnoreCase));
            // A crash or missing verification sends the item to NeedsRuntimeLicence, and crash
            // wins when picking the reason; any other empty result returns it to Ready.
            ContextProcessingTransitionService.TryTransition(
                item,
                visionRuntimeCrashed || needsVisionRuntime ? ContextProcessingState.NeedsRuntimeLicence : ContextProcessingState.Ready,
                visionRuntimeCrashed ? "Vision runtime crashed" : needsVisionRuntime ? "Vision runtime verification is required" : "Vision processing returned no text");
            // PDFs are always labelled "OCR required", which HasPdfPagesRequiringVision later
            // matches, so the PDF stays a media candidate for reprocessing.
            item.DescriptionLine1 = resource.Kind == ImportedResourceKind.MixedPdf
                ? GetFileTypeLabel(item) + " - OCR required"
                : visionRuntimeCrashed || needsVisionRuntime ? GetFileTypeLabel(item) + " - Processing failed" : GetFileTypeLabel(item) + " - Not processed";
            _contextManagerService.PersistUpdatedItem(item);
            StatusText = item.ProcessingMessage;
            RaiseSelectionPropertiesChanged();
            NotifyContextChanged();
            return;
        }

        resource.TranscriptText = extraction.ResultText;
        resource.ProcessedAt = DateTime.UtcNow;
        resource.Status = ImportedResourceStatus.Extracted;
        // Raw warnings are mapped to teacher wording, blanks removed and duplicates merged;
        // several raw warnings often collapse to one sentence.
        var teacherWarnings = extraction.Warnings
            .Select(ToTeacherFacingImageWarning)
            .Where(warning => !string.IsNullOrWhiteSpace(warning))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        var transcriptPreview = BuildFullImageTranscriptText(extraction.Method, extraction.ResultText, teacherWarnings);
        // The source label is "Image" for images and the enum name for other kinds, for example
        // "MixedPdf".
        var transcriptResult = ContextTranscriptTransitionService.CompleteGenerated(
            item,
            transcriptPreview,
            DateTimeOffset.UtcNow,
            resource.Kind == ImportedResourceKind.Image ? "Image" : resource.Kind.ToString(),
            extraction.Method);
        // On a rejected transition the item is marked failed and persisted with the service's
        // message, and no preview or token estimate is computed.
        if (!transcriptResult.Success)
        {
            ContextTranscriptTransitionService.MarkProcessingFailed(item, DateTimeOffset.UtcNow);
            item.ProcessingMessage = transcriptResult.Message;
            _contextManagerService.PersistUpdatedItem(item);
            StatusText = transcriptResult.Message;
            RaiseSelectionPropertiesChanged();
            NotifyContextChanged();
            return;
        }

        // These fields read item.TranscriptText, not transcriptPreview. The token estimate is
        // characters divided by four with a floor of 1: 2000 characters give 500 and an empty
        // transcript gives 1.
        item.ExtractedPreview = CreatePreview(item.TranscriptText, 500);
        item.Summary = item.ExtractedPreview;
        item.TokenEstimate = Math.Max(1, (item.TranscriptText?.Length ?? 0) / 4);
        // The label depends on the method: description, auto-process, or a plain transcript for
        // any other method.
        item.DescriptionLine1 = string.Equals(extraction.Method, "TeacherContextImageDescription", StringComparison.OrdinalIgnoreCase)
            ? GetFileTypeLabel(item) + " - AI description"
            : string.Equals(extraction.Method, "TeacherContextImageAutoProcess", StringComparison.OrdinalIgnoreCase)
                ? GetFileTypeLabel(item) + " - AI processed"
                : GetFileTypeLabel(item) + " - AI transcript";

        // Failure to persist the transcript throws to the caller instead of setting a status, so
        // no projection runs for unsaved data.
        if (!_contextManagerService.PersistUpdatedItemWithData(item))
        {
            throw new InvalidOperationException("Generated transcript could not be persisted.");
        }

        // Without projection a placeholder result is used; its MaterialCreated keeps its default,
        // so the status below falls through to the later branches.
        var projectionResult = allowProjection
            ? _importedActivityMaterialProjectionService.ProjectIfDetected(resource, CreateImportedResourceRequestFromContextItem(item))
            : new ImportedActivityMaterialProjectionResult { Message = "Image description does not create structured material in v0." };
        if (allowProjection && projectionResult.MaterialCreated && projectionResult.ProjectedMaterial is not null)
        {
            AddProjectedMaterialToContext(
                projectionResult.ProjectedMaterial,
                "Structured imported activity material created from AI-generated transcript; review required.");
        }

        // The item is persisted again so changes made during projection are saved too.
        _contextManagerService.PersistContextItemData(item);
        _contextManagerService.PersistUpdatedItem(item);
        var needsReviewByUncertainty = teacherWarnings.Any(warning =>
            warning.Contains("guessed", StringComparison.OrdinalIgnoreCase));
        // Status precedence: guessed content first, then the caller's successStatus, then created
        // material, then the auto-process method, then the generic transcript text.
        StatusText = needsReviewByUncertainty
            ? "Image processed. Review required. Some parts may be guessed. Please check the image."
            : !string.IsNullOrWhiteSpace(successStatus)
                ? successStatus
                : projectionResult.MaterialCreated
                    ? "Image transcript processed and structured material created. Review required."
                    : string.Equals(extraction.Method, "TeacherContextImageAutoProcess", StringComparison.OrdinalIgnoreCase)
                        ? "Image processed. Review required."
                    : "Image transcript processed. Review required.";
        RaiseSelectionPropertiesChanged();
        NotifyContextChanged();
    }
    /// <summary>
    /// A null request becomes an Auto-mode request. A supplied request is modified in place when
    /// its language is blank.
    /// </summary>
    private TeacherContextMediaTranscriptionRequest PrepareTeacherContextImageRequest(TeacherContextMediaTranscriptionRequest? request)
    {
        var effective = request ?? new TeacherContextMediaTranscriptionRequest
        {
            Mode = TeacherContextImageProcessingMode.Auto
        };
        if (string.IsNullOrWhiteSpace(effective.RequestedTeacherLanguage))
        {
            effective.RequestedTeacherLanguage = ResolveTeacherContextImageLanguage();
        }

        return effective;
    }

    /// <summary>
    /// An active classroom's instruction language wins, trimmed; otherwise the first user profile's
    /// UI language is mapped to a language name.
    /// </summary>
    private string ResolveTeacherContextImageLanguage()
    {
        if (!string.IsNullOrWhiteSpace(_activeTeachingContextService.ActiveClassroomId))
        {
            var classroom = _classroomRepository.GetById(_activeTeachingContextService.ActiveClassroomId);
            if (!string.IsNullOrWhiteSpace(classroom?.InstructionLanguage))
            {
                return classroom.InstructionLanguage.Trim();
            }
        }

        var profile = _userProfileRepository.GetFirst();
        return ResolveUiLanguageName(profile?.UiLanguage);
    }

    /// <summary>
    /// Input is trimmed and lowercased, so "EN-GB " gives "English". Empty, null or unlisted values
    /// fall back to "German".
    /// </summary>
    private static string ResolveUiLanguageName(string? uiLanguage)
    {
        var normalized = (uiLanguage ?? string.Empty).Trim().ToLowerInvariant();
        return normalized switch
        {
            "de" or "de-de" or "german" or "deutsch" => "German",
            "fr" or "fr-fr" or "french" or "francais" or "français" => "French",
            "es" or "es-es" or "spanish" or "espanol" or "español" => "Spanish",
            "it" or "it-it" or "italian" or "italiano" => "Italian",
            "en" or "en-us" or "en-gb" or "english" => "English",
            _ => "German"
        };
    }

    /// <summary>
    /// Each guard sets StatusText and returns false with item left null; the checks run in order:
    /// selection, then student work or private content, then image extension.
    /// </summary>
    private bool TryGetSelectedTeacherImageToolItem(string toolName, out ContextItem item)
    {
        item = null!;
        if (!HasSelectedItem || SelectedItem is null)
        {
            StatusText = "Select an image in the Context Manager first.";
            return false;
        }

        if (SelectedItem.SourceKind == ContextSourceKind.StudentWork || LooksPrivateForImageTool(SelectedItem))
        {
            StatusText = toolName + " is not available for student work or private images.";
            return false;
        }

        if (!TeacherContextMediaTranscriptionService.IsImageFile(SelectedItem.FilePath))
        {
            StatusText = "This tool needs an image. Please select a PNG, JPEG, or WebP image.";
            return false;
        }

        item = SelectedItem;
        return true;
    }

    /// <summary>
    /// The first matching rule wins, so order matters. "Model output truncated" hits the incomplete
    /// rule before the "model" rule and becomes the Reprocess hint. Unmatched text falls back to
    /// the review reminder; blank input gives an empty string.
    /// </summary>
    private static string ToTeacherFacingImageWarning(string warning)
    {
        if (string.IsNullOrWhiteSpace(warning))
        {
            return string.Empty;
        }

        if (warning.Contains("could not be fully verified", StringComparison.OrdinalIgnoreCase)
            || warning.Contains("not fully verified", StringComparison.OrdinalIgnoreCase)
            || warning.Contains("review recommended", StringComparison.OrdinalIgnoreCase))
        {
            return "AI transcription: review recommended.";
        }

        if (warning.Contains("LocalVisionNotVerified", StringComparison.OrdinalIgnoreCase)
            || warning.Contains("Test image processing", StringComparison.OrdinalIgnoreCase))
        {
            // This replacement still contains "Test image processing", so it keeps counting as
            // blocking after mapping.
            return "Image processing needs a Vision runtime test. Open Settings > Image/Vision, then select Test image processing.";
        }

        // Blocking warnings keep their raw text, trimmed, so the IsBlockingImageProcessingWarning
        // filter in BuildTeacherFacingImageProcessingMessage still matches them after mapping.
        if (IsBlockingImageProcessingWarning(warning))
        {
            return warning.Trim();
        }

        if (warning.Contains("incomplete", StringComparison.OrdinalIgnoreCase)
            || warning.Contains("uncertain", StringComparison.OrdinalIgnoreCase)
            || warning.Contains("guessed", StringComparison.OrdinalIgnoreCase)
            || warning.Contains("truncated", StringComparison.OrdinalIgnoreCase))
        {
            return "AI transcription may be incomplete or uncertain. Review the text or try Reprocess.";
        }

        if (warning.Contains("quality", StringComparison.OrdinalIgnoreCase)
            || warning.Contains("crop", StringComparison.OrdinalIgnoreCase)
            || warning.Contains("low-resolution", StringComparison.OrdinalIgnoreCase)
            || warning.Contains("hard to read", StringComparison.OrdinalIgnoreCase)
            || warning.Contains("not read reliably", StringComparison.OrdinalIgnoreCase)
            || warning.Contains("could not be read reliably", StringComparison.OrdinalIgnoreCase))
        {
            return "Some text may not have been read reliably. Try a clearer image, a smaller crop, or Reprocess.";
        }

        if (warning.Contains("Image understanding", StringComparison.OrdinalIgnoreCase)
            || warning.Contains("provider", StringComparison.OrdinalIgnoreCase)
            || warning.Contains("model", StringComparison.OrdinalIgnoreCase))
        {
            // Contains "not available", so this mapped text is also treated as blocking when there
            // is no output.
            return "Image processing is not available yet.";
        }

        return "AI transcription: review recommended.";
    }

    /// <summary>
    /// Without readable output, only mapped warnings that are blocking are joined with spaces, with
    /// a generic Reprocess hint when none remain. With output, the incomplete hint outranks the
    /// reliability hint, which outranks the review reminder.
    /// </summary>
    private static string BuildTeacherFacingImageProcessingMessage(IReadOnlyList<string> warnings, bool hasReadableOutput)
    {
        if (!hasReadableOutput)
        {
            var blocking = warnings
                .Select(ToTeacherFacingImageWarning)
                .Where(IsBlockingImageProcessingWarning)
                .Distinct(StringComparer.OrdinalIgnoreCase);
            var joined = string.Join(" ", blocking);
            return string.IsNullOrWhiteSpace(joined) ? "Processing failed. Try Reprocess." : joined;
        }

        var cleaned = warnings
            .Select(ToTeacherFacingImageWarning)
            .Where(warning => !string.IsNullOrWhiteSpace(warning))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (cleaned.Any(warning => warning.Contains("incomplete or uncertain", StringComparison.OrdinalIgnoreCase)))
        {
            return "AI transcription may be incomplete or uncertain. Review the text or try Reprocess.";
        }

        if (cleaned.Any(warning => warning.Contains("not have been read reliably", StringComparison.OrdinalIgnoreCase)))
        {
            return "Some text may not have been read reliably. Try a clearer image, a smaller crop, or Reprocess.";
        }

        return "AI transcription: review recommended.";
    }

    /// <summary>
    /// A plain substring list; broad entries such as "private", "not available" and "vision model"
    /// make many warnings count as blocking.
    /// </summary>
    private static bool IsBlockingImageProcessingWarning(string warning)
    {
        if (string.IsNullOrWhiteSpace(warning))
        {
            return false;
        }

        return warning.Contains("mmproj", StringComparison.OrdinalIgnoreCase)
            || warning.Contains("LocalVisionNotVerified", StringComparison.OrdinalIgnoreCase)
            || warning.Contains("Test image processing", StringComparison.OrdinalIgnoreCase)
            || warning.Contains("server crash", StringComparison.OrdinalIgnoreCase)
            || warning.Contains("ControlledLlamaCppVisionServerCrash", StringComparison.OrdinalIgnoreCase)
            || warning.Contains("local vision model crashed", StringComparison.OrdinalIgnoreCase)
            || warning.Contains("vision model", StringComparison.OrdinalIgnoreCase)
            || warning.Contains("not available", StringComparison.OrdinalIgnoreCase)
            || warning.Contains("student work", StringComparison.OrdinalIgnoreCase)
            || warning.Contains("private", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// string.Join treats null fields as empty, so missing values only add separators. Any of the
    /// three phrases in any field marks the item private.
    /// </summary>
    private static bool LooksPrivateForImageTool(ContextItem item)
    {
        var combined = string.Join(' ', new[]
        {
            item.DisplayName,
            item.RubricKey,
            item.DescriptionLine1,
            item.DescriptionLine2,
            item.ProcessingMessage
        });

        return combined.Contains("private", StringComparison.OrdinalIgnoreCase)
            || combined.Contains("personal data", StringComparison.OrdinalIgnoreCase)
            || combined.Contains("contains personal", StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// An item counts as a crop candidate when it is not student work, not flagged private by
    /// keywords, and has an image file path.
    /// </summary>
    public static bool IsTeacherContextImageCropCandidate(ContextItem item)
    {
        return item is not null
            && item.SourceKind != ContextSourceKind.StudentWork
            && !LooksPrivateForImageTool(item)
            && TeacherContextMediaTranscriptionService.IsImageFile(item.FilePath);
    }

    /// <summary>
    /// Uses the same student-work and privacy exclusions as image items, with the audio check
    /// delegated to the media-kind resolver.
    /// </summary>
    public static bool IsTeacherContextAudioCandidate(ContextItem item)
    {
        return item is not null
            && item.SourceKind != ContextSourceKind.StudentWork
            && !LooksPrivateForImageTool(item)
            && ContextItemMediaKindResolver.IsAudioContextItem(item);
    }

    /// <summary>
    /// AreaNumber is 1-based: area 3 without a segment label gives "--- Selected Area C ---", then
    /// a blank line, then the trimmed text. With neither label nor area number the header reads
    /// "Transcript".
    /// </summary>
    private static string BuildSelectedAreaTranscriptSection(ImageCropSelectionResult selection, string resultText, IReadOnlyList<string> warnings)
    {
        var label = string.IsNullOrWhiteSpace(selection.SegmentLabel)
            ? (selection.AreaNumber > 0 ? "Selected Area " + CreateStableAreaLabel(selection.AreaNumber - 1) : "Transcript")
            : "Selected Area " + selection.SegmentLabel;
        var lines = new List<string>
        {
            "--- " + label + " ---"
        };
        lines.Add(string.Empty);
        lines.Add(resultText.Trim());
        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// The header names the kind of output, and the warnings line and guessed notice come next only
    /// when they apply. A blank line separates them from the trimmed result.
    /// </summary>
    private static string BuildFullImageTranscriptText(string method, string resultText, IReadOnlyList<string> warnings)
    {
        var title = method.Contains("ScannedPdf", StringComparison.OrdinalIgnoreCase)
            ? "AI-assisted PDF page transcript - review every AI-labeled page"
            : string.Equals(method, "TeacherContextImageDescription", StringComparison.OrdinalIgnoreCase)
                ? "AI-generated image description - teacher review required"
                : "AI-generated image transcript - teacher review required";
        var lines = new List<string> { title };
        if (warnings.Count > 0)
        {
            lines.Add("Warnings: " + string.Join(" ", warnings));
        }
        if (warnings.Any(warning => warning.Contains("guessed", StringComparison.OrdinalIgnoreCase)))
        {
            lines.Add("Warning: Some parts may be guessed. Please check the image.");
        }
        lines.Add(string.Empty);
        lines.Add(resultText.Trim());
        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Expects headers such as "[Page 2 — AI transcript]" on their own line, with an em dash.
    /// Multiline mode anchors ^ at line starts and singleline lets the lazy text span lines up to
    /// the next header or end of input.
    /// </summary>
    private static Dictionary<int, string> ExtractReviewedPdfPageText(string? transcript)
    {
        var result = new Dictionary<int, string>();
        if (string.IsNullOrWhiteSpace(transcript))
        {
            return result;
        }

        // Line endings are unified first so the "\s*\n" after each header matches CRLF and lone CR
        // input too.
        var normalized = transcript.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n');
        var matches = Regex.Matches(normalized, @"(?ms)^\[Page (?<page>\d+) — (?<kind>[^\]]+)\]\s*\n(?<text>.*?)(?=^\[Page \d+ — |\z)");
        foreach (Match match in matches)
        {
            // Page numbers too large for int fail to parse and that section is skipped.
            if (!int.TryParse(match.Groups["page"].Value, out var pageNumber))
            {
                continue;
            }

            var kind = match.Groups["kind"].Value;
            // Pages whose kind mentions selectable text are left out, so only vision-derived pages
            // carry reviewed text back to the PDF service.
            if (kind.Contains("selectable text", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var text = match.Groups["text"].Value.Trim();
            if (!string.IsNullOrWhiteSpace(text))
            {
                // A later section with the same page number overwrites an earlier one; blank
                // sections are dropped.
                result[pageNumber] = text;
            }
        }

        return result;
    }

    /// <summary>
    /// A blank existing transcript yields just the trimmed section; otherwise the sections are
    /// separated by one empty line.
    /// </summary>
    private static string AppendTranscriptSection(string? existingTranscript, string section)
    {
        if (string.IsNullOrWhiteSpace(existingTranscript))
        {
            return section.Trim();
        }

        return existingTranscript.TrimEnd() + Environment.NewLine + Environment.NewLine + section.Trim();
    }

    private static string ReplaceTranscriptWithGeneratedResult(
        string generatedTranscript)
    {
        return generatedTranscript.Trim();
    }

    /// <summary>
    /// Copies every selection field and sets the new area number. A missing label is derived from
    /// areaNumber minus one, clamped at zero, so 1 and 0 both give "A".
    /// </summary>
    private static ImageCropSelectionResult CopySelectionWithAreaNumber(ImageCropSelectionResult selection, int areaNumber)
    {
        return new ImageCropSelectionResult
        {
            OriginalFilePath = selection.OriginalFilePath,
            OriginalFileName = selection.OriginalFileName,
            OriginalPixelWidth = selection.OriginalPixelWidth,
            OriginalPixelHeight = selection.OriginalPixelHeight,
            X = selection.X,
            Y = selection.Y,
            Width = selection.Width,
            Height = selection.Height,
            AreaNumber = areaNumber,
            SegmentLabel = string.IsNullOrWhiteSpace(selection.SegmentLabel)
                ? CreateStableAreaLabel(Math.Max(0, areaNumber - 1))
                : selection.SegmentLabel,
            SegmentColorIndex = selection.SegmentColorIndex,
            CreatedAt = selection.CreatedAt
        };
    }

    /// <summary>
    /// Spreadsheet-column numbering from zero: 0 is "A", 25 is "Z", 26 is "AA". Tracing 27: 27 % 26
    /// = 1 gives "B", then 27 / 26 - 1 = 0 gives "A", then -1 stops, giving "AB".
    /// </summary>
    private static string CreateStableAreaLabel(int ordinal)
    {
        ordinal = Math.Max(0, ordinal);
        var label = string.Empty;
        do
        {
            label = (char)('A' + (ordinal % 26)) + label;
            ordinal = (ordinal / 26) - 1;
        }
        while (ordinal >= 0);
        return label;
    }

    /// <summary>
    /// The extension is lowercased, so ".JPG" is "Image"; audio extensions are checked through
    /// AudioFileSupport, and anything else is "File".
    /// </summary>
    private static string GetFileTypeLabel(ContextItem item)
    {
        var extension = string.IsNullOrWhiteSpace(item.FilePath)
            ? string.Empty
            : Path.GetExtension(item.FilePath).ToLowerInvariant();
        return extension switch
        {
            ".pdf" => "PDF",
            ".png" or ".jpg" or ".jpeg" or ".webp" => "Image",
            _ when AudioFileSupport.IsSupportedAudioExtension(extension) => "Audio",
            _ => "File"
        };
    }

    /// <summary>
    /// Images qualify by extension alone; PDFs only when some page still needs vision processing.
    /// </summary>
    private static bool IsTeacherContextMediaCandidate(ContextItem item)
    {
        if (item.SourceKind == ContextSourceKind.StudentWork || string.IsNullOrWhiteSpace(item.FilePath))
        {
            return false;
        }

        var extension = Path.GetExtension(item.FilePath).ToLowerInvariant();
        return extension is ".png" or ".jpg" or ".jpeg" or ".webp"
             || (extension == ".pdf" && HasPdfPagesRequiringVision(item));
    }

    /// <summary>
    /// Explicit flags or unresolved vision pages in metadata decide first; otherwise keywords in
    /// the message, description lines and summary are checked.
    /// </summary>
    private static bool HasPdfPagesRequiringVision(ContextItem item)
    {
        if (item.RequiresOcr
            || ContextPdfIntakeMetadata.HasUnresolvedVisionPages(item.MetadataJson))
        {
            return true;
        }

        var combined = string.Join(" ", new[]
        {
            item.ProcessingMessage,
            item.DescriptionLine1,
            item.DescriptionLine2,
            item.Summary
        });

        return combined.Contains("image-only", StringComparison.OrdinalIgnoreCase)
            || combined.Contains("scanned-page", StringComparison.OrdinalIgnoreCase)
            || combined.Contains("OCR required", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A transcript counts as reviewed only if it is non-blank and the review metadata confirms it
    /// for this exact text.
    /// </summary>
    public static bool HasTeacherReviewedTranscript(ContextItem? item)
        => !string.IsNullOrWhiteSpace(item?.TranscriptText)
            && ContextTranscriptReviewMetadata.IsTeacherReviewed(item.MetadataJson, item.TranscriptText);

    /// <summary>
    /// Student work, pending removal, items already processing and private-looking items are
    /// rejected first. Audio candidates pass in any other state, and file-based items need a file
    /// path plus a settled state, a pending OCR or vision need, an AI transcript, or an
    /// incomplete-transcript signal.
    /// </summary>
    public static bool CanReprocessItem(ContextItem? item)
    {
        if (item is null
            || item.SourceKind == ContextSourceKind.StudentWork
            || item.IsPendingRemoval
            || item.ProcessingState == ContextProcessingState.Processing
            || LooksPrivateForImageTool(item))
        {
            return false;
        }

        if (IsTeacherContextAudioCandidate(item))
        {
            return true;
        }

        if (string.IsNullOrWhiteSpace(item.FilePath))
        {
            return false;
        }

        return item.ProcessingState is ContextProcessingState.Ready or ContextProcessingState.Failed or ContextProcessingState.NeedsRuntimeLicence
            || item.RequiresOcr
            || item.RequiresVisionProvider
            || item.IsAiGeneratedTranscript
            || ContainsIncompleteTranscriptSignal(item);
    }

    /// <summary>
    /// The plain Process label applies only to a Ready item with no transcript, no extracted text,
    /// no AI transcript and no incomplete signal.
    /// </summary>
    private static bool ShouldUseProcessLabel(ContextItem item)
    {
        return item.ProcessingState == ContextProcessingState.Ready
            && string.IsNullOrWhiteSpace(item.TranscriptText)
            && string.IsNullOrWhiteSpace(item.ExtractedText)
            && !item.IsAiGeneratedTranscript
            && !ContainsIncompleteTranscriptSignal(item);
    }

    /// <summary>
    /// Matches the teacher-facing hints written into ProcessingMessage above, so an item that
    /// received such a hint stays eligible for reprocessing.
    /// </summary>
    private static bool ContainsIncompleteTranscriptSignal(ContextItem item)
    {
        var combined = string.Join(" ", new[]
        {
            item.ProcessingMessage,
            item.DescriptionLine1,
            item.DescriptionLine2,
            item.Summary,
            item.ExtractedPreview
        });

        return combined.Contains("incomplete", StringComparison.OrdinalIgnoreCase)
            || combined.Contains("uncertain", StringComparison.OrdinalIgnoreCase)
            || combined.Contains("guessed", StringComparison.OrdinalIgnoreCase)
            || combined.Contains("not read reliably", StringComparison.OrdinalIgnoreCase)
            || combined.Contains("could not be read reliably", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A blank diagnostic leaves the text unchanged, with null becoming empty. A diagnostic already
    /// present, ignoring case, is not added twice; otherwise it is appended after a single space.
    /// </summary>
    private static string AppendProcessingDiagnostic(string? existing, string? diagnostic)
    {
        if (string.IsNullOrWhiteSpace(diagnostic))
        {
            return existing ?? string.Empty;
        }

        if (string.IsNullOrWhiteSpace(existing))
        {
            return diagnostic;
        }

        if (existing.Contains(diagnostic, StringComparison.OrdinalIgnoreCase))
        {
            return existing;
        }

        return existing.Trim() + " " + diagnostic;
    }
}
