/*
 * Drives the lesson studio's AI lesson-plan generation, its document exports and its editing of
 * plan rows and material links. GenerateLessonPlanWithEldeNorAsync sends one request to the AI
 * task service and ingests the structured output. It maps the output into plan rows, which are
 * either appended or swapped in as a revision, and it falls back to a single raw-text row when
 * parsing fails. It shares IsAiBusy, IsCancellationRequested and
 * _generationCancellationTokenSource with RequestStopGeneration, so one command both starts and
 * stops a run. The PDF, DOCX, clipboard and preview actions all start from the package that
 * BuildLessonPlanDocumentPackage assembles from the current rows and lesson fields.
 */
using NorraVio.Repositories;
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Models.Ai;
using NorraVio.WinUI.Models.Ai.Structured;
using NorraVio.WinUI.Services;
using NorraVio.WinUI.Services.Ai;
using NorraVio.WinUI.Services.DocumentOutput;
using NorraVio.WinUI.Services.Ai.Runtime;
using LessonPlanModelItem = NorraVio.Models.LessonPlanItem;
using LessonPlanItemMaterialAttachment = NorraVio.Models.LessonPlanItemMaterialAttachment;

namespace NorraVio.WinUI.ViewModels;

public sealed partial class LessonStudioViewModel : ViewModelBase
{
    /// <summary>
    /// Works as a toggle: a call made while a run is in progress only asks that run to stop.
    /// Otherwise it runs one generation, and the finally block always clears the busy and
    /// cancellation state, however the run ends.
    /// </summary>
    public async Task GenerateLessonPlanWithEldeNorAsync()
    {
        if (IsAiBusy)
        {
            RequestStopGeneration();
            return;
        }

        AiTaskResult? result = null;
        // Stays empty until the AI has returned non-blank text. Because of that, the
        // crash-firewall catch below only handles exceptions raised while that text is being
        // ingested or mapped, and earlier failures reach the generic catch.
        string aiOutputCrashFirewallStage = string.Empty;
        using var cancellationTokenSource = new CancellationTokenSource();

        try
        {
            // Publishing the source in the field lets RequestStopGeneration cancel this run. The
            // finally block clears the field before the using declaration disposes the source.
            _generationCancellationTokenSource = cancellationTokenSource;
            IsCancellationRequested = false;
            IsAiBusy = true;
            AiGenerationStatusText = "Preparing eldeNor for lesson-plan generation...";
            _appStatusMessageService.ShowProgress("Preparing eldeNor...", "lesson-generation", "Lessons");
            StatusText = AiGenerationStatusText;
            LastStructuredParseStatus = "Structured parse: Pending";

            // A review-guided revision replaces the copied rows, so numbering starts at 0. An
            // ordinary run appends, so with 3 existing rows the new rows start at index 3.
            var startIndex = IsReviewGuidedRevision ? 0 : LessonPlanItems.Count;
            var request = BuildLessonPlanAiTaskRequest();
            var options = BuildAiProviderOptions();
            result = await _aiTaskService.RunAsync(request, options, cancellationTokenSource.Token);
            ApplyGenerationContextOwnership(request);
            ApplyAiDebugSnapshot(result);

            // Cancellation is checked before success. A user stop therefore wins even when the
            // provider still returned a result, and that late result is discarded without touching
            // the plan.
            if (IsCancellationRequested || result.ErrorKind == AiErrorKind.Canceled)
            {
                MarkUiCancellationHandled(nameof(LessonStudioViewModel), result);
                MarkGenerationStopped();
                return;
            }

            // A provider failure leaves the plan untouched and shows the mapped error message; no
            // fallback row is created.
            if (!result.Success)
            {
                var message = MapAiErrorMessage(result);
                LastStructuredParseStatus = "Structured parse: Not run";
                AiGenerationStatusText = message;
                StatusText = message;
                _appStatusMessageService.ShowError("Lesson plan could not be generated.", "lesson-generation", sourceArea: "Lessons");
                return;
            }

            // Successful but blank output counts as an invalid response, and the parse status is
            // reported as failed rather than not run.
            if (string.IsNullOrWhiteSpace(result.OutputText))
            {
                var message = AiErrorMessageFormatter.Format(AiErrorKind.InvalidResponse);
                LastStructuredParseStatus = "Structured parse: Failed";
                AiGenerationStatusText = message;
                StatusText = message;
                _appStatusMessageService.ShowError("Lesson plan could not be generated.", "lesson-generation", sourceArea: "Lessons");
                return;
            }
            // Setting the stage here switches on the crash-firewall exception filter for
            // everything that follows.
            aiOutputCrashFirewallStage = "LessonGenerateStructuredOutput";
            var ingestionResult = _aiOutputIngestionService.Ingest<AiStructuredLessonPlanOutput>(result.OutputText, request.TaskKind);
            result.DebugSnapshot.ApplyOutputIngestion(ingestionResult);
            var output = ingestionResult.Value;
            // The technical error is preferred over the user-facing message. The value feeds the
            // fallback parse status when ingestion or mapping yields nothing usable.
            var validationError = ingestionResult.TechnicalError ?? ingestionResult.SafeUserMessage;
            // Repair only counts when ingestion succeeded after at least one repair action. It
            // turns the final status into "Repaired" instead of "Success".
            var structuredOutputRepairUsed = ingestionResult.Success && ingestionResult.RepairActions.Count > 0;

            // Failed ingestion or a null value skips mapping and drops to the raw-output fallback
            // below.
            if (ingestionResult.Success && output is not null)
            {
                // The mapper numbers rows from startIndex and also receives the lesson length, or
                // no value when LengthMinutes is not a positive integer.
                var mappingResult = _lessonPlanAiOutputMapper.MapStructuredOutputWithDiagnostics(
                    output,
                    LessonId,
                    startIndex,
                    TryParsePositiveInt(LengthMinutes));
                result.DebugSnapshot.ApplyLessonPlanPhaseMappingDiagnostics(mappingResult.Diagnostics);
                var verbosityWarning = result.DebugSnapshot.ApplyLessonPlanVerbosityDiagnostics(output);
                RaiseAiDebugDisplayPropertiesChanged();
                var generatedLessonPlanItems = mappingResult.Rows;

                // The AI title is only used to fill a blank lesson title and never overwrites one
                // the user typed.
                if (string.IsNullOrWhiteSpace(Title) && !string.IsNullOrWhiteSpace(output.Title))
                {
                    Title = output.Title.Trim();
                }

                if (generatedLessonPlanItems.Count > 0)
                {
                    // In revision mode the copied rows are replaced from the generated rows. In
                    // append mode the else branch is the foreach below, which adds each generated
                    // row after the existing ones in order.
                    if (IsReviewGuidedRevision)
                    {
                        LessonRevisionPlan.ReplaceCopy(LessonPlanItems, generatedLessonPlanItems);
                    }
                    else
                    foreach (var item in generatedLessonPlanItems)
                    {
                        LessonPlanItems.Add(item);
                    }

                    // Materials are linked only for the newly generated rows, never for rows the
                    // user already had.
                    AutoAttachMaterialsFromLessonPlanRows(generatedLessonPlanItems);

                    var soldeRendWarnings = ValidateGeneratedSoldeRends(request, generatedLessonPlanItems);
                    SelectedLessonPlanItem = generatedLessonPlanItems.FirstOrDefault();
                    LastStructuredParseStatus = structuredOutputRepairUsed ? "Structured parse: Repaired" : "Structured parse: Success";
                    // Picks the trailing sentence. Revision gets the revision note; an append onto
                    // existing rows (startIndex > 0) gets the kept-phases note; a plan that was
                    // empty gets nothing. For example, appending 4 rows to 2 existing ones gives
                    // "Added 4 editable phases. Existing lesson phases were kept and generated
                    // phases were added."
                    var mergeSummary = IsReviewGuidedRevision
                        ? " Copied phases were revised. Inspect the plan before saving."
                        : startIndex > 0
                        ? " Existing lesson phases were kept and generated phases were added."
                        : string.Empty;
                    // The warning summaries are applied inside out: the solde-rend warnings come
                    // first, then verbosity, then mapping diagnostics. The detailed status and the
                    // short StatusText therefore list the same warnings after different lead
                    // sentences.
                    AiGenerationStatusText = AppendLessonPlanMappingWarningSummary(
                        AppendLessonPlanVerbosityWarningSummary(
                            AppendSoldeRendsWarningSummary(
                                $"Lesson plan generated. {(IsReviewGuidedRevision ? "Revised" : "Added")} {generatedLessonPlanItems.Count} editable phases.{mergeSummary}",
                                soldeRendWarnings),
                            verbosityWarning),
                        mappingResult.Diagnostics);
                    StatusText = AppendLessonPlanMappingWarningSummary(
                        AppendLessonPlanVerbosityWarningSummary(
                            AppendSoldeRendsWarningSummary("Lesson plan generated.", soldeRendWarnings),
                            verbosityWarning),
                        mappingResult.Diagnostics);
                    // Any one of the four warning sources downgrades the notification from success
                    // to warning.
                    if (soldeRendWarnings.Count > 0 || !string.IsNullOrWhiteSpace(verbosityWarning) || mappingResult.Diagnostics.IncompleteWarning || !string.IsNullOrWhiteSpace(mappingResult.Diagnostics.PhaseMappingWarning))
                    {
                        _appStatusMessageService.ShowWarning("Lesson plan generated with warnings.", "lesson-generation", sourceArea: "Lessons");
                    }
                    else
                    {
                        _appStatusMessageService.ShowSuccess($"Lesson plan generated. Added {generatedLessonPlanItems.Count} phases.", "lesson-generation", sourceArea: "Lessons");
                    }
                    return;
                }

                // Rows that mapped to nothing are treated like a parse failure, so control falls
                // through to the fallback path with this message.
                validationError = "The generated result did not contain usable lesson phases.";
            }

            LastStructuredParseStatus = FormatStructuredParseFallbackStatus(validationError);
            // A failed revision adds no raw fallback row, so the copied phases stay exactly as
            // they were.
            if (IsReviewGuidedRevision)
            {
                AiGenerationStatusText = StatusText = "The AI revision was incomplete. Copied phases were preserved; please try again.";
                return;
            }
            // The ingestion result is recorded a second time so the debug snapshot notes that a
            // raw fallback row was created.
            result.DebugSnapshot.ApplyOutputIngestion(ingestionResult, rawFallbackCreated: true);
            // The whole raw output becomes one row at startIndex. It receives the same material
            // auto-attach and solde-rend check as structured rows so the user can inspect it.
            var fallback = _lessonPlanAiOutputMapper.MapFallbackOutput(result.OutputText, LessonId, startIndex);
            LessonPlanItems.Add(fallback);
            AutoAttachMaterialsFromLessonPlanRows(new[] { fallback });
            var fallbackSoldeRendWarnings = ValidateGeneratedSoldeRends(request, new[] { fallback });
            SelectedLessonPlanItem = fallback;
            AiGenerationStatusText = AppendSoldeRendsWarningSummary(
                "AI output could not be parsed as structured lesson JSON. Raw output fallback was added for inspection.",
                fallbackSoldeRendWarnings);
            StatusText = AiGenerationStatusText;
            _appStatusMessageService.ShowWarning("Lesson plan generated with warnings.", "lesson-generation", sourceArea: "Lessons");
        }
        catch (OperationCanceledException ex)
        {
            MarkUiCancellationHandled(nameof(LessonStudioViewModel), result, exception: ex);
            MarkGenerationStopped();
        }
        catch (Exception ex) when (!string.IsNullOrWhiteSpace(aiOutputCrashFirewallStage)
            && AiOutputCrashFirewall.IsNonFatalAiOutputProcessingException(ex))
        {
            // A stop requested while the output was being processed takes priority over reporting
            // the processing error.
            if (IsCancellationRequested)
            {
                MarkGenerationStopped();
                return;
            }

            // The firewall mark goes on the result's snapshot when there is one, otherwise on the
            // last stored snapshot. Re-applying the snapshot then refreshes the debug view.
            var hasUsableOutput = !string.IsNullOrWhiteSpace(result?.OutputText);
            AiOutputCrashFirewall.Mark(result?.DebugSnapshot ?? LastAiDebugSnapshot, ex, aiOutputCrashFirewallStage, hasUsableOutput);
            if (result is not null)
            {
                ApplyAiDebugSnapshot(result);
            }

            LastStructuredParseStatus = AiStructuredParseStatus.Fallback("AI output could not be parsed as structured material. The app handled the error safely. Try again or inspect debug output.");
            // hasUsableOutput implies result is not null, which makes the null-forgiving access
            // safe here. The fallback row goes after all current rows, and revision mode again
            // adds none.
            if (hasUsableOutput && !IsReviewGuidedRevision)
            {
                var fallback = _lessonPlanAiOutputMapper.MapFallbackOutput(result!.OutputText, LessonId, LessonPlanItems.Count);
                LessonPlanItems.Add(fallback);
                AutoAttachMaterialsFromLessonPlanRows(new[] { fallback });
                SelectedLessonPlanItem = fallback;
            }
            AiGenerationStatusText = "AI output could not be parsed as structured material. The app handled the error safely. Try again or inspect debug output.";
            StatusText = AiGenerationStatusText;
            _appStatusMessageService.ShowError("Lesson plan could not be generated.", "lesson-generation", sourceArea: "Lessons");
        }
        catch (Exception)
        {
            var message = AiErrorMessageFormatter.Format(AiErrorKind.Unknown);
            AiGenerationStatusText = message;
            StatusText = message;
            _appStatusMessageService.ShowError("Lesson plan could not be generated.", "lesson-generation", sourceArea: "Lessons");
        }
        finally
        {
            // Runs on every exit, including the early returns, so the toggle command is always
            // re-enabled.
            IsAiBusy = false;
            IsCancellationRequested = false;
            _generationCancellationTokenSource = null;
        }
    }

