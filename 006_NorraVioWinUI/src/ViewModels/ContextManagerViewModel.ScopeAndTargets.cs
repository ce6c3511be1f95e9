/*
 * Builds and maintains the context items that depend on the active classroom, sequence and lesson.
 * Worksheets and materials are loaded for each active scope id, merged by id, filtered against the
 * most specific scope each record carries, and turned into context items with previews and token
 * estimates. ScopeIds and labels for items are resolved from the ids held by
 * _activeTeachingContextService. Per-item availability and use mode are kept in _sessionItemStates
 * under stable keys, so StoreContextItemState must run before a reload and
 * ReapplySessionStatesAfterReload after _items has been refilled. Add targets are rebuilt per page
 * tag, and helpers raise the change notices bound views depend on.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using NorraVio.Models;
using NorraVio.Repositories;
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Services;

namespace NorraVio.WinUI.ViewModels
{
    public sealed partial class ContextManagerViewModel : ViewModelBase
    {
        /// <summary>
        /// Loads worksheets for each active scope id in the order classroom, sequence, lesson, then
        /// keeps only those whose own narrowest scope matches the active one. For example, a
        /// worksheet with lesson L1 that comes back from the classroom query is dropped when the
        /// active lesson is L2. Results are ordered newest UpdatedAt first, with ties broken by
        /// title in the current culture, ignoring case.
        /// </summary>
        private IReadOnlyList<TeachingWorksheet> GetActiveContextWorksheets()
        {
            // When no scope id is set, an empty list is returned and no repository query runs.
            if (!HasAnyActiveTeachingContext())
            {
                return Array.Empty<TeachingWorksheet>();
            }

            // Ids are keyed case-insensitively, so "A1" and "a1" collapse into one entry, and the
            // copy from the earliest query is the one kept.
            var worksheets = new Dictionary<string, TeachingWorksheet>(StringComparer.OrdinalIgnoreCase);
            AddWorksheets(worksheets, _activeTeachingContextService.ActiveClassroomId, _worksheetRepository.GetByClassroomId);
            AddWorksheets(worksheets, _activeTeachingContextService.ActiveSequenceId, _worksheetRepository.GetBySequenceId);
            AddWorksheets(worksheets, _activeTeachingContextService.ActiveLessonId, _worksheetRepository.GetByLessonId);

            return worksheets.Values
                .Where(IsWorksheetRelevantForActiveContext)
                .OrderByDescending(worksheet => worksheet.UpdatedAt)
                .ThenBy(worksheet => worksheet.Title, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// A blank scope id skips the loader entirely. TryAdd keeps the first worksheet seen for an
        /// id and ignores later duplicates.
        /// </summary>
        private static void AddWorksheets(
            Dictionary<string, TeachingWorksheet> worksheets,
            string scopeId,
            Func<string, IReadOnlyList<TeachingWorksheet>> load)
        {
            if (string.IsNullOrWhiteSpace(scopeId))
            {
                return;
            }

            foreach (var worksheet in load(scopeId))
            {
                worksheets.TryAdd(worksheet.Id, worksheet);
            }
        }

        /// <summary>
        /// Only the narrowest id set on the worksheet decides, and broader ids are not consulted.
        /// Example: a worksheet with LessonId "L1" and ClassroomId "C1", while the active lesson is
        /// "L2" and the active classroom is "C1", returns false. A worksheet with no ids at all
        /// returns false.
        /// </summary>
        private bool IsWorksheetRelevantForActiveContext(TeachingWorksheet worksheet)
        {
            if (!string.IsNullOrWhiteSpace(worksheet.LessonId))
            {
                return MatchesScope(worksheet.LessonId, _activeTeachingContextService.ActiveLessonId);
            }

            if (!string.IsNullOrWhiteSpace(worksheet.SequenceId))
            {
                return MatchesScope(worksheet.SequenceId, _activeTeachingContextService.ActiveSequenceId);
            }

            return !string.IsNullOrWhiteSpace(worksheet.ClassroomId)
                && MatchesScope(worksheet.ClassroomId, _activeTeachingContextService.ActiveClassroomId);
        }

        /// <summary>
        /// The summary is built once and reused. TokenEstimate assumes about four characters per
        /// token, with a floor of 50: a 1000-character summary gives 250, and a 120-character
        /// summary gives 50. Dates left at default are replaced with the current UTC time. The id
        /// gets a "worksheet-" prefix while ScopeId keeps the raw worksheet id.
        /// </summary>
        private static ContextItem CreateWorksheetContextItem(TeachingWorksheet worksheet)
        {
            var summary = BuildWorksheetSummary(worksheet);
            var now = DateTime.UtcNow;
            return new ContextItem
            {
                Id = $"worksheet-{worksheet.Id}",
                DisplayName = string.IsNullOrWhiteSpace(worksheet.Title) ? "Untitled worksheet" : worksheet.Title.Trim(),
                ScopeKind = ContextScopeKind.Worksheet,
                ScopeId = worksheet.Id,
                RubricKey = "Worksheets",
                SourceKind = ContextSourceKind.Worksheet,
                AvailabilityState = ContextAvailabilityState.Active,
                ProcessingState = ContextProcessingState.Extracted,
                UseMode = ContextUseMode.AutoRespect,
                ExtractedPreview = CreatePreview(summary, 500),
                Summary = CreatePreview(summary, 500),
                TokenEstimate = Math.Max(50, summary.Length / 4),
                DescriptionLine1 = string.IsNullOrWhiteSpace(worksheet.WorksheetType) ? "Worksheet" : worksheet.WorksheetType.Trim(),
                DescriptionLine2 = ResolveWorksheetScopeLabel(worksheet),
                ProcessingMessage = "Worksheet visible in Context Manager. It is not automatic context for ordinary material generation.",
                ProcessedAt = worksheet.UpdatedAt == default ? now : worksheet.UpdatedAt,
                CreatedAt = worksheet.CreatedAt == default ? now : worksheet.CreatedAt,
                UpdatedAt = worksheet.UpdatedAt == default ? now : worksheet.UpdatedAt
            };
        }

        /// <summary>
        /// Produces one line per field, joined by newlines. The type line is always present, so the
        /// result is never empty. The date appears only when it is set, and the length only when it
        /// is above zero.
        /// </summary>
        private static string BuildWorksheetSummary(TeachingWorksheet worksheet)
        {
            var parts = new List<string>
            {
                $"Worksheet type: {FirstNonEmpty(worksheet.WorksheetType, "Worksheet")}"
            };

            if (worksheet.WorksheetDate.HasValue)
            {
                parts.Add($"Date: {worksheet.WorksheetDate:yyyy-MM-dd}");
            }

            if (worksheet.LengthMinutes > 0)
            {
                parts.Add($"Length: {worksheet.LengthMinutes} minutes");
            }

            if (!string.IsNullOrWhiteSpace(worksheet.LearningObjectives))
            {
                parts.Add($"Learning objectives: {worksheet.LearningObjectives}");
            }

            if (!string.IsNullOrWhiteSpace(worksheet.EvaluationObjectives))
            {
                parts.Add($"Evaluation objectives: {worksheet.EvaluationObjectives}");
            }

            if (!string.IsNullOrWhiteSpace(worksheet.Notes))
            {
                parts.Add($"Notes: {worksheet.Notes}");
            }

            return string.Join(Environment.NewLine, parts);
        }

        /// <summary>
        /// Labels by the narrowest id the worksheet carries, without comparing it to the active
        /// context.
        /// </summary>
        private static string ResolveWorksheetScopeLabel(TeachingWorksheet worksheet)
        {
            if (!string.IsNullOrWhiteSpace(worksheet.LessonId))
            {
                return "Lesson worksheet";
            }

            if (!string.IsNullOrWhiteSpace(worksheet.SequenceId))
            {
                return "Sequence worksheet";
            }

            if (!string.IsNullOrWhiteSpace(worksheet.ClassroomId))
            {
                return "Classroom worksheet";
            }

            return "Worksheet";
        }

        /// <summary>
        /// Merges materials from one scope query into the shared dictionary. A blank scope id skips
        /// the load, and the first material seen for an id wins.
        /// </summary>
        private static void AddMaterials(
            Dictionary<string, Material> materials,
            string scopeId,
            Func<string, IReadOnlyList<Material>> load)
        {
            if (string.IsNullOrWhiteSpace(scopeId))
            {
                return;
            }

            foreach (var material in load(scopeId))
            {
                materials.TryAdd(material.Id, material);
            }
        }

        /// <summary>
        /// Uses the same precedence as worksheets: lesson, then sequence, then classroom. Only the
        /// narrowest id present is compared, and a material with no ids is not relevant.
        /// </summary>
        private bool IsMaterialRelevantForActiveContext(Material material)
        {
            if (!string.IsNullOrWhiteSpace(material.LessonId))
            {
                return MatchesScope(material.LessonId, _activeTeachingContextService.ActiveLessonId);
            }

            if (!string.IsNullOrWhiteSpace(material.SequenceId))
            {
                return MatchesScope(material.SequenceId, _activeTeachingContextService.ActiveSequenceId);
            }

            return !string.IsNullOrWhiteSpace(material.ClassroomId)
                && MatchesScope(material.ClassroomId, _activeTeachingContextService.ActiveClassroomId);
        }

        /// <summary>
        /// Unlike the worksheet label, each id is compared with the active context, lesson first. A
        /// material whose lesson differs from the active one but whose sequence matches is labelled
        /// "Sequence material". "Material" is returned when nothing matches.
        /// </summary>
        private string ResolveMaterialScopeLabel(Material material)
        {
            if (MatchesScope(material.LessonId, _activeTeachingContextService.ActiveLessonId))
            {
                return "Lesson material";
            }

            if (MatchesScope(material.SequenceId, _activeTeachingContextService.ActiveSequenceId))
            {
                return "Sequence material";
            }

            if (MatchesScope(material.ClassroomId, _activeTeachingContextService.ActiveClassroomId))
            {
                return "Classroom material";
            }

            return "Material";
        }

        /// <summary>
        /// Rewrites ScopeId from the active context according to ScopeKind. Items whose source is a
        /// teacher material or a worksheet keep their own id, because that id names the record.
        /// Workspace items always get null. A Worksheet-scoped item from another source prefers
        /// ActiveWorksheetId; because FirstNonEmpty trims, it yields an empty string rather than
        /// null when nothing is set.
        /// </summary>
        private void ApplyActiveScopeId(ContextItem item)
        {
            item.ScopeId = item.ScopeKind switch
            {
                ContextScopeKind.Classroom => _activeTeachingContextService.ActiveClassroomId,
                ContextScopeKind.Sequence => _activeTeachingContextService.ActiveSequenceId,
                ContextScopeKind.Lesson => _activeTeachingContextService.ActiveLessonId,
                ContextScopeKind.Material => item.SourceKind == ContextSourceKind.TeacherMaterial
                    ? item.ScopeId
                    : GetMostSpecificActiveScopeId(),
                ContextScopeKind.Worksheet => item.SourceKind == ContextSourceKind.Worksheet
                    ? item.ScopeId
                    : FirstNonEmpty(_activeTeachingContextService.ActiveWorksheetId, GetMostSpecificActiveScopeId()),
                ContextScopeKind.Evaluation => GetMostSpecificActiveScopeId(),
                ContextScopeKind.Workspace => null,
                _ => item.ScopeId
            };
        }

        /// <summary>
        /// Checks the lesson id first, then the sequence id. The classroom id is returned as is, so
        /// the result can be null or blank when no scope is active.
        /// </summary>
        private string GetMostSpecificActiveScopeId()
        {
            if (!string.IsNullOrWhiteSpace(_activeTeachingContextService.ActiveLessonId))
            {
                return _activeTeachingContextService.ActiveLessonId;
            }

            if (!string.IsNullOrWhiteSpace(_activeTeachingContextService.ActiveSequenceId))
            {
                return _activeTeachingContextService.ActiveSequenceId;
            }

            return _activeTeachingContextService.ActiveClassroomId;
        }

        private bool HasAnyActiveTeachingContext()
        {
            return !string.IsNullOrWhiteSpace(_activeTeachingContextService.ActiveClassroomId)
                || !string.IsNullOrWhiteSpace(_activeTeachingContextService.ActiveSequenceId)
                || !string.IsNullOrWhiteSpace(_activeTeachingContextService.ActiveLessonId);
        }

        /// <summary>
        /// A blank value on either side never matches. The comparison is ordinal and
        /// case-sensitive, which is stricter than the case-insensitive dictionary keys used when
        /// merging.
        /// </summary>
        private static bool MatchesScope(string itemScopeId, string activeScopeId)
        {
            return !string.IsNullOrWhiteSpace(itemScopeId)
                && !string.IsNullOrWhiteSpace(activeScopeId)
                && string.Equals(itemScopeId, activeScopeId, StringComparison.Ordinal);
        }

        /// <summary>
        /// Does nothing when the item is not a teacher material, its material id is blank, or the
        /// repository returns no material.
        /// </summary>
        private void RefreshTeacherMaterialContextItemFromRepository(ContextItem item)
        {
            var materialId = ResolveTeacherMaterialId(item);
            if (string.IsNullOrWhiteSpace(materialId))
            {
                return;
            }

            var material = _materialRepository.GetById(materialId);
            if (material is not null)
            {
                RefreshTeacherMaterialContextItem(item, material);
            }
        }

        /// <summary>
        /// ScopeId is replaced only for Material-scoped items, so lesson-scoped or sequence-scoped
        /// items keep their scope. DescriptionLine1 falls back to the enum name when
        /// StudioMaterialType is null. The preview is capped at 500 characters and the summary at
        /// 180. The token estimate uses the four-characters-per-token rule with a floor of 50.
        /// </summary>
        private static void RefreshTeacherMaterialContextItem(ContextItem item, Material material)
        {
            item.DisplayName = string.IsNullOrWhiteSpace(material.Title) ? "Untitled material" : material.Title.Trim();
            if (item.ScopeKind == ContextScopeKind.Material)
            {
                item.ScopeId = material.Id;
            }
            item.DescriptionLine1 = material.StudioMaterialType ?? material.MaterialType.ToString();
            item.DescriptionLine2 = material.SubjectText ?? material.SubjectId;
            item.ExtractedText = material.ContentText ?? string.Empty;
            item.ExtractedPreview = CreatePreview(material.ContentText ?? string.Empty, 500);
            item.Summary = CreatePreview(material.ContentText ?? string.Empty, 180);
            item.MetadataJson = material.MetadataJson;
            item.TokenEstimate = Math.Max(50, (material.ContentText ?? string.Empty).Length / 4);
            item.UpdatedAt = material.UpdatedAt;
        }

        /// <summary>
        /// A duplicate is another material whose id differs, ignoring case, whose trimmed title
        /// equals the given title in the current culture ignoring case, and whose type label and
        /// classroom, sequence and lesson ids all match, with null ids treated as empty. The first
        /// such material is returned, or null if there is none.
        /// </summary>
        private Material FindDuplicateMaterialTitle(string title, Material currentMaterial)
        {
            return _materialRepository.GetAll(false)
                .FirstOrDefault(material =>
                    !string.Equals(material.Id, currentMaterial.Id, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(material.Title?.Trim(), title, StringComparison.CurrentCultureIgnoreCase) &&
                    string.Equals(material.StudioMaterialType ?? material.MaterialType.ToString(), currentMaterial.StudioMaterialType ?? currentMaterial.MaterialType.ToString(), StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(material.ClassroomId ?? "", currentMaterial.ClassroomId ?? "", StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(material.SequenceId ?? "", currentMaterial.SequenceId ?? "", StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(material.LessonId ?? "", currentMaterial.LessonId ?? "", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// When no candidate is given, a new material built from the active scope ids with a
        /// "Context Reference" studio type is compared instead. Its empty Id means no existing
        /// material is excluded as itself.
        /// </summary>
        private string CreateUniqueMaterialTitle(string requestedTitle, Material? candidate = null)
        {
            var baseTitle = string.IsNullOrWhiteSpace(requestedTitle) ? "Untitled material" : requestedTitle.Trim();
            var currentMaterial = candidate ?? new Material
            {
                Id = string.Empty,
                ClassroomId = _activeTeachingContextService.ActiveClassroomId,
                SequenceId = _activeTeachingContextService.ActiveSequenceId,
                LessonId = _activeTeachingContextService.ActiveLessonId,
                MaterialType = MaterialType.Text,
                StudioMaterialType = "Context Reference"
            };

            if (FindDuplicateMaterialTitle(baseTitle, currentMaterial) is null)
            {
                return baseTitle;
            }

            // Tries suffixes 2 through 999 in order, querying the repository on every attempt.
            // Example: with "Notes" and "Notes (2)" taken, the result is "Notes (3)".
            for (var suffix = 2; suffix < 1000; suffix++)
            {
                var title = $"{baseTitle} ({suffix})";
                if (FindDuplicateMaterialTitle(title, currentMaterial) is null)
                {
                    return title;
                }
            }

            // If all 998 numbered titles are taken, a UTC timestamp suffix is used and is not
            // checked for uniqueness.
            return $"{baseTitle} ({DateTime.UtcNow:yyyyMMddHHmmss})";
        }

        /// <summary>
        /// Returns the id of the first part whose kind is "Solution", ignoring case, and whose
        /// content is non-blank, or null when there is none.
        /// </summary>
        private string? ResolveMaterialSolutionReferenceId(string materialId)
        {
            var solutionPart = _materialPartRepository.GetByMaterialId(materialId)
                .FirstOrDefault(part =>
                    string.Equals(part.PartKind, "Solution", StringComparison.OrdinalIgnoreCase) &&
                    !string.IsNullOrWhiteSpace(part.Content));

            return solutionPart?.Id;
        }

        private static bool IsWorksheetAddCandidate(ContextItem item)
        {
            // A null item or a metadata-only item can never be added to a worksheet.
            if (item is null || item.IsMetadataOnly)
            {
                return false;
            }

            // Teacher materials and notes qualify even with no extracted text. Other sources need
            // some text. A transcript counts only when the item does not require teacher review.
            return item.SourceKind is ContextSourceKind.TeacherMaterial
                or ContextSourceKind.Note
                || !string.IsNullOrWhiteSpace(FirstNonEmpty(
                    item.ExtractedText,
                    !item.RequiresTeacherReview ? item.TranscriptText : null,
                    item.ExtractedPreview,
                    item.Summary));
        }

        /// <summary>
        /// Returns the first value that is not null or whitespace, trimmed. Returns an empty string
        /// when there is none, and never returns null. Null entries are skipped safely.
        /// </summary>
        private static string FirstNonEmpty(params string[] values)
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
        /// Returns null for a blank path, a missing file, or the listed I/O, permission and
        /// path-format exceptions. Any other exception propagates to the caller.
        /// </summary>
        private static long? TryGetFileSize(string path)
        {
            try
            {
                return string.IsNullOrWhiteSpace(path) || !File.Exists(path)
                    ? null
                    : new FileInfo(path).Length;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
            {
                return null;
            }
        }

        /// <summary>
        /// Returns null, not an empty string, for null or blank content. Longer text is cut to
        /// exactly maxLength characters and then "..." is added: 600 characters with a limit of 500
        /// gives 503 characters.
        /// </summary>
        private static string CreatePreview(string content, int maxLength)
        {
            var trimmed = content?.Trim() ?? string.Empty;
            if (trimmed.Length == 0)
            {
                return null;
            }

            return trimmed.Length <= maxLength
                ? trimmed
                : $"{trimmed[..maxLength]}...";
        }

        /// <summary>
        /// Joins the three active ids with "|", writing nulls as empty. Classroom "C1", no sequence
        /// and lesson "L1" give "C1||L1", so the position of each id stays fixed.
        /// </summary>
        private string BuildActiveTeachingContextKey()
        {
            return string.Join(
                "|",
                _activeTeachingContextService.ActiveClassroomId ?? string.Empty,
                _activeTeachingContextService.ActiveSequenceId ?? string.Empty,
                _activeTeachingContextService.ActiveLessonId ?? string.Empty);
        }

        /// <summary>
        /// Returns null for a null item or any source other than TeacherMaterial, because the
        /// null-conditional comparison is then unequal.
        /// </summary>
        private static string ResolveTeacherMaterialId(ContextItem item)
        {
            return item?.SourceKind != ContextSourceKind.TeacherMaterial
                ? null
                : ResolveMaterialId(item);
        }

        /// <summary>
        /// Overwrites any earlier entry for the same key, so the latest action wins. Items without
        /// a stable key are not recorded.
        /// </summary>
        private void StoreContextItemState(ContextItem item, string action)
        {
            var stableKey = ResolveContextStateStableKey(item);
            if (string.IsNullOrWhiteSpace(stableKey))
            {
                return;
            }

            _sessionItemStates[stableKey] = new ContextSessionItemState(
                stableKey,
                item.AvailabilityState,
                item.UseMode);
        }

        /// <summary>
        /// Restores saved availability and use mode onto reloaded items by stable key. Items
        /// without a saved entry keep the values they were reloaded with.
        /// </summary>
        private void ReapplySessionStatesAfterReload()
        {
            foreach (var item in _items)
            {
                var stableKey = ResolveContextStateStableKey(item);
                if (string.IsNullOrWhiteSpace(stableKey) ||
                    !_sessionItemStates.TryGetValue(stableKey, out var state))
                {
                    continue;
                }

                item.AvailabilityState = state.AvailabilityState;
                item.UseMode = state.UseMode;
            }
        }

        /// <summary>
        /// Checks the teacher material id first, then the item Id, then the file path, each with
        /// its own prefix so the three kinds cannot collide. A teacher material with id "m7" yields
        /// "material:m7" even when the item has its own Id, which keeps its state tied to the
        /// material record.
        /// </summary>
        private static string ResolveContextStateStableKey(ContextItem item)
        {
            var materialId = ResolveTeacherMaterialId(item);
            if (!string.IsNullOrWhiteSpace(materialId))
            {
                return $"material:{materialId.Trim()}";
            }

            if (!string.IsNullOrWhiteSpace(item.Id))
            {
                return $"item:{item.Id.Trim()}";
            }

            if (!string.IsNullOrWhiteSpace(item.FilePath))
            {
                return $"file:{item.FilePath.Trim()}";
            }

            return string.Empty;
        }

        /// <summary>
        /// The workspace target is always first and always the default, followed by any targets for
        /// the active page.
        /// </summary>
        private void RebuildAddTargets()
        {
            AddTargets.Clear();
            AddTargets.Add(new ContextAddTarget
            {
                Key = "workspace",
                DisplayName = "Workspace",
                ScopeKind = ContextScopeKind.Workspace,
                RubricKey = "workspace",
                Description = "Add a file or note for the current task.",
                IsDefault = true
            });

            foreach (var target in BuildPageTargets(ActivePageTag))
            {
                AddTargets.Add(target);
            }
        }

        /// <summary>
        /// A tag with no matching case gets no extra targets, leaving only the workspace entry. The
        /// same key can appear on several pages with different rubric keys. For example,
        /// "sequence-sources" has rubric "Sources" on the sequence page but "Sequence" on the
        /// lesson, material and worksheet pages.
        /// </summary>
        private static IReadOnlyList<ContextAddTarget> BuildPageTargets(string pageTag)
        {
            return NormalizeTag(pageTag) switch
            {
                "classroom" =>
                [
                    CreateTarget("classroom-curricula", "Classroom > Curricula", ContextScopeKind.Classroom, "Curricula"),
                    CreateTarget("classroom-school-curricula", "Classroom > School Curriculum", ContextScopeKind.Classroom, "School Curricula"),
                    CreateTarget("classroom-general-notes", "Classroom > General Notes", ContextScopeKind.Classroom, "General Notes"),
                    CreateTarget("classroom-sequences", "Classroom > Sequences", ContextScopeKind.Classroom, "Sequences")
                ],
                "sequence" =>
                [
                    CreateTarget("sequence-learning-objectives", "Sequence > Learning Objectives", ContextScopeKind.Sequence, "Learning Objectives"),
                    CreateTarget("sequence-sources", "Sequence > Sources", ContextScopeKind.Sequence, "Sources"),
                    CreateTarget("sequence-lessons", "Sequence > Lessons", ContextScopeKind.Sequence, "Lessons"),
                    CreateTarget("sequence-materials", "Sequence > Materials", ContextScopeKind.Sequence, "Materials")
                ],
                "lesson" =>
                [
                    CreateTarget("lesson-objectives", "Lesson > Learning Objectives", ContextScopeKind.Lesson, "Learning Objectives"),
                    CreateTarget("lesson-sources", "Lesson > Sources", ContextScopeKind.Lesson, "Sources"),
                    CreateTarget("lesson-materials", "Lesson > Materials", ContextScopeKind.Lesson, "Materials"),
                    CreateTarget("lesson-models", "Lesson > Models", ContextScopeKind.Lesson, "Models"),
                    CreateTarget("lesson-neighbors", "Lesson > Neighbor Lessons", ContextScopeKind.Lesson, "Neighbor Lessons"),
                    CreateTarget("sequence-sources", "Sequence > Sources", ContextScopeKind.Sequence, "Sequence"),
                    CreateTarget("classroom-general-notes", "Classroom > General Notes", ContextScopeKind.Classroom, "Classroom")
                ],
                "material" =>
                [
                    CreateTarget("material-sources", "Material > Sources", ContextScopeKind.Material, "Sources"),
                    CreateTarget("material-models", "Material > Models", ContextScopeKind.Material, "Models"),
                    CreateTarget("lesson-documents", "Lesson > Documents", ContextScopeKind.Lesson, "Lesson"),
                    CreateTarget("sequence-sources", "Sequence > Sources", ContextScopeKind.Sequence, "Sequence"),
                    CreateTarget("classroom-general-notes", "Classroom > General Notes", ContextScopeKind.Classroom, "Classroom")
                ],
                "worksheet" =>
                [
                    CreateTarget("worksheet-objectives", "Worksheet > Objectives", ContextScopeKind.Worksheet, "Objectives"),
                    CreateTarget("worksheet-materials", "Worksheet > Materials", ContextScopeKind.Worksheet, "Materials"),
                    CreateTarget("worksheet-solutions", "Worksheet > Solutions", ContextScopeKind.Worksheet, "Solutions"),
                    CreateTarget("lesson-documents", "Lesson > Documents", ContextScopeKind.Lesson, "Lesson"),
                    CreateTarget("sequence-sources", "Sequence > Sources", ContextScopeKind.Sequence, "Sequence")
                ],
                "evaluation" =>
                [
                    CreateTarget("evaluation-assignment", "Evaluation > Assignment", ContextScopeKind.Evaluation, "Assignment"),
                    CreateTarget("evaluation-solution", "Evaluation > Solution", ContextScopeKind.Evaluation, "Solution"),
                    CreateTarget("evaluation-standards", "Evaluation > Evaluation Standards", ContextScopeKind.Evaluation, "Evaluation Standards"),
                    CreateTarget("evaluation-student-work", "Evaluation > Student Work", ContextScopeKind.Evaluation, "Student Work"),
                    CreateTarget("evaluation-teaching-material", "Evaluation > Teaching Material", ContextScopeKind.Evaluation, "Teaching Material")
                ],
                _ => Array.Empty<ContextAddTarget>()
            };
        }

        /// <summary>
        /// Every page target shares the same generic description and is not marked as the default.
        /// </summary>
        private static ContextAddTarget CreateTarget(
            string key,
            string displayName,
            ContextScopeKind scopeKind,
            string rubricKey)
        {
            return new ContextAddTarget
            {
                Key = key,
                DisplayName = displayName,
                ScopeKind = scopeKind,
                RubricKey = rubricKey,
                Description = "Add a file or note here."
            };
        }

        /// <summary>
        /// Looks up the rubric among those defined for the active page by exact key equality. When
        /// no rubric matches, the key itself is returned as the title.
        /// </summary>
        private string GetRubricTitle(string rubricKey)
        {
            return _rubricDefinitionService.GetRubrics(ActivePageTag).FirstOrDefault(r => r.Key == rubricKey)?.Title ?? rubricKey;
        }

        /// <summary>
        /// Returning early when undo is already off avoids raising a change notice when nothing
        /// changed.
        /// </summary>
        private void DisableUndoClear()
        {
            if (!_canUndoClear && _lastClearedItems is null)
            {
                return;
            }

            _lastClearedItems = null;
            _canUndoClear = false;
            RaisePropertyChanged(nameof(CanUndoClear));
        }

        /// <summary>
        /// Notifies every count, summary and clear or undo flag derived from the item list, then
        /// the selection properties, so bound views refresh together after the items or their
        /// states change.
        /// </summary>
        private void RaiseContextPropertiesChanged()
        {
            RaisePropertyChanged(nameof(DocumentCount));
            RaisePropertyChanged(nameof(TotalContextItemCount));
            RaisePropertyChanged(nameof(ActiveContextItemCount));
            RaisePropertyChanged(nameof(ReadyContextItemCount));
            RaisePropertyChanged(nameof(HasReadyContextDocuments));
            RaisePropertyChanged(nameof(NoReadyContextDocumentsVisibility));
            RaisePropertyChanged(nameof(ContextSummaryText));
            RaisePropertyChanged(nameof(ContextSummaryTooltip));
            RaisePropertyChanged(nameof(CanClearContext));
            RaisePropertyChanged(nameof(CanUndoClear));
            RaiseSelectionPropertiesChanged();
        }
    }
}
