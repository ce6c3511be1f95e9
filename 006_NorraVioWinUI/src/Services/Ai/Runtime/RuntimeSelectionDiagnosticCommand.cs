/*
 * Names a diagnostic command, with None as the zero default.
 */
namespace NorraVio.WinUI.Services.Ai.Runtime;

public enum RuntimeSelectionDiagnosticCommand
{
    None,
    PackageAudit,
    Evidence
}
