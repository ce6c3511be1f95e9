/*
 * Builds plain-text prompts that describe the current worksheet for AI lesson planning.
 * BuildWorksheetToLessonPlanningPackage walks the sections in sort order. For each one it resolves
 * the material and its parts, classifies the material and writes a labeled block. It can then
 * append a few unreferenced materials. Activity labels come from
 * BuildWorksheetActivityReferenceCandidates, which numbers only sections that pass
 * IsStudentVisibleWorksheetActivitySection, so the prompt text and the returned candidate list use
 * the same numbering. The remaining builders give shorter one-line summaries of all sections or of
 * the selected section.
 */
using System.Text;
using Microsoft.Win32;
using NorraVio.Models;
using NorraVio.WinUI.Services.Ai;
using NorraVio.WinUI.Services.Materials;
using DomainStudentActivity = NorraVio.Models.Activity;
using Microsoft.UI.Xaml.Input;
using System.Diagnostics;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace NorraVio.WinUI.ViewModels;

public sealed partial class WorksheetStudioViewModel : ViewModelBase
{
    private WorksheetToLessonPlanningPackage BuildWorksheetToLessonPlanningPackage()
    {
        // Sections with a blank MaterialId, or whose lookup yields null, are dropped. Duplicates
        // are removed by Id ignoring case, keeping the first one in list order rather than
        // SortOrder order.
        var sectionMaterials = WorksheetSections
            .Select(section => string.IsNullOrWhiteSpace(section.MaterialId) ? null : ResolveMaterial(section.MaterialId))
            .Where(material => material is not null)
            .Cast<Material>()
            .GroupBy(material => material.Id, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .ToList();

        var referencedIds = sectionMaterials.Select(material => material.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Extra context is added only when UseAllAvailableMaterials is set. It skips anything a
        // section already references and keeps at most the first six in AvailableMaterials order.
        var additionalMaterials = UseAllAvailableMaterials
            ? AvailableMaterials.Where(material => !referencedIds.Contains(material.Id)).Take(6).ToList()
            : [];

        var sb = new StringBuilder();
        sb.AppendLine($"Worksheet: {EmptyToDefault(Title, "Untitled worksheet")}");
        AppendLineIfPresent(sb, "Type", WorksheetType);
        AppendLineIfPresent(sb, "Learning objectives", LearningObjectives);
        AppendLineIfPresent(sb, "Evaluation objectives", EvaluationObjectives);
        AppendLineIfPresent(sb, "Teacher notes", Notes);
        sb.AppendLine();
        sb.AppendLine("Worksheet sections:");

        var sectionKindCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var activityCandidates = BuildWorksheetActivityReferenceCandidates();
        // Candidates with a blank section id are left out. ToDictionary needs the remaining
        // section ids to be distinct, because it throws on a repeated key.
        var candidateBySectionId = activityCandidates
            .Where(candidate => !string.IsNullOrWhiteSpace(candidate.WorksheetSectionId))
            .ToDictionary(candidate => candidate.WorksheetSectionId, candidate => candidate, StringComparer.OrdinalIgnoreCase);

        foreach (var section in WorksheetSections.OrderBy(section => section.SortOrder))
        {
            // Sections that were filtered out as candidates, such as Solution, Teacher Notes or
            // empty ones, leave activityCandidate null and fall back to a "Section n" label.
            candidateBySectionId.TryGetValue(section.Id, out var activityCandidate);
            var material = string.IsNullOrWhiteSpace(section.MaterialId)
                ? null
                : ResolveMaterial(section.MaterialId);
            var parts = material is null
                ? Array.Empty<NorraVio.Models.MaterialPart>()
                : ResolveMaterialParts(material);

            var studentExcerpt = ResolveSectionStudentExcerpt(section, material, parts);
            var focusExcerpt = FindPartContent(parts, "Vocabulary");
            // A solution counts as available if the section has a reference id or reference text,
            // or if its material has a solution reference id. An empty id is passed when there is
            // no material.
            var hasSolution = !string.IsNullOrWhiteSpace(section.SolutionReferenceId)
                || !string.IsNullOrWhiteSpace(section.SolutionReference)
                || !string.IsNullOrWhiteSpace(ResolveMaterialSolutionReferenceId(material?.Id ?? ""));

            var classification = material is null
                ? null
                : _worksheetMaterialClassificationService.Classify(material, parts, studentExcerpt, "", focusExcerpt);

            // Without a material classification, the kind falls back to the section type, then to
            // "CustomSection". Counting ignores case, so "Reading" and "reading" share one entry
            // under the first spelling seen.
            var detectedKind = classification?.DetectedMaterialKind
                ?? FirstNonEmpty(section.SectionType, "CustomSection");
            sectionKindCounts[detectedKind] = sectionKindCounts.TryGetValue(detectedKind, out var kindCount)
                ? kindCount + 1
                : 1;

            var sectionTitle = FirstNonEmpty(section.Title, "Untitled section");
            // For example, a section with SortOrder 2 and no candidate prints "- Section 3:
            // Intro". The first candidate section prints "- Worksheet Activity #1: Intro" whatever
            // its SortOrder.
            sb.AppendLine(activityCandidate is null
                ? $"- Section {section.SortOrder + 1}: {sectionTitle}"
                : $"- {activityCandidate.DisplayLabel}: {sectionTitle}");
            AppendLineIfPresent(sb, "  Section type", section.SectionType);
            AppendLineIfPresent(sb, "  Instructions", TruncateForPrompt(section.Instructions, 360));
            if (section.Points.HasValue) sb.AppendLine($"  Points: {section.Points.Value}");
            if (section.ItemLimit is > 0 || !string.IsNullOrWhiteSpace(section.ItemSelection))
                sb.AppendLine($"  Material item selection: {BuildItemsDisplay(section)}");

            if (material is not null)
            {
                sb.AppendLine($"  MaterialId: {material.Id}");
                sb.AppendLine($"  Material title: {FirstNonEmpty(material.Title, "Untitled material")}");
                sb.AppendLine($"  Detected material kind: {detectedKind}");
                AppendLineIfPresent(sb, "  Worksheet use", classification?.WorksheetUseKind);
                AppendLineIfPresent(sb, "  Recommended role", classification?.RecommendedSectionRole);
            }
            else
            {
                sb.AppendLine("  Material: local custom section");
            }

            sb.AppendLine($"  Solution available: {(hasSolution ? "yes" : "no")}");
            // Tells the model whether non-empty local Content takes precedence over the linked
            // material's text.
            sb.AppendLine($"  Local section content overrides material: {!string.IsNullOrWhiteSpace(section.Content)}");
            AppendLineIfPresent(sb, "  Student-facing excerpt", TruncateForPrompt(studentExcerpt, 520));
            AppendLineIfPresent(sb, "  Focus/vocabulary excerpt", TruncateForPrompt(focusExcerpt, WorksheetMaterialTightExcerptChars));
        }

        if (additionalMaterials.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine("Additional context materials available if relevant:");
            foreach (var material in additionalMaterials)
            {
                var parts = ResolveMaterialParts(material);
                // Prefers the StudentPage part as the excerpt and falls back to the material
                // preview when that part is empty.
                var excerpt = FirstNonEmpty(FindPartContent(parts, "StudentPage"), ResolveMaterialPreview(material));
                sb.AppendLine($"- {FirstNonEmpty(material.Title, "Untitled material")} (MaterialId: {material.Id})");
                sb.AppendLine($"  Type: {FirstNonEmpty(material.StudioMaterialType, material.MaterialType.ToString(), "Material")}");
                AppendLineIfPresent(sb, "  Excerpt", TruncateForPrompt(excerpt, 300));
            }
        }

        var prompt = sb.ToString();
        // Rough estimate of four characters per token, so a 2,000-character prompt gives 500. The
        // Max keeps the value at least 1.
        var estimatedTokenLoad = Math.Max(1, prompt.Length / 4);
        // Produces text such as "Reading:2, Vocabulary:1", with kinds sorted alphabetically
        // ignoring case.
        var breakdown = string.Join(", ", sectionKindCounts.OrderBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase).Select(pair => $"{pair.Key}:{pair.Value}"));
        return new WorksheetToLessonPlanningPackage(
            prompt,
            sectionMaterials,
            additionalMaterials,
            activityCandidates,
            additionalMaterials.Count > 0,
            estimatedTokenLoad,
            breakdown);
    }

    /// <summary>
    /// The index argument is the count before adding, so it is zero-based while the label is
    /// one-based. For example, the first visible section gets "Worksheet Activity #1" and index 0.
    /// </summary>
    private List<ActivityReferenceCandidate> BuildWorksheetActivityReferenceCandidates()
    {
        var candidates = new List<ActivityReferenceCandidate>();
        foreach (var section in WorksheetSections.OrderBy(section => section.SortOrder).Where(IsStudentVisibleWorksheetActivitySection))
        {
            var material = string.IsNullOrWhiteSpace(section.MaterialId) ? null : ResolveMaterial(section.MaterialId);
            var label = $"Worksheet Activity #{candidates.Count + 1}";
            candidates.Add(new ActivityReferenceCandidate(
                "WorksheetSection",
                label,
                FirstNonEmpty(section.Title),
                FirstNonEmpty(Title, "Untitled worksheet"),
                WorksheetId,
                section.Id,
                section.MaterialId,
                material?.Title ?? "",
                candidates.Count));
        }

        return candidates;
    }

    /// <summary>
    /// Solution and Teacher Notes sections are never activities, matched ignoring case. Other
    /// sections qualify only if at least one of the listed text fields is non-blank.
    /// </summary>
    private static bool IsStudentVisibleWorksheetActivitySection(NorraVio.Models.WorksheetSection section)
    {
        if (string.Equals(section.SectionType, "Solution", StringComparison.OrdinalIgnoreCase)
            || string.Equals(section.SectionType, "Teacher Notes", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return !string.IsNullOrWhiteSpace(section.Title)
            || !string.IsNullOrWhiteSpace(section.Instructions)
            || !string.IsNullOrWhiteSpace(section.Content)
            || !string.IsNullOrWhiteSpace(section.MaterialId)
            || !string.IsNullOrWhiteSpace(section.MaterialDisplayTitle)
            || !string.IsNullOrWhiteSpace(section.MaterialContentDisplay);
    }

    /// <summary>
    /// Returns an empty string for an empty list. Otherwise titles are joined with "; ", and an
    /// untitled material shows a placeholder.
    /// </summary>
    private string BuildAvailableMaterialTitles(IReadOnlyList<Material> materials)
        => materials.Count == 0
            ? ""
            : string.Join("; ", materials.Select(material => FirstNonEmpty(material.Title, "Untitled material")));

    private string BuildExistingWorksheetSectionsPrompt()
    {
        if (WorksheetSections.Count == 0)
        {
            return "No existing worksheet sections.";
        }

        // Unlike the package, this lists every section in list order, numbered from 1 by position
        // rather than SortOrder.
        return string.Join(Environment.NewLine, WorksheetSections.Select((section, index) =>
        {
            var materialText = string.IsNullOrWhiteSpace(section.MaterialId)
                ? ""
                : $" materialId={section.MaterialId}";
            // An explicit ItemSelection takes priority. Otherwise a positive ItemLimit of 5
            // becomes "items=1-5", and with neither the text is omitted.
            var itemsText = !string.IsNullOrWhiteSpace(section.ItemSelection)
                ? $" items={section.ItemSelection}"
                : section.ItemLimit is > 0
                    ? $" items=1-{section.ItemLimit.Value}"
                    : "";
            var summary = FirstNonEmpty(section.Instructions, section.Content);
            // Instructions are preferred over Content, and the summary is truncated to 140
            // characters.
            summary = string.IsNullOrWhiteSpace(summary) ? "" : $" summary={TruncateForPrompt(summary, 140)}";
            return $"{index + 1}. {FirstNonEmpty(section.SectionType, "Section")}: {FirstNonEmpty(section.Title, "Untitled")}{materialText}{itemsText}{summary}";
        }));
    }

    private string BuildSelectedWorksheetSectionPrompt()
    {
        if (SelectedWorksheetSection is null)
        {
            return "No worksheet section selected.";
        }

        // The index is zero-based, unlike the one-based numbering above, and IndexOf gives -1 if
        // the selected section is not in the list.
        var index = WorksheetSections.IndexOf(SelectedWorksheetSection);
        return $"Selected section index: {index}; type: {SelectedWorksheetSection.SectionType}; title: {SelectedWorksheetSection.Title}; materialId: {SelectedWorksheetSection.MaterialId}; instructions: {TruncateForPrompt(SelectedWorksheetSection.Instructions, 300)}; content: {TruncateForPrompt(SelectedWorksheetSection.Content, 300)}";
    }
}
