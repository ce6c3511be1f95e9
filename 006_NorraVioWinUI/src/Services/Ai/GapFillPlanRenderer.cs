/*
 * Turns a gap-fill plan into a structured material output. Items are sorted by their number and
 * rendered as numbered student sentences and, optionally, numbered answer lines. Request options
 * decide whether solutions, didactic remarks and vocabulary are included. The fallback path keeps
 * only the items that validation accepted, renumbers them from one, fills in a default title and
 * instruction, and sends the result through the same rendering. With no plan or no valid item, it
 * returns a fixed placeholder page instead, and both fallback outputs carry one warning built from
 * the validation summary.
 */
using NorraVio.WinUI.Models.Ai;
using NorraVio.WinUI.Models.Ai.Structured;
using NorraVio.WinUI.Services.Ai.Validation;

namespace NorraVio.WinUI.Services.Ai;

public static class GapFillPlanRenderer
{
    public static AiStructuredMaterialOutput Render(GapFillPlan plan, AiTaskRequest request)
    {
        var options = AiOutputPartOptions.FromRequest(request);
        // Items numbered zero or below sort after every positive number, and the stable OrderBy
        // keeps their relative order, so numbers 3, 0, 1 become 1, 3, 0.
        var items = plan.Items
            .OrderBy(static item => item.ItemNumber <= 0 ? int.MaxValue : item.ItemNumber)
            .ToList();
        // Printed numbers use the position after sorting, so in that example the unnumbered item
        // at index 2 prints as 3.
        var studentPage = plan.StudentInstruction.Trim()
                          + Environment.NewLine
                          + Environment.NewLine
                          + string.Join(
                              Environment.NewLine,
                              items.Select(static (item, index) => $"{NormalizeItemNumber(item.ItemNumber, index)}. {item.SentenceFrameWithBlank.Trim()}"));
        // Without solutions the field is an empty string, not null.
        var solution = options.IncludeSolutions
            ? string.Join(
                Environment.NewLine,
                items.Select(static (item, index) => $"{NormalizeItemNumber(item.ItemNumber, index)}. {item.AnswerForm.Trim()}"))
            : string.Empty;

        return new AiStructuredMaterialOutput
        {
            Title = plan.Title.Trim(),
            StudentPage = studentPage,
            Solution = solution,
            DidacticRemarks = options.IncludeDidacticRemarks && options.ProduceDidacticRemarks ? plan.DidacticRemarks?.Trim() ?? string.Empty : string.Empty,
            TeacherNotes = string.Empty,
            Vocabulary = options.IncludeFocus ? plan.Vocabulary.Where(static value => !string.IsNullOrWhiteSpace(value)).Distinct(StringComparer.OrdinalIgnoreCase).ToList() : [],
            Warnings = plan.Warnings.Where(static value => !string.IsNullOrWhiteSpace(value)).Distinct(StringComparer.OrdinalIgnoreCase).ToList()
        };
    }

    public static AiStructuredMaterialOutput RenderSafeFallback(GapFillPlan? plan, GapFillPlanValidationResult? validation, AiTaskRequest request)
    {
        // A null validation or null ValidItems yields an empty list, which leads to the
        // placeholder output.
        var validItems = validation?.ValidItems?.ToList() ?? [];
        if (plan is not null && validItems.Count > 0)
        {
            // Only blank titles and instructions get defaults; Render trims the remaining values
            // afterwards.
            var safePlan = new GapFillPlan
            {
                Title = string.IsNullOrWhiteSpace(plan.Title) ? "Lueckentext" : plan.Title,
                StudentInstruction = string.IsNullOrWhiteSpace(plan.StudentInstruction) ? "Ergaenze die Luecken." : plan.StudentInstruction,
                Items = validItems
                    .Select(
                        static (item, index) => new GapFillPlanItem
                        {
                            ItemNumber = index + 1,
                            TargetLemma = item.TargetLemma,
                            AnswerForm = item.AnswerForm,
                            AnswerMode = item.AnswerMode,
                            SentenceFrameWithBlank = item.SentenceFrameWithBlank,
                            CompletedSentence = item.CompletedSentence,
                            GrammarCheck = item.GrammarCheck,
                            SemanticCue = item.SemanticCue,
                            AmbiguityCheck = item.AmbiguityCheck,
                            Source = item.Source
                        })
                    .ToList(),
                Vocabulary = plan.Vocabulary,
                DidacticRemarks = plan.DidacticRemarks,
                Warnings = [BuildFallbackWarning(validation)]
            };

            return Render(safePlan, request);
        }

        return new AiStructuredMaterialOutput
        {
            Title = "Lueckentext",
            StudentPage = "Der angeforderte Lueckentext konnte nicht sicher generiert werden.",
            Solution = string.Empty,
            DidacticRemarks = string.Empty,
            TeacherNotes = string.Empty,
            Vocabulary = [],
            Warnings = [BuildFallbackWarning(validation)]
        };
    }

    /// <summary>
    /// Non-positive numbers fall back to the one-based position.
    /// </summary>
    private static int NormalizeItemNumber(int itemNumber, int zeroBasedIndex)
    {
        return itemNumber > 0 ? itemNumber : zeroBasedIndex + 1;
    }

    private static string BuildFallbackWarning(GapFillPlanValidationResult? validation)
    {
        // A non-blank reason summary is appended to the fixed message.
        if (!string.IsNullOrWhiteSpace(validation?.ReasonSummary))
        {
            return "The requested gap-fill task could not be generated safely: " + validation.ReasonSummary;
        }

        return "The requested gap-fill task could not be generated safely.";
    }
}
