using System.Threading;
using System.Threading.Tasks;
using NorraVio.WinUI.Models.Ai.RepositoryV2;
using NorraVio.WinUI.Models.Ai.Runtime;

namespace NorraVio.WinUI.Services.Ai.RepositoryV2;

/// <summary>
/// Depends on AI-Core verification to preserve its exact locking/lease/rollback semantics.
/// </summary>
public interface IAiExecutionProfileCandidateVerifier
{
    bool Supports(string probeId);
    /// <summary>
    /// Call Supports first; each verifier handles only its own probe ids.
    /// </summary>
    Task<AiProfileCandidateVerificationResult> VerifyAsync(AiExecutionProfile profile, MachineAiConfiguration candidate, MachineAiExecutionProfileBinding binding, CancellationToken cancellationToken);
}
