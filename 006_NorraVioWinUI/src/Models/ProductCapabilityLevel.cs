/*
 * Readiness levels of a product capability, from stable beta candidate down to planned or blocked.
 */
namespace NorraVio.WinUI.Models;

public enum ProductCapabilityLevel
{
    StableBetaCandidate,
    Preview,
    Experimental,
    DiagnosticOnly,
    Planned,
    Blocked
}
