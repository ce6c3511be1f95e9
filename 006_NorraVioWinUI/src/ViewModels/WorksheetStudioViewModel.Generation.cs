/*
 * Runs two AI-backed workflows for the worksheet studio: generating worksheet sections, and
 * turning the current worksheet into a lesson plan. It also builds preview navigation data and
 * decides whether the create-solution control is shown. Both workflows share one cancellation
 * token source field, the IsAiBusy and IsCancellationRequested flags, and the same set of status
 * text properties. While a run is busy, calling either workflow again becomes a stop request
 * handled by RequestStopGeneration. Each run sends a request to the AI task service and first
 * tries structured ingestion of the reply. If that yields nothing usable, it falls back to parsing
 * the raw text.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.Extensions.DependencyInjection;
using NorraVio.Models;
using NorraVio.Repositories;
using NorraVio.WinUI.Controls;
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Models.Ai;
using NorraVio.WinUI.Models.Ai.Structured;
using NorraVio.WinUI.Services;
using NorraVio.WinUI.Services.Ai;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace NorraVio.WinUI.ViewModels;

public sealed partial class WorksheetStudioViewModel : ViewModelBase
{
    /// <summary>
    /// Generates worksheet sections with the AI task service and inserts them at the sort order
    /// resolved for the current operation mode. It tries the structured JSON path first; the
    /// raw-text parser is used when ingestion fails or the structured sections apply nothing. Every
    /// exit path resets the busy and cancellation state in the inner finally block.
    /// </summary>
    public async Task GenerateWorksheetWithEldeNorAsync()
    {
        // The same command acts as a toggle: while a run is in flight, invoking it asks that run
        // to stop instead of starting a second one.
        if (IsAiBusy)
        {
            RequestStopGeneration();
            return;
        }

        // The result and the firewall stage are declared outside the try blocks so the catch
        // handlers can read them. The stage stays empty until ingestion begins, so the filtered
        // firewall catch cannot match failures raised before that point.
        AiTaskResult? result = null;
        string aiOutputCrashFirewallStage = string.Empty;
        // The outer try/finally disposes the token source only after the inner finally has cleared
        // the shared field, so RequestStopGeneration never sees a disposed source through that
        // field.
        var cancellationTokenSource = new CancellationTokenSource();
        try
        {
            // Publishing the source in the field is what lets RequestStopGeneration cancel this
            // run from another command.
            _generationCancellationTokenSource = cancellationTokenSource;
            IsCancellationRequested = false;
            try
            {
                IsAiBusy = true;
                AiGenerationStatusText = "Preparing eldeNor for worksheet generation...";
                _appStatusMessageService.ShowProgress("Preparing eldeNor...", "worksheet-generation", "Worksheets");
                GenerationStatusText = AiGenerationStatusText;
                StatusText = AiGenerationStatusText;
                LastStructuredParseStatus = "Structured parse: Pending";
                var request = BuildWorksheetAiTaskRequest();
                var providerOptions = BuildAiProviderOptions();
                // ConfigureAwait(true) resumes on the captured context, which the code after the
                // await needs because it sets bound view-model properties.
                result = await _aiTaskService
                    .RunAsync(request, providerOptions, cancellationTokenSource.Token)
                    .ConfigureAwait(true);
                // This runs before the cancel and error checks, so it takes effect whatever the
                // outcome of the call.
                ApplyGenerationContextOwnership(request);
                ApplyAiDebugSnapshot(result);

                // A result that arrives after the user pressed stop is discarded even if it
                // succeeded; the debug snapshot records that the late result was ignored.
                if (IsCancellationRequested || result.ErrorKind == AiErrorKind.Canceled)
                {
                    MarkUiCancellationHandled(nameof(WorksheetStudioViewModel), result, lateResultIgnored: true);
                    MarkGenerationStopped();
                    return;
                }

                if (!result.Success)
                {
                    var errorMessage = MapAiErrorMessage(result);
                    LastStructuredParseStatus = "Structured parse: Not run";
                    AiGenerationStatusText = errorMessage;
                    GenerationStatusText = errorMessage;
                    StatusText = errorMessage;
                    _appStatusMessageService.ShowError("Worksheet could not be generated.", "worksheet-generation", sourceArea: "Worksheets");
                    return;
                }

                // A call reported as successful but returning blank text is treated as an invalid
                // response, and parsing is never attempted.
                if (string.IsNullOrWhiteSpace(result.OutputText))
                {
                    var errorMessage = AiErrorMessageFormatter.Format(AiErrorKind.InvalidResponse);
                    LastStructuredParseStatus = "Structured parse: Failed";
                    AiGenerationStatusText = errorMessage;
                    GenerationStatusText = errorMessage;
                    StatusText = errorMessage;
                    _appStatusMessageService.ShowError("Worksheet could not be generated.", "worksheet-generation", sourceArea: "Worksheets");
                    return;
                }

                // The operation mode and start index are resolved once, so the structured and raw
                // fallback paths insert sections at the same sort order.
                var operationMode = ResolveEffectiveWorksheetAiOperationMode();
                var startIndex = ResolveAiInsertionSortOrder(operationMode);
                // From here on, exceptions that the crash firewall classifies as non-fatal are
                // handled by the filtered catch instead of the generic one.
                aiOutputCrashFirewallStage = "WorksheetGenerateStructuredOutput";
                var ingestionResult = _aiOutputIngestionService.Ingest<AiStructuredWorksheetOutput>(
                    result.OutputText,
                    request.TaskKind);
                // The ingestion is recorded first with rawFallbackCreated false; if the structured path
                // yields nothing, it is recorded again with rawFallbackCreated true, and that second
                // record carries the fallback outcome.
                result.DebugSnapshot.ApplyOutputIngestion(
                    ingestionResult,
                    rawFallbackCreated: false);
                var output = ingestionResult.Value;
                // The technical error is preferred over the user-facing message as the fallback
                // reason; the reason is replaced again if structured sections turn out to be
                // unusable.
                var fallbackReason = ingestionResult.TechnicalError ?? ingestionResult.SafeUserMessage;
                var structuredSuccess = ingestionResult.Success && output is not null;
                // Repaired means ingestion succeeded only after at least one repair action; this
                // picks the Repaired status over Success.
                var repaired = ingestionResult.Success && ingestionResult.RepairActions.Count > 0;
                if (structuredSuccess && output is not null)
                {
                    // Warnings and post-parse controls adjust the built sections before they are
                    // applied, so the editor receives the adjusted versions.
                    var sections = BuildStructuredWorksheetSections(output, startIndex);
                    AddMissingRequestedActivityWarnings(output, sections, request);
                    AddDuplicateMaterialUsageWarnings(output, sections);
                    ApplyPostParsedWorksheetControls(output, sections, request);
                    var countWarning = ApplyWorksheetSectionCountPostCheck(sections, request, output);
                    // The generated title fills the worksheet title only when the user has left it
                    // blank; an existing title is never overwritten.
                    if (string.IsNullOrWhiteSpace(Title) && !string.IsNullOrWhiteSpace(output.Title))
                    {
                        Title = output.Title.Trim();
                    }

                    var appliedCount = ApplyGeneratedSections(sections, operationMode);
                    var supportAppliedCount = 0;
                    // Solution and teacher-notes sections are added only for whole-worksheet
                    // modes. The teacher-notes position adds the count returned by the solution
                    // call to WorksheetSections.Count as read at that moment.
                    if (operationMode != WorksheetAiOperationMode.ImproveSelectedSection)
                    {
                        supportAppliedCount += ApplyStructuredSolutionSection(output, WorksheetSections.Count);
                        supportAppliedCount += ApplyStructuredTeacherNotesSection(output, WorksheetSections.Count + supportAppliedCount);
                    }
                    var totalAppliedCount = appliedCount + supportAppliedCount;
                    // When nothing at all was applied, the code falls through to the raw-text
                    // fallback below with a replacement reason.
                    if (totalAppliedCount > 0)
                    {
                        var traceabilityWarning = ValidateRequiredSourceUsage(request);
                        // The selection is set only if nothing is selected yet, and it goes to the
                        // first section at or after the insertion start.
                        SelectedWorksheetSection ??= WorksheetSections.FirstOrDefault(section => section.SortOrder >= startIndex);
                        LastStructuredParseStatus = repaired
                            ? "Structured parse: Repaired"
                            : "Structured parse: Success";
                        AiGenerationStatusText = $"Worksheet generated. Applied {totalAppliedCount} editable section(s).{FormatInlineWarning(countWarning)}{FormatInlineWarning(traceabilityWarning)}";
                        GenerationStatusText = AiGenerationStatusText;
                        StatusText = "Worksheet generated.";
                        // Either warning alone turns the toast into a warning; the inline status
                        // text carries the warning details.
                        if (!string.IsNullOrWhiteSpace(countWarning) || !string.IsNullOrWhiteSpace(traceabilityWarning))
                        {
                            _appStatusMessageService.ShowWarning("Worksheet generated with warnings.", "worksheet-generation", sourceArea: "Worksheets");
                        }
                        else
                        {
                            _appStatusMessageService.ShowSuccess($"Worksheet generated. Added {totalAppliedCount} sections.", "worksheet-generation", sourceArea: "Worksheets");
                        }

                        UpdateWorksheetPartialMaterialUsageDebugSnapshot();
                        return;
                    }

                    fallbackReason = "Structured JSON did not contain usable worksheet sections.";
                }

                // This point is reached when ingestion failed or returned no value, or when the
                // structured sections applied nothing. The ingestion is then recorded a second
                // time with the fallback flag set.
                LastStructuredParseStatus = FormatStructuredParseFallbackStatus(fallbackReason);
                result.DebugSnapshot.ApplyOutputIngestion(
                    ingestionResult,
                    rawFallbackCreated: true);
                var parsedSections = WorksheetAiOutputParser.ParseToSections(
                    result.OutputText,
                    WorksheetId,
                    startIndex);

                // If the raw parser also finds no sections, the status is set to Failed and
                // nothing is applied.
                if (parsedSections.Count == 0)
                {
                    var errorMessage = AiErrorMessageFormatter.Format(AiErrorKind.InvalidResponse);
                    LastStructuredParseStatus = "Structured parse: Failed";
                    AiGenerationStatusText = errorMessage;
                    GenerationStatusText = errorMessage;
                    StatusText = errorMessage;
                    return;
                }

                // Raw-parsed sections go through the same normalization and display refresh before
                // controls and count checks run on them.
                foreach (var parsedSection in parsedSections)
                {
                    NormalizeGeneratedLinkedMaterialSection(parsedSection);
                    RefreshSectionDisplayProperties(parsedSection);
                }

                ApplyFallbackPostParsedWorksheetControls(parsedSections, request);
                var fallbackCountWarning = ApplyWorksheetSectionCountPostCheck(parsedSections, request, output: null);
                // The applied count is not used here; the recovery message is shown whatever
                // number of sections was applied.
                ApplyGeneratedSections(parsedSections, operationMode);
                var fallbackTraceabilityWarning = ValidateRequiredSourceUsage(request);
                UpdateWorksheetPartialMaterialUsageDebugSnapshot();
                AiGenerationStatusText = $"Some generated sections were recovered from unstructured output. Review the worksheet before use.{FormatInlineWarning(fallbackCountWarning)}{FormatInlineWarning(fallbackTraceabilityWarning)}";
                GenerationStatusText = AiGenerationStatusText;
                StatusText = "Some generated sections were recovered from unstructured output. Review the worksheet before use.";
                _appStatusMessageService.ShowWarning("Worksheet generated with warnings.", "worksheet-generation", sourceArea: "Worksheets");
                return;
            }
            catch (TaskCanceledException exception)
            {
                MarkUiCancellationHandled(nameof(WorksheetStudioViewModel), result, lateResultIgnored: true, exception);
                MarkGenerationStopped();
                return;
            }
            catch (OperationCanceledException exception)
            {
                MarkUiCancellationHandled(nameof(WorksheetStudioViewModel), result, lateResultIgnored: true, exception);
                MarkGenerationStopped();
                return;
            }
            catch (Exception exception) when (
                !string.IsNullOrWhiteSpace(aiOutputCrashFirewallStage) &&
                AiOutputCrashFirewall.IsNonFatalAiOutputProcessingException(exception))
            {
                // A stop request takes priority over error reporting, so a processing failure
                // during cancellation is shown as a cancellation.
                if (IsCancellationRequested)
                {
                    MarkGenerationStopped();
                    return;
                }

                // Partial recovery is attempted only when the AI call returned non-blank text
                // before the failure.
                var recoveredPartialOutput =
                    !string.IsNullOrWhiteSpace(result?.OutputText);
                // When no result exists, the firewall mark goes onto the last stored debug
                // snapshot instead.
                AiOutputCrashFirewall.Mark(
                    result?.DebugSnapshot ?? LastAiDebugSnapshot,
                    exception,
                    aiOutputCrashFirewallStage,
                    recoveredPartialOutput);
                if (result is not null)
                {
                    ApplyAiDebugSnapshot(result);
                }

                LastStructuredParseStatus = AiStructuredParseStatus.Fallback(
                    "AI output could not be parsed as structured material. The app handled the error safely. Try again or inspect debug output.");
                if (recoveredPartialOutput)
                {
                    // Locals from the try block are out of scope here, so the mode, start index
                    // and request are rebuilt before the raw text is parsed again.
                    var operationMode = ResolveEffectiveWorksheetAiOperationMode();
                    var startIndex = ResolveAiInsertionSortOrder(operationMode);
                    var parsedSections = WorksheetAiOutputParser.ParseToSections(
                        result!.OutputText!,
                        WorksheetId,
                        startIndex);
                    foreach (var parsedSection in parsedSections)
                    {
                        NormalizeGeneratedLinkedMaterialSection(parsedSection);
                        RefreshSectionDisplayProperties(parsedSection);
                    }

                    var recoveryRequest = BuildWorksheetAiTaskRequest();
                    ApplyFallbackPostParsedWorksheetControls(parsedSections, recoveryRequest);
                    // The count warning is discarded here; the status text below reports the parse
                    // failure instead.
                    _ = ApplyWorksheetSectionCountPostCheck(
                        parsedSections,
                        recoveryRequest,
                        output: null);
                    ApplyGeneratedSections(parsedSections, operationMode);
                    UpdateWorksheetPartialMaterialUsageDebugSnapshot();
                }

                AiGenerationStatusText = "AI output could not be parsed as structured material. The app handled the error safely. Try again or inspect debug output.";
                GenerationStatusText = AiGenerationStatusText;
                StatusText = AiGenerationStatusText;
                _appStatusMessageService.ShowError("Worksheet could not be generated.", "worksheet-generation", sourceArea: "Worksheets");
                return;
            }
            catch (Exception)
            {
                var errorMessage = AiErrorMessageFormatter.Format(AiErrorKind.Unknown);
                AiGenerationStatusText = errorMessage;
                GenerationStatusText = errorMessage;
                StatusText = errorMessage;
                _appStatusMessageService.ShowError("Worksheet could not be generated.", "worksheet-generation", sourceArea: "Worksheets");
                return;
            }
            finally
            {
                // The flags are reset whatever happened, so the next invocation starts a new run
                // instead of being treated as a stop request.
                IsAiBusy = false;
                IsCancellationRequested = false;
                _generationCancellationTokenSource = null;
            }
        }
        finally
        {
            cancellationTokenSource?.Dispose();
        }
    }

    /// <summary>
    /// Returns true only when a lesson is linked and the repository returns at least one plan item
    /// for it; a blank LessonId returns false without a lookup.
    /// </summary>
    public bool LinkedLessonHasPlanRows()
    {
        return !string.IsNullOrWhiteSpace(LessonId)
            && _lessonPlanItemRepository.GetByLessonId(LessonId).Count > 0;
    }

    /// <summary>
    /// Creates a lesson plan from the current worksheet with the AI task service. It persists the
    /// worksheet first, then stores the generated plan rows and navigates to the lesson editor.
    /// When the structured output yields no rows, a single fallback row built from the raw output
    /// is stored instead.
    /// </summary>
    public async Task CreateLessonPlanFromWorksheetAsync(
        WorksheetToLessonPlanCreationMode creationMode,
        bool flyInUsed = false)
    {
        if (IsAiBusy)
        {
            RequestStopGeneration();
            return;
        }

        // The fly-in flag is stored before the cancel check, so it is recorded even when the user
        // cancels the choice.
        _worksheetCreateLessonPlanFlyInUsed = flyInUsed;

        if (creationMode == WorksheetToLessonPlanCreationMode.Cancelled)
        {
            StatusText = "Lesson plan creation canceled.";
            _appStatusMessageService.ShowInfo("Lesson plan creation canceled.", "worksheet-create-lesson-plan", sourceArea: "Worksheets");
            return;
        }

        if (WorksheetSections.Count == 0)
        {
            StatusText = "This worksheet has no sections yet.";
            return;
        }

        // Any parsed value at or below zero is rejected, so the AI call is never made without a
        // positive target duration.
        var targetLessonLengthMinutes = TryParsePositiveInt(LessonPlanTargetLengthMinutes);
        if (targetLessonLengthMinutes <= 0)
        {
            StatusText = "Enter a valid lesson plan target duration in minutes.";
            return;
        }

        // The worksheet is saved before the AI call; if saving fails, the method returns without
        // starting a run or changing the busy state.
        if (!TryPersistWorksheet(navigateAfterSave: false, out var persistedWorksheet) || persistedWorksheet is null)
        {
            return;
        }

        AiTaskResult? result = null;
        string aiOutputCrashFirewallStage = string.Empty;
        var cancellationTokenSource = new CancellationTokenSource();
        try
        {
            _generationCancellationTokenSource = cancellationTokenSource;
            IsCancellationRequested = false;
            try
            {
                IsAiBusy = true;
                AiGenerationStatusText = "Creating lesson plan...";
                _appStatusMessageService.ShowProgress("Creating lesson plan...", "worksheet-create-lesson-plan", sourceArea: "Worksheets");
                GenerationStatusText = AiGenerationStatusText;
                StatusText = AiGenerationStatusText;
                LastStructuredParseStatus = "Structured parse: Pending";

                // The planning package is built once and reused for the request and for persisting
                // the plan, so both see the same worksheet data.
                var worksheetPackage = BuildWorksheetToLessonPlanningPackage();
                var request = BuildWorksheetToLessonPlanAiTaskRequest(worksheetPackage);
                // Provider options come from the factory for this task kind, unlike worksheet
                // generation, which builds its own.
                var providerOptions = _aiProviderOptionsFactory.CreateForTask(AiTaskKind.WorksheetToLessonPlan);
                result = await _aiTaskService.RunAsync(request, providerOptions, cancellationTokenSource.Token).ConfigureAwait(true);
                ApplyAiDebugSnapshot(result);

                if (IsCancellationRequested || result.ErrorKind == AiErrorKind.Canceled)
                {
                    MarkUiCancellationHandled(nameof(WorksheetStudioViewModel), result, lateResultIgnored: true);
                    MarkLessonPlanCreationStopped();
                    return;
                }

                if (!result.Success)
                {
                    var errorMessage = MapAiErrorMessage(result);
                    LastStructuredParseStatus = "Structured parse: Not run";
                    AiGenerationStatusText = errorMessage;
                    GenerationStatusText = errorMessage;
                    StatusText = errorMessage;
                    _appStatusMessageService.ShowError("Lesson plan could not be created.", "worksheet-create-lesson-plan", sourceArea: "Worksheets");
                    return;
                }

                if (string.IsNullOrWhiteSpace(result.OutputText))
                {
                    var errorMessage = AiErrorMessageFormatter.Format(AiErrorKind.InvalidResponse);
                    LastStructuredParseStatus = "Structured parse: Failed";
                    AiGenerationStatusText = errorMessage;
                    GenerationStatusText = errorMessage;
                    StatusText = errorMessage;
                    _appStatusMessageService.ShowError("Lesson plan could not be created.", "worksheet-create-lesson-plan", sourceArea: "Worksheets");
                    return;
                }

                // Arms the filtered firewall catch for the lesson-plan ingestion and mapping steps
                // that follow.
                aiOutputCrashFirewallStage = "WorksheetToLessonStructuredOutput";
                var ingestionResult = _aiOutputIngestionService.Ingest<AiStructuredLessonPlanOutput>(
                    result.OutputText,
                    request.TaskKind);
                result.DebugSnapshot.ApplyOutputIngestion(
                    ingestionResult,
                    rawFallbackCreated: false);
                var output = ingestionResult.Value;
                var fallbackReason = ingestionResult.TechnicalError ?? ingestionResult.SafeUserMessage;
                var structuredSuccess = ingestionResult.Success && output is not null;
                var repaired = ingestionResult.Success && ingestionResult.RepairActions.Count > 0;
                if (structuredSuccess && output is not null)
                {
                    // Rows are mapped starting at sort order 0 for the lesson resolved from the
                    // creation mode, and are checked against the target duration parsed above.
                    var mappingResult = _lessonPlanAiOutputMapper.MapStructuredOutputWithDiagnostics(
                        output,
                        ResolveTargetLessonId(creationMode),
                        startSortOrder: 0,
                        expectedDurationMinutes: targetLessonLengthMinutes);
                    // The mapping and verbosity diagnostics are written to the snapshot first; the
                    // display-changed notification then lets the debug view pick them up.
                    result.DebugSnapshot.ApplyLessonPlanPhaseMappingDiagnostics(
                        mappingResult.Diagnostics);
                    var phaseVerbosityWarning =
                        result.DebugSnapshot.ApplyLessonPlanVerbosityDiagnostics(output);
                    RaiseAiDebugDisplayPropertiesChanged();
                    var planItems = mappingResult.Rows;

                    // Zero mapped rows does not stop the run; it falls through to the single-row
                    // raw fallback with a replacement reason.
                    if (planItems.Count > 0)
                    {
                        var soldeRendsWarnings = ValidateGeneratedSoldeRends(request, planItems);
                        AddLessonPlanWarning(output, phaseVerbosityWarning);
                        LastStructuredParseStatus = repaired
                            ? "Structured parse: Repaired"
                            : "Structured parse: Success";
                        var lesson = PersistGeneratedLessonPlan(
                            creationMode,
                            persistedWorksheet,
                            output,
                            planItems,
                            worksheetPackage);
                        // The summary is built inside out: the SoldeRends warnings are appended
                        // first, then the verbosity warning, then the mapping diagnostics.
                        AiGenerationStatusText = AppendLessonPlanMappingWarningSummary(
                            AppendLessonPlanVerbosityWarningSummary(
                                AppendSoldeRendsWarningSummary(
                                    "Lesson plan created.",
                                    soldeRendsWarnings),
                                phaseVerbosityWarning),
                            mappingResult.Diagnostics);
                        GenerationStatusText = AiGenerationStatusText;
                        StatusText = AiGenerationStatusText;
                        _appStatusMessageService.ShowSuccess(
                            "Lesson plan created.",
                            "worksheet-create-lesson-plan",
                            sourceArea: "Worksheets");
                        _navigationService.NavigateToEditLesson(lesson.Id);
                        return;
                    }

                    fallbackReason = "Structured JSON did not contain usable lesson phases.";
                }

                LastStructuredParseStatus = FormatStructuredParseFallbackStatus(fallbackReason);
                result.DebugSnapshot.ApplyOutputIngestion(
                    ingestionResult,
                    rawFallbackCreated: true);
                // The fallback is an array of exactly one row holding the raw output at sort order
                // 0, so the user can inspect it in the lesson editor.
                var fallbackRows = new[]
                {
                    _lessonPlanAiOutputMapper.MapFallbackOutput(
                        result.OutputText,
                        ResolveTargetLessonId(creationMode),
                        0)
                };
                var fallbackSoldeRendsWarnings = ValidateGeneratedSoldeRends(
                    request,
                    fallbackRows);
                // The structured output may be null on this path; PersistGeneratedLessonPlan
                // receives it as is, together with the single raw row.
                var fallbackLesson = PersistGeneratedLessonPlan(
                    creationMode,
                    persistedWorksheet,
                    output,
                    planItems: fallbackRows,
                    worksheetPackage);
                AiGenerationStatusText = AppendSoldeRendsWarningSummary(
                    "AI output could not be parsed as structured lesson JSON. Raw output fallback was added for inspection.",
                    fallbackSoldeRendsWarnings);
                GenerationStatusText = AiGenerationStatusText;
                StatusText = AiGenerationStatusText;
                _navigationService.NavigateToEditLesson(fallbackLesson.Id);
                return;
            }
            catch (TaskCanceledException exception)
            {
                MarkUiCancellationHandled(nameof(WorksheetStudioViewModel), result, lateResultIgnored: true, exception);
                MarkLessonPlanCreationStopped();
                return;
            }
            catch (OperationCanceledException exception)
            {
                MarkUiCancellationHandled(nameof(WorksheetStudioViewModel), result, lateResultIgnored: true, exception);
                MarkLessonPlanCreationStopped();
                return;
            }
            catch (Exception exception) when (
                !string.IsNullOrWhiteSpace(aiOutputCrashFirewallStage) &&
                AiOutputCrashFirewall.IsNonFatalAiOutputProcessingException(exception))
            {
                if (IsCancellationRequested)
                {
                    MarkLessonPlanCreationStopped();
                    return;
                }

                AiOutputCrashFirewall.Mark(
                    result?.DebugSnapshot ?? LastAiDebugSnapshot,
                    exception,
                    aiOutputCrashFirewallStage,
                    false);
                LastStructuredParseStatus = AiStructuredParseStatus.Fallback(
                    "AI output could not be parsed as structured material. The app handled the error safely. Try again or inspect debug output.");
                AiGenerationStatusText = "AI output could not be parsed as structured material. The app handled the error safely. Try again or inspect debug output.";
                GenerationStatusText = AiGenerationStatusText;
                StatusText = AiGenerationStatusText;
                return;
            }
            catch (Exception)
            {
                var errorMessage = AiErrorMessageFormatter.Format(AiErrorKind.Unknown);
                AiGenerationStatusText = errorMessage;
                GenerationStatusText = errorMessage;
                StatusText = errorMessage;
                return;
            }
            finally
            {
                // Clearing the field before the outer finally disposes the source keeps later stop
                // requests from reaching a disposed source.
                IsAiBusy = false;
                IsCancellationRequested = false;
                _generationCancellationTokenSource = null;
            }
        }
        finally
        {
            cancellationTokenSource?.Dispose();
        }
    }

    /// <summary>
    /// Requests cancellation of the active AI run. It does nothing when no run is busy or a stop
    /// was already requested, so repeated clicks cancel only once.
    /// </summary>
    public void RequestStopGeneration()
    {
        if (!IsAiBusy || IsCancellationRequested)
        {
            return;
        }

        IsCancellationRequested = true;
        AiGenerationStatusText = "Stopping generation...";
        _appStatusMessageService.ShowProgress("Stopping generation...", "worksheet-generation", sourceArea: "Worksheets");
        GenerationStatusText = AiGenerationStatusText;
        StatusText = AiGenerationStatusText;
        // The field is read once into a local. The token is marked as a user stop before Cancel
        // runs, so the cancellation can be attributed to the user.
        if (_generationCancellationTokenSource is { } activeGenerationCancellationTokenSource)
        {
            NorraVio.WinUI.Services.Ai.Runtime.RuntimeCancellationEvidence
                .MarkUserStop(activeGenerationCancellationTokenSource.Token);
        }

        _generationCancellationTokenSource?.Cancel();
    }

    /// <summary>
    /// Sets the shared status properties to the canceled state and clears the parse status to Not
    /// run.
    /// </summary>
    private void MarkGenerationStopped()
    {
        LastStructuredParseStatus = "Structured parse: Not run";
        AiGenerationStatusText = "Generation was canceled.";
        _appStatusMessageService.ShowCanceled("Generation canceled.", "worksheet-generation", sourceArea: "Worksheets");
        GenerationStatusText = AiGenerationStatusText;
        StatusText = AiGenerationStatusText;
    }

    /// <summary>
    /// Sets the same texts and message key as MarkGenerationStopped, including the
    /// worksheet-generation key, for the lesson-plan workflow.
    /// </summary>
    private void MarkLessonPlanCreationStopped()
    {
        LastStructuredParseStatus = "Structured parse: Not run";
        AiGenerationStatusText = "Generation was canceled.";
        _appStatusMessageService.ShowCanceled("Generation canceled.", "worksheet-generation", sourceArea: "Worksheets");
        GenerationStatusText = AiGenerationStatusText;
        StatusText = AiGenerationStatusText;
    }

    /// <summary>
    /// Flags the debug snapshot as canceled and appends the cancellation details to its provider
    /// detail string. It uses the result's snapshot if there is one, otherwise the last stored
    /// snapshot, and does nothing when neither exists.
    /// </summary>
    private void MarkUiCancellationHandled(
        string handledAt,
        AiTaskResult? result,
        bool lateResultIgnored,
        Exception? exception = null)
    {
        var snapshot = result?.DebugSnapshot ?? LastAiDebugSnapshot;
        if (snapshot is null)
        {
            return;
        }

        var exceptionDetail = exception is null
            ? string.Empty
            : $"; UiCancellationExceptionType={exception.GetType().Name}";
        // Appends to any existing text. An empty detail string with a TaskCanceledException gives
        // "; UiCancellationHandled=true; UiCancellationHandledAt=WorksheetStudioViewModel;
        // LateAiResultIgnoredAfterCancel=True; UiCancellationExceptionType=TaskCanceledException",
        // because a bool interpolates as True.
        snapshot.ProviderDebugDetails =
            $"{snapshot.ProviderDebugDetails}; UiCancellationHandled=true; UiCancellationHandledAt={handledAt}; LateAiResultIgnoredAfterCancel={lateResultIgnored}{exceptionDetail}";
        snapshot.IsCanceled = true;
        snapshot.AiRequestCanceled = true;
        // The snapshot is stored back so later readers see the canceled flags even when it came
        // from the result.
        LastAiDebugSnapshot = snapshot;
    }

    /// <summary>
    /// Builds the preview page parameter from the current editor state. A blank worksheet id
    /// becomes null for both id fields. Sections are ordered by SortOrder and, like the source
    /// references, are passed through their clone helpers.
    /// </summary>
    public WorksheetPreviewNavigationParameter CreatePreviewNavigationParameter()
    {
        return new WorksheetPreviewNavigationParameter
        {
            WorksheetId = string.IsNullOrWhiteSpace(WorksheetId) ? null : WorksheetId,
            ReturnWorksheetId = string.IsNullOrWhiteSpace(WorksheetId) ? null : WorksheetId,
            Title = Title,
            WorksheetType = WorksheetType,
            LearningObjectives = LearningObjectives,
            EvaluationObjectives = EvaluationObjectives,
            Sections = WorksheetSections
                .OrderBy(section => section.SortOrder)
                .Select(CloneSection)
                .ToList(),
            IncludeSources = IncludeSources,
            SourceReferences = SourceReferences
                .Select(CloneSourceReference)
                .ToList()
        };
    }


    /// <summary>
    /// Collapsed while AI is busy, when any solution section already has content, or when no
    /// content section lacks a solution. Visible only when some non-solution, non-teacher-notes
    /// section with content or a linked material has no available solution. Each evaluation may
    /// look up materials in the repository.
    /// </summary>
    public Microsoft.UI.Xaml.Visibility CreateSolutionVisibility => IsAiBusy
        || WorksheetSections.Any(section => IsSolutionSection(section) && !string.IsNullOrWhiteSpace(section.Content))
        || !WorksheetSections.Any(section =>
        {
            // Solution and teacher-notes sections never count as sections that need a solution.
            if (IsSolutionSection(section) || IsTeacherNotesSection(section))
            {
                return false;
            }

            // A section with neither content nor a linked material is skipped, so empty
            // placeholders do not make the control visible.
            if (string.IsNullOrWhiteSpace(section.Content) && string.IsNullOrWhiteSpace(section.MaterialId))
            {
                return false;
            }

            // The material is looked up only when the section has an id, and HasSolutionAvailable
            // receives null otherwise.
            var linkedMaterial = string.IsNullOrWhiteSpace(section.MaterialId)
                ? null
                : _materialRepository.GetById(section.MaterialId);
            return !HasSolutionAvailable(section, linkedMaterial);
        })
            ? Microsoft.UI.Xaml.Visibility.Collapsed
            : Microsoft.UI.Xaml.Visibility.Visible;
}
