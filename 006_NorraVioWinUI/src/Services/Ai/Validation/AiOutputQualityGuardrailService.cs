using System.Text.RegularExpressions;
using NorraVio.WinUI.Models.Ai;
using NorraVio.WinUI.Models.Ai.Structured;
using NorraVio.WinUI.Models.Ai.Validation;

namespace NorraVio.WinUI.Services.Ai.Validation;

/// <summary>
/// Runs every registered guardrail that claims the request's material type or task kind and
/// folds their findings into one result. The output is invalid as soon as one guardrail says so;
/// with no guardrail claiming the draft, the result stays valid and lists no validator.
/// </summary>
public sealed partial class AiOutputQualityGuardrailService
{
    private readonly IReadOnlyList<IAiOutputQualityGuardrail> _guardrails;

    public AiOutputQualityGuardrailService(IEnumerable<IAiOutputQualityGuardrail> guardrails)
    {
        _guardrails = guardrails.ToList();
    }

    public AiOutputQualityGuardrailResult Validate(AiStructuredMaterialOutput draft, AiTaskRequest request)
    {
        var materialType = request.Parameters.TryGetValue("MaterialType", out var type) ? type ?? string.Empty : string.Empty;
        var taskKind = request.TaskKind.ToString();
        AiOutputQualityGuardrailResult? combined = null;
        foreach (var guardrail in _guardrails.Where(guardrail => guardrail.CanValidate(materialType, taskKind)))
        {
            var result = guardrail.Validate(draft, request);
            if (combined is null)
            {
                combined = result;
                continue;
            }

            combined.IsValid &= result.IsValid;
            combined.RepairRecommended |= result.RepairRecommended;
            combined.Severity = MoreSevere(combined.Severity, result.Severity);
            AddMissing(combined.ValidatorsRun, result.ValidatorsRun);
            AddMissing(combined.ReasonCodes, result.ReasonCodes);
            AddMissing(combined.BlockingReasonCodes, result.BlockingReasonCodes);
            AddMissing(combined.SuppressedReasonCodes, result.SuppressedReasonCodes);
            AddMissing(combined.Messages, result.Messages);
            AddMissing(combined.SuppressedMessages, result.SuppressedMessages);
            if (string.IsNullOrWhiteSpace(combined.SuggestedRepairInstruction))
            {
                combined.SuggestedRepairInstruction = result.SuggestedRepairInstruction;
            }
        }

        return combined ?? new AiOutputQualityGuardrailResult { MaterialType = materialType };
    }

    /// <summary>
    /// Copies the guardrail messages into the draft's warnings once each, so the teacher sees
    /// them beside the draft.
    /// </summary>
    public static void AddWarningsToDraft(AiStructuredMaterialOutput draft, AiOutputQualityGuardrailResult result, AiTaskRequest? request)
    {
        if (result.Messages.Count == 0)
        {
            return;
        }

        draft.Warnings ??= new List<string>();
        AddMissing(draft.Warnings, result.Messages.Where(message => !string.IsNullOrWhiteSpace(message)));
    }

    /// <summary>
    /// Drops warnings in which the model only asserts its own compliance ("All requirements were
    /// met."); they tell the teacher nothing and read like a check that never ran.
    /// </summary>
    public static void SuppressPseudoComplianceWarnings(AiStructuredMaterialOutput draft)
    {
        draft.Warnings?.RemoveAll(warning => string.IsNullOrWhiteSpace(warning) || PseudoCompliancePattern().IsMatch(warning));
    }

    private static string MoreSevere(string left, string right)
        => Rank(right) > Rank(left) ? right : left;

    private static int Rank(string severity) => severity switch
    {
        "Error" => 3,
        "Warning" => 2,
        "Info" => 1,
        _ => 0
    };

    private static void AddMissing(List<string> target, IEnumerable<string> values)
    {
        foreach (var value in values)
        {
            if (!target.Contains(value, StringComparer.OrdinalIgnoreCase))
            {
                target.Add(value);
            }
        }
    }

    [GeneratedRegex(@"^\s*(none|no (issues|warnings|problems)( found)?|n/a|(all|every) (requirements?|rules?|constraints?|instructions?) (were |are |have been )?(met|followed|satisfied|respected|fulfilled))\s*\.?\s*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex PseudoCompliancePattern();
}
