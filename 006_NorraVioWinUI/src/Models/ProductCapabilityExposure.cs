/*
 * How visible a product capability is, from user accessible down to not wired.
 */
namespace NorraVio.WinUI.Models;

public enum ProductCapabilityExposure
{
    UserAccessible,
    Visible,
    HiddenDiagnostic,
    InternalServiceOnly,
    NotWired
}
