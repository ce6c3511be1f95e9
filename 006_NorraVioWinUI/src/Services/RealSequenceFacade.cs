namespace NorraVio.WinUI.Services;

using NorraVio.Application;

/// <summary>
/// Opens a unit through AppShellService and flattens its artifacts and materials into title lists
/// for the sequence workspace.
/// </summary>
public sealed class RealSequenceFacade : ISequenceFacade
{
    private readonly AppShellService _appShellService;

    public RealSequenceFacade(AppShellService appShellService)
    {
        _appShellService = appShellService;
    }

    public Task<SequenceWorkspaceDto> GetSequenceWorkspaceAsync(string sequenceId)
    {
        // Opening goes through the shell service rather than a repository, so any state that
        // OpenSequence records happens on each load.
        var context = _appShellService.OpenSequence(sequenceId);
        return Task.FromResult(new SequenceWorkspaceDto
        {
            SequenceTitle = context.SequenceView.Sequence.Title,
            Theme = context.SequenceView.Sequence.Theme,
            SchoolYear = context.SequenceView.Sequence.SchoolYear,
            ArtifactTitles = MapArtifacts(context.SequenceView.Artifacts),
            MaterialTitles = MapMaterials(context.SequenceView.Materials)
        });
    }

    private static IReadOnlyList<string> MapArtifacts(IReadOnlyList<NorraVio.Models.Artifact> artifacts)
    {
        var titles = new List<string>();
        foreach (var artifact in artifacts)
        {
            titles.Add(artifact.Title);
        }

        return titles;
    }

    private static IReadOnlyList<string> MapMaterials(IReadOnlyList<NorraVio.Models.Material> materials)
    {
        var titles = new List<string>();
        foreach (var material in materials)
        {
            titles.Add(material.Title);
        }

        return titles;
    }
}
