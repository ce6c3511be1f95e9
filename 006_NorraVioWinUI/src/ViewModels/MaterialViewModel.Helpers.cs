/*
 * Holds the helper side of the material editor: text formatting for AI debug output and structured
 * sections, grade and target-group derivation, syncing the editable material parts with the
 * combined output, and session draft recovery. Parts are watched through their PropertyChanged
 * events, and each relevant edit rebuilds the combined text, marks the draft dirty and
 * re-registers it. Dirty drafts are stored as snapshots in a static dictionary shared by all
 * instances and, when a registry and navigation service are present, upserted with continue, save
 * and discard callbacks. Service getters fall back to default-constructed instances when nothing
 * was injected.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using NorraVio.Models;
using NorraVio.Models.DocumentOutput;
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Models.Ai;
using NorraVio.WinUI.Services;
using NorraVio.WinUI.Services.Ai;
using NorraVio.WinUI.Services.Materials;
using NorraVio.WinUI.Services.DocumentOutput;

namespace NorraVio.WinUI.ViewModels;

public sealed partial class MaterialViewModel : ViewModelBase
{
    /// <summary>
    /// Shared by every instance and keyed case-insensitively by BuildSessionDraftId values; entries
    /// are added in UpdateSessionDraftRegistration and removed when the draft has no meaningful
    /// content or is discarded.
    /// </summary>
    private static readonly Dictionary<string, MaterialDraftSnapshot> DraftSnapshots =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Returns an empty string when there is no debug snapshot; otherwise writes the summary and
    /// then each non-blank prompt preview under its own heading, preceded by a blank line.
    /// </summary>
    private static string FormatAiDebugText(Models.Ai.AiTaskResult result)
    {
        var snapshot = result.DebugSnapshot;
        if (snapshot is null)
        {
            return string.Empty;
        }

        var text = new StringBuilder();
        text.Append(FormatAiDebugSummaryText(snapshot));

        if (!string.IsNullOrWhiteSpace(snapshot.PromptPreview))
        {
            text.AppendLine();
            text.AppendLine("Prompt preview:");
            text.AppendLine(snapshot.PromptPreview);
        }

        if (!string.IsNullOrWhiteSpace(snapshot.FillInTheGapAiQualityPassPromptPreview))
        {
            text.AppendLine();
            text.AppendLine("Fill-in-the-Gap AI quality pass prompt preview:");
            text.AppendLine(snapshot.FillInTheGapAiQualityPassPromptPreview);
        }

        return text.ToString();
    }

    /// <summary>
    /// A bound view re-reads only the debug properties named here, so a debug text property missing
    /// from this list will not refresh.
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
        RaisePropertyChanged(nameof(AiDebugResultMessageText));
        RaisePropertyChanged(nameof(AiDebugStructuredOutputText));
        RaisePropertyChanged(nameof(AiDebugStructuredParseText));
    }

    /// <summary>
    /// Blank content writes nothing, not even the heading. The separating blank line is added only
    /// when the builder already has text, so output never starts with an empty line. Example:
    /// ("Goals", " read ") appends "# Goals", an empty line, then "read".
    /// </summary>
    private static void AppendStructuredSection(StringBuilder builder, string heading, string? content)
    {
        if (string.IsNullOrWhiteSpace(content))
        {
            return;
        }

        if (builder.Length > 0)
        {
            builder.AppendLine();
        }

        builder.AppendLine($"# {heading}");
        builder.AppendLine();
        builder.AppendLine(content.Trim());
    }

    /// <summary>
    /// Drops blank items and trims the rest before deciding; a null list or one with only blank
    /// items writes nothing. Each item becomes a "- " bullet under the heading.
    /// </summary>
    private static void AppendStructuredListSection(StringBuilder builder, string heading, IReadOnlyList<string>? items)
    {
        var cleanItems = items?
            .Where(item => !string.IsNullOrWhiteSpace(item))
            .Select(item => item.Trim())
            .ToList();

        if (cleanItems is null || cleanItems.Count == 0)
        {
            return;
        }

        if (builder.Length > 0)
        {
            builder.AppendLine();
        }

        builder.AppendLine($"# {heading}");
        builder.AppendLine();
        foreach (var item in cleanItems)
        {
            builder.AppendLine($"- {item}");
        }
    }

    private static string FormatStructuredParseFallbackStatus(string? parseError)
    {
        return AiStructuredParseStatus.Fallback(parseError);
    }

    /// <summary>
    /// Returns the first non-blank value, trimmed, so callers put the preferred source first;
    /// returns an empty string when every value is null or whitespace. Example: (" ", null, " a ")
    /// gives "a".
    /// </summary>
    private static string FirstNonEmpty(params string?[] values)
    {
        foreach (var value in values)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value.Trim();
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Gives an empty string for blank input, unlike EmptyToNull below, which gives null.
    /// </summary>
    private static string NormalizeDraftContextId(string? value)
    {
        var normalized = value?.Trim();
        return string.IsNullOrWhiteSpace(normalized) ? string.Empty : normalized;
    }

    private static void AppendLineIfPresent(StringBuilder builder, string label, string? value)
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            builder.AppendLine($"{label}: {value.Trim()}");
        }
    }

    private static string? EmptyToNull(string? value)
    {
        var normalized = value?.Trim();
        return string.IsNullOrWhiteSpace(normalized) ? null : normalized;
    }

    /// <summary>
    /// Blank parts are skipped and the rest are trimmed and joined with ", ". Example:
    /// ("Secondary", "7", "high") gives "Secondary, Grade 7, high performance level"; all blank
    /// gives "General learners".
    /// </summary>
    private static string ComposeInheritedTargetGroup(string? institutionType, string? gradeLevel, string? studentLevel)
    {
        var parts = new[]
        {
            institutionType,
            FormatGradeLevel(gradeLevel),
            string.IsNullOrWhiteSpace(studentLevel) ? null : $"{studentLevel.Trim()} performance level"
        }
            .Where(part => !string.IsNullOrWhiteSpace(part))
            .Select(part => part!.Trim())
            .ToArray();

        return parts.Length == 0 ? "General learners" : string.Join(", ", parts);
    }

    /// <summary>
    /// Adds the "Grade " prefix unless the text already contains "grade" in any case, so "7"
    /// becomes "Grade 7" while "grade 7" stays as it is.
    /// </summary>
    private static string? FormatGradeLevel(string? gradeLevel)
    {
        if (string.IsNullOrWhiteSpace(gradeLevel))
        {
            return null;
        }

        var trimmed = gradeLevel.Trim();
        return trimmed.Contains("grade", StringComparison.OrdinalIgnoreCase)
            ? trimmed
            : $"Grade {trimmed}";
    }

    /// <summary>
    /// Maps a grade to an age span of grade+5 to grade+6; grade 3 gives "8-9". Returns null when no
    /// valid grade number is found.
    /// </summary>
    private static string? CreateApproximateAgeRange(string? gradeLevel)
    {
        var grade = ParseGradeNumber(gradeLevel);
        return grade is null ? null : $"{grade.Value + 5}-{grade.Value + 6}";
    }

    private static int? ParseGradeNumber(string? gradeLevel)
    {
        if (string.IsNullOrWhiteSpace(gradeLevel))
        {
            return null;
        }

        // Joins every digit in the text, so "Grade 1-2" reads as 12 and "7th" as 7. A value
        // accepted only if above 0 and below MaximumWizardCount; digit runs too long for int fail
        // TryParse and also give null.
        var digits = new string(gradeLevel.Where(char.IsDigit).ToArray());
        return int.TryParse(digits, out var grade) && grade > 0 && grade < MaximumWizardCount
            ? grade
            : null;
    }

    /// <summary>
    /// Example: a lesson titled "Fractions" with a date gives "yyyy-MM-dd - Fractions" in that date
    /// format; without a date only the title is shown.
    /// </summary>
    private static string FormatLessonDisplayName(TeachingLesson lesson)
    {
        var title = EmptyToDefault(lesson.Title, "Untitled lesson");
        return lesson.LessonDate is null ? title : $"{lesson.LessonDate:yyyy-MM-dd} - {title}";
    }

    /// <summary>
    /// Any enum value not listed maps to an empty string.
    /// </summary>
    private static string FormatAcademicLevel(AcademicLevel academicLevel)
    {
        return academicLevel switch
        {
            AcademicLevel.Primary => "Primary",
            AcademicLevel.Secondary1 => "Secondary 1",
            AcademicLevel.Secondary2 => "Secondary 2",
            AcademicLevel.AdultEducation => "Adult education",
            AcademicLevel.IntegrationCourse => "Integration course",
            AcademicLevel.AcademicPrep => "Academic prep",
            _ => string.Empty
        };
    }

    /// <summary>
    /// The flag is set only around the GeneratedDraft assignment and reset in finally even if the
    /// assignment throws, so a check of it can tell this write from other changes. CanSave then
    /// follows whether the new text is non-blank.
    /// </summary>
    private void SetDraftText(string value, bool isDirty)
    {
        ApplicationLifecycleDiagnostics.Write("draft-application-started", _diagnosticInstanceId, _activeMaterialGenerationId.ToString());
        try
        {
            _isSettingDraftInternally = true;
            GeneratedDraft = value;
        }
        finally
        {
            _isSettingDraftInternally = false;
        }

        IsDraftDirty = isDirty;
        CanSave = !string.IsNullOrWhiteSpace(value);
        ApplicationLifecycleDiagnostics.Write("draft-application-completed", _diagnosticInstanceId, _activeMaterialGenerationId.ToString());
    }

    /// <summary>
    /// _isUpdatingMaterialParts stays set while the collection is rebuilt, so
    /// MaterialPart_PropertyChanged ignores events raised during it; finally resets it even on
    /// failure. The combined output is rebuilt once afterwards, not per part.
    /// </summary>
    private void SetMaterialParts(IEnumerable<MaterialPart> parts, string statusText)
    {
        _isUpdatingMaterialParts = true;
        try
        {
            // Handlers are detached from the old parts before Clear so removed parts no longer
            // mark this draft dirty.
            foreach (var part in MaterialParts)
            {
                part.PropertyChanged -= MaterialPart_PropertyChanged;
            }

            MaterialParts.Clear();
            // Parts are added in SortOrder order, and parts with blank content are left out of the
            // collection.
            foreach (var part in parts.OrderBy(static part => part.SortOrder))
            {
                if (string.IsNullOrWhiteSpace(part.Content))
                {
                    continue;
                }

                // Removing before adding leaves exactly one subscription even when a part was
                // already in the old collection.
                part.PropertyChanged -= MaterialPart_PropertyChanged;
                part.PropertyChanged += MaterialPart_PropertyChanged;
                MaterialParts.Add(part);
            }
        }
        finally
        {
            _isUpdatingMaterialParts = false;
        }

        RebuildCombinedMaterialOutput();
        MaterialPackageStatusText = statusText;
        RaisePropertyChanged(nameof(HasMaterialParts));
        RaisePropertyChanged(nameof(MaterialPackageVisibility));
        RaisePropertyChanged(nameof(StandaloneFormattedDraftVisibility));
        RaisePropertyChanged(nameof(CanVaryMaterial));
    }

    /// <summary>
    /// The classroom comes from the repository when an id is selected and otherwise from the active
    /// classroom; sequence and lesson load only when their ids are set. When a lookup gives null,
    /// titles and objectives fall back to the selected option values.
    /// </summary>
    public SparkleTeachingContext BuildSparkleTeachingContext()
    {
        var classroom = !string.IsNullOrWhiteSpace(SelectedClassroomId)
            ? _classroomRepository?.GetById(SelectedClassroomId)
            : _activeClassroom;
        var sequence = !string.IsNullOrWhiteSpace(SelectedSequenceId)
            ? _sequenceRepository?.GetById(SelectedSequenceId)
            : null;
        var lesson = !string.IsNullOrWhiteSpace(SelectedLessonId)
            ? _lessonRepository?.GetById(SelectedLessonId)
            : null;
        // Only non-blank settings are kept, joined with "; ", e.g. "tone=friendly; must
        // avoid=jargon"; none gives an empty string.
        var extraContext = string.Join(
            "; ",
            new[]
            {
                string.IsNullOrWhiteSpace(Tone) ? null : $"tone={Tone.Trim()}",
                string.IsNullOrWhiteSpace(MustHaveText) ? null : $"must include={MustHaveText.Trim()}",
                string.IsNullOrWhiteSpace(MustNotHaveText) ? null : $"must avoid={MustNotHaveText.Trim()}"
            }.Where(value => !string.IsNullOrWhiteSpace(value)));

        return new SparkleTeachingContext
        {
            ClassroomName = classroom?.Name ?? ActiveClassroomName,
            Subject = EffectiveSubject,
            Grade = classroom?.GradeLevel ?? InheritedGradeLevel,
            ClassroomDescription = classroom?.Notes,
            SequenceTitle = sequence?.Title ?? SelectedSequenceOption?.DisplayName,
            SequenceDescription = sequence?.DescriptionText,
            SequenceLearningObjectives = sequence?.GoalText ?? SelectedSequenceOption?.LearningObjectives,
            LessonTitle = lesson?.Title ?? SelectedLessonOption?.DisplayName,
            LessonDescription = lesson?.Notes,
            LessonLearningObjectives = lesson?.LearningObjectives ?? SelectedLessonOption?.LearningObjectives,
            MaterialType = WizardTitle,
            MaterialTitle = Topic,
            ItemsTested = ItemsText,
            Ideas = MaterialIdeasText,
            Difficulty = DifferentiationLevel,
            ItemCount = UsesNumberOfItems ? NumberOfItems : null,
            OtherRelevantMaterialSettings = extraContext
        };
    }

    /// <summary>
    /// Uses invariant culture, so "1.5" parses as 1.5 under any locale; unparsable text gives 0,
    /// and NaN or infinity is also turned into 0.
    /// </summary>
    private static double ParseFiniteDiagnosticMetric(string? text, string property)
    {
        if (double.TryParse(
                text,
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture,
                out var value))
        {
            return EnsureFiniteDiagnosticMetric(value, property);
        }

        return 0;
    }

    private static double EnsureFiniteDiagnosticMetric(double value, string property)
    {
        return double.IsFinite(value) ? value : 0;
    }
    /// <summary>
    /// Detach-then-attach keeps one subscription per part even if this runs more than once.
    /// </summary>
    private void InitializeMaterialPartsTracking()
    {
        foreach (var part in MaterialParts)
        {
            part.PropertyChanged -= MaterialPart_PropertyChanged;
            part.PropertyChanged += MaterialPart_PropertyChanged;
        }
    }

    /// <summary>
    /// Only content, title, kind and sort-order changes count as edits; after one, the combined
    /// text is rebuilt, the draft is marked dirty and re-registered, and CanSave requires at least
    /// one part with content.
    /// </summary>
    private void MaterialPart_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (_isUpdatingMaterialParts)
        {
            return;
        }

        if (e.PropertyName is not (nameof(MaterialPart.Content)
            or nameof(MaterialPart.Title)
            or nameof(MaterialPart.PartKind)
            or nameof(MaterialPart.SortOrder)))
        {
            return;
        }

        RebuildCombinedMaterialOutput();
        IsDraftDirty = true;
        UpdateSessionDraftRegistration();
        SaveStatusText = "Unsaved changes.";
        CanSave = MaterialParts.Any(part => !string.IsNullOrWhiteSpace(part.Content));
        RaisePropertyChanged(nameof(CanVaryMaterial));
    }

    /// <summary>
    /// The combined text is recomputed from all current parts each time, not patched.
    /// </summary>
    private void RebuildCombinedMaterialOutput()
    {
        CombinedMaterialOutputText = GetMaterialPackageBuilder().BuildCombinedOutputText(MaterialParts);
    }

    /// <summary>
    /// Does nothing while registration is suspended. A draft counts only if dirty and either a part
    /// or GeneratedDraft has text; otherwise its snapshot and registry entry are removed under the
    /// current id.
    /// </summary>
    private void UpdateSessionDraftRegistration()
    {
        if (_suspendDraftRegistration)
        {
            return;
        }

        var hasMeaningfulContent = IsDraftDirty
            && (MaterialParts.Any(part => !string.IsNullOrWhiteSpace(part.Content))
                || !string.IsNullOrWhiteSpace(GeneratedDraft));
        if (!hasMeaningfulContent)
        {
            DraftSnapshots.Remove(BuildSessionDraftId());
            _sessionDraftRegistry?.Remove(BuildSessionDraftId());
            return;
        }

        var draftId = BuildSessionDraftId();
        var sourceDraftRegistryMicroWizardId = _sourceRegistryMicroWizardId;
        var draftSnapshot = new MaterialDraftSnapshot(
            Title,
            Topic,
            IdeasText,
            ItemsText,
            GeneratedDraft,
            MaterialParts.OrderBy(static part => part.SortOrder).Select(MaterialDraftPartSnapshot.FromMaterialPart).ToList(),
            MaterialIdeasText,
            WizardSessionId,
            MustHaveText,
            MustNotHaveText,
            LearningObjective,
            NumberOfItems,
            SecondaryNumberOfItems,
            GapFillGrammarFocus,
            SelectedTaskModeOption?.Label,
            Length,
            Difficulty,
            Tone,
            DifferentiationLevel,
            OutputFormat,
            FocusOutputMode,
            ProduceDidacticRemarks,
            YourLanguageOverride,
            StudentInstructionLanguageOverride,
            TargetLanguageOverride,
            double.IsNaN(PointsPerAnswerInput) ? null : PointsPerAnswerInput,
            WizardId,
            sourceDraftRegistryMicroWizardId,
            _intendedSkeletonId,
            FirstNonEmpty(SavedMaterialId, _sourceLoadedMaterialId),
            IsOpenedAsCopy);
        // The snapshot is stored before the registry check, so it is kept even when no registry or
        // navigation service is available.
        DraftSnapshots[draftId] = draftSnapshot;
        if (_sessionDraftRegistry is null || _navigationService is null)
        {
            return;
        }

        // The capability id is parsed from WizardSessionId and is left null when that value does
        // not parse.
        MaterialTypeId? capabilityId = MaterialTypeId.TryCreate(WizardSessionId, out var parsedCapabilityId)
            ? parsedCapabilityId
            : null;
        var baseNavigation = new MaterialWizardNavigationParameter
        {
            CapabilityId = capabilityId,
            WizardId = WizardId,
            RegistryMicroWizardId = sourceDraftRegistryMicroWizardId,
            IntendedSkeletonId = _intendedSkeletonId,
            ClassroomId = SelectedClassroomId,
            SequenceId = SelectedSequenceId,
            LessonId = SelectedLessonId,
            PrefillInstructions = IdeasText,
            MaterialId = EmptyToNull(draftSnapshot.SourceMaterialId),
            OpenAsCopy = draftSnapshot.OpenAsCopy,
            OpenForEdit = !draftSnapshot.OpenAsCopy,
            RecoveryDraftId = draftId
        };
        var recoveryNavigation = baseNavigation;

        // The recovery payload is the snapshot serialized to JSON, and the title uses the first
        // non-blank of title, topic, wizard title, then "Untitled material".
        _sessionDraftRegistry.Upsert(new SessionDraftItem
        {
            Id = draftId,
            Kind = SessionDraftKind.Material,
            Category = SessionDraftContextCategory.Materials,
            Title = FirstNonEmpty(Title, Topic, WizardTitle, "Untitled material"),
            Status = SessionDraftStatus.Dirty,
            LastEditedAt = DateTime.Now,
            CreatedAtUtc = DateTime.UtcNow,
            UpdatedAtUtc = DateTime.UtcNow,
            ClassroomId = EmptyToNull(SelectedClassroomId),
            SequenceId = EmptyToNull(SelectedSequenceId),
            LessonId = EmptyToNull(SelectedLessonId),
            RecoveryPayloadJson = JsonSerializer.Serialize(draftSnapshot),
            RecoveryNavigationId = WizardSessionId,
            ContinueAsync = () =>
            {
                _navigationService.NavigateToMaterialWizard(recoveryNavigation);
                return Task.CompletedTask;
            },
            SaveAsync = async () =>
            {
                // Saving runs only while this view model still maps to the same draft id; once the
                // id changes, for example after SavedMaterialId is set, it returns false. Success
                // means SaveAsync returned a non-blank string.
                if (BuildSessionDraftId() != draftId)
                {
                    return false;
                }

                return !string.IsNullOrWhiteSpace(await SaveAsync());
            },
            DiscardAsync = () =>
            {
                // The snapshot is always dropped, but the editor is cleared only when it still
                // shows this draft.
                DraftSnapshots.Remove(draftId);
                if (BuildSessionDraftId() == draftId)
                {
                    ClearDraft(true);
                }

                return Task.CompletedTask;
            }
        });
    }

    /// <summary>
    /// Prefers the saved id, then the loaded material id, then the wizard session; an unsaved
    /// session "abc" gives "material:wizard-v2:abc". The id changes once SavedMaterialId becomes
    /// non-blank.
    /// </summary>
    private string BuildSessionDraftId()
    {
        return "material:" + FirstNonEmpty(SavedMaterialId, _sourceLoadedMaterialId, $"wizard-v2:{WizardSessionId}");
    }

    /// <summary>
    /// Names come from the repositories first; the on-screen selection names are used only when the
    /// material's id matches the current selection ignoring case, so a material owned by another
    /// classroom, sequence or lesson is not labelled with the selected one's name.
    /// </summary>
    private void ApplyMaterialOwnershipMetadata(DocumentOutputPackage package, Material material)
    {
        var classroom = string.IsNullOrWhiteSpace(material.ClassroomId)
            ? null
            : _classroomRepository?.GetById(material.ClassroomId);
        var sequence = string.IsNullOrWhiteSpace(material.SequenceId)
            ? null
            : _sequenceRepository?.GetById(material.SequenceId);
        var lesson = string.IsNullOrWhiteSpace(material.LessonId)
            ? null
            : _lessonRepository?.GetById(material.LessonId);

        package.ClassroomName = EmptyToNull(classroom?.Name)
            ?? (string.Equals(material.ClassroomId, SelectedClassroomId, StringComparison.OrdinalIgnoreCase)
                ? EmptyToNull(ActiveClassroomName)
                : null);
        package.SequenceName = EmptyToNull(sequence?.Title)
            ?? (string.Equals(material.SequenceId, SelectedSequenceId, StringComparison.OrdinalIgnoreCase)
                ? EmptyToNull(SelectedSequenceOption?.DisplayName)
                : null);
        package.LessonName = EmptyToNull(lesson?.Title)
            ?? (string.Equals(material.LessonId, SelectedLessonId, StringComparison.OrdinalIgnoreCase)
                ? EmptyToNull(SelectedLessonOption?.DisplayName)
                : null);
    }

    /// <summary>
    /// Uses the live parts, or fallback parts built from fallbackContent when there are none. Blank
    /// parts are dropped, the rest ordered and copied into new MaterialPart objects with fresh GUID
    /// ids in "N" format, defaults "RawOutput" and "Generated Output", and one shared timestamp;
    /// the parts in MaterialParts are not modified.
    /// </summary>
    private List<MaterialPart> PrepareMaterialPartsForSave(string materialId, string fallbackContent)
    {
        var parts = MaterialParts.Count > 0
            ? MaterialParts.ToList()
            : GetMaterialPackageBuilder().BuildFallbackParts(fallbackContent, materialId).ToList();

        var now = DateTime.UtcNow;
        return parts
            .Where(part => !string.IsNullOrWhiteSpace(part.Content))
            .OrderBy(static part => part.SortOrder)
            .Select(part => new MaterialPart
            {
                Id = Guid.NewGuid().ToString("N"),
                MaterialId = materialId,
                PartKind = string.IsNullOrWhiteSpace(part.PartKind) ? "RawOutput" : part.PartKind,
                Title = string.IsNullOrWhiteSpace(part.Title) ? "Generated Output" : part.Title,
                Content = part.Content,
                SortOrder = part.SortOrder,
                CreatedAt = now,
                UpdatedAt = now
            })
            .ToList();
    }

    /// <summary>
    /// This and the getters below return the injected instance or build a new default one on every
    /// call; nothing is cached.
    /// </summary>
    private MaterialPackageBuilder GetMaterialPackageBuilder()
    {
        return _materialPackageBuilder ?? new MaterialPackageBuilder();
    }

    private DocumentOutputBuilder GetDocumentOutputBuilder()
    {
        return _documentOutputBuilder ?? new DocumentOutputBuilder();
    }

    private DocumentOutputTextFormatter GetDocumentOutputTextFormatter()
    {
        return _documentOutputTextFormatter ?? new DocumentOutputTextFormatter();
    }

    private IAiOutputIngestionService GetAiOutputIngestionService()
    {
        return _aiOutputIngestionService ?? new AiOutputIngestionService();
    }

    private ClipboardExportService GetClipboardExportService()
    {
        return _clipboardExportService ?? new ClipboardExportService(null);
    }

    private DocxExportService GetDocxExportService()
    {
        return _docxExportService ?? new DocxExportService();
    }

    private DocumentSavePickerService GetDocumentSavePickerService()
    {
        return _documentSavePickerService ?? new DocumentSavePickerService();
    }

    private DocumentExportFileNameHelper GetDocumentExportFileNameHelper()
    {
        return _documentExportFileNameHelper ?? new DocumentExportFileNameHelper();
    }

    private DocumentOutputPreviewService GetDocumentOutputPreviewService()
    {
        return _documentOutputPreviewService ?? new DocumentOutputPreviewService();
    }

    /// <summary>
    /// The fallback builds two separate DocumentPaginationService instances, one for the PDF
    /// exporter and one for the print service.
    /// </summary>
    private IDocumentPrintService GetDocumentPrintService()
    {
        return _documentPrintService ?? new DocumentPrintService(
            new PdfExportService(new DocumentPaginationService()),
            new DocumentPaginationService(),
            GetDocumentSavePickerService(),
            GetDocumentExportFileNameHelper());
    }

    /// <summary>
    /// Does nothing without both context manager objects. The group is "Sources" when the active
    /// page tag is "material", otherwise "Materials"; excluded items are not registered, and
    /// listeners are notified only after a registration.
    /// </summary>
    private void RegisterSavedMaterialContextItem(Material material)
    {
        if (_contextManagerService is null || _contextManagerViewModel is null)
        {
            return;
        }

        var sourceGroup = _contextManagerViewModel.ActivePageTag == "material"
            ? "Sources"
            : "Materials";
        var item = _contextManagerService.CreateTeacherMaterialItem(material, sourceGroup);
        if (_contextManagerService.IsExcluded(item.Id))
        {
            return;
        }

        _contextManagerViewModel.RegisterContextItem(item);
        _contextManagerService.NotifyContextChanged();
    }

    /// <summary>
    /// Blank content gives null; text over 240 characters is cut to 240 and "..." is appended,
    /// giving 243 characters.
    /// </summary>
    private static string? CreateSummaryPreview(string content)
    {
        var trimmed = content.Trim();
        if (trimmed.Length == 0)
        {
            return null;
        }

        return trimmed.Length <= 240 ? trimmed : trimmed[..240] + "...";
    }

    /// <summary>
    /// Looks up by id first, then by display name or code; if neither matches, inserts a custom
    /// subject that uses the text as id and both names.
    /// </summary>
    private Subject EnsureSubject(string subjectText)
    {
        var existingSubject = _subjectRepository.GetById(subjectText)
            ?? _subjectRepository.GetByDisplayNameOrCode(subjectText);
        if (existingSubject is not null)
        {
            return existingSubject;
        }

        var now = DateTime.UtcNow;
        var subject = new Subject
        {
            Id = subjectText,
            Code = CreateSubjectCode(subjectText),
            DisplayName = subjectText,
            LocalizedName = subjectText,
            SubjectGroup = "Custom",
            IsActive = true,
            CreatedAt = now,
            UpdatedAt = now
        };

        _subjectRepository.Insert(subject);
        return subject;
    }

    /// <summary>
    /// Letters and digits are kept lowercased; each run of other characters becomes one hyphen,
    /// leading ones are skipped and a trailing one is trimmed. Example: "Social Studies &amp; Art"
    /// gives "social-studies-art"; text with no letters or digits gives "general".
    /// </summary>
    private static string CreateSubjectCode(string subjectText)
    {
        var builder = new StringBuilder();
        foreach (var character in subjectText.Trim().ToLowerInvariant())
        {
            if (char.IsLetterOrDigit(character))
            {
                builder.Append(character);
            }
            else if (builder.Length > 0 && builder[^1] != '-')
            {
                builder.Append('-');
            }
        }

        var code = builder.ToString().Trim('-');
        return string.IsNullOrWhiteSpace(code) ? "general" : code;
    }
}
