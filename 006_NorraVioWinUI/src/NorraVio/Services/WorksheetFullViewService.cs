/*
 * Collects everything shown for a worksheet artifact: the artifact, its worksheet record,
 * activities, files, source links, activity solutions and evaluation templates. Only the artifact
 * is required; a missing id throws InvalidOperationException before any other query. The worksheet
 * result is not null-checked here, so the view carries whatever GetByArtifact returns.
 */
using NorraVio.Models;
using NorraVio.ReadModels;
using NorraVio.Repositories;

namespace NorraVio.Services;

public sealed class WorksheetFullViewService
{
    private readonly ArtifactRepository _artifactRepository;
    private readonly WorksheetRepository _worksheetRepository;
    private readonly ActivityRepository _activityRepository;
    private readonly ArtifactFileRepository _artifactFileRepository;
    private readonly ArtifactSourceLinkRepository _artifactSourceLinkRepository;
    private readonly ActivitySolutionRepository _activitySolutionRepository;
    private readonly EvaluationTemplateRepository _evaluationTemplateRepository;

    public WorksheetFullViewService(
        ArtifactRepository artifactRepository,
        WorksheetRepository worksheetRepository,
        ActivityRepository activityRepository,
        ArtifactFileRepository artifactFileRepository,
        ArtifactSourceLinkRepository artifactSourceLinkRepository,
        ActivitySolutionRepository activitySolutionRepository,
        EvaluationTemplateRepository evaluationTemplateRepository)
    {
        _artifactRepository = artifactRepository;
        _worksheetRepository = worksheetRepository;
        _activityRepository = activityRepository;
        _artifactFileRepository = artifactFileRepository;
        _artifactSourceLinkRepository = artifactSourceLinkRepository;
        _activitySolutionRepository = activitySolutionRepository;
        _evaluationTemplateRepository = evaluationTemplateRepository;
    }

    public WorksheetFullView Get(string artifactId)
    {
        Artifact? artifact = _artifactRepository.GetById(artifactId);
        if (artifact is null)
        {
            throw new InvalidOperationException($"Artifact not found: {artifactId}");
        }

        var activities = _activityRepository.GetByArtifact(artifactId);
        // The second argument is fixed at false, so callers of Get cannot change it.
        var files = _artifactFileRepository.GetByArtifact(artifactId, false);
        var sourceLinks = _artifactSourceLinkRepository.GetByArtifact(artifactId);
        // Solutions are keyed by the activity ids from the activity query, so an artifact with no
        // activities passes an empty id sequence.
        var solutions = _activitySolutionRepository.GetByActivityIds(activities.Select(a => a.Id));
        var templates = _evaluationTemplateRepository.GetByArtifact(artifactId);

        // The worksheet is queried inside the initializer, after all the other lookups have run.
        return new WorksheetFullView
        {
            Artifact = artifact,
            Worksheet = _worksheetRepository.GetByArtifact(artifactId),
            Activities = activities,
            Files = files,
            SourceLinks = sourceLinks,
            ActivitySolutions = solutions,
            EvaluationTemplates = templates
        };
    }
}
