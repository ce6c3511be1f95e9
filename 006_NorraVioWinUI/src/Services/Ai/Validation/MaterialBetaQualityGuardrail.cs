/*
 * Checks a structured AI material draft against rules for its material family, chosen from request
 * parameters, and records blocking errors with repair instructions. Validate is the entry point.
 * Teacher-primary requests are checked only on their primary section and return early. Other
 * requests are checked according to IntendedSkeletonId, using the public helpers for sequence
 * labels, note tables, thesis fields and comparison tables. Every failure goes through one local
 * function that marks the result invalid and rebuilds the repair instruction from all messages so
 * far. A separate method turns LaTeX arrows into Unicode arrows.
 */
using System.Text.RegularExpressions;
using NorraVio.WinUI.Models.Ai;
using NorraVio.WinUI.Models.Ai.Structured;
using NorraVio.WinUI.Models.Ai.Validation;
using NorraVio.WinUI.Services.Ai.Prompting.Common;

namespace NorraVio.WinUI.Services.Ai.Validation;

/// <summary>Executable contracts for the beta-critical Material families.</summary>
public static class MaterialBetaQualityGuardrail
{
    /// <summary>
    /// True when any one of three parameters matches: the Teacher audience, the board-plan
    /// skeleton, or the image-prompt or create-solution wizard. A missing parameter reads as an
    /// empty string, so it never matches.
    /// </summary>
    public static bool IsTeacherPrimary(AiTaskRequest request) =>
        Value(request, "MaterialAudience") == "Teacher" || Value(request, "IntendedSkeletonId") == "board-plan-v0" ||
        Value(request, "WizardId") is "image-prompt" or "create-solution";

