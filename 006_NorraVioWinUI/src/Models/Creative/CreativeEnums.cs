namespace NorraVio.WinUI.Models.Creative;

public enum CreativeAddonAvailability
{
    Ready,
    AvailableMayBeSlow,
    InstallationRequired,
    RuntimeRequired,
    UpdateAvailable,
    InstallationIncomplete,
    VerificationFailed,
    UnavailableOnThisDevice,
}

/// <summary>
/// None is the default (0) and means no creative capability.
/// </summary>
public enum CreativeCapability
{
    None,
    ImageGeneration,
    TextToSpeech,
    MusicGeneration,
}
