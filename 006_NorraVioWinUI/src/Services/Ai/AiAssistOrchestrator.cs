/*
 * Routes each of three kinds of AI assist, field, selection and whole-artifact transform, to its
 * own service, passing the cancellation token through.
 */
using NorraVio.WinUI.Models.Ai;

namespace NorraVio.WinUI.Services.Ai;


public sealed class AiAssistOrchestrator(
    AiInlineAssistService fieldAssist,
    AiSelectionAssistService selectionAssist,
    AiArtifactTransformService artifactTransform)
{
    /// <summary>
    /// The request is copied with Mode forced to FieldAssist, so any mode the caller set is
    /// replaced.
    /// </summary>
    public Task<AiInlineAssistResult> FieldAssistAsync(AiInlineAssistRequest request, CancellationToken cancellationToken = default)
        => fieldAssist.RunAsync(request with { Mode = AiAssistMode.FieldAssist }, cancellationToken);

    public Task<AiInlineAssistResult> SelectionAssistAsync(AiSelectionAssistRequest request, CancellationToken cancellationToken = default)
        => selectionAssist.RunAsync(request, cancellationToken);

    public Task<AiInlineAssistResult> ArtifactTransformAsync(
        AiArtifactTransformRequest request,
        CancellationToken cancellationToken = default)
        => artifactTransform.RunAsync(request, cancellationToken);
}
