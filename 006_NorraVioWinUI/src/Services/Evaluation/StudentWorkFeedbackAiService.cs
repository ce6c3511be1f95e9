/*
 * Builds a teacher-facing feedback draft for one student-work evaluation. Only the filtered
 * student text and selected non-student context are sent to a local AI task. GenerateAsync runs a
 * fixed order of gates: evaluation field checks, a stored Privacy Pass report, a sensitive-data
 * block, then PrivacyPassService authorization against the current raw source text. Any failed
 * gate returns a failure result before a request is built. Provider output is then parsed into
 * structured feedback; if parsing fails or throws, the raw model text is kept in a fallback draft.
 * Each result carries a semicolon-separated diagnostic made of stage names, counts, flags and
 * sanitized tokens, not student text.
 */
using System.Text;
using System.Text.RegularExpressions;
using NorraVio.Domain.Privacy;
using NorraVio.Models;
using NorraVio.Models.Privacy;
using NorraVio.Repositories;
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Models.Ai;
using NorraVio.WinUI.Models.Ai.Structured;
using NorraVio.WinUI.Models.Evaluation;
using NorraVio.WinUI.Services.Ai;
using NorraVio.WinUI.Services.Privacy;

namespace NorraVio.WinUI.Services.Evaluation;

/// <summary>
/// Generates feedback / next-steps drafts from a completed,
/// *Privacy-Pass-gated* student-work evaluation. Only the filtered,
/// pseudonymized text is sent to the model.
/// </summary>
public sealed class StudentWorkFeedbackAiService
{
    /// <summary>
    /// Upper bound in characters for each text block placed into request parameters: filtered
    /// student text, assignment, solution and standards content. Truncate cuts longer text at this
    /// length and appends a marker line.
    /// </summary>
    private const int MaxSourceCharacters = 6000;
    private const string MetadataOnlyStandardsWarning = "Evaluation standards were metadata-only and could not be used as text.";
    /// <summary>
    /// Added at most once to structured warnings, or as a single Warnings line in fallback drafts,
    /// whenever ContainsScoringLikeLanguage finds a match.
    /// </summary>
    private const string ScoringLanguageWarning = "The model response may contain scoring-like language. Please review carefully.";

    private readonly AiTaskService _aiTaskService;
    private readonly AiProviderOptionsFactory _optionsFactory;
    private readonly PrivacyPassService _privacyPassService;
    private readonly IAiOutputIngestionService _aiOutputIngestionService;
    private readonly PrivacyPassReportRepository _privacyPassReportRepository;
    /// <summary>
    /// The first context repository locates an item and its flags. The second holds extracted text,
    /// which is preferred over the item's own ExtractedText.
    /// </summary>
    private readonly ContextItemRepository _contextItemRepository;
    private readonly ContextItemDataRepository _contextItemDataRepository;
    private readonly ClassroomRepository _classroomRepository;
    private readonly SequenceRepository _sequenceRepository;
    private readonly LessonRepository _lessonRepository;
    private readonly SubjectRepository _subjectRepository;

    public StudentWorkFeedbackAiService(
        AiTaskService aiTaskService,
        AiProviderOptionsFactory optionsFactory,
        PrivacyPassService privacyPassService,
        IAiOutputIngestionService aiOutputIngestionService,
        PrivacyPassReportRepository privacyPassReportRepository,
        ContextItemRepository contextItemRepository,
        ContextItemDataRepository contextItemDataRepository,
        ClassroomRepository classroomRepository,
        SequenceRepository sequenceRepository,
        LessonRepository lessonRepository,
        SubjectRepository subjectRepository)
    {
        _aiTaskService = aiTaskService;
        _optionsFactory = optionsFactory;
        _privacyPassService = privacyPassService;
        _aiOutputIngestionService = aiOutputIngestionService;
        _privacyPassReportRepository = privacyPassReportRepository;
        _contextItemRepository = contextItemRepository;
        _contextItemDataRepository = contextItemDataRepository;
        _classroomRepository = classroomRepository;
        _sequenceRepository = sequenceRepository;
        _lessonRepository = lessonRepository;
        _subjectRepository = subjectRepository;
    }

