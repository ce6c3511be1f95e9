/*
 * Turns the current draft into saved Material records and into exported documents, and decides
 * which optional sections (didactic remarks, teacher notes, focus) the selected output format
 * implies. Both save paths follow the same order. They check the prerequisites, split the draft
 * into parts and rebuild the combined text from them, build the Material, optionally add summary
 * metadata, pick a title that is unique in its scope, write the aggregate, and then reset view
 * state. Clipboard, DOCX and print take content from CombinedMaterialOutputText, then
 * GeneratedDraft, then _contentText. They wrap it in a document package built from a transient
 * Material that is never stored. LastAiDebugSnapshot, SavedMaterialId and _sourceLoadedMaterialId
 * are shared between saving and exporting.
 */
using System.Linq;
using NorraVio.Models;
using NorraVio.WinUI.Services;
using NorraVio.WinUI.Services.Materials;

namespace NorraVio.WinUI.ViewModels;

public sealed partial class MaterialViewModel : ViewModelBase
{
    private bool ShouldIncludeDidacticRemarks()
    {
        // Matches the format label exactly and case-sensitively, so any label not listed, such as
        // "Student page + teacher notes", yields false.
        return OutputFormat switch
        {
            "Student version + didactic remarks" => true,
            "Student version + focus + solutions + didactic remarks" => true,
            "Teacher version" => true,
            "Student page + didactic remarks" => true,
            "Student page + teacher notes + didactic remarks" => true,
            "Student page + solution + didactic remarks" => true,
            "Full teaching package" => true,
            _ => false
        };
    }

    private bool ShouldIncludeTeacherNotes()
    {
        // Overlaps only partly with the didactic-remarks list: "Student version + didactic
        // remarks" gets remarks but no teacher notes, while "Student page + teacher notes" gets
        // notes but no remarks.
        return OutputFormat == "Teacher version"
            || OutputFormat == "Student page + teacher notes"
            || OutputFormat == "Student page + teacher notes + didactic remarks"
            || OutputFormat == "Full teaching package";
    }

    private bool ShouldIncludeFocus()
    {
        // Any one condition is enough. Non-blank ItemsText or a keyword hit includes focus even
        // when FocusOutputMode is "Off", because "Off" is not tested here. The "focus" check is
        // case-insensitive, so "Student version + focus + solutions + didactic remarks" qualifies.
        return FocusOutputMode is "Teacher-only" or "Student-visible support"
            || OutputFormat.Contains("focus", StringComparison.OrdinalIgnoreCase)
            || !string.IsNullOrWhiteSpace(ItemsText)
            || FocusAutoPolicyRequestsFocus();
    }

    private bool ShouldShowFocusToStudents()
    {
        // An explicit mode decides on its own. Any other mode value falls through to the keyword
        // policy below.
        if (FocusOutputMode == "Student-visible support")
        {
            return true;
        }
        if (FocusOutputMode is "Teacher-only" or "Off")
        {
            return false;
        }
        // Example: MaterialType "Vocabulary practice" contains "practice", which makes focus
        // student-visible. If ItemsText also contains "quiz", the assessment check turns it back
        // to false.
        return FocusAutoPolicyRequestsStudentVisibleFocus() && !FocusAutoPolicyIsAssessmentLike();
    }

    private bool FocusAutoPolicyRequestsFocus()
    {
        // string.Join treats null entries as empty strings, so unset fields add only separating
        // spaces and the haystack is never null.
        var haystack = string.Join(" ", new[]
        {
            WizardId,
            MaterialType,
            ItemsText,
            IdeasText,
            LearningObjective,
            OutputFormat
        });
        // Matching is by case-insensitive substring, not whole word. For example, "learn" also
        // matches "learning" and "terms" matches "determs".
        return ContainsAny(
            haystack,
            "vocabulary",
            "vocabulaire",
            "vokabel",
            "wortschatz",
            "grammar",
            "grammatik",
            "focus",
            "key concept",
            "concepts",
            "terms",
            "scaffold",
            "support",
            "hilfen",
            "üben",
            "ueben",
            "practice",
            "learn");
    }

    private bool FocusAutoPolicyIsAssessmentLike()
    {
        // LearningObjective is left out here, so an objective such as "prepare for the exam" does
        // not by itself make the material count as an assessment.
        var haystack = string.Join(" ", new[]
        {
            WizardId,
            MaterialType,
            ItemsText,
            IdeasText,
            OutputFormat
        });
        return ContainsAny(
            haystack,
            "test",
            "quiz",
            "check",
            "abfragen",
            "klassenarbeit",
            "leistungsüberprüfung",
            "leistungsueberpruefung",
            "exam",
            "assessment");
    }

