/*
 * Checks a generated structured teaching-material draft against its request and returns a result
 * with reason codes, messages, a severity and optional repair advice. Validate runs a fixed
 * sequence of checks: title, missing student page, solution presence, duplicate student and
 * solution text, teacher-notes-only output, generic warnings, filler runs, formal German address,
 * mixed French address, worksheet headers and forbidden terms. Each finding goes through Add,
 * which only ever raises Severity and marks Error findings as blocking. Some findings go to the
 * suppressed lists instead of being reported. Validity is derived from the final severity, and a
 * full-output repair is chosen when the blocking codes include a missing student page or
 * teacher-only output.
 */
using System.Linq;
using System.Text.RegularExpressions;
using NorraVio.WinUI.Models.Ai;
using NorraVio.WinUI.Models.Ai.Structured;
using NorraVio.WinUI.Models.Ai.Validation;
using NorraVio.WinUI.Services.Ai.Prompting.Common;

namespace NorraVio.WinUI.Services.Ai.Validation;

/// <summary>
/// Holds no instance state; every field is static readonly, so validation depends only on the draft
/// and request passed in.
/// </summary>
public sealed class GenericMaterialDraftQualityGuardrail : IAiOutputQualityGuardrail
{
    /// <summary>
    /// Matches a line made only of one to four label words, optionally bullet-prefixed, each
    /// optionally followed by a colon and a blank of two or more underscores, two or more dots, or
    /// bracketed text, e.g. "Name: ____ Date: ____". Lines are passed through
    /// NormalizeAccentsForHeaderDetection first.
    /// </summary>
    private static readonly Regex WorksheetHeaderLineRegex = new(
        @"(?i)^\s*(?:[-*]\s*)?(?:(?:nom|prenom|prenom|prÃƒÂ©nom|name|surname|class|classe|date)\s*:?\s*(?:_{2,}|\.{2,}|\[[^\]]*\])?\s*){1,4}$",
        RegexOptions.Compiled);
    /// <summary>
    /// Substrings searched case-insensitively in the material type, wizard id and wizard title; any
    /// hit makes the request student-facing, so an empty student page becomes an Error. Short
    /// fragments such as "text" or "task" match broadly, e.g. "Text Comprehension".
    /// </summary>
    private static readonly string[] StudentFacingMaterialFragments =
    {
        "reading", "question", "comprehension", "multiple", "choice", "fill", "gap", "matching", "worksheet", "task", "support", "board", "text"
    };
    /// <summary>
    /// A draft warning containing any of these phrases, case-insensitively, is reported as a
    /// generic prompt reminder instead of a material-specific warning.
    /// </summary>
    private static readonly string[] GenericWarningFragments =
    {
        "warnings should contain only real warnings",
        "do not include private student data",
        "follow the teacher",
        "return valid json",
        "if context is insufficient"
    };

    /// <summary>
    /// Returns true unconditionally, for every material type and task kind.
    /// </summary>
    public bool CanValidate(string materialType, string taskKind) => true;