    /// <summary>
    /// The result starts valid with Info severity. Outside the teacher branch the checks do not
    /// stop at the first failure, so several reason codes can build up in one call.
    /// </summary>
    public static AiOutputQualityGuardrailResult Validate(AiStructuredMaterialOutput draft, AiTaskRequest request)
    {
        var result = new AiOutputQualityGuardrailResult { IsValid = true, Severity = "Info", ValidatorsRun = ["MaterialBetaQuality"] };
        // Each reason code is stored only once, but every call still adds its message. So several
        // sequencing issues under one code each add text, and SuggestedRepairInstruction always
        // joins every message with spaces.
        void Error(string reason, string instruction)
        {
            result.IsValid = false; result.Severity = "Error";
            if (!result.ReasonCodes.Contains(reason)) { result.ReasonCodes.Add(reason); result.BlockingReasonCodes.Add(reason); }
            result.Messages.Add(instruction); result.RepairRecommended = true; result.RepairMode = "FullOutputRepair";
            result.SuggestedRepairInstruction = string.Join(" ", result.Messages);
        }

        var skeleton = Value(request, "IntendedSkeletonId");
        // This check runs before the teacher branch, so it applies to every request. The parameter
        // must equal bool.TrueString ("True") exactly; a lowercase "true" still raises the error.
        if (Value(request, "WizardId") == "crossword-maker" && Value(request, "CrosswordLayoutBuilt") != bool.TrueString)
            Error("CrosswordLayoutUnavailable", "Return distinct ANSWER | CLUE pairs only, using the exact requested count and source-grounded words sharing letters. A connected crossword layout could not be built; a clue list alone is not a complete crossword.");
        if (IsTeacherPrimary(request))
        {
            // The create-solution wizard puts its material in Solution; every other
            // teacher-primary request is checked on TeacherNotes.
            var primary = Value(request, "WizardId") == "create-solution" ? draft.Solution : draft.TeacherNotes;
            if (string.IsNullOrWhiteSpace(primary)) Error("MissingTeacherPrimaryMaterial", "The requested teacher material is missing. Return it in the requested primary section.");
            else
            {
                // Each area name must start a line, either alone or followed by a colon, matched
                // case-insensitively. The plan also needs one arrow form and one bracketed node on
                // a single line. For example, "LEFT: [Cause] → [Effect]" meets the arrow and node
                // rules, but CENTER, RIGHT and BOTTOM headings are still needed.
                if (skeleton == "board-plan-v0" && (!new[] { "LEFT", "CENTER", "RIGHT", "BOTTOM" }.All(area => Regex.IsMatch(primary, $@"(?im)^[ \t]*{area}(?:[ \t]*:|[ \t]*$)")) ||
                    !Regex.IsMatch(primary, @"→|↓|->|=>") || !Regex.IsMatch(primary, @"\[[^\]\r\n]+\]")))
                {
                    Error("BoardPlanSpatialLayoutMissing", "Return a spatial board plan with LEFT, CENTER, RIGHT and BOTTOM areas, bracketed nodes and arrows. Use short fragments.");
                }
                else if (Value(request, "WizardId") == "image-prompt" && Regex.IsMatch(primary, @"(?i)\b(?:students|pupils|learners)\s+(?:write|formulate|create|should|must)|\byour task\b|\bwrite\s+(?:an?\s+)?image.generation\s+prompt\b"))
                    Error("ImagePromptStudentTaskDrift", "Return the actual teacher image-generation prompt, not an assignment telling students to write a prompt.");
            }
            // Returning here means teacher-primary drafts never reach the student-page checks
            // below.
            return result;
        }

        // Picks up numbers that start a line and are followed by "." or ")", whitespace and text.
        // For example, "3) The river" gives "3", but "3.5 km" gives nothing because whitespace
        // must follow the dot.
        static List<string> Ids(string text) => Regex.Matches(text, @"(?m)^\s*(\d+)[.)]\s+\S").Select(static f => f.Groups[1].Value).ToList();
        // Each issue text becomes its own message, all under a single reason code.
        if (skeleton == "sequencing-v0")
            foreach (var issue in SequenceLabelIssues(draft.StudentPage ?? "", draft.Solution ?? "", request.IncludeSolutions))
                Error("SequencingLabelPermutationInvalid", issue);
        if (skeleton == "true-false-not-in-text-v0")
        {
            var studentIds = Ids(StudentTaskTextScope.Extract(draft.StudentPage));
            var solutionIds = Ids(draft.Solution ?? "");
            // Fails on no IDs, duplicate IDs, or a count other than a positive RequestedItemCount.
            // When solutions are requested, the solution IDs must also be unique and form the same
            // set. Order is not compared: student 1,2,3 with solution 1,3,2 passes.
            if (studentIds.Count == 0 || studentIds.Distinct().Count() != studentIds.Count ||
                (request.RequestedItemCount > 0 && studentIds.Count != request.RequestedItemCount) ||
                (request.IncludeSolutions && (solutionIds.Count != studentIds.Count || solutionIds.Distinct().Count() != solutionIds.Count || !studentIds.ToHashSet().SetEquals(solutionIds))))
                Error("TrueFalseExactItemAlignment", "Return exactly the requested number of numbered source-based statements and correspondingly numbered classifications, without duplicate or missing item IDs.");
        }
        // The note-table comparison runs only when solutions are requested.
        if (skeleton == "note-taking-table-v0" && request.IncludeSolutions && !NoteTableMatches(draft.StudentPage ?? "", draft.Solution ?? ""))
            Error("NoteTakingStudentSolutionFieldsMismatch", "Student and solution tables must have exactly the same rows, columns and field labels. Leave student blanks; complete every solution cell.");
        // A Markdown separator row is required, meaning a line made only of pipes, spaces, colons
        // and dashes, such as "|---|:--:|".
        if (skeleton == "comparison-table-v0" && !Regex.IsMatch(draft.StudentPage ?? "", @"(?m)^\s*\|[ \t:|\-]+\|[ \t]*$"))
            Error("ComparisonMarkdownTableMissing", "Use a real Markdown pipe table with a header, separator, and all criterion rows in Student Page; retain completed values or intentional blanks according to the selected mode.");
        // Overview mode rejects any line that starts with an English or German fill-in verb and
        // mentions a table on the same line.
        if (skeleton == "comparison-table-v0" && Value(request, "ComparisonMode") == "overview" && Regex.IsMatch(draft.StudentPage ?? "", @"(?im)^\s*(?:please\s+)?(?:fill(?:\s+in)?|complete|ergänz(?:e|en)|füll(?:e|en)|vervollständig(?:e|en))\b[^\r\n]*(?:table|tabelle)"))
            Error("ComparisonOverviewInstructionsMismatch", "Replace fill-in instructions with an instruction to read or discuss this completed comparison. Preserve the completed table.");
        if (skeleton == "comparison-table-v0" && Value(request, "ComparisonMode") == "overview" && ComparisonHasEmptyValues(draft.StudentPage ?? ""))
            Error("ComparisonOverviewHasBlanks", "Return the fully completed comparison in Student Page. Fill every value for every entity and criterion; remove fill-in instructions. Blanks are reserved for the explicit student-completion mode.");
        if (skeleton == "comparison-table-v0" && request.IncludeSolutions && (string.IsNullOrWhiteSpace(draft.Solution) || ComparisonHasEmptyValues(draft.Solution)))
            Error("ComparisonSolutionHasBlanks", "Complete every comparison value in Solutions, including the values left blank in the student task. Preserve exactly the same criteria and entities. Never copy student placeholders into the answer key.");
        // Runs in every comparison mode, so the criteria must line up even when neither mode
        // parameter is set.
        if (skeleton == "comparison-table-v0" && !ComparisonCriteriaMatch(draft.StudentPage ?? "", draft.Solution ?? "", request.RequestedItemCount, request.IncludeSolutions))
            Error("ComparisonCriteriaMismatch", "Preserve every requested criterion in Student Page and Solutions, in the same order with the same labels. A student blank is a missing value within a criterion, never an omitted criterion.");
        if (skeleton == "comparison-table-v0" && Value(request, "ComparisonMode") == "completion" && !ComparisonHasEmptyValues(draft.StudentPage ?? ""))
            Error("ComparisonCompletionHasNoBlanks", "Leave selected entity values as ____ in Student Page while retaining all criteria and entity labels. Fill every value in Solutions. Do not remove criteria to make a completion task.");
        if (skeleton == "thesis-evidence-explanation-v0" && !ThesisFieldsMatchMode(draft.StudentPage ?? "", Value(request, "ThesisEvidenceMode") == "student-claim", request.RequestedItemCount))
            Error("ThesisEvidenceModeMismatch", "Return one separately labelled Claim/Thesis, Evidence and Explanation field per set, using labels in the student language. In supplied-claim mode put an actual source-grounded claim in every Claim field. In student-claim mode leave every Claim field blank. In both modes leave every Evidence and Explanation field as ____ for students; completed models belong only in Solutions. Preserve the requested set count.");
        // The language name is compared to "French" ignoring case. Outside French, any "qui dit"
        // on the student page is treated as a leaked template.
        if (skeleton == "who-says-what-v0" && !string.Equals(LanguageContractBuilder.ResolveStudentTaskLanguageName(request), "French", StringComparison.OrdinalIgnoreCase) && Regex.IsMatch(draft.StudentPage ?? "", @"(?i)\bqui\s+dit\b"))
            Error("ForeignSpeakerTemplateLeak", "Translate the speaker task instruction into the selected student language. Do not use Qui dit outside French.");
        return result;
    }

