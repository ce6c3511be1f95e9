/*
 * Creates a new saved material as an AI-generated variation of an existing one.
 * CreateVariationAsync first checks that the source is saved and has content, taking its parts
 * from the caller, from storage, or by rebuilding them from the raw content. It then sends an AI
 * request enriched with classroom, sequence and lesson data and the original part texts. The
 * output is ingested as structured material and filtered to the requested parts; if that yields
 * nothing, the raw output text is turned into fallback parts. The new material copies the source's
 * context fields, gets a title unique within its type and context, is saved together with its
 * parts, and is registered in the context manager, while failures return an unsuccessful result
 * with an error message.
 */
using NorraVio.Models;
using NorraVio.Repositories;
using NorraVio.WinUI.Models.Ai;
using NorraVio.WinUI.Models.Ai.Structured;
using NorraVio.WinUI.Services.Ai;
using NorraVio.WinUI.ViewModels;

namespace NorraVio.WinUI.Services.Materials;

public sealed class MaterialVariationService
{
    private readonly MaterialRepository _materialRepository;
    private readonly MaterialPartRepository _materialPartRepository;
    private readonly ClassroomRepository _classroomRepository;
    private readonly SequenceRepository _sequenceRepository;
    private readonly LessonRepository _lessonRepository;
    private readonly AiProviderOptionsFactory _aiProviderOptionsFactory;
    private readonly AiTaskService _aiTaskService;
    private readonly IAiOutputIngestionService _aiOutputIngestionService;
    private readonly MaterialPackageBuilder _materialPackageBuilder;
    /// <summary>
    /// The context manager service and view model are used only after a successful save, so the new
    /// material shows up as a context item.
    /// </summary>
    private readonly ContextManagerService _contextManagerService;
    private readonly ContextManagerViewModel _contextManagerViewModel;

    public MaterialVariationService(
        MaterialRepository materialRepository,
        MaterialPartRepository materialPartRepository,
        ClassroomRepository classroomRepository,
        SequenceRepository sequenceRepository,
        LessonRepository lessonRepository,
        AiProviderOptionsFactory aiProviderOptionsFactory,
        AiTaskService aiTaskService,
        IAiOutputIngestionService aiOutputIngestionService,
        MaterialPackageBuilder materialPackageBuilder,
        ContextManagerService contextManagerService,
        ContextManagerViewModel contextManagerViewModel)
    {
        _materialRepository = materialRepository;
        _materialPartRepository = materialPartRepository;
        _classroomRepository = classroomRepository;
        _sequenceRepository = sequenceRepository;
        _lessonRepository = lessonRepository;
        _aiProviderOptionsFactory = aiProviderOptionsFactory;
        _aiTaskService = aiTaskService;
        _aiOutputIngestionService = aiOutputIngestionService;
        _materialPackageBuilder = materialPackageBuilder;
        _contextManagerService = contextManagerService;
        _contextManagerViewModel = contextManagerViewModel;
    }

