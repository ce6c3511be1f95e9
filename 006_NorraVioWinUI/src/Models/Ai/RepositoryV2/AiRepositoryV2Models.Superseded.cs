// Second declarations of repository V2 model types that the build declares once elsewhere, from
// the first commit; kept out of the build.
namespace NorraVio.WinUI.Models.Ai.RepositoryV2;

/// <summary>
/// A single channel, so every value of this enum is Stable.
/// </summary>
public enum AiRepositoryChannel { Stable }

/// <summary>
/// Holds only id lists: the profile ids split into active, deprecated and retired, plus the
/// artifact release ids.
/// </summary>
public sealed record AiLifecycle(IReadOnlyList<string> ActiveProfileIds,IReadOnlyList<string> DeprecatedProfileIds,IReadOnlyList<string> RetiredProfileIds,IReadOnlyList<string> ArtifactReleaseIds);

public sealed record AiRecommendationGroup(string RuntimeEngine,string CapabilityClass,string Role);

/// <summary>
/// These are the same release, engine, version, platform and architecture fields that
/// AiArtifactRelease carries.
/// </summary>
public sealed record AiExecutionProfileIdentity(string ArtifactReleaseId, string RuntimeEngine, string RuntimeVersion, string Platform, string Architecture);
/// <summary>
/// A profile carries its own Id next to its Identity. Its list of driver OS versions may be null,
/// while its lifecycle may not.
/// </summary>
public sealed record AiExecutionProfile(AiExecutionProfileIdentity Identity,string Id,string DisplayName,string Description,string AcceleratorPackId,string MinimumVendorDriverSchemaVersion,string MaximumVendorDriverSchemaVersion,IReadOnlyList<string>? VendorDriverOperatingSystemVersions,int MinimumRamGb,int MinimumFreeStorageGB,int ApproximateInferenceMemoryGb,int ApproximateTemporaryInstallationMemoryGb,bool SupportsContext8192,bool SupportsContext32768,bool SupportsBuiltInTranslation,bool SupportsExternalLocalAccess,bool SupportsStructuredCall,bool RequiresCustomCallHandler,bool RequiresSourceAcquisition,string? RecommendationNotes,AiLifecycle Lifecycle);
/// <summary>
/// TotalSizeGb is nullable, so a release's size can be absent. Like a profile, a release has its
/// own AiLifecycle.
/// </summary>
public sealed record AiArtifactRelease(string Id,string ArtifactType,string RuntimeEngine,string RuntimeVersion,string Platform,string Architecture,string PackagingModel,IReadOnlyList<string> ModelIds,IReadOnlyList<string> ComponentIds,IReadOnlyList<string> RequiredComponents,decimal? TotalSizeGb,AiLifecycle Lifecycle);
