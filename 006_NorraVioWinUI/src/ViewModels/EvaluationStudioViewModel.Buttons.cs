/*
 * Holds the button handlers of the evaluation studio, split into two review flows that both report
 * progress through StatusText. Student Work Review runs in order: text extraction, then the local
 * Privacy Pass, then an AI feedback draft, then teacher accept, reject or edit, and finally
 * preview, copy or DOCX export of the reviewed text. Teaching Material Review generates a didactic
 * review and then turns it into an improved copy of the target, leaving the original as it was.
 * Both generators share _generationCancellation and check each other's busy flag, so at most one
 * runs at a time. After most state changes the code calls SyncCurrentStudentWorkItemFromFields,
 * then PersistStudentWorkProgress where needed, then RefreshStudentWorkItemRow, so the stored item
 * and its list row match the bound fields.
 */
using NorraVio.Models;
using NorraVio.Models.Privacy;
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Services.Ai;
using WinUIThread = Microsoft.UI.Dispatching.DispatcherQueue;
using DocumentOutputModels = NorraVio.Models.DocumentOutput;

namespace NorraVio.WinUI.ViewModels;

using System.Linq;

/// <summary>
/// Logique des boutons de la page Évaluation de l'IA.
/// </summary>
public sealed partial class EvaluationStudioViewModel : ViewModelBase
{
    /// <summary>
    /// Recharge les options de travaux.
    /// </summary>
    public Task LoadWorksheetOptionsAsync()
    {
        // Loading is synchronous; the completed task only lets this fit an async command
        // signature.
        LoadWorksheetOptions();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Importe un fichier local comme travail d'élève.
    /// </summary>
    public Task ImportStudentWorkAsync() => ImportFileForSlotAsync("StudentWork");

    /// <summary>
    /// Importe un fichier local comme devoir.
    /// </summary>
    public Task ImportAssignmentAsync() => ImportFileForSlotAsync(AssignmentRubric);

    /// <summary>
    /// Importe une solution comme rubrique implicite.
    /// </summary>
    public Task ImportSolutionAsync() => ImportFileForSlotAsync(SolutionRubric);

    /// <summary>
    /// Importe un fichier local comme critère/standard d'évaluation.
    /// </summary>
    public Task ImportStandardsAsync() => ImportFileForSlotAsync("EvaluationStandards");

    /// <summary>
    /// Importe un fichier local comme matériel à réviser.
    /// </summary>
    public Task ImportTeachingMaterialAsync() => ImportFileForSlotAsync("TeachingMaterial");

    /// <summary>
    /// Exécute le prénettoyage de confidentialité local pour l'élève sélectionné.
    /// </summary>
    public async Task RunPrivacyPassAsync()
    {
        // A call made while a pass is already awaiting the service returns silently, without
        // changing any status.
        if (IsPrivacyPassBusy)
        {
            return;
        }

        // The mode string must match exactly; in any other mode only the status message changes.
        if (EvaluationMode != "StudentWorkReview")
        {
            StatusText = "Privacy Pass applies to Student Work Review.";
            return;
        }

        // A missing selection and a selection without a source reference each get their own
        // message, so the user knows whether to pick an item or add work to it.
        if (SelectedStudentWorkItem is null || string.IsNullOrWhiteSpace(SelectedStudentWorkItem.SourceReferenceId))
        {
            StatusText = SelectedStudentWorkItem is null
                ? "Select a student work item first."
                : "Add student work before running Privacy Pass.";
            return;
        }

        // When the current pass still counts as authorized, nothing is rerun; an existing status
        // message is kept and a default is used only if it is empty.
        if (IsCurrentPrivacyPassAuthorized())
        {
            PrivacyPassCompleted = true;
            PrivacyPassStatus = string.IsNullOrWhiteSpace(PrivacyPassStatus)
                ? "Privacy check complete. Filtered student text is ready."
                : PrivacyPassStatus;
            return;
        }

        // Extraction runs without status messages because this path is a side step of
        // Privacy Pass. The explicit extract button is the one that passes true.
        if (!HasExtractedStudentWorkText())
        {
            var extraction = await RunTextExtractionForSelectedStudentWorkAsync(updateStatusText: false);
            // Text is checked again after extraction because a successful extraction can still
            // leave no text; in either case the pass is blocked.
            if (!extraction.Success || !HasExtractedStudentWorkText())
            {
                // The failure path resets the completion flag and timestamp, then syncs and
                // refreshes the row so the list shows the blocked state.
                PrivacyPassCompleted = false;
                PrivacyPassStatus = extraction.ErrorMessage
                    ?? "Text extraction is required before Privacy Pass. OCR is not implemented yet for this file type.";
                _privacyPassCompletedAt = null;
                SyncCurrentStudentWorkItemFromFields();
                RefreshStudentWorkItemRow(SelectedStudentWorkItem);
                StatusText = PrivacyPassStatus;
                return;
            }
        }

        // The busy flag is set only from here on, after any extraction has finished.
        IsPrivacyPassBusy = true;
        StatusText = "Checking privacy...";
        try
        {
            // A whitespace-only result blocks the pass; returning inside try still runs the
            // finally, which clears the busy flag and raises the change notifications.
            var rawStudentWorkText = ResolveSelectedStudentWorkRawText();
            if (string.IsNullOrWhiteSpace(rawStudentWorkText))
            {
                PrivacyPassCompleted = false;
                PrivacyPassStatus = "No extracted text is available. Text extraction is required before Privacy Pass.";
                _privacyPassCompletedAt = null;
                StatusText = PrivacyPassStatus;
                return;
            }

            // Progress is saved before the awaited service call and saved again after it, once the
            // result has been copied into the fields.
            PersistStudentWorkProgress();

            // The token comes from the feedback generation in progress, if any. A pass started by
            // GenerateStudentFeedbackDraftWithEldeNorAsync is then canceled together with it. A
            // standalone pass cannot be canceled.
            var result = await _privacyPassService.RunForTextAsync(
                rawStudentWorkText,
                SelectedStudentWorkItem.SourceReferenceId,
                string.IsNullOrWhiteSpace(EvaluationId) ? null : EvaluationId,
                SelectedStudentWorkItem.StudentAlias,
                _generationCancellation?.Token ?? CancellationToken.None);

            // The report id is stored even when the pass failed. Completion and its timestamp both
            // need success and non-blank filtered text: with Success true and FilteredText "  ",
            // PrivacyPassCompleted is false and the timestamp is null, yet FilteredStudentText
            // still receives "  ".
            _privacyPassReportId = result.Report.Id;
            _privacyPassCompletedAt = result.Success && !string.IsNullOrWhiteSpace(result.FilteredText)
                ? DateTime.UtcNow
                : null;
            // The sensitive-data flag comes from the report whatever the outcome, and feedback
            // generation checks it before anything else to block AI output.
            _privacyPassContainsSensitiveSupportData = result.Report.ContainsSensitiveSupportData;
            PrivacyPassCompleted = result.Success && !string.IsNullOrWhiteSpace(result.FilteredText);
            FilteredStudentText = result.Success ? result.FilteredText : "";
            PrivacyPassStatus = result.Report.StatusMessage;
            // On success the report's message becomes the status; on failure the result's error
            // message is used, with a generic fallback.
            StatusText = result.Success ? result.Report.StatusMessage : result.ErrorMessage ?? "Privacy Pass could not run.";
            // The fields are synced into the item before the second save, so the saved item
            // carries the new privacy result.
            SyncCurrentStudentWorkItemFromFields();
            PersistStudentWorkProgress();
            RefreshStudentWorkItemRow(SelectedStudentWorkItem);
        }
        catch (Exception ex) when (AiOutputCrashFirewall.IsNonFatalAiOutputProcessingException(ex))
        {
            PrivacyPassCompleted = false;
            FilteredStudentText = "";
            _privacyPassReportId = "";
            _privacyPassCompletedAt = null;
            PrivacyPassStatus = "Privacy check could not be saved. Feedback generation is blocked for this item.";
            StatusText = PrivacyPassStatus;
            SyncCurrentStudentWorkItemFromFields();
        }
        finally
        {
            // This runs on every exit path, including early returns and exceptions, so the busy
            // flag is never left set.
            IsPrivacyPassBusy = false;
            RaisePrivacyPassPropertiesChanged();
        }
    }

    /// <summary>
    /// Extrait le texte du fichier lié au travail d'élève sélectionné.
    /// </summary>
    public Task ExtractTextForSelectedStudentWorkAsync() => RunTextExtractionForSelectedStudentWorkAsync(updateStatusText: true);

    /// <summary>
    /// Efface le texte filtré sélectionné.
    /// </summary>
    public void ClearFilteredStudentText()
    {
        // Feedback depends on the filtered text, so clearing it also drops the draft, the reviewed
        // text, the reviewer note, both timestamps and the sensitive flag, and sets the review
        // status to "None".
        FilteredStudentText = "";
        _privacyPassReportId = "";
        PrivacyPassCompleted = false;
        PrivacyPassStatus = "Privacy check cleared. Feedback must be checked again before generation.";
        _privacyPassCompletedAt = null;
        _privacyPassContainsSensitiveSupportData = false;
        StudentFeedbackDraftText = "";
        StudentFeedbackParseStatus = "";
        StudentFeedbackReviewedText = "";
        StudentFeedbackReviewStatus = "None";
        StudentFeedbackReviewerNote = "";
        _studentFeedbackCreatedAt = null;
        _studentFeedbackReviewedAt = null;
        SyncCurrentStudentWorkItemFromFields();
        RefreshStudentWorkItemRow(SelectedStudentWorkItem);
        StatusText = PrivacyPassStatus;
        RaisePrivacyPassPropertiesChanged();
    }

    /// <summary>
    /// Retire du Studio le travail sélectionné sans supprimer d'entrées du Context Manager.
    /// </summary>
    public void RemoveSelectedStudentWorkItem()
    {
        if (SelectedStudentWorkItem is null)
        {
            StatusText = "Select a student work item to remove.";
            return;
        }

        // The index is read before removal so that a neighbor can be selected. With three items,
        // removing index 2 gives Math.Min(2, 1) = 1, the new last item; removing index 0 selects
        // the item that moved into index 0.
        var index = StudentWorkItems.IndexOf(SelectedStudentWorkItem);
        StudentWorkItems.Remove(SelectedStudentWorkItem);
        SelectedStudentWorkItem = StudentWorkItems.Count == 0
            ? null
            : StudentWorkItems[Math.Min(index, StudentWorkItems.Count - 1)];
        if (StudentWorkItems.Count == 0)
        {
            // Once no items remain the slot is cleared as well; entries in the Context Manager are
            // not touched.
            StudentWorkSlot.Clear();
        }
        RaiseStudentWorkCollectionPropertiesChanged();
        StatusText = "Student work removed from this evaluation. Context Manager items were not deleted.";
    }

    /// <summary>
    /// Indique si un texte filtré est disponible pour le travail sélectionné.
    /// </summary>
    public void ViewFilteredTextForSelectedStudentWork()
    {
        // Only the status message changes; no field or selection is changed.
        StatusText = HasFilteredStudentText
            ? "Filtered text is shown for the selected student work item."
            : "No filtered text is available for the selected student work item.";
    }

    /// <summary>
    /// Génère une ébauche de commentaire formatif pour l'affichage local seulement.
    /// </summary>
    public async Task GenerateStudentFeedbackDraftWithEldeNorAsync()
    {
        // Both busy flags are checked because both generators use _generationCancellation, so only
        // one may run at a time.
        if (IsStudentFeedbackBusy || IsTeachingMaterialFeedbackBusy)
        {
            return;
        }

        if (EvaluationMode != "StudentWorkReview")
        {
            StudentFeedbackStatusText = "Student feedback drafts are only available for Student Work Review.";
            StatusText = StudentFeedbackStatusText;
            return;
        }

        if (SelectedStudentWorkItem is null)
        {
            StudentFeedbackStatusText = "Select a student work item first.";
            StatusText = StudentFeedbackStatusText;
            return;
        }

        IsStudentFeedbackBusy = true;
        // The source is disposed when the method exits, after the finally has set the shared field
        // back to null. A Privacy Pass started from here reads the same token through that field.
        using var cancellation = new CancellationTokenSource();
        try
        {
            _generationCancellation = cancellation;
            StudentFeedbackStatusText = "Preparing student work...";
            StatusText = StudentFeedbackStatusText;
            // Extraction runs quietly here, as in the Privacy Pass, and blocks generation if it
            // gives no text.
            if (!HasExtractedStudentWorkText())
            {
                var extraction = await RunTextExtractionForSelectedStudentWorkAsync(updateStatusText: false);
                if (!extraction.Success || !HasExtractedStudentWorkText())
                {
                    StudentFeedbackStatusText = extraction.ErrorMessage ?? "Text could not be extracted from this file.";
                    StatusText = StudentFeedbackStatusText;
                    return;
                }
            }

            // Extracted text can still resolve to whitespace, which is rejected before any privacy
            // work starts.
            if (string.IsNullOrWhiteSpace(ResolveSelectedStudentWorkRawText()))
            {
                StudentFeedbackStatusText = "Student work has no usable text.";
                StatusText = StudentFeedbackStatusText;
                return;
            }

            // The pass runs inline only when no current authorization exists; its results come
            // back through fields, not a return value.
            if (!IsCurrentPrivacyPassAuthorized())
            {
                StudentFeedbackStatusText = "Checking privacy...";
                StatusText = StudentFeedbackStatusText;
                await RunPrivacyPassAsync();
            }

            // The sensitive-data check comes before the authorization check, so such items get
            // this specific block even when the pass itself completed. The flag may also come from
            // an earlier pass when no new one was run.
            if (_privacyPassContainsSensitiveSupportData)
            {
                StudentFeedbackStatusText = "Privacy check found sensitive student-support information. AI feedback is blocked for this item.";
                StudentFeedbackDiagnosticText = $"item={SelectedStudentWorkItem?.Id ?? "unknown"}; stage=privacy-preflight; classification=SENSITIVE_DATA_BLOCK; filteredChars={FilteredStudentText.Length}";
                StatusText = StudentFeedbackStatusText;
                return;
            }

            // Checked again because the inline pass can fail. The diagnostic uses
            // FILTERED_TEXT_EMPTY when there is no filtered text and PRIVACY_NOT_AUTHORIZED
            // otherwise.
            if (!IsCurrentPrivacyPassAuthorized() || !HasFilteredStudentText)
            {
                StudentFeedbackStatusText = string.IsNullOrWhiteSpace(PrivacyPassStatus)
                    ? "Privacy check could not complete. Feedback generation is blocked for this item."
                    : PrivacyPassStatus;
                StudentFeedbackDiagnosticText = $"item={SelectedStudentWorkItem?.Id ?? "unknown"}; stage=privacy-preflight; classification={(HasFilteredStudentText ? "PRIVACY_NOT_AUTHORIZED" : "FILTERED_TEXT_EMPTY")}; reportExists={!string.IsNullOrWhiteSpace(_privacyPassReportId)}; filteredChars={FilteredStudentText.Length}; authorization=not-current";
                StatusText = StudentFeedbackStatusText;
                return;
            }

            // Progress is saved before the model call, which can take a while or be canceled.
            PersistStudentWorkProgress();

            StudentFeedbackStatusText = "Generating feedback...";
            StatusText = StudentFeedbackStatusText;
            _appStatusMessageService.ShowProgress("Generating feedback draft...", "evaluation-feedback-generation", "Evaluation");
            StudentFeedbackParseStatus = "Structured parse: Pending";
            StudentFeedbackDiagnosticText = "";
            // The snapshot is taken at call time; the item id and raw text resolved at this moment
            // are passed next to it.
            var snapshot = CreateEvaluationSnapshot(DateTime.UtcNow);
            var result = await _studentWorkFeedbackAiService.GenerateAsync(snapshot, cancellation.Token, SelectedStudentWorkItem?.Id, ResolveSelectedStudentWorkRawText());
            // A cancellation that arrives after the service has returned still discards the result
            // and goes to the canceled handler.
            cancellation.Token.ThrowIfCancellationRequested();
            LastStudentFeedbackDebugSnapshot = result.DebugSnapshot;
            StudentFeedbackDiagnosticText = result.DiagnosticSummary;
            StudentFeedbackParseStatus = string.IsNullOrWhiteSpace(result.StructuredParseStatus)
                ? "Structured parse: Not run"
                : result.StructuredParseStatus;
            // On failure the existing draft is left as it was; the debug snapshot, diagnostics and
            // parse status above are already updated.
            if (!result.Success)
            {
                StudentFeedbackStatusText = result.ErrorMessage ?? "The local model did not return usable feedback.";
                StatusText = StudentFeedbackStatusText;
                _appStatusMessageService.ShowError(result.ErrorMessage ?? "Feedback generation failed.", "evaluation-feedback-generation", sourceArea: "Evaluation");
                return;
            }

            // Read before the new draft is assigned. If HasReviewedFeedback is true, the review
            // status stays as it was, so an "Accepted" review stays "Accepted". Otherwise it
            // becomes "DraftGenerated".
            var hadReviewedFeedback = HasReviewedFeedback;
            StudentFeedbackDraftText = result.FeedbackText;
            StudentFeedbackReviewStatus = hadReviewedFeedback
                ? StudentFeedbackReviewStatus
                : "DraftGenerated";
            StudentFeedbackStatusText = hadReviewedFeedback
                ? "New feedback draft generated. Existing reviewed feedback was kept. No grade or score was generated."
                : "Feedback draft generated locally. Teacher review required. No grade or score was generated.";
            StatusText = StudentFeedbackStatusText;
            _appStatusMessageService.ShowSuccess("Feedback draft generated.", "evaluation-feedback-generation", sourceArea: "Evaluation");
            // The creation time is set before sync, persist and refresh, so the saved item
            // includes it.
            var createdAt = DateTime.UtcNow;
            _studentFeedbackCreatedAt = createdAt;
            SyncCurrentStudentWorkItemFromFields();
            PersistStudentWorkProgress();
            RefreshStudentWorkItemRow(SelectedStudentWorkItem);
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            StatusText = "Generation canceled.";
            StudentFeedbackStatusText = StatusText;
            _appStatusMessageService.ShowCanceled(StatusText, "evaluation-feedback-generation", "Evaluation");
        }
        catch (Exception ex) when (AiOutputCrashFirewall.IsNonFatalAiOutputProcessingException(ex))
        {
            // The diagnostic keeps only the exception type name. Unlike the general handler, this
            // branch shows no error notification.
            StudentFeedbackDiagnosticText = $"stage=ui-output; classification=OUTPUT_PARSE_FAILED; error={ex.GetType().Name}";
            StudentFeedbackStatusText = "Feedback generation could not complete. Please try again.";
            StatusText = StudentFeedbackStatusText;
        }
        catch (Exception ex)
        {
            // Everything else, including exceptions the firewall treats as fatal, ends here with a
            // generic message and an error notification.
            StudentFeedbackDiagnosticText = $"classification=UNKNOWN_FAILURE; error={ex.GetType().Name}";
            StudentFeedbackStatusText = "Feedback generation could not complete. Please try again.";
            StatusText = StudentFeedbackStatusText;
            _appStatusMessageService.ShowError(StudentFeedbackStatusText, "evaluation-feedback-generation", sourceArea: "Evaluation");
        }
        finally
        {
            // Both resets run on every path, so a later generation or a standalone Privacy Pass
            // never sees this source.
            IsStudentFeedbackBusy = false;
            _generationCancellation = null;
        }
    }

    /// <summary>
    /// Copie l'ébauche de commentaire dans le presse-papiers.
    /// </summary>
    public Task CopyStudentFeedbackDraftAsync()
    {
        // The header lines are added only around a non-blank draft; an empty draft produces an
        // empty string, which is still handed to the clipboard service.
        var exportText = string.IsNullOrWhiteSpace(StudentFeedbackDraftText)
            ? ""
            : "AI feedback draft for teacher review" + Environment.NewLine +
              "Teacher review required. No grade or score was generated." + Environment.NewLine +
              Environment.NewLine +
              StudentFeedbackDraftText.Trim();
        // Provenance is attached only when a debug snapshot exists and was not canceled; a new
        // provenance service is created on each call.
        var provenance = LastStudentFeedbackDebugSnapshot is null || LastStudentFeedbackDebugSnapshot.IsCanceled
            ? null
            : new Services.Provenance.AiContentProvenanceService().CreateProvenance(
                AiContentOrigin.AiGenerated,
                "StudentFeedbackDraft",
                LastStudentFeedbackDebugSnapshot.ModelName,
                LastStudentFeedbackDebugSnapshot.TaskKind.ToString());
        // CopyText reports success as a bool and gives back an optional message, which is used as
        // the status on failure.
        if (_clipboardExportService.CopyText(exportText, provenance, out var message))
        {
            StatusText = "Feedback draft copied to clipboard.";
            return Task.CompletedTask;
        }

        StatusText = message ?? "Could not copy feedback draft.";
        return Task.CompletedTask;
    }

    /// <summary>
    /// Copie l'ébauche de commentaire de façon synchrone.
    /// </summary>
    public void CopyStudentFeedbackDraft() => _ = CopyStudentFeedbackDraftAsync();

    /// <summary>
    /// Accepte explicitement l'ébauche courante.
    /// </summary>
    public void AcceptStudentFeedbackDraft()
    {
        // Accepting needs a draft; without one only the status messages change.
        if (!HasStudentFeedbackDraft)
        {
            StudentFeedbackStatusText = "There is no feedback draft to accept.";
            StatusText = StudentFeedbackStatusText;
            return;
        }

        // Reviewed text the teacher already has is kept; only when none exists is it seeded from
        // the draft.
        if (!HasReviewedFeedback)
        {
            StudentFeedbackReviewedText = StudentFeedbackDraftText;
        }

        // Acceptance stamps the review time, clears the missing-status flag, and then syncs, saves
        // and refreshes so the row and the stored item both show "Accepted".
        StudentFeedbackReviewStatus = "Accepted";
        _studentFeedbackReviewedAt = DateTime.UtcNow;
        _studentFeedbackReviewStatusWasMissing = false;
        StudentFeedbackStatusText = "Feedback accepted by teacher.";
        StatusText = StudentFeedbackStatusText;
        SyncCurrentStudentWorkItemFromFields();
        PersistStudentWorkProgress();
        RefreshStudentWorkItemRow(SelectedStudentWorkItem);
        RaiseStudentFeedbackStateChanged();
    }

    /// <summary>
    /// Rejette l'ébauche courante.
    /// </summary>
    public void RejectStudentFeedbackDraft()
    {
        if (!HasStudentFeedbackDraft)
        {
            StudentFeedbackStatusText = "There is no feedback draft to reject.";
            StatusText = StudentFeedbackStatusText;
            return;
        }

        // Only the status, the timestamp and the missing-status flag change; the draft and any
        // reviewed text stay in place.
        StudentFeedbackReviewStatus = "Rejected";
        _studentFeedbackReviewedAt = DateTime.UtcNow;
        _studentFeedbackReviewStatusWasMissing = false;
        StudentFeedbackStatusText = "Feedback draft rejected.";
        StatusText = StudentFeedbackStatusText;
        SyncCurrentStudentWorkItemFromFields();
        RefreshStudentWorkItemRow(SelectedStudentWorkItem);
        RaiseStudentFeedbackStateChanged();
    }

    /// <summary>
    /// Marque la version révisée comme modifiée par l'enseignant.
    /// </summary>
    public void MarkStudentFeedbackEdited()
    {
        // With empty reviewed text, the status falls back to "DraftGenerated" only if a draft
        // exists and the status is not "Accepted" or "Rejected". For example, "TeacherEdited" with
        // a draft and cleared text becomes "DraftGenerated".
        if (string.IsNullOrWhiteSpace(StudentFeedbackReviewedText))
        {
            if (HasStudentFeedbackDraft &&
                !string.Equals(StudentFeedbackReviewStatus, "Accepted", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(StudentFeedbackReviewStatus, "Rejected", StringComparison.OrdinalIgnoreCase))
            {
                StudentFeedbackReviewStatus = "DraftGenerated";
            }
            RaiseStudentFeedbackStateChanged();
            SyncCurrentStudentWorkItemFromFields();
            RefreshStudentWorkItemRow(SelectedStudentWorkItem);
            return;
        }

        // Comparisons ignore case. An accepted review keeps its status and timestamp after edits;
        // any other status, "Rejected" included, becomes "TeacherEdited".
        if (!string.Equals(StudentFeedbackReviewStatus, "Accepted", StringComparison.OrdinalIgnoreCase))
        {
            StudentFeedbackReviewStatus = "TeacherEdited";
            _studentFeedbackReviewedAt = DateTime.UtcNow;
            _studentFeedbackReviewStatusWasMissing = false;
            StudentFeedbackStatusText = "Reviewed feedback edited by teacher.";
        }
        RaiseStudentFeedbackStateChanged();
        SyncCurrentStudentWorkItemFromFields();
        RefreshStudentWorkItemRow(SelectedStudentWorkItem);
    }

    /// <summary>
    /// Affiche un aperçu temporaire du feedback révisé par l'enseignant.
    /// </summary>
    public async Task PreviewReviewedFeedbackAsync()
    {
        // The three output actions share this gate, and GetReviewedFeedbackOutputBlockMessage
        // supplies the reason shown when it fails.
        if (!CanOutputReviewedFeedback)
        {
            StatusText = GetReviewedFeedbackOutputBlockMessage();
            return;
        }

        try
        {
            // The package is built for the "Student" audience; a package with no sections means
            // there is nothing reviewed to show yet.
            var package = BuildStudentFeedbackDocumentPackage("Student");
            if (package.Sections.Count == 0)
            {
                StatusText = "There is no teacher-reviewed feedback to output yet.";
                return;
            }

            // The package is wrapped in a SignedDocumentPackage before preview. Any exception,
            // including from building the package, gives one generic status.
            await _documentOutputPreviewService.ShowPreviewAsync(new SignedDocumentPackage<DocumentOutputModels.DocumentOutputPackage>(package), "Feedback Preview");
            // All three output actions pass their success text through
            // WithMissingFeedbackStatusWarning.
            StatusText = WithMissingFeedbackStatusWarning("Feedback preview opened.");
        }
        catch (Exception)
        {
            StatusText = "Could not open feedback preview.";
        }
    }

    /// <summary>
    /// Copie le feedback révisé par l'enseignant au format texte brut.
    /// </summary>
    public Task CopyReviewedFeedbackToClipboardAsync()
    {
        if (!CanOutputReviewedFeedback)
        {
            StatusText = GetReviewedFeedbackOutputBlockMessage();
            return Task.CompletedTask;
        }

        try
        {
            // Unlike preview and export, copying does not check for an empty section list; the
            // formatter's plain text and the package's provenance go to the clipboard as they are.
            var package = BuildStudentFeedbackDocumentPackage("Student");
            var text = _documentOutputTextFormatter.FormatPlainText(package);
            if (_clipboardExportService.CopyText(text, package.Provenance, out var message))
            {
                StatusText = WithMissingFeedbackStatusWarning("Teacher-reviewed feedback copied to clipboard.");
                return Task.CompletedTask;
            }

            StatusText = message ?? "Could not copy reviewed feedback.";
            return Task.CompletedTask;
        }
        catch (Exception)
        {
            StatusText = "Could not copy reviewed feedback.";
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// Copie le feedback révisé par l'enseignant dans le presse-papiers.
    /// </summary>
    public Task CopyReviewedStudentFeedbackAsync() => CopyReviewedFeedbackToClipboardAsync();

    /// <summary>
    /// Exporte le feedback révisé par l'enseignant en DOCX avec un sélecteur d'enregistrement.
    /// </summary>
    public async Task ExportReviewedFeedbackDocxAsync()
    {
        if (!CanOutputReviewedFeedback)
        {
            StatusText = GetReviewedFeedbackOutputBlockMessage();
            return;
        }

        try
        {
            var package = BuildStudentFeedbackDocumentPackage("Student");
            if (package.Sections.Count == 0)
            {
                StatusText = "There is no teacher-reviewed feedback to output yet.";
                return;
            }

            // The file name is based on the evaluation title, or on "Student Feedback" when the
            // title is blank.
            var fileName = _documentExportFileNameHelper.CreateDocxFileName(
                string.IsNullOrWhiteSpace(Title) ? "Student Feedback" : Title,
                "Feedback");
            // An empty path means the save picker was dismissed, which is reported as a cancel and
            // not as an error.
            var path = await _documentSavePickerService.PickDocxSavePathAsync(fileName);
            if (string.IsNullOrWhiteSpace(path))
            {
                StatusText = "DOCX export canceled.";
                return;
            }

            // A failed export shows the service's error message, or a generic one when that
            // message is blank.
            var result = await _docxExportService.ExportAsync(package, path);
            StatusText = result.Success
                ? WithMissingFeedbackStatusWarning("Teacher-reviewed feedback DOCX exported.")
                : string.IsNullOrWhiteSpace(result.ErrorMessage)
                    ? "Could not export feedback DOCX."
                    : result.ErrorMessage;
        }
        catch (Exception)
        {
            StatusText = "Could not export feedback DOCX.";
        }
    }

    /// <summary>
    /// Réinitialise la révision humaine tout en conservant l'ébauche IA.
    /// </summary>
    public void ResetReviewedFeedback()
    {
        // Only the human review is reset. The status returns to "DraftGenerated" when a draft
        // exists, and to "None" otherwise.
        StudentFeedbackReviewedText = "";
        StudentFeedbackReviewerNote = "";
        StudentFeedbackReviewStatus = HasStudentFeedbackDraft
            ? "DraftGenerated"
            : "None";
        _studentFeedbackReviewedAt = null;
        _studentFeedbackReviewStatusWasMissing = false;
        StudentFeedbackStatusText = "Reviewed feedback cleared. AI draft was kept.";
        StatusText = StudentFeedbackStatusText;
        SyncCurrentStudentWorkItemFromFields();
        RefreshStudentWorkItemRow(SelectedStudentWorkItem);
        RaiseStudentFeedbackStateChanged();
    }

    /// <summary>
    /// Emplacement pour ajouter du travail d'élève à cette évaluation.
    /// </summary>
    public void AddStudentWorkPlaceholder()
    {
        // This placeholder and the ones below only set a status message, except the two import
        // ones that start a real import.
        StatusText = "Use New Note to create a NorraVio Note for Student Work.";
    }

    /// <summary>
    /// Emplacement pour ouvrir le devoir sélectionné.
    /// </summary>
    public void OpenAssignmentPlaceholder()
    {
        StatusText = "Open the selected assignment from Context Manager. Direct preview will be added later.";
    }

    /// <summary>
    /// Importe un devoir pour cette évaluation.
    /// </summary>
    public void ImportAssignmentPlaceholder()
    {
        // The import is started without being awaited, so this returns before any file is picked.
        _ = ImportAssignmentAsync();
    }

    /// <summary>
    /// Emplacement pour la numérisation d'un devoir, non disponible.
    /// </summary>
    public void ScanAssignmentPlaceholder()
    {
        StatusText = "Scanning/OCR is not implemented.";
    }

    /// <summary>
    /// Emplacement pour ouvrir le travail d'élève sélectionné.
    /// </summary>
    public void OpenStudentWorkPlaceholder()
    {
        StatusText = "Open the selected student work from Context Manager. Direct preview will be added later.";
    }

    /// <summary>
    /// Importe un travail d'élève pour cette évaluation.
    /// </summary>
    public void ImportStudentWorkPlaceholder()
    {
        // Same as the assignment import: the task is discarded and the method returns right away.
        _ = ImportStudentWorkAsync();
    }

    /// <summary>
    /// Emplacement pour la numérisation du travail d'élève, non disponible.
    /// </summary>
    public void ScanStudentWorkPlaceholder()
    {
        StatusText = "Scanning/OCR and handwriting recognition are not implemented.";
    }

    /// <summary>
    /// Emplacement pour l'évaluation finale par l'IA, non activée.
    /// </summary>
    public void EvaluatePreviewPlaceholder()
    {
        StatusText = "Final AI evaluation is not enabled. Use Local Feedback Draft for teacher-reviewed formative feedback.";
    }

    /// <summary>
    /// Emplacement pour l'export des évaluations, non disponible.
    /// </summary>
    public void EvaluateExportPlaceholder()
    {
        StatusText = "Export for evaluation reviews will be added later.";
    }

    /// <summary>
    /// Indique que l'action passe par les contrôles d'emplacement de l'espace de travail.
    /// </summary>
    public void ContextSlotPlaceholder(string action)
    {
        // The action name passed in is put at the front of the message unchanged.
        StatusText = action + " uses the slot controls in this workspace. AI generation is not enabled.";
    }

    /// <summary>
    /// Génère une révision didactique locale limitée au matériel d'enseignement choisi.
    /// </summary>
    public async Task GenerateTeachingMaterialFeedbackWithEldeNorAsync()
    {
        // The same mutual exclusion as student feedback, since both generators share
        // _generationCancellation.
        if (IsTeachingMaterialFeedbackBusy || IsStudentFeedbackBusy)
        {
            return;
        }

        if (EvaluationMode != "TeachingMaterialReview")
        {
            TeachingMaterialFeedbackStatusText = "Didactic feedback is only available for Teaching Material Review.";
            StatusText = TeachingMaterialFeedbackStatusText;
            return;
        }

        // Any student work linked in the slot blocks material review, so student work never enters
        // this snapshot.
        if (!string.IsNullOrWhiteSpace(StudentWorkSlot.ContextItemId))
        {
            TeachingMaterialFeedbackStatusText = "Teaching material feedback cannot use student work.";
            StatusText = TeachingMaterialFeedbackStatusText;
            return;
        }

        // ReviewTargetCanReview must hold; otherwise the user is asked to pick a target.
        if (!ReviewTargetCanReview)
        {
            TeachingMaterialFeedbackStatusText = "Select one review target first.";
            StatusText = TeachingMaterialFeedbackStatusText;
            return;
        }

        IsTeachingMaterialFeedbackBusy = true;
        // The same cancellation pattern as student feedback: the shared field points at this
        // source until the finally clears it.
        using var cancellation = new CancellationTokenSource();
        try
        {
            _generationCancellation = cancellation;
            TeachingMaterialFeedbackStatusText = "Generating material review...";
            StatusText = TeachingMaterialFeedbackStatusText;
            _appStatusMessageService.ShowProgress("Generating material review...", "teaching-material-review", "Evaluation");
            TeachingMaterialReviewParseStatus = "Structured parse: Pending";
            var snapshot = CreateEvaluationSnapshot(DateTime.UtcNow);
            var result = await _teachingMaterialReviewAiService.GenerateAsync(snapshot, cancellation.Token);
            // A cancellation that arrives after the service has returned still discards the
            // result.
            cancellation.Token.ThrowIfCancellationRequested();
            LastTeachingMaterialReviewDebugSnapshot = result.DebugSnapshot;
            // The prompt preview is empty when the result has no debug snapshot.
            TeachingMaterialReviewPromptPreviewText = result.DebugSnapshot?.PromptPreview ?? "";
            TeachingMaterialReviewParseStatus = string.IsNullOrWhiteSpace(result.StructuredParseStatus)
                ? "Structured parse: Not run"
                : result.StructuredParseStatus;
            // On failure the earlier feedback text and target key are left as they were.
            if (!result.Success)
            {
                TeachingMaterialFeedbackStatusText = result.ErrorMessage ?? "The local model did not return usable feedback.";
                StatusText = TeachingMaterialFeedbackStatusText;
                _appStatusMessageService.ShowError("Material review could not be generated.", "teaching-material-review", sourceArea: "Evaluation");
                return;
            }

            // The stored key records which target this review belongs to;
            // ApplyTeachingMaterialFeedback uses ReviewResultMatchesCurrentTarget to refuse a
            // review made for another target.
            TeachingMaterialFeedbackText = result.FeedbackText;
            _reviewResultTargetKey = BuildReviewTargetKey();
            RaisePropertyChanged(nameof(ReviewResultMatchesCurrentTarget));
            RaiseTeachingMaterialFeedbackStateChanged();
            // A null StructuredParseStatus is tolerated here, as in the check a few lines above.
            TeachingMaterialFeedbackStatusText = result.StructuredParseStatus?.StartsWith("Structured parse: Fallback", StringComparison.OrdinalIgnoreCase) == true
                ? "Feedback generated. Structured parsing was not available."
                : "Didactic feedback generated with eldeNor.";
            // The success notification is shown whether or not structured parsing fell back.
            StatusText = TeachingMaterialFeedbackStatusText;
            _appStatusMessageService.ShowSuccess("Material review generated.", "teaching-material-review", sourceArea: "Evaluation");
            var createdAt = DateTime.UtcNow;
            // The loaded evaluation is only updated in memory, with status "Draft"; nothing is
            // saved in this method.
            if (_loadedEvaluation is not null)
            {
                _loadedEvaluation.AiFeedbackText = TeachingMaterialFeedbackText;
                _loadedEvaluation.AiFeedbackStatus = "Draft";
                _loadedEvaluation.AiFeedbackCreatedAt = createdAt;
            }
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            // Only this run's own cancellation is handled here; other exceptions propagate after
            // the finally.
            TeachingMaterialFeedbackStatusText = StatusText = "Generation canceled.";
            _appStatusMessageService.ShowCanceled(StatusText, "teaching-material-review", "Evaluation");
        }
        finally
        {
            IsTeachingMaterialFeedbackBusy = false;
            _generationCancellation = null;
        }
    }

    /// <summary>
    /// Creates or opens an improved draft copy from the structured review without changing the original.
    /// </summary>
    public void ApplyTeachingMaterialFeedback()
    {
        // The checks run in a fixed order: review text, then a metadata-only target, then a target
        // change, then the target type. Each gives its own message.
        if (EvaluationMode != "TeachingMaterialReview" || string.IsNullOrWhiteSpace(TeachingMaterialFeedbackText))
        {
            StatusText = "Generate a structured teaching-material review before opening an improved copy.";
            return;
        }

        if (ReviewTargetIsMetadataOnly)
        {
            StatusText = "Cannot create improved copy from a metadata-only target.";
            return;
        }

        if (!ReviewResultMatchesCurrentTarget)
        {
            StatusText = "Review target changed. Generate a new review before creating an improved copy.";
            return;
        }

        if (!ReviewTargetSupportsImprovedCopy)
        {
            StatusText = "Improved copy is available for Materials, Worksheets, and Lesson Plans.";
            return;
        }

        try
        {
            // Worksheets and lesson plans use the revision note; material review instructions are
            // built only for the "Material" type and are empty otherwise.
            var revisionNote = BuildReviewRevisionNote();
            var materialReviewInstructions = ReviewTargetType == "Material"
                ? BuildReviewGuidedMaterialRevisionInstructions()
                : string.Empty;
            // Each supported type creates its own copy and returns its id; an unknown type gives
            // "", which is reported as a failure.
            var copyId = ReviewTargetType switch
            {
                "Material" => CreateReviewGuidedMaterialRevisionDraft(ReviewTargetId, materialReviewInstructions),
                "Worksheet" => CreateImprovedWorksheetCopy(ReviewTargetId, revisionNote),
                "LessonPlan" => CreateImprovedLessonCopy(ReviewTargetId, revisionNote),
                _ => ""
            };
            if (string.IsNullOrWhiteSpace(copyId))
            {
                StatusText = "Improved copy could not be created. The original was not changed.";
                return;
            }

            // The debug stamp and the Context Manager reload happen before navigation, so the new
            // copy is listed when the editor opens.
            StampReviewRevisionDebug(copyId);
            _contextManagerViewModel.ReloadForActiveContext();
            // The status text depends on the type; a target type outside the three supported ones
            // was already rejected above.
            StatusText = ReviewTargetType == "Material"
                ? "Revision draft created. Review suggestions were placed in Instructions. Click Generate with AI to create the improved version. The original was not changed."
                : ReviewTargetType == "LessonPlan"
                    ? "Copy created with review findings. Generate improved copy, inspect the result, then save."
                    : "A safe worksheet copy was created with review notes for teacher revision.";
            // Each type opens its own editor on the copy. A material opens the text wizard in edit
            // mode, with the review instructions prefilled and the source id and title attached.
            switch (ReviewTargetType)
            {
                case "Material":
                    _navigationService.NavigateToMaterialWizard(new MaterialWizardNavigationParameter
                    {
                        RouteId = MaterialRouteIds.CreateText,
                        WizardId = MaterialRouteIds.CreateText.Value,
                        MaterialId = copyId,
                        OpenAsCopy = false,
                        OpenForEdit = true,
                        PrefillInstructions = materialReviewInstructions,
                        ReviewGuidedRevision = true,
                        ReviewGuidedRevisionSourceMaterialId = ReviewTargetId,
                        ReviewGuidedRevisionSourceMaterialTitle = ReviewTargetTitle,
                        ReviewGuidedRevisionInstructions = materialReviewInstructions
                    });
                    break;
                case "Worksheet":
                    _navigationService.NavigateToEditWorksheet(copyId);
                    break;
                case "LessonPlan":
                    _navigationService.NavigateToLessonStudio(new LessonStudioNavigationParameter
                    {
                        LessonId = copyId,
                        ReviewGuidedRevision = true,
                        ReviewSourceLessonId = ReviewTargetId
                    });
                    break;
            }
        }
        catch (Exception ex)
        {
            // The exception message is appended after the fixed text, so the user sees the cause.
            StatusText = "Improved copy could not be created. Original was not changed. " + ex.Message;
        }
    }
}