    /// <summary>
    /// Returns a result object instead of throwing for the expected failure paths: an unsaved
    /// source, no content, a failed AI call, or output that yields no parts. Once the AI call has
    /// run, every result carries its debug snapshot. On success it reports the new id and whether
    /// structured parsing, with or without repair, produced the parts.
    /// </summary>
    public async Task<MaterialVariationResult> CreateVariationAsync(
        Material sourceMaterial,
        IReadOnlyList<MaterialPart> sourceParts,
        MaterialVariationRequest request,
        CancellationToken cancellationToken = default)
    {
        // A blank Id means the source was never stored, and the variation links back through
        // SourceMaterialId, so it needs a stored source.
        if (string.IsNullOrWhiteSpace(sourceMaterial.Id))
        {
            return new MaterialVariationResult
            {
                Success = false,
                ErrorMessage = "Save the material before creating a variation."
            };
        }

        // EnsureSourceParts already falls back to building parts from Content, so zero parts here
        // means even that produced nothing; the Content check is the last guard before calling the
        // AI.
        IReadOnlyList<MaterialPart> preparedParts = EnsureSourceParts(sourceMaterial, sourceParts);
        if (preparedParts.Count == 0 && string.IsNullOrWhiteSpace(sourceMaterial.Content))
        {
            return new MaterialVariationResult
            {
                Success = false,
                ErrorMessage = "No usable material content is available for variation."
            };
        }

        AiTaskRequest aiRequest = BuildAiTaskRequest(sourceMaterial, preparedParts, request);
        // Provider options are created for the MaterialVariation task kind, matching the TaskKind
        // set in the request.
        AiTaskResult taskResult = await _aiTaskService.RunAsync(
            aiRequest,
            _aiProviderOptionsFactory.CreateForTask(AiTaskKind.MaterialVariation),
            cancellationToken);

        if (!taskResult.Success)
        {
            return new MaterialVariationResult
            {
                Success = false,
                ErrorMessage = MapAiErrorMessage(taskResult),
                DebugSnapshot = taskResult.DebugSnapshot
            };
        }

        // The id is fixed before parsing because both part builders stamp each new part with it;
        // the "N" format gives 32 hex digits without hyphens.
        string newMaterialId = Guid.NewGuid().ToString("N");
        bool usedStructured = false;
        bool repaired = false;
        string structuredTitle = "";

        IReadOnlyList<MaterialPart> newParts;

        try
        {
            AiOutputIngestionResult<AiStructuredMaterialOutput> logicalResult = _aiOutputIngestionService.Ingest<AiStructuredMaterialOutput>(
                taskResult.OutputText,
                aiRequest.TaskKind);

            // The ingestion outcome is recorded in the snapshot whether parsing succeeded or not.
            taskResult.DebugSnapshot.ApplyOutputIngestion(logicalResult);

            if (logicalResult.Success && logicalResult.Value != null)
            {
                // Filtering happens before parts are built, so excluded sections never become
                // parts.
                AiStructuredMaterialOutput parsedOutput = ApplyRequestedPartFilters(logicalResult.Value, request);

                newParts = _materialPackageBuilder.BuildPartsFromStructuredOutput(parsedOutput, newMaterialId);
                // Structured output only counts as used when it actually produced parts, and
                // repair is reported only in that case.
                usedStructured = newParts.Count > 0;
                repaired = usedStructured && logicalResult.RepairActions.Count > 0;

                // The structured title is kept even if no parts were built from it, so a fallback
                // package can still be titled from it.
                structuredTitle = parsedOutput.Title?.Trim() ?? "";
            }
            else
            {
                newParts = Array.Empty<MaterialPart>();
            }

            // This fallback also covers a successful parse that produced no parts, for example
            // when every section was filtered out; the raw text is used as is, without the part
            // filters.
            if (newParts.Count == 0 && !string.IsNullOrWhiteSpace(taskResult.OutputText))
            {
                taskResult.DebugSnapshot.ApplyOutputIngestion(logicalResult, rawFallbackCreated: true);
                newParts = _materialPackageBuilder.BuildFallbackParts(taskResult.OutputText, newMaterialId);
            }
        }
        catch (Exception ex) when (AiOutputCrashFirewall.IsNonFatalAiOutputProcessingException(ex))
        {
            // Only exceptions classed as non-fatal by the firewall are caught; they are marked in
            // the snapshot with a stage label and whether raw output was present, then the raw
            // text fallback runs.
            AiOutputCrashFirewall.Mark(
                taskResult.DebugSnapshot,
                ex,
                "MaterialVariationStructuredOutput",
                !string.IsNullOrWhiteSpace(taskResult.OutputText));

            newParts = _materialPackageBuilder.BuildFallbackParts(taskResult.OutputText, newMaterialId);
        }

        // Reached when both structured and fallback building produced nothing, including an empty
        // output text.
        if (newParts.Count == 0)
        {
            return new MaterialVariationResult
            {
                Success = false,
                ErrorMessage = AiErrorMessageFormatter.Format(AiErrorKind.InvalidResponse),
                DebugSnapshot = taskResult.DebugSnapshot
            };
        }

        string combinedOutputText = _materialPackageBuilder.BuildCombinedOutputText(newParts);
        // One timestamp is used for both CreatedAt and UpdatedAt so they match exactly.
        DateTime now = DateTime.UtcNow;

        // Context and classification fields are copied from the source, while content, summary and
        // title come from the new parts, and the variation kind and instructions from the request.
        Material newMaterial = new()
        {
            Id = newMaterialId,
            UserProfileId = sourceMaterial.UserProfileId,
            ClassroomId = sourceMaterial.ClassroomId,
            SequenceId = sourceMaterial.SequenceId,
            LessonId = sourceMaterial.LessonId,
            SubjectId = sourceMaterial.SubjectId,
            SubjectText = sourceMaterial.SubjectText,
            SchoolYear = sourceMaterial.SchoolYear,
            Title = CreateUniqueMaterialTitle(CreateVariationTitle(sourceMaterial.Title, structuredTitle, request.VariationKind), sourceMaterial, newMaterialId),
            MaterialType = sourceMaterial.MaterialType,
            StudioMaterialType = sourceMaterial.StudioMaterialType,
            TargetGroup = sourceMaterial.TargetGroup,
            Length = sourceMaterial.Length,
            Tone = sourceMaterial.Tone,
            LearningObjective = sourceMaterial.LearningObjective,
            SourceType = MaterialSourceType.Manual,
            LanguageCode = sourceMaterial.LanguageCode,
            Content = combinedOutputText,
            SummaryText = CreateSummaryPreview(combinedOutputText),
            SourceMaterialId = sourceMaterial.Id,
            VariationKind = request.VariationKind,
            VariationInstructions = request.Instructions,
            CreatedAt = now,
            UpdatedAt = now
        };

        // Material and parts are saved in one aggregate call before the context item is
        // registered, so registration only happens for stored materials.
        _materialRepository.SaveAggregate(newMaterial, newParts, true);
        RegisterSavedMaterialContextItem(newMaterial);

        return new MaterialVariationResult
        {
            Success = true,
            NewMaterialId = newMaterial.Id,
            DebugSnapshot = taskResult.DebugSnapshot,
            UsedStructuredOutput = usedStructured,
            StructuredOutputWasRepaired = repaired
        };
    }

