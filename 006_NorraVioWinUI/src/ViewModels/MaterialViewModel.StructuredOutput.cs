/*
 * Part of the material view model that turns AI generation results into a draft and shows debug
 * details about them. Sectioned plain-text output goes through ApplySectionedMaterialOutputAsync:
 * it is parsed, prepared (board-plan arrows, crossword layout), quality-checked, and then applied
 * through TryApplyStructuredMaterialOutput. If parsing fails, or validation recommends repair,
 * TryRepairSectionedMaterialOutputAsync makes one repair request and runs the same pipeline on the
 * repaired text. If neither attempt yields usable material, the initial raw output is shown
 * instead. _activeMaterialGenerationId, _generationCancellationTokenSource and
 * _generationApplyAttempt together decide whether a result still belongs to the current
 * generation. LastAiDebugSnapshot feeds the computed AiDebug*Text properties.
 */
using System.Collections.ObjectModel;
using System.Text;
using Microsoft.UI.Xaml;
using NorraVio.WinUI.Infrastructure;
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Models.Ai;
using NorraVio.WinUI.Models.Ai.Structured;
using NorraVio.WinUI.Models.Ai.Validation;
using NorraVio.WinUI.Services;
using NorraVio.WinUI.Services.Ai;
using NorraVio.WinUI.Services.Ai.Parsing;
using NorraVio.WinUI.Services.Ai.Runtime;
using NorraVio.WinUI.Services.Ai.Validation;
using NorraVio.WinUI.Services.Materials;

namespace NorraVio.WinUI.ViewModels;

