/*
 * Moves the selected student work item's data between the stored StudentWorkItem and the view
 * model's bound fields, runs text extraction for that item, and raises the change notifications
 * the UI depends on. LoadSelectedStudentWorkItemIntoFields copies an item into the fields, and
 * SyncCurrentStudentWorkItemFromFields writes them back and recomputes ProcessingState.
 * RefreshStudentWorkItemRow re-seats the item in StudentWorkItems so the list row updates.
 * Extraction reuses text that is already available; otherwise it calls the extraction service,
 * drops the result if the selection changed meanwhile, and clears the privacy pass and feedback
 * when the raw text differs. It then syncs, persists and refreshes the row.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NorraVio.Models;
using NorraVio.Models.TextExtraction;
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Models.Ai;

namespace NorraVio.WinUI.ViewModels
{
    public sealed partial class EvaluationStudioViewModel : ViewModelBase
    {
        /// <summary>
        /// Called from the extraction finally block and from the empty-selection load path, so the
        /// busy state and status labels are re-read after success, failure or deselection.
        /// </summary>
        private void RaiseTextExtractionPropertiesChanged()
        {
            RaisePropertyChanged(nameof(CanExtractText));
            RaisePropertyChanged(nameof(SelectedStudentWorkReviewState));
            RaisePropertyChanged(nameof(IsTextExtractionBusy));
            RaisePropertyChanged(nameof(TextExtractionStatusText));
            RaisePropertyChanged(nameof(TextExtractionBadgeText));
            RaisePropertyChanged(nameof(CurrentStudentWorkStepText));
        }

        /// <summary>
        /// A new raw text invalidates the previous privacy result, because the filtered text no
        /// longer matches it. The reset is written to the item through Sync, and the row is
        /// refreshed. Feedback fields are not touched here; callers clear them separately.
        /// </summary>
        private void ClearPrivacyPassForChangedStudentWork()
        {
            FilteredStudentText = string.Empty;
            _privacyPassReportId = string.Empty;
            PrivacyPassCompleted = false;
            PrivacyPassStatus = string.Empty;
            _privacyPassCompletedAt = null;
            _privacyPassContainsSensitiveSupportData = false;
            SyncCurrentStudentWorkItemFromFields();
            RefreshStudentWorkItemRow(SelectedStudentWorkItem);
            RaiseStudentFeedbackStateChanged();
        }

        /// <summary>
        /// _isInitializing is raised for the whole load and then restored to its earlier value
        /// rather than to false, so a load nested inside an outer initialization leaves the flag
        /// set.
        /// </summary>
        private void LoadSelectedStudentWorkItemIntoFields()
        {
            var previousInitialization = _isInitializing;
            _isInitializing = true;

            try
            {
                // With no selection every student, privacy and feedback field is blanked, and the
                // review status becomes "None", the same value Normalize yields for an empty
                // status.
                if (SelectedStudentWorkItem is null)
                {
                    _studentProfileId = string.Empty;
                    StudentAlias = string.Empty;
                    StudentWorkSlot.Clear();
                    FilteredStudentText = string.Empty;
                    _privacyPassReportId = string.Empty;
                    PrivacyPassCompleted = false;
                    PrivacyPassStatus = string.Empty;
                    _privacyPassCompletedAt = null;
                    _privacyPassContainsSensitiveSupportData = false;
                    RaiseTextExtractionPropertiesChanged();
                    StudentFeedbackDraftText = string.Empty;
                    StudentFeedbackParseStatus = string.Empty;
                    StudentFeedbackDiagnosticText = string.Empty;
                    _studentFeedbackCreatedAt = null;
                    StudentFeedbackReviewedText = string.Empty;
                    StudentFeedbackReviewStatus = "None";
                    _studentFeedbackReviewedAt = null;
                    StudentFeedbackReviewerNote = string.Empty;
                    return;
                }

                _studentProfileId = SelectedStudentWorkItem.StudentProfileId ?? string.Empty;
                StudentAlias = SelectedStudentWorkItem.StudentAlias ?? string.Empty;

                // The slot is assigned only when the item has a non-blank source id.
                if (!string.IsNullOrWhiteSpace(SelectedStudentWorkItem.SourceReferenceId))
                {
                    StudentWorkSlot.Assign(
                        SelectedStudentWorkItem.SourceReferenceId,
                        SelectedStudentWorkItem.DisplayName,
                        SelectedStudentWorkItem.SourceDescription,
                        SelectedStudentWorkItem.ProcessingState);
                }

                FilteredStudentText = SelectedStudentWorkItem.FilteredText ?? string.Empty;
                _privacyPassReportId = SelectedStudentWorkItem.PrivacyPassReportId ?? string.Empty;
                PrivacyPassCompleted = SelectedStudentWorkItem.PrivacyPassCompleted;
                PrivacyPassStatus = SelectedStudentWorkItem.PrivacyPassStatus ?? string.Empty;
                _privacyPassCompletedAt = SelectedStudentWorkItem.PrivacyPassCompletedAt;
                // Either the stored flag or a status mentioning "Sensitive" in any case sets the
                // warning. For example, a status of "sensitive data found" sets it even when
                // ContainsSensitiveSupportData is false.
                _privacyPassContainsSensitiveSupportData = SelectedStudentWorkItem.ContainsSensitiveSupportData ||
                    PrivacyPassStatus.Contains("Sensitive", StringComparison.OrdinalIgnoreCase);

                // A stored pass that IsCurrentPrivacyPassAuthorized rejects is revoked in both the
                // fields and the item. Feedback and review data are wiped as well, since they were
                // produced from the revoked filtered text.
                if (PrivacyPassCompleted && !IsCurrentPrivacyPassAuthorized())
                {
                    PrivacyPassCompleted = false;
                    PrivacyPassStatus = "Privacy check required for the current student text.";
                    FilteredStudentText = string.Empty;
                    _privacyPassReportId = string.Empty;
                    _privacyPassCompletedAt = null;

                    // Writing the nulls to the item before the feedback fields are read below
                    // means those fields load empty instead of showing feedback from the revoked
                    // pass.
                    SelectedStudentWorkItem.PrivacyPassCompleted = false;
                    SelectedStudentWorkItem.PrivacyPassStatus = PrivacyPassStatus;
                    SelectedStudentWorkItem.FilteredText = null;
                    SelectedStudentWorkItem.PrivacyPassReportId = null;
                    SelectedStudentWorkItem.PrivacyPassCompletedAt = null;
                    SelectedStudentWorkItem.FeedbackDraftText = null;
                    SelectedStudentWorkItem.FeedbackCreatedAt = null;
                    SelectedStudentWorkItem.FeedbackParseStatus = null;
                    SelectedStudentWorkItem.ReviewedFeedbackText = null;
                    SelectedStudentWorkItem.ReviewStatus = "None";
                    SelectedStudentWorkItem.ReviewedAt = null;
                    SelectedStudentWorkItem.ReviewerNote = null;
                }

                StudentFeedbackDraftText = SelectedStudentWorkItem.FeedbackDraftText ?? string.Empty;
                StudentFeedbackParseStatus = SelectedStudentWorkItem.FeedbackParseStatus ?? string.Empty;
                _studentFeedbackCreatedAt = SelectedStudentWorkItem.FeedbackCreatedAt;
                StudentFeedbackReviewedText = SelectedStudentWorkItem.ReviewedFeedbackText ?? string.Empty;
                // Marks items that have reviewed feedback text but no stored review status.
                _studentFeedbackReviewStatusWasMissing = string.IsNullOrWhiteSpace(SelectedStudentWorkItem.ReviewStatus) &&
                    !string.IsNullOrWhiteSpace(SelectedStudentWorkItem.ReviewedFeedbackText);
                StudentFeedbackReviewStatus = NorraVio.Models.StudentFeedbackReviewStatus.Normalize(SelectedStudentWorkItem.ReviewStatus);
                // A draft with no recorded status is shown as generated. For example, a
                // ReviewStatus of null with draft text "Well argued" gives Normalize "None", which
                // this check then turns into "DraftGenerated".
                if (string.Equals(StudentFeedbackReviewStatus, "None", StringComparison.OrdinalIgnoreCase)
                    && !string.IsNullOrWhiteSpace(StudentFeedbackDraftText))
                {
                    StudentFeedbackReviewStatus = "DraftGenerated";
                }

                _studentFeedbackReviewedAt = SelectedStudentWorkItem.ReviewedAt;
                StudentFeedbackReviewerNote = SelectedStudentWorkItem.ReviewerNote ?? string.Empty;
            }
            finally
            {
                _isInitializing = previousInitialization;
            }
        }

        /// <summary>
        /// EmptyToNull trims each text and stores blank values as null. Dependent values are only
        /// kept while their owner exists: the completion flag needs filtered text, and each
        /// timestamp needs its draft, pass or non-"None" status.
        /// </summary>
        private void SyncCurrentStudentWorkItemFromFields()
        {
            if (SelectedStudentWorkItem is null)
            {
                return;
            }

            SelectedStudentWorkItem.StudentProfileId = EmptyToNull(_studentProfileId);
            SelectedStudentWorkItem.StudentAlias = EmptyToNull(StudentAlias);
            SelectedStudentWorkItem.FilteredText = EmptyToNull(FilteredStudentText);
            SelectedStudentWorkItem.PrivacyPassReportId = EmptyToNull(_privacyPassReportId);
            SelectedStudentWorkItem.PrivacyPassCompleted = PrivacyPassCompleted && HasFilteredStudentText;
            SelectedStudentWorkItem.PrivacyPassStatus = EmptyToNull(PrivacyPassStatus);
            SelectedStudentWorkItem.PrivacyPassCompletedAt = SelectedStudentWorkItem.PrivacyPassCompleted
                ? _privacyPassCompletedAt
                : null;
            SelectedStudentWorkItem.ContainsSensitiveSupportData = _privacyPassContainsSensitiveSupportData;
            SelectedStudentWorkItem.FeedbackDraftText = EmptyToNull(StudentFeedbackDraftText);
            SelectedStudentWorkItem.FeedbackCreatedAt = !string.IsNullOrWhiteSpace(SelectedStudentWorkItem.FeedbackDraftText)
                ? _studentFeedbackCreatedAt
                : null;
            SelectedStudentWorkItem.FeedbackParseStatus = EmptyToNull(StudentFeedbackParseStatus);
            SelectedStudentWorkItem.ReviewedFeedbackText = EmptyToNull(StudentFeedbackReviewedText);
            // "None" is stored as null, which the review-status branches in Load and
            // ResolveLoadedFeedbackReviewStatus read back as "None".
            SelectedStudentWorkItem.ReviewStatus = FeedbackReviewStatusToNull(StudentFeedbackReviewStatus);
            SelectedStudentWorkItem.ReviewedAt = !string.Equals(StudentFeedbackReviewStatus, "None", StringComparison.OrdinalIgnoreCase)
                ? _studentFeedbackReviewedAt
                : null;
            SelectedStudentWorkItem.ReviewerNote = EmptyToNull(StudentFeedbackReviewerNote);
            // The first matching case wins: sensitive warning, then completed pass, then
            // NotSupported extraction, then missing text, then a status mentioning "extracted
            // text", then a missing source. HasExtractedStudentWorkText returns false for a blank
            // source unless the item carries its own text, so "No source" is reached only in that
            // case. An item with a source, extracted text and an incomplete pass ends as "Privacy
            // Pass required".
            SelectedStudentWorkItem.ProcessingState = SelectedStudentWorkItem.ContainsSensitiveSupportData
                ? "Sensitive support warning"
                : SelectedStudentWorkItem.PrivacyPassCompleted
                ? "Privacy Pass complete"
                : string.Equals(SelectedStudentWorkItem.TextExtractionStatus, "NotSupported", StringComparison.OrdinalIgnoreCase)
                    ? "Text extraction not supported"
                    : !HasExtractedStudentWorkText()
                        ? "Text extraction required"
                        : SelectedStudentWorkItem.PrivacyPassStatus?.Contains("extracted text", StringComparison.OrdinalIgnoreCase) == true
                            ? "Text extraction required"
                            : string.IsNullOrWhiteSpace(SelectedStudentWorkItem.SourceReferenceId)
                                ? "No source"
                                : "Privacy Pass required";
            // Stamped in UTC on every sync, whether or not any value changed.
            SelectedStudentWorkItem.UpdatedAt = DateTime.UtcNow;
        }

        /// <summary>
        /// Assigning the same instance back to its index makes the ObservableCollection raise a
        /// Replace change, so bound list views re-read the row. The backing field is written
        /// directly so the SelectedStudentWorkItem setter logic does not run again. The dependent
        /// properties are raised by hand instead.
        /// </summary>
        private void RefreshStudentWorkItemRow(StudentWorkItem? item)
        {
            if (item is null)
            {
                return;
            }

            // Items not present in the collection are ignored.
            var index = StudentWorkItems.IndexOf(item);
            if (index < 0)
            {
                return;
            }

            StudentWorkItems[index] = item;
            _selectedStudentWorkItem = item;
            RaiseSelectedStudentWorkPropertiesChanged();
        }

        /// <summary>
        /// Also cascades into the privacy pass and feedback notifications, because both groups
        /// depend on which item is selected.
        /// </summary>
        private void RaiseSelectedStudentWorkPropertiesChanged()
        {
            RaisePropertyChanged(nameof(HasSelectedStudentWorkItem));
            RaisePropertyChanged(nameof(StudentWorkDetailVisibility));
            RaisePropertyChanged(nameof(NoStudentWorkDetailVisibility));
            RaisePropertyChanged(nameof(SelectedStudentWorkTitle));
            RaisePropertyChanged(nameof(SelectedStudentWorkOriginalText));
            RaisePropertyChanged(nameof(SelectedStudentWorkAliasText));
            RaisePropertyChanged(nameof(StudentWorkSensitiveWarningVisibility));
            RaisePrivacyPassPropertiesChanged();
            RaiseStudentFeedbackStateChanged();
        }

        /// <summary>
        /// Collection-level changes can also change the selection, so the selection group is raised
        /// too.
        /// </summary>
        private void RaiseStudentWorkCollectionPropertiesChanged()
        {
            RaisePropertyChanged(nameof(HasStudentWorkItems));
            RaisePropertyChanged(nameof(StudentWorkListEmptyVisibility));
            RaiseSelectedStudentWorkPropertiesChanged();
        }

        /// <summary>
        /// Checks three sources in order: the item's own ExtractedText, the repository data for the
        /// source id, and the context item's ExtractedText. A metadata-only context item counts as
        /// having no text even if the repository holds some. ResolveSelectedStudentWorkRawText
        /// reads the same sources without that metadata check.
        /// </summary>
        private bool HasExtractedStudentWorkText()
        {
            if (!string.IsNullOrWhiteSpace(SelectedStudentWorkItem?.ExtractedText))
            {
                return true;
            }

            var sourceId = SelectedStudentWorkItem?.SourceReferenceId;
            if (string.IsNullOrWhiteSpace(sourceId))
            {
                return false;
            }

            var contextItem = FindContextItem(sourceId);
            if (contextItem?.IsMetadataOnly == true)
            {
                return false;
            }

            var itemData = _contextItemDataRepository.GetByContextItemId(sourceId);
            if (string.IsNullOrWhiteSpace(itemData?.ExtractedText))
            {
                return !string.IsNullOrWhiteSpace(contextItem?.ExtractedText);
            }

            return true;
        }

        /// <summary>
        /// Has three exits: no selection, reuse of existing text, or a service call.
        /// updateStatusText only controls the status messages; item and field changes happen on
        /// every path.
        /// </summary>
        private async Task<ExtractedTextResult> RunTextExtractionForSelectedStudentWorkAsync(bool updateStatusText)
        {
            if (SelectedStudentWorkItem is null)
            {
                var failed = new ExtractedTextResult
                {
                    Success = false,
                    ErrorMessage = "Select a student work item first.",
                    Status = "Failed"
                };
                if (updateStatusText)
                {
                    StatusText = failed.ErrorMessage;
                }

                return failed;
            }

            // When text already exists the service is not called. The result reports the item's
            // Id, not its source id, as SourceReferenceId, and is flagged as needing a privacy
            // pass.
            if (HasExtractedStudentWorkText())
            {
                SelectedStudentWorkItem.TextExtractionStatus = "Completed";
                var existingResult = new ExtractedTextResult
                {
                    Success = true,
                    ExtractedText = ResolveSelectedStudentWorkRawText(),
                    SourceKind = "StudentWorkItem",
                    SourceReferenceId = SelectedStudentWorkItem.Id,
                    Status = "Completed",
                    RequiresPrivacyPass = true,
                    ContainsRawStudentData = true
                };

                if (updateStatusText)
                {
                    StatusText = "Text is ready. Privacy check runs automatically before feedback.";
                }

                RefreshStudentWorkItemRow(SelectedStudentWorkItem);
                return existingResult;
            }

            // Set before the try block so the finally block always clears it. Any exception from
            // the service propagates after the busy flag is reset.
            IsTextExtractionBusy = true;
            if (updateStatusText)
            {
                StatusText = "Checking for already available extracted text...";
                _appStatusMessageService.ShowProgress("Checking extracted text...", "evaluation-text-extraction", "Evaluation");
            }

            try
            {
                // The requested item is captured so it can be compared after the await, because
                // SelectedStudentWorkItem may change during the call.
                var requestedItem = SelectedStudentWorkItem;
                // A blank EvaluationId is passed as an empty string. Without an active generation
                // cancellation source the call cannot be cancelled.
                var result = await _textExtractionService.ExtractForStudentWorkItemAsync(
                    string.IsNullOrWhiteSpace(EvaluationId) ? "" : EvaluationId,
                    requestedItem,
                    _generationCancellation?.Token ?? CancellationToken.None);

                // The selection may have changed while waiting; the result belongs to the item it
                // was requested for, so it is not applied to a different selection.
                if (!ReferenceEquals(SelectedStudentWorkItem, requestedItem))
                {
                    return result;
                }

                // Read before item.ExtractedText is overwritten, so the old and new texts can be
                // compared.
                var previousRawText = ResolveSelectedStudentWorkRawText();
                if (result.Success)
                {
                    var extractedText = result.ExtractedText?.Trim();
                    // Both sides are trimmed and compared ordinally. For example, "Essay" against
                    // " Essay\n" counts as unchanged, so the existing privacy pass and feedback
                    // survive re-extraction.
                    if (!string.Equals(previousRawText, extractedText, StringComparison.Ordinal))
                    {
                        ClearPrivacyPassForChangedStudentWork();
                        StudentFeedbackDraftText = string.Empty;
                        StudentFeedbackParseStatus = string.Empty;
                        StudentFeedbackReviewedText = string.Empty;
                        StudentFeedbackReviewStatus = "None";
                        StudentFeedbackReviewerNote = string.Empty;
                        _studentFeedbackCreatedAt = null;
                        _studentFeedbackReviewedAt = null;
                    }
                }
                // Status and job id are recorded even on failure. The ProcessingState values set
                // in the branches below are recomputed by the Sync call that follows.
                SelectedStudentWorkItem.TextExtractionStatus = result.Status;
                SelectedStudentWorkItem.TextExtractionJobId = result.JobId;
                if (result.Success)
                {
                    // The untrimmed service text is stored; trimming happens when the text is read
                    // through ResolveSelectedStudentWorkRawText.
                    SelectedStudentWorkItem.ExtractedText = result.ExtractedText;
                    SelectedStudentWorkItem.TextExtractedAt = DateTime.UtcNow;
                    SelectedStudentWorkItem.ProcessingState = "Extracted text available";
                }
                else if (string.Equals(result.Status, "NotSupported", StringComparison.OrdinalIgnoreCase))
                {
                    SelectedStudentWorkItem.ProcessingState = "Text extraction not supported";
                }
                else
                {
                    SelectedStudentWorkItem.ProcessingState = "Text extraction required";
                }

                // Fields are synced into the item before persisting, so the saved data includes
                // any privacy or feedback reset made above. The row is refreshed last.
                SyncCurrentStudentWorkItemFromFields();
                PersistStudentWorkProgress();
                RefreshStudentWorkItemRow(SelectedStudentWorkItem);

                if (updateStatusText)
                {
                    // On failure the service message is shown, or a fallback text when it is null.
                    StatusText = !result.Success
                        ? result.ErrorMessage ?? "Text extraction is required before Privacy Pass."
                        : "Text is ready. Privacy check runs automatically before feedback.";
                    if (result.Success)
                    {
                        _appStatusMessageService.ShowSuccess("Text extraction complete.", "evaluation-text-extraction", null, "Evaluation");
                    }
                    else
                    {
                        _appStatusMessageService.ShowError("Text extraction could not be completed.", "evaluation-text-extraction", null, "Evaluation");
                    }
                }

                return result;
            }
            finally
            {
                IsTextExtractionBusy = false;
                RaiseTextExtractionPropertiesChanged();
            }
        }

        /// <summary>
        /// Returns the trimmed raw text from the first non-blank source, in the same order as
        /// HasExtractedStudentWorkText, or an empty string when none has text.
        /// </summary>
        private string ResolveSelectedStudentWorkRawText()
        {
            if (!string.IsNullOrWhiteSpace(SelectedStudentWorkItem?.ExtractedText))
            {
                return SelectedStudentWorkItem.ExtractedText.Trim();
            }

            var sourceId = SelectedStudentWorkItem?.SourceReferenceId;
            if (string.IsNullOrWhiteSpace(sourceId))
            {
                return string.Empty;
            }

            var itemData = _contextItemDataRepository.GetByContextItemId(sourceId);
            if (!string.IsNullOrWhiteSpace(itemData?.ExtractedText))
            {
                return itemData.ExtractedText.Trim();
            }

            return FindContextItem(sourceId)?.ExtractedText?.Trim() ?? string.Empty;
        }

        private void RaiseTeachingMaterialDebugPropertiesChanged()
        {
            RaisePropertyChanged(nameof(TeachingMaterialReviewDebugProviderText));
            RaisePropertyChanged(nameof(TeachingMaterialReviewDebugEndpointText));
            RaisePropertyChanged(nameof(TeachingMaterialReviewDebugModelText));
            RaisePropertyChanged(nameof(TeachingMaterialReviewDebugTaskText));
            RaisePropertyChanged(nameof(TeachingMaterialReviewDebugEstimatedTokensText));
            RaisePropertyChanged(nameof(TeachingMaterialReviewDebugMaxOutputTokensText));
            RaisePropertyChanged(nameof(TeachingMaterialReviewDebugResultText));
            RaisePropertyChanged(nameof(TeachingMaterialReviewDebugSubjectText));
            RaisePropertyChanged(nameof(TeachingMaterialReviewDebugGradeLevelText));
            RaisePropertyChanged(nameof(TeachingMaterialReviewDebugClassroomText));
            RaisePropertyChanged(nameof(TeachingMaterialReviewDebugSequenceText));
            RaisePropertyChanged(nameof(TeachingMaterialReviewDebugLessonText));
            RaisePropertyChanged(nameof(TeachingMaterialReviewDebugLearningObjectiveText));
            RaisePropertyChanged(nameof(TeachingMaterialReviewDebugTargetText));
            RaisePropertyChanged(nameof(TeachingMaterialReviewDebugLessonScopeText));
            RaisePropertyChanged(nameof(TeachingMaterialReviewDebugPackagePreviewText));
            RaisePropertyChanged(nameof(TeachingMaterialReviewDebugPromptPreviewText));
            RaisePropertyChanged(nameof(TeachingMaterialReviewDebugParseText));
        }

        /// <summary>
        /// Only a TeachingMaterialReview snapshot targeting "LessonPlan" (any case) gets the scope
        /// lines; any other snapshot, or none, returns parseText unchanged. The original text comes
        /// first, followed by one "Name: value" line per field, joined with Environment.NewLine.
        /// </summary>
        private string AppendTeachingMaterialReviewScopeDiagnostics(string parseText)
        {
            var result = LastTeachingMaterialReviewDebugSnapshot;
            if (result is null
                || result.TaskKind != AiTaskKind.TeachingMaterialReview
                || !string.Equals(result.ReviewTargetType, "LessonPlan", StringComparison.OrdinalIgnoreCase))
            {
                return parseText;
            }

            var lines = new List<string>
            {
                parseText,
                $"ReviewLessonTargetLessonId: {result.ReviewLessonTargetLessonId}",
                $"ReviewLessonTargetSequenceId: {result.ReviewLessonTargetSequenceId}",
                $"ReviewLessonIncludedPhaseCount: {result.ReviewLessonIncludedPhaseCount}",
                $"ReviewLessonIncludedAttachmentCount: {result.ReviewLessonIncludedAttachmentCount}",
                $"ReviewLessonNeighborLessonsExcludedCount: {result.ReviewLessonNeighborLessonsExcludedCount}",
                $"ReviewLessonNeighborMaterialsExcludedCount: {result.ReviewLessonNeighborMaterialsExcludedCount}",
                $"ReviewLessonScopeMode: {result.ReviewLessonScopeMode}",
                $"LessonReviewFinalPhaseIds: {result.LessonReviewFinalPhaseIds}",
                $"LessonReviewFinalPhaseDurationSum: {result.LessonReviewFinalPhaseDurationSum}",
                $"LessonReviewFinalMaterialIds: {result.LessonReviewFinalMaterialIds}",
                $"LessonReviewRejectedForeignLessonIds: {result.LessonReviewRejectedForeignLessonIds}",
                $"LessonReviewRejectedWorksheetSectionCount: {result.LessonReviewRejectedWorksheetSectionCount}",
                $"LessonReviewRejectedSequencePlanRowCount: {result.LessonReviewRejectedSequencePlanRowCount}",
                $"LessonReviewPackageContainsWorksheetSections: {result.LessonReviewPackageContainsWorksheetSections}",
                $"LessonReviewPackageContainsPlanningWarnings: {result.LessonReviewPackageContainsPlanningWarnings}",
                $"LessonReviewDurationSource: {result.LessonReviewDurationSource}",
                $"LessonReviewGenericContextSuppressed: {result.LessonReviewGenericContextSuppressed}"
            };

            return string.Join(Environment.NewLine, lines);
        }

        private void RaiseStudentFeedbackDebugPropertiesChanged()
        {
            RaisePropertyChanged(nameof(StudentFeedbackDebugProviderText));
            RaisePropertyChanged(nameof(StudentFeedbackDebugEndpointText));
            RaisePropertyChanged(nameof(StudentFeedbackDebugModelText));
            RaisePropertyChanged(nameof(StudentFeedbackDebugProcessingModeText));
            RaisePropertyChanged(nameof(StudentFeedbackDebugTaskText));
            RaisePropertyChanged(nameof(StudentFeedbackDebugStudentDataText));
            RaisePropertyChanged(nameof(StudentFeedbackDebugPrivacyPassText));
            RaisePropertyChanged(nameof(StudentFeedbackDebugPrivacyReportText));
            RaisePropertyChanged(nameof(StudentFeedbackDebugEndpointLocalText));
            RaisePropertyChanged(nameof(StudentFeedbackDebugStandardsPresentText));
            RaisePropertyChanged(nameof(StudentFeedbackDebugStandardsMetadataOnlyText));
            RaisePropertyChanged(nameof(StudentFeedbackDebugSafetyText));
            RaisePropertyChanged(nameof(StudentFeedbackDebugEstimatedTokensText));
            RaisePropertyChanged(nameof(StudentFeedbackDebugParseText));
            RaisePropertyChanged(nameof(StudentFeedbackPromptPreviewText));
        }

        /// <summary>
        /// Matches ids case-insensitively among non-workspace context items. Returns null when the
        /// slot has no id or no item matches.
        /// </summary>
        private ContextItem? GetEvaluationStandardsContextItem()
        {
            var contextItemId = EvaluationStandardsSlot.ContextItemId;
            if (string.IsNullOrWhiteSpace(contextItemId))
            {
                return null;
            }

            return _contextItemRepository.GetAllNonWorkspace()
                .FirstOrDefault(item => string.Equals(item.Id, contextItemId, StringComparison.OrdinalIgnoreCase));
        }

        private static EvaluationSelectionOption CreateOption(string id, string displayText, string? secondaryText = null)
        {
            return new EvaluationSelectionOption
            {
                Id = id,
                DisplayText = displayText,
                SecondaryText = secondaryText
            };
        }

        /// <summary>
        /// A blank id selects the option whose Id is blank; any other id is matched
        /// case-insensitively. When nothing matches, the first option is used, and with an empty
        /// collection assign receives null despite the null-forgiving operator.
        /// </summary>
        private static void SelectOption(ObservableCollection<EvaluationSelectionOption> options, string? id, Action<EvaluationSelectionOption> assign)
        {
            var selected = string.IsNullOrWhiteSpace(id)
                ? options.FirstOrDefault(option => string.IsNullOrWhiteSpace(option.Id))
                : options.FirstOrDefault(option => string.Equals(option.Id, id, StringComparison.OrdinalIgnoreCase));

            assign(selected ?? options.FirstOrDefault()!);
        }

        /// <summary>
        /// Both a null option and an option with a blank Id map to null.
        /// </summary>
        private static string? EmptyOptionToNull(EvaluationSelectionOption? option)
        {
            return string.IsNullOrWhiteSpace(option?.Id) ? null : option.Id;
        }

        /// <summary>
        /// Trims and stores blank as null, so "  " becomes null and " a " becomes "a". A null
        /// argument throws on Trim.
        /// </summary>
        private static string? EmptyToNull(string value)
        {
            var trimmed = value.Trim();
            return string.IsNullOrWhiteSpace(trimmed) ? null : trimmed;
        }

        /// <summary>
        /// An explicit normalized status wins. Otherwise reviewed text gives "TeacherEdited" and
        /// draft text alone gives "DraftGenerated". For example, a null status with reviewed text
        /// "Revised" yields "TeacherEdited".
        /// </summary>
        private static string ResolveLoadedFeedbackReviewStatus(TeachingEvaluation evaluation)
        {
            var normalized = NorraVio.Models.StudentFeedbackReviewStatus.Normalize(evaluation.StudentFeedbackReviewStatus);
            if (!string.Equals(normalized, "None", StringComparison.OrdinalIgnoreCase))
            {
                return normalized;
            }

            if (!string.IsNullOrWhiteSpace(evaluation.StudentFeedbackReviewedText))
            {
                return "TeacherEdited";
            }

            return !string.IsNullOrWhiteSpace(evaluation.StudentFeedbackDraftText)
                ? "DraftGenerated"
                : "None";
        }

        /// <summary>
        /// The inverse of the loading rules: a normalized "None" becomes null for storage, and any
        /// other status is kept in its normalized form.
        /// </summary>
        private static string? FeedbackReviewStatusToNull(string? status)
        {
            var normalized = NorraVio.Models.StudentFeedbackReviewStatus.Normalize(status);
            return string.Equals(normalized, "None", StringComparison.OrdinalIgnoreCase)
                ? null
                : normalized;
        }

        /// <summary>
        /// Switching between student work review and teaching material review flips both
        /// visibilities and refreshes the teaching material feedback state.
        /// </summary>
        private void RaiseModePropertiesChanged()
        {
            RaisePropertyChanged(nameof(StudentWorkReviewVisibility));
            RaisePropertyChanged(nameof(TeachingMaterialReviewVisibility));
            RaiseTeachingMaterialFeedbackStateChanged();
        }
    }
}