    /// <summary>
    /// Related classroom, sequence and lesson records are looked up only when the source has the
    /// matching id, so missing links leave the derived fields null instead of failing.
    /// </summary>
    private AiTaskRequest BuildAiTaskRequest(Material sourceMaterial, IReadOnlyList<MaterialPart> sourceParts, MaterialVariationRequest request)
    {
        NorraVio.Models.Classroom? classroom = string.IsNullOrWhiteSpace(sourceMaterial.ClassroomId)
            ? null
            : _classroomRepository.GetById(sourceMaterial.ClassroomId);
        NorraVio.Models.Sequence? sequence = string.IsNullOrWhiteSpace(sourceMaterial.SequenceId)
            ? null
            : _sequenceRepository.GetById(sourceMaterial.SequenceId);
        NorraVio.Models.TeachingLesson? lesson = string.IsNullOrWhiteSpace(sourceMaterial.LessonId)
            ? null
            : _lessonRepository.GetById(sourceMaterial.LessonId);

        AiTaskRequest aiRequest = new()
        {
            TaskKind = AiTaskKind.MaterialVariation,
            ClassroomId = sourceMaterial.ClassroomId,
            SequenceId = sourceMaterial.SequenceId,
            LessonId = sourceMaterial.LessonId,
            MaterialId = sourceMaterial.Id,
            UserInstructions = request.Instructions,
            LearningObjective = sourceMaterial.LearningObjective,
            Subject = FirstNonEmpty(sourceMaterial.SubjectText, sourceMaterial.SubjectId, "General"),
            TargetGroup = sourceMaterial.TargetGroup,
            ClassroomName = classroom?.Name,
            GradeLevel = classroom?.GradeLevel?.Trim(),
            InstitutionType = classroom?.InstitutionType,
            PerformanceLevel = classroom?.PerformanceLevel,
            SchoolYear = FirstNonEmpty(sourceMaterial.SchoolYear, classroom?.SchoolYear),
            Term = classroom?.Term,
            SequenceTitle = sequence?.Title,
            LessonTitle = lesson?.Title,
            ApproximateAgeRange = CreateApproximateAgeRange(classroom?.GradeLevel),
            DifficultyLevel = MaterialVariationKindLabels.GetLabel(request.VariationKind),
            Tone = sourceMaterial.Tone,
            OutputFormat = "Material variation",
            IncludeStudentPage = request.IncludeStudentPage,
            IncludeSolutions = request.IncludeSolution,
            IncludeTeacherNotes = request.IncludeTeacherNotes,
            IncludeDidacticRemarks = request.IncludeDidacticRemarks,
            ContainsStudentData = false,
            AllowExternalProvider = false
        };

        // Parameters is a string dictionary, so booleans are stored through bool.ToString as
        // "True" or "False".
        aiRequest.Parameters["SourceMaterialId"] = sourceMaterial.Id;
        aiRequest.Parameters["AiAssistMode"] = AiAssistMode.StructuredArtifactTransform.ToString();
        aiRequest.Parameters["SparkleArtifactType"] = AiArtifactSemanticType.StructuredMaterialPackage.ToString();
        aiRequest.Parameters["SparkleTransformMode"] = request.VariationKind;
        aiRequest.Parameters["GenerationContextSource"] = "ArtifactContext";
        aiRequest.Parameters["VariationKind"] = request.VariationKind;
        aiRequest.Parameters["IncludeStudentPage"] = request.IncludeStudentPage.ToString();
        aiRequest.Parameters["IncludeSolution"] = request.IncludeSolution.ToString();
        aiRequest.Parameters["IncludeTeacherNotes"] = request.IncludeTeacherNotes.ToString();
        aiRequest.Parameters["IncludeDidacticRemarks"] = request.IncludeDidacticRemarks.ToString();
        aiRequest.Parameters["PreserveLearningObjective"] = request.PreserveLearningObjective.ToString();
        aiRequest.Parameters["PreserveVocabularyItems"] = request.PreserveVocabularyItems.ToString();

        // The original part texts are added last so the request carries the source content next to
        // the settings.
        AddOriginalPartParameters(aiRequest.Parameters, sourceParts);
        return aiRequest;
    }