public sealed partial class MaterialViewModel : ViewModelBase
{
    public string VariationStatusText
    {
        get => _variationStatusText;
        set => SetProperty(ref _variationStatusText, value);
    }
    public AiDebugSnapshot LastVariationDebugSnapshot
    {
        get => _lastVariationDebugSnapshot;
        set => SetProperty(ref _lastVariationDebugSnapshot, value);
    }
    /// <summary>
    /// The AiDebug*Text properties below are computed from this snapshot and have no fields of
    /// their own, so bindings refresh only when this setter raises notifications for them.
    /// </summary>
    public AiDebugSnapshot LastAiDebugSnapshot
    {
        get => _lastAiDebugSnapshot;
        set
        {
            if (SetProperty(ref _lastAiDebugSnapshot, value))
            {
                HasAiDebugSnapshot = value is not null;
                // Raised here as well as in the HasAiDebugSnapshot setter, because replacing one
                // non-null snapshot with another leaves HasAiDebugSnapshot unchanged and that
                // setter would not fire.
                RaisePropertyChanged(nameof(AiDebugVisibility));
                RaiseAiDebugDisplayPropertiesChanged();
            }
        }
    }
    public string AiDebugSummaryText
    {
        get => _aiDebugSummaryText;
        set => SetProperty(ref _aiDebugSummaryText, value);
    }
    public string AiPromptPreviewText
    {
        get => _aiPromptPreviewText;
        set => SetProperty(ref _aiPromptPreviewText, value);
    }
    public bool HasAiDebugSnapshot
    {
        get => _hasAiDebugSnapshot;
        set
        {
            if (SetProperty(ref _hasAiDebugSnapshot, value))
            {
                RaisePropertyChanged(nameof(AiDebugVisibility));
            }
        }
    }
    public bool IsAiDebugExpanded
    {
        get => _isAiDebugExpanded;
        set => SetProperty(ref _isAiDebugExpanded, value);
    }
    public string LastAiDebugText
    {
        get => _lastAiDebugText;
        set
        {
            if (SetProperty(ref _lastAiDebugText, value))
            {
                RaisePropertyChanged(nameof(AiDebugVisibility));
            }
        }
    }
    public string LastStructuredParseStatus
    {
        get => _lastStructuredParseStatus;
        set
        {
            if (SetProperty(ref _lastStructuredParseStatus, value))
            {
                // AiDebugStructuredParseText is derived from this status, so it needs its own
                // notification.
                RaisePropertyChanged(nameof(AiDebugStructuredParseText));
            }
        }
    }
    public bool DeveloperDebugAuthorized
    {
        get => _developerDebugAuthorized;
        set
        {
            if (SetProperty(ref _developerDebugAuthorized, value))
            {
                RaisePropertyChanged(nameof(AiDebugVisibility));
            }
        }
    }
    /// <summary>
    /// NaN passes through unchanged and means an empty input. Any other value is rounded and
    /// clamped to 1..100. For example, 0.4 rounds to 0 and clamps to 1; 250 becomes 100; 6.5
    /// becomes 6 and 7.5 becomes 8 under Math.Round's default to-even rounding; positive infinity
    /// clamps to 100.
    /// </summary>
    public double PointsPerAnswerInput
    {
        get => _pointsPerAnswerInput;
        set => SetProperty(
            ref _pointsPerAnswerInput,
            double.IsNaN(value) ? double.NaN : Math.Clamp(Math.Round(value), 1, 100));
    }
    /// <summary>
    /// For any value stored through the setter, only NaN fails IsFinite. A cleared input therefore
    /// gives null (no override), and anything else gives a whole number from 1 to 100.
    /// </summary>
    private int? PointsPerAnswerOverride =>
        double.IsFinite(PointsPerAnswerInput)
            ? (int)PointsPerAnswerInput
            : null;
    /// <summary>
    /// Needs both developer authorization and a snapshot; each of the two setters raises this
    /// property when its value changes.
    /// </summary>
    public Visibility AiDebugVisibility =>
        DeveloperDebugAuthorized && HasAiDebugSnapshot
            ? Visibility.Visible
            : Visibility.Collapsed;
    public string AiDebugProviderText => $"Provider: {LastAiDebugSnapshot?.ProviderName}";
    public string AiDebugEndpointText => $"Endpoint: {LastAiDebugSnapshot?.Endpoint}";
    public string AiDebugModelText => $"Model: {LastAiDebugSnapshot?.ModelName}";
    public string AiDebugTaskText => $"Task: {LastAiDebugSnapshot?.TaskKind}";
    public string AiDebugEstimatedTokensText =>
        $"Estimated input tokens: {LastAiDebugSnapshot?.EstimatedInputTokens ?? 0}";
    /// <summary>
    /// A missing snapshot gives fixed zero values here, whereas the other lines interpolate a null
    /// snapshot as empty text.
    /// </summary>
    public string AiDebugMaxOutputTokensText =>
        LastAiDebugSnapshot is null
            ? "Requested max output tokens: 0; Effective max output tokens: 0; Resolved context size: 0"
            : $"Requested max output tokens: {LastAiDebugSnapshot.RequestedMaxOutputTokens}; Effective max output tokens: {LastAiDebugSnapshot.EffectiveMaxOutputTokens}; Resolved context size: {LastAiDebugSnapshot.ResolvedContextSize}";
    public string AiDebugResultText => $"Result: {LastAiDebugSnapshot?.ResultStatus}";
    public string AiDebugSubjectText => $"Subject: {LastAiDebugSnapshot?.Subject}";
    public string AiDebugGradeLevelText => $"Grade level: {LastAiDebugSnapshot?.GradeLevel}";
    public string AiDebugSchoolYearText => $"School year: {LastAiDebugSnapshot?.SchoolYear}";
    public string AiDebugTermText => $"Term: {LastAiDebugSnapshot?.Term}";
    public string AiDebugInstitutionTypeText => $"Institution type: {LastAiDebugSnapshot?.InstitutionType}";
    public string AiDebugPerformanceLevelText => $"Performance level: {LastAiDebugSnapshot?.PerformanceLevel}";
    public string AiDebugApproximateAgeRangeText => $"Approximate age range: {LastAiDebugSnapshot?.ApproximateAgeRange}";
    public string AiDebugClassroomText => $"Classroom: {LastAiDebugSnapshot?.ClassroomName}";
    public string AiDebugSequenceText => $"Sequence: {LastAiDebugSnapshot?.SequenceName}";
    public string AiDebugLessonText => $"Lesson: {LastAiDebugSnapshot?.LessonName}";
    public string AiDebugLearningObjectiveText => $"Learning objective: {LastAiDebugSnapshot?.LearningObjective}";
    public string AiDebugResultMessageText => $"Result message: {LastAiDebugSnapshot?.ErrorMessage}";
    public string AiDebugStructuredOutputText => $"Structured output requested: Yes";
    public string AiDebugStructuredParseText =>
        string.IsNullOrWhiteSpace(LastStructuredParseStatus)
            ? "Structured parse: Not run"
            : LastStructuredParseStatus;
    public string StatusMessage
    {
        get => _statusMessage;
        set => SetProperty(ref _statusMessage, value);
    }
    public ObservableCollection<string> ChunkSummaries { get; }
    public ObservableCollection<string> LinkedArtifactTitles { get; }
    public ObservableCollection<string> SubjectSuggestions { get; }
    public ObservableCollection<string> MaterialTypes { get; }
    public ObservableCollection<string> TargetGroups { get; }
    public ObservableCollection<string> LengthOptions { get; }
    public ObservableCollection<string> DifficultyOptions { get; }
    public ObservableCollection<string> ToneOptions { get; }
    public ObservableCollection<string> DifferentiationLevelOptions { get; }
    public ObservableCollection<string> OutputFormatOptions { get; }
    public ObservableCollection<string> FocusOutputModeOptions { get; }
    public ObservableCollection<MaterialTaskModeOption> TaskModeOptions { get; }
    public ObservableCollection<int> NumberOfItemsOptions { get; }
    public ObservableCollection<int> SecondaryNumberOfItemsOptions { get; }
    public ObservableCollection<SequenceSelectionItem> SequenceOptions { get; }
    public ObservableCollection<LessonSelectionItem> LessonOptions { get; }
    public RelayCommand RefreshCommand { get; }

