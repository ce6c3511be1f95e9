/*
 * Runs one wizard-driven material generation, from the input checks to a draft applied in the view
 * model. It builds an AI task request and awaits the AI task service. It then routes the output
 * through the first matching path: a gap-plan pipeline, a structured Fill-in-the-Gap draft
 * pipeline, a sectioned text pipeline, or generic structured JSON ingestion with quality
 * guardrails and at most one targeted repair call. Each attempt takes a fresh id from an
 * interlocked counter and records it in _activeMaterialGenerationId and _generationApplyAttempt,
 * and after each await the code drops results from an attempt that is no longer current. When no
 * structured output can be applied, the raw text becomes a dirty draft with fallback parts so it
 * can be inspected. The finally block clears the shared cancellation source and the busy flag only
 * while this attempt still owns them.
 */
using Microsoft.Data.Sqlite;
using NorraVio.Security.Entitlements;
using NorraVio.WinUI.Models.Ai;
using NorraVio.WinUI.Models.Ai.Structured;
using NorraVio.WinUI.Models.Ai.Validation;
using NorraVio.WinUI.Services;
using NorraVio.WinUI.Services.Ai;
using NorraVio.WinUI.Services.Ai.Capabilities;
using NorraVio.WinUI.Services.Ai.Validation;
using NorraVio.WinUI.Views;
using RepositoryLocalModelManifest = SoldeRen.Repository.Contracts.Models.ModelManifestV1;
using RepositoryLocalModelRecord = SoldeRen.Repository.Contracts.Catalog.ModelCatalogEntryV1;

namespace NorraVio.WinUI.ViewModels;