    /// <summary>
    /// Ignored when nothing is running or a stop is already pending, so repeated clicks cancel once
    /// and post the progress message once.
    /// </summary>
    public void RequestStopGeneration()
    {
        if (!IsAiBusy || IsCancellationRequested)
        {
            return;
        }

        IsCancellationRequested = true;
        AiGenerationStatusText = "Stopping generation...";
        _appStatusMessageService.ShowProgress("Stopping generation...", "lesson-generation", "Lessons");
        StatusText = AiGenerationStatusText;
        var cancellationTokenSource = _generationCancellationTokenSource;
        if (cancellationTokenSource is not null)
        {
            // The token is marked as a user stop before Cancel runs, so whatever observes the
            // cancellation can tell it apart from other cancellations.
            RuntimeCancellationEvidence.MarkUserStop(cancellationTokenSource.Token);
        }
        _generationCancellationTokenSource?.Cancel();
    }

    /// <summary>
    /// Shared by both cancellation paths of the generator, so a returned Canceled result and a
    /// thrown cancellation look the same to the user.
    /// </summary>
    private void MarkGenerationStopped()
    {
        LastStructuredParseStatus = "Structured parse: Not run";
        AiGenerationStatusText = "Generation was canceled.";
        _appStatusMessageService.ShowCanceled("Generation canceled.", "lesson-generation", "Lessons");
        StatusText = AiGenerationStatusText;
    }
    /// <summary>
    /// Records in the debug snapshot that the UI handled the cancellation. It uses the result's
    /// snapshot, or the last stored one when no result arrived, and does nothing when neither
    /// exists.
    /// </summary>
    private void MarkUiCancellationHandled(string handledAt, AiTaskResult? result, bool lateResultIgnored = true, Exception? exception = null)
    {
        var snapshot = result?.DebugSnapshot ?? LastAiDebugSnapshot;
        if (snapshot is null)
        {
            return;
        }

        // For example, a TaskCanceledException adds ";
        // UiCancellationExceptionType=TaskCanceledException" to the appended key=value fragments.
        var exceptionFragment = exception is null ? string.Empty : $"; UiCancellationExceptionType={exception.GetType().Name}";
        snapshot.ProviderDebugDetails = $"{snapshot.ProviderDebugDetails}; UiCancellationHandled=true; UiCancellationHandledAt={handledAt}; LateAiResultIgnoredAfterCancel={lateResultIgnored}{exceptionFragment}";
        // Flagging the snapshot as canceled also keeps AI provenance off exported documents,
        // because BuildLessonPlanDocumentPackage skips canceled snapshots.
        snapshot.IsCanceled = true;
        snapshot.AiRequestCanceled = true;
        LastAiDebugSnapshot = snapshot;
    }