    /// <summary>
    /// Builds a draft locally without any AI call and returns an already completed task. It stops
    /// early if the material capability is unresolved or the topic is blank.
    /// </summary>
    public Task CreateDraftAsync()
    {
        if (!IsMaterialCapabilityResolved)
        {
            StatusText = "This material type could not be loaded. Its definition is missing or incompatible with this application version.";
            return Task.CompletedTask;
        }

        // A whitespace-only topic counts as missing; that branch also clears the save status and
        // HasGeneratedDraft so no stale draft state remains.
        var topic = Topic.Trim();
        if (string.IsNullOrWhiteSpace(topic))
        {
            StatusText = "Please enter a topic first.";
            SaveStatusText = "";
            HasGeneratedDraft = false;
            return Task.CompletedTask;
        }

        var subject = EffectiveSubject;
        var targetGroup = EffectiveTargetGroup;
        var sourceText = BuildContextSourceText();
        var contextUsedText = BuildContextUsedSection(BuildMaterialDraftContextBundle());

        // The fill-in-the-gap wizard has its own generator; every other wizard id gets the generic
        // package draft text.
        var draftText = WizardId == "fill-in-the-gap"
            ? GenerateFillInTheGapDraft(topic, subject, targetGroup, sourceText, contextUsedText)
            : BuildPackageDraftText(topic, subject, targetGroup, sourceText, contextUsedText);

        SetDraftText(draftText, isDirty: true);
        // Material parts are derived from the draft text with the fallback builder, so the parts
        // and DraftText start from the same content.
        SetMaterialParts(GetMaterialPackageBuilder().BuildFallbackParts(draftText, string.Empty), "Created fallback material package.");
        HasGeneratedDraft = true;
        StatusText = "Draft created.";
        SaveStatusText = "Draft ready to save.";
        // Clearing the saved id, the source material id and the copy flag detaches the new draft
        // from any material record that was loaded or saved earlier.
        SavedMaterialId = null;
        _sourceLoadedMaterialId = null;
        IsOpenedAsCopy = false;
        RaisePropertyChanged(nameof(CanVaryMaterial));
        _isEditingSavedMaterialCopy = false;
        return Task.CompletedTask;
    }

