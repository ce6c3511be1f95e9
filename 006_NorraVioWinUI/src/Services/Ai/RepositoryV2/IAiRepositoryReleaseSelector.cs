using System.Collections.Generic;
using NorraVio.WinUI.Models.Ai.RepositoryV2;

namespace NorraVio.WinUI.Services.Ai.RepositoryV2;

public interface IAiRepositoryReleaseSelector
{
    /// <summary>
    /// Selects one eligible release; ordering is CatalogRevision, CatalogVersion,
    /// strict SemVer, then selected repository priority.
    /// </summary>
    AiArtifactRelease SelectPreferred(
        IEnumerable<AiArtifactRelease> releases,
        AiLifecycle lifecycle,
        AiPlatform platform = AiPlatform.Windows,
        AiArchitecture architecture = AiArchitecture.X64);

    /// <summary>
    /// Works like a comparer: the result is negative, zero or positive.
    /// </summary>
    int CompareVersions(string left, string right);
}
