/*
 * Records whether repository data came from the remote source or from the last known good store.
 */
namespace NorraVio.WinUI.Services.Ai.RepositoryV2;

public enum AiRepositoryAcquisitionSource
{
    Remote,
    LastKnownGood,
}