    public static IReadOnlyList<string> SequenceLabelIssues(string student, string solution, bool solutions)
    {
        // A label is one capital letter or a number at the start of a line, optionally after a
        // bullet or opening bold marker. Each call returns at most one issue, the first rule
        // broken.
        var ids = Regex.Matches(student, @"(?m)^\s*(?:[-*]\s*)?(?:\*\*)?([A-Z]|\d+)[.)]\s+\S").Select(m => m.Groups[1].Value).ToList();
        if (ids.Count == 0) return ["No student item labels found."];
        if (ids.Distinct().Count() != ids.Count) return ["Student item labels contain duplicates."];
        if (!solutions) return [];
        // If every label is a letter, the solution is searched for a chain of letters; otherwise
        // for a chain of numbers. A chain needs at least two labels joined by comma, semicolon,
        // arrow, dash or ">".
        var pattern = ids.All(l => l.Length == 1 && char.IsLetter(l[0])) ? @"\b[A-Z](?:\s*(?:,|;|→|>|->|–|-)\s*[A-Z])+\b" : @"\b\d+(?:\s*(?:,|;|→|>|->|–|-)\s*\d+)+\b";
        var matches = Regex.Matches(solution, pattern);
        // Exactly one chain is allowed. A solution holding both "1, 2" and "3 → 4" gives two
        // matches and is rejected.
        if (matches.Count != 1) return ["Solution must contain exactly one complete item order."];
        var order = Regex.Matches(matches[0].Value, @"\b(?:[A-Z]|\d+)\b").Select(m => m.Value).ToList();
        // The chain must be a permutation of the student labels. With labels A,B,C, "C → A → B"
        // passes, while "C → A" fails the count check.
        return order.Count != ids.Count || order.Distinct().Count() != order.Count || !ids.ToHashSet().SetEquals(order)
            ? ["Every student item label must occur exactly once in the solution order: no duplicates, missing or unknown labels."] : [];
    }