    /// <summary>
    /// selectedStudentWorkItemId only appears, sanitized, in diagnostics. rawStudentText is
    /// required, and null fails the privacy gate. Handled failures come back as results rather than
    /// exceptions. Exceptions from repository lookups or BuildRequest are not caught here.
    /// </summary>
    public async Task<StudentWorkFeedbackAiResult> GenerateAsync(
        TeachingEvaluation evaluation,
        CancellationToken cancellationToken = default,
        string? selectedStudentWorkItemId = null,
        string? rawStudentText = null)
    {
        // Cheap field checks on the evaluation run before any repository lookup. Their failure
        // result is returned as is.
        var validation = ValidateEvaluation(evaluation);
        if (!validation.Success)
        {
            return validation;
        }

        // ValidateEvaluation already rejected a blank report id, so a null report here means the
        // repository has no report with that id.
        var report = string.IsNullOrWhiteSpace(evaluation.PrivacyPassReportId)
            ? null
            : _privacyPassReportRepository.GetById(evaluation.PrivacyPassReportId);
        if (report is null)
        {
            return Failure("Privacy Pass must be completed before student feedback can be generated.", "PRIVACY_NOT_AUTHORIZED", true);
        }

        // Second sensitivity gate, based on the stored report flag. ValidateEvaluation only
        // checked the evaluation's status text.
        if (report.ContainsSensitiveSupportData)
        {
            return Failure("Sensitive support information may be present. AI feedback is blocked.", "SENSITIVE_DATA_BLOCK", true);
        }

        // A null raw text cannot be hashed or compared, so authorization is not attempted. An
        // empty string is not null and still goes on to AuthorizeFilteredText.
        if (rawStudentText is null)
        {
            return Failure(
                "The student source text is unavailable, so the privacy check cannot be confirmed. Run the privacy check again.",
                "PRIVACY_NOT_AUTHORIZED",
                true,
                BuildPrivacyDiagnostic(selectedStudentWorkItemId, evaluation, rawStudentText: null, report, "raw-source-unavailable"));
        }

        // The source item id and evaluation id come from the stored report, not from the
        // evaluation. The returned Code goes into the diagnostic whether or not authorization
        // succeeded.
        var authorization = _privacyPassService.AuthorizeFilteredText(
            report.Id,
            evaluation.FilteredStudentText,
            evaluation.StudentAlias,
            report.SourceContextItemId,
            report.EvaluationId,
            rawStudentText: rawStudentText);
        if (!authorization.Authorized)
        {
            return Failure(
                authorization.Message,
                "PRIVACY_NOT_AUTHORIZED",
                true,
                BuildPrivacyDiagnostic(selectedStudentWorkItemId, evaluation, rawStudentText, report, authorization.Code));
        }

        // The request is only built after authorization succeeds. The privacy diagnostic is
        // computed once and used as the prefix of every later diagnostic string.
        var request = BuildRequest(evaluation, report);
        var privacyDiagnostic = BuildPrivacyDiagnostic(
            selectedStudentWorkItemId,
            evaluation,
            rawStudentText,
            report,
            authorization.Code);
        var options = _optionsFactory.CreateForTask(AiTaskKind.StudentWorkFeedbackDraft);
        // UTC start time, reported in the diagnostic when the provider call is canceled or throws.
        var requestStartedAt = DateTime.UtcNow;
        AiTaskResult result;
        try
        {
            result = await _aiTaskService.RunAsync(request, options, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // OperationCanceledException, including TaskCanceledException, is turned into an
            // UNKNOWN_FAILURE result with canceled=true instead of being rethrown.
            return Failure(
                "The eldeNor request was canceled.",
                "UNKNOWN_FAILURE",
                diagnostic: $"{privacyDiagnostic}; stage=provider; classification=UNKNOWN_FAILURE; canceled=true; requestStartedUtc={requestStartedAt:O}");
        }
        catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException and not AccessViolationException)
        {
            // The filter lets out-of-memory, stack-overflow and access-violation exceptions
            // propagate. Any other exception becomes PROVIDER_REQUEST_FAILED, and only its type
            // name goes into the diagnostic, never its message.
            return Failure(
                "The eldeNor request failed.",
                "PROVIDER_REQUEST_FAILED",
                diagnostic: $"{privacyDiagnostic}; stage=provider; classification=PROVIDER_REQUEST_FAILED; error={ex.GetType().Name}; requestStartedUtc={requestStartedAt:O}");
        }

        if (!result.Success)
        {
            // For SafetyBlocked with a non-blank provider message, that message is shown. Every
            // other error kind gets the generic formatted text. Duration is clamped at zero.
            return new StudentWorkFeedbackAiResult
            {
                Success = false,
                ErrorMessage = result.ErrorKind == AiErrorKind.SafetyBlocked && !string.IsNullOrWhiteSpace(result.ErrorMessage)
                    ? result.ErrorMessage
                    : AiErrorMessageFormatter.Format(result.ErrorKind),
                DiagnosticSummary = $"{privacyDiagnostic}; {BuildProviderDiagnostic(result)}; stage=provider; classification={ClassifyProviderFailure(result.ErrorKind)}; error={result.ErrorKind}; durationMs={Math.Max(0, result.RequestDurationMs)}; outputChars={result.OutputText?.Length ?? 0}",
                DebugSnapshot = result.DebugSnapshot,
                StructuredParseStatus = "Structured parse: Not run",
                SafetyBlocked = result.ErrorKind == AiErrorKind.SafetyBlocked
            };
        }

        // The output is replaced by what FinalOnly returns before the blank check. Output that is
        // blank after this step is reported as EMPTY_MODEL_RESPONSE with outputChars=0.
        result.OutputText = StudentFeedbackReasoningPolicy.FinalOnly(result.OutputText);
        if (string.IsNullOrWhiteSpace(result.OutputText))
        {
            return new StudentWorkFeedbackAiResult
            {
                Success = false,
                ErrorMessage = "The local model did not return usable feedback.",
                DiagnosticSummary = $"{privacyDiagnostic}; {BuildProviderDiagnostic(result)}; stage=provider-output; classification=EMPTY_MODEL_RESPONSE; error={AiErrorKind.InvalidResponse}; durationMs={Math.Max(0, result.RequestDurationMs)}; outputChars=0",
                DebugSnapshot = result.DebugSnapshot,
                StructuredParseStatus = "Structured parse: Failed"
            };
        }

        try
        {
            // Structured ingestion for this task kind. Its result drives both the
            // structured-success branch and the fallback branch below.
            var ingestionResult = _aiOutputIngestionService.Ingest<AiStructuredStudentWorkFeedbackOutput>(
                result.OutputText,
                request.TaskKind);
            result.DebugSnapshot.ApplyOutputIngestion(ingestionResult, false);
            var output = ingestionResult.Value;
            // TechnicalError takes precedence over SafeUserMessage. The value is used only in the
            // fallback parse status.
            var parseStatus = ingestionResult.TechnicalError ?? ingestionResult.SafeUserMessage;
            // Repaired means ingestion succeeded but applied at least one repair action. It shows
            // as parse=repaired and "Structured parse: Repaired".
            var repaired = ingestionResult.Success && ingestionResult.RepairActions.Count > 0;
            if (ingestionResult.Success &&
                output is not null)
            {
                return new StudentWorkFeedbackAiResult
                {
                    Success = true,
                    FeedbackText = FormatStructuredFeedback(output),
                    DiagnosticSummary = $"{privacyDiagnostic}; stage=output-ingestion; classification=NONE; parse={(repaired ? "repaired" : "success")}; outputChars={result.OutputText.Length}",
                    DebugSnapshot = result.DebugSnapshot,
                    StructuredParseStatus = repaired ? "Structured parse: Repaired" : "Structured parse: Success"
                };
            }

            result.DebugSnapshot.ApplyOutputIngestion(ingestionResult, false);
            // Ingestion produced no usable value, but Success stays true. The raw model text is
            // preserved in a fallback draft, and the failure is recorded as OUTPUT_PARSE_FAILED.
            return new StudentWorkFeedbackAiResult
            {
                Success = true,
                FeedbackText = FormatFallbackFeedback(result.OutputText),
                DiagnosticSummary = $"{privacyDiagnostic}; stage=output-fallback; classification=OUTPUT_PARSE_FAILED; parse=fallback-preserved; outputChars={result.OutputText.Length}",
                DebugSnapshot = result.DebugSnapshot,
                StructuredParseStatus = AiStructuredParseStatus.Fallback(parseStatus)
            };
        }
        catch (Exception ex) when (AiOutputCrashFirewall.IsNonFatalAiOutputProcessingException(ex))
        {
            // Only exceptions the firewall classes as non-fatal are caught. They are marked on the
            // debug snapshot and handled like a parse failure; all others propagate.
            AiOutputCrashFirewall.Mark(
                result.DebugSnapshot,
                ex,
                "StudentWorkFeedbackStructuredOutput",
                rawOutputPreserved: true);
            return new StudentWorkFeedbackAiResult
            {
                Success = true,
                FeedbackText = FormatFallbackFeedback(result.OutputText),
                DiagnosticSummary = $"{privacyDiagnostic}; stage=output-fallback; classification=OUTPUT_PARSE_FAILED; parse=exception-fallback-preserved; outputChars={result.OutputText.Length}",
                DebugSnapshot = result.DebugSnapshot,
                StructuredParseStatus = AiStructuredParseStatus.Fallback("AI output could not be parsed as structured material. The app handled the error safely. Try again or inspect debug output.")
            };
        }
    }

