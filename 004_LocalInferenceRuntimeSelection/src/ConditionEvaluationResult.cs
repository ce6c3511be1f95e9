namespace LocalInference.RuntimeSelection;

/// <summary>
/// Outcome of a condition: a failure (unknown path, wrong type) is kept apart from a plain
/// mismatch, so the resolver can reject a candidate instead of silently skipping it.
/// </summary>
public sealed record ConditionEvaluationResult(bool Succeeded, bool Matched, string? ErrorCode = null, string? Message = null)
{
    public static ConditionEvaluationResult Match(bool matched) => new(true, matched);

    public static ConditionEvaluationResult Failure(string errorCode, string message) => new(false, false, errorCode, message);
}
