/*
 * Bundles every input for one runtime resolution into a single immutable record.
 */
namespace LocalInference.RuntimeSelection;
/// <summary>
/// Hardware, capabilities and resolver are required. Overrides, workload, the four context maps and
/// the bundle version default to null.
/// </summary>
public sealed record RuntimeResolutionRequest(HardwareSnapshot Hardware,HardwareCapabilityMatchResult Capabilities,RuntimeResolverDocument Resolver,RuntimeOverridesDocument? Overrides=null,WorkloadProfile? Workload=null,IReadOnlyDictionary<string,object?>? RuntimeContext=null,IReadOnlyDictionary<string,object?>? PackageContext=null,IReadOnlyDictionary<string,object?>? HealthContext=null,IReadOnlyDictionary<string,object?>? PolicyContext=null,string? BundleVersion=null);