    /// <summary>
    /// Checks run in a fixed order, so the first failing rule decides the message. For example, a
    /// wrong mode is reported even when the privacy fields are also missing. The success result
    /// carries nothing but Success = true.
    /// </summary>
    private StudentWorkFeedbackAiResult ValidateEvaluation(TeachingEvaluation evaluation)
    {
        // The mode is normalized first and then compared exactly to "StudentWorkReview".
        if (EvaluationModes.Normalize(evaluation.EvaluationMode) != "StudentWorkReview")
        {
            return Failure("Student feedback drafts are only available for Student Work Review.", "UNKNOWN_FAILURE", true);
        }

        if (!evaluation.PrivacyPassCompleted)
        {
            return Failure("The privacy check must complete before generating feedback.", "PRIVACY_NOT_AUTHORIZED", true);
        }

        if (string.IsNullOrWhiteSpace(evaluation.FilteredStudentText))
        {
            return Failure("No filtered student text is available.", "FILTERED_TEXT_EMPTY", true);
        }

        if (string.IsNullOrWhiteSpace(evaluation.PrivacyPassReportId))
        {
            return Failure("Privacy Pass must be completed before student feedback can be generated.", "PRIVACY_NOT_AUTHORIZED", true);
        }

        // Any status containing "Sensitive" in any case blocks, e.g. "Sensitive data detected". A
        // null status passes.
        if (evaluation.PrivacyPassStatus?.Contains("Sensitive", StringComparison.OrdinalIgnoreCase) == true)
        {
            return Failure("Sensitive support information may be present. AI feedback is blocked.", "SENSITIVE_DATA_BLOCK", true);
        }

        return new StudentWorkFeedbackAiResult { Success = true };
    }

