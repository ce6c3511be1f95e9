/*
 * Checks a generated matching exercise for structural problems and answer leaks, producing a
 * result object with reason codes, severity and an optional repair instruction. Validate trims the
 * student page and solution, counts lettered, numbered and inline items with the static regexes,
 * and records each finding through Add. Add tracks blocking codes and raises the highest severity
 * seen. Several findings escalate from Warning to Error when the request parameter
 * PromptArchitecturePath equals DedicatedMatchingProfile. The final IsValid comes from the
 * accumulated severity, and any blocking code also triggers a repair instruction.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using NorraVio.WinUI.Models.Ai;
using NorraVio.WinUI.Models.Ai.Structured;
using NorraVio.WinUI.Models.Ai.Validation;

namespace NorraVio.WinUI.Services.Ai.Validation;

public sealed class MatchingOutputQualityGuardrail : IAiOutputQualityGuardrail
{
    /// <summary>
    /// Matches one right-side entry per line: a capital letter, then "." or ")", whitespace and
    /// text, such as "A. Paris".
    /// </summary>
    private static readonly Regex LetteredItemRegex = new(@"(?m)^\s*[A-Z][\.\)]\s+\S", RegexOptions.Compiled);
    private static readonly Regex NumberedItemRegex = new(@"(?m)^\s*\d+[\.\)]\s+\S", RegexOptions.Compiled);
    /// <summary>
    /// Matches explicit letter-number pairs in either direction, such as "A-3", "2 =&gt; B" or "C:
    /// 1". Because of the (?i) flag, lowercase letters also count. Each pair must stand alone,
    /// bounded by whitespace, a comma, a semicolon or the line end.
    /// </summary>
    private static readonly Regex MappingRegex = new(@"(?im)(?:^|\s)(?:[A-Z]\s*(?:[-=]>?|:)\s*\d+|\d+\s*(?:[-=]>?|:)\s*[A-Z])(?=\s|,|;|$)", RegexOptions.Compiled);
    /// <summary>
    /// Matches a number mapped to a word of 2 to 41 letters, apostrophes, spaces or hyphens, such
    /// as "1 -&gt; Berlin".
    /// </summary>
    private static readonly Regex NumberedNameMappingRegex = new(@"(?im)(?:^|\s)\d+\s*(?:[-=]>?|:)\s*[\p{L}][\p{L}' -]{1,40}(?=\s|,|;|$)", RegexOptions.Compiled);
    /// <summary>
    /// Matches a numbered line that carries both sides on one line, joined by "--", "-&gt;",
    /// "=&gt;", "|" or two bullets, such as "1. Hund | dog".
    /// </summary>
    private static readonly Regex InlineMatchableItemRegex = new(@"(?m)^\s*\d+[\.\)]\s+\S.{2,}?(?:[•·]\s*[•·]|--|->|=>|\|)\s*\S", RegexOptions.Compiled);
    /// <summary>
    /// Matches a numbered line that ends in an arrow and a name, such as "1. Capital of France
    /// -&gt; Paris". Such a line is treated as a visible answer.
    /// </summary>
    private static readonly Regex RevealedMatchRegex = new(@"(?im)^\s*\d+[\.\)]\s+.{3,}?(?:->|=>|--)\s*\(?[\p{L}][\p{L}' -]{1,40}\)?\s*$", RegexOptions.Compiled);
    private static readonly Regex BlankRegex = new(@"_{3,}|\.{3,}|\[\s*\]|\(\s*\)", RegexOptions.Compiled);
    /// <summary>
    /// Only lowercase a to f count as option labels, optionally after a "-" or "*" bullet, such as
    /// "(b) text".
    /// </summary>
    private static readonly Regex OptionLineRegex = new(@"(?m)^\s*(?:[-*]\s*)?(?:[a-f][\.\):]|\([a-f]\))\s+\S", RegexOptions.Compiled);
    private static readonly Regex QuestionLineRegex = new(@"(?m)^\s*\d+[\.\)]\s+.+\?\s*$", RegexOptions.Compiled);
    private static readonly Regex AnswerLeakRegex = new(@"(?i)\b(answer key|correct answer|solution|loesung|lösung|mapping)\b", RegexOptions.Compiled);

    public bool CanValidate(string materialType, string taskKind)
    {
        return materialType.Contains("matching", StringComparison.OrdinalIgnoreCase)
            || materialType.Contains("match", StringComparison.OrdinalIgnoreCase);
    }

    public AiOutputQualityGuardrailResult Validate(AiStructuredMaterialOutput draft, AiTaskRequest request)
    {
        var studentPage = draft.StudentPage?.Trim() ?? string.Empty;
        var solution = draft.Solution?.Trim() ?? string.Empty;
        var outputParts = AiOutputPartOptions.FromRequest(request);
        var result = CreateBaseResult(request);

        // An empty page returns at once with a repair instruction, so none of the later checks
        // run.
        if (string.IsNullOrWhiteSpace(studentPage))
        {
            Add(result, "Error", "MissingStudentPage", "student task appears incomplete.");
            result.RepairRecommended = true;
            result.SuggestedRepairInstruction = BuildRepairInstruction(outputParts);
            return result;
        }

        var letteredCount = LetteredItemRegex.Matches(studentPage).Count;
        var numberedCount = NumberedItemRegex.Matches(studentPage).Count;
        var inlineCount = InlineMatchableItemRegex.Matches(studentPage).Count;
        var mappingCount = MappingRegex.Matches(studentPage).Count;
        // Takes the smaller side as the pair count unless inline lines are more numerous. For
        // example, 5 numbered and 4 lettered lines with no inline lines give 4, while 6 inline
        // lines and one missing side give 6.
        result.DetectedStudentItemCount = Math.Max(Math.Min(letteredCount, numberedCount), inlineCount);
        result.DetectedBlankCount = BlankRegex.Matches(studentPage).Count;

        // A missing side is forgiven only when at least two numbered lines already hold both sides
        // inline.
        if (letteredCount == 0 || numberedCount == 0)
        {
            if (inlineCount < 2)
            {
                Add(result, "Error", "RequestedStructureMissing", "student page does not contain two detectable matching sides.");
            }
        }

        // Blanks on a page with no lettered side suggest a gap-fill task rather than matching.
        if (result.DetectedBlankCount > 0 && letteredCount == 0)
        {
            Add(result, "Error", "WrongTaskFormatFillInTheGap", "Generated output does not match the selected Matching format.");
        }

        // The threshold is at least 2 or the requested count, whichever is higher. With 5
        // requested items, 5 option lines are needed.
        if (OptionLineRegex.Matches(studentPage).Count >= Math.Max(2, request.RequestedItemCount) && letteredCount == 0)
        {
            Add(result, "Error", "MissingMultipleChoiceOptions", "Generated output appears to be multiple choice instead of matching.");
        }

        if (QuestionLineRegex.Matches(studentPage).Count >= Math.Max(2, request.RequestedItemCount)
            && (letteredCount == 0 || numberedCount == 0))
        {
            Add(result, "Error", "MissingQuestions", "Generated output appears to be open questions instead of matching.");
        }

        // An exact, case-sensitive comparison decides whether the count, leak and solution
        // findings below are errors instead of warnings.
        var dedicatedProfile = string.Equals(
            GetParameter(request, "PromptArchitecturePath"),
            "DedicatedMatchingProfile",
            StringComparison.Ordinal);
        // A zero detected count is skipped here, because the structure check above already reports
        // it.
        if (request.RequestedItemCount > 0
            && result.DetectedStudentItemCount > 0
            && result.DetectedStudentItemCount != request.RequestedItemCount)
        {
            Add(
                result,
                dedicatedProfile ? "Error" : "Warning",
                "RequestedItemCountMismatch",
                $"expected {request.RequestedItemCount} matching pairs, but detected {result.DetectedStudentItemCount}.");
        }

        // Any one signal is enough: an explicit pair, a numbered line ending in a name, or a
        // keyword such as "solution".
        if (mappingCount > 0 || RevealedMatchRegex.IsMatch(studentPage) || AnswerLeakRegex.IsMatch(studentPage))
        {
            Add(
                result,
                dedicatedProfile ? "Error" : "Warning",
                "AnswersVisibleInStudentPage",
                "student page appears to reveal the matching key.");
            // Repair is recommended even when the finding is only a warning.
            result.RepairRecommended = true;
            result.SuggestedRepairInstruction = BuildRepairInstruction(outputParts);
        }

        // The solution is checked only when the requested output parts include solutions.
        if (outputParts.IncludeSolutions)
        {
            if (string.IsNullOrWhiteSpace(solution))
            {
                Add(
                    result,
                    dedicatedProfile ? "Error" : "Warning",
                    "MissingSolution",
                    "solution section is missing.");
            }
            else
            {
                result.DetectedSolutionItemCount = CountSolutionMappings(solution);
                if (result.DetectedSolutionItemCount == 0)
                {
                    Add(
                        result,
                        dedicatedProfile ? "Error" : "Warning",
                        "MissingSolution",
                        "solution section does not contain a detectable matching key.");
                }

                if (request.RequestedItemCount > 0
                    && result.DetectedSolutionItemCount > 0
                    && result.DetectedSolutionItemCount != request.RequestedItemCount)
                {
                    Add(
                        result,
                        dedicatedProfile ? "Error" : "Warning",
                        "SolutionCountMismatch",
                        "solution matching key does not appear to match the requested pair count.");
                }
            }
        }
        else if (string.IsNullOrWhiteSpace(solution))
        {
            SuppressMissingSolution(result);
        }

        // Every Error finding adds a blocking code, so any error leads to a repair instruction.
        if (result.BlockingReasonCodes.Count > 0)
        {
            result.RepairRecommended = true;
            result.SuggestedRepairInstruction = BuildRepairInstruction(outputParts);
        }

        // Validity depends only on whether any finding reached Error. Warnings alone keep the
        // result valid.
        result.IsValid = !string.Equals(result.Severity, "Error", StringComparison.OrdinalIgnoreCase);
        return result;
    }

    /// <summary>
    /// Tries the strictest pattern first and falls back to looser ones. For example, "1-B, 2-A,
    /// 3-C" returns 3 from MappingRegex, and the later patterns are not consulted.
    /// </summary>
    private static int CountSolutionMappings(string solution)
    {
        if (string.IsNullOrWhiteSpace(solution))
        {
            return 0;
        }

        var mappingCount = MappingRegex.Matches(solution).Count;
        if (mappingCount > 0)
        {
            return mappingCount;
        }

        var numberedNameCount = NumberedNameMappingRegex.Matches(solution).Count;
        if (numberedNameCount > 0)
        {
            return numberedNameCount;
        }

        // The last fallback adds numbered and lettered list lines together, so a key that lists
        // "1." lines and "A." lines separately counts both.
        return NumberedItemRegex.Matches(solution).Count + LetteredItemRegex.Matches(solution).Count;
    }

    private static AiOutputQualityGuardrailResult CreateBaseResult(AiTaskRequest request)
    {
        var outputParts = AiOutputPartOptions.FromRequest(request);
        // Starts valid at Info, so Add can only raise the severity from here.
        return new AiOutputQualityGuardrailResult
        {
            IsValid = true,
            Severity = "Info",
            MaterialType = GetParameter(request, "MaterialType") ?? string.Empty,
            RequestedItemCount = request.RequestedItemCount,
            RequestedSecondaryItemCount = request.SecondaryItemCount,
            GuardrailRequiredParts = outputParts.RequiredPartsSummary,
            GuardrailOptionalParts = outputParts.OptionalPartsSummary,
            ValidatorsRun = ["Matching"]
        };
    }

    private static string BuildRepairInstruction(AiOutputPartOptions outputParts)
    {
        // The two instructions differ only in the sentence about the solution field.
        if (!outputParts.IncludeSolutions)
        {
            return "Rewrite the output as a matching task. Repair studentPage so it contains unmatched items only: Left side with 1./2./3. items and Right side with A./B./C. matches. Do not reveal the correct matches in studentPage. Keep solution empty because solutions were not requested. Return valid JSON only.";
        }

        return "Rewrite the output as a matching task. Repair studentPage so it contains unmatched items only: Left side with 1./2./3. items and Right side with A./B./C. matches. Do not reveal the correct matches in studentPage. Put only the mapping in solution. Return valid JSON only.";
    }

    /// <summary>
    /// Codes and messages are appended without deduplication. Blocking codes are added only for
    /// Error and are deduplicated ignoring case.
    /// </summary>
    private static void Add(AiOutputQualityGuardrailResult result, string severity, string reasonCode, string message)
    {
        result.ReasonCodes.Add(reasonCode);
        result.Messages.Add(message);
        if (string.Equals(severity, "Error", StringComparison.OrdinalIgnoreCase)
            && !result.BlockingReasonCodes.Contains(reasonCode, StringComparer.OrdinalIgnoreCase))
        {
            result.BlockingReasonCodes.Add(reasonCode);
        }

        // Severity only ever rises; a later Warning never lowers an earlier Error.
        if (SeverityRank(severity) > SeverityRank(result.Severity))
        {
            result.Severity = severity;
        }
    }

    /// <summary>
    /// Repeated calls leave a single suppressed code and message.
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
    /// Any unrecognised string, including "Info", ranks 0.
    /// </summary>
    private static int SeverityRank(string severity)
    {
        return severity switch
        {
            "Error" => 2,
            "Warning" => 1,
            _ => 0
        };
    }

    private static string? GetParameter(AiTaskRequest request, string key)
    {
        // A whitespace-only value is returned as null, the same as a missing key.
        return request.Parameters.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value)
            ? value
            : null;
    }
}
