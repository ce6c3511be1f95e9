/*
 * Responses to a failed guardrail check. NotApplicable is value 0, the default when none is set.
 */
namespace NorraVio.WinUI.Models;

public enum GuardrailFailureBehavior
{
    NotApplicable,
    Reject,
    Repair,
    RegenerateOnce,
    SafeRetry,
    FallbackToSimpler,
    Hybrid
}
