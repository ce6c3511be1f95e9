/*
 * Converts a structured AI worksheet result into worksheet sections and attaches diagnostic
 * warnings to it. BuildStructuredWorksheetSections filters the model's sections, resolves each
 * material reference to a MaterialId, strips student text copied from linked materials, computes
 * points and creates the sections. Every warning goes through AddStructuredWorksheetWarning into
 * output.Warnings, and BuildStructuredTeacherNotesContent reads that list when it runs, so
 * warnings added after the teacher notes are built do not reach the Teacher Notes section. The
 * solution and teacher-notes helpers append to an existing section of their kind or add one new
 * section, and report how many sections they added.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using NorraVio.Models;
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Models.Ai;
using NorraVio.WinUI.Models.Ai.Structured;
using NorraVio.WinUI.Services.Ai;
using NorraVio.WinUI.Services.Materials;

namespace NorraVio.WinUI.ViewModels;

public sealed partial class WorksheetStudioViewModel : ViewModelBase
{
    /// <summary>
    /// Sort orders run consecutively from startSortOrder, counted by sections actually created, so
    /// skipped empty sections leave no gaps: startSortOrder 5 with three usable sections gives 5, 6
    /// and 7.
    /// </summary>
    private IReadOnlyList<WorksheetSection> BuildStructuredWorksheetSections(
        AiStructuredWorksheetOutput output,
        int startSortOrder)
    {
        // This early return also skips the "no usable sections" and "no MaterialId" warnings
        // further down.
        if (output.Sections.Count == 0)
        {
            return Array.Empty<WorksheetSection>();
        }

        var generatedSections = new List<WorksheetSection>();
        // Counts only sections whose reference resolved, and is read solely by the candidate
        // warning after the loop.
        var linkedSectionCount = 0;
        foreach (var sectionOutput in output.Sections.Where(HasStructuredWorksheetSectionContent))
        {
            // Resolution may itself add warnings, for example for title-only, ambiguous or unknown
            // references.
            var materialId = ResolveStructuredMaterialReference(sectionOutput.MaterialReference, output);
            if (!string.IsNullOrWhiteSpace(materialId))
            {
                linkedSectionCount++;
            }

            var itemLimit = NormalizeItemLimit(sectionOutput.MaterialItemLimit);
            var itemSelection = EmptyToNull(sectionOutput.MaterialItemSelection ?? "");
            var instructions = sectionOutput.Instructions?.Trim() ?? "";
            var content = sectionOutput.Content?.Trim() ?? "";
            // For a linked section with nonblank content, content always ends up empty: short
            // bridging text moves into instructions, and anything else is dropped with a warning.
            NormalizeLinkedMaterialSectionContent(output, materialId, itemLimit, itemSelection, ref instructions, ref content);
            var sectionType = NormalizeSectionType(FirstNonEmpty(sectionOutput.SectionType, "Exercise"));
            // resolvedContent only feeds the point calculation. The stored section keeps the
            // possibly emptied content, while points are counted from the material's StudentPage
            // part or, failing that, its ContentText.
            var resolvedContent = content;
            IReadOnlyList<MaterialPart>? materialParts = null;
            if (!string.IsNullOrWhiteSpace(materialId))
            {
                var material = _materialRepository.GetById(materialId);
                if (material is not null)
                {
                    materialParts = ResolveMaterialParts(material);
                    resolvedContent = FirstNonEmpty(
                        FindPartContent(materialParts, "StudentPage"),
                        material.ContentText);
                }
            }

            // The view-wide PointsPerAnswerOverride wins over any per-material metadata. Unlinked
            // sections without an override pass null to the calculator.
            var pointsPerAnswer = PointsPerAnswerOverride
                ?? (!string.IsNullOrWhiteSpace(materialId)
                    ? MaterialPointsPerAnswerMetadata.Read(_materialRepository.GetById(materialId)?.MetadataJson)
                    : null);
            var totalPoints = WorksheetPointCalculator.Calculate(
                sectionType,
                resolvedContent,
                itemLimit,
                itemSelection,
                pointsPerAnswer);
            // Only a warning is raised here; the copied solution is actually dropped by passing
            // null as the solution below.
            if (!string.IsNullOrWhiteSpace(materialId) && !string.IsNullOrWhiteSpace(sectionOutput.Solution))
            {
                AddStructuredWorksheetWarning(
                    output,
                    $"Ignored copied solution text for referenced material {materialId}; the app will resolve the linked solution.");
            }

            var section = CreateGeneratedSection(
                startSortOrder + generatedSections.Count,
                sectionType,
                FirstNonEmpty(sectionOutput.Title, "AI Generated Section"),
                instructions,
                content,
                materialId,
                totalPoints,
                string.IsNullOrWhiteSpace(materialId) ? EmptyToNull(sectionOutput.Solution ?? "") : null,
                itemLimit,
                itemSelection);
            // A section counts as custom either when the model flagged it explicitly, or when it
            // is unlinked and names a requested kind. Only custom sections may be saved as
            // material.
            section.IsGeneratedCustomSection = sectionOutput.IsGeneratedCustomSection == true
                || (string.IsNullOrWhiteSpace(materialId) && !string.IsNullOrWhiteSpace(sectionOutput.GeneratedRequestedKind));
            section.CanSaveAsMaterial = section.IsGeneratedCustomSection;
            section.GeneratedRequestedKind = sectionOutput.GeneratedRequestedKind ?? "";
            generatedSections.Add(section);
        }

        // Warns when materials were offered for generation but no section resolved to one, even if
        // every section has content.
        if (ResolveGenerationMaterials().Count > 0 && linkedSectionCount == 0)
        {
            AddStructuredWorksheetWarning(output, "The worksheet builder had material candidates, but the model did not reference any MaterialId.");
        }

        if (generatedSections.Count == 0)
        {
            AddStructuredWorksheetWarning(output, "The model did not return any usable worksheet sections.");
        }

        return generatedSections;
    }

    /// <summary>
    /// Example: content "Read the text first." is one short line without numbering, so it is
    /// appended to instructions on a new line. Content of "1. Who speaks?" and "2. Where?" is
    /// numbered, so it is discarded with a warning.
    /// </summary>
    private static void NormalizeLinkedMaterialSectionContent(
        AiStructuredWorksheetOutput output,
        string? materialId,
        int? itemLimit,
        string? itemSelection,
        ref string instructions,
        ref string content)
    {
        if (string.IsNullOrWhiteSpace(materialId) || string.IsNullOrWhiteSpace(content))
        {
            return;
        }

        if (LooksLikeShortBridgingInstruction(content))
        {
            instructions = string.IsNullOrWhiteSpace(instructions)
                ? content
                : instructions.TrimEnd() + Environment.NewLine + content;
            content = "";
            return;
        }

        AddStructuredWorksheetWarning(
            output,
            $"Ignored copied student content for referenced material {materialId}; the app will resolve content from the linked material.");
        content = "";
    }

    /// <summary>
    /// Content counts as a bridging instruction only when it is at most
    /// WorksheetMaterialTightExcerptChars long, has no more than three nonblank lines, and no line
    /// starts like a numbered item.
    /// </summary>
    private static bool LooksLikeShortBridgingInstruction(string content)
    {
        if (content.Length > WorksheetMaterialTightExcerptChars)
        {
            return false;
        }

        // Line endings are normalized first, so CRLF, lone CR and LF all split the same way and
        // blank lines are not counted.
        var lines = content
            .Replace("\r\n", "\n", StringComparison.Ordinal)
            .Replace('\r', '\n')
            .Split('\n')
            .Where(line => !string.IsNullOrWhiteSpace(line))
            .ToList();
        if (lines.Count > 3)
        {
            return false;
        }

        return !lines.Any(LineStartsWithNumberedItem);
    }

    /// <summary>
    /// Example: "12) Name" and "3. Read" match, and so does "5 apples", because whitespace after
    /// the digits qualifies. "7" fails the length check, and "3x" fails because x is not an
    /// accepted separator.
    /// </summary>
    private static bool LineStartsWithNumberedItem(string line)
    {
        var trimmed = line.TrimStart();
        if (trimmed.Length < 2 || !char.IsDigit(trimmed[0]))
        {
            return false;
        }

        var index = 1;
        while (index < trimmed.Length && char.IsDigit(trimmed[index]))
        {
            index++;
        }

        return index < trimmed.Length
            && (trimmed[index] == '.'
                || trimmed[index] == ')'
                || trimmed[index] == ':'
                || trimmed[index] == '-'
                || char.IsWhiteSpace(trimmed[index]));
    }

    /// <summary>
    /// Post-processes an already created linked section. It fills in the solution reference id from
    /// the material and clears any free-text SolutionReference. It then moves short content into
    /// instructions or drops it, without adding a warning.
    /// </summary>
    private void NormalizeGeneratedLinkedMaterialSection(WorksheetSection section)
    {
        if (string.IsNullOrWhiteSpace(section.MaterialId))
        {
            return;
        }

        // ??= keeps an id that is already set, so the material lookup runs only when the id is
        // missing.
        section.SolutionReferenceId ??= ResolveMaterialSolutionReferenceId(section.MaterialId);
        if (!string.IsNullOrWhiteSpace(section.SolutionReference))
        {
            section.SolutionReference = null;
        }
        // Both this check and the next return leave the section unchanged when Content is blank.
        // Nonblank content is always cleared below, whatever the item limit or selection.
        if (!(section.ItemLimit.HasValue && section.ItemLimit.Value > 0)
            && string.IsNullOrWhiteSpace(section.ItemSelection)
            && string.IsNullOrWhiteSpace(section.Content))
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(section.Content))
        {
            return;
        }

        if (LooksLikeShortBridgingInstruction(section.Content))
        {
            section.Instructions = string.IsNullOrWhiteSpace(section.Instructions)
                ? section.Content
                : section.Instructions.TrimEnd() + Environment.NewLine + section.Content;
        }

        section.Content = "";
    }

    /// <summary>
    /// Returns the number of sections added, 0 or 1, so the caller can advance the next sort order.
    /// Nothing happens when solutions are turned off or the output carries no solution.
    /// </summary>
    private int ApplyStructuredSolutionSection(AiStructuredWorksheetOutput output, int sortOrder)
    {
        if (!IncludeSolutions || string.IsNullOrWhiteSpace(output.Solution))
        {
            return 0;
        }

        var solution = output.Solution.Trim();
        // Only the first solution section found receives the appended text.
        var existing = WorksheetSections.FirstOrDefault(IsSolutionSection);
        if (existing is null)
        {
            WorksheetSections.Add(CreateGeneratedSection(
                sortOrder,
                "Solution",
                "Solution Key",
                "Review and adapt before use.",
                solution));
            return 1;
        }

        AppendContentToSection(existing, solution);
        return 0;
    }

    /// <summary>
    /// Works like the solution helper, with notes text that may consist only of warnings when
    /// teacher notes are turned off.
    /// </summary>
    private int ApplyStructuredTeacherNotesSection(AiStructuredWorksheetOutput output, int sortOrder)
    {
        var notes = BuildStructuredTeacherNotesContent(output);
        if (string.IsNullOrWhiteSpace(notes))
        {
            return 0;
        }

        var existing = WorksheetSections.FirstOrDefault(IsTeacherNotesSection);
        if (existing is null)
        {
            WorksheetSections.Add(CreateGeneratedSection(
                sortOrder,
                "Teacher Notes",
                "Teacher Notes",
                "Review before use.",
                notes));
            return 1;
        }

        AppendContentToSection(existing, notes);
        return 0;
    }

    /// <summary>
    /// Warnings are included even when IncludeTeacherNotes is false, while the model's notes are
    /// included only when it is true. Example: notes off and one warning "X" give "Warnings:"
    /// followed by the line "- X".
    /// </summary>
    private string BuildStructuredTeacherNotesContent(AiStructuredWorksheetOutput output)
    {
        var warnings = output.Warnings?
            .Where(warning => !string.IsNullOrWhiteSpace(warning))
            .Select(warning => warning.Trim())
            .ToList() ?? new List<string>();
        if (!IncludeTeacherNotes && warnings.Count == 0)
        {
            return "";
        }

        var builder = new StringBuilder();
        if (IncludeTeacherNotes && !string.IsNullOrWhiteSpace(output.TeacherNotes))
        {
            builder.AppendLine(output.TeacherNotes.Trim());
        }

        if (warnings.Count > 0)
        {
            // Puts a blank line between the notes and the Warnings heading only when notes were
            // written.
            if (builder.Length > 0)
            {
                builder.AppendLine();
            }

            builder.AppendLine("Warnings:");
            foreach (var warning in warnings)
            {
                builder.AppendLine($"- {warning}");
            }
        }

        // Trim removes the trailing newline left by the last AppendLine.
        return builder.ToString().Trim();
    }

    /// <summary>
    /// Separates new text from existing content with one blank line, stamps UpdatedAt in UTC, and
    /// calls RefreshSection after the change.
    /// </summary>
    private void AppendContentToSection(WorksheetSection section, string content)
    {
        section.Content = string.IsNullOrWhiteSpace(section.Content)
            ? content
            : section.Content.TrimEnd() + Environment.NewLine + Environment.NewLine + content;
        section.UpdatedAt = DateTime.UtcNow;
        RefreshSection(section);
    }

    /// <summary>
    /// A section is kept if any of these five text fields is nonblank. SectionType or
    /// GeneratedRequestedKind on their own do not make it usable.
    /// </summary>
    private static bool HasStructuredWorksheetSectionContent(AiStructuredWorksheetSection section)
    {
        return !string.IsNullOrWhiteSpace(section.Title)
            || !string.IsNullOrWhiteSpace(section.Instructions)
            || !string.IsNullOrWhiteSpace(section.Content)
            || !string.IsNullOrWhiteSpace(section.Solution)
            || !string.IsNullOrWhiteSpace(section.MaterialReference);
    }

    private static string FormatStructuredParseFallbackStatus(string parseError)
    {
        return AiStructuredParseStatus.Fallback(parseError);
    }

    /// <summary>
    /// Lookup order is: a case-insensitive Id among AvailableMaterials, then a direct repository
    /// lookup, then a unique trimmed title match that ignores case under the current culture.
    /// Example: reference "abc" against an available material with Id "ABC" returns "ABC", the
    /// stored spelling.
    /// </summary>
    private string? ResolveStructuredMaterialReference(string? materialReference, AiStructuredWorksheetOutput output)
    {
        if (string.IsNullOrWhiteSpace(materialReference))
        {
            return null;
        }

        var reference = materialReference.Trim();
        var availableMatch = AvailableMaterials.FirstOrDefault(material =>
            string.Equals(material.Id, reference, StringComparison.OrdinalIgnoreCase));
        if (availableMatch is not null)
        {
            return availableMatch.Id;
        }

        var directMatch = _materialRepository.GetById(reference);
        if (directMatch is not null)
        {
            return directMatch.Id;
        }

        var titleMatches = AvailableMaterials
            .Where(material => string.Equals(material.Title?.Trim(), reference, StringComparison.CurrentCultureIgnoreCase))
            .ToList();
        if (titleMatches.Count == 1)
        {
            AddStructuredWorksheetWarning(output, $"Resolved title-only material reference '{reference}' to MaterialId {titleMatches[0].Id}.");
            return titleMatches[0].Id;
        }

        if (titleMatches.Count > 1)
        {
            AddStructuredWorksheetWarning(output, $"Ambiguous title-only material reference '{reference}' was not linked. Use MaterialId.");
            return null;
        }

        AddStructuredWorksheetWarning(output, $"Unknown material reference '{reference}' was not linked.");
        return null;
    }

    /// <summary>
    /// A null output or a blank message is ignored. Duplicates are compared ignoring case, so the
    /// same message raised by several sections is stored once.
    /// </summary>
    private static void AddStructuredWorksheetWarning(AiStructuredWorksheetOutput output, string warning)
    {
        if (output is null || string.IsNullOrWhiteSpace(warning))
        {
            return;
        }

        output.Warnings ??= new List<string>();
        if (!output.Warnings.Any(existing => string.Equals(existing, warning, StringComparison.OrdinalIgnoreCase)))
        {
            output.Warnings.Add(warning);
        }
    }

    /// <summary>
    /// Compares every pair of sections linked to the same MaterialId. The method returns at the
    /// first overlapping pair, so the repeated-line check below is skipped whenever the overlap
    /// warning is added.
    /// </summary>
    private static void AddDuplicateMaterialUsageWarnings(AiStructuredWorksheetOutput output, IReadOnlyList<WorksheetSection> sections)
    {
        foreach (var group in sections
            .Where(section => !string.IsNullOrWhiteSpace(section.MaterialId))
            .GroupBy(section => section.MaterialId!, StringComparer.OrdinalIgnoreCase))
        {
            var sameMaterialSections = group.ToList();
            for (var index = 0; index < sameMaterialSections.Count; index++)
            {
                for (var otherIndex = index + 1; otherIndex < sameMaterialSections.Count; otherIndex++)
                {
                    if (SelectionsMayOverlap(sameMaterialSections[index], sameMaterialSections[otherIndex]))
                    {
                        AddStructuredWorksheetWarning(
                            output,
                            $"Some worksheet sections may reuse the same material items from MaterialId {group.Key}.");
                        return;
                    }
                }
            }
        }

        // Looks only at unlinked sections. Their trimmed lines longer than 12 characters are
        // pooled, so a line repeated within one section or across sections triggers the warning,
        // with case ignored.
        var manualContentGroups = sections
            .Where(section => string.IsNullOrWhiteSpace(section.MaterialId))
            .SelectMany(section => SplitLines(section.Content))
            .Select(line => line.Trim())
            .Where(line => line.Length > 12)
            .GroupBy(line => line, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault(group => group.Count() > 1);
        if (manualContentGroups is not null)
        {
            AddStructuredWorksheetWarning(output, "Some generated section content contains repeated exact lines.");
        }
    }

    private void AddMissingRequestedActivityWarnings(
        AiStructuredWorksheetOutput output,
        IReadOnlyList<WorksheetSection> sections,
        AiTaskRequest request)
    {
        // Missing or blank RequestedActivityIntents means nothing was requested, so no warnings
        // are produced.
        if (!request.Parameters.TryGetValue("RequestedActivityIntents", out var requestedActivityIntentsText)
            || string.IsNullOrWhiteSpace(requestedActivityIntentsText))
        {
            return;
        }

        foreach (var intentId in ParseRequestedActivityIntentIds(requestedActivityIntentsText))
        {
            if (!IsRequestedActivityRepresented(intentId, sections))
            {
                AddStructuredWorksheetWarning(
                    output,
                    $"Requested activity type '{_materialActivityIntentService.GetDisplayName(intentId)}' may be missing.");
            }
        }
    }

    /// <summary>
    /// Each line contributes the text inside its last parentheses. Example: "Reading comprehension
    /// (ReadingComprehension)" yields "ReadingComprehension". Lines without a closing parenthesis
    /// after the last opening one are dropped, and ids are deduplicated ignoring case.
    /// </summary>
    private static IReadOnlyList<string> ParseRequestedActivityIntentIds(string requestedActivityIntents)
    {
        return requestedActivityIntents
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(line =>
            {
                var start = line.LastIndexOf('(');
                var end = line.LastIndexOf(')');
                return start >= 0 && end > start
                    ? line[(start + 1)..end].Trim()
                    : "";
            })
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// A keyword heuristic over each section's type, title, instructions and content joined with
    /// spaces. The keywords are written without umlauts because the text is normalized first. The
    /// switch compares ids case-sensitively, so an unlisted or differently cased id falls to the
    /// default arm, which searches for the id text itself, ignoring case.
    /// </summary>
    private static bool IsRequestedActivityRepresented(string intentId, IReadOnlyList<WorksheetSection> sections)
    {
        return sections.Any(section =>
        {
            var text = NormalizeActivitySearchText(string.Join(" ", new[]
            {
                section.SectionType,
                section.Title,
                section.Instructions,
                section.Content
            }));

            return intentId switch
            {
                "ReadingComprehension" => ContainsAny(text, "reading comprehension", "leseverstehen", "reading task", "questions to text", "fragen zum text", "source text", "text questions"),
                "ListeningComprehension" => ContainsAny(text, "listening comprehension", "hoerverstehen", "horverstehen", "listening", "audio", "transcript", "dialogue", "dialog"),
                "GrammarPractice" => ContainsAny(text, "grammar", "grammatik", "fill-in-the-gap", "fill in the gap", "lueckentext", "luckentext", "verb form"),
                "VocabularyPractice" => ContainsAny(text, "vocabulary", "wortschatz", "vokabel", "matching", "word list"),
                "WritingTask" => ContainsAny(text, "writing", "schreiben", "text production"),
                "SpeakingPrompt" => ContainsAny(text, "speaking", "sprechen", "oral"),
                "MultipleChoice" => ContainsAny(text, "multiple choice", "multiple-choice", "mcq"),
                "FillInTheGap" => ContainsAny(text, "fill-in-the-gap", "fill in the gap", "lueckentext", "luckentext"),
                "TrueFalse" => ContainsAny(text, "true/false", "true false", "vrai faux", "richtig falsch"),
                "ShortAnswer" => ContainsAny(text, "short answer", "short-answer", "kurzantwort"),
                "OpenQuestions" => ContainsAny(text, "open questions", "open-ended", "offene fragen"),
                "WhoSaysWhat" => ContainsAny(text, "who says what", "qui dit", "wer sagt", "speaker", "sprecher"),
                "Sequencing" => ContainsAny(text, "sequencing", "put in order", "order", "reihenfolge", "ordne"),
                "NoteTakingTable" => ContainsAny(text, "note-taking", "note taking", "note-taking table", "notiztabelle", "tabelle"),
                "QuestionsToText" => ContainsAny(text, "questions to text", "questions to the text", "fragen zum text"),
                "Matching" => ContainsAny(text, "matching", "zuordnung", "match"),
                "Explanation" => ContainsAny(text, "explanation", "erklarung", "erklaerung", "introduction", "intro", "reference"),
                "NotebookEntry" => ContainsAny(text, "notebook entry", "hefteintrag", "merksatz", "reference"),
                "BoardPlan" => ContainsAny(text, "board plan", "tafelbild", "board support"),
                "Timeline" => ContainsAny(text, "timeline", "zeitstrahl", "chronology"),
                "ComparisonTable" => ContainsAny(text, "comparison table", "vergleichstabelle", "compare", "comparison"),
                "SourceProfile" => ContainsAny(text, "source profile", "quellensteckbrief", "source analysis"),
                "CauseEffectChain" => ContainsAny(text, "cause-effect", "cause effect", "ursache", "folge"),
                "ThesisEvidenceExplanation" => ContainsAny(text, "thesis", "evidence", "claim evidence", "these", "beleg"),
                "GraduatedHints" => ContainsAny(text, "graduated hints", "hints", "hint", "hilfen", "hilfekarten", "help"),
                "ThreeLevelVersion" => ContainsAny(text, "three-level", "three level", "differentiation", "differenzierung", "support", "standard", "challenge"),
                "Summary" => ContainsAny(text, "summary", "zusammenfassung", "resume"),
                _ => ContainsAny(text, intentId)
            };
        });
    }

    /// <summary>
    /// Example: "Hörverstehen" becomes "horverstehen" and "Straße" becomes "strasse". Uppercase
    /// umlauts are already lowercased before the replacements run.
    /// </summary>
    private static string NormalizeActivitySearchText(string value)
    {
        return value
            .ToLowerInvariant()
            .Replace('ö', 'o')
            .Replace('ä', 'a')
            .Replace('ü', 'u')
            .Replace("ß", "ss", StringComparison.Ordinal);
    }

    private static bool ContainsAny(string value, params string[] fragments)
    {
        return fragments.Any(fragment => value.Contains(fragment, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// A section with no known item numbers is treated as possibly overlapping. Example: item
    /// limits 3 and 5 give {1,2,3} and {1..5}, which intersect, so two limited sections on one
    /// material always count as overlapping.
    /// </summary>
    private static bool SelectionsMayOverlap(WorksheetSection left, WorksheetSection right)
    {
        var leftNumbers = ResolveDebugSelectionNumbers(left);
        var rightNumbers = ResolveDebugSelectionNumbers(right);
        if (leftNumbers.Count == 0 || rightNumbers.Count == 0)
        {
            return true;
        }

        return leftNumbers.Intersect(rightNumbers).Any();
    }

    /// <summary>
    /// A nonblank ItemSelection with valid syntax takes precedence. Otherwise a positive ItemLimit
    /// n stands for items 1 to n, and anything else yields an empty set.
    /// </summary>
    private static IReadOnlySet<int> ResolveDebugSelectionNumbers(WorksheetSection section)
    {
        if (!string.IsNullOrWhiteSpace(section.ItemSelection)
            && MaterialItemSelectionService.IsValidSelectionSyntax(section.ItemSelection))
        {
            return MaterialItemSelectionService.ParseSelectionNumbers(section.ItemSelection).ToHashSet();
        }

        return section.ItemLimit is > 0
            ? Enumerable.Range(1, section.ItemLimit.Value).ToHashSet()
            : new HashSet<int>();
    }

    /// <summary>
    /// Returns no lines for null or blank text, and otherwise splits after the same line-ending
    /// normalization used for bridging detection.
    /// </summary>
    private static IEnumerable<string> SplitLines(string? text)
    {
        return string.IsNullOrWhiteSpace(text)
            ? Array.Empty<string>()
            : text.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n').Split('\n');
    }

    /// <summary>
    /// Offers either all available materials or only the selected one. With no selection, the list
    /// is empty, which also suppresses the candidate warning.
    /// </summary>
    private IReadOnlyList<Material> ResolveGenerationMaterials()
    {
        if (UseAllAvailableMaterials)
        {
            return AvailableMaterials.ToList();
        }

        return SelectedAvailableMaterial is null
            ? Array.Empty<Material>()
            : new[] { SelectedAvailableMaterial };
    }

    /// <summary>
    /// Visible teacher-material context items are keyed by their lookup key, ignoring case. Blank
    /// keys are dropped, and the first item wins when several share a key. Each generation material
    /// is then paired with the item whose key equals its Id.
    /// </summary>
    private IReadOnlyList<WorksheetMaterialCandidateDecision> ResolveGenerationMaterialCandidates()
    {
        var contextItems = _contextManagerViewModel.GetVisibleContextItems()
            .Where(item => item.SourceKind == ContextSourceKind.TeacherMaterial)
            .GroupBy(ResolveContextMaterialLookupKey, StringComparer.OrdinalIgnoreCase)
            .Where(group => !string.IsNullOrWhiteSpace(group.Key))
            .ToDictionary(group => group.Key!, group => group.First(), StringComparer.OrdinalIgnoreCase);

        return ResolveGenerationMaterials()
            .Select(material =>
            {
                // The return value is ignored because TryGetValue leaves contextItem null when no
                // context item matches, and that null is passed on.
                contextItems.TryGetValue(material.Id, out var contextItem);
                return CreateWorksheetMaterialCandidateDecision(material, contextItem);
            })
            .ToList();
    }
}
