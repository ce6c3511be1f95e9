/*
 * Defines the data for creative generation. A wizard definition names the capability it needs. A
 * capability status turns an add-on availability value into ready and needs-install flags. A job
 * specification carries one request's instructions and context.
 */
namespace NorraVio.WinUI.Models.Creative;

public sealed record CreativeWizardDefinition(
    string Id,
    string DisplayName,
    string Description,
    string ArtifactType,
    CreativeCapability RequiredCapability,
    int SortOrder,
    bool IsWorkflowImplemented = false);

public sealed record CreativeCapabilityStatus(
    CreativeCapability Capability,
    CreativeAddonAvailability Availability,
    string Message,
    NorraVio.WinUI.Models.Ai.Runtime.AiPipelineKind Pipeline,
    string PreferredPackageId = "")
{
    public bool IsReady => Availability is CreativeAddonAvailability.BackendAvailable or CreativeAddonAvailability.ModelAvailable;

    /// <summary>
    /// Availability values in neither this set nor the ready set make both flags false.
    /// </summary>
    public bool RequiresInstallation => Availability is CreativeAddonAvailability.ModelMissing or CreativeAddonAvailability.RuntimePackMissing or CreativeAddonAvailability.BackendMissing or CreativeAddonAvailability.DownloadRequired;
}

public sealed class CreativeJobSpec
{
    /// <summary>
    /// Each new spec gets a fresh 32-hex-digit GUID without hyphens unless an initializer sets one.
    /// </summary>
    public string JobId { get; init; } = Guid.NewGuid().ToString("N");

    public string WizardId { get; init; } = "";

    public string ArtifactType { get; init; } = "";

    public string UserInstructions { get; init; } = "";

    public string ExpandedInstructions { get; init; } = "";

    public string Language { get; init; } = "";

    public string Style { get; init; } = "";

    public IReadOnlyList<string> ContextReferences { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Captured when the object is constructed, not when the job runs.
    /// </summary>
    public DateTimeOffset CreatedAtUtc { get; init; } = DateTimeOffset.UtcNow;
}