    public void RequestStopGeneration()
    {
        ApplicationLifecycleDiagnostics.Write(
            "generation-stop-requested",
            _diagnosticInstanceId,
            _activeMaterialGenerationId.ToString());
        // Logged even when nothing is generating, so a stop request is traceable in diagnostics;
        // the cancel itself runs only during a eldeNor generation.
        if (!IsGeneratingWithEldeNor)
        {
            return;
        }
        StatusText = "Stopping generation...";
        // The local copy is used to record the user stop before Cancel runs. Cancel invokes
        // registered callbacks synchronously, so marking first lets those callbacks see the stop
        // as user-requested.
        var cancellation = _generationCancellationTokenSource;
        if (cancellation is not null)
        {
            RuntimeCancellationEvidence.MarkUserStop(cancellation.Token);
        }
        _generationCancellationTokenSource?.Cancel();
    }

    /// <summary>
    /// Logs the request and then re-registers the session draft through
    /// UpdateSessionDraftRegistration.
    /// </summary>
    public void PreserveDraftIfUnsaved()
    {
        ApplicationLifecycleDiagnostics.Write(
            "draft-preservation-requested",
            _diagnosticInstanceId);
        UpdateSessionDraftRegistration();
    }

    /// <summary>
    /// With no attempt in _generationApplyAttempt, results may always be applied. Otherwise a
    /// result applies only if its attempt id is still the active one, its token source is still the
    /// current instance, and it has not been canceled. This rejects output from a generation that
    /// was superseded or stopped. Volatile.Read returns the latest id written by any thread.
    /// </summary>
    private bool CanApplyCurrentMaterialGenerationResult()
    {
        var attempt = _generationApplyAttempt.Value;
        return attempt is null ||
               (Volatile.Read(ref _activeMaterialGenerationId) == attempt.Id &&
                ReferenceEquals(_generationCancellationTokenSource, attempt.Cancellation) &&
                !attempt.Cancellation.IsCancellationRequested);
    }

    /// <summary>
    /// If a newer generation has become active, this returns without touching the status, so the
    /// newer run's messages are not overwritten by the late result.
    /// </summary>
    private void MarkLateMaterialGenerationIgnored(MaterialGenerationAttempt attempt, AiTaskResult result)
    {
        if (Volatile.Read(ref _activeMaterialGenerationId) != attempt.Id)
        {
            return;
        }

        ApplicationLifecycleDiagnostics.Write(
            "late-result-ignored",
            _diagnosticInstanceId,
            attempt.Id.ToString());
        MarkUiCancellationHandled(
            nameof(MaterialViewModel),
            result,
            lateResultIgnored: true);
        // The parse status is reset to "Not run" because the ignored result was never parsed into
        // the draft.
        LastStructuredParseStatus = "Structured parse: Not run";
        StatusText = "Generation was canceled.";
        SaveStatusText = "";
        _appStatusMessageService?.ShowCanceled("Generation canceled.", "material-generation", "Materials");
    }

    /// <summary>
    /// Title and student page are always appended. Solution, didactic remarks and teacher notes are
    /// included only when their matching option is on, and vocabulary and warnings are appended as
    /// list sections. The final Trim removes the surrounding blank lines left by the section
    /// helpers.
    /// </summary>
    private string BuildStructuredMaterialDraftText(AiStructuredMaterialOutput output)
    {
        var builder = new StringBuilder();
        AppendLineIfPresent(builder, "Title", output.Title);
        AppendStructuredSection(builder, "Activity / Student Page", output.StudentPage);

        if (ShouldIncludeSolution())
        {
            AppendStructuredSection(builder, "Solution", output.Solution);
        }

        if (ShouldIncludeDidacticRemarks())
        {
            AppendStructuredSection(builder, "Didactic Remarks", output.DidacticRemarks);
        }

        if (ShouldIncludeTeacherNotes())
        {
            AppendStructuredSection(builder, "Teacher Notes", output.TeacherNotes);
        }

        AppendStructuredListSection(builder, "Vocabulary", output.Vocabulary);
        AppendStructuredListSection(builder, "Warnings", output.Warnings);

        return builder.ToString().Trim();
    }

