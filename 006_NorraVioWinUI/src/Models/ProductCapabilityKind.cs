namespace NorraVio.WinUI.Models;

public enum ProductCapabilityKind
{
    Diagnostic,
    Infrastructure,
    InternalTool,
    SafetyBoundary,
    UserWorkflow
}
