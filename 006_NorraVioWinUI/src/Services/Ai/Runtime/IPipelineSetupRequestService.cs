/*
 * Request hands over a setup request; TryTake's bool reports whether one was taken.
 */
using NorraVio.WinUI.Models.Ai.Runtime;

namespace NorraVio.WinUI.Services.Ai.Runtime;

public interface IPipelineSetupRequestService
{
    void Request(PipelineSetupRequest request);

    bool TryTake(out PipelineSetupRequest request);
}
