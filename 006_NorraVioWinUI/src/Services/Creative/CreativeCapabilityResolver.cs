/*
 * Maps a creative capability to an availability status with a user-facing message and the AI
 * pipeline that serves it. Capability None is always Ready on the language model. Any other
 * capability takes the best installed package in its install category from the inventory, and that
 * package's integrity state decides between ready, verification failed and incomplete.
 */
using NorraVio.WinUI.Models.Ai.RepositoryV2;
using NorraVio.WinUI.Models.Ai.Runtime;
using NorraVio.WinUI.Models.Creative;
using NorraVio.WinUI.Services.Ai.RepositoryV2;

namespace NorraVio.WinUI.Services.Creative;

/// <summary>
/// Reads the installed package inventory for the install category of the capability. A valid
/// package makes the add-on ready, a damaged one needs attention, none needs installation.
/// Hashes are not recomputed here: the studio page refreshes on every visit.
/// </summary>
public sealed class CreativeCapabilityResolver : ICreativeCapabilityResolver
{
    private readonly IAiInstalledArtifactInventory _inventory;

    public CreativeCapabilityResolver(IAiInstalledArtifactInventory inventory)
    {
        _inventory = inventory;
    }

    public async Task<CreativeCapabilityStatus> AssessAsync(
        CreativeCapability capability,
        CancellationToken cancellationToken = default)
    {
        if (capability == CreativeCapability.None)
        {
            return new CreativeCapabilityStatus(
                capability,
                CreativeAddonAvailability.Ready,
                "Uses the configured local language model; no Creative package is needed.",
                AiPipelineKind.LargeLanguageModel);
        }

        // Every capability other than image and speech falls to the music category and the
        // songwriting pipeline. This includes MusicGeneration and any value not listed here.
        var (category, pipeline) = capability switch
        {
            CreativeCapability.ImageGeneration => (AiInstallCategory.Image, AiPipelineKind.ImageGeneration),
            CreativeCapability.TextToSpeech => (AiInstallCategory.Speech, AiPipelineKind.TextToSpeech),
            _ => (AiInstallCategory.Music, AiPipelineKind.Songwriting),
        };
        // Valid packages sort first and the newest install comes next. A damaged newer package
        // therefore loses to an older valid one, and the newest damaged package is chosen only
        // when none is valid.
        var installed = (await _inventory.GetAsync(verifyFileHashes: false, cancellationToken))
            .Where(item => item.Receipt.InstallCategory == category)
            .OrderByDescending(item => item.Integrity == AiArtifactIntegrityState.Valid)
            .ThenByDescending(item => item.Receipt.InstalledAtUtc)
            .FirstOrDefault();
        if (installed is null)
        {
            return new CreativeCapabilityStatus(
                capability,
                CreativeAddonAvailability.InstallationRequired,
                "No Creative package is installed. Open Installation Manager to install one.",
                pipeline);
        }

        // Any integrity state other than Valid or HashMismatch is reported as an incomplete
        // installation.
        var (availability, message) = installed.Integrity switch
        {
            AiArtifactIntegrityState.Valid => (CreativeAddonAvailability.Ready, $"{installed.Receipt.PackageId} {installed.Receipt.PackageVersion} is installed."),
            AiArtifactIntegrityState.HashMismatch => (CreativeAddonAvailability.VerificationFailed, $"{installed.Receipt.PackageId} failed verification. Repair it in Installation Manager."),
            _ => (CreativeAddonAvailability.InstallationIncomplete, $"{installed.Receipt.PackageId} is not completely installed. Repair it in Installation Manager."),
        };
        // Only this return carries the PackageId. The None and not-installed results leave it out.
        return new CreativeCapabilityStatus(capability, availability, message, pipeline, installed.Receipt.PackageId);
    }
}