    /// <summary>
    /// Returns false without changing the draft when the generation is stale or the combined text
    /// is blank. Otherwise it replaces the draft and parts, sets the parse status and shows a
    /// success or warning message.
    /// </summary>
    private bool TryApplyStructuredMaterialOutput(
        AiStructuredMaterialOutput structuredOutput,
        bool wasRepaired,
        string packageStatusText,
        AiTaskRequest? request = null)
    {
        if (!CanApplyCurrentMaterialGenerationResult())
        {
            return false;
        }

        // These steps change structuredOutput in place, so they must run before the parts are
        // built for the changes to appear in the draft.
        AiOutputQualityGuardrailService.SuppressPseudoComplianceWarnings(structuredOutput);
        ApplyMicroWizardTitleDefault(structuredOutput, request);
        ApplyGeneratedMaterialTitleDerivation(structuredOutput, request);
        SuppressStandaloneWorksheetHeader(structuredOutput, request);
        ApplyMaterialOutputNormalizationDebug(structuredOutput);
        // A focus-visibility value on the request takes precedence; without a request the current
        // view-model setting is used.
        var showFocus = request?.FocusVisibleToStudents ?? ShouldShowFocusToStudents();
        var materialParts = GetMaterialPackageBuilder().BuildPartsFromStructuredOutput(
            structuredOutput,
            string.Empty,
            showFocus);
        var draftText = GetMaterialPackageBuilder().BuildCombinedOutputText(materialParts);
        // A blank combined text returns false so the caller can fall back to its repair or
        // raw-output path.
        if (string.IsNullOrWhiteSpace(draftText))
        {
            return false;
        }

        // Title and Topic are filled from the generated title only when they are empty, so values
        // the user entered are kept.
        if (string.IsNullOrWhiteSpace(Title) && !string.IsNullOrWhiteSpace(structuredOutput.Title))
        {
            Title = structuredOutput.Title.Trim();
        }

        if (string.IsNullOrWhiteSpace(Topic) && !string.IsNullOrWhiteSpace(structuredOutput.Title))
        {
            Topic = structuredOutput.Title.Trim();
        }

        SetDraftText(draftText, isDirty: true);
        SetMaterialParts(materialParts, packageStatusText);
        HasGeneratedDraft = true;
        RaisePropertyChanged(nameof(CanVaryMaterial));
        _isEditingSavedMaterialCopy = false;
        LastStructuredParseStatus = wasRepaired
            ? "Structured parse: Repaired"
            : "Structured parse: Success";
        // Any entry in Warnings, including ones the guardrail added earlier, switches the message
        // to the warning variant.
        if (structuredOutput.Warnings is { Count: > 0 })
        {
            _appStatusMessageService?.ShowWarning(
                "Material generated with warnings.",
                "material-generation",
                null,
                "Materials");
        }
        else
        {
            _appStatusMessageService?.ShowSuccess(
                "Material generated.",
                "material-generation",
                null,
                "Materials");
        }
        return true;
    }

    /// <summary>
    /// True only for a CreateText task whose "CreateTextSectionedOutput" parameter parses as true.
    /// For example, "True" or "true" give true; "yes" gives false because bool.TryParse rejects it.
    /// </summary>
    private static bool IsCreateTextSectionedOutput(AiTaskRequest request)
    {
        return request.TaskKind == AiTaskKind.CreateText &&
               request.Parameters.TryGetValue("CreateTextSectionedOutput", out var value) &&
               bool.TryParse(value, out var answer) &&
               answer;
    }