    public static bool NoteTableMatches(string student, string solution)
    {
        // Separator rows are dropped, the outer pipes are trimmed, and each row is split into
        // trimmed cells.
        List<string[]> Rows(string text) => text.Split('\n').Where(l => l.Trim().StartsWith('|') && !Regex.IsMatch(l, @"^\s*\|[\s|:\-]+$")).Select(l => l.Trim().Trim('|').Split('|').Select(d => d.Trim()).ToArray()).ToList();
        var studentRows = Rows(student); var solutionRows = Rows(solution);
        // Table mode applies when the student text has a header plus at least one body row. Row
        // counts and per-row cell counts must match, headers must be identical, and first cells
        // must match row by row. Every solution body cell must be filled. Blank markers (two or
        // more underscores, or empty brackets) must appear in the student text and nowhere in the
        // solution.
        if (studentRows.Count > 1)
            return studentRows.Count == solutionRows.Count && studentRows.Zip(solutionRows).All(pair => pair.First.Length == pair.Second.Length) &&
                studentRows[0].SequenceEqual(solutionRows[0]) && studentRows.Skip(1).Zip(solutionRows.Skip(1)).All(pair => pair.First[0] == pair.Second[0]) &&
                solutionRows.Skip(1).All(row => row.All(cell => !string.IsNullOrWhiteSpace(cell))) && Regex.IsMatch(student, @"_{2,}|\[\s*\]") && !Regex.IsMatch(solution, @"_{2,}|\[\s*\]");
        // Without a table, the text before the first colon on each line is a field label, after an
        // optional bullet or number. For example, "- Date: ____" gives "Date".
        static List<string> Fields(string text) => Regex.Matches(text, @"(?m)^\s*(?:[-*]|\d+[.)])?\s*([^:\r\n]+):\s*[^\r\n]*").Select(static m => m.Groups[1].Value.Trim()).ToList();
        var fields = Fields(student);
        // Needs at least one field, the same label sequence in both texts, and blank markers only
        // on the student side.
        return fields.Count > 0 && fields.SequenceEqual(Fields(solution)) && Regex.IsMatch(student, @"_{2,}|\[\s*\]") && !Regex.IsMatch(solution, @"_{2,}|\[\s*\]");
    }

    public static bool ThesisFieldsMatchMode(string student, bool studentClaim, int requestedCount)
    {
        // Recognises claim, evidence and explanation labels in several languages, with optional
        // bullets, numbering and bold markers. The value is the rest of the line.
        var fields = Regex.Matches(student, @"(?im)^\s*(?:[-*]\s+|\d+[.)][ \t]+)?(?:\*\*)?(?<label>Claim(?:\s*/\s*Thesis)?|Thesis(?:\s*/\s*Claim)?|These(?:\s*/\s*Claim)?|Behauptung|Thèse|Tesis|Evidence(?:\s*/[^:\r\n*]+)?|Beleg(?:e)?|Beweis|Preuve|Evidencia|Explanation|Erklärung|Explication|Explicación)\s*(?:\*\*)?[ \t]*:[ \t]*(?:\*\*)?[ \t]*(?<value>[^\r\n]*)")
            .Select(m => (Label: m.Groups["label"].Value, Value: m.Groups["value"].Value.Trim())).ToList();
        var claims = fields.Where(f => Regex.IsMatch(f.Label, @"(?i)^(?:claim|thesis|these|behauptung|thèse|tesis)")).ToList();
        var evidence = fields.Where(f => Regex.IsMatch(f.Label, @"(?i)^(?:evidence|beleg|beweis|preuve|evidencia)")).ToList();
        var explanations = fields.Where(f => Regex.IsMatch(f.Label, @"(?i)^(?:explanation|erklärung|explication|explicación)")).ToList();
        // A page with no recognised fields passes. Otherwise: at least one claim, the requested
        // count when it is positive, and equal claim, evidence and explanation counts. Claims are
        // blank exactly in student-claim mode, and evidence and explanations are always blank. For
        // example, a count of 2 in student-claim mode with two of each field, all "____", returns
        // true.
        return fields.Count == 0 || (claims.Count > 0 && (requestedCount <= 0 || claims.Count == requestedCount) && evidence.Count == claims.Count && explanations.Count == claims.Count &&
            claims.All(f => Empty(f.Value) == studentClaim) && evidence.All(f => Empty(f.Value)) && explanations.All(f => Empty(f.Value)));
        // Blank means only whitespace, underscores, brackets, dots, ellipses, asterisks or
        // hyphens; an empty string counts as blank.
        static bool Empty(string value) => Regex.IsMatch(value, @"^[\s_\[\].…*\-]*$");
    }

