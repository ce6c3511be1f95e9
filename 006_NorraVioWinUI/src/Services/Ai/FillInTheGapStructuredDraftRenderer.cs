using System.Text.RegularExpressions;
using NorraVio.WinUI.Models.Ai;
using NorraVio.WinUI.Models.Ai.Structured;

namespace NorraVio.WinUI.Services.Ai;

/// <summary>
/// Builds the student page and solution from a structured draft. Each item must mark its answer
/// with exactly one [[...]]; the marked text is the answer even when the draft's answer field
/// says otherwise, so the blank never gives its answer away. Items beyond the requested count
/// are left out; output is null when no item is valid.
/// </summary>
public static class FillInTheGapStructuredDraftRenderer
{
    private const string Blank = "_____";
    private static readonly Regex TargetMarker = new(@"\[\[(.*?)\]\]", RegexOptions.CultureInvariant);

    public static FillInTheGapStructuredDraftRenderResult Render(FillInTheGapStructuredDraft draft, AiTaskRequest request)
    {
        var options = AiOutputPartOptions.FromRequest(request);
        var hintMode = FillInTheGapTargetContractResolver.ResolveHintMode(
            GetParameter(request, "FillInTheGapHintMode") ?? GetParameter(request, "HintMode"));
        var requestedCount = request.RequestedItemCount > 0 ? request.RequestedItemCount : int.MaxValue;
        var warnings = new List<string>();
        var studentLines = new List<string>();
        var answers = new List<string>();
        var bankEntries = new List<string>();
        var invalidCount = 0;
        var mismatchCount = 0;

        foreach (var item in draft.Items)
        {
            if (studentLines.Count >= requestedCount)
            {
                break;
            }

            var sentence = item.SentenceWithTarget?.Trim() ?? string.Empty;
            var markers = TargetMarker.Matches(sentence);
            if (markers.Count != 1 || string.IsNullOrWhiteSpace(markers[0].Groups[1].Value))
            {
                invalidCount++;
                warnings.Add($"Skipped item: sentenceWithTarget needs exactly one [[...]] marker, found {markers.Count}.");
                continue;
            }

            var number = studentLines.Count + 1;
            var target = markers[0].Groups[1].Value.Trim();
            var answer = item.Answer?.Trim() ?? string.Empty;
            if (answer.Length == 0)
            {
                warnings.Add($"Item {number}: answer was inferred from the marked target \"{target}\".");
            }
            else if (!string.Equals(answer, target, StringComparison.Ordinal))
            {
                mismatchCount++;
                warnings.Add($"Item {number}: answer differed from the marked target; \"{target}\" is used instead of \"{answer}\".");
            }

            var baseForm = item.BaseForm?.Trim() ?? string.Empty;
            var description = item.TargetDescription?.Trim() ?? string.Empty;
            var blank = hintMode switch
            {
                FillInTheGapHintMode.ParentheticalHintAfterBlank when baseForm.Length > 0 => $"{Blank} ({baseForm})",
                FillInTheGapHintMode.InitialLetterHint => $"{target[0]}{Blank}",
                FillInTheGapHintMode.TranslationHint or FillInTheGapHintMode.PartOfSpeechHint or FillInTheGapHintMode.MixedScaffold
                    when description.Length > 0 => $"{Blank} ({description})",
                _ => Blank
            };
            var line = Regex.Replace(TargetMarker.Replace(sentence, blank), @"\s+", " ").Trim();
            if (hintMode == FillInTheGapHintMode.ParentheticalHintAfterSentence && baseForm.Length > 0)
            {
                line += $" ({baseForm})";
            }

            if (hintMode == FillInTheGapHintMode.BaseFormBank)
            {
                bankEntries.Add(baseForm.Length > 0 ? baseForm : target);
            }
            else if (hintMode is FillInTheGapHintMode.WordBankBeforeExercise or FillInTheGapHintMode.InflectedFormBank)
            {
                bankEntries.Add(target);
            }

            studentLines.Add($"{number}. {line}");
            answers.Add(target);
        }

        if (mismatchCount >= 2 && mismatchCount * 2 >= studentLines.Count)
        {
            warnings.Add($"High answer/marker mismatch rate ({mismatchCount} of {studentLines.Count} items): [[...]] marks the final answer form and answer must equal it.");
        }

        var itemNotes = draft.ItemNotes.Where(static note => !string.IsNullOrWhiteSpace(note)).Select(static note => note.Trim()).ToList();
        warnings.AddRange(itemNotes);
        if (studentLines.Count == 0)
        {
            warnings.Add("Structured draft contained no valid item.");
            return new FillInTheGapStructuredDraftRenderResult(null, draft.Items.Count, 0, invalidCount, warnings, answers);
        }

        var instruction = string.IsNullOrWhiteSpace(draft.StudentInstruction) ? string.Empty : draft.StudentInstruction.Trim() + Environment.NewLine + Environment.NewLine;
        var bank = bankEntries.Count == 0
            ? string.Empty
            : "Word bank: " + string.Join(", ", bankEntries.Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(static entry => entry, StringComparer.CurrentCultureIgnoreCase)) + Environment.NewLine + Environment.NewLine;
        var teacherNotes = draft.TeacherNotes?.Trim() ?? string.Empty;
        var focusItems = draft.FocusItems.Where(static value => !string.IsNullOrWhiteSpace(value)).Select(static value => value.Trim()).ToList();
        if (options.IncludeTeacherNotes && focusItems.Count > 0)
        {
            teacherNotes = (teacherNotes + Environment.NewLine + "Focus items: " + string.Join(", ", focusItems)).Trim();
        }

        var output = new AiStructuredMaterialOutput
        {
            Title = string.IsNullOrWhiteSpace(draft.Title) ? "Fill-in-the-Gap" : draft.Title.Trim(),
            StudentPage = instruction + bank + string.Join(Environment.NewLine, studentLines),
            Solution = options.IncludeSolutions
                ? string.Join(Environment.NewLine, answers.Select(static (answer, index) => $"{index + 1}. {answer}"))
                : string.Empty,
            DidacticRemarks = options.ShouldProduceDidacticRemarks
                ? (string.IsNullOrWhiteSpace(draft.DidacticRemarks) ? BuildFallbackDidacticRemarks(request) : draft.DidacticRemarks.Trim())
                : string.Empty,
            TeacherNotes = options.IncludeTeacherNotes ? teacherNotes : string.Empty,
            Vocabulary = options.IncludeFocus ? focusItems : new List<string>(),
            Warnings = draft.Warnings.Concat(itemNotes).Where(static value => !string.IsNullOrWhiteSpace(value)).Distinct(StringComparer.OrdinalIgnoreCase).ToList()
        };

        return new FillInTheGapStructuredDraftRenderResult(output, draft.Items.Count, studentLines.Count, invalidCount, warnings, answers);
    }

    private static string BuildFallbackDidacticRemarks(AiTaskRequest request)
    {
        var language = GetParameter(request, "ResolvedTeacherLanguage") ?? request.ResolvedYourLanguage ?? string.Empty;
        return language.StartsWith("German", StringComparison.OrdinalIgnoreCase) || language.StartsWith("Deutsch", StringComparison.OrdinalIgnoreCase) || string.Equals(language, "de", StringComparison.OrdinalIgnoreCase)
            ? "Die Uebung trainiert die gezielten Zielformen im Satzzusammenhang."
            : "The exercise practices the targeted forms in sentence context.";
    }

    private static string? GetParameter(AiTaskRequest request, string key)
    {
        return request.Parameters.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value) ? value.Trim() : null;
    }
}