    public AiOutputQualityGuardrailResult Validate(AiStructuredMaterialOutput draft, AiTaskRequest request)
    {
        // GetParameter yields null for absent or blank values; the empty-string fallback gives
        // later joins and Contains calls a non-null value.
        var materialType = GetParameter(request, "MaterialType") ?? string.Empty;
        var studentPage = draft.StudentPage?.Trim() ?? string.Empty;
        var solution = draft.Solution?.Trim() ?? string.Empty;
        // The policy decides whether a solution is expected; its required and optional part
        // summaries are copied into the result for reporting.
        var outputPolicy = AiOutputPartOptions.FromRequest(request);
        // Teacher notes and didactic remarks joined with blanks skipped; used only to detect
        // output where teacher text stands in for the student page.
        var teacherText = string.Join(
            Environment.NewLine,
            new[] { draft.TeacherNotes, draft.DidacticRemarks }.Where(value => !string.IsNullOrWhiteSpace(value)));

        // Starts as valid Info; Add can only raise Severity, and IsValid is recomputed from it
        // just before returning.
        var result = new AiOutputQualityGuardrailResult
        {
            IsValid = true,
            Severity = "Info",
            MaterialType = materialType,
            RequestedItemCount = request.RequestedItemCount,
            RequestedSecondaryItemCount = request.SecondaryItemCount,
            GuardrailRequiredParts = outputPolicy.RequiredPartsSummary,
            GuardrailOptionalParts = outputPolicy.OptionalPartsSummary,
            ValidatorsRun = new() { "GenericMaterialDraft" }
        };

        if (string.IsNullOrWhiteSpace(draft.Title))
        {
            Add(result, "Warning", "MissingTitle", "title is missing.");
        }
        else if (IsDedicatedMicroWizardIntent(request) && IsBroadRouteTitle(draft.Title))
        {
            Add(result, "Warning", "MicroWizardTitleUsesBroadRouteName", "dedicated Micro-Wizard title uses a broad route name instead of the selected task title.");
        }

        if (IsStudentFacingMaterial(materialType, request))
        {
            if (string.IsNullOrWhiteSpace(studentPage))
            {
                Add(result, "Error", "MissingStudentPage", "student task appears incomplete.");
            }
        }

        // Solutions requested and missing gives a Warning; not requested and missing is recorded
        // as suppressed; not requested but present records nothing.
        if (outputPolicy.IncludeSolutions)
        {
            if (string.IsNullOrWhiteSpace(solution))
            {
                Add(result, "Warning", "MissingSolution", "solution section is missing.");
            }
        }
        else if (string.IsNullOrWhiteSpace(solution))
        {
            SuppressMissingSolution(result);
        }

        // Whitespace and case are ignored, so "A  b\nC" and "ab c" count as identical.
        if (!string.IsNullOrWhiteSpace(studentPage) &&
            !string.IsNullOrWhiteSpace(solution) &&
            NormalizeForComparison(studentPage) == NormalizeForComparison(solution))
        {
            Add(result, "Warning", "DuplicateStudentAndSolution", "student page and solution appear to be identical.");
        }

        // Independent of the student-facing check, so this Error is raised even for
        // MaterialVariation requests whenever the page is empty but teacher text exists.
        if (string.IsNullOrWhiteSpace(studentPage) && !string.IsNullOrWhiteSpace(teacherText))
        {
            Add(result, "Error", "TeacherNotesOnlyOutput", "teacher notes appear to replace the student task.");
        }

        if (draft.Warnings is not null &&
            draft.Warnings.Any(warning => GenericWarningFragments.Any(fragment =>
                warning.Contains(fragment, StringComparison.OrdinalIgnoreCase))))
        {
            Add(result, "Warning", "GenericPromptReminderInWarnings", "warnings contain generic prompt reminders rather than material-specific warnings.");
        }

        // Computed up front but only consumed after the German address check.
        var addressMetrics = AnalyzeFrenchInstructionAddress(studentPage);
        // Only runs of 128 or more underscores or dots count as excessive; a run of 127 passes.
        if (Regex.IsMatch(studentPage, @"_{128,}|\.{128,}"))
        {
            Add(result, "Error", "ExcessiveResponseSpaceRepetition", "Generated response space contains excessive repeated filler characters.");
            // Later checks can overwrite these repair fields; the German address check and the
            // final full-output repair both replace SuggestedRepairInstruction.
            result.RepairRecommended = true;
            result.SuggestedRepairInstruction = "Keep the complete educational task and requested solution. Replace excessive underscore/dot filler with at most 40 characters per response line or a compact blank table. Do not spend the output budget on repeated filler. Return the same output schema.";
        }

        // Either the resolved task language or the resolved instruction language being "German" is
        // enough to run the formal-address check.
        if (LanguageContractBuilder.ResolveStudentTaskLanguageName(request) == "German" ||
            request.ResolvedStudentInstructionLanguage == "German")
        {
            if (HasFormalGermanInstruction(studentPage))
            {
                Add(result, "Error", "FormalGermanStudentAddress", "Generated student instructions use formal German address.");
                result.RepairRecommended = true;
                result.SuggestedRepairInstruction = "Rewrite generated German student instructions with du/dich/dir/dein for individuals or ihr/euch/euer for pairs/groups/classes. Keep the social form consistent. Preserve quoted/source text verbatim. Return the same output schema.";
            }
        }

        // Address metrics are copied whether or not they are mixed, so the detected forms and
        // suppression reason are always reported.
        result.AddressStyleCheckedInstructionLinesOnly = true;
        result.AddressStyleDetectedForms = string.Join(", ", addressMetrics.Forms);
        result.AddressStyleWarningSuppressedReason = addressMetrics.SuppressReason;
        if (addressMetrics.Mixed)
        {
            // For sectioned plain-text multiple-choice requests the mixed-address finding goes
            // only into the suppressed lists and does not raise severity.
            if (IsSectionedPlainTextMultipleChoiceRequest(request))
            {
                result.AddressStyleWarningSuppressedReason = "SuppressedForMultipleChoiceTestSectionedPlainText";
                result.SuppressedReasonCodes.Add("InstructionAddressingStyleInconsistent");
                result.SuppressedMessages.Add("student-facing instructions appear to mix singular and plural French address forms.");
            }
            else
            {
                Add(result, "Warning", "InstructionAddressingStyleInconsistent", "student-facing instructions appear to mix singular and plural French address forms.");
            }
        }

        // Skipped when the request names a note-taking or information-completion skeleton.
        if (!IsNoteTakingSkeleton(request) && HasLeadingWorksheetHeader(studentPage))
        {
            Add(result, "Warning", "StandaloneMaterialWorksheetHeaderLeakage", "standalone material includes worksheet-style name/date header fields.");
        }

        var forbiddenHits = FindForbiddenContentHits(draft, request);
        if (forbiddenHits.Count > 0)
        {
            // The message lists at most five of the matched terms.
            Add(result, "Warning", "ForbiddenContentPresent", $"must-not-have content appears in generated student, solution, or vocabulary content: {string.Join(", ", forbiddenHits.Take(5))}.");
        }

        // Any Error-level finding makes the draft invalid, however many Warnings there are.
        result.IsValid = !string.Equals(result.Severity, "Error", StringComparison.OrdinalIgnoreCase);
        // Only these two blocking codes switch RepairMode to full output repair; other Errors keep
        // the repair instruction set by their own check.
        if (!result.IsValid &&
            result.BlockingReasonCodes.Any(reason => reason == "MissingStudentPage" || reason == "TeacherNotesOnlyOutput"))
        {
            result.RepairRecommended = true;
            result.RepairMode = "FullOutputRepair";
            result.SuggestedRepairInstruction = "Restore the complete requested primary material in Student Page. Teacher notes cannot replace student content. Preserve source facts and output options.";
        }

        return result;
    }