    public void ClonePlaceholder()
    {
        StatusText = "Clone lesson will be added later.";
    }

    /// <summary>
    /// Export is allowed when the package has only header metadata, which is looser than the DOCX
    /// check. An empty picker path means the user dismissed the dialog, so only a status is set and
    /// no notification is shown.
    /// </summary>
    public async Task ExportLessonPlanPdfAsync()
    {
        try
        {
            var package = BuildLessonPlanDocumentPackage();
            if (!HasLessonPlanPreviewContent(package))
            {
                StatusText = "There is no lesson plan content to export yet.";
                return;
            }

            var path = await _documentSavePickerService.PickPdfSavePathAsync(_documentExportFileNameHelper.CreatePdfFileName(package.Title, "LessonPlan"));
            if (string.IsNullOrWhiteSpace(path))
            {
                StatusText = "PDF export canceled.";
                return;
            }

            var result = await _pdfExportService.ExportAsync(package, path, cancellationToken: CancellationToken.None);
            // A failed export shows the service's own error when there is one, and a generic
            // sentence otherwise.
            StatusText = result.Success
                ? "Lesson plan PDF exported."
                : FirstNonEmpty(result.ErrorMessage, "Could not export lesson plan PDF.");
            if (result.Success)
            {
                _appStatusMessageService.ShowSuccess("Lesson plan PDF exported.", sourceArea: "Lessons");
            }
            else
            {
                _appStatusMessageService.ShowError("PDF could not be exported.", sourceArea: "Lessons");
            }
        }
        catch (OperationCanceledException)
        {
            StatusText = "PDF export canceled.";
        }
        catch (Exception)
        {
            StatusText = "Could not export lesson plan PDF.";
            _appStatusMessageService.ShowError("PDF could not be exported.", sourceArea: "Lessons");
        }
    }

