/*
 * Post-processes AI-generated material in the view model: it copies request parameters and parse
 * results into a debug snapshot, clears output parts the request options turned off, records
 * markup-normalization flags, and fixes up titles. When a Who Says What request fails validation,
 * it can build the exercise locally from speaker-turn rows passed in a request parameter. That
 * fallback is re-validated and then applied through the same structured-output path as AI output.
 * All debug writers share `LastAiDebugSnapshot`: display text is refreshed only when the snapshot
 * being updated is that same instance. The title helpers read and write the view model's `Title`,
 * `Topic` and `WizardTitle` state.
 */
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using NorraVio.WinUI.Models.Ai;
using NorraVio.WinUI.Models.Ai.Runtime;
using NorraVio.WinUI.Models.Ai.Structured;
using NorraVio.WinUI.Models.Ai.Validation;
using NorraVio.WinUI.Services.Ai;
using NorraVio.WinUI.Services.Ai.Parsing;
using NorraVio.WinUI.Services.Ai.Validation;
using NorraVio.WinUI.Services.Materials;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.Storage.Pickers;

namespace NorraVio.WinUI.ViewModels;

public sealed partial class MaterialViewModel : ViewModelBase
{
    /// <summary>
    /// Copies request diagnostics into the snapshot. Booleans are true only when the parameter
    /// parses as a bool and is true, so a missing, blank or misspelled value reads as false.
    /// Integers fall back to 0 when they don't parse, so "abc" for a character count is stored as
    /// 0. Strings fall back to empty.
    /// </summary>
    private void UpdateSectionedPlainTextDebugSnapshot(AiDebugSnapshot? snapshot, AiTaskRequest request, SectionedMaterialTextParseResult parse, bool repairAttempted)
    {
        // A null snapshot means debug capture is off, so nothing is recorded.
        if (snapshot is null)
        {
            return;
        }

        snapshot.SectionedPlainTextOutputUsed = true;
        // Candidates are tried in this order of precedence. The literal is the last candidate,
        // used when none of the three parameters supplies an id.
        snapshot.SectionedPlainTextWizardId = FirstNonEmpty(GetParameter(request, "IntendedSkeletonId"), GetParameter(request, "SourceRegistryMicroWizardId"), GetParameter(request, "WizardId"), "sectioned-material-text-v1");
        snapshot.SectionedPlainTextParseSucceeded = parse.Success;
        // Detected section names are shown comma-separated. An empty list gives an empty string.
        snapshot.SectionedPlainTextDetectedSections = string.Join(", ", parse.DetectedSections);
        snapshot.SectionedPlainTextStudentPageLength = parse.StudentPageLength;
        snapshot.SectionedPlainTextQuestionCountDetected = parse.QuestionCountDetected;
        snapshot.SectionedPlainTextOptionCountDetected = parse.OptionCountDetected;
        snapshot.SectionedPlainTextRepairAttempted = repairAttempted;
        snapshot.SectionedPlainTextSourceIncluded = bool.TryParse(GetParameter(request, "SectionedPlainTextSourceIncluded"), out var sourceIncluded) && sourceIncluded;
        snapshot.SectionedPlainTextSourceKind = GetParameter(request, "SectionedPlainTextSourceKind") ?? string.Empty;
        snapshot.SectionedPlainTextSourceTitle = GetParameter(request, "SectionedPlainTextSourceTitle") ?? string.Empty;
        snapshot.SectionedPlainTextSourceChars = int.TryParse(GetParameter(request, "SectionedPlainTextSourceChars"), out var textSourceChars) ? textSourceChars : 0;
        snapshot.SectionedPlainTextSourceTruncated = bool.TryParse(GetParameter(request, "SectionedPlainTextSourceTruncated"), out var sourceTruncated) && sourceTruncated;
        snapshot.PrimarySourceIncluded = bool.TryParse(GetParameter(request, "PrimarySourceIncluded"), out var primarySourceIncluded) && primarySourceIncluded;
        snapshot.PrimarySourceTitle = GetParameter(request, "PrimarySourceTitle") ?? string.Empty;
        snapshot.PrimarySourceChars = int.TryParse(GetParameter(request, "PrimarySourceChars"), out var primarySourceChars) ? primarySourceChars : 0;
        snapshot.PrimarySourceSelectionReason = GetParameter(request, "PrimarySourceSelectionReason") ?? string.Empty;
        snapshot.PrimarySourceOmittedReason = GetParameter(request, "PrimarySourceOmittedReason") ?? string.Empty;
        // The typed language contract on the request wins over the string parameter of the same
        // name, and the parameter is only the fallback.
        snapshot.FinalResolvedLanguageContract = request.FinalResolvedLanguageContract?.ToDiagnosticText() ?? GetParameter(request, "FinalResolvedLanguageContract") ?? string.Empty;
        snapshot.ResolvedStudentExerciseLanguage = GetParameter(request, "ResolvedStudentExerciseLanguage") ?? string.Empty;
        snapshot.ResolvedStudentInstructionLanguage = GetParameter(request, "ResolvedStudentInstructionLanguage") ?? string.Empty;
        snapshot.ResolvedTeacherFacingLanguage = GetParameter(request, "ResolvedTeacherFacingLanguage") ?? string.Empty;
        snapshot.ResolvedSolutionLanguage = GetParameter(request, "ResolvedSolutionLanguage") ?? string.Empty;
        snapshot.LanguageSubjectProfileResolved = bool.TryParse(GetParameter(request, "LanguageSubjectProfileResolved"), out var languageProfileResolved) && languageProfileResolved;
        snapshot.LanguageEducationMode = GetParameter(request, "LanguageEducationMode") ?? string.Empty;
        snapshot.LanguageEducationModeSource = GetParameter(request, "LanguageEducationModeSource") ?? string.Empty;
        snapshot.LanguageEducationModeResolved = GetParameter(request, "LanguageEducationModeResolved") ?? string.Empty;
        snapshot.TargetLanguage = GetParameter(request, "TargetLanguage") ?? string.Empty;
        snapshot.StudentInstructionLanguage = GetParameter(request, "StudentInstructionLanguage") ?? string.Empty;
        snapshot.StudentExerciseLanguage = GetParameter(request, "StudentExerciseLanguage") ?? string.Empty;
        snapshot.StudentGrammarMetaLanguage = GetParameter(request, "StudentGrammarMetaLanguage") ?? string.Empty;
        snapshot.SolutionLanguage = GetParameter(request, "SolutionLanguage") ?? string.Empty;
        snapshot.NeedsDetailedLanguageContract = bool.TryParse(GetParameter(request, "NeedsDetailedLanguageContract"), out var needsDetailedLanguageContract) && needsDetailedLanguageContract;
        snapshot.DetailedLanguageContractRendered = bool.TryParse(GetParameter(request, "DetailedLanguageContractRendered"), out var detailedLanguageContractRendered) && detailedLanguageContractRendered;
        snapshot.LanguageContractReason = GetParameter(request, "LanguageContractReason") ?? string.Empty;
        snapshot.LanguageRoleResolutionReason = GetParameter(request, "LanguageRoleResolutionReason") ?? string.Empty;
        snapshot.MultipleChoiceTestIntent = GetParameter(request, "MultipleChoiceTestIntent") ?? string.Empty;
        snapshot.MultipleChoiceTestIntentReason = GetParameter(request, "MultipleChoiceTestIntentReason") ?? string.Empty;
        snapshot.TeacherInstructionPriorityApplied = bool.TryParse(GetParameter(request, "TeacherInstructionPriorityApplied"), out var teacherInstructionPriorityApplied) && teacherInstructionPriorityApplied;
        snapshot.TeacherInstructionSpecificity = GetParameter(request, "TeacherInstructionSpecificity") ?? string.Empty;
        snapshot.SpecializedIntentSource = GetParameter(request, "SpecializedIntentSource") ?? string.Empty;
        snapshot.GrammarIntentIncluded = bool.TryParse(GetParameter(request, "GrammarIntentIncluded"), out var grammarIntentIncluded) && grammarIntentIncluded;
        snapshot.GrammarIntentSuppressedReason = GetParameter(request, "GrammarIntentSuppressedReason") ?? string.Empty;
        snapshot.GrammarMultipleChoiceShape = GetParameter(request, "GrammarMultipleChoiceShape") ?? string.Empty;
        snapshot.GrammarShapeSource = GetParameter(request, "GrammarShapeSource") ?? string.Empty;
        snapshot.GrammarShapePromptFragment = GetParameter(request, "GrammarShapePromptFragment") ?? string.Empty;
        snapshot.GrammarShapeConflictingFragmentsSuppressed = bool.TryParse(GetParameter(request, "GrammarShapeConflictingFragmentsSuppressed"), out var grammarShapeConflictingFragmentsSuppressed) && grammarShapeConflictingFragmentsSuppressed;
        snapshot.SuppressedGrammarShapeFragments = GetParameter(request, "SuppressedGrammarShapeFragments") ?? string.Empty;
        // Question shares go through the finite-metric parser rather than a plain parse. The
        // metric name is passed along with the raw value.
        snapshot.TechnicalAnalysisQuestionShare = ParseFiniteDiagnosticMetric(GetParameter(request, "TechnicalAnalysisQuestionShare"), "TechnicalAnalysisQuestionShare");
        snapshot.SentenceBasedPracticeQuestionShare = ParseFiniteDiagnosticMetric(GetParameter(request, "SentenceBasedPracticeQuestionShare"), "SentenceBasedPracticeQuestionShare");
        snapshot.GrammarShapeWarning = bool.TryParse(GetParameter(request, "GrammarShapeWarning"), out var grammarShapeWarning) && grammarShapeWarning;
        snapshot.GrammarShapeRepairCandidate = bool.TryParse(GetParameter(request, "GrammarShapeRepairCandidate"), out var grammarShapeRepairCandidate) && grammarShapeRepairCandidate;
        snapshot.SectionedPlainTextOutputIncomplete = bool.TryParse(GetParameter(request, "SectionedPlainTextOutputIncomplete"), out var sectionedPlainTextOutputIncomplete) && sectionedPlainTextOutputIncomplete;
        snapshot.IncompleteOutputReason = GetParameter(request, "IncompleteOutputReason") ?? string.Empty;
        snapshot.RepairAttemptedForIncompleteOutput = bool.TryParse(GetParameter(request, "RepairAttemptedForIncompleteOutput"), out var repairAttemptedForIncompleteOutput) && repairAttemptedForIncompleteOutput;
        snapshot.BeginnerLanguageLearnerDetected = bool.TryParse(GetParameter(request, "BeginnerLanguageLearnerDetected"), out var beginnerLanguageLearnerDetected) && beginnerLanguageLearnerDetected;
        snapshot.LearnerStagePromptIncluded = bool.TryParse(GetParameter(request, "LearnerStagePromptIncluded"), out var learnerStagePromptIncluded) && learnerStagePromptIncluded;
        snapshot.GrammarObjectiveDetected = bool.TryParse(GetParameter(request, "GrammarObjectiveDetected"), out var grammarObjectiveDetected) && grammarObjectiveDetected;
        snapshot.GrammarObjectiveLabel = GetParameter(request, "GrammarObjectiveLabel") ?? string.Empty;
        snapshot.GrammarObjectivePromptRuleIncluded = bool.TryParse(GetParameter(request, "GrammarObjectivePromptRuleIncluded"), out var grammarObjectivePromptRuleIncluded) && grammarObjectivePromptRuleIncluded;
        snapshot.LanguageContractRoleBased = bool.TryParse(GetParameter(request, "LanguageContractRoleBased"), out var languageContractRoleBased) && languageContractRoleBased;
        snapshot.PromptSlimmingV04Applied = bool.TryParse(GetParameter(request, "PromptSlimmingV04Applied"), out var promptSlimmingV04Applied) && promptSlimmingV04Applied;
        snapshot.DifferentiationBlockIncluded = bool.TryParse(GetParameter(request, "DifferentiationBlockIncluded"), out var differentiationBlockIncluded) && differentiationBlockIncluded;
        snapshot.DifferentiationBlockReason = GetParameter(request, "DifferentiationBlockReason") ?? string.Empty;
        snapshot.DifferentiationInternalLabelsSuppressed = bool.TryParse(GetParameter(request, "DifferentiationInternalLabelsSuppressed"), out var differentiationInternalLabelsSuppressed) && differentiationInternalLabelsSuppressed;
        snapshot.LearningYearIncluded = bool.TryParse(GetParameter(request, "LearningYearIncluded"), out var learningYearIncluded) && learningYearIncluded;
        snapshot.LearningYearOmittedReason = GetParameter(request, "LearningYearOmittedReason") ?? string.Empty;
        snapshot.MetadataOnlyRuleIncluded = bool.TryParse(GetParameter(request, "MetadataOnlyRuleIncluded"), out var metadataOnlyRuleIncluded) && metadataOnlyRuleIncluded;
        snapshot.PrivateInfoRuleIncluded = bool.TryParse(GetParameter(request, "PrivateInfoRuleIncluded"), out var privateInfoRuleIncluded) && privateInfoRuleIncluded;
        snapshot.SolutionLanguageDefaultedToStudentExerciseLanguage = bool.TryParse(GetParameter(request, "SolutionLanguageDefaultedToStudentExerciseLanguage"), out var solutionLanguageDefaultedToStudentExerciseLanguage) && solutionLanguageDefaultedToStudentExerciseLanguage;
        snapshot.SolutionLanguageOverrideReason = GetParameter(request, "SolutionLanguageOverrideReason") ?? string.Empty;
        snapshot.StudentPageSourceReprintAllowed = bool.TryParse(GetParameter(request, "StudentPageSourceReprintAllowed"), out var studentPageSourceReprintAllowed) && studentPageSourceReprintAllowed;
        snapshot.StudentPageSourceReprintReason = GetParameter(request, "StudentPageSourceReprintReason") ?? string.Empty;
        snapshot.QualityCheckSectionCount = int.TryParse(GetParameter(request, "QualityCheckSectionCount"), out var qualityCheckSectionCount) ? qualityCheckSectionCount : 0;
        snapshot.RepeatedRuleSuppressionApplied = bool.TryParse(GetParameter(request, "RepeatedRuleSuppressionApplied"), out var repeatedRuleSuppressionApplied) && repeatedRuleSuppressionApplied;
        snapshot.SupportingContextSummariesIncluded = int.TryParse(GetParameter(request, "SupportingContextSummariesIncluded"), out var supportingContextSummariesIncluded) ? supportingContextSummariesIncluded : 0;
        snapshot.SupportingContextMaterialsOmittedNoSummary = int.TryParse(GetParameter(request, "SupportingContextMaterialsOmittedNoSummary"), out var supportingContextOmittedNoSummary) ? supportingContextOmittedNoSummary : 0;
        snapshot.SupportingContextMaterialsOmittedDuplicate = int.TryParse(GetParameter(request, "SupportingContextMaterialsOmittedDuplicate"), out var supportingContextOmittedDuplicate) ? supportingContextOmittedDuplicate : 0;
        snapshot.SupportingContextMaterialsOmittedBudget = int.TryParse(GetParameter(request, "SupportingContextMaterialsOmittedBudget"), out var supportingContextOmittedBudget) ? supportingContextOmittedBudget : 0;
        snapshot.SupportingContextRawGeneratedMaterialExcerptSuppressed = bool.TryParse(GetParameter(request, "SupportingContextRawGeneratedMaterialExcerptSuppressed"), out var supportingContextRawGeneratedSuppressed) && supportingContextRawGeneratedSuppressed;
        snapshot.SupportingContextSummaryChars = int.TryParse(GetParameter(request, "SupportingContextSummaryChars"), out var supportingContextSummaryChars) ? supportingContextSummaryChars : 0;

        // Only the snapshot currently on display drives the debug texts, so updating an older
        // snapshot leaves the shown text alone.
        if (ReferenceEquals(snapshot, LastAiDebugSnapshot))
        {
            AiDebugSummaryText = FormatAiDebugSummaryText(snapshot);
            // The formatter takes a task result, so a throwaway result is built around the
            // snapshot.
            LastAiDebugText = FormatAiDebugText(new AiTaskResult { DebugSnapshot = snapshot });
            RaiseAiDebugDisplayPropertiesChanged();
        }
    }
    /// <summary>
    /// Turning off `ProduceDidacticRemarks` clears remarks, teacher notes and vocabulary together
    /// and returns early. Otherwise `IncludeFocus` controls only the vocabulary and
    /// `IncludeDidacticRemarks` controls only the remarks, and teacher notes are kept. For example,
    /// focus off with remarks on empties just the vocabulary.
    /// </summary>
    private static void ApplyOutputOptionSuppression(AiStructuredMaterialOutput structuredOutput, AiTaskRequest request)
    {
        if (!request.ProduceDidacticRemarks)
        {
            structuredOutput.DidacticRemarks = string.Empty;
            structuredOutput.TeacherNotes = string.Empty;
            structuredOutput.Vocabulary = [];
            return;
        }

        if (!request.IncludeFocus)
        {
            structuredOutput.Vocabulary = [];
        }

        if (!request.IncludeDidacticRemarks)
        {
            structuredOutput.DidacticRemarks = string.Empty;
        }
    }

