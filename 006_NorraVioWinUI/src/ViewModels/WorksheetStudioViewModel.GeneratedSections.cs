/*
 * Post-processes AI-generated worksheet sections and merges them into the worksheet's section
 * list. It decides the effective operation mode (replace, insert after the selection, improve the
 * selection or append) and derives the matching sort order. After parsing, it applies requested
 * item limits to material-linked sections, flags unlinked sections as generated custom content and
 * drops unrequested creative extras. Outcomes are written into the request's Parameters dictionary
 * and, when present, into LastAiDebugSnapshot. ApplyGeneratedSections can persist flagged custom
 * sections as new materials with parts, so the marking step has to run before the sections are
 * applied for those sections to be picked up.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using NorraVio.Models;
using NorraVio.WinUI.Models.Ai;
using NorraVio.WinUI.Models.Ai.Structured;
using NorraVio.WinUI.Services.Materials;

namespace NorraVio.WinUI.ViewModels;

public sealed partial class WorksheetStudioViewModel : ViewModelBase
{
    /// <summary>
    /// Builds one readable debug line per candidate intent, using the fallback text such as "none"
    /// when a field has no value.
    /// </summary>
    private static string FormatCandidateIntentDebugRow(AiDebugWorksheetCandidateMaterialIntent row) =>
        $"{FirstNonEmpty(row.Title, row.MaterialId)}: primary={FirstNonEmpty(row.PrimaryIntent, "none")}; likely={FirstNonEmpty(row.LikelyUses, "none")}; confidence={row.Confidence}; reason={FirstNonEmpty(row.Reason, "none")}";

    /// <summary>
    /// Shows the UI state before the run, the prompt decision and whether the state changed, so one
    /// line explains what happened to a context item.
    /// </summary>
    private static string FormatContextStateDebugRow(AiDebugWorksheetContextStateItem row) =>
        $"{FirstNonEmpty(row.Title, row.Id)} ({row.Id}): before={FirstNonEmpty(row.UiStateBefore, "unknown")}; prompt={FirstNonEmpty(row.PromptInclusionDecision, "not considered")}; changed={(row.StateChanged ? "yes" : "no")}; reason={FirstNonEmpty(row.Reason, "none")}";

    private static string FormatMaterialCandidateDecisionDebugRow(AiDebugWorksheetMaterialCandidateDecision row) =>
        $"{FirstNonEmpty(row.Title, row.Id)} ({row.Id}): before={FirstNonEmpty(row.UiStateBefore, "unknown")}; includedInPrompt={(row.IncludedInPrompt ? "yes" : "no")}; changed={(row.StateChanged ? "yes" : "no")}; reason={FirstNonEmpty(row.Reason, "none")}";

    /// <summary>
    /// Bindings read the debug text properties from LastAiDebugSnapshot, so after any snapshot
    /// field changes every dependent property is re-announced here.
    /// </summary>
    private void RaiseAiDebugDisplayPropertiesChanged()
    {
        RaisePropertyChanged(nameof(AiDebugProviderText));
        RaisePropertyChanged(nameof(AiDebugEndpointText));
        RaisePropertyChanged(nameof(AiDebugModelText));
        RaisePropertyChanged(nameof(AiDebugTaskText));
        RaisePropertyChanged(nameof(AiDebugEstimatedTokensText));
        RaisePropertyChanged(nameof(AiDebugMaxOutputTokensText));
        RaisePropertyChanged(nameof(AiDebugResultText));
        RaisePropertyChanged(nameof(AiDebugSubjectText));
        RaisePropertyChanged(nameof(AiDebugGradeLevelText));
        RaisePropertyChanged(nameof(AiDebugSchoolYearText));
        RaisePropertyChanged(nameof(AiDebugTermText));
        RaisePropertyChanged(nameof(AiDebugInstitutionTypeText));
        RaisePropertyChanged(nameof(AiDebugPerformanceLevelText));
        RaisePropertyChanged(nameof(AiDebugApproximateAgeRangeText));
        RaisePropertyChanged(nameof(AiDebugClassroomText));
        RaisePropertyChanged(nameof(AiDebugSequenceText));
        RaisePropertyChanged(nameof(AiDebugLessonText));
        RaisePropertyChanged(nameof(AiDebugLearningObjectiveText));
        RaisePropertyChanged(nameof(AiDebugEvaluationObjectivesText));
        RaisePropertyChanged(nameof(AiDebugResultMessageText));
        RaisePropertyChanged(nameof(AiDebugStructuredOutputText));
        RaisePropertyChanged(nameof(AiDebugStructuredParseText));
        RaisePropertyChanged(nameof(AiDebugLeanPromptText));
        RaisePropertyChanged(nameof(AiDebugWorksheetPackagingText));
    }

    /// <summary>
    /// An empty worksheet always gets ReplaceWorksheet, whatever mode is selected.
    /// </summary>
    private WorksheetAiOperationMode ResolveEffectiveWorksheetAiOperationMode()
    {
        if (WorksheetSections.Count == 0)
        {
            return WorksheetAiOperationMode.ReplaceWorksheet;
        }

        var selectedMode = SelectedWorksheetAiOperationMode;
        // Notes are searched together with GenerationInstructions, so an "add" phrase in either
        // one can soften a replace request.
        var instruction = NormalizeActivitySearchText(string.Join(" ", GenerationInstructions, Notes));
        // Example: with ReplaceWorksheet selected and the instruction "add a vocabulary task", the
        // result is InsertAfterSelectedSection when a section is selected, otherwise
        // AppendSections, so existing sections are not wiped.
        if (selectedMode == WorksheetAiOperationMode.ReplaceWorksheet &&
            ContainsAny(instruction, ["add", "append", "include", "fuge hinzu", "fuege hinzu", "erganze", "ergaenze", "ajoute", "ajouter", "insert", "einfugen", "einfuegen"]))
        {
            return SelectedWorksheetSection is not null
                ? WorksheetAiOperationMode.InsertAfterSelectedSection
                : WorksheetAiOperationMode.AppendSections;
        }

        return selectedMode;
    }

    /// <summary>
    /// Example with 5 sections and the selection at index 2: Replace gives 0, Insert gives 3,
    /// Improve gives 2, and anything else gives 5. If the selection is not in the list, IndexOf
    /// returns -1, so Insert yields 0 and Improve is clamped to 0.
    /// </summary>
    private int ResolveAiInsertionSortOrder(WorksheetAiOperationMode operationMode) => operationMode switch
    {
        WorksheetAiOperationMode.ReplaceWorksheet => 0,
        WorksheetAiOperationMode.InsertAfterSelectedSection when SelectedWorksheetSection is not null => WorksheetSections.IndexOf(SelectedWorksheetSection) + 1,
        WorksheetAiOperationMode.ImproveSelectedSection when SelectedWorksheetSection is not null => Math.Max(0, WorksheetSections.IndexOf(SelectedWorksheetSection)),
        _ => WorksheetSections.Count
    };

    /// <summary>
    /// Returns how many generated sections were applied. An empty input returns 0 and leaves the
    /// list and the selection untouched.
    /// </summary>
    private int ApplyGeneratedSections(IReadOnlyList<WorksheetSection> generatedSections, WorksheetAiOperationMode operationMode)
    {
        if (generatedSections.Count == 0)
        {
            return 0;
        }

        // Display properties are refreshed before the sections enter the bound collection, so new
        // rows appear with computed values.
        foreach (var section in generatedSections)
        {
            RefreshSectionDisplayProperties(section);
        }

        switch (operationMode)
        {
            case WorksheetAiOperationMode.ReplaceWorksheet:
                WorksheetSections.Clear();
                foreach (var section in generatedSections)
                {
                    WorksheetSections.Add(section);
                }

                SelectedWorksheetSection = WorksheetSections.FirstOrDefault();
                break;

            // Improve needs a selection; without one, the mode falls through to the default append
            // branch.
            case WorksheetAiOperationMode.ImproveSelectedSection when SelectedWorksheetSection is not null:
            {
                var selectedIndex = WorksheetSections.IndexOf(SelectedWorksheetSection);
                // If the selected section is no longer in the list, the generated sections are
                // appended at the end and the selection stays as it was.
                if (selectedIndex < 0)
                {
                    selectedIndex = WorksheetSections.Count;
                    foreach (var section in generatedSections)
                    {
                        WorksheetSections.Insert(selectedIndex++, section);
                    }

                    break;
                }

                // The first generated section takes over the selected section's Id, WorksheetId,
                // SortOrder and CreatedAt and replaces it in place. Example: selection at index 2
                // with 3 generated sections puts the first at index 2 and the others at indexes 3
                // and 4.
                var improved = generatedSections[0];
                improved.Id = SelectedWorksheetSection.Id;
                improved.WorksheetId = SelectedWorksheetSection.WorksheetId;
                improved.SortOrder = SelectedWorksheetSection.SortOrder;
                improved.CreatedAt = SelectedWorksheetSection.CreatedAt;
                WorksheetSections[selectedIndex] = improved;
                for (var i = 1; i < generatedSections.Count; i++)
                {
                    WorksheetSections.Insert(selectedIndex + i, generatedSections[i]);
                }

                SelectedWorksheetSection = improved;
                break;
            }

            case WorksheetAiOperationMode.InsertAfterSelectedSection when SelectedWorksheetSection is not null:
            {
                // If the selection is missing from the list, IndexOf gives -1 and insertion starts
                // at index 0.
                var insertIndex = WorksheetSections.IndexOf(SelectedWorksheetSection) + 1;
                foreach (var section in generatedSections)
                {
                    WorksheetSections.Insert(insertIndex++, section);
                }

                SelectedWorksheetSection = generatedSections.FirstOrDefault();
                break;
            }

            // Handles AppendSections, plus Improve or Insert when nothing is selected.
            default:
                foreach (var section in generatedSections)
                {
                    WorksheetSections.Add(section);
                }

                SelectedWorksheetSection = generatedSections.FirstOrDefault();
                break;
        }

        // Reordering and the refreshes run after every branch, so sort order, display values and
        // context slots match the new list.
        ReorderSections();
        RefreshWorksheetSectionDisplayProperties();
        RefreshWorksheetContextSlots();

        if (SaveGeneratedSectionsAsMaterials)
        {
            // Only sections flagged as generated custom sections that are still unlinked get
            // saved. ToList fixes that set before saving changes those same properties.
            foreach (var section in generatedSections
                         .Where(section => section.IsGeneratedCustomSection && string.IsNullOrWhiteSpace(section.MaterialId))
                         .ToList())
            {
                // updateStatus is false so that a batch save does not overwrite StatusText for
                // each section.
                SaveGeneratedSectionAsMaterial(section, updateStatus: false);
            }
        }

        return generatedSections.Count;
    }

    /// <summary>
    /// The structured-output path runs three steps in order: item limits, custom-section marking,
    /// then creative-extra suppression. Each step can add a warning to output.
    /// </summary>
    private void ApplyPostParsedWorksheetControls(
        AiStructuredWorksheetOutput output,
        IReadOnlyList<WorksheetSection> sections,
        AiTaskRequest request)
    {
        ApplyRequestedItemLimitToSections(sections, request, output);
        MarkGeneratedCustomSections(sections, request, output);
        SuppressUnrequestedCreativeSections(sections, request, output);
    }

    /// <summary>
    /// The fallback path has no parsed output, so warnings get a null output and no suppression is
    /// done.
    /// </summary>
    private void ApplyFallbackPostParsedWorksheetControls(
        IReadOnlyList<WorksheetSection> sections,
        AiTaskRequest request)
    {
        ApplyRequestedItemLimitToSections(sections, request, null);
        MarkGeneratedCustomSections(sections, request, null);
    }

    /// <summary>
    /// Compares the requested section count with the student-facing sections that were generated.
    /// It records both values and the mismatch flag, and returns a warning text, or "" when there
    /// is nothing to report.
    /// </summary>
    private string ApplyWorksheetSectionCountPostCheck(
        IReadOnlyList<WorksheetSection> sections,
        AiTaskRequest request,
        AiStructuredWorksheetOutput output)
    {
        var requestedSectionCount = GetRequestIntParameter(request, "RequestedWorksheetSectionCount");
        var generatedSectionCount = CountStudentFacingWorksheetSections(sections);
        // The generated count is recorded even when no count was requested.
        request.Parameters["WorksheetGeneratedSectionCount"] =
            generatedSectionCount.ToString(CultureInfo.InvariantCulture);
        if (LastAiDebugSnapshot is not null)
        {
            LastAiDebugSnapshot.RequestedWorksheetSectionCount = requestedSectionCount ?? 0;
            LastAiDebugSnapshot.WorksheetSectionPlanningNotesIncluded =
                GetRequestBooleanParameter(request, "WorksheetSectionPlanningNotesIncluded");
            LastAiDebugSnapshot.WorksheetGeneratedSectionCount = generatedSectionCount;
        }

        // A missing or non-positive request means there is nothing to compare, so the mismatch is
        // recorded as false.
        if (!requestedSectionCount.HasValue || requestedSectionCount.Value <= 0)
        {
            request.Parameters["WorksheetSectionCountMismatch"] = bool.FalseString;
            if (LastAiDebugSnapshot is not null)
            {
                LastAiDebugSnapshot.WorksheetSectionCountMismatch = false;
                RaiseAiDebugDisplayPropertiesChanged();
            }
            return "";
        }

        // Example: 4 requested, with 3 content sections plus a solution section, gives a count of
        // 3. That is a mismatch, and the warning reads "Requested 4 worksheet sections, but AI
        // generated 3."
        var mismatch = generatedSectionCount != requestedSectionCount.Value;
        request.Parameters["WorksheetSectionCountMismatch"] = mismatch.ToString();
        if (LastAiDebugSnapshot is not null)
        {
            LastAiDebugSnapshot.WorksheetSectionCountMismatch = mismatch;
            RaiseAiDebugDisplayPropertiesChanged();
        }

        if (!mismatch)
        {
            return "";
        }

        var warning =
            $"Requested {requestedSectionCount.Value} worksheet sections, but AI generated {generatedSectionCount}.";
        AddStructuredWorksheetWarning(output, warning);
        return warning;
    }

    /// <summary>
    /// Solution and teacher-notes sections are excluded so that they do not count toward the
    /// requested number.
    /// </summary>
    private static int CountStudentFacingWorksheetSections(IReadOnlyList<WorksheetSection> sections) =>
        sections.Count(section =>
            !IsSolutionSection(section) &&
            !IsTeacherNotesSection(section));

    /// <summary>
    /// Example: "x" becomes " Warning: x", with a leading space for appending to a sentence. A
    /// blank warning becomes "".
    /// </summary>
    private static string FormatInlineWarning(string warning) =>
        string.IsNullOrWhiteSpace(warning) ? "" : " Warning: " + warning;

    /// <summary>
    /// Applies a detected item limit only to sections that are linked to a material and have no
    /// positive ItemLimit and no ItemSelection, and only when that material supports slicing. Once
    /// a positive limit exists, the applied flag and count are written even when no section
    /// qualified.
    /// </summary>
    private void ApplyRequestedItemLimitToSections(
        IReadOnlyList<WorksheetSection> sections,
        AiTaskRequest request,
        AiStructuredWorksheetOutput? output)
    {
        var requestedItemLimit = GetRequestIntParameter(request, "WorksheetRequestedItemLimitDetected");
        if (!requestedItemLimit.HasValue || requestedItemLimit.Value <= 0)
        {
            return;
        }

        var requestedIntentIds = ParseRequestedActivityIntentIds(GetRequestParameter(request, "RequestedActivityIntents") ?? "");
        var applied = 0;
        foreach (var section in sections.Where(section =>
                     !string.IsNullOrWhiteSpace(section.MaterialId) &&
                     (section.ItemLimit is null || section.ItemLimit <= 0) &&
                     string.IsNullOrWhiteSpace(section.ItemSelection)))
        {
            // The filter above guarantees a non-blank MaterialId here.
            var materialId = section.MaterialId!;
            if (!ReferencedMaterialSupportsRequestedSlicing(materialId, requestedIntentIds))
            {
                continue;
            }

            // ItemLimit is set before points are calculated, so the calculator sees the new limit;
            // the old Points stay when the calculator returns null.
            section.ItemLimit = requestedItemLimit;
            section.Points = WorksheetPointCalculator.Calculate(
                section.SectionType,
                section.Content,
                section.ItemLimit,
                section.ItemSelection,
                PointsPerAnswerOverride) ?? section.Points;
            // Inline content and inline solution text are cleared, so the section relies on the
            // linked material. An existing solution reference id is kept; otherwise one is
            // resolved from the material.
            section.Content = "";
            section.SolutionReferenceId ??= ResolveMaterialSolutionReferenceId(materialId);
            section.SolutionReference = null;
            section.UpdatedAt = DateTime.UtcNow;
            RefreshSectionDisplayProperties(section);
            applied++;
        }

        // Example: a limit of 5 with one qualifying section stores "True" and "1".
        request.Parameters["WorksheetSectionItemLimitApplied"] = (applied > 0).ToString();
        request.Parameters["WorksheetSectionsWithItemLimit"] = applied.ToString();
        if (applied > 0)
        {
            request.Parameters["WorksheetSlicingReason"] =
                $"Applied requested item limit {requestedItemLimit} structurally after parsing.";
            AddStructuredWorksheetWarning(
                output,
                $"Applied requested item limit {requestedItemLimit} through linked material slicing.");
        }
    }

    /// <summary>
    /// Looks up the material in AvailableMaterials first (case-insensitive id), then in the
    /// repository. An unknown material or one without slicing support returns false.
    /// </summary>
    private bool ReferencedMaterialSupportsRequestedSlicing(
        string materialId,
        IReadOnlyList<string> requestedIntentIds)
    {
        var material = AvailableMaterials.FirstOrDefault(existing =>
                           string.Equals(existing.Id, materialId, StringComparison.OrdinalIgnoreCase))
                       ?? _materialRepository.GetById(materialId);
        if (material is null)
        {
            return false;
        }

        var descriptor = CreateWorksheetMaterialContextDescriptor(material);
        if (!descriptor.SupportsItemSlicing)
        {
            return false;
        }

        // With no requested intents, slicing support alone is enough.
        if (requestedIntentIds.Count == 0)
        {
            return true;
        }

        // Any one requested intent suffices, matched case-insensitively against the descriptor's
        // intents or through the broad kind mapping.
        var supported = descriptor.ActivityIntents
            .Select(intent => intent.IntentId)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        return requestedIntentIds.Any(intentId =>
            supported.Contains(intentId) ||
            IsBroadIntentSupportedByDescriptor(intentId, descriptor));
    }

    /// <summary>
    /// Maps broad intents to detected material kinds. Example: "VocabularyPractice" with kind
    /// "GapFill" returns true; an intent not listed returns false. The match is case-sensitive,
    /// unlike the hash-set lookup.
    /// </summary>
    private static bool IsBroadIntentSupportedByDescriptor(
        string intentId,
        WorksheetMaterialContextDescriptor descriptor) =>
        intentId switch
        {
            "VocabularyPractice" => descriptor.DetectedMaterialKind is "Matching" or "GapFill",
            "GrammarPractice" => descriptor.DetectedMaterialKind is "GapFill",
            "ReadingComprehension" => descriptor.DetectedMaterialKind is "MultipleChoice" or "TrueFalse" or "ShortAnswer" or "OpenQuestions",
            _ => false
        };

    /// <summary>
    /// Runs only when the request records missing material kinds. In that case every unlinked
    /// section that is neither a solution nor teacher notes is flagged as generated and savable.
    /// </summary>
    private void MarkGeneratedCustomSections(
        IReadOnlyList<WorksheetSection> sections,
        AiTaskRequest request,
        AiStructuredWorksheetOutput? output)
    {
        var missingKinds = GetRequestParameter(request, "MissingRequestedMaterialKinds") ?? "";
        if (string.IsNullOrWhiteSpace(missingKinds))
        {
            return;
        }

        var candidates = sections
            .Where(section => string.IsNullOrWhiteSpace(section.MaterialId))
            .Where(section => !IsSolutionSection(section) && !IsTeacherNotesSection(section))
            .ToList();
        if (candidates.Count == 0)
        {
            return;
        }

        foreach (var section in candidates)
        {
            section.IsGeneratedCustomSection = true;
            section.CanSaveAsMaterial = true;
            // An existing GeneratedRequestedKind is kept; otherwise the whole missing-kinds text
            // is stored.
            section.GeneratedRequestedKind = FirstNonEmpty(section.GeneratedRequestedKind, missingKinds);
            RefreshSectionDisplayProperties(section);
        }

        request.Parameters["WorksheetGeneratedCustomSections"] = candidates.Count.ToString();
        request.Parameters["WorksheetGeneratedCustomSectionKinds"] = missingKinds;
        // Records the save-as-material setting as it stands at marking time.
        request.Parameters["GeneratedCustomSectionSavedAsMaterial"] = SaveGeneratedSectionsAsMaterials.ToString();
        AddStructuredWorksheetWarning(
            output,
            "One or more sections were newly generated because no matching material candidate was found.");
    }

    /// <summary>
    /// Suppression applies only when exact material matches were available and extra sections are
    /// not allowed.
    /// </summary>
    private void SuppressUnrequestedCreativeSections(
        IReadOnlyList<WorksheetSection> sections,
        AiTaskRequest request,
        AiStructuredWorksheetOutput? output)
    {
        if (!GetRequestBooleanParameter(request, "WorksheetExactMaterialMatchesAvailable") ||
            GetRequestBooleanParameter(request, "ExtraSectionsAllowed"))
        {
            return;
        }

        var suppressed = sections
            .Where(section => string.IsNullOrWhiteSpace(section.MaterialId))
            .Where(IsLikelyUnrequestedCreativeExtraSection)
            .ToList();
        foreach (var section in suppressed)
        {
            // Sections are removed only when the list passed in is a List<WorksheetSection>. The
            // count and the warning are taken from the filtered set in either case.
            if (sections is List<WorksheetSection> mutable)
            {
                mutable.Remove(section);
            }
        }

        if (suppressed.Count == 0)
        {
            return;
        }

        request.Parameters["WorksheetExtraSectionsSuppressed"] = bool.TrueString;
        request.Parameters["ExtraSectionsGenerated"] = suppressed.Count.ToString();
        AddStructuredWorksheetWarning(
            output,
            $"Suppressed {suppressed.Count} unrequested creative extra section(s) because exact matching materials were available.");
    }

    /// <summary>
    /// Section type, title, instructions and content are normalized together and checked against
    /// creative-extra phrases such as text analysis or open questions.
    /// </summary>
    private static bool IsLikelyUnrequestedCreativeExtraSection(WorksheetSection section)
    {
        var value = NormalizeActivitySearchText(string.Join(
            " ",
            section.SectionType,
            section.Title,
            section.Instructions,
            section.Content));
        return ContainsAny(
            value,
            [
                "source text",
                "text analysis",
                "open question",
                "open questions",
                "reading text",
                "analysis",
                "teacher notes creative",
                "additional enrichment"
            ]);
    }

    /// <summary>
    /// Returns early only when a section is linked, not flagged and not savable, so an unlinked
    /// section is saved even without flags. Saving needs a user profile; without one, nothing is
    /// written.
    /// </summary>
    private void SaveGeneratedSectionAsMaterial(WorksheetSection section, bool updateStatus = true)
    {
        if (!section.IsGeneratedCustomSection && !section.CanSaveAsMaterial && !string.IsNullOrWhiteSpace(section.MaterialId))
        {
            if (updateStatus)
            {
                StatusText = "Selected section is already linked to a material.";
            }
            return;
        }

        var now = DateTime.UtcNow;
        // The id uses the "N" GUID format: 32 hex digits without hyphens. The material and its
        // parts all share it.
        var materialId = Guid.NewGuid().ToString("N");
        var title = ResolveUniqueGeneratedMaterialTitle(FirstNonEmpty(section.Title, "Generated worksheet section"));
        // Content is preferred for the student page, with Instructions as the fallback. The
        // summary uses the reverse order.
        var activityText = FirstNonEmpty(section.Content, section.Instructions);
        var solution = section.SolutionReference ?? "";
        var profile = _userProfileRepository.GetFirst();
        if (profile is null)
        {
            if (updateStatus)
            {
                StatusText = "Cannot save generated section as material because no user profile is available.";
            }
            return;
        }

        // Context ids pass through EmptyToNull, and the subject id comes from the loaded classroom
        // or falls back to "". The metadata records the source worksheet and the section id.
        var material = new Material
        {
            Id = materialId,
            UserProfileId = profile.Id,
            ClassroomId = EmptyToNull(ClassroomId),
            SequenceId = EmptyToNull(SequenceId),
            LessonId = EmptyToNull(LessonId),
            SubjectId = _loadedClassroom?.SubjectId ?? "",
            SubjectText = Subject,
            SchoolYear = SelectedSchoolYear,
            Title = title,
            MaterialType = MaterialType.Text,
            StudioMaterialType = FirstNonEmpty(
                section.GeneratedRequestedKind,
                section.SectionType,
                "Generated Worksheet Section"),
            TargetGroup = FirstNonEmpty(GradeLevel, "General learners"),
            LearningObjective = LearningObjectives,
            SourceType = MaterialSourceType.Manual,
            ContentText = activityText,
            SummaryText = FirstNonEmpty(section.Instructions, section.Content),
            MetadataJson = System.Text.Json.JsonSerializer.Serialize(new Dictionary<string, object?>
            {
                ["GeneratedFromWorksheetBuilder"] = true,
                ["CreatedFromWorksheetId"] = WorksheetId,
                ["GeneratedRequestedKind"] = section.GeneratedRequestedKind,
                ["DetectedMaterialKind"] = section.GeneratedRequestedKind,
                ["WorksheetSectionId"] = section.Id
            }),
            CreatedAt = now,
            UpdatedAt = now
        };
        // The parts get sort orders 1, 2 and 4. The Solution part exists only when the section
        // carried solution text.
        var parts = new List<MaterialPart>
        {
            CreateMaterialPart(materialId, "StudentPage", "Activity / Student Page", activityText, 1, now)
        };
        if (!string.IsNullOrWhiteSpace(solution))
        {
            parts.Add(CreateMaterialPart(materialId, "Solution", "Solution", solution, 2, now));
        }

        parts.Add(CreateMaterialPart(materialId, "TeacherNotes", "Teacher Notes", "Created from a Worksheet Builder generated custom section.", 4, now));

        // After saving, the parts are attached in memory and the material goes to the front of
        // AvailableMaterials, so later lookups by id find it without the repository.
        _materialRepository.SaveAggregate(material, parts, isNew: true);
        material.Parts = parts;
        AvailableMaterials.Insert(0, material);

        // The section is relinked to the new material and its flags are cleared, so a second save
        // takes the early return.
        section.MaterialId = materialId;
        // The solution reference points at the new material only when a Solution part was created.
        section.SolutionReferenceId = string.IsNullOrWhiteSpace(solution) ? null : materialId;
        section.SolutionReference = null;
        section.Content = "";
        section.IsGeneratedCustomSection = false;
        section.CanSaveAsMaterial = false;
        RefreshSection(section);
        if (LastAiDebugSnapshot is not null)
        {
            LastAiDebugSnapshot.WorksheetCustomSectionsSavedAsMaterials++;
            // Builds a comma-separated id list. Example: an empty list plus "abc" gives "abc";
            // then adding "def" gives "abc, def".
            LastAiDebugSnapshot.GeneratedMaterialIds =
                FirstNonEmpty(LastAiDebugSnapshot.GeneratedMaterialIds, materialId) == materialId
                    ? materialId
                    : LastAiDebugSnapshot.GeneratedMaterialIds + ", " + materialId;
            RaiseAiDebugDisplayPropertiesChanged();
        }

        if (updateStatus)
        {
            StatusText = $"Generated section saved as material \"{title}\".";
            _appStatusMessageService.ShowSuccess(
                $"Generated section saved as material \"{title}\".",
                null,
                null,
                "Worksheets");
        }
    }

    /// <summary>
    /// Creates one part with a fresh id, and both timestamps set to the caller's shared now value.
    /// </summary>
    private static MaterialPart CreateMaterialPart(
        string materialId,
        string partKind,
        string title,
        string content,
        int sortOrder,
        DateTime now)
    {
        return new MaterialPart
        {
            Id = Guid.NewGuid().ToString("N"),
            MaterialId = materialId,
            PartKind = partKind,
            Title = title,
            Content = content,
            SortOrder = sortOrder,
            CreatedAt = now,
            UpdatedAt = now
        };
    }
}
