/*
 * Builds the sections of a generated worksheet, test or exam and keeps their display fields
 * current. It also explains, for debugging, why each material candidate was or was not put into
 * the AI prompt. BuildGeneratedSections picks a layout from the normalized WorksheetType. Each
 * layout places fixed text sections around one section per chosen material and numbers SortOrder
 * from a given start; AppendOptionalTeacherSections then adds solution and teacher-note sections
 * when the matching flags are on. Every section goes through CreateGeneratedSection, which assigns
 * an id, resolves points and ends by filling display properties from AvailableMaterials or the
 * material repository, and RefreshSection and RefreshWorksheetSectionDisplayProperties recompute
 * those later and write sections back into WorksheetSections.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Globalization;
using System.Linq;
using NorraVio.Models;
using NorraVio.Repositories;
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Models.Ai;
using NorraVio.WinUI.Services.Materials;

namespace NorraVio.WinUI.ViewModels;

public sealed partial class WorksheetStudioViewModel : ViewModelBase
{
    /// <summary>
    /// Decides prompt eligibility for one material from its Context Manager entry, checking in a
    /// fixed order: missing entry, then paused, then force-excluded, then force-included, else
    /// eligible. The order matters: a paused item that is also set to ForceInclude is still
    /// excluded. The reason strings end up in the debug output built below, and no branch changes
    /// the ContextItem itself.
    /// </summary>
    private static WorksheetMaterialCandidateDecision CreateWorksheetMaterialCandidateDecision(Material material, ContextItem? contextItem)
    {
        if (contextItem is null)
        {
            return new WorksheetMaterialCandidateDecision(material, contextItem, false, "Excluded from prompt: not visible in active Context Manager materials.");
        }

        if (contextItem?.AvailabilityState == ContextAvailabilityState.Paused)
        {
            return new WorksheetMaterialCandidateDecision(material, contextItem, false, "Excluded from prompt: paused by user.");
        }

        if (contextItem?.UseMode == ContextUseMode.ForceExclude)
        {
            return new WorksheetMaterialCandidateDecision(material, contextItem, false, "Excluded from prompt: explicitly ignored by user.");
        }

        if (contextItem?.UseMode == ContextUseMode.ForceInclude)
        {
            return new WorksheetMaterialCandidateDecision(material, contextItem, true, "Included in prompt: explicitly included by user; Context Manager state unchanged.");
        }

        return new WorksheetMaterialCandidateDecision(material, contextItem, true, "Eligible worksheet candidate; Context Manager state unchanged.");
    }

    /// <summary>
    /// Summarizes a candidate list for debugging. The excluded and paused counts look only at the
    /// ContextItem flags, so an item both paused and force-excluded is counted in both. The joined
    /// title list holds every candidate not included in the prompt, including those with no visible
    /// ContextItem.
    /// </summary>
    private static WorksheetPromptCandidateFilterDebug BuildWorksheetPromptCandidateFilterDebug(IReadOnlyList<WorksheetMaterialCandidateDecision> candidates)
    {
        var excluded = candidates.Count(candidate => candidate.ContextItem?.UseMode == ContextUseMode.ForceExclude);
        var paused = candidates.Count(candidate => candidate.ContextItem?.AvailabilityState == ContextAvailabilityState.Paused);
        var excludedTitles = candidates
            .Where(candidate => !candidate.IncludedInPrompt)
            .Select(candidate => FirstNonEmpty(candidate.Material.Title, "Untitled material"));

        return new WorksheetPromptCandidateFilterDebug(
            candidates.Count,
            candidates.Count(candidate => candidate.IncludedInPrompt),
            excluded,
            paused,
            string.Join("; ", excludedTitles));
    }

    /// <summary>
    /// Gives the key used to match a ContextItem to a material. A non-blank ScopeId wins after
    /// trimming. Otherwise an Id starting with "material-" in any case loses that prefix, so
    /// "Material-42" becomes "42", and any other Id is returned unchanged.
    /// </summary>
    private static string ResolveContextMaterialLookupKey(ContextItem item)
    {
        if (!string.IsNullOrWhiteSpace(item.ScopeId))
        {
            return item.ScopeId.Trim();
        }

        return item.Id.StartsWith("material-", StringComparison.OrdinalIgnoreCase)
            ? item.Id[("material-".Length)..]
            : item.Id;
    }

    /// <summary>
    /// Produces one pipe-separated line per candidate, joined by newlines, for the debug view.
    /// </summary>
    private static string FormatWorksheetMaterialCandidateDecisionDebugRows(
        IReadOnlyList<WorksheetMaterialCandidateDecision> candidates,
        IReadOnlyList<WorksheetMaterialContextDescriptor> includedDescriptors)
    {
        var includedIds = includedDescriptors.Select(descriptor => descriptor.MaterialId).ToHashSet(StringComparer.OrdinalIgnoreCase);
        return string.Join(Environment.NewLine, candidates.Select(candidate =>
        {
            // A candidate counts as included only if its decision said so and its material id also
            // appears among the descriptors actually placed in the prompt, compared
            // case-insensitively; an eligible material that was dropped later shows
            // promptIncluded=False.
            var includedInPrompt = candidate.IncludedInPrompt && includedIds.Contains(candidate.Material.Id);
            // The last field is the constant stateChanged=false, in line with the decisions above
            // never modifying the ContextItem.
            return string.Join("|", [
                EscapeDebugField(candidate.Material.Id),
                EscapeDebugField(FirstNonEmpty(candidate.Material.Title, "Untitled material")),
                $"uiStateBefore={EscapeDebugField(FormatContextCandidateUiState(candidate.ContextItem))}",
                $"promptIncluded={includedInPrompt}",
                $"reason={EscapeDebugField(candidate.Reason)}",
                "stateChanged=false"
            ]);
        }));
    }

    /// <summary>
    /// Describes a candidate's Context Manager state in one string; a null item yields a fixed
    /// marker instead of field values.
    /// </summary>
    private static string FormatContextCandidateUiState(ContextItem? contextItem)
        => contextItem is null
            ? "PromptOnlyCandidate; ContextItem=not visible"
            : $"Availability={contextItem.AvailabilityState}; UseMode={contextItem.UseMode}; Processing={contextItem.ProcessingState}; Scope={contextItem.ScopeKind}; Rubric={contextItem.RubricKey}";

    /// <summary>
    /// Dispatches on the normalized worksheet type; anything other than Test or Exam, including
    /// null or unknown text, takes the worksheet layout. "Exam source" also falls into the default
    /// branch because it has no case here.
    /// </summary>
    private List<WorksheetSection> BuildGeneratedSections(IReadOnlyList<Material> materials, int startIndex)
        => NormalizeWorksheetType(WorksheetType) switch
        {
            "Test" => BuildTestSections(materials, startIndex),
            "Exam" => BuildExamSections(materials, startIndex),
            _ => BuildWorksheetSections(materials, startIndex)
        };

    /// <summary>
    /// Worksheet layout: intro, warm-up, one practice section per material (or one generic task
    /// when none), reflection, then optional teacher sections. With startIndex 3 and two materials,
    /// SortOrder runs 3 intro, 4 warm-up, 5 and 6 practice and 7 reflection, then 8 and 9 for
    /// solution and notes when both flags are on.
    /// </summary>
    private List<WorksheetSection> BuildWorksheetSections(IReadOnlyList<Material> materials, int startIndex)
    {
        var sections = new List<WorksheetSection>
        {
            CreateGeneratedSection(startIndex, "Text", "Header / Introduction", "Introduce the worksheet and orient learners.", BuildIntroContent())
        };

        // order continues right after the sections already in the list and is post-incremented on
        // each add, so sort orders stay consecutive without gaps.
        var order = startIndex + sections.Count;
        sections.Add(CreateGeneratedSection(order++, "Exercise", "Warm-up", "Activate prior knowledge before working with the source material.", BuildWarmupContent()));

        if (materials.Count == 0)
        {
            sections.Add(CreateGeneratedSection(order++, "Exercise", "Practice task", BuildMaterialTaskInstructions("Worksheet"), BuildGenericTaskContent()));
        }
        else
        {
            foreach (var material in materials)
            {
                sections.Add(CreateMaterialSection(material, order++, "Worksheet"));
            }
        }

        sections.Add(CreateGeneratedSection(order++, "Writing Task", "Reflection / closing task", "Summarize the learning and transfer it to a short written response.", BuildReflectionContent()));
        // order already points at the next free slot here because the reflection add
        // post-incremented it.
        AppendOptionalTeacherSections(sections, materials, order);
        return sections;
    }

    /// <summary>
    /// The test layout uses at most the first two materials, so with five selected, three get no
    /// task section. An empty list gives one generic task worth 5 points.
    /// </summary>
    private List<WorksheetSection> BuildTestSections(IReadOnlyList<Material> materials, int startIndex)
    {
        var sections = new List<WorksheetSection>
        {
            CreateGeneratedSection(startIndex, "Text", "Instructions", "Read the tasks carefully and answer in complete sentences where required.", BuildAssessmentInstructionContent("test"))
        };

        var order = startIndex + sections.Count;
        if (materials.Count == 0)
        {
            sections.Add(CreateGeneratedSection(order++, "Exercise", "Task 1", BuildMaterialTaskInstructions("Test"), BuildGenericTaskContent(), points: 5));
        }
        else
        {
            foreach (var material in materials.Take(2))
            {
                sections.Add(CreateMaterialSection(material, order++, "Test"));
            }
        }

        // This scoring placeholder has type Teacher Notes, so BuildSolutionContent leaves it out
        // of its review list.
        sections.Add(CreateGeneratedSection(order++, "Teacher Notes", "Points / scoring placeholder", "Review and adapt the point distribution before using this test.", "Points are provisional. Adjust task weights and expectations before printing or assigning."));
        AppendOptionalTeacherSections(sections, materials, order);
        return sections;
    }

    /// <summary>
    /// Exam layout: the first material becomes a Reading Task source section and every later
    /// material an exam task. With no materials, a generic source section worth 10 points stands
    /// in. A writing transfer task and a criteria placeholder always close the main part.
    /// </summary>
    private List<WorksheetSection> BuildExamSections(IReadOnlyList<Material> materials, int startIndex)
    {
        var sections = new List<WorksheetSection>
        {
            CreateGeneratedSection(startIndex, "Text", "Exam instructions", "Read all tasks before starting. Manage your time and justify answers with evidence where useful.", BuildAssessmentInstructionContent("exam"))
        };

        var order = startIndex + sections.Count;
        if (materials.Count > 0)
        {
            sections.Add(CreateMaterialSection(materials[0], order++, "Exam source"));
        }
        else
        {
            sections.Add(CreateGeneratedSection(order++, "Reading Task", "Reading/source section", "Use the source text or teacher-provided material for the following tasks.", BuildGenericTaskContent(), points: 10));
        }

        // Skip(1) yields nothing for zero or one material, so the source material handled above is
        // never repeated here.
        foreach (var material in materials.Skip(1))
        {
            sections.Add(CreateMaterialSection(material, order++, "Exam"));
        }

        sections.Add(CreateGeneratedSection(order++, "Writing Task", "Transfer / writing task", "Apply the central ideas in a structured written response.", BuildTransferTaskContent(), points: 10));
        sections.Add(CreateGeneratedSection(order++, "Teacher Notes", "Scoring / evaluation criteria placeholder", "Review and adapt the criteria before using this exam.", BuildEvaluationCriteriaContent()));
        AppendOptionalTeacherSections(sections, materials, order);
        return sections;
    }

    /// <summary>
    /// Adds the solution section, then teacher notes, depending on IncludeSolutions and
    /// IncludeTeacherNotes. If only notes are included they take nextOrder itself, so no gap
    /// appears.
    /// </summary>
    private void AppendOptionalTeacherSections(List<WorksheetSection> sections, IReadOnlyList<Material> materials, int nextOrder)
    {
        if (IncludeSolutions)
        {
            // BuildSolutionContent receives the list before this section is added, so the solution
            // section does not list itself.
            sections.Add(CreateGeneratedSection(nextOrder++, "Solution", "Solution", "Teacher reference", BuildSolutionContent(materials, sections)));
        }

        if (IncludeTeacherNotes)
        {
            sections.Add(CreateGeneratedSection(nextOrder, "Teacher Notes", "Teacher notes", "Didactic remarks for this worksheet.", BuildTeacherNotesContent()));
        }
    }

    /// <summary>
    /// Turns one material into a section whose title prefix, type, instructions and points depend
    /// on generationKind. Any kind other than Worksheet (case-insensitive) is treated as an
    /// assessment item and gets 5 points for Test or 10 otherwise, passed as the fallback points to
    /// CreateGeneratedSection.
    /// </summary>
    private WorksheetSection CreateMaterialSection(Material material, int sortOrder, string generationKind)
    {
        var assessmentItem = !string.Equals(generationKind, "Worksheet", StringComparison.OrdinalIgnoreCase);
        var displayTitle = FirstNonEmpty(material.Title, "Untitled material");
        // The title switch matches exact text; any unmatched kind, including Worksheet, gets the
        // Practice prefix.
        var title = generationKind switch
        {
            "Exam source" => "Source: " + displayTitle,
            "Test" => "Task: " + displayTitle,
            "Exam" => "Exam task: " + displayTitle,
            _ => "Practice: " + displayTitle
        };

        // The solution reference is set only when IncludeSolutions is on, using the material's own
        // solution or a pointer text naming the material.
        return CreateGeneratedSection(
            sortOrder,
            ResolveSectionType(material, generationKind),
            title,
            BuildMaterialTaskInstructions(generationKind),
            BuildMaterialContent(material, generationKind),
            materialId: material.Id,
            points: assessmentItem ? ResolveAssessmentPoints(generationKind) : null,
            solutionReference: IncludeSolutions ? FirstNonEmpty(ResolveMaterialSolution(material), "See solution notes for " + displayTitle + ".") : null);
    }

    /// <summary>
    /// Creates a section with a fresh GUID in "N" format (32 hex digits, no dashes) and identical
    /// created and updated UTC times. Points come from a three-step fallback: the
    /// WorksheetPointCalculator result from type, content and item settings; if that is null, the
    /// caller's points; if also null, ResolveDefaultPoints. The per-answer value given to the
    /// calculator is PointsPerAnswerOverride when set, otherwise read from the referenced
    /// material's metadata in the repository, or null without a material id.
    /// </summary>
    private WorksheetSection CreateGeneratedSection(int sortOrder, string sectionType, string title, string instructions, string content, string? materialId = null, int? points = null, string? solutionReference = null, int? itemLimit = null, string? itemSelection = null)
    {
        var timestamp = DateTime.UtcNow;
        var section = new WorksheetSection
        {
            Id = Guid.NewGuid().ToString("N"),
            WorksheetId = WorksheetId,
            SortOrder = sortOrder,
            SectionType = sectionType,
            Title = title,
            Instructions = instructions,
            Content = content,
            MaterialId = materialId,
            Points = WorksheetPointCalculator.Calculate(
                sectionType,
                content,
                itemLimit,
                itemSelection,
                PointsPerAnswerOverride ?? (!string.IsNullOrWhiteSpace(materialId) ? MaterialPointsPerAnswerMetadata.Read(_materialRepository.GetById(materialId)?.MetadataJson) : null))
                ?? points ?? ResolveDefaultPoints(itemLimit, itemSelection),
            ItemLimit = itemLimit,
            ItemSelection = itemSelection,
            SolutionReferenceId = materialId is null ? null : ResolveMaterialSolutionReferenceId(materialId),
            SolutionReference = solutionReference,
            CreatedAt = timestamp,
            UpdatedAt = timestamp
        };

        // Display fields are filled before the section is returned, so callers receive an object
        // whose display properties are already set.
        RefreshSectionDisplayProperties(section);
        return section;
    }

    /// <summary>
    /// Builds the intro text line by line. Optional lines are blank when their source is blank, and
    /// the filter then removes them, so no empty lines appear. Objectives and instructions are
    /// trimmed.
    /// </summary>
    private string BuildIntroContent()
    {
        var lines = new[]
        {
            FirstNonEmpty(Title, "Untitled worksheet"),
            "Type: " + NormalizeWorksheetType(WorksheetType),
            "Context: " + BuildGenerationContextText(),
            string.IsNullOrWhiteSpace(LearningObjectives) ? "" : "Learning objectives: " + LearningObjectives.Trim(),
            string.IsNullOrWhiteSpace(EvaluationObjectives) ? "" : "Evaluation objectives: " + EvaluationObjectives.Trim(),
            string.IsNullOrWhiteSpace(GenerationInstructions) ? "" : "Teacher instructions: " + GenerationInstructions.Trim()
        };
        return string.Join(Environment.NewLine, lines.Where(part => !string.IsNullOrWhiteSpace(part)));
    }

    private string BuildWarmupContent()
        => "Write down what you already know about the topic. Then formulate one question you want to answer while working through this worksheet.";

    private string BuildReflectionContent()
        => "Summarize the most important idea from the worksheet in three sentences. Add one example from the material or from class.";

    /// <summary>
    /// Evaluation objectives come before learning objectives here, the reverse of the generic and
    /// transfer tasks below. Extra teacher instructions are appended on a new line only when
    /// non-blank.
    /// </summary>
    private string BuildAssessmentInstructionContent(string assessmentKind)
    {
        var objective = FirstNonEmpty(EvaluationObjectives, LearningObjectives, "the stated objectives");
        var instructions = string.IsNullOrWhiteSpace(GenerationInstructions) ? "" : Environment.NewLine + "Additional teacher instructions: " + GenerationInstructions.Trim();
        return $"This {assessmentKind} checks {objective}. Point values are placeholders and should be reviewed before use.{instructions}";
    }

    /// <summary>
    /// The topic text prefers learning objectives over evaluation objectives; this content is used
    /// both for empty worksheet or test layouts and for the exam's placeholder source section.
    /// </summary>
    private string BuildGenericTaskContent()
    {
        var topic = FirstNonEmpty(LearningObjectives, EvaluationObjectives, "the selected topic");
        return "Create or adapt tasks for: " + topic + ". No material was selected, so this section is intentionally generic.";
    }

    private string BuildTransferTaskContent()
    {
        var topic = FirstNonEmpty(LearningObjectives, EvaluationObjectives, "the topic");
        return "Apply what you learned about " + topic + ". Write a structured response with an introduction, supporting ideas and a conclusion.";
    }

    private string BuildEvaluationCriteriaContent()
        => "Criteria placeholder: content accuracy, use of evidence, structure, subject-specific vocabulary and clarity of expression.";

    /// <summary>
    /// References the material by title and id. The wording uses the worksheet's own normalized
    /// type in lower case, not generationKind, so an exam's source and task sections both say
    /// "exam".
    /// </summary>
    private string BuildMaterialContent(Material material, string generationKind)
        => $"Based on material reference: {FirstNonEmpty(material.Title, "Untitled material")} ({material.Id}){Environment.NewLine}Draft task placeholder: Review the material and answer the questions prepared for this {NormalizeWorksheetType(WorksheetType).ToLowerInvariant()}.";

    /// <summary>
    /// Builds placeholder solution text listing each selected material and the titles of all
    /// sections except Solution and Teacher Notes ones. The type comparison here is exact, while
    /// IsSolutionSection and IsTeacherNotesSection ignore case.
    /// </summary>
    private string BuildSolutionContent(IReadOnlyList<Material> materials, IReadOnlyList<WorksheetSection> generatedSections)
    {
        var materialList = materials.Count == 0
            ? "- No source materials were selected."
            : string.Join(Environment.NewLine, materials.Select(material => "- " + FirstNonEmpty(material.Title, "Untitled material")));
        var sectionList = string.Join(Environment.NewLine, generatedSections
            .Where(section => section.SectionType is not "Solution" and not "Teacher Notes")
            .Select(section => "- " + section.Title));

        return $"Solutions will be generated here later. For now, this section references the included materials:{Environment.NewLine}{materialList}{Environment.NewLine}{Environment.NewLine}Sections to review:{Environment.NewLine}{sectionList}";
    }

    /// <summary>
    /// When no objective is set, the fallback text appears after the "Learning objective:" label as
    /// a reminder to add one.
    /// </summary>
    private string BuildTeacherNotesContent()
    {
        var objective = FirstNonEmpty(LearningObjectives, EvaluationObjectives, "Add a learning objective before final use.");
        return $"Learning objective: {objective}{Environment.NewLine}Possible stumbling blocks: add likely misconceptions or vocabulary barriers here.{Environment.NewLine}Differentiation note: add support, extension or scaffolding ideas here.";
    }

    /// <summary>
    /// Joins up to three parts with " | ". A missing classroom, sequence or lesson gives fixed
    /// text, and a present id whose display name is blank drops that part. With no classroom, a
    /// sequence set and no lesson, the result is "Standalone worksheet | &lt;sequence name&gt; | No
    /// lesson".
    /// </summary>
    private string BuildGenerationContextText()
        => string.Join(" | ", new[]
        {
            HasClassroom ? ClassroomName : "Standalone worksheet",
            string.IsNullOrWhiteSpace(SequenceId) ? "No sequence" : SequenceName,
            string.IsNullOrWhiteSpace(LessonId) ? "No lesson" : LessonName
        }.Where(part => !string.IsNullOrWhiteSpace(part)));

    /// <summary>
    /// Maps a generation kind to student instructions via NormalizeWorksheetType, so "Exam source"
    /// and "Exam" share text and any other kind, including Worksheet, gets the practice wording.
    /// </summary>
    private static string BuildMaterialTaskInstructions(string generationKind)
        => NormalizeWorksheetType(generationKind) switch
        {
            "Test" => "Answer the task using the selected material. The point value is provisional.",
            "Exam" or "Exam source" => "Work with the source material and support your answers with evidence where appropriate.",
            _ => "Use the selected material to complete the practice task."
        };

    /// <summary>
    /// Section type for a material: an Exam source is always a Reading Task. Otherwise a non-blank
    /// StudioMaterialType is used trimmed as given, and only then does the MaterialType enum decide
    /// between Reading Task for the listed text-like kinds and Exercise for the rest.
    /// </summary>
    private static string ResolveSectionType(Material material, string generationKind)
    {
        if (string.Equals(generationKind, "Exam source", StringComparison.OrdinalIgnoreCase))
        {
            return "Reading Task";
        }

        if (!string.IsNullOrWhiteSpace(material.StudioMaterialType))
        {
            return material.StudioMaterialType.Trim();
        }

        return material.MaterialType switch
        {
            MaterialType.ReadingText or MaterialType.ListeningText or MaterialType.Dialogue or MaterialType.Imported or MaterialType.Generated => "Reading Task",
            _ => "Exercise"
        };
    }

    /// <summary>
    /// Test items get 5 points and every other assessment kind 10; this is only the fallback used
    /// when the point calculator returns null.
    /// </summary>
    private static int ResolveAssessmentPoints(string generationKind)
        => string.Equals(generationKind, "Test", StringComparison.OrdinalIgnoreCase) ? 5 : 10;

    /// <summary>
    /// Default points when nothing else gave a value. A non-blank selection that passes
    /// IsValidSelectionSyntax yields the count of parsed numbers, such as 3 for a selection naming
    /// three items, or null if that count is 0. Without a valid selection, a positive itemLimit is
    /// used, so 4 gives 4 while 0, a negative value or null give null. A selection with invalid
    /// syntax falls through to itemLimit.
    /// </summary>
    private static int? ResolveDefaultPoints(int? itemLimit, string? itemSelection)
        => !string.IsNullOrWhiteSpace(itemSelection) && MaterialItemSelectionService.IsValidSelectionSyntax(itemSelection)
            ? Math.Max(0, MaterialItemSelectionService.ParseSelectionNumbers(itemSelection).Count) is var itemCount && itemCount > 0 ? itemCount : (int?)null
            : itemLimit is > 0 ? itemLimit : (int?)null;

    /// <summary>
    /// Case-insensitive checks used to classify worksheet types and section types.
    /// </summary>
    private static bool IsAssessmentType(string? worksheetType) => string.Equals(worksheetType, "Test", StringComparison.OrdinalIgnoreCase) || string.Equals(worksheetType, "Exam", StringComparison.OrdinalIgnoreCase);
    private static bool IsSolutionSection(WorksheetSection section) => string.Equals(section.SectionType, "Solution", StringComparison.OrdinalIgnoreCase);
    private static bool IsTeacherNotesSection(WorksheetSection section) => string.Equals(section.SectionType, "Teacher Notes", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns canonical casing for five known section types, so "multiple choice" becomes
    /// "Multiple Choice"; any other text is returned unchanged rather than mapped to a default.
    /// </summary>
    private static string NormalizeSectionType(string sectionType)
        => string.Equals(sectionType, "Multiple Choice", StringComparison.OrdinalIgnoreCase) ? "Multiple Choice"
           : string.Equals(sectionType, "Fill-in-the-Gap", StringComparison.OrdinalIgnoreCase) ? "Fill-in-the-Gap"
           : string.Equals(sectionType, "Matching", StringComparison.OrdinalIgnoreCase) ? "Matching"
           : string.Equals(sectionType, "Writing Task", StringComparison.OrdinalIgnoreCase) ? "Writing Task"
           : string.Equals(sectionType, "Reading Task", StringComparison.OrdinalIgnoreCase) ? "Reading Task"
           : sectionType;

    /// <summary>
    /// Test, Exam and Exam source are returned in canonical case.
    /// Everything else, including null, becomes Worksheet.
    /// </summary>
    private static string NormalizeWorksheetType(string? worksheetType)
        => string.Equals(worksheetType, "Test", StringComparison.OrdinalIgnoreCase) ? "Test"
           : string.Equals(worksheetType, "Exam", StringComparison.OrdinalIgnoreCase) ? "Exam"
           : string.Equals(worksheetType, "Exam source", StringComparison.OrdinalIgnoreCase) ? "Exam source"
           : "Worksheet";

    /// <summary>
    /// Recomputes one section's display fields and, if it is in WorksheetSections, assigns it back
    /// at its own index and selects it. Writing the same instance back lets a collection that
    /// reports item replacement notify bound views. A section not in the list is refreshed but not
    /// selected.
    /// </summary>
    private void RefreshSection(WorksheetSection section)
    {
        RefreshSectionDisplayProperties(section);
        var index = WorksheetSections.IndexOf(section);
        if (index >= 0)
        {
            WorksheetSections[index] = section;
            SelectedWorksheetSection = section;
        }
    }

    /// <summary>
    /// Applies the same write-back to every section, by index rather than foreach, because
    /// assigning elements during a foreach enumeration invalidates the enumerator of standard .NET
    /// collections.
    /// </summary>
    private void RefreshWorksheetSectionDisplayProperties()
    {
        for (var index = 0; index < WorksheetSections.Count; index++)
        {
            var section = WorksheetSections[index];
            RefreshSectionDisplayProperties(section);
            WorksheetSections[index] = section;
        }
    }

    /// <summary>
    /// Fills all derived display fields of a section. The material is looked up first in
    /// AvailableMaterials by case-insensitive id and then in the repository. A section whose
    /// material is missing from both shows an empty material title and relies on its own fields for
    /// the AI and solution markers. Indicator tooltips are set only when their indicator text is
    /// non-empty.
    /// </summary>
    private void RefreshSectionDisplayProperties(WorksheetSection section)
    {
        var material = !string.IsNullOrWhiteSpace(section.MaterialId)
            ? AvailableMaterials.FirstOrDefault(existing => string.Equals(existing.Id, section.MaterialId, StringComparison.OrdinalIgnoreCase)) ?? _materialRepository.GetById(section.MaterialId)
            : null;

        var materialDisplayTitle = material is null ? "" : FirstNonEmpty(material.Title, material.StudioMaterialType, material.MaterialType.ToString(), "Referenced material");
        section.MaterialDisplayTitle = materialDisplayTitle;
        section.ItemsDisplay = BuildItemsDisplay(section);
        // Points are formatted with the invariant culture, so the display does not vary by user
        // locale; null points show as empty.
        section.PointsDisplay = section.Points?.ToString(CultureInfo.InvariantCulture) ?? "";
        section.MaterialContentDisplay = BuildSectionMaterialContentDisplay(section, materialDisplayTitle);
        section.SolutionStatusDisplay = BuildSolutionStatusDisplay(section, material);
        section.AiIndicatorText = IsAiGeneratedSection(section, material) ? "AI" : "";
        section.AiIndicatorToolTip = string.IsNullOrWhiteSpace(section.AiIndicatorText) ? "" : "Created with NorraVio AI";
        section.SolutionIndicatorText = HasSolutionAvailable(section, material) ? "✓" : "";
        section.SolutionIndicatorToolTip = string.IsNullOrWhiteSpace(section.SolutionIndicatorText) ? "" : "Solution available";
    }

    /// <summary>
    /// A section counts as AI-made when it carries generated-section markers itself. Otherwise its
    /// material decides, through a source material id, a variation kind, or a marker word found in
    /// metadata, tags or studio type.
    /// </summary>
    private bool IsAiGeneratedSection(WorksheetSection section, Material? material)
    {
        if (section.IsGeneratedCustomSection || !string.IsNullOrWhiteSpace(section.GeneratedRequestedKind))
        {
            return true;
        }

        if (material is null)
        {
            return false;
        }

        return !string.IsNullOrWhiteSpace(material.SourceMaterialId)
            || !string.IsNullOrWhiteSpace(material.VariationKind)
            || ContainsAiSignal(material.MetadataJson)
            || ContainsAiSignal(material.TagsJson)
            || ContainsAiSignal(material.StudioMaterialType);
    }

    /// <summary>
    /// A solution counts as available from the section's reference id or reference text, or from a
    /// reference id resolved from the material.
    /// </summary>
    private bool HasSolutionAvailable(WorksheetSection section, Material? material)
        => !string.IsNullOrWhiteSpace(section.SolutionReferenceId) ||
           !string.IsNullOrWhiteSpace(section.SolutionReference) ||
           (material is not null && !string.IsNullOrWhiteSpace(ResolveMaterialSolutionReferenceId(material)));

    /// <summary>
    /// Runs a case-insensitive substring search for a fixed set of marker words over raw JSON or
    /// text. Because it is plain substring matching, any value that merely contains a word such as
    /// "generated" or "wizard", in a tag or a key, also counts.
    /// </summary>
    private static bool ContainsAiSignal(string? value)
        => !string.IsNullOrWhiteSpace(value) && (
            value.Contains("createdByAi", StringComparison.OrdinalIgnoreCase)
            || value.Contains("created_by_ai", StringComparison.OrdinalIgnoreCase)
            || value.Contains("solderen", StringComparison.OrdinalIgnoreCase)
            || value.Contains("eldenor", StringComparison.OrdinalIgnoreCase)
            || value.Contains("generated", StringComparison.OrdinalIgnoreCase)
            || value.Contains("wizard", StringComparison.OrdinalIgnoreCase)
            || value.Contains("NorraVio", StringComparison.OrdinalIgnoreCase));
}