    private async Task ApplySectionedMaterialOutputAsync(
        AiTaskRequest request,
        AiProviderOptions options,
        AiTaskResult initialResult)
    {
        ApplicationLifecycleDiagnostics.Write(
            "parse-started",
            _diagnosticInstanceId,
            _activeMaterialGenerationId.ToString());
        // The topic is passed as a title hint only when it is a real topic (see
        // ResolveManualSectionedPlainTextTitle); otherwise the parser gets null.
        var parse = SectionedMaterialTextParser.Parse(
            initialResult.OutputText,
            ResolveManualSectionedPlainTextTitle());
        ApplicationLifecycleDiagnostics.Write(
            "parse-completed",
            _diagnosticInstanceId,
            _activeMaterialGenerationId.ToString(),
            parse.Success.ToString());
        UpdateSectionedPlainTextDebugSnapshot(initialResult.DebugSnapshot, request, parse, false);
        // This invalid result is built in advance. It is the repair input when parsing fails, and
        // the error shown when no validator result exists.
        var parseValidation = BuildSectionedPlainTextParseValidation(request, parse);
        if (parse.Success && parse.Output is not null)
        {
            var output = parse.Output;
            // Preparation runs in the same order in the repair path, so both attempts are
            // validated on equally prepared output.
            PrepareDeterministicMaterialOutput(output, request);
            ApplyOutputOptionSuppression(output, request);
            ApplyGeneratedMaterialTitleDerivation(output, request);
            var validationResult = ValidateAiOutputQuality(output, request);
            UpdateAiOutputQualityDebugSnapshot(
                initialResult.DebugSnapshot,
                validationResult,
                repairAttempted: false,
                repairSucceeded: false);
            // A null validation result means no quality validator produced a result, and the
            // output is treated as acceptable.
            if (validationResult is null || validationResult.IsValid)
            {
                if (validationResult is not null)
                {
                    AiOutputQualityGuardrailService.AddWarningsToDraft(output, validationResult, request);
                }

                UpdateStructuredOutputDebugSnapshot(
                    initialResult.DebugSnapshot,
                    true,
                    false,
                    false,
                    output,
                    false,
                    false);
                // If applying fails (stale generation or empty combined text), execution falls
                // through to the repair or raw-output branches below even though validation
                // passed.
                if (TryApplyStructuredMaterialOutput(
                    output,
                    false,
                    "Generated sectioned plain-text material.",
                    request))
                {
                    LastStructuredParseStatus = "Structured parse: Success";
                    StatusText = validationResult is not null &&
                                 string.Equals(validationResult.Severity, "Warning", StringComparison.OrdinalIgnoreCase)
                        ? "Generated sectioned plain-text material. Quality check added warnings."
                        : "Generated sectioned plain-text material.";
                    SaveStatusText = "Material generated.";
                    ApplyAiDebugSnapshot(initialResult);
                    return;
                }
            }

            // A valid output that failed to apply also reaches this check; its validation result
            // is used when that result recommends repair.
            if (validationResult?.RepairRecommended == true)
            {
                await TryRepairSectionedMaterialOutputAsync(
                    request,
                    options,
                    initialResult,
                    validationResult);
                return;
            }

            // Shows the model's raw text. The validator's reason is used when it exists; otherwise
            // the parse result's reason is used.
            ApplyInvalidAiOutputRawOutput(
                initialResult.OutputText,
                validationResult ?? parseValidation,
                validationResult?.ReasonSummary ?? parse.FailureReason);
            return;
        }

        // A failed parse always gets one repair attempt, using the prebuilt parse validation as
        // the repair brief.
        await TryRepairSectionedMaterialOutputAsync(
            request,
            options,
            initialResult,
            parseValidation);
    }