    /// <summary>
    /// All seven keys are always written; a part kind the source lacks gets an empty string.
    /// </summary>
    private void AddOriginalPartParameters(Dictionary<string, string> parameters, IReadOnlyList<MaterialPart> sourceParts)
    {
        parameters["OriginalStudentPage"] = FindPartContent(sourceParts, "StudentPage");
        parameters["OriginalSolution"] = FindPartContent(sourceParts, "Solution");
        parameters["OriginalTeacherNotes"] = FindPartContent(sourceParts, "TeacherNotes");
        parameters["OriginalDidacticRemarks"] = FindPartContent(sourceParts, "DidacticRemarks");
        parameters["OriginalVocabulary"] = FindPartContent(sourceParts, "Vocabulary");
        parameters["OriginalWarnings"] = FindPartContent(sourceParts, "Warnings");
        parameters["OriginalRawOutput"] = FindPartContent(sourceParts, "RawOutput");
    }

    /// <summary>
    /// Parts passed by the caller are used first, then saved parts, then parts rebuilt from the
    /// material's raw Content.
    /// </summary>
    private IReadOnlyList<MaterialPart> EnsureSourceParts(Material sourceMaterial, IReadOnlyList<MaterialPart> sourceParts)
    {
        if (sourceParts.Count > 0)
        {
            return sourceParts;
        }

        IReadOnlyList<MaterialPart> savedParts = _materialPartRepository.GetByMaterialId(sourceMaterial.Id);
        return savedParts.Count > 0
            ? savedParts
            : _materialPackageBuilder.BuildFallbackParts(sourceMaterial.Content, sourceMaterial.Id);
    }

