/*
 * Gives a worksheet material a kind label, a confidence score, a role that says how a worksheet
 * should use it, an estimated item count and a list of warnings. Classify is the only public entry
 * point. It reads alias keys from the material's metadata JSON and tries to map them to a kind
 * through SkeletonKindMap. Only when that fails does it run text heuristics over lowercased,
 * accent-stripped copies of the title, the excerpts and the part names. The chosen kind then
 * drives both ResolveRole and EstimateItemCount, and their results decide the warnings. All shared
 * data lives in static read-only tables and compiled regexes, so nothing is kept between calls.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace NorraVio.WinUI.Services.Materials;

/// <summary>
/// The class has no instance fields and every helper is static, so one instance can serve any
/// number of calls.
/// </summary>
public sealed class WorksheetMaterialClassificationService
{
    /// <summary>
    /// Evidence is tried in a fixed order: a direct metadata hit (confidence 96), then the
    /// heuristics, then "Unknown" with a warning. The student excerpt is used both raw, for the
    /// line-based structure checks and item counting, and normalized, for signal matching.
    /// </summary>
    public WorksheetMaterialClassification Classify(
        NorraVio.Models.Material material,
        IReadOnlyList<NorraVio.Models.MaterialPart> parts,
        string studentExcerpt,
        string solutionExcerpt,
        string vocabularyExcerpt)
    {
        // Blank, malformed or non-object JSON yields an empty dictionary, so every
        // FirstMetadataValue below returns "" and classification falls through to the heuristics.
        var metadata = ReadMetadata(material.MetadataJson);
        // Aliases are tried in the listed order and the first non-blank value wins. The dictionary
        // ignores case, so only the snake_case aliases reach different JSON properties than the
        // Pascal and camel ones.
        var registryId = FirstMetadataValue(metadata,
            "SourceRegistryMicroWizardId",
            "source_registry_micro_wizard_id",
            "sourceRegistryMicroWizardId",
            "registry_micro_wizard_id",
            "RegistryMicroWizardId");
        var intendedSkeletonId = FirstMetadataValue(metadata,
            "IntendedSkeletonId",
            "intended_skeleton_id",
            "intendedSkeletonId",
            "DedicatedSkeletonId",
            "dedicated_skeleton_id");
        // WizardTitle is used only when none of the explicit type keys holds a value.
        var materialType = FirstMetadataValue(metadata,
            "MaterialType",
            "material_type",
            "GeneratedMaterialType",
            "generated_material_type",
            "WizardTitle",
            "wizard_title");
        // TagsJson joins this text but is not part of the direct metadata lookup. A skeleton key
        // that appears only in the tags is therefore found later by the heuristics, at confidence
        // 90 instead of 96.
        var metadataText = NormalizeForSearch(string.Join(" ", registryId, intendedSkeletonId, materialType,
            material.StudioMaterialType, material.TagsJson));
        var normalizedStudent = NormalizeForSearch(studentExcerpt);
        var normalizedSolution = NormalizeForSearch(solutionExcerpt);
        var normalizedTitle = NormalizeForSearch(material.Title);
        // This combined text is the widest search space for content signals. Each part adds a
        // "kind title" pair, for example "Solution Answers".
        var normalizedCombined = NormalizeForSearch(string.Join(" ",
            material.StudioMaterialType,
            material.ContentText,
            material.SummaryText,
            studentExcerpt,
            solutionExcerpt,
            vocabularyExcerpt,
            string.Join(" ", parts.Select(part => $"{part.PartKind} {part.Title}"))));
        var warnings = new List<string>();

        // Values are checked in argument order, so a key found in registryId wins over a different
        // one in intendedSkeletonId.
        var detectedKind = ResolveKindFromMetadata(registryId, intendedSkeletonId, materialType, material.StudioMaterialType);
        var confidence = detectedKind == "Unknown" ? 0 : 96;
        var primaryEvidence = detectedKind == "Unknown" ? "" : "Metadata";
        var metadataMatched = detectedKind != "Unknown";
        var structureMatched = false;
        var titleMatched = false;
        // The heuristics run only when no metadata field mapped, and they replace all six evidence
        // values together.
        if (detectedKind == "Unknown")
        {
            (detectedKind, confidence, primaryEvidence, metadataMatched, structureMatched, titleMatched)
                = ResolveKindFromHeuristics(metadataText, normalizedStudent, normalizedSolution, normalizedCombined,
                    normalizedTitle, studentExcerpt);
        }

        // Reaching this point means both metadata and heuristics failed. The generic warning is
        // added and the reported confidence is at least 35.
        if (detectedKind == "Unknown")
        {
            warnings.Add("Material kind uncertain; using generic worksheet handling.");
            confidence = Math.Max(confidence, 35);
        }

        // Only parts whose kind is "Solution" and whose content is non-blank count here. A
        // non-empty solutionExcerpt alone does not set HasSolutions, though it still affects
        // GapFill detection and MultipleChoice counting.
        var hasSolutions = parts.Any(part =>
            string.Equals(part.PartKind, "Solution", StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrWhiteSpace(part.Content));
        // Focus is present when either the vocabulary excerpt or a non-blank "Vocabulary" part
        // supplies text.
        var hasFocus = !string.IsNullOrWhiteSpace(vocabularyExcerpt)
            || parts.Any(part => string.Equals(part.PartKind, "Vocabulary", StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrWhiteSpace(part.Content));

        var estimatedItemCount = EstimateItemCount(detectedKind, studentExcerpt, solutionExcerpt, normalizedCombined);
        var role = ResolveRole(detectedKind, normalizedCombined, hasSolutions);
        // Example: a MultipleChoice material whose student text has no numbered lines and whose
        // solution has no keys like "3) B" gets a count of 0 and this warning.
        if (role.SupportsItemSlicing && estimatedItemCount <= 0)
        {
            warnings.Add("Slicing may be uncertain because item count was not detected.");
        }
        // The teacher-only warning takes the place of the general support warning. The Unknown
        // role is neither a support nor a student task, so it gets no role warning at all.
        if (role.IsTeacherSupportOnly)
        {
            warnings.Add("Teacher-support material should not become a student exercise unless requested.");
        }
        else if (role.IsSupportMaterial && !role.IsStudentTask)
        {
            warnings.Add("Support/reference material should be included as reference or scaffold, not as an ordinary exercise.");
        }

        // Confidence is clamped to 0..100, and warnings are de-duplicated without regard to case.
        return new WorksheetMaterialClassification
        {
            DetectedMaterialKind = detectedKind,
            SourceRegistryMicroWizardId = registryId,
            IntendedSkeletonId = intendedSkeletonId,
            WorksheetUseKind = role.WorksheetUseKind,
            StudentTaskKind = role.StudentTaskKind,
            IsStudentTask = role.IsStudentTask,
            IsSupportMaterial = role.IsSupportMaterial,
            IsTeacherSupportOnly = role.IsTeacherSupportOnly,
            EstimatedItemCount = estimatedItemCount,
            SupportsItemSlicing = role.SupportsItemSlicing,
            RecommendedSectionRole = role.RecommendedSectionRole,
            DescriptorConfidence = Math.Clamp(confidence, 0, 100),
            ClassificationPrimaryEvidence = primaryEvidence,
            ClassificationMetadataMatched = metadataMatched,
            ClassificationStructureMatched = structureMatched,
            ClassificationTitleMatched = titleMatched,
            DescriptorWarnings = warnings.Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
            HasFocus = hasFocus,
            HasSolutions = hasSolutions
        };
    }

    /// <summary>
    /// Returns the kind for the first value that contains any map key once both are normalized.
    /// Normalization keeps hyphens, so the key "gap-fill" matches "Gap-Fill-Cloze-v0" but not "gap
    /// fill". Returns "Unknown" when all values are blank or none matches.
    /// </summary>
    private static string ResolveKindFromMetadata(params string[] values)
    {
        foreach (var value in values.Where(value => !string.IsNullOrWhiteSpace(value)))
        {
            var normalized = NormalizeForSearch(value);
            foreach (var mapping in SkeletonKindMap.OrderByDescending(mapping => mapping.Key.Length))
            {
                if (normalized.Contains(NormalizeForSearch(mapping.Key), StringComparison.OrdinalIgnoreCase))
                    return mapping.Value;
            }
        }
        return "Unknown";
    }

    /// <summary>
    /// Rules are tried top to bottom and the first hit returns, so their order is their precedence:
    /// metadata text, then structural checks, then content signals, then numbered-line checks, then
    /// title words. Confidence falls roughly with the strength of the evidence, from 90 for
    /// metadata text to 58 for a title-only match. The three flags record which kind of evidence
    /// fired.
    /// </summary>
    private static (string Kind, int Confidence, string PrimaryEvidence,
        bool MetadataMatched, bool StructureMatched,
        bool TitleMatched) ResolveKindFromHeuristics(
        string metadata,
        string student,
        string solution,
        string combined,
        string title,
        string rawStudent)
    {
        // The metadata parameter holds the joined, normalized metadata fields plus TagsJson, so a
        // tag such as "timeline" is enough on its own here.
        var metadataKind = ResolveKindFromMetadata(metadata);
        if (metadataKind != "Unknown")
            return (metadataKind, 90, "MetadataText", true, false, false);

        // The structure checks read the raw student excerpt line by line and run before any word
        // signal. A dated list that also has pipe columns becomes Timeline, because Timeline is
        // tested first.
        if (LooksLikeTimelineStructure(rawStudent, combined))
            return ("Timeline", 78, "Structure: chronological date/event pattern", false, true, false);
        if (LooksLikeComparisonStructure(rawStudent, combined))
            return ("ComparisonTable", 78, "Structure: repeated comparison criteria/A-vs-B pattern", false, true, false);

        // ThreeLevelSignals include "level 1", so any text that mentions it becomes
        // ThreeLevelVersion before the hint check below, even though HintLevelRegex also matches
        // that phrase.
        if (ContainsAny(combined, ThreeLevelSignals))
            return ("ThreeLevelVersion", 78, "Content", false, false, false);
        if (HintLevelRegex.IsMatch(combined) || ContainsAny(combined, GraduatedHintSignals))
            return ("GraduatedHints", 82, "Content", false, false, false);
        // && binds tighter than ||, so blanks in the student text count only when the solution is
        // non-blank, while a metadata gap-fill signal needs nothing else. The two flags record
        // whether the metadata or the blanks decided.
        if (ContainsAny(metadata, GapFillSignals) || ContainsAny(student, "____", "___") && !string.IsNullOrWhiteSpace(solution))
            return ("GapFill", 82, ContainsAny(metadata, GapFillSignals) ? "MetadataText" : "Structure",
                ContainsAny(metadata, GapFillSignals), !ContainsAny(metadata, GapFillSignals), false);
        // Structural multiple choice needs at least three option lines such as "B) Paris" together
        // with at least one numbered question line.
        if (ContainsAny(metadata, MultipleChoiceSignals)
            || CountMatches(rawStudent, OptionLineRegex) >= 3 && CountNumberedLines(rawStudent) >= 1)
            return ("MultipleChoice", 82, ContainsAny(metadata, MultipleChoiceSignals) ? "MetadataText" : "Structure",
                ContainsAny(metadata, MultipleChoiceSignals), !ContainsAny(metadata, MultipleChoiceSignals), false);
        if (ContainsAny(combined, TrueFalseSignals))
            return ("TrueFalse", 80, "Content", false, false, false);
        if (ContainsAny(combined, WhoSaysWhatSignals) && ContainsAny(combined, QuoteSignals))
            return ("WhoSaysWhat", 76, "Content", false, false, false);
        if (ContainsAny(combined, SequencingSignals))
            return ("Sequencing", 76, "Content", false, false, false);
        if (ContainsAny(combined, ComparisonSignals))
            return ("ComparisonTable", 74, "Content", false, false, false);
        // StructureMatched is true only when the pipe-table shape is present, not when the wording
        // alone matched.
        if (ContainsAny(combined, NoteTakingTableSignals) || LooksLikeTable(rawStudent))
            return ("NoteTakingTable", 72, "Content/Structure", false, LooksLikeTable(rawStudent), false);
        // Generic words such as "author", "audience" or "perspective" qualify, so any text that
        // gets this far and uses them is classed as a source profile.
        if (ContainsAny(combined, SourceProfileSignals))
            return ("SourceProfile", 78, "Content", false, false, false);
        // Both lists must hit. A word that appears in both, such as "effect" or "folge", satisfies
        // the pair on its own.
        if (ContainsAny(combined, CauseSignals) && ContainsAny(combined,
                "effect", "folge", "consequence", "effet", "efecto", "effetto", "efeito", "skutek", "nasledek", "结果", "結果"))
            return ("CauseEffectChain", 76, "Content", false, false, false);
        if (ContainsAny(combined, ThesisEvidenceSignals))
            return ("ThesisEvidenceExplanation", 76, "Content", false, false, false);
        if (ContainsAny(combined, TimelineSignals))
            return ("Timeline", 73, "Content", false, false, false);
        if (ContainsAny(combined, BoardPlanSignals))
            return ("BoardPlan", 78, "Content", false, false, false);
        if (ContainsAny(combined, NotebookEntrySignals))
            return ("NotebookEntry", 78, "Content", false, false, false);
        // Explanation wording is passed over when the student text has three or more numbered
        // lines, which leaves such text to the question rules below.
        if (ContainsAny(combined, ExplanationSignals) && CountNumberedLines(rawStudent) < 3)
            return ("Explanation", 68, "Content", false, false, false);
        if (ContainsAny(combined, MatchingSignals))
            return ("Matching", 68, "Content", false, false, false);
        // Short-answer and open-question wording count only together with at least three numbered
        // lines, for example "1.", "2)", "3:".
        if (CountNumberedLines(rawStudent) >= 3 && ContainsAny(combined, ShortAnswerSignals))
            return ("ShortAnswer", 70, "Content", false, false, false);
        if (CountNumberedLines(rawStudent) >= 3 && ContainsAny(combined, OpenQuestionSignals))
            return ("OpenQuestions", 70, "Content", false, false, false);

        // Title-only matches come last, with the lowest non-Unknown confidence, and they set
        // TitleMatched.
        if (ContainsAny(title, TimelineSignals))
            return ("Timeline", 58, "Title", false, false, true);
        if (ContainsAny(title, ComparisonSignals))
            return ("ComparisonTable", 58, "Title", false, false, true);

        // The third flag is false here, so an Unknown result carries no evidence flags.
        return ("Unknown", 35, "", false, false, false);
    }

    /// <summary>
    /// Maps a kind to how a worksheet should use it. Exercise and Analysis roles differ only in
    /// RecommendedSectionRole. Support roles are never student tasks and never allow slicing.
    /// </summary>
    private static WorksheetMaterialRole ResolveRole(string kind, string combined, bool hasSolution)
    {
        // Source-profile, cause-effect and thesis tasks allow slicing only when a solution part
        // exists. A Timeline becomes an ordering task only if the combined text contains an
        // ordering phrase; otherwise it is a reference. BoardPlan is the only teacher-only
        // support. Any kind not listed, including "Unknown", gets neither the student-task nor the
        // support flag and no slicing.
        return kind switch
        {
            "GapFill" => Exercise("GrammarPractice", "Gap-fill exercise", true),
            "MultipleChoice" => Exercise("ReadingComprehension", "Multiple-choice exercise", true),
            "Matching" => Exercise("VocabularyPractice", "Matching exercise", true),
            "TrueFalse" => Exercise("ReadingComprehension", "True/false exercise", true),
            "ShortAnswer" => Exercise("ReadingComprehension", "Short-answer exercise", true),
            "OpenQuestions" => Exercise("AnalysisTask", "Open-question task", true),
            "WhoSaysWhat" => Exercise("ReadingComprehension", "Speaker/quote matching exercise", true),
            "Sequencing" => Exercise("AnalysisTask", "Sequencing exercise", true),
            "NoteTakingTable" => Exercise("ReadingComprehension", "Note-taking table exercise", true),
            "SourceProfile" => Analysis("SourceAnalysis", "Source profile task", hasSolution),
            "CauseEffectChain" => Analysis("AnalysisTask", "Cause-effect analysis task", hasSolution),
            "ThesisEvidenceExplanation" => Analysis("AnalysisTask", "Thesis-evidence-explanation task", hasSolution),
            "ComparisonTable" => Analysis("AnalysisTask", "Comparison table task", true),
            "Timeline" =>
                ContainsAny(combined, "put in order", "ordering", "ordne", "reihenfolge")
                    ? Analysis("AnalysisTask", "Timeline ordering task", true)
                    : Support("ReadyReference", "Timeline reference", false),
            "Explanation" =>
                Support("ExplanationSupport", "Introduction/reference text", false),
            "NotebookEntry" =>
                Support("ReadyReference", "Notebook/reference section", false),
            "BoardPlan" =>
                Support("BoardSupport", "Teacher board support", true),
            "GraduatedHints" =>
                Support("ScaffoldSupport", "Help / hints section", false),
            "ThreeLevelVersion" =>
                Support("DifferentiationSupport", "Differentiated alternatives", false),
            _ => new WorksheetMaterialRole
            {
                WorksheetUseKind = "Unknown",
                StudentTaskKind = "Unknown",
                RecommendedSectionRole = "Use cautiously",
                SupportsItemSlicing = false,
                IsStudentTask = false,
                IsSupportMaterial = false
            }
        };
    }

    /// <summary>
    /// A student exercise placed in the exercise section. IsTeacherSupportOnly is not set here.
    /// </summary>
    private static WorksheetMaterialRole Exercise(string useKind, string taskKind, bool supportsSlicing)
    {
        return new WorksheetMaterialRole
        {
            WorksheetUseKind = useKind,
            StudentTaskKind = taskKind,
            RecommendedSectionRole = "Exercise section",
            SupportsItemSlicing = supportsSlicing,
            IsStudentTask = true,
            IsSupportMaterial = false
        };
    }

    /// <summary>
    /// Same shape as Exercise, but it targets the analysis/task section.
    /// </summary>
    private static WorksheetMaterialRole Analysis(string useKind, string taskKind, bool supportsSlicing)
    {
        return new WorksheetMaterialRole
        {
            WorksheetUseKind = useKind,
            StudentTaskKind = taskKind,
            RecommendedSectionRole = "Analysis/task section",
            SupportsItemSlicing = supportsSlicing,
            IsStudentTask = true,
            IsSupportMaterial = false
        };
    }

    /// <summary>
    /// The role text goes into RecommendedSectionRole, and StudentTaskKind is fixed to "Support".
    /// </summary>
    private static WorksheetMaterialRole Support(string useKind, string role, bool isTeacherOnly)
    {
        return new WorksheetMaterialRole
        {
            WorksheetUseKind = useKind,
            StudentTaskKind = "Support",
            RecommendedSectionRole = role,
            SupportsItemSlicing = false,
            IsStudentTask = false,
            IsSupportMaterial = true,
            IsTeacherSupportOnly = isTeacherOnly
        };
    }

    /// <summary>
    /// Counts items by a rule for the given kind. When no rule applies, or when the GapFill or
    /// table rule finds nothing, it falls back to counting numbered lines in the student excerpt.
    /// </summary>
    private static int EstimateItemCount(string kind, string studentExcerpt, string solutionExcerpt, string combined)
    {
        // Hint levels are counted in both the raw student excerpt and the combined text, and the
        // larger count wins. For example, "Hint 1 … Hint 2 … Hint 3" gives 3.
        if (kind == "GraduatedHints")
            return Math.Max(CountHintLevels(studentExcerpt), CountHintLevels(combined));

        if (kind == "GapFill")
        {
            // Each run of three or more underscores is one gap. "a ___ b ______ c __" gives 2,
            // because the two-underscore run is ignored.
            var dashGroups = Regex.Matches(studentExcerpt, @"_{3,}").Count;
            if (dashGroups > 0)
                return dashGroups;
        }

        if (kind == "MultipleChoice")
        {
            // Takes the larger of two counts: numbered question lines, and answer-key entries in
            // the solution such as "1) B" or "2. c".
            return Math.Max(CountNumberedLines(studentExcerpt),
                Regex.Matches(solutionExcerpt, @"\b\d+\s*[\.\):\-]\s*[A-Da-d]\b").Count);
        }

        if (kind == "ThreeLevelVersion")
        {
            var levelMentions = 0;
            // Each token adds at most one, however often it appears. "support", "standard",
            // "challenge" and "level 1" give 4, which is capped to 3.
            foreach (var token in new[] { "support", "standard", "challenge", "level 1", "level 2", "level 3", "niveau 1", "niveau 2", "niveau 3" })
            {
                if (combined.Contains(token, StringComparison.OrdinalIgnoreCase))
                    levelMentions += 1;
            }
            return Math.Min(Math.Max(levelMentions, 0), 3);
        }

        if (kind is "NoteTakingTable" or "ComparisonTable")
        {
            // Lines that contain a pipe are rows, and the first is taken as a header, so four pipe
            // lines give 3 items. A single pipe line falls through to numbered-line counting.
            var rows = studentExcerpt.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Count(line => line.Contains('|', StringComparison.Ordinal));
            if (rows > 1)
                return Math.Max(0, rows - 1);
        }

        return CountNumberedLines(studentExcerpt);
    }

    /// <summary>
    /// Lines are split on '\n' and trimmed, which also removes trailing '\r'. A line counts when it
    /// starts with digits followed by '.', ')', ':', '-' or whitespace, so "1999 Revolution" counts
    /// as numbered as well.
    /// </summary>
    private static int CountNumberedLines(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return 0;

        return value.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Count(line => NumberedLineRegex.IsMatch(line));
    }

    /// <summary>
    /// Uses the same line splitting as CountNumberedLines with a pattern from the caller. It counts
    /// matching lines, not total matches.
    /// </summary>
    private static int CountMatches(string value, Regex regex)
    {
        if (string.IsNullOrWhiteSpace(value))
            return 0;

        return value.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Count(line => regex.IsMatch(line));
    }

    /// <summary>
    /// Counts every match rather than every line, so two hints on one line count twice.
    /// </summary>
    private static int CountHintLevels(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return 0;

        return HintLevelRegex.Matches(value).Count;
    }

    /// <summary>
    /// Three or more lines that contain a pipe make a table. The header line is not excluded here.
    /// </summary>
    private static bool LooksLikeTable(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return false;

        var rows = value.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Count(line => line.Contains('|', StringComparison.Ordinal));
        return rows >= 3;
    }

    /// <summary>
    /// Lines are split after CRLF and CR are unified to LF. Fewer than three non-empty lines never
    /// qualify.
    /// </summary>
    private static bool LooksLikeTimelineStructure(string rawStudent, string combined)
    {
        var lines = rawStudent.Replace("\r\n", "\n", StringComparison.Ordinal)
            .Replace('\r', '\n')
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (lines.Length < 3)
            return false;

        // A line counts as dated if it has a standalone three- or four-digit number, a numeric
        // day/month form such as "14.07" or "14/7/1789", or an English, French or German month
        // name.
        var datedLines = lines.Count(line => Regex.IsMatch(line,
            @"(?i)\b(?:\d{3,4}|\d{1,2}[./-]\d{1,2}(?:[./-]\d{2,4})?|janvier|fevrier|février|mars|avril|mai|juin|juillet|aout|août|septembre|octobre|novembre|decembre|décembre|january|february|march|april|june|july|august|september|october|november|december|januar|februar|marz|maerz|april|mai|juni|juli|august|september|oktober|november|dezember)\b",
            RegexOptions.CultureInvariant));
        var eventCues = lines.Count(line => Regex.IsMatch(line,
            @"(?i)\b(?:event|ereignis|événement|evenement|date|datum|happened|passiert|arrive|se passe|naissance|mort|geburt|tod|bataille|battle|schlacht)\b",
            RegexOptions.CultureInvariant));
        // Three dated lines are enough, and so are two when any line has an event cue. Otherwise
        // at least half the lines, and no fewer than two, must be dated, and the combined text
        // must use a chronology word. Example: four lines with two dated and no cue pass only with
        // such a word.
        return datedLines >= 3
            || datedLines >= 2 && eventCues > 0
            || datedLines >= Math.Max(2, lines.Length / 2)
                && ContainsAny(combined, "chronologie", "chronology", "dates", "ereignis", "evenement", "événement");
    }

    /// <summary>
    /// Needs at least three non-empty lines. Then any one of four signals is enough: an A-vs-B
    /// style header, two criteria lines, three lines with at least two pipes, or a
    /// compare-and-contrast phrase in the combined text.
    /// </summary>
    private static bool LooksLikeComparisonStructure(string rawStudent, string combined)
    {
        var lines = rawStudent.Replace("\r\n", "\n", StringComparison.Ordinal)
            .Replace('\r', '\n')
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (lines.Length < 3)
            return false;

        var dualSubjectHeader = lines.Any(line => Regex.IsMatch(line,
            @"(?i)\b(?:a\s+vs\.?\s+b|a\s*/\s*b|pro\s*/\s*contra|advantages?\s*/\s*disadvantages?|similarit(?:y|ies)\s*/\s*differences?|gemeinsamkeiten\s*/\s*unterschiede|avantages?\s*/\s*inconvenients?|similarites?\s*/\s*differences?)\b",
            RegexOptions.CultureInvariant));
        // A line also counts as a criterion when it has a colon together with " | ", " vs " or " /
        // ", for example "Cost: A | B".
        var criteriaLines = lines.Count(line => Regex.IsMatch(line,
            @"(?i)\b(?:criterion|criteria|kriterium|kriterien|critere|critères|aspect|aspekt|feature|merkmal|caracteristique|caractéristique|point de comparaison|vergleichspunkt)\b",
            RegexOptions.CultureInvariant)
            || line.Contains(":", StringComparison.Ordinal) && ContainsAny(line, " | ", " vs ", " / "));
        var columnsOutsideRichTables = lines.Count(line =>
            line.Count(character => character == '|') >= 2);
        return dualSubjectHeader || criteriaLines >= 2 || columnsOutsideRichTables >= 3
            || ContainsAny(combined, "compare and contrast", "similarities differences",
                "gemeinsamkeiten unterschiede", "comparer contrast", "tableau comparatif");
    }

    /// <summary>
    /// Parses the root object into a map that ignores case. Blank input, a parse failure or a
    /// non-object root all give an empty map. Names that differ only in case overwrite each other,
    /// so the last one wins.
    /// </summary>
    private static Dictionary<string, string> ReadMetadata(string metadataJson)
    {
        if (string.IsNullOrWhiteSpace(metadataJson))
            return new(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var document = JsonDocument.Parse(metadataJson);
            if (document.RootElement.ValueKind != JsonValueKind.Object)
                return new(StringComparer.OrdinalIgnoreCase);

            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var property in document.RootElement.EnumerateObject())
            {
                // Non-string values keep their JSON text through JsonElement.ToString, so the
                // number 3 becomes "3" and a nested object stays as JSON.
                values[property.Name] = property.Value.ValueKind == JsonValueKind.String
                    ? property.Value.GetString() ?? ""
                    : property.Value.ToString();
            }
            return values;
        }
        catch
        {
            return new(StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Returns the trimmed value of the first listed key that is present with non-blank content, so
    /// key order is priority. Returns "" when no key qualifies.
    /// </summary>
    private static string FirstMetadataValue(IReadOnlyDictionary<string, string> metadata, params string[] keys)
    {
        foreach (var key in keys)
        {
            if (metadata.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value))
                return value.Trim();
        }
        return "";
    }

    /// <summary>
    /// A plain substring test that ignores case, so short signals also hit inside longer words:
    /// "date" matches "update" and "cause" matches "because".
    /// </summary>
    private static bool ContainsAny(string value, params string[] fragments)
    {
        return fragments.Any(fragment => value.Contains(fragment, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Produces the form the signal lists are compared against: lowercase, with combining marks
    /// removed. "Lückentext" becomes "luckentext" and "Élève" becomes "eleve". Null or whitespace
    /// input gives "".
    /// </summary>
    private static string NormalizeForSearch(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return "";

        // FormD splits accented letters into a base letter plus a combining mark, so the mark can
        // be dropped by its Unicode category.
        var decomposed = value.Normalize(NormalizationForm.FormD);
        var builder = new StringBuilder(decomposed.Length);
        foreach (var character in decomposed)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(character) == UnicodeCategory.NonSpacingMark)
                continue;
            builder.Append(char.ToLowerInvariant(character));
        }

        // Letters with no decomposition, such as 'ł' and 'đ', pass through FormD unchanged and are
        // mapped here. "ß" expands to two letters, so "Straße" becomes "strasse".
        return builder.ToString()
            .Replace('ö', 'o')
            .Replace('ä', 'a')
            .Replace('ü', 'u')
            .Replace('ł', 'l')
            .Replace('Ł', 'l')
            .Replace('đ', 'd')
            .Replace('Đ', 'd')
            .Replace("ß", "ss", StringComparison.Ordinal);
    }

    /// <summary>
    /// Matches "1.", "2)", "3:", "4-" or a number followed by a space at the start of a line.
    /// </summary>
    private static readonly Regex NumberedLineRegex = new(@"^\s*(\d+)[\.\):\-\s]", RegexOptions.Compiled);
    /// <summary>
    /// Matches a letter A–D, optionally opened by "(" or "[", closed by ")", "]", ".", ":" or "-",
    /// then whitespace, as in "(b) Rome" or "C. Paris". "Bonn" does not match.
    /// </summary>
    private static readonly Regex OptionLineRegex = new(@"^\s*[\(\[]?[A-Da-d][\)\].:\-]\s+", RegexOptions.Compiled);
    /// <summary>
    /// Hint or level words followed by a digit 1–9, in several languages. IgnoreCase lets it match
    /// raw text such as "Hint 2".
    /// </summary>
    private static readonly Regex HintLevelRegex = new(
        @"\b(hint|hinweis|hilfe|indice|sugerencia|suggerimento|dica|podpowiedz|napoveda)\s*[1-9]\b|\blevel\s*[1-9]\b|\bniveau\s*[1-9]\b|\bnivel\s*[1-9]\b|\blivello\s*[1-9]\b|\bpoziom\s*[1-9]\b|\buroven\s*[1-9]\b|提示\s*[1-9]|ヒント\s*[1-9]",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// These are checked before the hint signals, so any phrase the two sets share is decided in
    /// favour of ThreeLevelVersion.
    /// </summary>
    private static readonly string[] ThreeLevelSignals = new[]
    {
        "support standard challenge", "unterstutzung standard herausforderung", "easier standard challenge",
        "three level", "three-level", "drei niveaus", "trois niveaux", "version a trois niveaux",
        "tres niveles", "version de tres niveles", "tre livelli", "versione a tre livelli",
        "tres niveis", "versao em tres niveis", "trzy poziomy", "wersja trzypoziomowa",
        "tri urovne", "tristupnova verze", "三个层次", "三个级别", "三段階", "3段階",
        "level 1", "level 2", "level 3"
    };
    private static readonly string[] GraduatedHintSignals = new[]
    {
        "graduated hints", "gestufte hilfen", "hilfekarten", "indices gradues", "cartes d'aide",
        "pistes progressives", "pistas graduadas", "tarjetas de ayuda", "sugerencias graduadas",
        "aiuti graduati", "schede di aiuto", "dicas graduadas", "cartoes de ajuda",
        "stopniowane podpowiedzi", "karty pomocy", "odstupnovane napovedy", "karticky napovedy",
        "分层提示", "提示卡", "段階的ヒント", "ヒントカード"
    };
    /// <summary>
    /// GapFillSignals and MultipleChoiceSignals are matched only against the metadata text and
    /// tags, never against content. Most entries are written without accents because the text they
    /// meet has been through NormalizeForSearch.
    /// </summary>
    private static readonly string[] GapFillSignals = new[]
    {
        "fill in the gap", "fill-in-the-gap", "gap fill", "gap-fill", "cloze",
        "lueckentext", "luckentext", "texte a trous", "completer les blancs",
        "rellenar huecos", "completar huecos", "riempimento", "testo bucato",
        "preencher lacunas", "uzupelnij luki", "doplnovacka", "doplnte mezery", "填空", "穴埋め"
    };
    private static readonly string[] MultipleChoiceSignals = new[]
    {
        "multiple choice", "multiple-choice", "mcq", "choix multiple",
        "questionnaire a choix multiple", "opcion multiple", "seleccion multiple",
        "scelta multipla", "multipla scelta", "multipla escolha", "wybor wielokrotny",
        "test wyboru", "vyber z moznosti", "多项选择", "选择题", "選択問題", "多肢選択"
    };
    private static readonly string[] TrueFalseSignals = new[]
    {
        "true/false", "true false", "vrai/faux", "vrai faux", "richtig/falsch",
        "wahr/falsch", "not in text", "nicht im text", "verdadero falso",
        "verdadero/falso", "vero falso", "vero/falso", "verdadeiro falso",
        "prawda falsz", "prawda/fałsz", "pravda nepravda", "pravda/nepravda",
        "正确 错误", "正误", "真 偽", "正誤"
    };
    private static readonly string[] WhoSaysWhatSignals = new[]
    {
        "who says", "qui dit", "wer sagt", "quien dice", "chi dice", "quem diz",
        "kto mowi", "kdo rika", "谁说", "誰が言う"
    };
    private static readonly string[] QuoteSignals = new[]
    {
        "quote", "citation", "zitat", "utterance", "aussage", "cita", "citazione",
        "citacao", "cytat", "vyrok", "引用", "発言"
    };
    private static readonly string[] SequencingSignals = new[]
    {
        "put in order", "sequencing", "sequence", "reihenfolge", "ordne",
        "order the events", "bring into order", "mettre dans l'ordre", "ordonner",
        "secuencia", "poner en orden", "sequenza", "metti in ordine", "sequencia",
        "colocar em ordem", "kolejnosc", "uporzadkuj", "seradit", "poradi",
        "排序", "按顺序", "順番", "並べ替え"
    };
    private static readonly string[] NoteTakingTableSignals = new[]
    {
        "note-taking table", "note taking table", "notiztabelle", "tabelle ausfullen",
        "complete the table", "tableau de notes", "completer le tableau", "tabla de notas",
        "completar la tabla", "tabella appunti", "completa la tabella", "tabela de notas",
        "preencher a tabela", "tabela notatek", "uzupelnij tabele", "tabulka poznamek",
        "doplnte tabulku", "笔记表", "填写表格", "ノート表", "表を完成"
    };
    /// <summary>
    /// Besides named formats, this list holds single generic words, which make SourceProfile easy
    /// to trigger.
    /// </summary>
    private static readonly string[] SourceProfileSignals = new[]
    {
        "source profile", "quellensteckbrief", "type of source", "author", "audience",
        "perspective", "intention", "fiche source", "profil de source", "perfil de fuente",
        "ficha de fuente", "profilo della fonte", "scheda fonte", "perfil da fonte",
        "profil zrodla", "karta zrodla", "profil pramene", "karta pramene", "资料档案",
        "来源档案", "史料プロフィール", "資料プロフィール"
    };
    /// <summary>
    /// The arrow "-&gt;" counts as a cause signal, so arrow notation in any text satisfies the
    /// first half of the cause-effect rule.
    /// </summary>
    private static readonly string[] CauseSignals = new[]
    {
        "cause-effect", "cause effect", "cause/effect", "ursache", "folge",
        "consequence", "->", "cause", "effect",
        "cause consequence", "causa efecto", "causa conseguenza", "causa efeito",
        "przyczyna skutek", "pricina nasledek", "原因", "结果", "因果", "原因", "結果", "因果"
    };
    private static readonly string[] ThesisEvidenceSignals = new[]
    {
        "thesis evidence explanation", "thesis-evidence-explanation", "claim evidence explanation",
        "these beleg erklarung", "claim", "evidence",
        "these preuve explication", "tesis evidencia explicacion", "tesi prova spiegazione",
        "tese evidencia explicacao", "teza dowod wyjasnienie", "teze dukaz vysvetleni",
        "论点 证据 解释", "主張 根拠 説明"
    };
    /// <summary>
    /// Used twice: for content matches at confidence 74, and for the title-only fallback at 58.
    /// </summary>
    private static readonly string[] ComparisonSignals = new[]
    {
        "comparison table", "vergleichstabelle", "compare", "contrast", "vergleich",
        "criteria", "kriterien", "tableau comparatif", "comparer", "contraster",
        "tabla comparativa", "comparar", "contrastar", "tabella comparativa", "confronto",
        "tabela comparativa", "comparacao", "tabela porownawcza", "porownaj",
        "srovnavaci tabulka", "srovnej", "对比表", "比较表", "比較表", "比較"
    };
    /// <summary>
    /// Also used for the title-only fallback. Entries as short as "date" and "event" match inside
    /// longer words.
    /// </summary>
    private static readonly string[] TimelineSignals = new[]
    {
        "timeline", "zeitstrahl", "chronology", "chronologie", "dates", "events",
        "date", "event", "jahr", "ereignis", "frise chronologique", "chronologie",
        "linea de tiempo", "cronologia", "linea del tempo", "linha do tempo",
        "oś czasu", "os czasu", "chronologia", "casova osa", "时间线", "年表",
        "タイムライン", "年表"
    };
    /// <summary>
    /// Short entries such as "board", "tafel" and "quadro" make this rule fire on any text that
    /// reaches it and contains them.
    /// </summary>
    private static readonly string[] BoardPlanSignals = new[]
    {
        "board plan", "tafelbild", "board-ready", "lesson question", "leitfrage",
        "key terms", "board", "tafel", "plan de tableau", "tableau noir",
        "plan de pizarra", "pizarra", "schema alla lavagna", "lavagna", "plano de quadro",
        "quadro", "plan tablicy", "tablica", "plan tabule", "tabule", "板书", "黑板设计",
        "板書", "黒板"
    };
    private static readonly string[] NotebookEntrySignals = new[]
    {
        "notebook entry", "hefteintrag", "merksatz", "rule box", "copyable note",
        "lernnotiz", "trace ecrite", "cahier", "entrada de cuaderno", "apunte",
        "voce di quaderno", "appunto", "entrada no caderno", "notatka do zeszytu",
        "zapis do zeszytu", "zapis do sesitu", "笔记", "课堂笔记", "ノート", "まとめ"
    };
    private static readonly string[] ExplanationSignals = new[]
    {
        "explanation", "erklarung", "what is", "was ist", "explains", "explain",
        "explication", "qu'est-ce que", "explicacion", "que es", "spiegazione",
        "cos'e", "explicacao", "o que e", "wyjasnienie", "co to jest", "vysvetleni",
        "co je", "解释", "什么是", "説明", "とは"
    };
    private static readonly string[] MatchingSignals = new[]
    {
        "matching", "zuordnung", "match pairs", "connect", "verbinde", "two-sided",
        "appariement", "associer", "relier", "emparejar", "relacionar",
        "abbinamento", "collega", "correspondencia", "dopasowanie", "polacz",
        "prirazovani", "spoj", "匹配", "连线", "マッチング", "対応"
    };
    private static readonly string[] ShortAnswerSignals = new[]
    {
        "short answer", "kurzantwort", "answer briefly", "beantworte kurz",
        "reponse courte", "respuesta corta", "risposta breve", "resposta curta",
        "krotka odpowiedz", "kratka odpoved", "简答", "短答"
    };
    /// <summary>
    /// Like ShortAnswerSignals, these count only when the raw student text has at least three
    /// numbered lines.
    /// </summary>
    private static readonly string[] OpenQuestionSignals = new[]
    {
        "open questions", "offene fragen", "answer in complete sentences", "begrunde",
        "questions ouvertes", "preguntas abiertas", "domande aperte", "perguntas abertas",
        "pytania otwarte", "otevrene otazky", "开放性问题", "記述問題"
    };

    /// <summary>
    /// Lookups through ResolveKindFromMetadata normalize each key and test containment. A new key
    /// therefore also matches any value that contains it. Longer keys are tried first, so a more
    /// specific key wins over a shorter key that it contains.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> SkeletonKindMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["fill-in-the-gap"] = "GapFill",
        ["gap-fill"] = "GapFill",
        ["gap-fill-cloze-v0"] = "GapFill",
        ["multiple-choice"] = "MultipleChoice",
        ["multiple-choice-v0"] = "MultipleChoice",
        ["matching"] = "Matching",
        ["matching-v0"] = "Matching",
        ["true-false-not-in-text-v0"] = "TrueFalse",
        ["true-false"] = "TrueFalse",
        ["short-answer-questions-v0"] = "ShortAnswer",
        ["open-questions-v0"] = "OpenQuestions",
        ["who-says-what-v0"] = "WhoSaysWhat",
        ["sequencing-v0"] = "Sequencing",
        ["note-taking-table-v0"] = "NoteTakingTable",
        ["explanation-v0"] = "Explanation",
        ["notebook-entry-v0"] = "NotebookEntry",
        ["board-plan-v0"] = "BoardPlan",
        ["timeline-v0"] = "Timeline",
        ["timeline"] = "Timeline",
        ["comparison-table-v0"] = "ComparisonTable",
        ["comparison-table"] = "ComparisonTable",
        ["source-profile-v0"] = "SourceProfile",
        ["cause-effect-chain-v0"] = "CauseEffectChain",
        ["thesis-evidence-explanation-v0"] = "ThesisEvidenceExplanation",
        ["graduated-hints-v0"] = "GraduatedHints",
        ["three-level-version-v0"] = "ThreeLevelVersion"
    };
}