    /// <summary>
    /// Blank classroom, sequence or lesson ids skip the lookup and leave null, so the matching
    /// request fields become null or fall back. The learning objective prefers the evaluation's
    /// objectives over the lesson's. School year and term fall through evaluation, classroom, then
    /// lesson.
    /// </summary>
    private AiTaskRequest BuildRequest(TeachingEvaluation evaluation, PrivacyPassReport report)
    {
        var classroom = string.IsNullOrWhiteSpace(evaluation.ClassroomId)
            ? null
            : _classroomRepository.GetById(evaluation.ClassroomId);
        var sequence = string.IsNullOrWhiteSpace(evaluation.SequenceId)
            ? null
            : _sequenceRepository.GetById(evaluation.SequenceId);
        var lesson = string.IsNullOrWhiteSpace(evaluation.LessonId)
            ? null
            : _lessonRepository.GetById(evaluation.LessonId);
        // Keys are case-insensitive. The Present flags only reflect whether an id is set, not
        // whether content was added later. StandardsPresent may be reset to "false".
        // PrivacyPassStatus falls back to the report message only when the status is null, not
        // when it is blank.
        var parameters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["EvaluationId"] = evaluation.Id,
            ["StudentAlias"] = FirstNonEmpty(evaluation.StudentAlias, "Student"),
            ["FilteredStudentText"] = Truncate(evaluation.FilteredStudentText),
            ["PrivacyPassStatus"] = evaluation.PrivacyPassStatus ?? report.StatusMessage,
            ["PrivacyWarnings"] = report.Warnings,
            ["AssignmentPresent"] = string.IsNullOrWhiteSpace(evaluation.AssignmentContextItemId) ? "false" : "true",
            ["SolutionPresent"] = string.IsNullOrWhiteSpace(evaluation.SolutionContextItemId) ? "false" : "true",
            ["StandardsPresent"] = string.IsNullOrWhiteSpace(evaluation.EvaluationStandardsContextItemId) ? "false" : "true"
        };
        AddSafeOptionalContext(parameters, "AssignmentContent", evaluation.AssignmentContextItemId);
        AddSafeOptionalContext(parameters, "SolutionContent", evaluation.SolutionContextItemId);
        AddEvaluationStandardsContext(parameters, evaluation.EvaluationStandardsContextItemId);

