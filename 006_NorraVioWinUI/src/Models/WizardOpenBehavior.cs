namespace NorraVio.WinUI.Models;

public enum WizardOpenBehavior
{
    None,
    Deferred,
    MetadataOnly,
    NotStarted,
    OpenLiveWizard,
    OpenLiveWizardWithPreset,
    TechnicalPlaceholder,
    Unavailable
}