    /// <summary>
    /// Returns a new output object and leaves the input unchanged. Title and Warnings are always
    /// kept, and vocabulary is governed by PreserveVocabularyItems rather than by an Include flag.
    /// </summary>
    private static AiStructuredMaterialOutput ApplyRequestedPartFilters(AiStructuredMaterialOutput output, MaterialVariationRequest request)
    {
        return new AiStructuredMaterialOutput
        {
            Title = output.Title,
            StudentPage = request.IncludeStudentPage ? output.StudentPage : "",
            Solution = request.IncludeSolution ? output.Solution : "",
            DidacticRemarks = request.IncludeDidacticRemarks ? output.DidacticRemarks : "",
            TeacherNotes = request.IncludeTeacherNotes ? output.TeacherNotes : "",
            Vocabulary = request.PreserveVocabularyItems ? output.Vocabulary : new List<string>(),
            Warnings = output.Warnings
        };
    }

    /// <summary>
    /// The item is filed under "Sources" while the active page tag is "material", otherwise under
    /// "Materials"; listeners are notified after registration.
    /// </summary>
    private void RegisterSavedMaterialContextItem(Material material)
    {
        string source = _contextManagerViewModel.ActivePageTag == "material"
            ? "Sources"
            : "Materials";

        NorraVio.WinUI.Models.ContextItem item = _contextManagerService.CreateTeacherMaterialItem(material, source);
        _contextManagerViewModel.RegisterContextItem(item);
        _contextManagerService.NotifyContextChanged();
    }

    /// <summary>
    /// Matches the part kind case-insensitively and returns the first non-blank content among
    /// matching parts, or an empty string if there is none.
    /// </summary>
    private static string FindPartContent(IReadOnlyList<MaterialPart> parts, string partKind)
    {
        return parts
            .Where(part => string.Equals(part.PartKind, partKind, StringComparison.OrdinalIgnoreCase))
            .Select(part => part.Content)
            .FirstOrDefault(content => !string.IsNullOrWhiteSpace(content))
            ?? "";
    }

    /// <summary>
    /// A non-blank structured title wins. Otherwise the label of the variation kind becomes a
    /// suffix, with "SameLevelAlternative" forced to "Alternative": source "Fractions" gives
    /// "Fractions - Alternative Version". An empty label gives "Fractions - Variation".
    /// </summary>
    private static string CreateVariationTitle(string sourceTitle, string structuredTitle, string variationKind)
    {
        if (!string.IsNullOrWhiteSpace(structuredTitle))
        {
            return structuredTitle.Trim();
        }

        string baseTitle = string.IsNullOrWhiteSpace(sourceTitle) ? "Untitled material" : sourceTitle.Trim();
        string suffixKind = MaterialVariationKindLabels.GetLabel(variationKind);

        if (string.Equals(variationKind, "SameLevelAlternative", StringComparison.OrdinalIgnoreCase))
        {
            suffixKind = "Alternative";
        }

        if (!string.IsNullOrWhiteSpace(suffixKind))
        {
            return $"{baseTitle} - {suffixKind} Version";
        }

        return $"{baseTitle} - Variation";
    }

