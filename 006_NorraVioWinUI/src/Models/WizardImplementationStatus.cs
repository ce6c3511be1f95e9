namespace NorraVio.WinUI.Models;

public enum WizardImplementationStatus
{
    Beta,
    Hidden,
    Implemented,
    Legacy,
    Planned,
    PreviewImplemented,
    Prototype,
    Stable
}
