/*
 * Works out how ready an AI pipeline is to run, but only the Audio/Speech pipeline is actually
 * assessed. AssessAsync reads the asset states, picks the whisper runtime and model entries, and
 * then steps through a fixed ladder: missing assets, then unconfigured paths, then the runtime
 * probe's verdict. Each step returns early, so the first failing check decides the state and the
 * probe is not consulted.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NorraVio.WinUI.Models.Ai.Runtime;

namespace NorraVio.WinUI.Services.Ai.Runtime;

public sealed class PipelineReadinessService : IPipelineReadinessService
{
    private readonly IAiAssetStateService _assetStateService;
    private readonly ILocalAudioRuntimeProbeService _audioRuntimeProbeService;

    public PipelineReadinessService(
        IAiAssetStateService assetStateService,
        ILocalAudioRuntimeProbeService audioRuntimeProbeService)
    {
        _assetStateService = assetStateService;
        _audioRuntimeProbeService = audioRuntimeProbeService;
    }

    public async Task<PipelineReadinessResult> AssessAsync(
        AiPipelineKind pipeline,
        CancellationToken cancellationToken = default)
    {
        // Every other pipeline kind returns Unavailable at once. This result is built inline
        // because Result always stamps AudioSpeech as the pipeline.
        if (pipeline != AiPipelineKind.AudioSpeech)
        {
            return new PipelineReadinessResult
            {
                Pipeline = pipeline,
                State = PipelineReadinessState.Unavailable,
                Message = "This pipeline does not expose a readiness flow yet."
            };
        }

        var assets = await _assetStateService.GetAssetStatesAsync(cancellationToken);
        // If several states share an asset id, the first one wins. If none matches, the value is
        // null, which IsInstalled treats as not installed.
        var runtime = assets.FirstOrDefault(asset =>
            asset.StandardAssetId == StandardAiAssetId.WhisperRuntime);
        var model = assets.FirstOrDefault(asset =>
            asset.StandardAssetId == StandardAiAssetId.WhisperModel);
        var runtimeInstalled = IsInstalled(runtime);
        var modelInstalled = IsInstalled(model);

        if (!runtimeInstalled || !modelInstalled)
        {
            return Result(
                PipelineReadinessState.MissingAssets,
                "Audio/Speech setup is required. The installation manager can download the missing whisper.cpp runtime or speech model.");
        }

        // Reached only when both assets count as installed. An asset that exists or has detected
        // files, but whose configured path is gone, lands here rather than in MissingAssets.
        if (runtime is null
            || model is null
            || !runtime.ConfiguredPathExists
            || !model.ConfiguredPathExists)
        {
            return Result(
                PipelineReadinessState.NeedsConfiguration,
                "The whisper.cpp runtime and speech model are installed but have not both been configured for this pipeline.");
        }

        // The probe runs last, only once both configured paths exist. ProductionEnabled alone
        // separates Ready from NeedsVerification.
        var status = _audioRuntimeProbeService.GetSpeechStatusForCurrentConfiguration();
        return status.ProductionEnabled
            ? Result(PipelineReadinessState.Ready, "The Audio/Speech pipeline is ready.")
            : Result(
                PipelineReadinessState.NeedsVerification,
                "The configured whisper.cpp runtime and speech model have not been verified for this computer yet.");
    }

    private static bool IsInstalled(AiAssetState? asset)
    {
        // Any one signal is enough: an existing configured path, at least one detected file, or
        // the Exists flag.
        return asset is not null
            && (asset.ConfiguredPathExists
                || asset.DetectedFileCount > 0
                || asset.Exists);
    }

    private static PipelineReadinessResult Result(PipelineReadinessState state, string message)
    {
        return new PipelineReadinessResult
        {
            Pipeline = AiPipelineKind.AudioSpeech,
            State = state,
            DisplayName = "Audio/Speech pipeline",
            Message = message
        };
    }
}
