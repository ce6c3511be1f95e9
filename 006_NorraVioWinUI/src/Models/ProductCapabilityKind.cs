/*
 * Kinds of product capability: user workflow, infrastructure, safety boundary, diagnostic, or
 * internal tool.
 */
namespace NorraVio.WinUI.Models;

public enum ProductCapabilityKind
{
    UserWorkflow,
    Infrastructure,
    SafetyBoundary,
    Diagnostic,
    InternalTool
}