    public static bool ComparisonHasEmptyValues(string student)
    {
        var rows = student.Split('\n').Where(l => l.Trim().StartsWith('|') && !Regex.IsMatch(l, @"^\s*\|[\s|:\-]+$")).Select(l => l.Trim().Trim('|').Split('|')).ToList();
        // Skips the header row and each row's first cell, then flags any cell that looks blank or
        // contains "__" or "[]". A bullet line such as "- Price: ___" also counts as an empty
        // value.
        return rows.Skip(1).Any(row => row.Skip(1).Any(cell => Regex.IsMatch(cell.Trim(), @"^[\s_\[\].…\-]*$|_{2,}|\[[ \t]*\]")))
            || Regex.IsMatch(student, @"(?m)^[ \t]*[-*][ \t]+[^:\r\n]+:[ \t]*[_.…\[\] \t]*$");
    }

    public static bool ComparisonCriteriaMatch(string student, string solution, int requestedCount, bool includeSolutions)
    {
        List<string> Criteria(string text)
        {
            var rows = text.Split('\n').Where(l => l.Trim().StartsWith('|') && !Regex.IsMatch(l, @"^\s*\|[\s|:\-]+$")).Select(l => l.Trim().Trim('|').Split('|')[0].Trim()).ToList();
            // With a header and body rows, the criteria are the first cells of the body rows.
            // Otherwise they come from lines labelled Criterion in one of four languages.
            return rows.Count > 1 ? rows.Skip(1).ToList()
                : Regex.Matches(text, @"(?im)^[ \t]*(?:[-*][ \t]+|\d+[.)][ \t]+)?(?:\*\*)?(?:Kriterium|Criterion|Critère|Criterio)[ \t]*:[ \t]*(?<label>[^\r\n]+)")
                    .Select(static m => m.Groups["label"].Value.Trim().Trim('*').Trim()).ToList();
        }
        var criteria = Criteria(student); var solutionCriteria = Criteria(solution);
        // Passes when neither text has criteria. Otherwise the student criteria must be non-empty
        // and unique, match a positive requested count, and equal the solution sequence when
        // solutions are included. Student criteria missing while the solution has some fails.
        return (criteria.Count == 0 && solutionCriteria.Count == 0) || (criteria.Count > 0 && criteria.Distinct().Count() == criteria.Count &&
               (requestedCount <= 0 || criteria.Count == requestedCount) && (!includeSolutions || criteria.SequenceEqual(solutionCriteria)));
    }

    /// <summary>Converts LaTeX arrow commands into Unicode arrows.</summary>
    public static string NormalizeBoardPlanArrows(string text)
    {
        // Matches the arrow command both inside dollar math delimiters and bare, so
        // "$\rightarrow$" leaves no stray dollar signs.
        text = Regex.Replace(text, @"\$\s*\\rightarrow\s*\$|\\rightarrow\b", "→");
        return Regex.Replace(text, @"\$\s*\\downarrow\s*\$|\\downarrow\b", "↓");
    }

    /// <summary>
    /// A missing key gives an empty string, so comparisons with parameter values never meet null.
    /// </summary>
    private static string Value(AiTaskRequest request, string key) => request.Parameters.GetValueOrDefault(key) ?? "";
}
