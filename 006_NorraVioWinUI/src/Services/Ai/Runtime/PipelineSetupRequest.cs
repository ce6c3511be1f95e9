/*
 * Immutable pair: which pipeline to set up, and its setup destination.
 */
using NorraVio.WinUI.Models.Ai.Runtime;

namespace NorraVio.WinUI.Services.Ai.Runtime;

public sealed record PipelineSetupRequest(
    AiPipelineKind Pipeline,
    PipelineSetupDestination Destination);