    /// <summary>
    /// Returns true when any line, other than a '&gt;' blockquote line, contains one of the listed
    /// imperative verbs followed by the word "Sie", e.g. "Beschreiben Sie das Bild." Splitting is
    /// on '\n' only; a trailing '\r' does not affect the word-boundary match.
    /// </summary>
    public static bool HasFormalGermanInstruction(string text)
    {
        var formalVerbPattern = @"\b(?:[Bb]eschreiben|[Ee]rklären|[Nn]ennen|[Zz]eichnen|[Bb]egründen|[Aa]nalysieren|[Ll]esen|[Bb]earbeiten|[Vv]ergleichen|[Ww]ählen|[Ss]chreiben|[Kk]reuzen|[Ee]rgänzen|[Dd]iskutieren|[Ff]ormulieren|[Pp]rüfen|[Oo]rdnen|[Ss]tellen)\s+Sie\b";
        foreach (var rawLine in (text ?? string.Empty).Split('\n'))
        {
            var line = rawLine;
            if (line.TrimStart().StartsWith('>'))
                continue;
            // Removes text between opening and closing quotation marks, so a quoted source
            // sentence with a formal verb is not counted; a line with an unmatched quote is left
            // unchanged.
            var lineWithoutQuotes = Regex.Replace(line, "[\"„“«][^\"“”»]*[\"“”»]", "");
            if (Regex.IsMatch(lineWithoutQuotes, formalVerbPattern))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Terms come from MustNotHave and the ForbiddenContent and MustNotInclude parameters,
    /// deduplicated case-insensitively. Only the student page, solution and vocabulary are
    /// searched, by plain substring, so "war" would also hit "award".
    /// </summary>
    private static IReadOnlyList<string> FindForbiddenContentHits(
        AiStructuredMaterialOutput draft,
        AiTaskRequest request)
    {
        var terms = ParseForbiddenTerms(request.MustNotHave)
            .Concat(ParseForbiddenTerms(GetParameter(request, "ForbiddenContent")))
            .Concat(ParseForbiddenTerms(GetParameter(request, "MustNotInclude")))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (terms.Count == 0)
        {
            return Array.Empty<string>();
        }

        var generated = string.Join(Environment.NewLine,
            new[]
            {
                draft.StudentPage,
                draft.Solution,
                draft.Vocabulary is null ? null : string.Join(Environment.NewLine, draft.Vocabulary)
            }.Where(value => !string.IsNullOrWhiteSpace(value)));
        return terms
            .Where(term => generated.Contains(term, StringComparison.OrdinalIgnoreCase))
            .ToList();
    }

    /// <summary>
    /// Splits on commas, semicolons and line breaks, strips surrounding quotes, dots and colons,
    /// and keeps terms of 2 to 80 characters; e.g. "\"violence\", x; politics." yields "violence"
    /// and "politics", while "x" is dropped.
    /// </summary>
    private static IEnumerable<string> ParseForbiddenTerms(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return Array.Empty<string>();
        }

        return value.Split(new[] { ',', ';', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(term => term.Trim().Trim('"', '\'', '.', ':'))
            .Where(term => term.Length >= 2 && term.Length <= 80);
    }

    /// <summary>
    /// MaterialVariation requests are never student-facing, so MissingStudentPage is not raised for
    /// them.
    /// </summary>
    private static bool IsStudentFacingMaterial(string materialType, AiTaskRequest request)
    {
        if (request.TaskKind == AiTaskKind.MaterialVariation)
        {
            return false;
        }

        var combined = string.Join(" ", new[]
        {
            materialType,
            GetParameter(request, "WizardId"),
            GetParameter(request, "WizardTitle")
        }.Where(value => !string.IsNullOrWhiteSpace(value)));
        return StudentFacingMaterialFragments.Any(fragment =>
            combined.Contains(fragment, StringComparison.OrdinalIgnoreCase));
    }

    private static bool IsDedicatedMicroWizardIntent(AiTaskRequest request) =>
        !string.IsNullOrWhiteSpace(GetParameter(request, "SourceRegistryMicroWizardId")) ||
        !string.IsNullOrWhiteSpace(GetParameter(request, "IntendedSkeletonId"));

    /// <summary>
    /// Exact case-insensitive match after trimming; longer titles that only contain these phrases
    /// are not flagged.
    /// </summary>
    private static bool IsBroadRouteTitle(string? title) =>
        string.Equals(title?.Trim(), "Listening Comprehension", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(title?.Trim(), "Text Comprehension", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(title?.Trim(), "Questions to the Text", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Looks only at lines before the first numbered or lettered item such as "1.", "b)" or "(C)",
    /// keeps likely instruction lines, and sorts them into singular and plural by keyword.
    /// </summary>
    private static FrenchAddressMetrics AnalyzeFrenchInstructionAddress(string studentPage)
    {
        if (string.IsNullOrWhiteSpace(studentPage))
        {
            return new(false, Array.Empty<string>(), "studentPage empty");
        }

        var instructionLines = studentPage
            .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .TakeWhile(line => !Regex.IsMatch(line, @"^\s*(?:\d+[\.\)]|[A-Fa-f][\.\)]|\([A-Fa-f]\))\s+\S"))
            .Where(IsLikelyInstructionLine)
            .ToList();
        if (instructionLines.Count == 0)
        {
            return new(false, Array.Empty<string>(), "No student-facing instruction lines detected.");
        }

        var instructionText = string.Join(" ", instructionLines);
        var forms = new List<string>();
        if (ContainsAny(instructionText, "Ecoute", "Écoute", "Lis ", "Reponds", "Réponds", "Choisis", "Complete ", "Complète "))
        {
            forms.Add("singular");
        }

        if (ContainsAny(instructionText, "Ecoutez", "Écoutez", "Lisez", "Repondez", "Répondez", "Choisissez", "Completez", "Complétez"))
        {
            forms.Add("plural");
        }

        // Mixed needs both forms; e.g. "Lis le texte." plus "Répondez aux questions." gives
        // singular and plural, so Mixed is true and the suppress reason is empty.
        return new(
            forms.Contains("singular", StringComparer.OrdinalIgnoreCase) &&
            forms.Contains("plural", StringComparer.OrdinalIgnoreCase),
            forms,
            forms.Count <= 1 ? "Instruction lines do not mix singular and plural address forms." : string.Empty);
    }

    /// <summary>
    /// Lines longer than 180 characters are treated as content; shorter lines need a whole-word
    /// French imperative to count.
    /// </summary>
    private static bool IsLikelyInstructionLine(string line)
    {
        if (line.Length > 180)
        {
            return false;
        }

        return Regex.IsMatch(line, @"(?i)\b(?:choisis|choisissez|lis|lisez|ecoute|écoute|ecoutez|écoutez|reponds|réponds|repondez|répondez|complete|complète|completez|complétez|coche|cochez|entoure|entourez|relie|reliez|classe|classez)\b");
    }

    /// <summary>
    /// Only the first three non-empty lines are checked, so header-like lines further down are not
    /// flagged.
    /// </summary>
    private static bool HasLeadingWorksheetHeader(string studentPage)
    {
        if (string.IsNullOrWhiteSpace(studentPage))
        {
            return false;
        }

        return studentPage
            .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Take(3)
            .Any(line => WorksheetHeaderLineRegex.IsMatch(NormalizeAccentsForHeaderDetection(line)));
    }

    /// <summary>
    /// Null parameters join as empty text; any of the three markers in any of the five values marks
    /// the request as note-taking.
    /// </summary>
    private static bool IsNoteTakingSkeleton(AiTaskRequest request)
    {
        var text = string.Join(" ", new[]
        {
            GetParameter(request, "IntendedSkeletonId"),
            GetParameter(request, "SourceRegistryMicroWizardId"),
            GetParameter(request, "WizardId"),
            GetParameter(request, "WizardTitle"),
            GetParameter(request, "TextComprehensionTaskType")
        });
        return text.Contains("note-taking", StringComparison.OrdinalIgnoreCase) ||
               text.Contains("note taking", StringComparison.OrdinalIgnoreCase) ||
               text.Contains("information completion", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Folds the listed accented sequences to plain "e", so the header regex matches label words
    /// whether or not they are accented.
    /// </summary>
    private static string NormalizeAccentsForHeaderDetection(string value) => value
        .Replace("é", "e", StringComparison.OrdinalIgnoreCase)
        .Replace("è", "e", StringComparison.OrdinalIgnoreCase)
        .Replace("ÃƒÂ©", "e", StringComparison.OrdinalIgnoreCase);

    private static bool ContainsAny(string value, params string[] needles) =>
        needles.Any(needle => value.Contains(needle, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Removes every whitespace character and lowercases with the invariant culture.
    /// </summary>
    private static string NormalizeForComparison(string value) =>
        new(value.Where(character => !char.IsWhiteSpace(character)).Select(char.ToLowerInvariant).ToArray());

    /// <summary>
    /// Every finding is added to ReasonCodes and Messages. Error codes are also added once to
    /// BlockingReasonCodes, deduplicated case-insensitively. Severity only rises: Warning, then
    /// Error, then Warning leaves it at Error.
    /// </summary>
    private static void Add(AiOutputQualityGuardrailResult result, string severity, string reasonCode, string message)
    {
        result.ReasonCodes.Add(reasonCode);
        result.Messages.Add(message);
        if (string.Equals(severity, "Error", StringComparison.OrdinalIgnoreCase) &&
            !result.BlockingReasonCodes.Contains(reasonCode, StringComparer.OrdinalIgnoreCase))
        {
            result.BlockingReasonCodes.Add(reasonCode);
        }

        if (SeverityRank(severity) > SeverityRank(result.Severity))
        {
            result.Severity = severity;
        }
    }

    /// <summary>
    /// Repeated calls add the code and message only once.
    /// </summary>
    private static void SuppressMissingSolution(AiOutputQualityGuardrailResult result)
    {
        result.MissingSolutionSuppressedBecauseSolutionsNotRequested = true;
        if (!result.SuppressedReasonCodes.Contains("MissingSolution", StringComparer.OrdinalIgnoreCase))
        {
            result.SuppressedReasonCodes.Add("MissingSolution");
        }

        if (!result.SuppressedMessages.Contains("MissingSolution suppressed because IncludeSolutions=false.", StringComparer.OrdinalIgnoreCase))
        {
            result.SuppressedMessages.Add("MissingSolution suppressed because IncludeSolutions=false.");
        }
    }

    /// <summary>
    /// Any unrecognised label, including "Info", ranks 0; this match is case-sensitive, unlike the
    /// Error test in Add.
    /// </summary>
    private static int SeverityRank(string severity) => severity switch
    {
        "Error" => 2,
        "Warning" => 1,
        _ => 0
    };

    private static bool IsSectionedPlainTextMultipleChoiceRequest(AiTaskRequest request) =>
        string.Equals(GetParameter(request, "IntendedSkeletonId"), "multiple-choice-test-plain-v0", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(GetParameter(request, "SourceRegistryMicroWizardId"), "multiple-choice-test", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(GetParameter(request, "SourceRegistryMicroWizardId"), "multiple-choice-test-plain-v0", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Blank values are treated the same as missing keys.
    /// </summary>
    private static string? GetParameter(AiTaskRequest request, string key) =>
        request.Parameters.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value) ? value : null;

    /// <summary>
    /// Forms lists the detected address forms; SuppressReason says why no mixed-address warning
    /// applies and is empty when both forms occur.
    /// </summary>
    private sealed record FrenchAddressMetrics(bool Mixed, IReadOnlyList<string> Forms, string SuppressReason);
}