    /// <summary>
    /// Only records what the normalizer reports in the snapshot. None of the output fields are
    /// reassigned here.
    /// </summary>
    private void ApplyMaterialOutputNormalizationDebug(AiStructuredMaterialOutput structuredOutput)
    {
        // Without a current snapshot there is nowhere to record the flags, so the analysis is
        // skipped.
        if (LastAiDebugSnapshot is null)
        {
            return;
        }

        // Vocabulary and warning lists are joined one entry per line so they are analyzed as text.
        // Null lists are passed as null rather than as an empty string.
        var normalization = MaterialOutputTextNormalizer.Analyze(
            structuredOutput.StudentPage,
            structuredOutput.Solution,
            structuredOutput.DidacticRemarks,
            structuredOutput.TeacherNotes,
            structuredOutput.Vocabulary is null ? null : string.Join(Environment.NewLine, structuredOutput.Vocabulary),
            structuredOutput.Warnings is null ? null : string.Join(Environment.NewLine, structuredOutput.Warnings));
        LastAiDebugSnapshot.HtmlLikeMarkupDetected = normalization.HtmlLikeMarkupDetected;
        LastAiDebugSnapshot.HtmlLikeMarkupNormalized = normalization.HtmlLikeMarkupNormalized;
        LastAiDebugSnapshot.SymbolMarkupNormalized = normalization.SymbolMarkupNormalized;
        LastAiDebugSnapshot.TableMarkupNormalized = normalization.TableMarkupNormalized;
    }

