/*
 * Holds at most one pending setup request. A new Request replaces any earlier one, and TryTake
 * hands it out once and clears it.
 */
namespace NorraVio.WinUI.Services.Ai.Runtime;

public sealed class PipelineSetupRequestService : IPipelineSetupRequestService
{
    private PipelineSetupRequest? _pendingRequest;

    public void Request(PipelineSetupRequest request)
    {
        _pendingRequest = request;
    }

    public bool TryTake(out PipelineSetupRequest? request)
    {
        request = _pendingRequest;
        _pendingRequest = null;
        return request is not null;
    }
}