    /// <summary>
    /// Makes one repair call and then reparses and revalidates the result. Every failure path shows
    /// the initial raw output, not the repaired text. validationResult is changed in place to
    /// record the repair outcome.
    /// </summary>
    private async Task TryRepairSectionedMaterialOutputAsync(
        AiTaskRequest request,
        AiProviderOptions options,
        AiTaskResult initialResult,
        AiOutputQualityGuardrailResult validationResult)
    {
        validationResult.RepairAttempted = true;
        StatusText = "Sectioned plain-text output was incomplete. Trying one targeted plain-text repair...";
        var repaired = await TryRepairAiOutputAsync(
            request,
            options,
            initialResult.OutputText,
            validationResult);
        if (!repaired.Success)
        {
            UpdateAiOutputQualityDebugSnapshot(
                initialResult.DebugSnapshot,
                validationResult,
                repairAttempted: true,
                repairSucceeded: false);
            // The reason shown comes from the mapped error of the repair call, not from the
            // original validation.
            ApplyInvalidAiOutputRawOutput(initialResult.OutputText, validationResult, MapAiErrorMessage(repaired));
            return;
        }

        // The repair's debug snapshot is applied before parsing so it stays visible even if the
        // repaired text fails to parse.
        ApplyAiDebugSnapshot(repaired);
        ApplicationLifecycleDiagnostics.Write(
            "repair-parse-started",
            _diagnosticInstanceId,
            _activeMaterialGenerationId.ToString());
        var parse = SectionedMaterialTextParser.Parse(
            repaired.OutputText,
            ResolveManualSectionedPlainTextTitle());
        UpdateSectionedPlainTextDebugSnapshot(repaired.DebugSnapshot, request, parse, true);
        if (!parse.Success || parse.Output is null)
        {
            UpdateAiOutputQualityDebugSnapshot(
                repaired.DebugSnapshot,
                validationResult,
                repairAttempted: true,
                repairSucceeded: false);
            ApplyInvalidAiOutputRawOutput(
                initialResult.OutputText,
                validationResult,
                parse.FailureReason);
            return;
        }

        var output = parse.Output;
        PrepareDeterministicMaterialOutput(output, request);
        ApplyOutputOptionSuppression(output, request);
        ApplyGeneratedMaterialTitleDerivation(output, request);
        var repairValidation = ValidateAiOutputQuality(output, request);
        // On the original result, a null repair validation counts as success, matching the initial
        // path's treatment of null as valid.
        validationResult.RepairSucceeded = repairValidation?.IsValid ?? true;
        UpdateAiOutputQualityDebugSnapshot(
            repaired.DebugSnapshot,
            repairValidation,
            repairAttempted: true,
            repairSucceeded: repairValidation?.IsValid == true);
        // A repaired output that still fails validation is rejected, and the reason names the
        // repair's validation failure.
        if (repairValidation is not null && !repairValidation.IsValid)
        {
            ApplyInvalidAiOutputRawOutput(
                initialResult.OutputText,
                validationResult,
                "Sectioned plain-text repair failed validation: " + repairValidation.ReasonSummary);
            return;
        }

        // The repaired output's own warnings, plus a warning built from the original validation,
        // are added to the output before it is applied.
        if (repairValidation is not null)
        {
            repairValidation.RepairAttempted = true;
            repairValidation.RepairSucceeded = true;
            AiOutputQualityGuardrailService.AddWarningsToDraft(output, repairValidation, request);
            AddGuardrailWarning(output, CreateRepairSuccessWarning(request, validationResult));
        }

        UpdateStructuredOutputDebugSnapshot(
            repaired.DebugSnapshot,
            true,
            false,
            false,
            output,
            false,
            false);
        // wasRepaired is true here, so TryApplyStructuredMaterialOutput sets the "Repaired" parse
        // status.
        if (TryApplyStructuredMaterialOutput(
            output,
            true,
            "Generated sectioned plain-text material after repair.",
            request))
        {
            LastStructuredParseStatus = "Structured parse: Repaired";
            StatusText = "Generated sectioned plain-text material after repair.";
            SaveStatusText = "Material generated.";
            ApplyAiDebugSnapshot(repaired);
            return;
        }

        // Reached only when applying fails, meaning the generation became stale or the repaired
        // parts combine to blank text.
        ApplyInvalidAiOutputRawOutput(
            initialResult.OutputText,
            validationResult,
            "Repaired sectioned output did not contain usable material content.");
    }