    /// <summary>
    /// Returns true only when the request is Who Says What, validation gave a trigger reason, the
    /// request allows a deterministic build, at least two speaker turns parse, re-validation
    /// doesn't reject the result, and applying it succeeds. On every false return `statusText`
    /// stays empty.
    /// </summary>
    private bool TryApplyWhoSaysWhatDeterministicFallback(
        AiTaskRequest request,
        AiOutputQualityGuardrailResult? validationResult,
        AiDebugSnapshot? snapshot,
        out string statusText)
    {
        statusText = string.Empty;
        // The pre-fallback reasons are stored before any gate, so the validation result carries
        // them even when no fallback is attempted.
        if (validationResult is not null)
        {
            validationResult.WhoSaysWhatFailureReasonsBeforeFallback = validationResult.BlockingReasonSummary;
        }

        // The permission parameter must equal "True" case-insensitively, so any other value,
        // including a missing one, blocks the fallback.
        if (!IsWhoSaysWhatSkeletonRequest(request)
            || !ShouldUseWhoSaysWhatFallback(validationResult)
            || !string.Equals(GetParameter(request, "WhoSaysWhatCanBuildDeterministicFallback"), bool.TrueString, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var candidates = ParseWhoSaysWhatCandidateRows(GetParameter(request, "WhoSaysWhatCandidateRows"));
        // One turn can't make a speaker-matching exercise, and the builder always takes at least
        // two items.
        if (candidates.Count < 2)
        {
            return false;
        }

        // `validationResult` is non-null here because `ShouldUseWhoSaysWhatFallback` returns false
        // for null.
        var fallbackOutput = BuildWhoSaysWhatFallbackOutput(request, candidates, validationResult.ReasonSummary);
        // The generated material runs through the same quality check as AI output, so a bad
        // fallback is caught the same way.
        var fallbackValidation = ValidateAiOutputQuality(fallbackOutput, request);
        if (fallbackValidation is not null)
        {
            fallbackValidation.WhoSaysWhatFailureReasonsBeforeFallback = validationResult.BlockingReasonSummary;
            fallbackValidation.WhoSaysWhatFailureReasonsAfterFallback = fallbackValidation.BlockingReasonSummary;
            // "Used" needs only validity, while "Accepted" also needs the Who Says What shape
            // detector to have accepted it.
            fallbackValidation.WhoSaysWhatFallbackUsed = fallbackValidation.IsValid;
            fallbackValidation.WhoSaysWhatFallbackValidatedByShapeDetector = fallbackValidation.WhoSaysWhatValidationActive;
            fallbackValidation.WhoSaysWhatFallbackAccepted = fallbackValidation.IsValid && fallbackValidation.WhoSaysWhatAcceptedAsValidShape;
            fallbackValidation.WhoSaysWhatFallbackRejectedReasons = fallbackValidation.IsValid
                ? string.Empty
                : fallbackValidation.BlockingReasonSummary;
        }

        // Debug data is written before the accept/reject decision, so a rejected fallback is still
        // visible in the snapshot. "Used" there is also true when validation returned null.
        UpdateAiOutputQualityDebugSnapshot(snapshot, fallbackValidation, false, false);
        UpdateWhoSaysWhatFallbackDebugSnapshot(
            snapshot,
            fallbackValidation is null || fallbackValidation.IsValid,
            candidates.Count,
            CountNumberedLines(fallbackOutput.StudentPage),
            validationResult.ReasonSummary,
            string.Join("; ", fallbackOutput.Warnings ?? []));
        UpdateStructuredOutputDebugSnapshot(snapshot, true, false, false, fallbackOutput, false, false);

        // Only an explicit invalid result stops the fallback, and a null validation lets it
        // proceed.
        if (fallbackValidation is { IsValid: false })
        {
            return false;
        }

        // Applying can still fail after validation passes, and in that case the caller keeps
        // treating the AI output as failed.
        if (!TryApplyStructuredMaterialOutput(
            fallbackOutput,
            false,
            "Generated deterministic Who Says What material from source speaker turns.",
            request))
        {
            return false;
        }

        statusText = "Generated source-based Who Says What material locally after AI formatting failed.";
        return true;
    }

    /// <summary>
    /// Builds numbered prompts and matching numbered solution lines from the first candidates. A
    /// requested count is capped at the number of candidates, and 6 is the default when no count is
    /// requested. The result is raised to at least 2. Requested 10 with 4 candidates gives 4 items
    /// plus a shortfall warning. Requested 1 with 5 candidates gives 2 items. No request with 9
    /// candidates gives 6.
    /// </summary>
    private static AiStructuredMaterialOutput BuildWhoSaysWhatFallbackOutput(
        AiTaskRequest request,
        IReadOnlyList<WhoSaysWhatFallbackCandidate> candidates,
        string fallbackReason)
    {
        var limit = request.RequestedItemCount > 0
            ? Math.Min(request.RequestedItemCount, candidates.Count)
            : Math.Min(6, candidates.Count);
        var selected = candidates
            .Take(Math.Max(2, limit))
            .ToList();
        // The language check switches both the title and the student-page wording.
        var frenchLike = IsFrenchWhoSaysWhatRequest(request);
        var title = frenchLike ? "Qui dit quoi ?" : "Who says what?";
        var page = new StringBuilder();
        page.AppendLine(frenchLike
            ? "Qui dit quoi ? Lis ou ecoute le dialogue et ecris la bonne personne."
            : "Who says what? Read or listen to the dialogue and write the correct speaker.");
        page.AppendLine();
        // Item numbers start at 1 and match the solution lines, which also lets
        // `CountNumberedLines` count the items.
        for (var index = 0; index < selected.Count; index++)
        {
            page.AppendLine(frenchLike
                ? $"{index + 1}. Qui dit : \"{selected[index].Utterance}\" ?"
                : $"{index + 1}. Who says: \"{selected[index].Utterance}\"?");
        }

        // One "n. Speaker" line per selected item, and an empty string when solutions are not
        // requested.
        var solution = request.IncludeSolutions
            ? string.Join(Environment.NewLine, selected.Select((candidate, index) => $"{index + 1}. {candidate.SpeakerLabel}"))
            : string.Empty;
        var warnings = new List<string>();
        // Added when any selected item carries the inferred-speaker flag, even if the others
        // don't.
        if (selected.Any(candidate => candidate.IsInferredSpeaker))
        {
            warnings.Add("Speaker labels were inferred from alternating dialogue turns.");
        }

        // The shortfall is measured against all parsed candidates, not just the selected ones.
        if (request.RequestedItemCount > 0 && candidates.Count < request.RequestedItemCount)
        {
            warnings.Add($"Only {candidates.Count} attributable speaker turns were available for {request.RequestedItemCount} requested items.");
        }

        // A blank reason adds no warning instead of a sentence with an empty reason.
        if (!string.IsNullOrWhiteSpace(fallbackReason))
        {
            warnings.Add("Deterministic Who Says What fallback used after invalid AI formatting: " + fallbackReason + ".");
        }

        // Trimming removes the trailing newline left by the last `AppendLine`.
        return new AiStructuredMaterialOutput
        {
            Title = title,
            StudentPage = page.ToString().Trim(),
            Solution = solution,
            DidacticRemarks = request.IncludeDidacticRemarks
                ? string.Empty
                : string.Empty,
            TeacherNotes = request.IncludeTeacherNotes
                ? string.Empty
                : string.Empty,
            Vocabulary = [],
            Warnings = warnings
        };
    }

    /// <summary>
    /// Six parameters are joined with spaces and searched case-insensitively, with null parameters
    /// contributing nothing. Any single hit qualifies, so a title that merely contains "speaker"
    /// also counts.
    /// </summary>
    private static bool IsWhoSaysWhatSkeletonRequest(AiTaskRequest request)
    {
        var value = string.Join(
            " ",
            GetParameter(request, "IntendedSkeletonId"),
            GetParameter(request, "SourceRegistryMicroWizardId"),
            GetParameter(request, "WizardId"),
            GetParameter(request, "WizardTitle"),
            GetParameter(request, "TextComprehensionTaskType"),
            GetParameter(request, "ResolvedTextComprehensionTaskType"));
        return value.Contains("who-says-what", StringComparison.OrdinalIgnoreCase)
            || value.Contains("who says what", StringComparison.OrdinalIgnoreCase)
            || value.Contains("qui dit", StringComparison.OrdinalIgnoreCase)
            || value.Contains("speaker", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// True when any reason code matches this list case-insensitively, or when there is any
    /// blocking reason at all, so any blocking failure is enough on its own. A null result is never
    /// a trigger.
    /// </summary>
    private static bool ShouldUseWhoSaysWhatFallback(AiOutputQualityGuardrailResult? validationResult)
    {
        string[] triggerReasons =
        [
            "WhoSaysWhatMissingItems",
            "SpeakerMatchingMissingStudentItems",
            "SpeakerMatchingNoSpeakerCues",
            "WhoSaysWhatImpossibleNoDistinguishableSpeakers",
            "WhoSaysWhatMissingSpeakerMappings",
            "StudentPageOnlyInstruction",
            "ListeningTaskOnlyInSolution",
            "MissingQuestions",
            "MissingStudentQuestions",
            "OpenQuestionsMissingQuestions",
            "ShortAnswerMissingQuestions"
        ];
        return validationResult is not null
            && (validationResult.ReasonCodes.Any(reason => triggerReasons.Contains(reason, StringComparer.OrdinalIgnoreCase))
                || validationResult.BlockingReasonCodes.Count > 0);
    }

    /// <summary>
    /// Each row is pipe-separated with at least seven fields: order, two URL-escaped text fields,
    /// line start, confidence and two "True"/other flags. Rows with fewer fields are skipped. Blank
    /// or null input yields an empty list.
    /// </summary>
    private static IReadOnlyList<WhoSaysWhatFallbackCandidate> ParseWhoSaysWhatCandidateRows(string? rows)
    {
        if (string.IsNullOrWhiteSpace(rows))
        {
            return [];
        }

        var candidates = new List<WhoSaysWhatFallbackCandidate>();
        // `TrimEntries` also strips a trailing '\r', so rows separated by "\r\n" parse the same as
        // rows separated by '\n'.
        var lines = rows.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        foreach (var line in lines)
        {
            var parts = line.Split('|');
            if (parts.Length < 7)
            {
                continue;
            }

            // A non-numeric order falls back to the row's position among the rows accepted so far.
            // The third accepted row with "x" gets 3.
            if (!int.TryParse(parts[0], out var order))
            {
                order = candidates.Count + 1;
            }

            // A line start that doesn't parse stays 0.
            int.TryParse(parts[3], out var lineStart);
            var confidence = ParseFiniteDiagnosticMetric(parts[4], "WhoSaysWhatFallbackCandidate.Confidence");
            candidates.Add(new WhoSaysWhatFallbackCandidate(
                order,
                Uri.UnescapeDataString(parts[1]),
                Uri.UnescapeDataString(parts[2]),
                lineStart,
                confidence,
                string.Equals(parts[5], bool.TrueString, StringComparison.OrdinalIgnoreCase),
                string.Equals(parts[6], bool.TrueString, StringComparison.OrdinalIgnoreCase)));
        }

        // Rows with a blank speaker or utterance are dropped only after parsing, so the surviving
        // order values can have gaps.
        return candidates
            .Where(candidate => !string.IsNullOrWhiteSpace(candidate.SpeakerLabel) && !string.IsNullOrWhiteSpace(candidate.Utterance))
            .ToList();
    }

    /// <summary>
    /// Joins the subject, instruction language and four language-related parameters, then checks
    /// for any of several French markers case-insensitively. A single hit anywhere in the joined
    /// text selects the French wording.
    /// </summary>
    private static bool IsFrenchWhoSaysWhatRequest(AiTaskRequest request)
    {
        var value = string.Join(
            " ",
            request.Subject,
            request.InstructionLanguage,
            GetParameter(request, "ResolvedTargetLanguage"),
            GetParameter(request, "ResolvedStudentTaskLanguage"),
            GetParameter(request, "ResolvedInstructionLanguage"),
            GetParameter(request, "ExerciseLanguagePolicyReason"));
        return value.Contains("French", StringComparison.OrdinalIgnoreCase)
            || value.Contains("Franz", StringComparison.OrdinalIgnoreCase)
            || value.Contains("Francais", StringComparison.OrdinalIgnoreCase)
            || value.Contains("FranÃ", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Counts lines that begin with digits, then '.' or ')', whitespace and some text. "12) Who"
    /// counts, while "3.5 items" and a bare "4." do not.
    /// </summary>
    private static int CountNumberedLines(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return 0;
        }

        return text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Count(line => Regex.IsMatch(line, @"^\s*\d+[\.\)]\s+\S"));
    }

    /// <summary>
    /// Records the fallback outcome and uses the same refresh rule as the other snapshot writers,
    /// so only the displayed snapshot updates the debug texts.
    /// </summary>
    private void UpdateWhoSaysWhatFallbackDebugSnapshot(
        AiDebugSnapshot? snapshot,
        bool used,
        int candidateCount,
        int itemCount,
        string reason,
        string warning)
    {
        if (snapshot is null)
        {
            return;
        }

        snapshot.WhoSaysWhatDeterministicFallbackUsed = used;
        snapshot.WhoSaysWhatFallbackCandidateCount = candidateCount;
        snapshot.WhoSaysWhatFallbackItemCount = itemCount;
        snapshot.WhoSaysWhatFallbackReason = reason;
        snapshot.WhoSaysWhatFallbackWarning = warning;
        if (ReferenceEquals(snapshot, LastAiDebugSnapshot))
        {
            AiDebugSummaryText = FormatAiDebugSummaryText(snapshot);
            LastAiDebugText = FormatAiDebugText(new AiTaskResult { DebugSnapshot = snapshot });
            RaiseAiDebugDisplayPropertiesChanged();
        }
    }

    /// <summary>
    /// Replaces the AI title and `Topic` with the registry display title only when either of them
    /// is one of the broad route titles. A specific title such as "Rome's Founding" is kept.
    /// </summary>
    private void ApplyMicroWizardTitleDefault(
        AiStructuredMaterialOutput structuredOutput,
        AiTaskRequest request)
    {
        if (request is null)
        {
            return;
        }

        var intendedSkeletonId = GetParameter(request, "IntendedSkeletonId");
        var display = ResolveMicroWizardDisplay(
            GetParameter(request, "SourceRegistryMicroWizardId") ?? string.Empty,
            intendedSkeletonId ?? string.Empty);
        // No display entry was resolved for this micro-wizard and skeleton, so the existing title
        // stays.
        if (display is null)
        {
            return;
        }

        if (IsBroadRouteTitle(structuredOutput.Title) || IsBroadRouteTitle(Topic))
        {
            structuredOutput.Title = display.Value.Title;
            Topic = display.Value.Title;
        }
    }

    /// <summary>
    /// Exact, trimmed, case-insensitive match against three route names. A null title is never
    /// broad.
    /// </summary>
    private static bool IsBroadRouteTitle(string? title)
    {
        return string.Equals(title?.Trim(), "Listening Comprehension", StringComparison.OrdinalIgnoreCase)
            || string.Equals(title?.Trim(), "Text Comprehension", StringComparison.OrdinalIgnoreCase)
            || string.Equals(title?.Trim(), "Questions to the Text", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Leaves titles alone when the user set one or when the AI title is already specific. A user
    /// title means a non-blank `Title`, or a `Topic` that is neither broad, nor generic, nor just
    /// the wizard title.
    /// </summary>
    private void ApplyGeneratedMaterialTitleDerivation(
        AiStructuredMaterialOutput structuredOutput,
        AiTaskRequest? request)
    {
        var userProvidedTitle = !string.IsNullOrWhiteSpace(Title)
            || (!string.IsNullOrWhiteSpace(Topic)
                && !IsBroadRouteTitle(Topic)
                && !IsGenericMaterialTitle(Topic)
                && !string.Equals(Topic.Trim(), WizardTitle.Trim(), StringComparison.OrdinalIgnoreCase));
        if (userProvidedTitle || !IsGenericMaterialTitle(structuredOutput.Title))
        {
            return;
        }

        // The content part is the first non-empty candidate, tried from the user's topic through
        // source titles and a title guessed from the student page down to the wizard title.
        var contentTitle = FirstNonEmpty(
            Topic,
            request?.LearningObjective,
            GetParameter(request, "PrimarySourceContextTitle"),
            GetParameter(request, "TextComprehensionPrimarySourceTitle"),
            ExtractLikelyTitleFromContent(structuredOutput.StudentPage),
            request?.Subject,
            WizardTitle);
        var friendlyTaskLabel = ResolveFriendlyTaskLabel(request, structuredOutput.Title);
        var derivedTitle = CreateDerivedMaterialTitle(contentTitle, friendlyTaskLabel);
        // If nothing usable can be derived, the generic AI title is kept rather than blanked.
        if (string.IsNullOrWhiteSpace(derivedTitle))
        {
            return;
        }

        structuredOutput.Title = derivedTitle;
        // `Topic` is updated with the output title so later checks here see the derived title as
        // user-level text.
        Topic = derivedTitle;
    }

    /// <summary>
    /// Null or blank counts as generic. Otherwise only an exact case-insensitive match with the
    /// list counts, so "Open Questions on Rome" is not generic.
    /// </summary>
    private static bool IsGenericMaterialTitle(string? title)
    {
        var normalized = title?.Trim();
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return true;
        }

        return new[]
        {
            "Open Questions",
            "Questions",
            "Multiple Choice",
            "Multiple-Choice Test",
            "Gap Fill",
            "Fill-in-the-Gap",
            "Matching",
            "Timeline",
            "Comparison Table",
            "Source Profile",
            "Worksheet",
            "Activity Builder",
            "Worksheet Builder",
            "Material",
            "Exercise",
            "Task"
        }.Any(generic => string.Equals(normalized, generic, StringComparison.OrdinalIgnoreCase));
    }
}