public sealed partial class MaterialViewModel : ViewModelBase
{
    /// <summary>
    /// Output never goes through more than one pipeline, because each branch returns. Every outcome
    /// is reported through StatusText, SaveStatusText and LastStructuredParseStatus rather than
    /// thrown, and so are exceptions: the catch blocks turn them into status text.
    /// </summary>
    private async Task GenerateWizardMaterialAsync()
    {
        // Written before any guard, so the diagnostics log records every call, including those
        // rejected below.
        Services.ApplicationLifecycleDiagnostics.Write("generate-entered", _diagnosticInstanceId, detail: nameof(MaterialViewModel));
        // The guards run in order: capability, re-entry, runtime. Each one returns before any
        // shared state is touched, so a rejected call leaves the busy flag, the cancellation
        // source and the active id as they were.
        if (!IsMaterialCapabilityResolved)
        {
            StatusText = "This material type could not be loaded. No generation request was created.";
            return;
        }

        // Re-entry guard. A second call while a generation is running is ignored without changing
        // any status text.
        if (IsGeneratingWithEldeNor)
        {
            return;
        }

        if (_aiTaskService is null)
        {
            // This message is the only feedback when there is no task service, because nothing has
            // been started yet.
            StatusText = "AI runtime is unavailable.";
            return;
        }

        var effectiveTopic = Topic.Trim();
        // Generation needs at least one source: a typed topic, a generation prompt, or eligible
        // draft context. Any one of them is enough.
        if (string.IsNullOrWhiteSpace(effectiveTopic)
            && !HasMaterialGenerationPrompt()
            && !HasEligibleMaterialDraftContext())
        {
            StatusText = "Please prompt what you would like to see and/or add documents to Context.";
            SaveStatusText = "";
            return;
        }

        // The candidates are listed in priority order, with a fixed label last. This gives
        // effectiveTopic a value even when the check above passed only because of a prompt or
        // context documents.
        effectiveTopic = FirstNonEmpty(
            effectiveTopic,
            Title,
            ExtractLikelyTitleFromContent(IdeasText),
            LearningObjective,
            "Active context");

        // These are declared outside the try so the catch blocks can read them. parsePipelineStage
        // stays empty until output processing starts, which keeps the crash-firewall catch out of
        // failures that happen while building or sending the request.
        AiTaskRequest? aiTaskRequest = null;
        AiTaskResult? result = null;
        string parsePipelineStage = string.Empty;
        // The using disposes the source when the method exits, after the finally block has dropped
        // the shared field reference to it.
        using var cancellationTokenSource = new CancellationTokenSource();
        // Interlocked.Increment gives each attempt a distinct id even when calls overlap. For
        // example, a counter at 4 yields attempt 5. The finally block writes 0 to
        // _activeMaterialGenerationId to mean "no active attempt".
        var generationAttempt = new MaterialGenerationAttempt(
            Interlocked.Increment(ref _nextMaterialGenerationId),
            cancellationTokenSource);
        // Captured before this attempt replaces it, so the finally block can put it back.
        var previousGenerationApplyAttempt = _generationApplyAttempt.Value;
        // The operation handle may be null; it is disposed conditionally in the finally block.
        var generationOperation = Services.ApplicationLifecycleDiagnostics.BeginOperation(
            _diagnosticInstanceId,
            generationAttempt.Id.ToString());

        try
        {
            // These writes make this attempt the current one. A later attempt overwrites them, and
            // the comparisons against _activeMaterialGenerationId in the catch and finally blocks
            // use that to tell a superseded attempt from the current one.
            _generationApplyAttempt.Value = generationAttempt;
            Volatile.Write(ref _activeMaterialGenerationId, generationAttempt.Id);
            _generationCancellationTokenSource = cancellationTokenSource;
            // The busy flag is set only after every guard has passed. The finally block clears it
            // only if no newer attempt has taken over.
            IsGeneratingWithEldeNor = true;
            StatusText = "Preparing eldeNor for material generation...";
            // The same operation key and source area are used by the later canceled and error
            // messages for this generation.
            _appStatusMessageService?.ShowProgress("Preparing eldeNor...", operationKey: "material-generation", sourceArea: "Materials");
            SaveStatusText = "";
            // Reset so a parse status from an earlier run does not stay visible during this one.
            LastStructuredParseStatus = "Structured parse: Pending";
            // Built inside the try, so an exception from request building reaches the general
            // catch and becomes an Unknown error message.
            aiTaskRequest = BuildAiTaskRequest(effectiveTopic);
            var providerOptions = BuildAiProviderOptions();
            Services.ApplicationLifecycleDiagnostics.Write(
                "generation-request-started",
                _diagnosticInstanceId,
                generationAttempt.Id.ToString(),
                WizardId);
            // Canceling the shared token source can end this call in two ways: as a result whose
            // ErrorKind is Canceled, or as a thrown cancellation exception. Both are handled.
            result = await _aiTaskService.RunAsync(
                aiTaskRequest,
                providerOptions,
                cancellationTokenSource.Token);
            Services.ApplicationLifecycleDiagnostics.Write(
                "generation-request-completed",
                _diagnosticInstanceId,
                generationAttempt.Id.ToString(),
                WizardId);

            // Check whether the user canceled or started a different
            // generation while this request was in flight. If so, discard
            // this result entirely — never surface it to the user.
            if (!CanApplyCurrentMaterialGenerationResult())
            {
                // The result is recorded as ignored, and nothing in the UI state is changed for
                // it.
                MarkLateMaterialGenerationIgnored(generationAttempt, result);
                return;
            }

            // The classroom, sequence and lesson ids are stored only after the staleness check, so
            // a superseded attempt cannot overwrite the context of the newer one.
            _generatedClassroomId = aiTaskRequest.ClassroomId;
            _generatedSequenceId = aiTaskRequest.SequenceId;
            _generatedLessonId = aiTaskRequest.LessonId;

            // Applied before any branching, so the error and fallback paths below still expose the
            // debug data of the first call.
            ApplyAiDebugSnapshot(result);

            // A cancellation reported inside the result gets the same UI treatment as a thrown
            // cancellation in the catch blocks.
            if (result.ErrorKind == AiErrorKind.Canceled)
            {
                MarkUiCancellationHandled(
                    nameof(MaterialViewModel),
                    result,
                    true);
                LastStructuredParseStatus = "Structured parse: Not run";
                StatusText = "Generation was canceled.";
                _appStatusMessageService?.ShowCanceled("Generation canceled.", operationKey: "material-generation", sourceArea: "Materials");
                SaveStatusText = "";
                return;
            }

            // For a failed call, the parse status becomes "Not run", because no output was
            // processed.
            if (!result.Success)
            {
                LastStructuredParseStatus = "Structured parse: Not run";
                StatusText = MapAiErrorMessage(result);
                _appStatusMessageService?.ShowError("Material could not be generated.", operationKey: "material-generation", sourceArea: "Materials");
                SaveStatusText = "";
                return;
            }

            // A call that succeeds with blank output is reported as an invalid response and counts
            // as a failed parse, not as a successful one.
            if (string.IsNullOrWhiteSpace(result.OutputText))
            {
                LastStructuredParseStatus = "Structured parse: Failed";
                StatusText = AiErrorMessageFormatter.Format(AiErrorKind.InvalidResponse);
                _appStatusMessageService?.ShowError("Material could not be generated.", operationKey: "material-generation", sourceArea: "Materials");
                SaveStatusText = "";
                return;
            }

            // Pipelines are chosen in a fixed order: gap plan, structured Fill-in-the-Gap draft,
            // sectioned text, then generic JSON ingestion. The first one that matches handles the
            // output and returns.
            if (ShouldUseGapPlanPipeline(aiTaskRequest))
            {
                parsePipelineStage = "GapFillPlanPipeline";
                // This is a further await, so the staleness check has to be repeated before any UI
                // state is changed.
                var gapPlanResult = await TryBuildFillInTheGapOutputFromPlanAsync(aiTaskRequest, providerOptions, result);
                if (!CanApplyCurrentMaterialGenerationResult())
                {
                    MarkLateMaterialGenerationIgnored(generationAttempt, result);
                    return;
                }

                if (gapPlanResult.Output is not null)
                {
                    var structuredOutput = gapPlanResult.Output;
                    ApplyOutputOptionSuppression(structuredOutput, aiTaskRequest);
                    AiOutputQualityGuardrailResult? pipelineQualityResult = null;
                    // A warning-only fallback skips quality validation. No guardrail warnings are
                    // added to the draft, and the quality debug snapshot is not updated.
                    if (!gapPlanResult.WarningOnlyFallback)
                    {
                        pipelineQualityResult = ValidateAiOutputQuality(structuredOutput, aiTaskRequest);
                        UpdateAiOutputQualityDebugSnapshot(
                            gapPlanResult.DebugResult?.DebugSnapshot ?? result.DebugSnapshot,
                            pipelineQualityResult,
                            gapPlanResult.RepairAttempted,
                            gapPlanResult.RepairSucceeded);
                        if (pipelineQualityResult is not null)
                        {
                            AiOutputQualityGuardrailService.AddWarningsToDraft(structuredOutput, pipelineQualityResult, aiTaskRequest);
                        }
                    }

                    // The pipeline's own debug snapshot is preferred. The first call's snapshot is
                    // used only when the pipeline returned no debug result.
                    UpdateStructuredOutputDebugSnapshot(
                        gapPlanResult.DebugResult?.DebugSnapshot ?? result.DebugSnapshot,
                        true,
                        gapPlanResult.JsonRepairAttempted,
                        gapPlanResult.JsonRepairSucceeded,
                        structuredOutput);

                    // Either kind of repair counts as a repair here. A content repair and a JSON
                    // repair both set the flag and lead to the "Repaired" parse status.
                    if (TryApplyStructuredMaterialOutput(
                        structuredOutput,
                        gapPlanResult.RepairAttempted || gapPlanResult.JsonRepairAttempted,
                        gapPlanResult.StatusText,
                        aiTaskRequest))
                    {
                        LastStructuredParseStatus = gapPlanResult.RepairAttempted || gapPlanResult.JsonRepairAttempted
                            ? "Structured parse: Repaired"
                            : "Structured parse: Success";
                        StatusText = gapPlanResult.StatusText;
                        SaveStatusText = "Material generated.";
                        ApplyAiDebugSnapshot(gapPlanResult.DebugResult ?? result);
                        return;
                    }
                }

                // Reached in two cases: the pipeline produced no output, or its output could not
                // be applied. In both cases the first call's raw text becomes the fallback draft.
                LastStructuredParseStatus = FormatStructuredParseFallbackStatus(gapPlanResult.ParseError);
                ApplyInvalidAiOutputRawOutput(
                    result.OutputText,
                    gapPlanResult.ValidationForFallback ?? BuildGapFillPlanGuardrailResult(new GapFillPlanValidationResult
                    {
                        IsValid = false,
                        Reasons = ["GapPlanPipelineFailed"],
                        SuggestedRepairInstruction = "Repair the Fill-in-the-Gap GapPlan JSON only."
                    }),
                    gapPlanResult.ParseError);
                return;
            }

            // Unlike the gap-plan check, this check also looks at the first call's output text
            // when deciding whether the structured draft pipeline applies.
            if (ShouldUseStructuredFillInTheGapDraftPipeline(aiTaskRequest, result.OutputText))
            {
                parsePipelineStage = "FillInTheGapStructuredDraftPipeline";
                var structuredDraftResult = await TryBuildFillInTheGapOutputFromStructuredDraftAsync(
                    aiTaskRequest,
                    providerOptions,
                    result);
                if (!CanApplyCurrentMaterialGenerationResult())
                {
                    MarkLateMaterialGenerationIgnored(generationAttempt, result);
                    return;
                }

                if (structuredDraftResult.Output is not null)
                {
                    var structuredOutput = structuredDraftResult.Output;
                    ApplyOutputOptionSuppression(structuredOutput, aiTaskRequest);
                    // In this pipeline, quality validation always runs. There is no warning-only
                    // bypass like the one in the gap-plan path.
                    var pipelineQualityResult = ValidateAiOutputQuality(structuredOutput, aiTaskRequest);
                    UpdateAiOutputQualityDebugSnapshot(
                        structuredDraftResult.DebugResult?.DebugSnapshot ?? result.DebugSnapshot,
                        pipelineQualityResult,
                        structuredDraftResult.RepairAttempted,
                        structuredDraftResult.RepairSucceeded);
                    if (pipelineQualityResult is not null)
                    {
                        AiOutputQualityGuardrailService.AddWarningsToDraft(structuredOutput, pipelineQualityResult, aiTaskRequest);
                    }
                    UpdateStructuredOutputDebugSnapshot(
                        structuredDraftResult.DebugResult?.DebugSnapshot ?? result.DebugSnapshot,
                        true,
                        structuredDraftResult.JsonRepairAttempted,
                        structuredDraftResult.JsonRepairSucceeded,
                        structuredOutput);

                    // Output is applied directly only when it was not validated or passed
                    // validation. Invalid output drops to the usable-with-warnings check below.
                    if (pipelineQualityResult is null || pipelineQualityResult.IsValid)
                    {
                        if (TryApplyStructuredMaterialOutput(
                            structuredOutput,
                            structuredDraftResult.RepairAttempted || structuredDraftResult.JsonRepairAttempted,
                            structuredDraftResult.StatusText,
                            aiTaskRequest))
                        {
                            LastStructuredParseStatus = structuredDraftResult.RepairAttempted || structuredDraftResult.JsonRepairAttempted
                                ? "Structured parse: Repaired"
                                : "Structured parse: Success";
                            // When validation passed with Severity "Warning" in any letter case, a
                            // suffix is appended. For example, status text "Draft ready." becomes
                            // "Draft ready. Quality check added warnings."
                            StatusText = pipelineQualityResult is not null && string.Equals(pipelineQualityResult.Severity, "Warning", StringComparison.OrdinalIgnoreCase)
                                ? $"{structuredDraftResult.StatusText} Quality check added warnings."
                                : structuredDraftResult.StatusText;
                            SaveStatusText = "Material generated.";
                            ApplyAiDebugSnapshot(structuredDraftResult.DebugResult ?? result);
                            return;
                        }
                    }

                    // Second chance for invalid output: it may still be accepted as usable
                    // material with teacher-review warnings. This check runs only when a
                    // validation result exists.
                    if (pipelineQualityResult is not null
                        && TryAcceptUsableFillInTheGapOutputAfterRepair(
                            aiTaskRequest,
                            structuredOutput,
                            pipelineQualityResult,
                            null,
                            null,
                            structuredDraftResult.DebugResult?.DebugSnapshot ?? result.DebugSnapshot,
                            structuredDraftResult.RepairAttempted,
                            structuredDraftResult.JsonRepairSucceeded,
                            structuredDraftResult.JsonRepairSucceeded,
                            out var usableStructuredDraftDraftStatusText))
                    {
                        LastStructuredParseStatus = structuredDraftResult.RepairAttempted || structuredDraftResult.JsonRepairAttempted
                            ? "Structured parse: Repaired"
                            : "Structured parse: Success";
                        StatusText = usableStructuredDraftDraftStatusText;
                        SaveStatusText = "Generated usable structured material with teacher-review warnings.";
                        ApplyAiDebugSnapshot(structuredDraftResult.DebugResult ?? result);
                        return;
                    }

                    // If the quality result is null here, TryApplyStructuredMaterialOutput must
                    // have rejected output that passed without validation. The guardrail result is
                    // then built from the pipeline's render result and parse error instead.
                    ApplyInvalidAiOutputRawOutput(
                        result.OutputText,
                        pipelineQualityResult ?? BuildFillInTheGapStructuredDraftGuardrailResult(
                            structuredDraftResult.RenderResult,
                            structuredDraftResult.ParseError),
                        structuredDraftResult.ParseError);
                    return;
                }

                // The pipeline returned no output. A failed validation is built from its result,
                // so the debug snapshot and the raw fallback both carry a reason.
                var failedStructuredDraftValidation = BuildFailedStructuredDraftValidation(structuredDraftResult);
                UpdateAiOutputQualityDebugSnapshot(
                    structuredDraftResult.DebugResult?.DebugSnapshot ?? result.DebugSnapshot,
                    failedStructuredDraftValidation,
                    structuredDraftResult.RepairAttempted,
                    structuredDraftResult.RepairSucceeded);
                ApplyAiDebugSnapshot(structuredDraftResult.DebugResult ?? result);
                // The raw fallback prefers the pipeline's own output text over the first call's
                // output text.
                ApplyInvalidAiOutputRawOutput(
                    structuredDraftResult.DebugResult?.OutputText ?? result.OutputText,
                    failedStructuredDraftValidation,
                    structuredDraftResult.ParseError);
                return;
            }

            // The sectioned pipeline applies the output and sets status text itself. After it
            // finishes, a superseded attempt is only marked as ignored; the method returns in both
            // cases.
            if (SectionedMaterialOutputContract.UsesSectionedText(aiTaskRequest)
                || SectionedPlainTextMultipleChoiceGuardrail.IsSectionedPlainTextMultipleChoiceRequest(aiTaskRequest)
                || IsCreateTextSectionedOutput(aiTaskRequest))
            {
                parsePipelineStage = "SectionedMaterialTextPipeline";
                await ApplySectionedMaterialOutputAsync(aiTaskRequest, providerOptions, result);
                if (!CanApplyCurrentMaterialGenerationResult())
                {
                    MarkLateMaterialGenerationIgnored(generationAttempt, result);
                }
                return;
            }

            // Set to true only when the deterministic question/solution split below changes the
            // parsed output. It is passed into the structured-output debug snapshot.
            var initialParseSucceeded = false;
            parsePipelineStage = "InitialOutputParse";
            // Called before generic ingestion, so a Fill-in-the-Gap request that reaches this path
            // is recorded in the debug snapshot.
            MarkFillInTheGapDirectSchemaFallback(result.DebugSnapshot, aiTaskRequest);
            // Generic path: the raw output is parsed into the shared structured material model,
            // using the task kind of the request.
            var ingestion = GetAiOutputIngestionService().Ingest<AiStructuredMaterialOutput>(result.OutputText, aiTaskRequest.TaskKind);
            result.DebugSnapshot.ApplyOutputIngestion(ingestion);
            AiStructuredMaterialOutput? structured = ingestion.Value;
            string? parseError = ingestion.TechnicalError ?? ingestion.SafeUserMessage;
            // The three flags differ. If the first parse failed and ingestion then succeeded with
            // no repair actions, jsonRepairAttempted is false while the other two are true.
            // jsonRepairAttempted alone drives the "Repaired" parse status on this path.
            var jsonRepairAttempted = ingestion.Success && ingestion.RepairActions.Count > 0;
            var jsonRepairPromptAttempted = ingestion.RepairActions.Count > 0 || ingestion.InitialParseError is not null;
            var jsonRepairSucceeded = ingestion.Success && jsonRepairPromptAttempted;
            AiOutputQualityGuardrailResult? qualityResult = null;

            // If ingestion failed, this whole block is skipped and control goes to the raw-output
            // fallback after it.
            if (ingestion.Success && structured is not null)
            {
                ApplyOutputOptionSuppression(structured, aiTaskRequest);
                parsePipelineStage = "GuardrailProcessing";
                qualityResult = ValidateAiOutputQuality(structured, aiTaskRequest);
                // A local question/solution split is tried before any AI repair. If it changes the
                // output, validation runs again and the two results are merged.
                if (qualityResult is not null
                    && !qualityResult.IsValid
                    && TextComprehensionFieldRepair.TrySplitQuestionsFromSolution(structured, aiTaskRequest))
                {
                    initialParseSucceeded = true;
                    var repairedQualityResult = ValidateAiOutputQuality(structured, aiTaskRequest);
                    qualityResult = MergeDeterministicTextComprehensionRepairResult(qualityResult, repairedQualityResult);
                }

                // Runs before the debug snapshot is updated, so the snapshot shows the normalized
                // repair settings.
                NormalizePatchRepairForStableMode(qualityResult);
                UpdateAiOutputQualityDebugSnapshot(result.DebugSnapshot, qualityResult, false, false);
                UpdateStructuredOutputDebugSnapshot(
                    result.DebugSnapshot,
                    true,
                    jsonRepairPromptAttempted,
                    jsonRepairSucceeded,
                    structured,
                    false,
                    initialParseSucceeded);
                // Invalid output goes through three options in turn: a local Who Says What
                // fallback, usable-with-warnings acceptance, and one targeted AI repair.
                if (qualityResult is not null && !qualityResult.IsValid)
                {
                    // If this succeeds, the material is generated locally from the source content,
                    // and the invalid AI output is not applied.
                    if (TryApplyWhoSaysWhatDeterministicFallback(
                        aiTaskRequest,
                        qualityResult,
                        result.DebugSnapshot,
                        out var deterministicStatusText))
                    {
                        LastStructuredParseStatus = "Structured parse: Success";
                        StatusText = deterministicStatusText;
                        SaveStatusText = "Generated source-based Who Says What material locally.";
                        ApplyAiDebugSnapshot(result);
                        return;
                    }

                    // Eligibility is computed once, before the repair decision, and reused both
                    // when repair is skipped and after a repair attempt.
                    var fillInTheGapOneShotRepairEligible = IsFillInTheGapOneShotRepairEligible(aiTaskRequest, qualityResult);
                    if (!ShouldAttemptWorkflowRepair(aiTaskRequest, qualityResult))
                    {
                        // The skip reason tells two cases apart: the validator recommended a
                        // repair that the stable-workflow allowlist did not allow, or the
                        // validator recommended no repair.
                        qualityResult.WorkflowRepairSkipReason =
                            qualityResult.RepairRecommended
                                ? "StableWorkflowReasonAllowlist"
                                : "ValidatorDidNotRecommendRepair";
                        if (fillInTheGapOneShotRepairEligible
                            && TryAcceptUsableFillInTheGapOutputAfterRepair(
                                aiTaskRequest,
                                structured,
                                qualityResult,
                                null,
                                null,
                                result.DebugSnapshot,
                                false,
                                false,
                                jsonRepairAttempted,
                                out var directAcceptedStatusText))
                        {
                            LastStructuredParseStatus = jsonRepairAttempted
                                ? "Structured parse: Repaired"
                                : "Structured parse: Success";
                            StatusText = directAcceptedStatusText;
                            SaveStatusText = "Generated usable structured material with teacher-review warnings.";
                            ApplyAiDebugSnapshot(result);
                            return;
                        }

                        // When repair is skipped and the output is not accepted with warnings, the
                        // invalid output is kept only as raw fallback text.
                        ApplyInvalidAiOutputRawOutput(result.OutputText, qualityResult, parseError);
                        return;
                    }

                    StatusText = "Generated output was incomplete. Trying one targeted repair...";
                    _appStatusMessageService?.ShowProgress("Output incomplete. Trying repair...", operationKey: "material-generation", sourceArea: "Materials");

                    // At most one repair request is made. Its result is parsed and validated in
                    // the same way as the first output.
                    var repairResult = await TryRepairAiOutputAsync(
                        aiTaskRequest,
                        providerOptions,
                        result.OutputText,
                        qualityResult);
                    // The repair call was awaited, so staleness is checked again before its result
                    // is used.
                    if (!CanApplyCurrentMaterialGenerationResult())
                    {
                        MarkLateMaterialGenerationIgnored(generationAttempt, result);
                        return;
                    }
                    AiStructuredMaterialOutput? repairedStructured = null;
                    AiOutputQualityGuardrailResult? repairedQualityResult = null;
                    var repairedJsonRepairSucceeded = false;
                    AiDebugSnapshot? repairDebugSnapshot = null;
                    // A failed repair call leaves repairedStructured and repairedQualityResult
                    // null. The acceptance check below then works from the original output only.
                    if (repairResult.Success)
                    {
                        ApplyAiDebugSnapshot(repairResult);
                        repairDebugSnapshot = repairResult.DebugSnapshot;
                        parsePipelineStage = "RepairOutputParse";
                        var repairIngestion = GetAiOutputIngestionService().Ingest<AiStructuredMaterialOutput>(repairResult.OutputText, aiTaskRequest.TaskKind);
                        repairResult.DebugSnapshot.ApplyOutputIngestion(repairIngestion);
                        var repairedStructuredValue = repairIngestion.Value;
                        // parseError now describes the repair output, not the first output, and
                        // later messages report it.
                        parseError = repairIngestion.TechnicalError ?? repairIngestion.SafeUserMessage;
                        repairedJsonRepairSucceeded = repairIngestion.Success && repairIngestion.RepairActions.Count > 0;
                        var repairPromptAttempted = repairIngestion.RepairActions.Count > 0 || repairIngestion.InitialParseError is not null;
                        var repairedParseSucceeded = repairIngestion.Success && repairPromptAttempted;
                        if (repairIngestion.Success && repairedStructuredValue is not null)
                        {
                            repairedStructured = repairedStructuredValue;
                            ApplyOutputOptionSuppression(repairedStructuredValue, aiTaskRequest);
                            parsePipelineStage = "GuardrailProcessing";
                            repairedQualityResult = ValidateAiOutputQuality(repairedStructuredValue, aiTaskRequest);
                            // Repair metadata is copied from the original validation result, so
                            // the debug snapshot describes how the repair was requested.
                            // PatchRepairSucceeded is then forced to false.
                            if (repairedQualityResult is not null)
                            {
                                repairedQualityResult.RepairAttemptedBecauseStudentPageOnlyInstruction =
                                    qualityResult.RepairAttemptedBecauseStudentPageOnlyInstruction;
                                repairedQualityResult.RepairPromptIncludedOutputOptions =
                                    qualityResult.RepairPromptIncludedOutputOptions;
                                NormalizePatchRepairForStableMode(repairedQualityResult);
                                repairedQualityResult.RepairMode = qualityResult.RepairMode;
                                repairedQualityResult.PatchRepairReasons = qualityResult.PatchRepairReasons;
                                repairedQualityResult.PatchRepairTargetItems = qualityResult.PatchRepairTargetItems;
                                repairedQualityResult.PatchRepairPreservedExistingOutput = qualityResult.PatchRepairPreservedExistingOutput;
                                repairedQualityResult.PatchRepairAvailable = qualityResult.PatchRepairAvailable;
                                repairedQualityResult.PatchRepairEnabled = qualityResult.PatchRepairEnabled;
                                repairedQualityResult.PatchRepairSkippedReason = qualityResult.PatchRepairSkippedReason;
                                repairedQualityResult.PatchRepairSucceeded = false;
                            }
                            UpdateAiOutputQualityDebugSnapshot(
                                repairResult.DebugSnapshot,
                                repairedQualityResult,
                                true,
                                repairedQualityResult?.IsValid == true);
                            UpdateStructuredOutputDebugSnapshot(
                                repairResult.DebugSnapshot,
                                true,
                                repairPromptAttempted,
                                repairedParseSucceeded,
                                repairedStructuredValue,
                                false,
                                false);

                            // The repaired output is applied only if validation passed or did not
                            // run. It then gets the guardrail warnings plus a warning that a
                            // repair took place.
                            if (repairedQualityResult is null || repairedQualityResult.IsValid)
                            {
                                if (repairedQualityResult is not null)
                                {
                                    repairedQualityResult.RepairAttempted = true;
                                    repairedQualityResult.RepairSucceeded = true;
                                    AiOutputQualityGuardrailService.AddWarningsToDraft(repairedStructuredValue, repairedQualityResult, aiTaskRequest);
                                    AddGuardrailWarning(
                                        repairedStructuredValue,
                                        CreateRepairSuccessWarning(aiTaskRequest, qualityResult));
                                }

                                UpdateStructuredOutputDebugSnapshot(
                                    repairResult.DebugSnapshot,
                                    true,
                                    repairPromptAttempted,
                                    repairedParseSucceeded,
                                    repairedStructuredValue);
                                // The status text depends on the task kind and is used both for
                                // applying the output and for the StatusText shown afterwards.
                                var repairedStatusText = aiTaskRequest.TaskKind == AiTaskKind.FillInTheGap
                                    ? "Generated structured Fill-in-the-Gap material after repair."
                                    : "Generated structured material after targeted repair.";
                                // The repair flag also counts a JSON repair of the first output,
                                // so a first output that needed JSON repair still leads to the
                                // "Repaired" parse status.
                                if (TryApplyStructuredMaterialOutput(
                                    repairedStructuredValue,
                                    jsonRepairAttempted || repairedJsonRepairSucceeded,
                                    repairedStatusText,
                                    aiTaskRequest))
                                {
                                    LastStructuredParseStatus = repairedJsonRepairSucceeded || jsonRepairAttempted
                                        ? "Structured parse: Repaired"
                                        : "Structured parse: Success";
                                    StatusText = repairedStatusText;
                                    SaveStatusText = "Material generated.";
                                    ApplyAiDebugSnapshot(repairResult);
                                    return;
                                }

                                // This point is reached when validation passed but the repaired
                                // content could not be applied. The message replaces parseError
                                // and is shown in the raw fallback.
                                parseError = "Repaired structured JSON did not contain usable material content.";
                            }
                            else
                            {
                                // repairedQualityResult is not null in this branch, because the
                                // null case was handled by the condition above.
                                parseError = $"AI output repair failed validation: {repairedQualityResult.ReasonSummary}";
                            }
                        }
                        else
                        {
                            // The repair output could not be parsed, so the original quality
                            // result is recorded with repair attempted and not succeeded.
                            UpdateAiOutputQualityDebugSnapshot(repairResult.DebugSnapshot, qualityResult, true, false);
                            parseError = repairIngestion.TechnicalError ?? repairIngestion.SafeUserMessage;
                        }
                    }
                    else
                    {
                        // Here the repair request itself failed. The error is recorded against the
                        // first call's snapshot, and its mapped message becomes the parse error.
                        UpdateAiOutputQualityDebugSnapshot(result.DebugSnapshot, qualityResult, true, false);
                        parseError = MapAiErrorMessage(repairResult);
                    }

                    // Fill-in-the-Gap has one more chance after an unsuccessful repair: the
                    // original and repaired candidates are checked together for usable material
                    // with warnings.
                    if (fillInTheGapOneShotRepairEligible
                        && TryAcceptUsableFillInTheGapOutputAfterRepair(
                            aiTaskRequest,
                            structured,
                            qualityResult,
                            repairedStructured,
                            repairedQualityResult,
                            repairDebugSnapshot ?? result.DebugSnapshot,
                            true,
                            repairedJsonRepairSucceeded,
                            jsonRepairAttempted,
                            out var usableRepairDraftStatusText))
                    {
                        LastStructuredParseStatus = repairedJsonRepairSucceeded || jsonRepairAttempted
                            ? "Structured parse: Repaired"
                            : "Structured parse: Success";
                        StatusText = usableRepairDraftStatusText;
                        SaveStatusText = "Generated usable structured material with teacher-review warnings.";
                        // The repair's debug snapshot is shown only when the repair call
                        // succeeded. Otherwise the first call's snapshot is kept.
                        ApplyAiDebugSnapshot(repairResult.Success ? repairResult : result);
                        return;
                    }

                    // The raw fallback uses the first output text, not the repair output, together
                    // with the original quality result.
                    ApplyInvalidAiOutputRawOutput(
                        result.OutputText,
                        qualityResult,
                        parseError);
                    return;
                }

                // Only Fill-in-the-Gap output that passed validation gets this extra AI quality
                // pass. Its result replaces qualityResult.
                if (aiTaskRequest.TaskKind == AiTaskKind.FillInTheGap)
                {
                    var fillInTheGapQualityResult = await TryRunFillInTheGapAiQualityPassAsync(
                        aiTaskRequest,
                        providerOptions,
                        structured,
                        result.DebugSnapshot,
                        qualityResult);
                    qualityResult = fillInTheGapQualityResult;
                    if (!CanApplyCurrentMaterialGenerationResult())
                    {
                        MarkLateMaterialGenerationIgnored(generationAttempt, result);
                        return;
                    }
                }

                // Warnings from validation, or from the Fill-in-the-Gap pass, are added to the
                // draft before it is applied.
                if (qualityResult is not null)
                {
                    AiOutputQualityGuardrailService.AddWarningsToDraft(structured, qualityResult, aiTaskRequest);
                }

                UpdateStructuredOutputDebugSnapshot(
                    result.DebugSnapshot,
                    true,
                    jsonRepairPromptAttempted,
                    jsonRepairSucceeded,
                    structured,
                    false,
                    initialParseSucceeded);
                if (TryApplyStructuredMaterialOutput(
                    structured,
                    jsonRepairAttempted,
                    "Generated structured material package.",
                    aiTaskRequest))
                {
                    LastStructuredParseStatus = jsonRepairAttempted
                        ? "Structured parse: Repaired"
                        : "Structured parse: Success";
                    // Validation with Severity "Warning" in any letter case changes the status to
                    // "generated with warnings". A null or non-warning result gives plain
                    // "Material generated.".
                    StatusText = qualityResult is not null && string.Equals(qualityResult.Severity, "Warning", StringComparison.OrdinalIgnoreCase)
                        ? "Material generated with warnings."
                        : "Material generated.";
                    SaveStatusText = "Material generated.";
                    ApplyAiDebugSnapshot(result);
                    return;
                }

                // The parsed output could not be applied. Control continues to the raw fallback
                // below, and qualityResult is cleared.
                parseError = "Structured JSON did not contain usable material content.";
                qualityResult = null;
            }

            // Parse-failure path: surface a specific message when the model
            // reported that the configured output-token limit was reached.
            bool isOutputTruncated =
                result.DebugSnapshot?.OutputTruncatedByMaxTokens == true
                || result.DebugSnapshot?.OutputLimitReached == true;
            // Staleness is checked again here because the Fill-in-the-Gap pass above may have
            // awaited, and this path changes the draft.
            if (!CanApplyCurrentMaterialGenerationResult())
            {
                MarkLateMaterialGenerationIgnored(generationAttempt, result);
                return;
            }

            // A truncation flag in the debug snapshot replaces any parse error with a message
            // about the token limit.
            if (isOutputTruncated)
            {
                parseError = "Output truncated by max output tokens before structured material was complete.";
                {
                    // Both flags are set, so the debug view shows the same truncation state
                    // whichever of the two flags triggered it.
                    if (result.DebugSnapshot is not null)
                    {
                        result.DebugSnapshot.OutputTruncatedByMaxTokens = true;
                        result.DebugSnapshot.TruncationSuspected = true;
                    }
                }
            }

            LastStructuredParseStatus = isOutputTruncated
                ? "Structured parse: Failed - output truncated by max tokens"
                : FormatStructuredParseFallbackStatus(parseError);
            // Only this failure path marks the debug record as having a raw fallback.
            result.DebugSnapshot.ApplyOutputIngestion(ingestion, rawFallbackCreated: true);
            // This records that the structured output was not applied and that a raw fallback was
            // created.
            UpdateStructuredOutputDebugSnapshot(result.DebugSnapshot, false, jsonRepairPromptAttempted, jsonRepairSucceeded, null, true);
            // The raw text is marked dirty so it counts as unsaved draft content.
            SetDraftText(result.OutputText, isDirty: true);
            // Fallback parts are built from the raw text alone, with an empty second argument, and
            // carry a note that this is not polished material.
            SetMaterialParts(GetMaterialPackageBuilder().BuildFallbackParts(result.OutputText, string.Empty), "Raw output was saved as a fallback and not treated as polished student material.");
            HasGeneratedDraft = true;
            // CanVaryMaterial is raised explicitly, because HasGeneratedDraft changed and the
            // property depends on it.
            RaisePropertyChanged(nameof(CanVaryMaterial));
            // The fallback is a new generated draft, not an edit of a saved material copy.
            _isEditingSavedMaterialCopy = false;
            StatusText = isOutputTruncated
                ? "The model output reached the configured output-token limit before the material was complete. Increase Material output tokens or use a larger context/output budget. Raw output was saved as a fallback and not treated as polished student material."
                : "AI output could not be parsed as structured material. Raw output was saved as a fallback and not treated as polished student material.";
            SaveStatusText = "Raw output fallback saved for inspection.";
        }
        catch (TaskCanceledException canceledException)
        {
            // The user may have started a different generation while this
            // one was in flight. If so, do not surface the cancellation.
            if (Volatile.Read(in _activeMaterialGenerationId) != generationAttempt.Id)
            {
                // TaskCanceledException derives from OperationCanceledException, so it has to be
                // caught first. Both handlers do the same work. A superseded attempt returns
                // without changing any UI state.
                return;
            }

            // Shows cancellation, passing whatever result had arrived before cancellation; that
            // result may be null.
            MarkUiCancellationHandled(
                nameof(MaterialViewModel),
                result,
                true,
                canceledException);
            LastStructuredParseStatus = "Structured parse: Not run";
            StatusText = "Generation was canceled.";
            SaveStatusText = "";
        }
        catch (OperationCanceledException canceledException)
        {
            // Same ownership check as above: an attempt that is no longer active leaves the newer
            // attempt's status untouched.
            if (Volatile.Read(in _activeMaterialGenerationId) != generationAttempt.Id)
            {
                return;
            }

            MarkUiCancellationHandled(
                nameof(MaterialViewModel),
                result,
                true,
                canceledException);
            LastStructuredParseStatus = "Structured parse: Not run";
            StatusText = "Generation was canceled.";
            SaveStatusText = "";
        }
        catch (Exception exception) when (!string.IsNullOrWhiteSpace(parsePipelineStage)
            && AiOutputCrashFirewall.IsNonFatalAiOutputProcessingException(exception))
        {
            // Only exceptions thrown after output processing started, and classified as non-fatal
            // by the firewall, reach this block. Any other exception falls to the general catch
            // below.
            if (!CanApplyCurrentMaterialGenerationResult())
            {
                MarkLateMaterialGenerationIgnored(generationAttempt, result);
                return;
            }

            // result can still be null if the exception came before the first call completed, so
            // the raw output is used only if it exists.
            var hasRawOutput = !string.IsNullOrWhiteSpace(result?.OutputText);
            // The failure is recorded with the pipeline stage that was running. If there is no
            // result, the last debug snapshot is used.
            AiOutputCrashFirewall.Mark(
                result?.DebugSnapshot ?? LastAiDebugSnapshot,
                exception,
                parsePipelineStage,
                hasRawOutput);
            if (result is not null)
            {
                ApplyAiDebugSnapshot(result);
            }
            LastStructuredParseStatus = AiStructuredParseStatus.Fallback(
                "AI output could not be parsed as structured material. The app handled the error safely. Try again or inspect debug output.");

            if (hasRawOutput)
            {
                // As on the parse-failure path, the raw output becomes a dirty fallback draft so
                // the user can still inspect it.
                SetDraftText(result!.OutputText, isDirty: true);
                SetMaterialParts(GetMaterialPackageBuilder().BuildFallbackParts(result.OutputText, string.Empty), "Raw output was saved as a fallback and not treated as polished student material.");
                HasGeneratedDraft = true;
                RaisePropertyChanged(nameof(CanVaryMaterial));
                _isEditingSavedMaterialCopy = false;
                SaveStatusText = "Raw output fallback saved for inspection.";
            }
            else
            {
                SaveStatusText = "";
            }
            StatusText = "AI output could not be parsed as structured material. The app handled the error safely. Try again or inspect debug output.";
        }
        catch (Exception)
        {
            // Defense-in-depth catch so an unexpected exception that escaped
            // deeper layers still cannot bring down the app.
            if (Volatile.Read(in _activeMaterialGenerationId) != generationAttempt.Id)
            {
                // Last resort for exceptions that nothing above handled. A superseded attempt
                // returns silently.
                return;
            }
            // Only the status texts are set. The draft and the parse status keep their current
            // values.
            StatusText = AiErrorMessageFormatter.Format(AiErrorKind.Unknown);
            SaveStatusText = "";
        }
        finally
        {
            // The shared cancellation source is cleared only if it is still this attempt's source.
            // A newer attempt's source is left alone.
            if (ReferenceEquals(_generationCancellationTokenSource, cancellationTokenSource))
            {
                _generationCancellationTokenSource = null;
            }

            // Only the attempt that still owns the active id resets it to 0 and clears the busy
            // flag. A superseded attempt must not end the newer generation's busy state.
            if (Volatile.Read(in _activeMaterialGenerationId) == generationAttempt.Id)
            {
                Volatile.Write(ref _activeMaterialGenerationId, 0);
                IsGeneratingWithEldeNor = false;
            }
            // Logged for every attempt that got past the guards, including superseded, canceled
            // and failed ones.
            Services.ApplicationLifecycleDiagnostics.Write(
                "generation-finished",
                _diagnosticInstanceId,
                generationAttempt.Id.ToString(),
                WizardId);
            // The previous apply attempt is restored last, so every check in this method saw this
            // attempt as the current one.
            _generationApplyAttempt.Value = previousGenerationApplyAttempt;
            // The diagnostics operation is disposed if one was started; BeginOperation may have
            // returned null.
            generationOperation?.Dispose();
        }
    }
}