    /// <summary>
    /// Always returns an invalid Error-severity result that recommends a full-output repair. The
    /// reason code is MissingTeacherPrimaryMaterial for teacher-primary requests and
    /// MissingStudentPage otherwise. The parser's failure reason is carried in
    /// StudentPageOnlyInstructionReasonDetail.
    /// </summary>
    private static AiOutputQualityGuardrailResult BuildSectionedPlainTextParseValidation(
        AiTaskRequest request,
        SectionedMaterialTextParseResult parse)
    {
        var options = AiOutputPartOptions.FromRequest(request);
        return new AiOutputQualityGuardrailResult
        {
            IsValid = false,
            MaterialType = GetParameter(request, "MaterialType") ?? "Material",
            Severity = "Error",
            ValidatorsRun = new List<string> { "SectionedPlainTextParser" },
            ReasonCodes = new List<string>
            {
                MaterialBetaQualityGuardrail.IsTeacherPrimary(request)
                    ? "MissingTeacherPrimaryMaterial"
                    : "MissingStudentPage"
            },
            BlockingReasonCodes = new List<string>
            {
                MaterialBetaQualityGuardrail.IsTeacherPrimary(request)
                    ? "MissingTeacherPrimaryMaterial"
                    : "MissingStudentPage"
            },
            Messages = new List<string>
            {
                "sectioned plain-text output could not be parsed into required material sections."
            },
            RepairRecommended = true,
            RepairMode = "FullOutputRepair",
            RepairPromptIncludedOutputOptions = true,
            SuggestedRepairInstruction = SectionedMaterialOutputContract.UsesSectionedText(request) ||
                                         IsCreateTextSectionedOutput(request)
                ? SectionedMaterialOutputContract.RepairInstruction(
                    "Restore every requested section and its complete primary material. Respect the selected teacher/student audience and aligned answer key where requested.")
                : "Repair the previous plain-text Multiple-Choice Test output. Return plain text only. Do not return JSON. Use these section headings: # Title, # Student Page, # Solutions, # Didactic Remarks, # Focus Words. Use # Warnings only if there is a real limitation, conflict, missing source, source truncation, or uncertainty. If there is no real warning, omit # Warnings completely. Fix # Student Page so it contains the student instruction and all numbered multiple-choice questions with visible options. Do not put the questions only in # Solutions. Do not mark correct answers in # Student Page. # Solutions contains only the answer key. # Title contains one short classroom-ready title. # Didactic Remarks should give practical classroom-use guidance, not only describe what the task tests. # Focus Words should use one relevant item per line.",
            RequestedItemCount = request.RequestedItemCount,
            RequestedSecondaryItemCount = request.SecondaryItemCount,
            GuardrailRequiredParts = options.RequiredPartsSummary,
            GuardrailOptionalParts = options.OptionalPartsSummary,
            StudentPageOnlyInstructionReasonDetail = parse.FailureReason
        };
    }

    /// <summary>
    /// Changes output and request in place. Board-plan skeletons get their teacher-note arrows
    /// normalized; crossword-maker requests get the student page and solution rebuilt from a
    /// computed layout.
    /// </summary>
    private static void PrepareDeterministicMaterialOutput(
        AiStructuredMaterialOutput output,
        AiTaskRequest request)
    {
        if (GetParameter(request, "IntendedSkeletonId") == "board-plan-v0" &&
            output.TeacherNotes is not null)
        {
            output.TeacherNotes = MaterialBetaQualityGuardrail.NormalizeBoardPlanArrows(output.TeacherNotes);
        }

        if (GetParameter(request, "WizardId") != "crossword-maker")
        {
            return;
        }

        var layoutBuilt = CrosswordLayoutEngine.TryBuild(
            output.StudentPage ?? "",
            request.RequestedItemCount,
            out var layout);
        // The outcome of the layout build is written into the request parameters, so later steps
        // that share this request can see it.
        request.Parameters["CrosswordLayoutBuilt"] = layoutBuilt.ToString();
        // If no layout can be built, the model's own student page and solution are kept unchanged.
        if (!layoutBuilt || layout is null)
        {
            return;
        }

        // The grid goes inside a code fence so its spacing is preserved, followed by one "display:
        // clue" line per entry.
        output.StudentPage =
            "```\n" + layout.StudentGrid + "\n```\n\n" +
            string.Join(
                "\n",
                layout.Entries.Select(entry => $"{CrosswordEntryDropdownDisplay(entry)}: {entry.Clue}"));
        // When solutions are not requested, Solution is set to an empty string, which drops any
        // answer text the model returned.
        output.Solution = request.IncludeSolutions
            ? "```\n" + layout.SolutionGrid + "\n```\n\n" +
              string.Join(
                  "\n",
                  layout.Entries.Select(entry => $"{CrosswordEntryDropdownDisplay(entry)}: {entry.Answer}"))
            : string.Empty;
    }

    /// <summary>
    /// Returns the trimmed topic only if it is non-blank, differs from the wizard title ignoring
    /// case, and is not a generic title. For example, " Photosynthesis " with wizard title
    /// "Worksheet" gives "Photosynthesis", while a topic of "worksheet" gives null.
    /// </summary>
    private string? ResolveManualSectionedPlainTextTitle()
    {
        return !string.IsNullOrWhiteSpace(Topic) &&
               !string.Equals(Topic.Trim(), WizardTitle.Trim(), StringComparison.OrdinalIgnoreCase) &&
               !IsGenericMaterialTitle(Topic)
            ? Topic.Trim()
            : null;
    }

}
