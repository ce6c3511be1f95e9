/*
 * What opening a wizard entry does: nothing, open a live wizard with or without a preset, or
 * something short of opening it.
 */
namespace NorraVio.WinUI.Models;

public enum WizardOpenBehavior
{
    None,
    OpenLiveWizard,
    OpenLiveWizardWithPreset,
    MetadataOnly,
    TechnicalPlaceholder,
    Deferred,
    NotStarted,
    Unavailable
}
