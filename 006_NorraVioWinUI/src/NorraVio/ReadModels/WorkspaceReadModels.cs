/*
 * Init-only views bundle a workspace record with its related records. For example, a worksheet is
 * bundled with its artifact, activities, files, source links, solutions and evaluation templates.
 * Each list property starts as an empty list, so a view built without setting a list can still be
 * iterated without a null check. NavigationState is the only type here with settable properties.
 * Each Resolved context pairs one view with such a state.
 */
using NorraVio.Models;
using NorraVio.Repositories;

namespace NorraVio.ReadModels;

public sealed class WorksheetFullView
{
    /// <summary>
    /// Unlike the other properties, Worksheet has no real default; null! only silences the nullable
    /// warning, so a view must set it in its initializer or readers will get null.
    /// </summary>
    public Worksheet Worksheet { get; init; } = null!;
    public Artifact Artifact { get; init; } = new();
    public IReadOnlyList<Activity> Activities { get; init; } = new List<Activity>();
    public IReadOnlyList<ArtifactFile> Files { get; init; } = new List<ArtifactFile>();
    public IReadOnlyList<ArtifactSourceLink> SourceLinks { get; init; } = new List<ArtifactSourceLink>();
    public IReadOnlyList<ActivitySolution> ActivitySolutions { get; init; } = new List<ActivitySolution>();
    public IReadOnlyList<EvaluationTemplate> EvaluationTemplates { get; init; } = new List<EvaluationTemplate>();
}

public sealed class MaterialFullView
{
    public Material Material { get; init; } = new();
    public IReadOnlyList<MaterialChunk> Chunks { get; init; } = new List<MaterialChunk>();
    /// <summary>
    /// Only the ids of linked artifacts are held here, not the artifacts themselves.
    /// </summary>
    public IReadOnlyList<string> LinkedArtifactIds { get; init; } = new List<string>();
}

public sealed class ArtifactEvaluationView
{
    public Artifact Artifact { get; init; } = new();
    public IReadOnlyList<Activity> Activities { get; init; } = new List<Activity>();
    public IReadOnlyList<ActivitySolution> ActivitySolutions { get; init; } = new List<ActivitySolution>();
    public IReadOnlyList<EvaluationTemplate> EvaluationTemplates { get; init; } = new List<EvaluationTemplate>();
}

public sealed class ClassroomWorkspaceView
{
    public Classroom Classroom { get; init; } = new();
    public IReadOnlyList<Sequence> Sequences { get; init; } = new List<Sequence>();
    public IReadOnlyList<Artifact> Artifacts { get; init; } = new List<Artifact>();
    public IReadOnlyList<Material> Materials { get; init; } = new List<Material>();
}

public sealed class SequenceWorkspaceView
{
    public Sequence Sequence { get; init; } = new();
    public IReadOnlyList<Artifact> Artifacts { get; init; } = new List<Artifact>();
    public IReadOnlyList<Material> Materials { get; init; } = new List<Material>();
}

public sealed class WorkspaceHomeView
{
    /// <summary>
    /// Both may be null, so readers must check them before use; the recent lists default to empty
    /// instead.
    /// </summary>
    public Classroom? LastClassroom { get; init; }
    public Sequence? LastSequence { get; init; }
    public IReadOnlyList<Artifact> RecentArtifacts { get; init; } = new List<Artifact>();
    public IReadOnlyList<Material> RecentMaterials { get; init; } = new List<Material>();
}

/// <summary>
/// Public setters let this state change after construction, unlike the init-only views; every id
/// may be null.
/// </summary>
public sealed class NavigationState
{
    public string? CurrentSubjectId { get; set; }
    public string? CurrentClassroomId { get; set; }
    public string? CurrentSequenceId { get; set; }
    public string? CurrentArtifactId { get; set; }
    public string? CurrentMaterialId { get; set; }
}

/// <summary>
/// Each Resolved context defaults both parts to fresh instances, so neither is null when left
/// unset.
/// </summary>
public sealed class ResolvedHomeContext
{
    public WorkspaceHomeView HomeView { get; init; } = new();
    public NavigationState NavigationState { get; init; } = new();
}

public sealed class ResolvedClassroomContext
{
    public ClassroomWorkspaceView ClassroomView { get; init; } = new();
    public NavigationState NavigationState { get; init; } = new();
}

public sealed class ResolvedSequenceContext
{
    public SequenceWorkspaceView SequenceView { get; init; } = new();
    public NavigationState NavigationState { get; init; } = new();
}
