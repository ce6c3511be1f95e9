namespace NorraVio.WinUI.Models.Creative;

/// <summary>
/// Two generations of names; the later ones stand for the same values as the first eight.
/// </summary>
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
    BackendAvailable = Ready,
    ModelAvailable = Ready,
    ModelMissing = InstallationRequired,
    DownloadRequired = InstallationRequired,
    BackendMissing = RuntimeRequired,
    RuntimePackMissing = RuntimeRequired,
    FeatureNotDetected = UnavailableOnThisDevice,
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
