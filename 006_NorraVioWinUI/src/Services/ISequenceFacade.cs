/*
 * Loads a sequence workspace as a SequenceWorkspaceDto by its id, asynchronously.
 */
namespace NorraVio.WinUI.Services;

public interface ISequenceFacade
{
    Task<SequenceWorkspaceDto> GetSequenceWorkspaceAsync(string sequenceId);
}