    private bool FocusAutoPolicyRequestsStudentVisibleFocus()
    {
        var haystack = string.Join(" ", new[]
        {
            WizardId,
            MaterialType,
            ItemsText,
            IdeasText,
            LearningObjective,
            OutputFormat
        });
        // Only these words make focus student-visible. A hit on "vocabulary" or "grammar" alone
        // includes focus but keeps it teacher-only when the mode is automatic.
        return ContainsAny(
            haystack,
            "scaffold",
            "support",
            "hilfen",
            "üben",
            "ueben",
            "practice",
            "learn",
            "word bank",
            "wortbank",
            "aide",
            "aides");
    }

    private static bool ContainsAny(string value, params string[] needles)
    {
        // Ordinal, case-insensitive substring test. It is true as soon as one needle occurs, and
        // false when no needles are passed.
        return needles.Any(needle => value.Contains(needle, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Parts are always emitted in a fixed order (student page, solution, focus, teacher notes,
    /// didactic remarks), which is not the parameter order. Example: (true, true, false, false,
    /// false, true) gives "Student page + teacher-only focus + didactic remarks".
    /// </summary>
    private static string BuildSelectedOutputFormat(
        bool includeStudentPage,
        bool includeFocus,
        bool focusVisibleToStudents,
        bool includeSolutions,
        bool includeTeacherNotes,
        bool includeDidacticRemarks)
    {
        var parts = new List<string>();
        if (includeStudentPage)
        {
            parts.Add("Student page");
        }

        if (includeSolutions)
        {
            parts.Add("solution");
        }

        if (includeFocus)
        {
            parts.Add(focusVisibleToStudents ? "student-visible focus" : "teacher-only focus");
        }

        if (includeTeacherNotes)
        {
            parts.Add("teacher notes");
        }

        if (includeDidacticRemarks)
        {
            parts.Add("didactic remarks");
        }

        // With every flag false the result is a placeholder label rather than an empty string.
        return parts.Count == 0 ? "No output parts selected" : string.Join(" + ", parts);
    }

    /// <summary>
    /// Renders the context items as a dash list. Each entry is "- Name: Decision", followed by an
    /// indented Reason line and an indented quoted Preview line, each only when non-blank. A blank
    /// line ends the section. A null bundle and an empty bundle both give the one-line "none
    /// selected" text.
    /// </summary>
    private static string BuildContextUsedSection(NorraVio.WinUI.Models.ContextBundle? contextBundle)
    {
        if (contextBundle is null || contextBundle.Items.Count == 0)
        {
            return "- No additional context items selected.\n\n";
        }

        var builder = new System.Text.StringBuilder();
        foreach (var item in contextBundle.Items)
        {
            builder.Append("- ");
            builder.Append(item.DisplayName);
            builder.Append(": ");
            builder.Append(item.InclusionDecision);
            if (!string.IsNullOrWhiteSpace(item.Reason))
            {
                // Ends the header line before the reason. The AppendLine after this block then
                // ends whichever line was written last.
                builder.AppendLine();
                builder.Append("  Reason: ");
                builder.Append(item.Reason);
            }
            builder.AppendLine();
            if (!string.IsNullOrWhiteSpace(item.Preview))
            {
                builder.Append("  Preview: \"");
                builder.Append(item.Preview);
                builder.AppendLine("\"");
            }
        }
        builder.AppendLine();
        return builder.ToString();
    }

    public Task<string?> SaveMaterialAsync()
    {
        return SaveAsync();
    }

    public Task<string?> SaveAsCopyAsync()
    {
        // Always inserts a new record with a fresh id, even when the draft is already saved. The
        // previous record stays unchanged.
        return InsertNewMaterialAsync("Material saved as copy.");
    }

    /// <summary>
    /// Does its work synchronously and returns a completed task. The result is the saved material
    /// id, or null on any failure.
    /// </summary>
    private Task<string?> OverwriteCurrentMaterialAsync(string materialId)
    {
        // Cleared first so that every early return or failure leaves it null rather than pointing
        // at an earlier save.
        LastSavedMaterialId = null;

        if (!ValidateMaterialSavePrerequisites())
        {
            return Task.FromResult<string?>(null);
        }

        try
        {
            var existingMaterial = _materialRepository.GetById(materialId);
            // A missing record is reported as a failure. There is no fallback to inserting a new
            // one.
            if (existingMaterial is null)
            {
                SaveStatusText = "Material could not be saved.";
                StatusText = "Saved material could not be found.";
                return Task.FromResult<string?>(null);
            }

            // When parts come back, the stored content is rebuilt from them so that Content and
            // parts agree. When none come back, the raw draft is used and parts are prepared again
            // from it.
            var partsToSave = PrepareMaterialPartsForSave(existingMaterial.Id, GeneratedDraft);
            var combinedOutput = partsToSave.Count > 0
                ? GetMaterialPackageBuilder().BuildCombinedOutputText(partsToSave)
                : GeneratedDraft;

            if (partsToSave.Count == 0)
            {
                partsToSave = PrepareMaterialPartsForSave(existingMaterial.Id, combinedOutput);
            }

            // preserveVariationMetadata keeps SourceMaterialId, VariationKind and
            // VariationInstructions. The existing record also supplies CreatedAt, the owner and
            // the source fields.
            var material = BuildMaterialForSave(existingMaterial.Id, existingMaterial, combinedOutput, preserveVariationMetadata: true);
            // Runs before the uniqueness step, so any summary metadata records the title as
            // resolved and not its possibly suffixed form.
            ApplyMaterialSummaryV0MetadataIfNeeded(material, partsToSave);
            // The candidate's own id is excluded from the clash check, so re-saving under an
            // unchanged title does not gain a "(2)" suffix.
            material.Title = CreateUniqueMaterialTitle(material.Title, material);

            ApplicationLifecycleDiagnostics.Write(
                "material-save-started",
                _diagnosticInstanceId,
                material.Id);

            // The last argument is false here, while the insert path passes true.
            _materialRepository.SaveAggregate(material, partsToSave, false);

            ApplicationLifecycleDiagnostics.Write(
                "material-update-saved",
                _diagnosticInstanceId,
                material.Id);

            RegisterSavedMaterialContextItem(material);

            // Topic takes the final title, so a later save resolves the same title again instead
            // of re-deriving one.
            Topic = material.Title;
            SetMaterialParts(partsToSave, "Saved material package.");
            SetDraftText(combinedOutput, false);
            SavedMaterialId = material.Id;
            LastSavedMaterialId = material.Id;
            _sourceLoadedMaterialId = null;
            IsOpenedAsCopy = false;
            SaveStatusText = "Material saved.";
            StatusText = "Material saved.";
            _appStatusMessageService?.ShowSuccess("Material saved.", sourceArea: "Materials");
            CanSave = !string.IsNullOrWhiteSpace(GeneratedDraft);
            IsDraftDirty = false;

            // Removes only the session draft id built after the state above was updated. The
            // insert path also removes the id captured before saving.
            _sessionDraftRegistry?.Remove(BuildSessionDraftId());
            _isEditingSavedMaterialCopy = false;
            RaisePropertyChanged(nameof(CanVaryMaterial));
            return Task.FromResult<string?>(material.Id);
        }
        catch (Exception)
        {
            SaveStatusText = "Material could not be saved. Your changes are still available to retry.";
            StatusText = "Material could not be saved.";
            _appStatusMessageService?.ShowError(
                "Material could not be saved.",
                "material-save",
                sourceArea: "Materials");
        }

        return Task.FromResult<string?>(null);
    }

    private Task<string?> InsertNewMaterialAsync(string successMessage)
    {
        // Captured before SavedMaterialId and related state change, so the pre-save session entry
        // can still be removed from DraftSnapshots and the registry afterwards.
        var draftSessionId = BuildSessionDraftId();
        LastSavedMaterialId = null;

        if (!ValidateMaterialSavePrerequisites())
        {
            return Task.FromResult<string?>(null);
        }

        try
        {
            // Kept only to detect whether deduplication renamed the material, for the status
            // message below.
            var requestedTitle = ResolveMaterialTitleForSave(GeneratedDraft);
            // The "N" format yields 32 hex digits without hyphens. The export path parses this
            // form back with Guid.TryParse.
            var materialId = Guid.NewGuid().ToString("N");

            var partsToSave = PrepareMaterialPartsForSave(materialId, GeneratedDraft);
            var combinedOutput = partsToSave.Count > 0
                ? GetMaterialPackageBuilder().BuildCombinedOutputText(partsToSave)
                : GeneratedDraft;

            if (partsToSave.Count == 0)
            {
                partsToSave = PrepareMaterialPartsForSave(materialId, combinedOutput);
            }

            var material = BuildMaterialForSave(materialId, null, combinedOutput, preserveVariationMetadata: false);
            ApplyMaterialSummaryV0MetadataIfNeeded(material, partsToSave);
            material.Title = CreateUniqueMaterialTitle(material.Title, material);

            ApplicationLifecycleDiagnostics.Write(
                "material-save-started",
                _diagnosticInstanceId,
                material.Id);

            _materialRepository.SaveAggregate(material, partsToSave, true);

            ApplicationLifecycleDiagnostics.Write(
                "material-insert-saved",
                _diagnosticInstanceId,
                material.Id);

            RegisterSavedMaterialContextItem(material);

            Topic = material.Title;
            SetMaterialParts(partsToSave, "Saved material package.");
            SetDraftText(combinedOutput, false);
            SavedMaterialId = material.Id;
            LastSavedMaterialId = material.Id;
            _sourceLoadedMaterialId = null;
            IsOpenedAsCopy = false;
            SaveStatusText = successMessage;
            // The comparison is culture-sensitive and case-sensitive. Example: if "Fractions"
            // already exists in the same scope, the title becomes "Fractions (2)" and the status
            // text ends with "Duplicate title avoided: saved as "Fractions (2)"."
            StatusText = string.Equals(material.Title, requestedTitle, StringComparison.CurrentCulture)
                ? successMessage
                : successMessage + " Duplicate title avoided: saved as \"" + material.Title + "\".";
            CanSave = !string.IsNullOrWhiteSpace(GeneratedDraft);
            IsDraftDirty = false;

            _sessionDraftRegistry?.Remove(BuildSessionDraftId());
            DraftSnapshots.Remove(draftSessionId);
            _sessionDraftRegistry?.Remove(draftSessionId);
            _isEditingSavedMaterialCopy = false;
            RaisePropertyChanged(nameof(CanVaryMaterial));
            return Task.FromResult<string?>(material.Id);
        }
        catch (Exception)
        {
            SaveStatusText = "Material could not be saved. Your changes are still available to retry.";
            StatusText = "Material could not be saved.";
            _appStatusMessageService?.ShowError(
                "Material could not be saved.",
                "material-save",
                sourceArea: "Materials");
        }

        return Task.FromResult<string?>(null);
    }

    /// <summary>
    /// Checks run in this order: empty draft, missing repositories, missing user profile. Only the
    /// empty-draft case disables CanSave. Both save paths depend on this passing before
    /// BuildMaterialForSave uses its null-forgiving accesses.
    /// </summary>
    private bool ValidateMaterialSavePrerequisites()
    {
        if (string.IsNullOrWhiteSpace(GeneratedDraft))
        {
            SaveStatusText = "Generate or enter material content before saving.";
            StatusText = SaveStatusText;
            CanSave = false;
            return false;
        }

        if (_materialRepository is null || _subjectRepository is null || _userProfileRepository is null)
        {
            SaveStatusText = "Material storage is unavailable.";
            StatusText = SaveStatusText;
            return false;
        }

        var userProfile = _userProfileRepository.GetFirst();
        if (userProfile is null)
        {
            SaveStatusText = "Material storage is unavailable.";
            StatusText = SaveStatusText;
            return false;
        }

        return true;
    }

    /// <summary>
    /// Requires ValidateMaterialSavePrerequisites to have passed, since the user profile is
    /// dereferenced with "!". Classroom, sequence and lesson ids captured at generation time take
    /// precedence over the current selections.
    /// </summary>
    private Material BuildMaterialForSave(string materialId, Material? existingMaterial, string combinedOutput, bool preserveVariationMetadata)
    {
        var userProfile = _userProfileRepository!.GetFirst()!;
        var subjectName = EffectiveSubject;
        var subject = EnsureSubject(subjectName);
        var now = DateTime.UtcNow;
        // New materials are marked Manual. Overwrites keep the stored source type.
        var sourceType = existingMaterial?.SourceType ?? MaterialSourceType.Manual;

        // MaterialType is always the Text enum value. The studio label lives in
        // StudioMaterialType, defaulting to "Explanation", and Length and Tone default to "Medium"
        // and "Clear and simple".
        return new Material
        {
            Id = materialId,
            UserProfileId = existingMaterial?.UserProfileId ?? userProfile.Id,
            ClassroomId = _generatedClassroomId ?? SelectedClassroomId,
            SequenceId = _generatedSequenceId ?? SelectedSequenceId,
            LessonId = _generatedLessonId ?? SelectedLessonId,
            Title = ResolveMaterialTitleForSave(combinedOutput),
            SubjectId = subject.Id,
            SubjectText = subjectName,
            SchoolYear = FirstNonEmpty(_activeClassroom?.SchoolYear, existingMaterial?.SchoolYear),
            Content = combinedOutput,
            MaterialType = NorraVio.Models.MaterialType.Text,
            StudioMaterialType = EmptyToDefault(MaterialType, "Explanation"),
            TargetGroup = EffectiveTargetGroup,
            Length = EmptyToDefault(Length, "Medium"),
            Tone = EmptyToDefault(Tone, "Clear and simple"),
            LearningObjective = LearningObjective,
            SourceType = sourceType,
            LanguageCode = existingMaterial?.LanguageCode,
            SummaryText = CreateSummaryPreview(combinedOutput),
            SourceUrl = existingMaterial?.SourceUrl,
            SourcePath = existingMaterial?.SourcePath,
            OcrConfidence = existingMaterial?.OcrConfidence,
            TagsJson = existingMaterial?.TagsJson,
            MetadataJson = NorraVio.WinUI.Services.Materials.MaterialPointsPerAnswerMetadata.Write(
                existingMaterial?.MetadataJson,
                PointsPerAnswerOverride ?? NorraVio.WinUI.Services.Materials.MaterialPointsPerAnswerMetadata.Read(existingMaterial?.MetadataJson)),
            SourceMaterialId = preserveVariationMetadata ? existingMaterial?.SourceMaterialId : null,
            VariationKind = preserveVariationMetadata ? existingMaterial?.VariationKind : null,
            VariationInstructions = preserveVariationMetadata ? existingMaterial?.VariationInstructions : null,
            IsArchived = existingMaterial?.IsArchived ?? false,
            CreatedAt = existingMaterial?.CreatedAt ?? now,
            UpdatedAt = now
        };
    }

    /// <summary>
    /// Runs only when the last AI run used sectioned plain-text output that parsed successfully.
    /// Any one of the three ids must name the multiple-choice test. It writes the summary into
    /// MetadataJson, records the outcome back into the debug snapshot and refreshes the debug
    /// displays.
    /// </summary>
    private void ApplyMaterialSummaryV0MetadataIfNeeded(Material material, IReadOnlyList<MaterialPart> partsToSave)
    {
        if (LastAiDebugSnapshot is not { SectionedPlainTextOutputUsed: true, SectionedPlainTextParseSucceeded: true })
        {
            return;
        }

        if (!string.Equals(LastAiDebugSnapshot.SectionedPlainTextWizardId, "multiple-choice-test-plain-v0", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(LastAiDebugSnapshot.IntendedSkeletonId, "multiple-choice-test-plain-v0", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(LastAiDebugSnapshot.SourceRegistryMicroWizardId, "multiple-choice-test", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // The source title falls back to the source kind and then to the material title.
        var sourceTitle = FirstNonEmpty(
            LastAiDebugSnapshot.SectionedPlainTextSourceTitle,
            LastAiDebugSnapshot.SectionedPlainTextSourceKind,
            material.Title);
        var summary = MaterialSummaryV0Builder.TryAddSummaryMetadata(
            material.MetadataJson,
            material.Title,
            "Multiple Choice",
            sourceTitle,
            LastAiDebugSnapshot.RequestedItemCount,
            LastAiDebugSnapshot.SecondaryItemCount,
            Difficulty,
            partsToSave,
            DateTime.UtcNow);

        material.MetadataJson = summary.MetadataJson;
        LastAiDebugSnapshot.MaterialSummaryCreated = summary.Created;
        LastAiDebugSnapshot.MaterialSummaryVersion = "v0";
        LastAiDebugSnapshot.MaterialSummaryLength = summary.SummaryLength;
        LastAiDebugSnapshot.MaterialSummarySource = summary.Source;
        LastAiDebugSnapshot.MaterialSummaryStoredInMetadata = summary.StoredInMetadata;
        LastAiDebugSnapshot.MaterialSummaryFailureReason = summary.FailureReason;
        AiDebugSummaryText = FormatAiDebugSummaryText(LastAiDebugSnapshot);
        LastAiDebugText = FormatAiDebugText(new NorraVio.WinUI.Models.Ai.AiTaskResult
        {
            DebugSnapshot = LastAiDebugSnapshot
        });
        RaiseAiDebugDisplayPropertiesChanged();
    }

    private bool HasMaterialGenerationPrompt()
    {
        // True when any of the five prompt fields holds non-whitespace text.
        return !string.IsNullOrWhiteSpace(IdeasText)
            || !string.IsNullOrWhiteSpace(ItemsText)
            || !string.IsNullOrWhiteSpace(MustHaveText)
            || !string.IsNullOrWhiteSpace(MustNotHaveText)
            || !string.IsNullOrWhiteSpace(LearningObjective);
    }

    /// <summary>
    /// False when no context manager is present. Otherwise it is true only when an item passes the
    /// "MaterialDraft" filter, is in the Ready state and carries some extracted text, preview or
    /// summary.
    /// </summary>
    private bool HasEligibleMaterialDraftContext()
    {
        if (_contextManagerViewModel is null)
        {
            return false;
        }

        var candidates = ContextPromptCandidateFilter.FilterContextItems(
            _contextManagerViewModel.GetVisibleContextItems(),
            "MaterialDraft");

        return candidates.IncludedItems.Any(item =>
            item.ProcessingState == NorraVio.WinUI.Models.ContextProcessingState.Ready &&
            (!string.IsNullOrWhiteSpace(item.ExtractedText) ||
             !string.IsNullOrWhiteSpace(item.ExtractedPreview) ||
             !string.IsNullOrWhiteSpace(item.Summary)));
    }

    private string ResolveMaterialTitleForSave(string generatedContent)
    {
        // Candidates are taken in priority order, ending with a literal so that some title always
        // results.
        var requestedTitle = FirstNonEmpty(
            Topic,
            Title,
            ExtractLikelyTitleFromContent(generatedContent),
            ExtractLikelyTitleFromContent(IdeasText),
            LearningObjective,
            WizardTitle,
            "Untitled material");

        // When the chosen title is generic or a broad route name, a title is derived instead from
        // content-based candidates plus a friendly task label. Topic and Title are skipped in that
        // step.
        if (!IsGenericMaterialTitle(requestedTitle) && !IsBroadRouteTitle(requestedTitle))
        {
            return requestedTitle;
        }

        return CreateDerivedMaterialTitle(
            FirstNonEmpty(
                ExtractLikelyTitleFromContent(generatedContent),
                ExtractLikelyTitleFromContent(IdeasText),
                LearningObjective,
                EffectiveSubject,
                "Material"),
            ResolveFriendlyTaskLabel(null, WizardTitle));
    }

    /// <summary>
    /// Blank titles become "Untitled material". The code then tries the trimmed base, then "(2)"
    /// through "(999)", and finally a local timestamp suffix. Example: with "Fractions" and
    /// "Fractions (2)" taken, the result is "Fractions (3)".
    /// </summary>
    private string CreateUniqueMaterialTitle(string requestedTitle, Material candidate)
    {
        var baseTitle = string.IsNullOrWhiteSpace(requestedTitle)
            ? "Untitled material"
            : requestedTitle.Trim();

        if (!MaterialTitleExistsInScope(baseTitle, candidate))
        {
            return baseTitle;
        }

        for (var suffix = 2; suffix < 1000; suffix++)
        {
            var suffixValue = $"{baseTitle} ({suffix})";
            if (!MaterialTitleExistsInScope(suffixValue, candidate))
            {
                return suffixValue;
            }
        }

        return $"{baseTitle} ({DateTime.Now:yyyyMMdd-HHmmss})";
    }

    /// <summary>
    /// Titles clash only within the same scope: a different non-archived material with the same
    /// trimmed title (compared case-insensitively, culture-aware), the same type label and the same
    /// classroom, sequence and lesson. Null ids count as "". The same title under another lesson is
    /// not a clash. Without a repository nothing clashes.
    /// </summary>
    private bool MaterialTitleExistsInScope(string title, Material candidate)
    {
        if (_materialRepository is null)
        {
            return false;
        }

        // Falls back to the enum name when there is no studio label. The same rule is applied to
        // the stored materials below so that both sides compare like with like.
        var materialType = candidate.StudioMaterialType ?? candidate.MaterialType.ToString();

        return _materialRepository.GetAll(includeArchived: false).Any(material =>
            !string.Equals(material.Id, candidate.Id, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(material.Title?.Trim(), title.Trim(), StringComparison.CurrentCultureIgnoreCase) &&
            string.Equals(material.StudioMaterialType ?? material.MaterialType.ToString(), materialType, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(material.ClassroomId ?? "", candidate.ClassroomId ?? "", StringComparison.OrdinalIgnoreCase) &&
            string.Equals(material.SequenceId ?? "", candidate.SequenceId ?? "", StringComparison.OrdinalIgnoreCase) &&
            string.Equals(material.LessonId ?? "", candidate.LessonId ?? "", StringComparison.OrdinalIgnoreCase));
    }

    private void CopyMaterialVersionToClipboard(
        string audience,
        string successMessage,
        string failureMessage)
    {
        // Exports what is on screen, falling back to the raw draft and then to the loaded content.
        // No save is needed first.
        var content = FirstNonEmpty(CombinedMaterialOutputText, GeneratedDraft, _contentText);
        if (string.IsNullOrWhiteSpace(content))
        {
            StatusText = "There is no content to export yet.";
            return;
        }

        var document = BuildMaterialDocumentOutputPackage(audience, content);
        var plainText = GetDocumentOutputTextFormatter().FormatPlainText(document);
        // The package's provenance is passed along with the plain text. The outcome detail is
        // discarded, and only the boolean chooses the status message.
        var success = GetClipboardExportService().CopyText(
            plainText,
            document.Provenance,
            out _);
        StatusText = success ? successMessage : failureMessage;
    }

    private async Task ExportMaterialVersionDocxAsync(
        string audience,
        string suffix,
        string successMessage,
        string failureMessage)
    {
        try
        {
            var content = FirstNonEmpty(CombinedMaterialOutputText, GeneratedDraft, _contentText);
            if (string.IsNullOrWhiteSpace(content))
            {
                StatusText = "There is no content to export yet.";
                return;
            }

            var document = BuildMaterialDocumentOutputPackage(audience, content);
            // Content can be non-blank yet produce no sections, so the built package is checked
            // separately.
            if (document.Sections.Count == 0)
            {
                StatusText = "There is no content to export yet.";
                return;
            }

            var suggestedFileName = GetDocumentExportFileNameHelper().CreateDocxFileName(document.Title, suffix);
            var savePath = await GetDocumentSavePickerService()
                .PickDocxSavePathAsync(suggestedFileName);
            // A blank path from the picker is treated as the user cancelling, which is reported as
            // info and not as an error.
            if (string.IsNullOrWhiteSpace(savePath))
            {
                StatusText = "DOCX export canceled.";
                _appStatusMessageService?.ShowInfo("DOCX export canceled.", sourceArea: "Materials");
                return;
            }

            var result = await GetDocxExportService().ExportAsync(document, savePath);

            // The service's own error message is preferred over the generic failure message when
            // it has one.
            StatusText = result.Success ? successMessage : FirstNonEmpty(result.ErrorMessage, failureMessage);
            if (result.Success)
            {
                _appStatusMessageService?.ShowSuccess(successMessage, sourceArea: "Materials");
            }
            else
            {
                _appStatusMessageService?.ShowError("DOCX could not be exported.", sourceArea: "Materials");
            }
        }
        catch (Exception)
        {
            StatusText = failureMessage;
            _appStatusMessageService?.ShowError("DOCX could not be exported.", sourceArea: "Materials");
        }
    }

    private async Task PrintMaterialVersionAsync(
        string audience,
        string successMessage,
        string failureMessage)
    {
        try
        {
            var content = FirstNonEmpty(CombinedMaterialOutputText, GeneratedDraft, _contentText);
            if (string.IsNullOrWhiteSpace(content))
            {
                StatusText = "There is no material content to print yet.";
                return;
            }

            var document = BuildMaterialDocumentOutputPackage(audience, content);
            if (document.Sections.Count == 0)
            {
                StatusText = "There is no material content to print yet.";
                return;
            }

            // Options are fixed to A4 portrait with the default profile and a preview first. The
            // success message is set once the preview call returns, without inspecting any result.
            await GetDocumentPrintService().ShowPrintPreviewAsync(
                document,
                new NorraVio.Models.DocumentOutput.DocumentPrintOptions
                {
                    Audience = audience,
                    PaperSize = "A4",
                    Orientation = "Portrait",
                    FormattingProfile = "Default",
                    ShowPreviewBeforePrint = true
                });

            StatusText = successMessage;
        }
        catch (Exception)
        {
            StatusText = failureMessage;
        }
    }

    /// <summary>
    /// Builds an export document from a transient Material and copied parts, so nothing is written
    /// to storage. AI provenance is attached only when the last AI run exists, was not cancelled
    /// and reports a model name. Ownership metadata is applied last.
    /// </summary>
    private NorraVio.Models.DocumentOutput.DocumentOutputPackage BuildMaterialDocumentOutputPackage(string audience, string content)
    {
        var material = BuildMaterialForClipboard(content);
        var parts = BuildMaterialPartsForClipboard(material.Id, content);
        var document = GetDocumentOutputBuilder().BuildMaterialPackage(material, parts, audience);

        var debugSnapshot = LastAiDebugSnapshot;
        if (debugSnapshot is not null && !debugSnapshot.IsCanceled && !string.IsNullOrWhiteSpace(debugSnapshot.ModelName))
        {
            var provenanceService = new NorraVio.WinUI.Services.Provenance.AiContentProvenanceService(null);
            document.Provenance = provenanceService.CreateProvenance(
                AiContentOrigin.AiGenerated,
                document.Kind,
                debugSnapshot.ModelName,
                debugSnapshot.TaskKind.ToString(),
                Guid.TryParse(material.Id, out var materialGuid) ? materialGuid : null,
                new DateTimeOffset(document.CreatedAt.ToUniversalTime()));
        }

        ApplyMaterialOwnershipMetadata(document, material);
        return document;
    }

    private Material BuildMaterialForClipboard(string content)
    {
        var now = DateTime.UtcNow;
        // Prefers the saved id, then the id of the loaded material, so that exports of stored
        // material carry its real id. A new GUID is generated on every call, even when it is not
        // used.
        var materialId = FirstNonEmpty(SavedMaterialId, _sourceLoadedMaterialId, Guid.NewGuid().ToString("N"));

        return new Material
        {
            Id = materialId,
            UserProfileId = _userProfileRepository?.GetFirst()?.Id ?? "",
            ClassroomId = _generatedClassroomId ?? SelectedClassroomId,
            SequenceId = _generatedSequenceId ?? SelectedSequenceId,
            LessonId = _generatedLessonId ?? SelectedLessonId,
            Title = EmptyToDefault(Topic, "Untitled material"),
            SubjectId = EmptyToDefault(EffectiveSubject, "General"),
            SubjectText = EffectiveSubject,
            SchoolYear = _activeClassroom?.SchoolYear,
            Content = content,
            MaterialType = NorraVio.Models.MaterialType.Text,
            StudioMaterialType = EmptyToDefault(MaterialType, "Explanation"),
            TargetGroup = EffectiveTargetGroup,
            Length = EmptyToDefault(Length, "Medium"),
            Tone = EmptyToDefault(Tone, "Clear and simple"),
            LearningObjective = LearningObjective,
            SourceType = MaterialSourceType.Manual,
            SummaryText = CreateSummaryPreview(content),
            CreatedAt = now,
            UpdatedAt = now
        };
    }

    /// <summary>
    /// Without parts in the view, fallback parts are built from the given content. Otherwise
    /// fallbackContent is ignored, blank parts are dropped and the rest are ordered by SortOrder.
    /// They are copied with the export material id, and missing ids, kinds and timestamps are
    /// filled in, so MaterialParts itself is not modified.
    /// </summary>
    private IReadOnlyList<MaterialPart> BuildMaterialPartsForClipboard(string materialId, string fallbackContent)
    {
        if (MaterialParts.Count == 0)
        {
            return GetMaterialPackageBuilder().BuildFallbackParts(fallbackContent, materialId);
        }

        return MaterialParts
            .Where(part => !string.IsNullOrWhiteSpace(part.Content))
            .OrderBy(part => part.SortOrder)
            .Select(part => new MaterialPart
            {
                Id = string.IsNullOrWhiteSpace(part.Id) ? Guid.NewGuid().ToString("N") : part.Id,
                MaterialId = materialId,
                PartKind = string.IsNullOrWhiteSpace(part.PartKind) ? "RawOutput" : part.PartKind,
                Title = part.Title,
                Content = part.Content,
                SortOrder = part.SortOrder,
                CreatedAt = part.CreatedAt == default ? DateTime.UtcNow : part.CreatedAt,
                UpdatedAt = part.UpdatedAt == default ? DateTime.UtcNow : part.UpdatedAt
            })
            .ToList();
    }
}
