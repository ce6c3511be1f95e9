/*
 * Builds and sends the AI requests behind the material editor, and routes its output commands
 * (clipboard copy, DOCX export, print and package preview) to shared helpers. CreateVariationAsync
 * checks the services and the source material, then calls the variation service. It mirrors the
 * outcome into StatusText and VariationStatusText and into the debug fields, then opens the new
 * material in the wizard. BuildAiTaskRequest turns the wizard state into an AiTaskRequest: typed
 * fields plus a string Parameters map. It then runs a fixed chain of policy steps, and later steps
 * can overwrite keys that earlier steps wrote. BuildMaterialDraftContextBundle sizes a context
 * budget from the task's token limit, and it updates the context summary and token texts as a side
 * effect.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using NorraVio.Application.Ai;
using NorraVio.Models;
using NorraVio.Models.DocumentOutput;
using NorraVio.Services;
using NorraVio.WinUI.Models.Ai;
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Services;
using NorraVio.WinUI.Services.Ai;
using NorraVio.WinUI.Services.DocumentOutput;
using NorraVio.WinUI.Services.Materials;
using UglyToad.PdfPig;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.UI;
using Windows.UI.Text;
using Windows.System;
using Windows.UI.Core;
using MicrosoftDispatcherQueueHandler = Microsoft.UI.Dispatching.DispatcherQueueHandler;
using MicrosoftDispatcherQueuePriority = Microsoft.UI.Dispatching.DispatcherQueuePriority;
using WinRtDispatcherQueueHandler = Windows.System.DispatcherQueueHandler;

namespace NorraVio.WinUI.ViewModels
{
    public sealed partial class MaterialViewModel : ViewModelBase
    {
        /// <summary>
        /// Ask the local model for a worksheet/material variation.
        /// </summary>
        public async Task CreateVariationAsync(MaterialVariationRequest request)
        {
            // Guards against re-entry: a second call during a running variation returns silently.
            // The flag is raised only after the checks below pass and is lowered in finally.
            if (IsVariationBusy)
            {
                return;
            }

            // Both services are required. Each early exit writes the same message into StatusText
            // and VariationStatusText so both displays agree.
            if (_materialVariationService == null || _materialRepository == null)
            {
                StatusText = "Material variation is unavailable.";
                VariationStatusText = StatusText;
                return;
            }

            // The source id comes from the loaded-material id or the saved id through
            // FirstNonEmpty. If both are blank, the user is asked to save first.
            var sourceMaterialId = FirstNonEmpty(_sourceLoadedMaterialId, SavedMaterialId);
            if (string.IsNullOrWhiteSpace(sourceMaterialId))
            {
                StatusText = "Save the material before creating a variation.";
                VariationStatusText = StatusText;
                return;
            }

            // A null lookup ends the call before the busy flag is set, so no cleanup is needed on
            // this path.
            var sourceMaterial = _materialRepository.GetById(sourceMaterialId);
            if (sourceMaterial == null)
            {
                StatusText = "The source material could not be found.";
                VariationStatusText = StatusText;
                return;
            }

            try
            {
                // The flag is set inside try so that the finally block clears it even when the
                // service call throws.
                IsVariationBusy = true;
                StatusText = "Creating variation with eldeNor...";
                VariationStatusText = StatusText;

                // Mutates the caller's request object, replacing any SourceMaterialId it carried
                // with the id of the material actually loaded.
                request.SourceMaterialId = sourceMaterial.Id;
                // MaterialParts is copied with ToList, so the service works on a list that does
                // not change if the bound collection changes during the await.
                var result = await _materialVariationService.CreateVariationAsync(
                    sourceMaterial,
                    MaterialParts.ToList(),
                    request);

                // Assigned even when null, which clears the previous variation snapshot. The
                // shared AI debug fields below change only when a snapshot exists, so otherwise
                // they keep their earlier values.
                LastVariationDebugSnapshot = result.DebugSnapshot;
                if (result.DebugSnapshot != null)
                {
                    // Three outcomes: structured and repaired gives "Repaired", structured without
                    // repair gives "Success", and no structured output gives the fallback status
                    // with an empty detail.
                    LastStructuredParseStatus = result.UsedStructuredOutput
                        ? result.StructuredOutputWasRepaired
                            ? "Structured parse: Repaired"
                            : "Structured parse: Success"
                        : AiStructuredParseStatus.Fallback(string.Empty);
                    LastAiDebugSnapshot = result.DebugSnapshot;
                    AiDebugSummaryText = FormatAiDebugSummaryText(result.DebugSnapshot);
                    AiPromptPreviewText = result.DebugSnapshot.PromptPreview;
                    // Wraps the variation outcome in an AiTaskResult so the generic AI debug
                    // formatter can render it.
                    LastAiDebugText = FormatAiDebugText(new AiTaskResult
                    {
                        Success = result.Success,
                        ErrorMessage = result.ErrorMessage,
                        DebugSnapshot = result.DebugSnapshot
                    });
                    // Collapses the debug panel so the fresh details start closed.
                    IsAiDebugExpanded = false;
                }

                // A reported success without a new material id is treated as a failure, because
                // there would be nothing to navigate to. A null ErrorMessage falls back to a
                // generic text.
                if (!result.Success || string.IsNullOrWhiteSpace(result.NewMaterialId))
                {
                    StatusText = result.ErrorMessage ?? "Variation could not be created.";
                    VariationStatusText = StatusText;
                    return;
                }

                // An unstructured result still counts as created; only the wording tells the user
                // that structured parsing was unavailable.
                StatusText = result.UsedStructuredOutput
                    ? "Variation created with eldeNor."
                    : "Variation created, but structured parsing was not available.";
                VariationStatusText = StatusText;
                // Without a navigation service the status is still updated, but the user stays on
                // the current page.
                _navigationService?.NavigateToMaterialWizardForMaterial(result.NewMaterialId);
            }
            catch (Exception exception)
            {
                // Every exception maps to the generic Unknown message; the exception text is not
                // shown.
                StatusText = AiErrorMessageFormatter.Format(AiErrorKind.Unknown);
                VariationStatusText = StatusText;
            }
            finally
            {
                // Runs after every path inside try, including the early return on failure and the
                // catch, so the command becomes available again.
                IsVariationBusy = false;
            }
        }

        /// <summary>
        /// Clone to another context placeholder.
        /// </summary>
        public void CloneToPlaceholder()
        {
            // Only sets a status message; no other state changes.
            StatusText = "Clone to another context will be added later.";
        }

        public void ExportPlaceholder()
        {
            StatusText = "Export will be added later.";
        }

        /// <summary>
        /// The copy is synchronous; the completed Task lets the method match the async command
        /// signature used by the other output actions.
        /// </summary>
        public Task CopyStudentVersionToClipboardAsync()
        {
            CopyMaterialVersionToClipboard("Student", "Student version copied to clipboard.", "Could not copy material to clipboard.");
            return Task.CompletedTask;
        }

        public Task CopyTeacherVersionToClipboardAsync()
        {
            CopyMaterialVersionToClipboard("Teacher", "Teacher version copied to clipboard.", "Could not copy material to clipboard.");
            return Task.CompletedTask;
        }

        /// <summary>
        /// Delegates to the shared DOCX helper with student labels and the success and failure
        /// messages shown to the user.
        /// </summary>
        public Task ExportStudentVersionDocxAsync()
        {
            return ExportMaterialVersionDocxAsync("Student", "Student", "Student DOCX exported.", "Could not export DOCX.");
        }

        public Task ExportTeacherVersionDocxAsync()
        {
            return ExportMaterialVersionDocxAsync("Teacher", "Teacher", "Teacher DOCX exported.", "Could not export DOCX.");
        }

        public async Task PreviewPackageAsync()
        {
            // Content is taken from the combined output text, the generated draft or the raw
            // content text, in that order of preference through FirstNonEmpty.
            var materialContent = FirstNonEmpty(CombinedMaterialOutputText, GeneratedDraft, _contentText);
            if (string.IsNullOrWhiteSpace(materialContent))
            {
                StatusText = "There is no material content to preview yet.";
                return;
            }

            // Both packages are built from the same content string; only the version label
            // differs, and the preview shows them together.
            var outputs = new[]
            {
                BuildMaterialDocumentOutputPackage("Student", materialContent),
                BuildMaterialDocumentOutputPackage("Teacher", materialContent)
            };

            // The status and info message are set only after the preview call returns. An
            // exception from the preview propagates and leaves StatusText unchanged.
            await GetDocumentOutputPreviewService().ShowPreviewAsync(outputs, "Material Preview");
            StatusText = "Package preview opened.";
            _appStatusMessageService?.ShowInfo("Preview opened.", sourceArea: "Materials");
        }

        public Task PrintStudentVersionAsync()
        {
            return PrintMaterialVersionAsync("Student", "Student print preview opened.", "Could not open student print preview.");
        }

        public Task PrintTeacherVersionAsync()
        {
            return PrintMaterialVersionAsync("Teacher", "Teacher print preview opened.", "Could not open teacher print preview.");
        }
        /// <summary>
        /// Returns null when the planner or the context manager is missing, after resetting the
        /// summary text to "no items" and the token text to zero.
        /// </summary>
        private ContextBundle? BuildMaterialDraftContextBundle()
        {
            if (_contextPlannerService == null || _contextManagerViewModel == null)
            {
                ContextSummaryText = "No additional context items selected.";
                ContextTokenText = "0 estimated tokens";
                return null;
            }

            // The chain falls back to 4000 when it yields null. The context budget is the task
            // limit minus the same 1100 that is later passed as ReservedPromptTokens, with a floor
            // of 1200. For example, 4000 gives 2900, while 2000 gives 900, which is raised to
            // 1200.
            var generationMaxTokens = _aiProviderOptionsFactory?.CreateForTask(ResolveAiTaskKind()).MaxTokens ?? 4000;
            var requestContextBudget = Math.Max(1200, generationMaxTokens - 1100);
            var request = new ContextBundleRequest
            {
                TaskKind = "MaterialDraft",
                TaskIntent = ContextTaskIntent.DirectNewMaterialGeneration,
                CurrentScopeKind = ContextScopeKind.Material,
                ClassroomId = SelectedClassroomId,
                SequenceId = SelectedSequenceId,
                LessonId = SelectedLessonId,
                MaterialId = SavedMaterialId,
                RequestedOutputKind = FirstNonEmpty(WizardId, MaterialType),
                MaxTokenBudget = requestContextBudget,
                ReservedPromptTokens = 1100
            };
            // Visible context items are first filtered for the MaterialDraft prompt, and only the
            // items the filter includes reach the planner.
            var filteredCandidates = ContextPromptCandidateFilter.FilterContextItems(_contextManagerViewModel.GetVisibleContextItems(), "MaterialDraft");
            var bundle = _contextPlannerService.BuildBundle(request, filteredCandidates.IncludedItems);
            // Refreshes the context manager's own bundle preview after planning, so its display
            // follows the same task key.
            _contextManagerViewModel.RefreshBundlePreview("MaterialDraft");

            // An empty bundle is reported as no selection instead of as a zero-item plan.
            if (bundle.Items.Count == 0)
            {
                ContextSummaryText = "No additional context items selected.";
            }
            else
            {
                ContextSummaryText = $"Context planned: {bundle.Items.Count} item(s), {bundle.TotalEstimatedTokens} estimated tokens.";
            }

            // Shows the budget stored on the bundle, not the locally computed
            // requestContextBudget.
            ContextTokenText = $"{bundle.TotalEstimatedTokens} / {bundle.MaxTokenBudget} estimated tokens";
            return bundle;
        }

        /// <summary>
        /// Collects the wizard, classroom, sequence and lesson state into one request. Flags are
        /// computed once and written both as typed properties and as string parameters, so the two
        /// views of the request agree.
        /// </summary>
        private AiTaskRequest BuildAiTaskRequest(string topic)
        {
            var taskKind = ResolveAiTaskKind();
            // Only this comparison ignores case; the teacher-facing checks below use exact string
            // equality.
            var isDirectTextWizard = string.Equals(WizardId, "create-text", StringComparison.OrdinalIgnoreCase);
            // Board plans, image prompts and solution sheets are treated as teacher-facing, so no
            // student worksheet is requested for them.
            var isTeacherFacingMaterial = _intendedSkeletonId == "board-plan-v0"
                || WizardId == "image-prompt"
                || WizardId == "create-solution";
            var includeWorksheet = !isTeacherFacingMaterial;
            var includeFocus = ShouldIncludeFocus();
            var focusVisibleToStudents = includeFocus && ShouldShowFocusToStudents();
            var includeSolutions = ShouldIncludeSolution();
            var includeTeacherNotes = ShouldIncludeTeacherNotes();
            // For teacher-facing material the user's solution and notes choices are replaced.
            // create-solution gets solutions without teacher notes; the other two get teacher
            // notes without solutions.
            if (isTeacherFacingMaterial)
            {
                includeSolutions = WizardId == "create-solution";
                includeTeacherNotes = WizardId != "create-solution";
            }

            // Building a new request clears any stored recovery draft id.
            _recoveryDraftId = null;
            var includeDidacticRemarks = ShouldIncludeDidacticRemarks();
            // Didactic remarks are produced when either teacher notes or explicit remarks are
            // wanted. This flag later drives the prompt-slimming parameters.
            var produceDidacticRemarks = includeTeacherNotes || includeDidacticRemarks;
            var selectedOutputFormat = BuildSelectedOutputFormat(includeWorksheet, includeFocus, focusVisibleToStudents, includeSolutions, includeTeacherNotes, includeDidacticRemarks);
            var textComprehensionTaskType = ResolveTextComprehensionTaskType(WizardId, ItemsText, IdeasText, _sourceRegistryMicroWizardId, _intendedSkeletonId);
            // With no ideas entered, a default instruction is built from the topic; for example,
            // topic "Volcanoes" becomes "Create material for the topic: Volcanoes".
            var combinedIdeas = string.IsNullOrWhiteSpace(IdeasText)
                ? "Create material for the topic: " + topic
                : IdeasText.Trim();
            if (!string.IsNullOrWhiteSpace(MaterialIdeasText))
            {
                combinedIdeas += System.Environment.NewLine + "Suggested material ideas:" + System.Environment.NewLine + MaterialIdeasText.Trim();
            }

            // When the user confirmed generating without the source text, the instructions require
            // honesty about that and a teacher-facing warning in the output.
            if (GenerateWithoutSourceTextConfirmed)
            {
                combinedIdeas += System.Environment.NewLine + "Metadata-only source preflight: The source text was not available. Generate only if you can stay honest from title/topic/metadata; do not claim to have read the source. Include a teacher-facing warning: The source text was not available. These questions are based only on the title/topic and should be checked against the actual text.";
            }

            // Lookups run only for non-blank ids; a missing repository or id leaves the title
            // fields null.
            var sequence = string.IsNullOrWhiteSpace(SelectedSequenceId) ? null : _sequenceRepository?.GetById(SelectedSequenceId);
            var lesson = string.IsNullOrWhiteSpace(SelectedLessonId) ? null : _lessonRepository?.GetById(SelectedLessonId);
            // Verbosity is Lean for CreateText and GenericMaterialGeneration and Detailed for
            // every other task kind. Item counts are 0 or null when the wizard does not use them.
            var request = new AiTaskRequest
            {
                TaskKind = taskKind,
                ClassroomId = SelectedClassroomId,
                SequenceId = SelectedSequenceId,
                LessonId = SelectedLessonId,
                MaterialId = SavedMaterialId,
                UserInstructions = combinedIdeas,
                LearningObjective = LearningObjective,
                Subject = EffectiveSubject,
                TargetGroup = EffectiveTargetGroup,
                ClassroomName = _activeClassroom?.Name,
                GradeLevel = _activeClassroom?.GradeLevel?.Trim(),
                InstitutionType = _activeClassroom?.InstitutionType,
                PerformanceLevel = FirstNonEmpty(_activeClassroom?.PerformanceLevel, InheritedStudentLevel),
                InstructionLanguage = _activeClassroom?.InstructionLanguage,
                AddressingMode = _activeClassroom?.AddressingMode,
                FormalityLevel = _activeClassroom?.FormalityLevel,
                SchoolYear = _activeClassroom?.SchoolYear,
                Term = _activeClassroom?.Term,
                SequenceTitle = sequence?.Title,
                LessonTitle = lesson?.Title,
                ApproximateAgeRange = CreateApproximateAgeRange(_activeClassroom?.GradeLevel),
                DifficultyLevel = DifferentiationLevel,
                Tone = Tone,
                OutputFormat = selectedOutputFormat,
                RequestedItemCount = UsesNumberOfItems ? NumberOfItems : 0,
                SecondaryItemCount = UsesSecondaryNumberOfItems ? SecondaryNumberOfItems : null,
                ItemsText = ItemsText,
                MustHave = MustHaveText,
                MustNotHave = MustNotHaveText,
                IncludeStudentPage = includeWorksheet,
                IncludeFocus = includeFocus,
                FocusVisibleToStudents = focusVisibleToStudents,
                IncludeSolutions = includeSolutions,
                IncludeTeacherNotes = includeTeacherNotes,
                IncludeDidacticRemarks = includeDidacticRemarks,
                ProduceDidacticRemarks = produceDidacticRemarks,
                ContainsStudentData = false,
                AllowExternalProvider = false,
                PromptVerbosity = taskKind == AiTaskKind.CreateText || taskKind == AiTaskKind.GenericMaterialGeneration ? AiPromptVerbosity.Lean : AiPromptVerbosity.Detailed
            };
            // Parameters holds strings only, so booleans are written with ToString and appear as
            // "True" or "False".
            request.Parameters["GenerationContextSource"] = "ActiveContext";
            request.Parameters["Topic"] = topic;
            request.Parameters["WizardId"] = WizardId;
            request.Parameters["WizardSessionId"] = WizardSessionId;
            request.Parameters["MaterialAudience"] = isTeacherFacingMaterial ? "Teacher" : "Student";
            request.Parameters["StudentInteractionScope"] = _activitySocialForm ?? string.Empty;
            request.Parameters["SourceRegistryMicroWizardId"] = _sourceRegistryMicroWizardId;
            request.Parameters["IntendedSkeletonId"] = _intendedSkeletonId;
            // The live wizard id falls back to WizardId when no separate live id is set.
            request.Parameters["LiveWizardId"] = string.IsNullOrWhiteSpace(_liveWizardId) ? WizardId : _liveWizardId;
            // An explicit intent source wins. Otherwise it is "RegistryCard" when a registry
            // micro-wizard id exists, and "DirectLiveWizard" when none does.
            request.Parameters["SkeletonIntentSource"] = string.IsNullOrWhiteSpace(_skeletonIntentSource)
                ? string.IsNullOrWhiteSpace(_sourceRegistryMicroWizardId) ? "DirectLiveWizard" : "RegistryCard"
                : _skeletonIntentSource;
            request.Parameters["RegistryMicroWizardIntentReceived"] = (!string.IsNullOrWhiteSpace(_sourceRegistryMicroWizardId)).ToString();
            request.Parameters["TaskSubtypeId"] = SelectedTaskModeOption?.SubtypeId.Value ?? string.Empty;
            request.Parameters["SummaryMode"] = SelectedTaskModeOption?.ParameterValue ?? string.Empty;
            // Grammar focus text is sent only for the gap-fill grammar subtype; every other
            // subtype sends an empty string.
            request.Parameters["GapFillGrammarFocus"] = SelectedTaskModeOption?.SubtypeId == MaterialTaskSubtypeIds.GapFillGrammarFocus ? GapFillGrammarFocus.Trim() : string.Empty;
            // Mode parameters are scoped to their wizard sessions and default to "full-word" or
            // "overview" when no task mode is selected. Outside those sessions they are empty.
            request.Parameters["FormInsertionMode"] = WizardSessionId == "form-insertion" ? SelectedTaskModeOption?.ParameterValue ?? "full-word" : string.Empty;
            request.Parameters["ComparisonMode"] = WizardSessionId == "comparison-table" ? SelectedTaskModeOption?.ParameterValue ?? "overview" : string.Empty;
            // Written for every wizard; "supplied-claim" is used when no task mode is selected.
            request.Parameters["ThesisEvidenceMode"] = SelectedTaskModeOption?.ParameterValue ?? "supplied-claim";
            // A word bank before the exercise is requested only for the word-bank gap-fill
            // subtype; all others get "NoHints".
            request.Parameters["FillInTheGapHintMode"] = SelectedTaskModeOption?.SubtypeId == MaterialTaskSubtypeIds.GapFillWithWordBank ? "WordBankBeforeExercise" : "NoHints";
            request.Parameters["WizardTitle"] = WizardTitle;
            request.Parameters["WizardOutputExpectation"] = ResolveWizardOutputExpectation(WizardId);
            request.Parameters["GeneratedMaterialType"] = ResolveGeneratedMaterialType(WizardId);
            // The three task-type keys come from one resolution, so the raw value, the resolved
            // type and the reason stay consistent.
            request.Parameters["RequestedTaskTypeRaw"] = textComprehensionTaskType.Raw;
            request.Parameters["TextComprehensionTaskType"] = textComprehensionTaskType.ResolvedTaskType;
            request.Parameters["ResolvedTextComprehensionTaskType"] = textComprehensionTaskType.ResolvedTaskType;
            request.Parameters["TaskTypeResolutionReason"] = textComprehensionTaskType.Reason;
            request.Parameters["TrueFalseRulesIncluded"] = textComprehensionTaskType.SelectedForTrueFalseSkeleton.ToString();
            request.Parameters["QuestionsToTextRulesIncluded"] = textComprehensionTaskType.SelectedForShortAnswerSkeleton.ToString();
            request.Parameters["Length"] = Length;
            request.Parameters["MaterialType"] = MaterialType;
            // The create-text wizard gets the reading-text contract and a no-questions policy
            // unless questions are asked for; all other wizards get task-specific rules.
            request.Parameters["ResolvedGenerationContract"] = isDirectTextWizard ? "ReadingText" : "StandardMaterial";
            request.Parameters["QuestionPolicy"] = isDirectTextWizard ? "No questions/tasks unless explicitly requested." : "Task-specific";
            request.Parameters["LanguageEducationMode"] = _activeClassroom?.LanguageEducationMode ?? string.Empty;
            request.Parameters["LearningYear"] = InheritedLearningYear;
            request.Parameters["IncludeStudentPage"] = includeWorksheet.ToString();
            request.Parameters["IncludeFocus"] = includeFocus.ToString();
            // Several keys repeat the same flag, such as vocabulary with focus and the singular
            // and plural solution keys, so readers of either name see the same value.
            request.Parameters["IncludeVocabulary"] = includeFocus.ToString();
            request.Parameters["FocusVisibleToStudents"] = focusVisibleToStudents.ToString();
            request.Parameters["FocusVisibilityPolicy"] = FocusOutputMode;
            request.Parameters["IncludeSolution"] = includeSolutions.ToString();
            request.Parameters["IncludeSolutions"] = includeSolutions.ToString();
            request.Parameters["IncludeTeacherNotes"] = includeTeacherNotes.ToString();
            request.Parameters["IncludeDidacticRemarks"] = includeDidacticRemarks.ToString();
            request.Parameters["ProduceDidacticRemarks"] = produceDidacticRemarks.ToString();
            request.Parameters["DidacticRemarksRequested"] = includeDidacticRemarks.ToString();
            request.Parameters["FocusRequested"] = includeFocus.ToString();
            // Both slimming keys follow from produceDidacticRemarks: with remarks off, the prompt
            // is marked slimmed and the savings mode is "DidacticRemarksOff".
            request.Parameters["PromptSlimmedForNoDidacticRemarks"] = (!produceDidacticRemarks).ToString();
            request.Parameters["CompletionTokenSavingsMode"] = produceDidacticRemarks ? string.Empty : "DidacticRemarksOff";
            // Excluded parts are passed as empty strings for FormatParts to handle, so the array
            // shape stays fixed.
            request.Parameters["RequiredOutputParts"] = AiOutputPartOptions.FormatParts(new[] { includeWorksheet ? "StudentPage" : string.Empty, includeSolutions ? "Solution" : string.Empty });
            request.Parameters["OptionalOutputParts"] = AiOutputPartOptions.FormatParts(new[] { includeFocus ? "Focus" : string.Empty, includeTeacherNotes ? "TeacherNotes" : string.Empty, includeDidacticRemarks ? "DidacticRemarks" : string.Empty });
            // Written only for multiple-choice wizards that have a secondary count; for example, 4
            // yields "exactly 4 answer options".
            request.Parameters["AnswerOptionRule"] = IsMultipleChoiceWizard() && SecondaryNumberOfItems.HasValue
                ? $"Each multiple-choice question must have exactly {SecondaryNumberOfItems.Value} answer options."
                : string.Empty;
            // Invariant culture keeps the digits in the same format whatever the UI culture is.
            request.Parameters["RequestedItemCountFromNumericInput"] = (UsesNumberOfItems ? NumberOfItems : 0).ToString(System.Globalization.CultureInfo.InvariantCulture);
            request.Parameters["SecondaryItemCountFromNumericInput"] = UsesSecondaryNumberOfItems && SecondaryNumberOfItems.HasValue
                ? SecondaryNumberOfItems.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)
                : string.Empty;
            request.Parameters["CountInputClamped"] = _countInputClamped.ToString();
            request.Parameters["CountInputClampReason"] = _countInputClampReason;
            request.Parameters["MetadataOnlySourcePreflightChoice"] = GenerateWithoutSourceTextConfirmed ? "GenerateWithoutSourceText" : string.Empty;
            request.Parameters["MetadataOnlyOutputWarningRequired"] = GenerateWithoutSourceTextConfirmed.ToString();
            // Order matters. The exercise policy writes the language keys first. The review reset
            // can then read ResolvedInstructionLanguage and overwrite those keys. The
            // authoritative resolver runs last of the three, and the section contract is applied
            // after all parameters are set.
            ApplyExerciseLanguagePolicy(request, textComprehensionTaskType);
            ApplyReviewGuidedRevisionLanguageReset(request);
            ApplyResolvedLanguageSettings(request);
            MaterialGenerationRequirementsResolver.ApplyToRequest(request);
            ApplyDifferentiationProfile(request);
            ApplyReviewGuidedRevisionRequestParameters(request);
            // Points per answer default to 1 when no override is set.
            request.Parameters["WorksheetPointsPerAnswer"] = (PointsPerAnswerOverride ?? 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
            SectionedMaterialOutputContract.ApplyToRequest(request);
            return request;
        }

        /// <summary>
        /// Passes the active classroom, the effective subject and the three user language overrides
        /// to the resolver; the two remaining arguments are null.
        /// </summary>
        private void ApplyResolvedLanguageSettings(AiTaskRequest request)
        {
            AuthoritativeLanguageContractResolver.ResolveAndApply(
                request,
                _activeClassroom,
                EffectiveSubject,
                null,
                YourLanguageOverride,
                StudentInstructionLanguageOverride,
                TargetLanguageOverride,
                null);
        }

        /// <summary>
        /// Active only during a review-guided revision; otherwise no key is touched.
        /// </summary>
        private void ApplyReviewGuidedRevisionLanguageReset(AiTaskRequest request)
        {
            if (!_reviewGuidedRevision)
            {
                return;
            }

            // The subject is taken from the request, the effective subject, the classroom subject
            // id or the material type, and is recorded for the language contract.
            var resolvedSubject = FirstNonEmpty(request.Subject, EffectiveSubject, _activeClassroom?.SubjectId, MaterialType);
            request.Parameters["ResolvedSubjectForLanguageContract"] = resolvedSubject;
            // A foreign-language subject, or a teacher's explicit language request, keeps the
            // language handling already on the request; only the source of that decision is
            // recorded.
            if (LooksForeignLanguageSubject(resolvedSubject) || TeacherExplicitlyRequestsLanguageSubject(request))
            {
                request.Parameters["ReviewGuidedRevisionLanguageSource"] = "CurrentForeignLanguageSubjectOrTeacherInstruction";
                request.Parameters["PreviousWizardLanguageIgnored"] = false.ToString();
                return;
            }

            // The instruction language falls back through the request, the classroom and any value
            // an earlier step wrote, ending at "German".
            var instructionLanguage = FirstNonEmpty(
                request.InstructionLanguage,
                _activeClassroom?.InstructionLanguage,
                request.Parameters.TryGetValue("ResolvedInstructionLanguage", out var previousInstructionLanguage) ? previousInstructionLanguage : string.Empty,
                "German");
            // The student task language becomes German when either the instruction language or
            // LanguageCode is German; otherwise it equals the instruction language. The target
            // language is set to the same value.
            var studentTaskLanguage = IsGermanLanguageName(instructionLanguage) || IsGermanLanguageName(LanguageCode)
                ? "German"
                : instructionLanguage;
            request.Parameters["ResolvedStudentTaskLanguage"] = studentTaskLanguage;
            request.Parameters["ResolvedTargetLanguage"] = studentTaskLanguage;
            request.Parameters["ResolvedInstructionLanguage"] = instructionLanguage;
            request.Parameters["LanguageContractIncluded"] = true.ToString();
            request.Parameters["LanguageContractOverrideReason"] = "Review-guided revision resolved language fresh from the current non-foreign-language material/classroom.";
            request.Parameters["ReviewGuidedRevisionLanguageSource"] = "CurrentMaterialSubjectAndClassroom";
            request.Parameters["PreviousWizardLanguageIgnored"] = true.ToString();
        }

        /// <summary>
        /// Classifies the requested difficulty by keyword search over the joined difficulty,
        /// performance, instruction and item texts; null parts join as empty.
        /// </summary>
        private static void ApplyDifferentiationProfile(AiTaskRequest request)
        {
            var values = string.Join(" ", request.DifficultyLevel, request.PerformanceLevel, request.UserInstructions, request.ItemsText);
            // The easier keywords are tested first, so text that matches both lists resolves to
            // "Easier". Text matching neither list gives "Normal/Mixed".
            var profile = ContainsAnyTaskSignal(values, new[] { "easier", "easy", "einfach", "leicht", "support", "foundation" })
                ? "Easier"
                : ContainsAnyTaskSignal(values, new[] { "harder", "challenging", "challenge", "more difficult", "schwer", "anspruchsvoll", "vertiefung" })
                    ? "Harder"
                    : "Normal/Mixed";
            request.Parameters["ResolvedDifferentiationProfile"] = profile;
            request.Parameters["DifferentiationRulesIncluded"] = true.ToString();
            // The summary text is chosen from the profile, so the two keys always describe the
            // same level.
            request.Parameters["DifferentiationEffectSummary"] = profile switch
            {
                "Easier" => "Simpler wording, recognition formats, short concrete items, simple sentence structures, direct wording.",
                "Harder" => "More inference, justification, sequencing, distractor discrimination, still source-based.",
                _ => "Balanced global/detail mix with level-appropriate short-answer or recognition items."
            };
        }

        /// <summary>
        /// Sets the language contract for foreign-language exercise prompts and marks it as not
        /// included in all other cases.
        /// </summary>
        private static void ApplyExerciseLanguagePolicy(AiTaskRequest request, TextComprehensionTaskResolution taskResolution)
        {
            var wizardId = GetParameter(request, "WizardId");
            // A task counts as listening either by wizard id or by generated material type; this
            // only changes the policy reason text.
            var isListening = string.Equals(wizardId, "listening-comprehension", StringComparison.OrdinalIgnoreCase)
                || string.Equals(GetParameter(request, "GeneratedMaterialType"), "ListeningComprehension", StringComparison.OrdinalIgnoreCase);
            // Exercise-style means a generic or gap-fill task kind, one of the exercise wizards,
            // or a material type containing an exercise keyword.
            var isExerciseBuilder = request.TaskKind == AiTaskKind.GenericMaterialGeneration
                || request.TaskKind == AiTaskKind.FillInTheGap
                || IsExerciseWizard(wizardId)
                || ContainsAnyTaskSignal(GetParameter(request, "MaterialType") ?? string.Empty, new[] { "comprehension", "multiple", "choice", "fill-in", "gap", "matching", "sequencing", "true/false" });
            // The policy is evaluated as if no source context were present.
            var languagePolicy = GenerationLevelPolicy.Evaluate(request, sourceContextPresent: false);
            // Both conditions must hold. The reason text tells apart a non-language subject from a
            // language subject whose prompt is not exercise-style.
            if (!languagePolicy.IsForeignLanguageSubject || !isExerciseBuilder)
            {
                request.Parameters["LanguageContractIncluded"] = false.ToString();
                request.Parameters["LanguageContractOverrideReason"] = languagePolicy.IsForeignLanguageSubject
                    ? "Not an exercise-style material prompt."
                    : "Subject is not a detected foreign-language subject.";
                // Both exit paths record whether the teacher's must-not-have text bans reflexive
                // verbs.
                request.Parameters["ReflexiveVerbRestrictionSource"] = HasTeacherReflexiveVerbBan(request) ? "TeacherMustNotHave" : "GlobalPolicyRemoved";
                return;
            }

            var explicitLanguage = ResolveExplicitTaskLanguage(request);
            var requestedClassroomFacingTask = !string.IsNullOrWhiteSpace(explicitLanguage);
            var targetLanguage = FirstNonEmpty(languagePolicy.TargetLanguageContent, request.Subject, "target language");
            // This point is reached only for foreign-language subjects, so after an explicit
            // language the next candidate is the target language. Student content therefore
            // defaults to the target language unless a language was requested.
            var studentLanguage = FirstNonEmpty(explicitLanguage, languagePolicy.IsForeignLanguageSubject ? targetLanguage : null, languagePolicy.StudentInstructionLanguage, request.InstructionLanguage, targetLanguage);
            // These listening keys are written for every exercise-style request here, not only for
            // listening tasks.
            request.Parameters["RequestedListeningTaskTypeRaw"] = taskResolution.Raw;
            request.Parameters["ResolvedListeningTaskType"] = taskResolution.ResolvedTaskType;
            request.Parameters["ListeningTaskTypeResolutionReason"] = taskResolution.Reason;
            request.Parameters["ListeningSubtypeRulesIncluded"] = true.ToString();
            request.Parameters["ResolvedTargetLanguage"] = targetLanguage;
            request.Parameters["ResolvedStudentTaskLanguage"] = studentLanguage;
            // The instruction and teacher languages each fall back to "German" when neither the
            // policy nor the request supplies one.
            request.Parameters["ResolvedInstructionLanguage"] = FirstNonEmpty(languagePolicy.StudentInstructionLanguage, request.InstructionLanguage, "German");
            request.Parameters["ResolvedTeacherLanguage"] = FirstNonEmpty(languagePolicy.TeacherNotesLanguage, request.InstructionLanguage, "German");
            request.Parameters["LanguageContractIncluded"] = true.ToString();
            request.Parameters["LanguageContractOverrideReason"] = requestedClassroomFacingTask
                ? "User explicitly requested " + explicitLanguage + " task content."
                : "Foreign-language exercise defaults student task content to the target/source language.";
            request.Parameters["ExerciseLanguagePolicyReason"] = requestedClassroomFacingTask
                ? "Teacher explicitly requested classroom-language questions/options."
                : isListening
                    ? "Foreign-language listening task: stems, options, statements, and matching items stay in the target/source language by default."
                    : "Foreign-language exercise task: items, gaps, stems, options, statements, and fields stay in the target/source language by default.";
            request.Parameters["ExerciseLanguageRulesIncluded"] = true.ToString();
            request.Parameters["ReflexiveVerbRestrictionSource"] = HasTeacherReflexiveVerbBan(request) ? "TeacherMustNotHave" : "GlobalPolicyRemoved";
        }


        /// <summary>
        /// Six wizard ids count as exercises, compared without regard to case.
        /// </summary>
        private static bool IsExerciseWizard(string? wizardId)
        {
            return string.Equals(wizardId, "questions-to-text", StringComparison.OrdinalIgnoreCase)
                || string.Equals(wizardId, "text-comprehension", StringComparison.OrdinalIgnoreCase)
                || string.Equals(wizardId, "listening-comprehension", StringComparison.OrdinalIgnoreCase)
                || string.Equals(wizardId, "multiple-choice", StringComparison.OrdinalIgnoreCase)
                || string.Equals(wizardId, "fill-in-the-gap", StringComparison.OrdinalIgnoreCase)
                || string.Equals(wizardId, "matching", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Blank subjects are never treated as foreign-language. Otherwise the subject is matched
        /// against a fixed list of English and German names, including German as a foreign
        /// language.
        /// </summary>
        private static bool LooksForeignLanguageSubject(string? subject)
        {
            if (string.IsNullOrWhiteSpace(subject))
            {
                return false;
            }

            return ContainsAnyTaskSignal(subject, new[] { "French", "Franz", "francais", "français", "Latin", "Latein", "Spanish", "Spanisch", "English", "Englisch", "Italian", "Italienisch", "Deutsch als Fremdsprache", "German as foreign" });
        }
    }
}
