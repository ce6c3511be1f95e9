/*
 * Runs an AI review of teacher-created teaching material for one evaluation and returns formatted
 * feedback or an error. GenerateAsync first rejects evaluations that are in the wrong mode, carry
 * student work, or have a blocked, empty or over-long package from
 * TeachingMaterialReviewPackageBuilder. It then builds an AiTaskRequest from that package plus
 * classroom, sequence and lesson records, and runs it through AiTaskService with options created
 * for the task kind. Model output is screened for grading language, student-performance wording
 * and missing metadata-only disclaimers before and after structured ingestion. When structured
 * parsing fails, the trimmed raw text is returned as a fallback. Helper methods read material
 * parts, worksheet sections, lesson plan rows and context items into truncated text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using NorraVio.Models;
using NorraVio.Repositories;
using NorraVio.WinUI.Models.Ai;
using NorraVio.WinUI.Models.Evaluation;
using NorraVio.WinUI.Models.Ai.Structured;
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Services.Ai;
using NorraVio.WinUI.Services.Ai.Prompting.Common;

namespace NorraVio.WinUI.Services.Evaluation;

/// <summary>
/// Keeps no state of its own beyond the injected services and repositories, so each call reads its
/// records fresh from the repositories.
/// </summary>
public sealed class TeachingMaterialReviewAiService
{
    /// <summary>
    /// Character cap applied per source text by Truncate. A 12,500-character text keeps its first
    /// 12,000 characters, followed by a newline and a truncation marker.
    /// </summary>
    private const int MaxSourceCharacters = 12000;
    private readonly AiTaskService _aiTaskService;
    private readonly AiProviderOptionsFactory _optionsFactory;
    private readonly IAiOutputIngestionService _aiOutputIngestionService;
    private readonly TeachingMaterialReviewPackageBuilder _packageBuilder;
    private readonly MaterialRepository _materialRepository;
    private readonly MaterialPartRepository _materialPartRepository;
    private readonly TeachingWorksheetRepository _worksheetRepository;
    private readonly WorksheetSectionRepository _worksheetSectionRepository;
    private readonly LessonRepository _lessonRepository;
    private readonly LessonPlanItemRepository _lessonPlanItemRepository;
    private readonly ContextItemRepository _contextItemRepository;
    private readonly ContextItemDataRepository _contextItemDataRepository;
    private readonly ClassroomRepository _classroomRepository;
    private readonly SequenceRepository _sequenceRepository;
    private readonly SubjectRepository _subjectRepository;

    /// <summary>
    /// Only stores each dependency as given. No repository or service is called until a review is
    /// generated.
    /// </summary>
    public TeachingMaterialReviewAiService(
        AiTaskService aiTaskService,
        AiProviderOptionsFactory optionsFactory,
        IAiOutputIngestionService aiOutputIngestionService,
        TeachingMaterialReviewPackageBuilder packageBuilder,
        MaterialRepository materialRepository,
        MaterialPartRepository materialPartRepository,
        TeachingWorksheetRepository worksheetRepository,
        WorksheetSectionRepository worksheetSectionRepository,
        LessonRepository lessonRepository,
        LessonPlanItemRepository lessonPlanItemRepository,
        ContextItemRepository contextItemRepository,
        ContextItemDataRepository contextItemDataRepository,
        ClassroomRepository classroomRepository,
        SequenceRepository sequenceRepository,
        SubjectRepository subjectRepository)
    {
        _aiTaskService = aiTaskService;
        _optionsFactory = optionsFactory;
        _aiOutputIngestionService = aiOutputIngestionService;
        _packageBuilder = packageBuilder;
        _materialRepository = materialRepository;
        _materialPartRepository = materialPartRepository;
        _worksheetRepository = worksheetRepository;
        _worksheetSectionRepository = worksheetSectionRepository;
        _lessonRepository = lessonRepository;
        _lessonPlanItemRepository = lessonPlanItemRepository;
        _contextItemRepository = contextItemRepository;
        _contextItemDataRepository = contextItemDataRepository;
        _classroomRepository = classroomRepository;
        _sequenceRepository = sequenceRepository;
        _subjectRepository = subjectRepository;
    }

    /// <summary>
    /// Early checks return through Failure with parse status "Not run" and no DebugSnapshot, so the
    /// model is never called for them. The checks run in order: mode, then student-work ID, then
    /// package blocked, then no content, then worksheet readability and length. The first one that
    /// fails decides the message.
    /// </summary>
    public async Task<TeachingMaterialReviewAiResult> GenerateAsync(
        TeachingEvaluation evaluation,
        CancellationToken cancellationToken = default)
    {
        // The normalized mode is compared with an exact, case-sensitive string, so any mode
        // Normalize maps elsewhere is refused here.
        if (EvaluationModes.Normalize(evaluation.EvaluationMode) != "TeachingMaterialReview")
        {
            return Failure("Didactic feedback is only available for Teaching Material Review.");
        }

        // A linked student-work context item stops the review before any package is built or any
        // repository is read.
        if (!string.IsNullOrWhiteSpace(evaluation.StudentWorkContextItemId))
        {
            return Failure("Teaching material feedback cannot use student work.");
        }

        // The builder can still mark the package Blocked on its own, separately from the
        // student-work ID checked above. That case gets the message pointing to Student Work
        // Review.
        var package = _packageBuilder.Build(evaluation);
        if (package.Blocked)
        {
            return Failure("Teaching Material Review cannot process student work. Use Student Work Review with Privacy Pass instead.");
        }

        if (!package.HasReviewableContent)
        {
            return Failure("Select a material, worksheet, lesson plan, note, or file to review.");
        }

        // A worksheet package with zero sections that resolved to content is refused, even if the
        // worksheet has a title or metadata.
        if (string.Equals(package.TargetType, "Worksheet", StringComparison.OrdinalIgnoreCase)
            && package.WorksheetResolvedContentSectionCount == 0)
        {
            return Failure("The worksheet has no readable task content to evaluate.");
        }

        // Looks only for the marker that contains "compact". The marker Truncate appends in this
        // class reads differently and does not trigger this check.
        if (string.Equals(package.TargetType, "Worksheet", StringComparison.OrdinalIgnoreCase)
            && package.CompactText.Contains("[Truncated for compact eldeNor review.]", StringComparison.Ordinal))
        {
            return Failure("The complete worksheet is too long for one review. Shorten or split it before evaluating.");
        }

        // These parameters are added after BuildRequest and record the provider label, model,
        // token limit and package token estimate next to the request. Any processing mode other
        // than ControlledLlamaCppServer is labelled "LM Studio".
        var request = BuildRequest(evaluation, package);
        var options = _optionsFactory.CreateForTask(AiTaskKind.TeachingMaterialReview);
        request.Parameters["TeachingMaterialReviewTargetType"] = package.TargetType;
        request.Parameters["EffectiveProvider"] = string.Equals(options.AiProcessingMode, "ControlledLlamaCppServer", StringComparison.OrdinalIgnoreCase)
            ? "ControlledLlamaCppServer"
            : "LM Studio";
        request.Parameters["EffectiveModelName"] = options.ModelName;
        request.Parameters["EffectiveTokenLimit"] = options.MaxTokens.ToString(CultureInfo.InvariantCulture);
        request.Parameters["EffectiveContextRequirementEstimate"] = package.TokenEstimate.ToString(CultureInfo.InvariantCulture);
        request.Parameters["ModelNotFoundSource"] = "TeachingMaterialReview shared provider options";

        // The same options object is both passed to the task service and used above for the
        // recorded parameters, so the labels match the run.
        var result = await _aiTaskService.RunAsync(request, options, cancellationToken);
        // A failed run keeps the task service's debug snapshot and formats its error. Structured
        // parsing is reported as not run.
        if (!result.Success)
        {
            return new TeachingMaterialReviewAiResult
            {
                Success = false,
                ErrorMessage = AiErrorMessageFormatter.Format(result),
                DebugSnapshot = result.DebugSnapshot,
                StructuredParseStatus = "Structured parse: Not run"
            };
        }

        // Output that is empty or only whitespace counts as a failure, even though the run itself
        // succeeded.
        if (string.IsNullOrWhiteSpace(result.OutputText))
        {
            return new TeachingMaterialReviewAiResult
            {
                Success = false,
                ErrorMessage = "The local model did not return usable feedback.",
                DebugSnapshot = result.DebugSnapshot,
                StructuredParseStatus = "Structured parse: Failed"
            };
        }

        // The raw text is screened before parsing. Because the raw text is also what the fallback
        // paths return, a reply blocked here never reaches the user in any form.
        var outputSafety = ValidateReviewOutputSafety(result.OutputText, package);
        if (!outputSafety.Allowed)
        {
            return new TeachingMaterialReviewAiResult
            {
                Success = false,
                ErrorMessage = outputSafety.Message,
                DebugSnapshot = result.DebugSnapshot,
                StructuredParseStatus = "Structured parse: Failed"
            };
        }

        try
        {
            // Ingestion is asked for the structured teaching-material shape, keyed by the
            // request's task kind. Exceptions it throws are caught below only when the crash
            // firewall classes them as non-fatal.
            var ingestion = _aiOutputIngestionService.Ingest<AiStructuredTeachingMaterialReviewOutput>(
                result.OutputText,
                request.TaskKind);
            result.DebugSnapshot.ApplyOutputIngestion(ingestion, rawFallbackCreated: false);
            var structured = ingestion.Value;
            // For the fallback status, the technical error is preferred and the safe user message
            // is used only when it is null.
            var technical = ingestion.TechnicalError ?? ingestion.SafeUserMessage;
            // A parse counts as repaired only when it succeeded and at least one repair action was
            // applied. This changes only the status text.
            var repaired = ingestion.Success && ingestion.RepairActions.Count > 0;
            if (ingestion.Success && structured is not null)
            {
                // Headings are German only when the resolved teacher-facing language name is
                // exactly "German". Otherwise they are English.
                var formatted = FormatStructuredFeedback(structured, request.FinalResolvedLanguageContract?.TeacherFacingLanguage);
                // Screened again because formatting keeps only selected fields. For example, a
                // metadata-only package whose raw reply mentioned "metadata" only in a field that
                // is not formatted passes the first check but fails here.
                var formattedSafety = ValidateReviewOutputSafety(formatted, package);
                if (!formattedSafety.Allowed)
                {
                    return new TeachingMaterialReviewAiResult
                    {
                        Success = false,
                        ErrorMessage = formattedSafety.Message,
                        DebugSnapshot = result.DebugSnapshot,
                        StructuredParseStatus = "Structured parse: Failed"
                    };
                }

                return new TeachingMaterialReviewAiResult
                {
                    Success = true,
                    FeedbackText = formatted,
                    DebugSnapshot = result.DebugSnapshot,
                    StructuredParseStatus = repaired ? "Structured parse: Repaired" : "Structured parse: Success"
                };
            }

            // Re-applies the ingestion outcome to the snapshot, this time flagged as a raw
            // fallback, after the earlier call recorded it without that flag.
            result.DebugSnapshot.ApplyOutputIngestion(ingestion, rawFallbackCreated: true);
            return new TeachingMaterialReviewAiResult
            {
                Success = true,
                FeedbackText = result.OutputText.Trim(),
                DebugSnapshot = result.DebugSnapshot,
                StructuredParseStatus = AiStructuredParseStatus.Fallback(technical)
            };
        }
        catch (Exception ex) when (AiOutputCrashFirewall.IsNonFatalAiOutputProcessingException(ex))
        {
            // Records the exception on the run's snapshot and notes that the raw output was
            // preserved, then still returns success with the trimmed raw text.
            AiOutputCrashFirewall.Mark(result.DebugSnapshot, ex, "TeachingMaterialReviewStructuredOutput", rawOutputPreserved: true);
            return new TeachingMaterialReviewAiResult
            {
                Success = true,
                FeedbackText = result.OutputText.Trim(),
                DebugSnapshot = result.DebugSnapshot,
                StructuredParseStatus = AiStructuredParseStatus.Fallback("AI output could not be parsed as structured material. The app handled the error safely. Try again or inspect debug output.")
            };
        }
    }

    /// <summary>
    /// A blank classroom, sequence or lesson ID skips its lookup and leaves that record null, so
    /// every later field read from it uses null-conditional access and becomes null or falls
    /// through FirstNonEmpty.
    /// </summary>
    private AiTaskRequest BuildRequest(TeachingEvaluation evaluation, TeachingMaterialReviewPackage package)
    {
        var classroom = string.IsNullOrWhiteSpace(evaluation.ClassroomId) ? null : _classroomRepository.GetById(evaluation.ClassroomId);
        var sequence = string.IsNullOrWhiteSpace(evaluation.SequenceId) ? null : _sequenceRepository.GetById(evaluation.SequenceId);
        var lesson = string.IsNullOrWhiteSpace(evaluation.LessonId) ? null : _lessonRepository.GetById(evaluation.LessonId);
        // The package subject wins. Otherwise the classroom's subject is resolved with no
        // material, so ResolveSubject only sees the classroom here.
        var subject = FirstNonEmpty(package.Subject, ResolveSubject(classroom, null));
        // Precedence runs evaluation objectives, then the package objective, then the lesson's
        // objectives. Each candidate is trimmed and blank ones are skipped.
        var objective = FirstNonEmpty(
            evaluation.EvaluationObjectives,
            package.LearningObjective,
            lesson?.LearningObjectives);

        // The request is always marked as containing no student data and disallowing external
        // providers. The parameter dictionary ignores key case. Booleans written with ToString
        // appear as "True"/"False", while ContainsStudentData is the literal "false".
        // ReviewRevisionActionAvailable is true only for non-metadata Material, Worksheet or
        // LessonPlan targets. ReviewFocusNoteIncluded is true when the focus contains "Note:" in
        // any case.
        var request = new AiTaskRequest
        {
            TaskKind = AiTaskKind.TeachingMaterialReview,
            EvaluationId = evaluation.Id,
            ClassroomId = evaluation.ClassroomId,
            SequenceId = evaluation.SequenceId,
            LessonId = evaluation.LessonId,
            MaterialId = evaluation.MaterialId,
            WorksheetId = evaluation.WorksheetId,
            UserInstructions = BuildUserInstructions(evaluation),
            LearningObjective = objective,
            EvaluationObjectives = evaluation.EvaluationObjectives,
            Subject = subject,
            TargetGroup = package.TargetGroup,
            ClassroomName = classroom?.Name,
            GradeLevel = classroom?.GradeLevel,
            InstitutionType = classroom?.InstitutionType,
            PerformanceLevel = classroom?.PerformanceLevel,
            InstructionLanguage = classroom?.InstructionLanguage,
            AddressingMode = classroom?.AddressingMode,
            FormalityLevel = classroom?.FormalityLevel,
            SchoolYear = FirstNonEmpty(evaluation.SchoolYear, classroom?.SchoolYear, lesson?.SchoolYear),
            Term = FirstNonEmpty(evaluation.Term, classroom?.Term, lesson?.Term),
            SequenceTitle = sequence?.Title,
            LessonTitle = lesson?.Title,
            ApproximateAgeRange = EstimateAgeRange(classroom?.GradeLevel),
            ContainsStudentData = false,
            AllowExternalProvider = false,
            Parameters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["EvaluationMode"] = "TeachingMaterialReview",
                ["ReviewFocus"] = evaluation.ReviewFocus ?? string.Empty,
                ["ManualNotes"] = BuildManualNotes(evaluation),
                ["ContainsStudentData"] = "false",
                ["ReviewTargetType"] = package.TargetType,
                ["EffectiveReviewTargetType"] = evaluation.ReviewTargetType ?? package.TargetType,
                ["EffectiveReviewTargetId"] = evaluation.ReviewTargetId ?? string.Empty,
                ["EffectiveReviewTargetSource"] = evaluation.ReviewTargetSource ?? string.Empty,
                ["TeachingLinksIgnoredForTeachingMaterialReview"] = "true",
                ["LegacyTeachingLinksSelectionIgnored"] = "true",
                ["LegacyMaterialToReviewSelectorRemoved"] = "true",
                ["ReviewTargetMetadataOnly"] = package.MetadataOnly.ToString(),
                ["ReviewTargetTitle"] = package.Title,
                ["ReviewTargetSourceKind"] = package.SourceKind,
                ["ReviewPackageText"] = package.CompactText,
                ["ReviewPackageWarnings"] = string.Join("; ", package.Warnings),
                ["ReviewPackageSectionCount"] = package.SectionCount.ToString(CultureInfo.InvariantCulture),
                ["ReviewPackagePhaseCount"] = package.PhaseCount.ToString(CultureInfo.InvariantCulture),
                ["ReviewPackageTokenEstimate"] = package.TokenEstimate.ToString(CultureInfo.InvariantCulture),
                ["ReviewPackageMetadataOnly"] = package.MetadataOnly.ToString(),
                ["ReviewWorksheetSectionCount"] = package.WorksheetSectionCount.ToString(CultureInfo.InvariantCulture),
                ["ReviewWorksheetResolvedContentSectionCount"] = package.WorksheetResolvedContentSectionCount.ToString(CultureInfo.InvariantCulture),
                ["ReviewWorksheetMaterialReferenceCount"] = package.WorksheetMaterialReferenceCount.ToString(CultureInfo.InvariantCulture),
                ["ReviewWorksheetSolutionAvailableCount"] = package.WorksheetSolutionAvailableCount.ToString(CultureInfo.InvariantCulture),
                ["ReviewWorksheetPackageHasContent"] = package.WorksheetPackageHasContent.ToString(),
                ["ReviewLessonPhaseCount"] = package.LessonPhaseCount.ToString(CultureInfo.InvariantCulture),
                ["ReviewLessonDurationSum"] = package.LessonDurationSum.ToString(CultureInfo.InvariantCulture),
                ["ReviewLessonAttachmentCount"] = package.LessonAttachmentCount.ToString(CultureInfo.InvariantCulture),
                ["ReviewLessonPackageHasContent"] = package.LessonPackageHasContent.ToString(),
                ["ReviewLessonTargetLessonId"] = package.ReviewLessonTargetLessonId,
                ["ReviewLessonTargetSequenceId"] = package.ReviewLessonTargetSequenceId,
                ["ReviewLessonIncludedPhaseCount"] = package.ReviewLessonIncludedPhaseCount.ToString(CultureInfo.InvariantCulture),
                ["ReviewLessonIncludedAttachmentCount"] = package.ReviewLessonIncludedAttachmentCount.ToString(CultureInfo.InvariantCulture),
                ["ReviewLessonNeighborLessonsExcludedCount"] = package.ReviewLessonNeighborLessonsExcludedCount.ToString(CultureInfo.InvariantCulture),
                ["ReviewLessonNeighborMaterialsExcludedCount"] = package.ReviewLessonNeighborMaterialsExcludedCount.ToString(CultureInfo.InvariantCulture),
                ["ReviewLessonScopeMode"] = package.ReviewLessonScopeMode,
                ["LessonReviewFinalPhaseIds"] = package.LessonReviewFinalPhaseIds,
                ["LessonReviewFinalPhaseDurationSum"] = package.LessonReviewFinalPhaseDurationSum.ToString(CultureInfo.InvariantCulture),
                ["LessonReviewFinalMaterialIds"] = package.LessonReviewFinalMaterialIds,
                ["LessonReviewRejectedForeignLessonIds"] = package.LessonReviewRejectedForeignLessonIds,
                ["LessonReviewRejectedWorksheetSectionCount"] = package.LessonReviewRejectedWorksheetSectionCount.ToString(CultureInfo.InvariantCulture),
                ["LessonReviewRejectedSequencePlanRowCount"] = package.LessonReviewRejectedSequencePlanRowCount.ToString(CultureInfo.InvariantCulture),
                ["LessonReviewPackageContainsWorksheetSections"] = package.LessonReviewPackageContainsWorksheetSections.ToString(),
                ["LessonReviewPackageContainsPlanningWarnings"] = package.LessonReviewPackageContainsPlanningWarnings.ToString(),
                ["LessonReviewDurationSource"] = package.LessonReviewDurationSource,
                ["ReviewRevisionActionAvailable"] = (!package.MetadataOnly && IsRevisionCopyTarget(package.TargetType)).ToString(),
                ["ReviewRevisionReviewResultIdOrTimestamp"] = DateTime.UtcNow.ToString("u"),
                ["ReviewFocusNoteIncluded"] = (!string.IsNullOrWhiteSpace(evaluation.ReviewFocus)
                    && evaluation.ReviewFocus.Contains("Note:", StringComparison.OrdinalIgnoreCase)).ToString(),
                ["SourceKind"] = package.SourceKind
            }
        };
        return request;
    }

    /// <summary>
    /// Compares case-insensitively against exactly three target types. Any other type, including an
    /// empty one, returns false.
    /// </summary>
    private static bool IsRevisionCopyTarget(string targetType)
    {
        return string.Equals(targetType, "Material", StringComparison.OrdinalIgnoreCase)
            || string.Equals(targetType, "Worksheet", StringComparison.OrdinalIgnoreCase)
            || string.Equals(targetType, "LessonPlan", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Collects labelled text from each linked source into a case-insensitive dictionary. An ID
    /// whose record is not found adds nothing and does not set hasContent. For example, a found
    /// material plus manual notes yields SourceKind "Material, Manual notes" with hasContent true.
    /// </summary>
    private ReviewSource GatherReviewSource(TeachingEvaluation evaluation)
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var sourceKinds = new List<string>();
        Material? material = null;
        TeachingWorksheet? worksheet = null;
        var hasContent = false;

        if (!string.IsNullOrWhiteSpace(evaluation.MaterialId))
        {
            material = _materialRepository.GetById(evaluation.MaterialId);
            if (material is not null)
            {
                sourceKinds.Add("Material");
                values["MaterialTitle"] = material.Title;
                // Each FindMaterialPart call queries the part repository again, so a found
                // material causes five part lookups.
                values["MaterialStudentPage"] = Truncate(FindMaterialPart(evaluation.MaterialId, "StudentPage"));
                values["MaterialDidacticRemarks"] = Truncate(FindMaterialPart(evaluation.MaterialId, "DidacticRemarks"));
                values["MaterialTeacherNotes"] = Truncate(FindMaterialPart(evaluation.MaterialId, "TeacherNotes"));
                // The ?? chain falls back only on null. A RawOutput part whose content is an empty
                // string is kept and truncates to an empty value instead of using ContentText or
                // SummaryText.
                values["MaterialRawOutput"] = Truncate(FindMaterialPart(evaluation.MaterialId, "RawOutput") ?? material.ContentText ?? material.SummaryText);
                values["MaterialSolution"] = Truncate(FindMaterialPart(evaluation.MaterialId, "Solution"));
                hasContent = true;
            }
        }

        if (!string.IsNullOrWhiteSpace(evaluation.WorksheetId))
        {
            worksheet = _worksheetRepository.GetById(evaluation.WorksheetId);
            if (worksheet is not null)
            {
                sourceKinds.Add("Worksheet");
                values["WorksheetTitle"] = worksheet.Title;
                values["WorksheetSections"] = Truncate(BuildWorksheetSourceText(worksheet));
                hasContent = true;
            }
        }

        if (!string.IsNullOrWhiteSpace(evaluation.LessonId))
        {
            var lesson = _lessonRepository.GetById(evaluation.LessonId);
            if (lesson is not null)
            {
                sourceKinds.Add("Lesson");
                values["LessonTitle"] = lesson.Title;
                values["LessonPlanItems"] = Truncate(BuildLessonSourceText(lesson));
                hasContent = true;
            }
        }

        if (!string.IsNullOrWhiteSpace(evaluation.TeachingMaterialContextItemId))
        {
            // The context item is resolved even when it turns out to be missing or student work.
            // Its label and metadata are still recorded, and only its HasReviewableContent decides
            // whether it adds content.
            var contextSource = GatherContextItemSource(evaluation.TeachingMaterialContextItemId!);
            sourceKinds.Add(contextSource.SourceKind);
            values["TeachingMaterialContextItemId"] = evaluation.TeachingMaterialContextItemId!;
            values["TeachingMaterialContextContent"] = Truncate(contextSource.Content);
            values["TeachingMaterialContextMetadata"] = contextSource.Metadata;
            // Uses |= so a context item without content cannot clear content already found from
            // the material, worksheet or lesson.
            hasContent |= contextSource.HasReviewableContent;
        }

        // Manual notes combine observation and teacher notes. When both are blank, nothing is
        // added.
        var manualNotes = BuildManualNotes(evaluation);
        if (!string.IsNullOrWhiteSpace(manualNotes))
        {
            sourceKinds.Add("Manual notes");
            values["ManualNotes"] = Truncate(manualNotes);
            hasContent = true;
        }

        // Distinct ignores case, so repeated kinds such as two "Material" labels appear once. With
        // no sources, the value is "None".
        values["SourceKind"] = sourceKinds.Count == 0 ? "None" : string.Join(", ", sourceKinds.Distinct(StringComparer.OrdinalIgnoreCase));

        return new ReviewSource
        {
            HasReviewableContent = hasContent,
            Material = material,
            Worksheet = worksheet,
            Parameters = values
        };
    }

    /// <summary>
    /// Searches all non-workspace context items linearly with a case-insensitive ID match, instead
    /// of loading a single item by ID.
    /// </summary>
    private ContextSourceResult GatherContextItemSource(string contextItemId)
    {
        var item = _contextItemRepository.GetAllNonWorkspace()
            .FirstOrDefault(candidate => string.Equals(candidate.Id, contextItemId, StringComparison.OrdinalIgnoreCase));
        if (item is null)
        {
            return new ContextSourceResult
            {
                SourceKind = "Context item",
                Metadata = "Previously selected context item is not available.",
                HasReviewableContent = false
            };
        }

        // Student-work items return no content and a notice that they were ignored, so their text
        // is never read from the data repository.
        if (item.SourceKind == ContextSourceKind.StudentWork)
        {
            return new ContextSourceResult
            {
                SourceKind = "Blocked student work context",
                Metadata = "Student work context was ignored.",
                HasReviewableContent = false
            };
        }

        var dataItem = _contextItemDataRepository.GetByContextItemId(contextItemId);
        // Takes the first non-blank value in this order: extracted text, then summary, then
        // preview. At each level the data record is tried before the item itself.
        var content = TeachingMaterialReviewAiService.FirstNonEmpty(
            dataItem?.ExtractedText,
            item.ExtractedText,
            dataItem?.Summary,
            item.Summary,
            dataItem?.ExtractedPreview,
            item.ExtractedPreview);
        var metadata = $"{item.DisplayName} ({ResolveContextSourceLabel(item)}). {item.MainStatusText}.";
        // Text counts as readable only when it is non-blank, the item is not flagged
        // metadata-only, and processing has reached Indexed.
        var isReadableContent = !string.IsNullOrWhiteSpace(content)
            && !item.IsMetadataOnly
            && item.ProcessingState == ContextProcessingState.Indexed;

        // Any found item that is not student work reports reviewable content. When its text is not
        // readable, Content is empty and Metadata carries the display name, label, status and a
        // note not to infer file contents.
        return new ContextSourceResult
        {
            SourceKind = ResolveContextSourceLabel(item),
            Content = isReadableContent ? content! : string.Empty,
            Metadata = isReadableContent
                ? string.Empty
                : metadata + " Metadata only; do not infer file contents.",
            HasReviewableContent = true
        };
    }

    /// <summary>
    /// Returns the content of the first part whose kind matches, ignoring case, or null when no
    /// part of that kind exists.
    /// </summary>
    private string? FindMaterialPart(string materialId, string partKind)
    {
        return _materialPartRepository.GetByMaterialId(materialId)
            .FirstOrDefault(part => string.Equals(part.PartKind, partKind, StringComparison.OrdinalIgnoreCase))?
            .Content;
    }

    /// <summary>
    /// Header fields come first, then each section in the order the repository returns them.
    /// SortOrder is shown one-based, so a section with SortOrder 0 prints as "Section 1:
    /// &lt;title&gt;". Blank fields are omitted.
    /// </summary>
    private string BuildWorksheetSourceText(TeachingWorksheet worksheet)
    {
        var builder = new StringBuilder();
        AppendLineIfPresent(builder, "Worksheet type", worksheet.WorksheetType);
        AppendLineIfPresent(builder, "Learning objectives", worksheet.LearningObjectives);
        AppendLineIfPresent(builder, "Evaluation objectives", worksheet.EvaluationObjectives);
        AppendLineIfPresent(builder, "Notes", worksheet.Notes);

        foreach (var section in _worksheetSectionRepository.GetByWorksheetId(worksheet.Id))
        {
            builder.AppendLine();
            builder.AppendLine($"Section {section.SortOrder + 1}: {section.Title}");
            AppendLineIfPresent(builder, "Type", section.SectionType);
            AppendLineIfPresent(builder, "Instructions", section.Instructions);
            AppendLineIfPresent(builder, "Content", section.Content);
            AppendLineIfPresent(builder, "Solution reference", section.SolutionReference);
        }

        return builder.ToString().Trim();
    }

    /// <summary>
    /// Follows the worksheet layout: objectives, criteria and notes come first, then one "Row N"
    /// block per plan item in repository order, with N being SortOrder plus one.
    /// </summary>
    private string BuildLessonSourceText(TeachingLesson lesson)
    {
        var builder = new StringBuilder();
        AppendLineIfPresent(builder, "Learning objectives", lesson.LearningObjectives);
        AppendLineIfPresent(builder, "Success criteria", lesson.SuccessCriteria);
        AppendLineIfPresent(builder, "Notes", lesson.Notes);

        foreach (var row in _lessonPlanItemRepository.GetByLessonId(lesson.Id))
        {
            builder.AppendLine();
            builder.AppendLine($"Row {row.SortOrder + 1}");
            AppendLineIfPresent(builder, "Time", row.TimeMark);
            AppendLineIfPresent(builder, "Stage", row.Stage);
            AppendLineIfPresent(builder, "Activity", row.Activity);
            AppendLineIfPresent(builder, "Material", row.Material);
            AppendLineIfPresent(builder, "Social form", row.SocialForm);
            // The SoldeRends value is printed under the label "Teacher aids".
            AppendLineIfPresent(builder, "Teacher aids", row.SoldeRends);
        }

        return builder.ToString().Trim();
    }

    /// <summary>
    /// Takes the first non-blank of the classroom subject ID, the material subject text and the
    /// material subject ID. When no subject record matches, the raw value itself is returned as the
    /// name.
    /// </summary>
    private string ResolveSubject(Classroom? classroom, Material? material)
    {
        var subjectId = FirstNonEmpty(classroom?.SubjectId, material?.SubjectText, material?.SubjectId);
        if (string.IsNullOrWhiteSpace(subjectId))
        {
            return string.Empty;
        }

        return _subjectRepository.GetById(subjectId)?.DisplayName ?? subjectId;
    }

    /// <summary>
    /// Differs from BuildManualNotes only by including the review focus first. Both return an empty
    /// string when every field is blank.
    /// </summary>
    private static string BuildUserInstructions(TeachingEvaluation evaluation)
    {
        var builder = new StringBuilder();
        AppendLineIfPresent(builder, "Review focus", evaluation.ReviewFocus);
        AppendLineIfPresent(builder, "Manual observation", evaluation.ManualObservation);
        AppendLineIfPresent(builder, "Teacher notes", evaluation.TeacherNotes);
        return builder.ToString().Trim();
    }

    private static string BuildManualNotes(TeachingEvaluation evaluation)
    {
        var builder = new StringBuilder();
        AppendLineIfPresent(builder, "Manual observation", evaluation.ManualObservation);
        AppendLineIfPresent(builder, "Teacher notes", evaluation.TeacherNotes);
        return builder.ToString().Trim();
    }

    /// <summary>
    /// Sections follow a fixed order, and any section with no text or no non-blank items is
    /// skipped. Where two fields cover the same idea, such as Issues and PossibleIssues, only the
    /// first non-empty one is shown.
    /// </summary>
    private static string FormatStructuredFeedback(
        AiStructuredTeachingMaterialReviewOutput output,
        string? language = null)
    {
        var builder = new StringBuilder();
        var german = LanguageContractBuilder.ResolveReadableLanguageName(language) == "German";
        AppendSection(builder, german ? "Gesamteinschätzung" : "Overall Assessment", FirstNonEmpty(output.OverallAssessment, output.Summary));
        AppendListSection(builder, german ? "Stärken" : "Strengths", output.Strengths);
        AppendListSection(builder, german ? "Probleme" : "Issues", FirstNonEmptyList(output.Issues, output.PossibleIssues));
        AppendListSection(builder, german ? "Schnelle Korrekturen" : "Quick Fixes", output.QuickFixes);
        AppendListSection(builder, german ? "Verbesserungsvorschläge" : "Improvement Suggestions", FirstNonEmptyList(output.ImprovementSuggestions, output.Suggestions));
        AppendListSection(builder, german ? "Überarbeitungsplan" : "Revision Plan", output.RevisionPlan);
        AppendListSection(builder, german ? "Vorrangige Probleme" : "Priority Issues", output.PriorityIssues);
        AppendListSection(builder, german ? "Differenzierung und Inklusion" : "Differentiation and Inclusion", output.DifferentiationIdeas);
        AppendListSection(builder, german ? "Zugänglichkeit / Sprachunterstützung" : "Accessibility / Language Support", output.AccessibilityNotes);
        AppendListSection(builder, german ? "Abstimmung mit Lernzielen" : "Alignment with Objective", output.AlignmentNotes);
        AppendListSection(builder, german ? "Hinweise" : "Warnings", output.Warnings);
        AppendSection(builder, german ? "Feedback für Lehrkräfte" : "Teacher Feedback", output.TeacherFeedback);
        return builder.ToString().Trim();
    }

    /// <summary>
    /// Empty or whitespace text passes, so an empty formatted result is not blocked here. The
    /// checks run in order: grading terms, then student-performance phrasing, then the
    /// metadata-only disclaimer.
    /// </summary>
    private static ReviewOutputSafetyResult ValidateReviewOutputSafety(
        string output,
        TeachingMaterialReviewPackage package)
    {
        if (string.IsNullOrWhiteSpace(output))
        {
            return ReviewOutputSafetyResult.AllowedResult;
        }

        var normalized = output.Trim();
        // Patterns in English and German for grades, scores, points, rubric levels and pass/fail
        // wording. They are matched ignoring case.
        var forbiddenGradingPatterns = new[]
        {
            @"\bgrade\s*:",
            @"\bscore\s*:",
            @"\bpoints\s+awarded\b",
            @"\brubric\s+level\b",
            @"\bpass\s*/\s*fail\b",
            @"\bfinal\s+(grade|score|mark|assessment)\b",
            @"\bmark\s*:",
            @"\bA\+\b",
            @"\bPunkte\s+vergeben\b",
            @"\bRubrik[- ]?Stufe\b"
        };
        if (forbiddenGradingPatterns.Any(pattern => Regex.IsMatch(normalized, pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)))
        {
            return new ReviewOutputSafetyResult(false, "Review output included grading/scoring language, so it was blocked. Try again with a didactic review focus.");
        }

        // Blocks phrases such as "the student wrote" or "the student failed", which describe a
        // learner's performance instead of the material.
        if (Regex.IsMatch(normalized, @"\bthe student\s+(did|wrote|answered|achieved|failed)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
        {
            return new ReviewOutputSafetyResult(false, "Review output appeared to evaluate student performance, so it was blocked. Teaching Material Review only reviews teacher-created material.");
        }

        // For a metadata-only package, the text must contain "metadata", "content is unavailable"
        // or "contents are unavailable" in any case. For example, "Only metadata was available"
        // passes.
        if (package.MetadataOnly
            && !normalized.Contains("metadata", StringComparison.OrdinalIgnoreCase)
            && !normalized.Contains("content is unavailable", StringComparison.OrdinalIgnoreCase)
            && !normalized.Contains("contents are unavailable", StringComparison.OrdinalIgnoreCase))
        {
            return new ReviewOutputSafetyResult(false, "The selected target is metadata-only, but the review did not state that content was unavailable.");
        }

        return ReviewOutputSafetyResult.AllowedResult;
    }

    /// <summary>
    /// Result of the output checks. Message is empty when Allowed is true.
    /// </summary>
    private readonly record struct ReviewOutputSafetyResult(bool Allowed, string Message)
    {
        /// <summary>
        /// A shared allowed instance, so passing checks need not build a new value.
        /// </summary>
        public static ReviewOutputSafetyResult AllowedResult { get; } = new(true, string.Empty);
    }

    /// <summary>
    /// Returns the first list holding at least one non-blank item, or null. For example, Issues ["
    /// "] with PossibleIssues ["x"] selects PossibleIssues.
    /// </summary>
    private static IReadOnlyList<string>? FirstNonEmptyList(params IReadOnlyList<string>?[] lists)
    {
        return lists.FirstOrDefault(list => list is not null && list.Any(item => !string.IsNullOrWhiteSpace(item)));
    }

    /// <summary>
    /// Writes a title line and the trimmed text. When earlier content exists, one empty line
    /// separates the blocks, so the first section starts without leading blank lines.
    /// </summary>
    private static void AppendSection(StringBuilder builder, string title, string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        if (builder.Length > 0)
        {
            builder.AppendLine();
            builder.AppendLine();
        }

        builder.AppendLine(title);
        builder.AppendLine(text.Trim());
    }

    /// <summary>
    /// Drops blank items and trims the rest before writing one "- " bullet per item. If nothing
    /// remains, neither the title nor any separator is written.
    /// </summary>
    private static void AppendListSection(StringBuilder builder, string title, IReadOnlyList<string>? items)
    {
        var values = items?.Where(item => !string.IsNullOrWhiteSpace(item)).Select(item => item.Trim()).ToList();
        if (values is null || values.Count == 0)
        {
            return;
        }

        if (builder.Length > 0)
        {
            builder.AppendLine();
            builder.AppendLine();
        }

        builder.AppendLine(title);
        foreach (var value in values)
        {
            builder.AppendLine($"- {value}");
        }
    }

    /// <summary>
    /// Maps known source kinds to display labels. Any other kind falls back to its enum name.
    /// </summary>
    private static string ResolveContextSourceLabel(ContextItem item)
    {
        return item.SourceKind switch
        {
            ContextSourceKind.ExternalDocument => "File",
            ContextSourceKind.TeacherMaterial => "Material",
            ContextSourceKind.Note => "NorraVio Note",
            ContextSourceKind.Worksheet => "Worksheet",
            ContextSourceKind.Lesson => "Lesson",
            _ => item.SourceKind.ToString()
        };
    }

    /// <summary>
    /// Blank input becomes an empty string, and any other input is trimmed before the length check.
    /// The marker is appended only when the trimmed text exceeds the cap.
    /// </summary>
    private static string Truncate(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return string.Empty;
        }

        var value = text.Trim();
        return value.Length <= MaxSourceCharacters
            ? value
            : value[..MaxSourceCharacters] + Environment.NewLine + "[Truncated for eldeNor review.]";
    }

    /// <summary>
    /// Returns the first value that is not null or whitespace, trimmed. When none qualifies, it
    /// returns an empty string rather than null.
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

    /// <summary>
    /// Concatenates every digit in the grade text and parses the result. "Year 3" gives 3, so the
    /// age is 8 and the range is "8-9". No digits, zero, or a number too large for int gives an
    /// empty string.
    /// </summary>
    private static string EstimateAgeRange(string? gradeLevel)
    {
        if (string.IsNullOrWhiteSpace(gradeLevel))
        {
            return string.Empty;
        }

        var digits = new string(gradeLevel.Where(char.IsDigit).ToArray());
        if (!int.TryParse(digits, out var gradeNumber) || gradeNumber <= 0)
        {
            return string.Empty;
        }

        var age = Math.Max(5, gradeNumber + 5);
        return $"{age}-{age + 1}";
    }

    /// <summary>
    /// Writes "label: value" with the value trimmed. Null or whitespace values leave the builder
    /// unchanged.
    /// </summary>
    private static void AppendLineIfPresent(StringBuilder builder, string label, string? value)
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            builder.AppendLine($"{label}: {value.Trim()}");
        }
    }

    /// <summary>
    /// Used for the checks that run before the model is called, so the result carries no
    /// DebugSnapshot.
    /// </summary>
    private static TeachingMaterialReviewAiResult Failure(string message)
    {
        return new TeachingMaterialReviewAiResult
        {
            Success = false,
            ErrorMessage = message,
            StructuredParseStatus = "Structured parse: Not run"
        };
    }

    /// <summary>
    /// Holds what GatherReviewSource collects. Parameters maps labelled keys such as
    /// "MaterialTitle" or "SourceKind" to truncated text.
    /// </summary>
    private sealed class ReviewSource
    {
        public bool HasReviewableContent { get; set; }
        public Material? Material { get; set; }
        public TeachingWorksheet? Worksheet { get; set; }
        public Dictionary<string, string> Parameters { get; set; } = new();
    }

    /// <summary>
    /// Holds the outcome of one context-item lookup. Content and Metadata are mutually exclusive
    /// for found items that are not student work: readable items fill Content, and the others fill
    /// Metadata.
    /// </summary>
    private sealed class ContextSourceResult
    {
        public bool HasReviewableContent { get; set; }
        public string SourceKind { get; set; } = string.Empty;
        public string Content { get; set; } = string.Empty;
        public string Metadata { get; set; } = string.Empty;
    }
}
