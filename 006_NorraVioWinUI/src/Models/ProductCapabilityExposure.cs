namespace NorraVio.WinUI.Models;

public enum ProductCapabilityExposure
{
    HiddenDiagnostic,
    InternalServiceOnly,
    NotWired,
    UserAccessible,
    Visible
}
