/*
 * Implementation status of a wizard, from Stable through the preview and beta stages to planned or
 * hidden.
 */
namespace NorraVio.WinUI.Models;

public enum WizardImplementationStatus
{
    Stable,
    Implemented,
    PreviewImplemented,
    Beta,
    Prototype,
    Legacy,
    Planned,
    Hidden
}
