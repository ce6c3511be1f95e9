using NorraVio.WinUI.Models.Ai.RepositoryV2;

namespace NorraVio.WinUI.Services.Ai.RepositoryV2;

/// <summary>
/// Depends on AI-Core hardware tiers, capability, resource band, license and target semantics.
/// Accepts only already verified normalized catalogs; never performs network or process work.
/// </summary>
public interface IAiExecutionProfileResolver
{
    /// <summary>
    /// The catalog must already be verified before it is passed in.
    /// </summary>
    ResolvedExecutionProfile Resolve(
        NormalizedAiCatalog catalog,
        AiExecutionProfileIdentity identity,
        AiExecutionTarget target);
}
