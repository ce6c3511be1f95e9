using System.Threading;
using System.Threading.Tasks;
using NorraVio.WinUI.Models.Ai.RepositoryV1;

namespace NorraVio.WinUI.Services.Ai.RepositoryV1;

/// <summary>Authenticated transport and immutable cache. No selection, no AI/product domain records, no activation.</summary>
public interface IAiRepositoryIndexV1Service
{
    /// <summary>
    /// Returns cached data unchanged; selection and activation are left to other services.
    /// </summary>
    Task<AiRepositoryIndexV1Acquisition> AcquireAsync(CancellationToken cancellationToken = default);
}
