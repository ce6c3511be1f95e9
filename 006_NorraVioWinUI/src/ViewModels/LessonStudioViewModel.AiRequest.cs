/*
 * Gathers the inputs for an AI lesson-plan draft and records what came back. It chooses which
 * materials may be shown to the model by merging the active context items with the lesson,
 * sequence and classroom materials, filtering them by scope and exclusion state, and then turning
 * them into prompt text. The request carries classroom settings, plan rows and material summaries
 * as string parameters, plus the resolved SoldeRends profile. After generation, the same profile
 * is resolved again to validate the rows, and the results go into the request parameters and the
 * debug snapshot. Helpers build warning text, debug text and the school-year and term option
 * lists.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Microsoft.UI.Xaml;
using NorraVio.Application.Ai;
using NorraVio.Models;
using NorraVio.Infrastructure.Entitlements;
using NorraVio.WinUI.Services;
using NorraVio.WinUI.Services.Ai;
using NorraVio.WinUI.Services.Materials;
using NorraVio.WinUI.Models;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace NorraVio.WinUI.ViewModels;

public sealed partial class LessonStudioViewModel : ViewModelBase
{
    /// <summary>
    /// Role names are compared case-insensitively, and both "StudentMaterial" and "Student
    /// Material" are accepted; any other role, including null, gives false.
    /// </summary>
    private static bool IsExplicitStudentWorksheetRole(string role) =>
        string.Equals(role, "Reference", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(role, "StudentMaterial", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(role, "Student Material", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(role, "Worksheet", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Takes the detected kind first and the material's own studio type second, through
    /// FirstNonEmpty. C# string switches match exactly and are case-sensitive, so "BoardPlan" gives
    /// "Support" but "boardplan" goes to the keyword fallback. Several specific kinds fold into the
    /// broader "Support", "Exercise" or "Reference" sections.
    /// </summary>
    private static string ResolveLessonWorksheetSectionType(Material material, WorksheetMaterialClassification classification) =>
        FirstNonEmpty(classification.DetectedMaterialKind, material.StudioMaterialType) switch
        {
            "MultipleChoice" => "MultipleChoice",
            "GapFill" => "GapFill",
            "OpenQuestions" => "OpenQuestions",
            "SourceProfile" => "SourceProfile",
            "Timeline" => "Timeline",
            "ComparisonTable" => "ComparisonTable",
            "Explanation" => "Explanation",
            "NotebookEntry" => "Reference",
            "GraduatedHints" => "Support",
            "ThreeLevelVersion" => "Support",
            "BoardPlan" => "Support",
            "Matching" => "Exercise",
            "NoteTakingTable" => "Exercise",
            "ShortAnswer" => "Exercise",
            "WhoSaysWhat" => "Exercise",
            "TrueFalse" => "Exercise",
            "Sequencing" => "Exercise",
            "CauseEffectChain" => "Exercise",
            "ThesisEvidenceExplanation" => "Exercise",
            _ => ResolveFallbackLessonWorksheetSectionType(material)
        };

    /// <summary>
    /// Keyword checks run in order and the first match wins. For example, "Multiple choice
    /// questions" returns "MultipleChoice" before the "questions" check is reached, and "Comparison
    /// questions" returns "OpenQuestions" because that check comes before "comparison". Text that
    /// matches no keyword becomes "Reference".
    /// </summary>
    private static string ResolveFallbackLessonWorksheetSectionType(Material material)
    {
        var haystack = FirstNonEmpty(material.StudioMaterialType, material.MaterialType.ToString(), material.Title);
        if (ContainsAny(haystack, "multiple choice", "multiple-choice")) return "MultipleChoice";
        if (ContainsAny(haystack, "gap fill", "gap-fill", "fill-in-the-gap", "cloze")) return "GapFill";
        if (ContainsAny(haystack, "open question", "questions")) return "OpenQuestions";
        if (ContainsAny(haystack, "source profile")) return "SourceProfile";
        if (ContainsAny(haystack, "comparison")) return "ComparisonTable";
        if (ContainsAny(haystack, "timeline", "zeitstrahl")) return "Timeline";
        if (ContainsAny(haystack, "explanation", "erklarung", "erklaerung", "notebook", "hefteintrag")) return "Explanation";
        if (ContainsAny(haystack, "exercise", "task", "aufgabe")) return "Exercise";
        return "Reference";
    }

    /// <summary>
    /// Only the most specific scope id set on the material decides the result. A material with
    /// LessonId "L2" is rejected while lesson "L1" is open, even when its SequenceId matches the
    /// current sequence.
    /// </summary>
    private bool IsRelevantMaterialForCurrentScope(Material material)
    {
        if (!string.IsNullOrWhiteSpace(material.LessonId))
        {
            return string.Equals(material.LessonId, LessonId, StringComparison.OrdinalIgnoreCase);
        }

        if (!string.IsNullOrWhiteSpace(material.SequenceId))
        {
            return string.Equals(material.SequenceId, SequenceId, StringComparison.OrdinalIgnoreCase);
        }

        if (!string.IsNullOrWhiteSpace(material.ClassroomId))
        {
            return string.Equals(material.ClassroomId, ClassroomId, StringComparison.OrdinalIgnoreCase);
        }

        // A material with no scope ids at all is accepted only when the view model itself has no
        // classroom, sequence or lesson set.
        return ShouldUseUnscopedMaterialFallback();
    }

    private bool ShouldUseUnscopedMaterialFallback()
    {
        return string.IsNullOrWhiteSpace(ClassroomId) && string.IsNullOrWhiteSpace(SequenceId) && string.IsNullOrWhiteSpace(LessonId);
    }

    /// <summary>
    /// Blank or whitespace input never matches; otherwise each fragment is tested as a
    /// case-insensitive substring.
    /// </summary>
    private static bool ContainsAny(string value, params string[] fragments)
    {
        return !string.IsNullOrWhiteSpace(value) &&
               fragments.Any(fragment => value.Contains(fragment, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Builds one entry per distinct material id, compared case-insensitively; blank ids and
    /// repeated ids are skipped, so the first occurrence wins. A material counts as ignored if any
    /// of its persisted items is ForceExclude, and as paused if any is Paused.
    /// </summary>
    private Dictionary<string, MaterialContextExclusionState> ResolveMaterialContextExclusionStates(IEnumerable<Material> materials)
    {
        var result = new Dictionary<string, LessonStudioViewModel.MaterialContextExclusionState>(StringComparer.OrdinalIgnoreCase);
        foreach (var material in materials)
        {
            if (string.IsNullOrWhiteSpace(material.Id) || result.ContainsKey(material.Id))
            {
                continue;
            }

            var persistedItems = _contextManagerService.GetPersistedItemsByScope(Models.ContextScopeKind.Material, material.Id);
            result[material.Id] = new MaterialContextExclusionState(
                persistedItems.Any(item => item.UseMode == Models.ContextUseMode.ForceExclude),
                persistedItems.Any(item => item.AvailabilityState == Models.ContextAvailabilityState.Paused));
        }

        return result;
    }

    /// <summary>
    /// Reads the current view-model state and the materials chosen for the plan, and packs them
    /// into one LessonPlanDraft request. Fixed fields describe the classroom and lesson, and the
    /// Parameters dictionary carries prompt blocks and flags as strings.
    /// </summary>
    private NorraVio.WinUI.Models.Ai.AiTaskRequest BuildLessonPlanAiTaskRequest()
    {
        var availableMaterials = ResolveAvailableMaterialsForLessonPlan();
        var lessonTitle = FirstNonEmpty(Title, _loadedLesson?.Title);
        // A sequence title is sent only when a sequence id is set, even if a sequence name is
        // present.
        var sequenceTitle = !string.IsNullOrWhiteSpace(SequenceId)
            ? FirstNonEmpty(_loadedSequence?.Title, SequenceName)
            : null;
        // In review-guided revision, Notes is embedded as the review findings and the teacher
        // instructions are appended after it. Otherwise the instructions are used, with Notes only
        // as a fallback.
        var userInstructions = IsReviewGuidedRevision
            ? $"Revise the copied lesson plan using the review findings below. Return a complete improved plan, not additional phases. Preserve relevant activity/material relationships.\n{Notes}\nCurrent teacher instructions: {LessonAiInstructions}"
            : FirstNonEmpty(LessonAiInstructions, Notes);
        // The aids profile is resolved from the same instructions string that is sent.
        // ValidateGeneratedSoldeRends later resolves it again from request.UserInstructions so
        // that both use the same input.
        var soldeRendsProfile = _classroomSoldeRendsResolver.Resolve(_loadedClassroom, userInstructions);
        var request = new NorraVio.WinUI.Models.Ai.AiTaskRequest
        {
            TaskKind = NorraVio.WinUI.Models.Ai.AiTaskKind.LessonPlanDraft,
            ClassroomId = ClassroomId,
            SequenceId = SequenceId,
            LessonId = LessonId,
            UserInstructions = userInstructions,
            LearningObjective = LearningObjectives,
            Subject = Subject,
            TargetGroup = FirstNonEmpty(GradeLevel, "General learners"),
            ClassroomName = HasClassroom ? ClassroomName : null,
            GradeLevel = GradeLevel,
            InstitutionType = InstitutionType,
            PerformanceLevel = PerformanceLevel,
            InstructionLanguage = _loadedClassroom?.InstructionLanguage,
            AddressingMode = _loadedClassroom?.AddressingMode,
            FormalityLevel = _loadedClassroom?.FormalityLevel,
            SchoolYear = SelectedSchoolYear,
            Term = SelectedTerm,
            SequenceTitle = sequenceTitle,
            LessonTitle = lessonTitle,
            ApproximateAgeRange = CreateApproximateAgeRange(GradeLevel),
            OutputFormat = "Structured editable lesson plan rows",
            IncludeSolutions = false,
            IncludeTeacherNotes = true,
            ContainsStudentData = false,
            AllowExternalProvider = false
        };
        request.Parameters["GenerationContextSource"] = "ActiveContext";
        // An empty string stands for "no review source", so the key is always present.
        request.Parameters["ReviewSourceLessonId"] = _reviewSourceLessonId ?? string.Empty;
        request.Parameters["LessonTitle"] = lessonTitle;
        // The date uses a fixed year-month-day pattern, and the value is empty when no lesson date
        // is set.
        request.Parameters["LessonDate"] = LessonDate?.DateTime.ToString("yyyy-MM-dd") ?? "";
        request.Parameters["LessonLengthMinutes"] = LengthMinutes;
        request.Parameters["SuccessCriteria"] = SuccessCriteria;
        request.Parameters["ExistingPlanRows"] = BuildExistingPlanRowsPrompt();
        request.Parameters["AvailableMaterialsSummary"] = BuildAvailableMaterialsPrompt(availableMaterials);
        request.Parameters["SelectedSequenceObjectives"] = SelectedSequenceOption?.LearningObjectives ?? "";
        request.Parameters["SelectedLessonObjectives"] = LearningObjectives;
        // The selected detail level is written under several keys with the same value, and its
        // source is always recorded as "Preference".
        request.Parameters["LessonPlanDetailLevel"] = SelectedLessonPlanDetailLevel.ToString();
        request.Parameters["LessonPlanDetailLevelPromptBlockIncluded"] = bool.TrueString;
        request.Parameters["LessonPlanVerbosityPromptBlockIncluded"] = bool.TrueString;
        request.Parameters["ExpectedLessonPlanVerbosity"] = ResolveExpectedLessonPlanVerbosity(SelectedLessonPlanDetailLevel);
        request.Parameters["LessonPlanExpectedStyle"] = ResolveLessonPlanExpectedStyle(SelectedLessonPlanDetailLevel);
        request.Parameters["LessonPlanTargetOutputTokensRange"] = ResolveLessonPlanTargetOutputTokensRange(SelectedLessonPlanDetailLevel);
        request.Parameters["SelectedLessonPlanDetailLevel"] = SelectedLessonPlanDetailLevel.ToString();
        request.Parameters["LessonPlanDetailLevelEffective"] = SelectedLessonPlanDetailLevel.ToString();
        request.Parameters["LessonPlanDetailLevelSource"] = "Preference";
        // The profile keys are added after the lesson keys; the two sets of key names do not
        // overlap.
        ApplySoldeRendsProfileToRequest(request, soldeRendsProfile);
        return request;
    }

    /// <summary>
    /// Copies the request's classroom and sequence ids back onto the view model, turning null into
    /// an empty string. LessonId is left unchanged.
    /// </summary>
    private void ApplyGenerationContextOwnership(NorraVio.WinUI.Models.Ai.AiTaskRequest request)
    {
        ClassroomId = request.ClassroomId ?? string.Empty;
        SequenceId = request.SequenceId ?? string.Empty;
    }

    /// <summary>
    /// Booleans are stored through ToString as "True" or "False", and aid lists are joined with ",
    /// ", so an empty list becomes "".
    /// </summary>
    private static void ApplySoldeRendsProfileToRequest(
        NorraVio.WinUI.Models.Ai.AiTaskRequest request,
        ClassroomSoldeRendsProfile profile)
    {
        request.Parameters["SoldeRendsProfileResolved"] = profile.IsResolved.ToString();
        request.Parameters["AvailableSoldeRends"] = string.Join(", ", profile.AvailableAids);
        request.Parameters["ExcludedSoldeRends"] = string.Join(", ", profile.ExcludedAids);
        request.Parameters["SoldeRendsNote"] = profile.Note;
        request.Parameters["SoldeRendsNoteIncluded"] = (!string.IsNullOrWhiteSpace(profile.Note)).ToString();
        request.Parameters["SoldeRendsResolutionSource"] = profile.ResolutionSource;
        request.Parameters["SoldeRendsPromptBlockIncluded"] = profile.PromptBlockIncluded.ToString();
        request.Parameters["SoldeRendsOverrideDetected"] = profile.OverrideDetected.ToString();
        request.Parameters["SoldeRendsOverrideConflicts"] = string.Join(", ", profile.OverrideConflicts);
        request.Parameters["SoldeRendsPromptBlock"] = profile.PromptReadyText;
    }

    /// <summary>
    /// Resolves the profile again from the instructions stored on the request, so validation uses
    /// the same input as generation. It checks the generated rows and writes the findings into the
    /// request parameters and, if one exists, the debug snapshot. It returns the warnings to the
    /// caller.
    /// </summary>
    private IReadOnlyList<string> ValidateGeneratedSoldeRends(
        NorraVio.WinUI.Models.Ai.AiTaskRequest request,
        IReadOnlyList<LessonPlanItem> generatedRows)
    {
        var profile = _classroomSoldeRendsResolver.Resolve(_loadedClassroom, request.UserInstructions);
        var validation = _classroomSoldeRendsResolver.ValidateGeneratedPlan(profile, generatedRows);
        request.Parameters["SoldeRendsExcludedMentionDetected"] = validation.ExcludedMentionDetected.ToString();
        request.Parameters["SoldeRendsUnlistedAdvancedAidDetected"] = validation.UnlistedAdvancedAidDetected.ToString();
        // The invariant culture keeps the count as plain digits whatever the UI culture is.
        request.Parameters["SoldeRendsWarningCount"] = validation.WarningCount.ToString(CultureInfo.InvariantCulture);
        request.Parameters["SoldeRendsMentionedAids"] = string.Join(", ", validation.MentionedAids);

        // Without a snapshot, the findings are recorded only in the request parameters.
        if (LastAiDebugSnapshot is not null)
        {
            LastAiDebugSnapshot.SoldeRendsExcludedMentionDetected = validation.ExcludedMentionDetected;
            LastAiDebugSnapshot.SoldeRendsUnlistedAdvancedAidDetected = validation.UnlistedAdvancedAidDetected;
            LastAiDebugSnapshot.SoldeRendsWarningCount = validation.WarningCount;
            LastAiDebugSnapshot.SoldeRendsMentionedAids = string.Join(", ", validation.MentionedAids);
            LastAiDebugSnapshot.SoldeRendsWarnings = string.Join(Environment.NewLine, validation.Warnings);
        }

        return validation.Warnings;
    }

    /// <summary>
    /// Only the first warning is shown. With warnings ["A", "B"], "Plan created." becomes "Plan
    /// created. Warning: A".
    /// </summary>
    private static string AppendSoldeRendsWarningSummary(string message, IReadOnlyList<string> warnings)
    {
        if (warnings.Count == 0)
        {
            return message;
        }

        return $"{message} Warning: {warnings[0]}";
    }

    /// <summary>
    /// The mapping warning is appended after a space only when it has visible text; otherwise the
    /// message is returned unchanged.
    /// </summary>
    private static string AppendLessonPlanMappingWarningSummary(
        string message,
        LessonPlanPhaseMappingDiagnostics diagnostics)
    {
        if (!string.IsNullOrWhiteSpace(diagnostics.PhaseMappingWarning))
        {
            return $"{message} {diagnostics.PhaseMappingWarning}";
        }

        return message;
    }

    /// <summary>
    /// The warning is trimmed before it is appended, so surrounding whitespace or newlines do not
    /// reach the message.
    /// </summary>
    private static string AppendLessonPlanVerbosityWarningSummary(string message, string warning)
    {
        return string.IsNullOrWhiteSpace(warning)
            ? message
            : $"{message} {warning.Trim()}";
    }

    /// <summary>
    /// Provider options are always created for the LessonPlanDraft task kind.
    /// </summary>
    private NorraVio.WinUI.Models.Ai.AiProviderOptions BuildAiProviderOptions()
    {
        return _aiProviderOptionsFactory.CreateForTask(
            NorraVio.WinUI.Models.Ai.AiTaskKind.LessonPlanDraft);
    }

    /// <summary>
    /// Merges three sources: active context items, then lesson, sequence and classroom materials
    /// from the repository. It drops out-of-scope, ignored and paused entries and returns at most
    /// eight, with the most relevant first. Context items are turned into stored materials as a
    /// side effect.
    /// </summary>
    private IReadOnlyList<Material> ResolveAvailableMaterialsForLessonPlan()
    {
        var materialsById = new Dictionary<string, Material>(StringComparer.OrdinalIgnoreCase);
        var activeContextItems = _contextManagerService
            .GetPersistedItemsForTeachingContext(ClassroomId, SequenceId, LessonId)
            .Where(NorraVio.WinUI.Services.ContextSourceAssetProjection.IsEligible)
            .ToList();
        var sourceIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Context items can only be turned into materials when a user profile exists; without one
        // they are left out entirely.
        var profile = _userProfileRepository.GetFirst();
        if (profile is not null)
        {
            foreach (var item in activeContextItems)
            {
                var materialId = NorraVio.WinUI.Services.ContextSourceAssetProjection.MaterialId(item);
                var material = _materialRepository.GetById(materialId);
                if (material is null)
                {
                    // A context item with no stored material gets a new one, which is inserted at
                    // once so later lookups by id find it.
                    material = NorraVio.WinUI.Services.ContextSourceAssetProjection.Create(item, profile.Id, _loadedClassroom?.SubjectId ?? "");
                    _materialRepository.Insert(material);
                }

                // Archived materials from the context are neither synced nor recorded as context
                // sources.
                if (!material.IsArchived)
                {
                    // The stored source path follows the context item's current file path; the
                    // comparison is case-sensitive, so a change only in letter case also triggers
                    // an update.
                    if (!string.Equals(material.SourcePath, item.FilePath, StringComparison.Ordinal))
                    {
                        material.SourcePath = item.FilePath;
                        _materialRepository.Update(material);
                    }

                    sourceIds.Add(material.Id);
                    materialsById[material.Id] = material;
                }
            }
        }

        // AddMaterials never replaces an existing key, so objects already taken from the context
        // win over repository copies with the same id.
        if (!string.IsNullOrWhiteSpace(LessonId))
        {
            AddMaterials(materialsById, _materialRepository.GetByLessonId(LessonId));
        }

        if (!string.IsNullOrWhiteSpace(SequenceId))
        {
            AddMaterials(materialsById, _materialRepository.GetBySequenceId(SequenceId));
        }

        if (!string.IsNullOrWhiteSpace(ClassroomId))
        {
            AddMaterials(materialsById, _materialRepository.GetByClassroomId(ClassroomId));
        }

        var exclusionStates = ResolveMaterialContextExclusionStates(materialsById.Values);
        var excludedIgnored = 0;
        var excludedPaused = 0;

        return materialsById.Values
            .Where(material => !material.Id.StartsWith("context-source-", StringComparison.OrdinalIgnoreCase) || sourceIds.Contains(material.Id))
            .Where(material => sourceIds.Contains(material.Id) || IsRelevantMaterialForCurrentScope(material))
            .Where(material =>
            {
                // Materials with no exclusion entry are kept. The ignored check comes before the
                // paused check, so a material that is both counts as ignored.
                if (!exclusionStates.TryGetValue(material.Id, out var exclusionState))
                {
                    return true;
                }

                if (exclusionState.Ignored)
                {
                    excludedIgnored++;
                    return false;
                }

                if (exclusionState.Paused)
                {
                    excludedPaused++;
                    return false;
                }

                return true;
            })
            .OrderByDescending(material => string.Equals(material.LessonId, LessonId, StringComparison.OrdinalIgnoreCase))
            .ThenByDescending(material => string.Equals(material.SequenceId, SequenceId, StringComparison.OrdinalIgnoreCase))
            .ThenByDescending(material => material.UpdatedAt)
            .Take(8)
            .ToList();
    }

    /// <summary>
    /// Adds only materials with a non-blank id that is not already present, so earlier sources keep
    /// priority.
    /// </summary>
    private static void AddMaterials(Dictionary<string, Material> materialsById, IEnumerable<Material> materials)
    {
        foreach (var material in materials)
        {
            if (!string.IsNullOrWhiteSpace(material.Id) && !materialsById.ContainsKey(material.Id))
            {
                materialsById.Add(material.Id, material);
            }
        }
    }

    /// <summary>
    /// Produces one "- " line per plan row, in SortOrder order. Blank columns are left out, and
    /// each column is cut to 400 characters with TruncateForPrompt before the columns are joined
    /// with " | ". An empty plan gives "".
    /// </summary>
    private string BuildExistingPlanRowsPrompt()
    {
        if (LessonPlanItems.Count == 0)
        {
            return "";
        }

        var builder = new StringBuilder();
        foreach (var item in LessonPlanItems.OrderBy(item => item.SortOrder))
        {
            var parts = new[]
            {
                item.TimeMark,
                item.Stage,
                item.Activity,
                item.Material,
                item.SocialForm,
                item.SoldeRends
            }
            .Where(part => !string.IsNullOrWhiteSpace(part))
            .Select(part => TruncateForPrompt(part, 400));

            builder.AppendLine($"- {string.Join(" | ", parts)}");
        }

        return builder.ToString();
    }

    /// <summary>
    /// Writes a metadata block for each material. The part excerpts are used when there are any;
    /// otherwise a preview of up to 900 characters from the summary or the content text is used.
    /// </summary>
    private string BuildAvailableMaterialsPrompt(IReadOnlyList<Material> materials)
    {
        if (materials.Count == 0)
        {
            return "";
        }

        var builder = new StringBuilder();
        foreach (var material in materials)
        {
            builder.AppendLine($"- Title: {FirstNonEmpty(material.Title, "Untitled material")}");
            builder.AppendLine($"  Type: {FirstNonEmpty(material.StudioMaterialType, material.MaterialType.ToString(), "Material")}");
            AppendLineIfPresent(builder, "  Subject", FirstNonEmpty(material.SubjectText, material.SubjectId));
            AppendLineIfPresent(builder, "  Target group", material.TargetGroup);
            AppendLineIfPresent(builder, "  Learning objective", material.LearningObjective);
            var parts = BuildMaterialPartsPrompt(material);
            if (!string.IsNullOrWhiteSpace(parts))
            {
                builder.Append(parts);
                // When parts were written, the preview is skipped, so each material gets either
                // parts or a preview, never both.
                continue;
            }

            var preview = FirstNonEmpty(material.SummaryText, material.ContentText);
            builder.AppendLine(string.IsNullOrWhiteSpace(preview)
                ? "  Preview: Metadata only or unavailable."
                : "  Preview: " + TruncateForPrompt(preview, 900));
        }

        return builder.ToString();
    }

    /// <summary>
    /// Uses the parts already loaded on the material and queries the repository only when that list
    /// is empty. Student page, didactic remarks and teacher notes are added in that order with
    /// their length limits. Raw output is used only when none of the three produced any text.
    /// </summary>
    private string BuildMaterialPartsPrompt(Material material)
    {
        var parts = material.Parts.Count > 0
            ? material.Parts
            : _materialPartRepository.GetByMaterialId(material.Id).ToList();
        if (parts.Count == 0)
        {
            return "";
        }

        var builder = new StringBuilder();
        AppendMaterialPart(builder, parts, "StudentPage", "StudentPage", 900);
        AppendMaterialPart(builder, parts, "DidacticRemarks", "DidacticRemarks", 600);
        AppendMaterialPart(builder, parts, "TeacherNotes", "TeacherNotes", 600);
        if (builder.Length == 0)
        {
            AppendMaterialPart(builder, parts, "RawOutput", "RawOutput fallback", 900);
        }

        return builder.ToString();
    }

    /// <summary>
    /// Picks the first part whose kind matches case-insensitively and whose content is not blank.
    /// It writes an indented label line followed by the content, cut to maxLength. If no part
    /// matches, the builder is left untouched.
    /// </summary>
    private static void AppendMaterialPart(
        StringBuilder builder,
        IReadOnlyList<MaterialPart> parts,
        string partKind,
        string label,
        int maxLength)
    {
        var part = parts.FirstOrDefault(existing =>
            string.Equals(existing.PartKind, partKind, StringComparison.OrdinalIgnoreCase) &&
            !string.IsNullOrWhiteSpace(existing.Content));
        if (part is null)
        {
            return;
        }

        builder.AppendLine($"  {label}:");
        builder.AppendLine(TruncateForPrompt(part.Content, maxLength));
    }

    private static string MapAiErrorMessage(NorraVio.WinUI.Models.Ai.AiTaskResult result)
    {
        return NorraVio.WinUI.Services.Ai.AiErrorMessageFormatter.Format(result);
    }

    /// <summary>
    /// The snapshot is replaced even when the result has none, and in that case the prompt preview
    /// is cleared to "".
    /// </summary>
    private void ApplyAiDebugSnapshot(NorraVio.WinUI.Models.Ai.AiTaskResult result)
    {
        LastAiDebugSnapshot = result.DebugSnapshot;
        AiPromptPreviewText = result.DebugSnapshot?.PromptPreview ?? "";
    }

    /// <summary>
    /// Adds lesson-plan statistics from the snapshot only for draft and regeneration tasks; for any
    /// other task, or when there is no snapshot, the parse text is returned unchanged. The coverage
    /// ratio is shown with two decimals, and the two warning lines are added only when their
    /// warnings have text.
    /// </summary>
    private string AppendLessonPlanMappingDebugText(string parseText)
    {
        if (LastAiDebugSnapshot is null ||
            LastAiDebugSnapshot.TaskKind is not (
                NorraVio.WinUI.Models.Ai.AiTaskKind.LessonPlanDraft or
                NorraVio.WinUI.Models.Ai.AiTaskKind.LessonPlanRegeneration))
        {
            return parseText;
        }

        var lines = new List<string>
        {
            parseText,
            "LessonPlanDetailLevel: " + LastAiDebugSnapshot.LessonPlanDetailLevel,
            $"LessonPlanVerbosityPromptBlockIncluded: {LastAiDebugSnapshot.LessonPlanVerbosityPromptBlockIncluded}",
            "LessonPlanExpectedStyle: " + LastAiDebugSnapshot.LessonPlanExpectedStyle,
            "LessonPlanTargetOutputTokensRange: " + LastAiDebugSnapshot.LessonPlanTargetOutputTokensRange,
            $"ParsedLessonPlanPhaseCount: {LastAiDebugSnapshot.ParsedLessonPlanPhaseCount}",
            $"LessonPlanGeneratedPhaseCount: {LastAiDebugSnapshot.LessonPlanGeneratedPhaseCount}",
            $"MappedLessonPlanItemCount: {LastAiDebugSnapshot.MappedLessonPlanItemCount}",
            $"LessonPlanApproxOutputWordCount: {LastAiDebugSnapshot.LessonPlanApproxOutputWordCount}",
            $"LessonPlanExpectedDurationMinutes: {LastAiDebugSnapshot.LessonPlanExpectedDurationMinutes}",
            $"LessonPlanMappedDurationSum: {LastAiDebugSnapshot.LessonPlanMappedDurationSum}",
            $"LessonPlanDurationCoverageMinutes: {LastAiDebugSnapshot.LessonPlanDurationCoverageMinutes}",
            $"LessonPlanDurationCoverageRatio: {LastAiDebugSnapshot.LessonPlanDurationCoverageRatio:0.00}",
            $"LessonPlanIncompleteWarning: {LastAiDebugSnapshot.LessonPlanIncompleteWarning}",
            $"LessonPlanVerbosityLikelyTooLong: {LastAiDebugSnapshot.LessonPlanVerbosityLikelyTooLong}"
        };
        if (!string.IsNullOrWhiteSpace(LastAiDebugSnapshot.LessonPlanPhaseMappingWarning))
        {
            lines.Add("LessonPlanPhaseMappingWarning: " + LastAiDebugSnapshot.LessonPlanPhaseMappingWarning);
        }

        if (!string.IsNullOrWhiteSpace(LastAiDebugSnapshot.LessonPlanVerbosityWarning))
        {
            lines.Add("LessonPlanVerbosityWarning: " + LastAiDebugSnapshot.LessonPlanVerbosityWarning);
        }

        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Raises change notifications for every debug display property together, so bound views read
    /// them again.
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

    private static string FormatStructuredParseFallbackStatus(string? parseError)
    {
        return NorraVio.WinUI.Services.Ai.AiStructuredParseStatus.Fallback(parseError);
    }

    /// <summary>
    /// Each option list is cleared before it is refilled, so calling this again does not create
    /// duplicates. School years are worked out from today's date.
    /// </summary>
    private void LoadOptions()
    {
        SchoolYearOptions.Clear();
        foreach (var value in _schoolYearService.GetSelectableSchoolYears(DateTime.Today))
        {
            SchoolYearOptions.Add(value);
        }

        TermOptions.Clear();
        foreach (var value in _termSuggestionService.GetTerms())
        {
            TermOptions.Add(value);
        }
    }
}
