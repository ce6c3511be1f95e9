namespace NorraVio.WinUI.Services;

using NorraVio.Application;

/// <summary>
/// Opens a class through AppShellService and returns its name, year, units, artifacts and materials
/// as flat title lists.
/// </summary>
public sealed class RealWorkspaceFacade : IWorkspaceFacade
{
    private readonly AppShellService _appShellService;

    public RealWorkspaceFacade(AppShellService appShellService)
    {
        _appShellService = appShellService;
    }

    public Task<ClassroomWorkspaceDto> GetClassroomWorkspaceAsync(string classroomId)
    {
        var context = _appShellService.OpenClassroom(classroomId);
        return Task.FromResult(new ClassroomWorkspaceDto
        {
            ClassroomName = context.ClassroomView.Classroom.Name,
            SubjectDisplayName = context.ClassroomView.Classroom.SubjectId,
            SchoolYear = context.ClassroomView.Classroom.SchoolYear,
            SequenceTitles = MapSequences(context.ClassroomView.Sequences),
            ArtifactTitles = MapArtifacts(context.ClassroomView.Artifacts),
            MaterialTitles = MapMaterials(context.ClassroomView.Materials)
        });
    }

    private static IReadOnlyList<string> MapSequences(IReadOnlyList<NorraVio.Models.Sequence> sequences)
    {
        var titles = new List<string>();
        foreach (var sequence in sequences)
        {
            titles.Add(sequence.Title);
        }

        return titles;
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