    /// <summary>
    /// Vermeidet doppelte Titel im selben Materialtypus und in denselben fachlichen Klassenstufen-,
    /// Zeitachsen- und Lektionskontexten.
    /// </summary>
    private string CreateUniqueMaterialTitle(string requestedTitle, Material sourceMaterial, string newMaterialId)
    {
        // The material type is StudioMaterialType when set, otherwise the MaterialType enum name,
        // matching how MaterialTitleExistsInScope compares types.
        string normalizedTitle = string.IsNullOrWhiteSpace(requestedTitle) ? "Untitled material" : requestedTitle.Trim();
        string materialType = sourceMaterial.StudioMaterialType ?? sourceMaterial.MaterialType.ToString();

        // Tries the plain title, then "(2)" up to "(999)": if "Quiz" and "Quiz (2)" exist in
        // scope, the result is "Quiz (3)".
        for (int suffixNumber = 1; suffixNumber < 1000; suffixNumber++)
        {
            string candidate = suffixNumber == 1 ? normalizedTitle : $"{normalizedTitle} ({suffixNumber})";
            if (!MaterialTitleExistsInScope(candidate, sourceMaterial, newMaterialId, materialType))
            {
                return candidate;
            }
        }

        // After 998 taken suffixes, a local date-time stamp is appended instead of a number.
        return $"{normalizedTitle} ({DateTime.Now:yyyyMMdd-HHmmss})";
    }

    /// <summary>
    /// Loads materials through GetAll(false) on each call and excludes the new id. Titles are
    /// trimmed and compared culture-aware ignoring case, and null context ids count as empty, so
    /// two materials without a classroom share a scope.
    /// </summary>
    private bool MaterialTitleExistsInScope(string title, Material sourceMaterial, string newMaterialId, string materialType)
    {
        return _materialRepository.GetAll(false).Any(material =>
            !string.Equals(material.Id, newMaterialId, StringComparison.OrdinalIgnoreCase)
            && string.Equals(material.Title?.Trim(), title.Trim(), StringComparison.CurrentCultureIgnoreCase)
            && string.Equals(material.StudioMaterialType ?? material.MaterialType.ToString(), materialType, StringComparison.OrdinalIgnoreCase)
            && string.Equals(material.ClassroomId ?? "", sourceMaterial.ClassroomId ?? "", StringComparison.OrdinalIgnoreCase)
            && string.Equals(material.SequenceId ?? "", sourceMaterial.SequenceId ?? "", StringComparison.OrdinalIgnoreCase)
            && string.Equals(material.LessonId ?? "", sourceMaterial.LessonId ?? "", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Trims the content and caps it at 240 characters plus "...", so a preview is at most 243
    /// characters; blank content gives null.
    /// </summary>
    private static string? CreateSummaryPreview(string content)
    {
        string normalized = content.Trim();
        if (normalized.Length == 0)
        {
            return null;
        }

        return normalized.Length <= 240
            ? normalized
            : normalized[..240] + "...";
    }

    /// <summary>
    /// A thin wrapper so all AI task failures go through the shared formatter.
    /// </summary>
    private static string MapAiErrorMessage(AiTaskResult result)
    {
        return AiErrorMessageFormatter.Format(result);
    }

    /// <summary>
    /// Returns the first non-blank value, trimmed: (" ", "Math ", "General") gives "Math"; all
    /// blank or null gives an empty string.
    /// </summary>
    private static string FirstNonEmpty(params string?[] values)
    {
        return values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim() ?? "";
    }

    /// <summary>
    /// Returns null for blank input or when no usable grade results.
    /// </summary>
    private static string? CreateApproximateAgeRange(string? gradeLevel)
    {
        if (string.IsNullOrWhiteSpace(gradeLevel))
        {
            return null;
        }

        // All digits are concatenated, so "Grade 7" gives "7", but "5/6" gives "56".
        string digits = new(gradeLevel.Where(char.IsDigit).ToArray());
        // Only grades 1 to 19 map to a range, offset by five and six: grade 7 gives "12-13", while
        // "56" or a digit string too long for int gives null.
        return int.TryParse(digits, out int grade) && grade is > 0 and < 20
            ? $"{grade + 5}-{grade + 6}"
            : null;
    }
}