    /// <summary>
    /// Runs synchronously and returns a completed task so it can be awaited like the other output
    /// commands. The package provenance is handed to the clipboard service together with the text.
    /// </summary>
    public Task CopyLessonPlanToClipboardAsync()
    {
        try
        {
            var package = BuildLessonPlanDocumentPackage();
            var text = _documentOutputTextFormatter.FormatPlainText(package);
            StatusText = _clipboardExportService.CopyText(text, package.Provenance, out _)
                ? "Lesson plan copied to clipboard."
                : "Could not copy lesson plan to clipboard.";
        }
        catch (Exception)
        {
            StatusText = "Could not copy lesson plan to clipboard.";
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Requires at least one section, so a package holding only header metadata is not exported as
    /// DOCX even though PDF export and preview would accept it.
    /// </summary>
    public async Task ExportLessonPlanDocxAsync()
    {
        try
        {
            var package = BuildLessonPlanDocumentPackage();
            if (package.Sections.Count == 0)
            {
                StatusText = "There is no content to export yet.";
                return;
            }

            var fileName = _documentExportFileNameHelper.CreateDocxFileName(package.Title, "LessonPlan");
            var path = await _documentSavePickerService.PickDocxSavePathAsync(fileName);
            if (string.IsNullOrWhiteSpace(path))
            {
                StatusText = "DOCX export canceled.";
                _appStatusMessageService.ShowInfo("DOCX export canceled.", sourceArea: "Lessons");
                return;
            }

            var result = await _docxExportService.ExportAsync(package, path, CancellationToken.None);
            StatusText = result.Success
                ? "Lesson plan DOCX exported."
                : FirstNonEmpty(result.ErrorMessage, "Could not export lesson plan DOCX.");
            if (result.Success)
            {
                _appStatusMessageService.ShowSuccess("Lesson plan DOCX exported.", sourceArea: "Lessons");
            }
            else
            {
                _appStatusMessageService.ShowError("DOCX could not be exported.", sourceArea: "Lessons");
            }
        }
        catch (Exception)
        {
            StatusText = "Could not export lesson plan DOCX.";
            _appStatusMessageService.ShowError("DOCX could not be exported.", sourceArea: "Lessons");
        }
    }

    /// <summary>
    /// Passes a one-item array because the preview service takes a set of packages.
    /// </summary>
    public async Task PreviewLessonPlanAsync()
    {
        try
        {
            var package = BuildLessonPlanDocumentPackage();
            if (!HasLessonPlanPreviewContent(package))
            {
                StatusText = "There is no lesson plan content to preview yet.";
                return;
            }

            await _documentOutputPreviewService.ShowPreviewAsync(new[] { package }, "Lesson Plan Preview");
            StatusText = "Lesson plan preview opened.";
            _appStatusMessageService.ShowInfo("Lesson plan preview opened.", sourceArea: "Lessons");
        }
        catch (Exception)
        {
            StatusText = "Could not open lesson plan preview.";
        }
    }

    /// <summary>
    /// Builds from a copy of the current rows and the lesson fields, with a fallback for untitled
    /// lessons. Both the exports and the clipboard copy use it.
    /// </summary>
    private NorraVio.Models.DocumentOutput.DocumentOutputPackage BuildLessonPlanDocumentPackage()
    {
        var lessonSnapshot = BuildLessonSnapshotForClipboard(useUntitledFallback: true);
        var package = _documentOutputBuilder.BuildLessonPlanPackage(lessonSnapshot, LessonPlanItems.ToList(), "Documentation");
        ApplyLessonDocumentMetadata(package);
        var debugSnapshot = LastAiDebugSnapshot;
        // Provenance is only added when the last AI run was not canceled and recorded a model
        // name. A lesson id that is not a GUID leaves the plan id null, and the creation time is
        // converted to UTC.
        if (debugSnapshot is not null && !debugSnapshot.IsCanceled && !string.IsNullOrWhiteSpace(debugSnapshot.ModelName))
        {
            package.Provenance = new NorraVio.WinUI.Services.Provenance.AiContentProvenanceService().CreateProvenance(
                NorraVio.Models.AiContentOrigin.AiGenerated,
                package.Kind,
                debugSnapshot.ModelName,
                debugSnapshot.TaskKind.ToString(),
                Guid.TryParse(lessonSnapshot.Id, out var lessonPlanId) ? lessonPlanId : null,
                new DateTimeOffset(package.CreatedAt.ToUniversalTime()));
        }

        return package;
    }

    /// <summary>
    /// Classroom and sequence names are only written when a classroom or sequence is actually
    /// selected, so leftover names are not exported.
    /// </summary>
    private void ApplyLessonDocumentMetadata(NorraVio.Models.DocumentOutput.DocumentOutputPackage package)
    {
        package.Subject = EmptyToNull(Subject);
        package.GradeLevel = EmptyToNull(GradeLevel);
        package.ClassroomName = HasClassroom ? EmptyToNull(ClassroomName) : null;
        package.SequenceName = HasSelectedSequence ? EmptyToNull(SequenceName) : null;
        package.LessonName = EmptyToNull(Title);
    }

    /// <summary>
    /// A package counts as having content if it has any section or any non-blank header field. The
    /// PDF export and the preview use this test.
    /// </summary>
    private static bool HasLessonPlanPreviewContent(NorraVio.Models.DocumentOutput.DocumentOutputPackage package)
    {
        return package.Sections.Count > 0
            || !string.IsNullOrWhiteSpace(package.Subject)
            || !string.IsNullOrWhiteSpace(package.GradeLevel)
            || !string.IsNullOrWhiteSpace(package.ClassroomName)
            || !string.IsNullOrWhiteSpace(package.SequenceName)
            || !string.IsNullOrWhiteSpace(package.LessonName)
            || !string.IsNullOrWhiteSpace(package.SchoolYear)
            || !string.IsNullOrWhiteSpace(package.LearningObjective);
    }

    /// <summary>
    /// Only the fields that the sequence fills are copied. For example, a sequence with objectives
    /// but no success criteria overwrites LearningObjectives and leaves the lesson's
    /// SuccessCriteria as it was.
    /// </summary>
    public void UseSelectedSequenceObjectives()
    {
        if (SelectedSequenceOption is null
            || SelectedSequenceOption.IsNoSequence
            || (string.IsNullOrWhiteSpace(SelectedSequenceOption.LearningObjectives)
                && string.IsNullOrWhiteSpace(SelectedSequenceOption.SuccessCriteria)))
        {
            StatusText = "The selected sequence has no objectives to use yet.";
            return;
        }

        if (!string.IsNullOrWhiteSpace(SelectedSequenceOption.LearningObjectives))
        {
            LearningObjectives = SelectedSequenceOption.LearningObjectives;
        }

        if (!string.IsNullOrWhiteSpace(SelectedSequenceOption.SuccessCriteria))
        {
            SuccessCriteria = SelectedSequenceOption.SuccessCriteria;
        }

        UseSequenceObjectivesStatusText = "Objectives inherited from selected sequence.";
        StatusText = UseSequenceObjectivesStatusText;
    }

    /// <summary>
    /// An unsaved lesson is refused. After deletion, the active teaching context is cleared from
    /// the lesson level down, but only when the deleted lesson was the active one.
    /// </summary>
    public Task DeleteAsync()
    {
        if (IsNew)
        {
            StatusText = "Save the lesson before deleting it.";
            return Task.CompletedTask;
        }

        _lessonRepository.Delete(LessonId);

        if (_activeTeachingContextService.ActiveLessonId == LessonId)
        {
            _activeTeachingContextService.ClearLessonAndBelow();
        }

        StatusText = "Lesson deleted.";
        _appStatusMessageService.ShowSuccess("Lesson deleted.", sourceArea: "Lessons");
        // A fresh lesson list is built, so the deleted lesson no longer shows.
        _navigationService.NavigateTo("lesson", forceReload: true);
        return Task.CompletedTask;
    }

    public void ContextSlotPlaceholder(string action)
    {
        StatusText = string.IsNullOrWhiteSpace(action)
            ? "Lesson context document slots will be added later."
            : $"{action} for lesson context documents will be added later.";
    }

    public void LessonPlanToolbarPlaceholder(string action)
    {
        StatusText = string.IsNullOrWhiteSpace(action)
            ? "Lesson plan studio tools will be added later."
            : $"{action} for the lesson plan studio will be added later.";
    }

    public void OpenSelectedPlanItem()
    {
        if (SelectedLessonPlanItem is null)
        {
            StatusText = "Select a lesson phase first.";
            return;
        }

        // Names the phase by its stage, then its activity, and finally the generic label when both
        // are blank.
        StatusText = $"Opened phase: {FirstNonEmpty(SelectedLessonPlanItem.Stage, SelectedLessonPlanItem.Activity, "Lesson phase")}.";
    }

    public void EditSelectedPlanItem()
    {
        if (SelectedLessonPlanItem is null)
        {
            StatusText = "Select a lesson phase first.";
            return;
        }

        StatusText = "Edit the selected phase inline in the lesson plan table.";
    }

    /// <summary>
    /// Because it delegates to the toggle, calling the wizard while a generation is running stops
    /// that run.
    /// </summary>
    public async Task RunLessonPlanWizardAsync()
    {
        await GenerateLessonPlanWithEldeNorAsync();
    }

    /// <summary>
    /// The selection is passed on as is, even when nothing is selected.
    /// </summary>
    public void TrashSelectedPlanItem()
    {
        RemovePlanItem(SelectedLessonPlanItem);
    }

    /// <summary>
    /// Each label is the title plus a type in parentheses. The studio type is preferred over the
    /// material-type name, and each part has a fallback, so an untitled material with a blank
    /// studio type shows "Untitled material (" followed by its type name and ")".
    /// </summary>
    public IReadOnlyList<LessonMaterialAttachmentOption> GetAttachmentMaterialOptions()
    {
        return ResolveAttachmentEligibleMaterials(true)
            .Select(material => new LessonMaterialAttachmentOption
            {
                MaterialId = material.Id,
                DisplayName = $"{FirstNonEmpty(material.Title, "Untitled material")} ({FirstNonEmpty(material.StudioMaterialType, material.MaterialType.ToString(), "Material")})"
            })
            .ToList();
    }

    /// <summary>
    /// Returns false for a missing row, a blank id, or a material that is already linked to the
    /// row. The link exists only in memory until the lesson is saved.
    /// </summary>
    public bool AttachMaterialToPlanItem(LessonPlanModelItem? row, string materialId, string? role = null)
    {
        if (row is null)
        {
            StatusText = "Select a lesson phase first.";
            return false;
        }

        if (string.IsNullOrWhiteSpace(materialId))
        {
            StatusText = "Select a material to attach.";
            return false;
        }

        var added = AddAttachmentToPlanItem(row, materialId, role, displayRefreshRequired: false);
        StatusText = added
            ? "Material attached to lesson phase. Save the lesson to persist the link."
            : "This material is already attached to the selected phase.";
        return added;
    }

    public bool RemoveAttachmentFromPlanItem(LessonPlanModelItem? row, LessonPlanItemMaterialAttachment? attachment)
    {
        if (row is null || attachment is null)
        {
            StatusText = "Select an attached material first.";
            return false;
        }

        // Matches either the link id or the material id, ignoring case. The first match is
        // removed, and the remaining links are then renumbered and the row display refreshed.
        var existing = row.AttachedMaterials.FirstOrDefault(candidate =>
            string.Equals(candidate.Id, attachment.Id, StringComparison.OrdinalIgnoreCase)
            || string.Equals(candidate.MaterialId, attachment.MaterialId, StringComparison.OrdinalIgnoreCase));
        if (existing is null)
        {
            StatusText = "Selected material link was not found.";
            return false;
        }

        row.AttachedMaterials.Remove(existing);
        ReorderAttachments(row);
        RefreshPlanItemAttachmentDisplay(row);
        StatusText = "Material link removed. Save the lesson to persist the change.";
        return true;
    }

    public bool MoveAttachment(LessonPlanModelItem? row, LessonPlanItemMaterialAttachment? attachment, int delta)
    {
        if (row is null || attachment is null)
        {
            StatusText = "Select an attached material first.";
            return false;
        }

        // Looks the link up in the row's own collection; a link that is not found there is
        // rejected before any move.
        var currentIndex = row.AttachedMaterials.IndexOf(attachment);
        if (currentIndex < 0)
        {
            StatusText = "Selected material link was not found.";
            return false;
        }

        var targetIndex = currentIndex + delta;
        // The target must stay inside the list. For example, with 3 links, moving index 2 by +1
        // gives 3, which is rejected as already last, and moving index 0 by -1 gives -1, which is
        // rejected as already first.
        if (targetIndex < 0 || targetIndex >= row.AttachedMaterials.Count)
        {
            StatusText = delta < 0 ? "Selected material link is already first." : "Selected material link is already last.";
            return false;
        }

        // Renumbering after the move keeps the stored order in step with the list positions.
        row.AttachedMaterials.Move(currentIndex, targetIndex);
        ReorderAttachments(row);
        RefreshPlanItemAttachmentDisplay(row);
        StatusText = "Material link moved. Save the lesson to persist the order.";
        return true;
    }

    public void OpenAttachmentAsCopy(LessonPlanItemMaterialAttachment? attachment)
    {
        // Links without a material id, or marked missing, are not opened. Any other link opens its
        // material in the wizard as a copy.
        if (attachment is null || string.IsNullOrWhiteSpace(attachment.MaterialId) || attachment.IsMissing)
        {
            StatusText = "Attached material is unavailable.";
            return;
        }

        _navigationService.NavigateToMaterialWizardForMaterial(attachment.MaterialId, openAsCopy: true);
    }
}
