/*
 * Carries a classroom's name, subject, school year and the titles of its sequences, artifacts and
 * materials. The title lists default to empty lists when they are not set.
 */
namespace NorraVio.WinUI.Services;

public sealed class ClassroomWorkspaceDto
{
    public string? ClassroomName { get; init; }
    public string? SubjectDisplayName { get; init; }
    public string? SchoolYear { get; init; }
    public IReadOnlyList<string> SequenceTitles { get; init; } = new List<string>();
    public IReadOnlyList<string> ArtifactTitles { get; init; } = new List<string>();
    public IReadOnlyList<string> MaterialTitles { get; init; } = new List<string>();
}