        var manualNotes = BuildManualNotes(evaluation);
        // Privacy flags are fixed for this path: filtered input only, Privacy Pass completed,
        // external providers disallowed. The sensitive flag is false here because GenerateAsync
        // returns earlier when the report flag is set.
        return new AiTaskRequest
        {
            TaskKind = AiTaskKind.StudentWorkFeedbackDraft,
            EvaluationId = evaluation.Id,
            ClassroomId = evaluation.ClassroomId,
            SequenceId = evaluation.SequenceId,
            LessonId = evaluation.LessonId,
            MaterialId = evaluation.MaterialId,
            WorksheetId = evaluation.WorksheetId,
            UserInstructions = manualNotes,
            LearningObjective = FirstNonEmpty(evaluation.EvaluationObjectives, lesson?.LearningObjectives),
            EvaluationObjectives = evaluation.EvaluationObjectives,
            Subject = ResolveSubject(classroom),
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
            ContainsStudentData = true,
            ContainsRawStudentInput = false,
            PrivacyPassCompleted = true,
            ContainsSensitiveStudentSupportData = report.ContainsSensitiveSupportData,
            AllowStudentDataEldeNor = true,
            AllowExternalProvider = false,
            DataSafetyLevel = "FilteredStudentWork",
            PrivacyPassReportId = evaluation.PrivacyPassReportId,
            Parameters = parameters
        };
    }

    /// <summary>
    /// Adds text only for a processed item that is neither student work nor metadata-only.
    /// Otherwise the key stays absent and nothing signals the skip. The item is found by a
    /// case-insensitive id scan over all non-workspace items.
    /// </summary>
    private void AddSafeOptionalContext(
        IDictionary<string, string> parameters,
        string parameterKey,
        string? contextItemId)
    {
        if (string.IsNullOrWhiteSpace(contextItemId))
        {
            return;
        }

        var item = _contextItemRepository.GetAllNonWorkspace()
            .FirstOrDefault(candidate => string.Equals(candidate.Id, contextItemId, StringComparison.OrdinalIgnoreCase));
        if (item is null ||
            item.SourceKind == ContextSourceKind.StudentWork ||
            item.IsMetadataOnly ||
            item.ProcessingState != ContextProcessingState.Processed)
        {
            return;
        }

        var data = _contextItemDataRepository.GetByContextItemId(contextItemId);
        // The data repository's extracted text wins over the item's own. Whitespace-only content
        // adds nothing.
        var content = FirstNonEmpty(data?.ExtractedText, item.ExtractedText);
        if (!string.IsNullOrWhiteSpace(content))
        {
            parameters[parameterKey] = Truncate(content);
        }
    }

    /// <summary>
    /// Unlike optional context, the standards title is recorded even when the text is unusable.
    /// Missing or student-work items set StandardsPresent=false. Metadata-only items add title,
    /// flag and warning. Unprocessed items add only the title. Processed items with text add
    /// content and StandardsMetadataOnly=false.
    /// </summary>
    private void AddEvaluationStandardsContext(
        IDictionary<string, string> parameters,
        string? contextItemId)
    {
        if (string.IsNullOrWhiteSpace(contextItemId))
        {
            return;
        }

        var item = _contextItemRepository.GetAllNonWorkspace()
            .FirstOrDefault(candidate => string.Equals(candidate.Id, contextItemId, StringComparison.OrdinalIgnoreCase));
        if (item is null || item.SourceKind == ContextSourceKind.StudentWork)
        {
            parameters["StandardsPresent"] = "false";
            return;
        }

        parameters["StandardsTitle"] = item.DisplayName;
        if (item.IsMetadataOnly)
        {
            parameters["StandardsMetadataOnly"] = "true";
            parameters["StandardsWarning"] = MetadataOnlyStandardsWarning;
            return;
        }

        if (item.ProcessingState != ContextProcessingState.Processed)
        {
            return;
        }

        var data = _contextItemDataRepository.GetByContextItemId(contextItemId);
        var content = FirstNonEmpty(data?.ExtractedText, item.ExtractedText);
        if (!string.IsNullOrWhiteSpace(content))
        {
            parameters["StandardsContent"] = Truncate(content);
            parameters["StandardsMetadataOnly"] = "false";
        }
    }

    /// <summary>
    /// Uses the subject's display name, or the raw subject id when no subject record is found.
    /// Returns an empty string without a classroom or subject id.
    /// </summary>
    private string ResolveSubject(Classroom? classroom)
    {
        var subjectId = classroom?.SubjectId;
        if (string.IsNullOrWhiteSpace(subjectId))
        {
            return "";
        }

        return _subjectRepository.GetById(subjectId)?.DisplayName ?? subjectId;
    }

    /// <summary>
    /// Labelled lines in a fixed order, skipping blank values. For example, only TeacherNotes "
    /// check units " gives "Teacher notes: check units". With no values it returns an empty string.
    /// </summary>
    private static string BuildManualNotes(TeachingEvaluation evaluation)
    {
        var builder = new StringBuilder();
        AppendLineIfPresent(builder, "Manual observation", evaluation.ManualObservation);
        AppendLineIfPresent(builder, "Teacher notes", evaluation.TeacherNotes);
        AppendLineIfPresent(builder, "Review focus", evaluation.ReviewFocus);
        return builder.ToString().Trim();
    }

    /// <summary>
    /// Markdown draft with a fixed heading and disclaimer, followed by sections in a fixed order;
    /// blank sections are omitted. The scoring check mutates output.Warnings, creating the list if
    /// it is null. Warnings are appended last so that this warning is included.
    /// </summary>
    private static string FormatStructuredFeedback(AiStructuredStudentWorkFeedbackOutput output)
    {
        var builder = new StringBuilder();
        builder.AppendLine("# Feedback Draft");
        builder.AppendLine("This is a draft for teacher review. No grade or score was generated.");
        AppendSection(builder, "Overall Assessment", output.Summary);
        AppendSection(builder, "Detailed Error Analysis", output.DetailedErrorAnalysis);
        AppendListSection(builder, "Task Coverage", output.TaskCoverage);
        AppendListSection(builder, "Strengths", output.Strengths);
        AppendListSection(builder, "Improvement Areas", output.ImprovementAreas);
        AppendListSection(builder, "Suggested Feedback Points", output.SuggestedFeedbackPoints);
        AppendListSection(builder, "Suggested Revisions", output.SuggestedRevisions);
        AppendListSection(builder, "Criteria-Based Assessment", output.CriteriaAlignedObservations);
        AppendSection(builder, "Feedback for the Student", output.SuggestedFeedbackText);
        AppendListSection(builder, "Next Steps", output.NextSteps);
        AppendListSection(builder, "Criteria Referenced", output.CriteriaReferenced);
        AppendListSection(builder, "Criteria-Based Suggestions", output.CriteriaBasedSuggestions);
        AppendListSection(builder, "Teacher Notes", output.TeacherNotes);
        if (ContainsScoringLikeLanguage(output))
        {
            output.Warnings ??= [];
            // The case-insensitive duplicate check keeps the warning from appearing twice when the
            // model already returned the same text.
            if (!output.Warnings.Any(warning => string.Equals(
                warning,
                ScoringLanguageWarning,
                StringComparison.OrdinalIgnoreCase)))
            {
                output.Warnings.Add(ScoringLanguageWarning);
            }
        }
        AppendListSection(builder, "Warnings", output.Warnings);
        return builder.ToString().Trim();
    }

    /// <summary>
    /// Same heading and disclaimer as the structured draft. An optional plain "Warnings" block
    /// comes before the raw output, which is only trimmed, not reformatted.
    /// </summary>
    private static string FormatFallbackFeedback(string rawOutput)
    {
        var builder = new StringBuilder();
        builder.AppendLine("# Feedback Draft");
        builder.AppendLine("This is a draft for teacher review. No grade or score was generated.");
        if (ContainsScoringLikeLanguage(rawOutput))
        {
            builder.AppendLine();
            builder.AppendLine("Warnings");
            builder.AppendLine($"- {ScoringLanguageWarning}");
        }
        builder.AppendLine();
        builder.AppendLine(rawOutput.Trim());
        return builder.ToString().Trim();
    }

    private static void AppendSection(StringBuilder builder, string title, string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        builder.AppendLine();
        builder.AppendLine($"## {title}");
        builder.AppendLine(text.Trim());
    }

    /// <summary>
    /// Blank items are dropped and the rest trimmed. If no item remains, the whole section, heading
    /// included, is left out.
    /// </summary>
    private static void AppendListSection(StringBuilder builder, string title, IReadOnlyList<string>? items)
    {
        var values = items?
            .Where(item => !string.IsNullOrWhiteSpace(item))
            .Select(item => item.Trim())
            .ToList();
        if (values is null || values.Count == 0)
        {
            return;
        }

        builder.AppendLine();
        builder.AppendLine($"## {title}");
        foreach (var value in values)
        {
            builder.AppendLine($"- {value}");
        }
    }

    /// <summary>
    /// Without an explicit diagnostic, a preflight summary is built. For example, classification
    /// SENSITIVE_DATA_BLOCK with safetyBlocked true gives "stage=preflight;
    /// classification=SENSITIVE_DATA_BLOCK; safetyBlocked=True". A supplied diagnostic replaces
    /// this entirely.
    /// </summary>
    private static StudentWorkFeedbackAiResult Failure(
        string message,
        string classification = "UNKNOWN_FAILURE",
        bool safetyBlocked = false,
        string? diagnostic = null)
    {
        return new StudentWorkFeedbackAiResult
        {
            Success = false,
            ErrorMessage = message,
            DiagnosticSummary = diagnostic ?? $"stage=preflight; classification={classification}; safetyBlocked={safetyBlocked}",
            StructuredParseStatus = "Structured parse: Not run",
            SafetyBlocked = safetyBlocked
        };
    }

    private static string BuildPrivacyDiagnostic(
        string? studentWorkItemId,
        TeachingEvaluation evaluation,
        string? rawStudentText,
        PrivacyPassReport report,
        string authorizationCode)
    {
        // sourceHash is "current" only when raw text was given and its hash matches the report's
        // InputContentHash under ordinal comparison. A null or changed source reports
        // "stale-or-unavailable".
        var rawSourceUsed = rawStudentText is not null &&
            string.Equals(
                report.InputContentHash,
                PrivacyPassEvidencePolicy.HashContent(rawStudentText),
                StringComparison.Ordinal);
        // reportExists is written as true because every caller passes an already loaded report.
        // The item id and authorization code are sanitized before they are embedded.
        return $"item={SafeMetadataToken(studentWorkItemId)}; privacyPassCompleted={report.Success}; reportExists=true; filteredChars={evaluation.FilteredStudentText?.Length ?? 0}; authorization={SafeMetadataToken(authorizationCode)}; sourceHash={(rawSourceUsed ? "current" : "stale-or-unavailable")}; sensitive={report.ContainsSensitiveSupportData}";
    }

    private static string ClassifyProviderFailure(AiErrorKind errorKind)
    {
        // Several provider error kinds collapse into one classification. Error kinds not listed
        // fall to UNKNOWN_FAILURE.
        return errorKind switch
        {
            AiErrorKind.ProviderNotConfigured => "PROVIDER_UNAVAILABLE",
            AiErrorKind.ServerNotReachable => "PROVIDER_UNAVAILABLE",
            AiErrorKind.ModelNotAvailable => "PROVIDER_UNAVAILABLE",
            AiErrorKind.Timeout => "PROVIDER_TIMEOUT",
            AiErrorKind.SafetyBlocked => "OUTPUT_REJECTED",
            AiErrorKind.Canceled => "UNKNOWN_FAILURE",
            AiErrorKind.TokenLimitExceeded => "PROVIDER_REQUEST_FAILED",
            AiErrorKind.InvalidResponse => "PROVIDER_REQUEST_FAILED",
            _ => "UNKNOWN_FAILURE"
        };
    }

    private static string BuildProviderDiagnostic(AiTaskResult result)
    {
        var snapshot = result.DebugSnapshot;
        // Takes the three digits after "statusCode=" or "http-", e.g. "http-503" gives "503". With
        // no match the group is empty, which SafeMetadataToken turns into "unknown".
        var statusCode = Regex.Match(
            result.ProviderDebugDetails ?? string.Empty,
            @"(?:statusCode=|http-)(\d{3})",
            RegexOptions.IgnoreCase).Groups[1].Value;
        // Debug snapshot values are preferred over the result's own fields. Token figures are
        // clamped at zero.
        return $"provider={SafeMetadataToken(snapshot?.ProviderName ?? result.ProviderName)}; task={AiTaskKind.StudentWorkFeedbackDraft}; tier={SafeMetadataToken(snapshot?.ResolvedModelTier)}; endpointLocal={snapshot?.EndpointIsLocal ?? false}; inputTokens={Math.Max(0, snapshot?.EstimatedInputTokens ?? result.PromptTokenEstimate)}; outputBudget={Math.Max(0, snapshot?.EffectiveMaxOutputTokens ?? result.OutputTokenEstimate)}; httpStatus={SafeMetadataToken(statusCode)}";
    }

    private static string SafeMetadataToken(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "unknown";
        }

        // Keeps only letters, digits, '-' and '_', up to 48 characters. For example, "gpt-4o mini"
        // becomes "gpt-4omini", and a value of only symbols becomes "unknown".
        var safe = new string(value
            .Where(character =>
                char.IsLetterOrDigit(character)
                || character is '-' or '_')
            .Take(48)
            .ToArray());
        return string.IsNullOrWhiteSpace(safe) ? "unknown" : safe;
    }

    private static bool ContainsScoringLikeLanguage(AiStructuredStudentWorkFeedbackOutput output)
    {
        // All text fields, warnings included, are joined with newlines into one string, so a
        // single regex pass covers the whole output. Null fields join as empty text.
        return ContainsScoringLikeLanguage(string.Join(
            Environment.NewLine,
            output.Summary,
            output.DetailedErrorAnalysis,
            Join(output.TaskCoverage),
            Join(output.Strengths),
            Join(output.ImprovementAreas),
            Join(output.SuggestedFeedbackPoints),
            Join(output.SuggestedRevisions),
            output.SuggestedFeedbackText,
            Join(output.NextSteps),
            Join(output.CriteriaReferenced),
            Join(output.CriteriaAlignedObservations),
            Join(output.CriteriaBasedSuggestions),
            Join(output.TeacherNotes),
            Join(output.Warnings)));
    }

    private static bool ContainsScoringLikeLanguage(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        // Matches fractions such as "7/10", percentages or point counts ("80%", "12 points"), and
        // labelled values such as "score: 4" or "grade B+". It also matches "level 3", except
        // after "grade " or "year ", as well as standalone "B+", "result: pass", and lines that
        // are only pass or fail. Exceeding the 250 ms timeout throws, and this method does not
        // catch it.
        return Regex.IsMatch(
            text,
            @"\b\d+(?:[.,]\d+)?\s*/\s*\d+\b|\b\d+(?:[.,]\d+)?\s*(?:%|points?\b)|\b(?:score|grade|note|punkte|niveau|(?<!grade\s)(?<!year\s)level)\s*[:=]?\s*(?:\d+(?:[.,]\d+)?|[A-F][+-]?)(?![\p{L}\d])|(?<!\w)[A-F][+-](?!\w)|\b(?:result|decision|outcome|assessment)\s*:\s*(?:pass|fail)\b|(?m)^\s*(?:[-*]\s*)?(?:pass|fail)[.!]?\s*$",
            RegexOptions.IgnoreCase,
            TimeSpan.FromMilliseconds(250));
    }

    private static string Join(IReadOnlyList<string>? values)
    {
        // A null list gives an empty string, so the caller's join never sees null.
        return values is null ? "" : string.Join(Environment.NewLine, values);
    }

    private static string Truncate(string? text)
    {
        // Text is trimmed before measuring. For example, 6500 trimmed characters become the first
        // 6000 plus a newline and the marker line. Null or whitespace gives an empty string.
        if (string.IsNullOrWhiteSpace(text))
        {
            return "";
        }

        var trimmed = text.Trim();
        return trimmed.Length <= MaxSourceCharacters
            ? trimmed
            : trimmed[..MaxSourceCharacters] + Environment.NewLine + "[Truncated for Privacy-Pass-gated feedback draft.]";
    }

    private static string EstimateAgeRange(string? gradeLevel)
    {
        if (string.IsNullOrWhiteSpace(gradeLevel))
        {
            return "";
        }

        // All digits in the label are joined before parsing. "Grade 7" gives 7 and the range
        // "12-13". A label with no digits, or one that parses to zero, gives an empty string.
        var digits = new string(gradeLevel.Where(char.IsDigit).ToArray());
        if (!int.TryParse(digits, out var grade) || grade <= 0)
        {
            return "";
        }

        var lowerAge = Math.Max(5, grade + 5);
        return $"{lowerAge}-{lowerAge + 1}";
    }

    private static void AppendLineIfPresent(StringBuilder builder, string label, string? value)
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            builder.AppendLine($"{label}: {value.Trim()}");
        }
    }

    /// <summary>
    /// Returns the first argument that is not null or whitespace, trimmed, or an empty string if
    /// there is none. Argument order sets precedence.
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
