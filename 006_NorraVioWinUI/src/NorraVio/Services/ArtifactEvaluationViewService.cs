/*
 * Assembles the read model for evaluating one artifact: the artifact, its activities, the
 * solutions to those activities and its evaluation templates. The artifact must exist, otherwise
 * InvalidOperationException is thrown before any other repository is queried. Solutions are found
 * through the activity ids rather than the artifact id, so they follow whatever the activity query
 * returns.
 */
using NorraVio.Models;
using NorraVio.ReadModels;
using NorraVio.Repositories;

namespace NorraVio.Services;

public sealed class ArtifactEvaluationViewService
{
    private readonly ArtifactRepository _artifactRepository;
    private readonly ActivityRepository _activityRepository;
    private readonly ActivitySolutionRepository _activitySolutionRepository;
    private readonly EvaluationTemplateRepository _evaluationTemplateRepository;

    public ArtifactEvaluationViewService(
        ArtifactRepository artifactRepository,
        ActivityRepository activityRepository,
        ActivitySolutionRepository activitySolutionRepository,
        EvaluationTemplateRepository evaluationTemplateRepository)
    {
        _artifactRepository = artifactRepository;
        _activityRepository = activityRepository;
        _activitySolutionRepository = activitySolutionRepository;
        _evaluationTemplateRepository = evaluationTemplateRepository;
    }

    public ArtifactEvaluationView Get(string artifactId)
    {
        Artifact? artifact = _artifactRepository.GetById(artifactId);
        if (artifact is null)
        {
            throw new InvalidOperationException($"Artifact not found: {artifactId}");
        }

        var activities = _activityRepository.GetByArtifact(artifactId);
        // Select is deferred, so the id sequence is enumerated inside the solution repository
        // call, not here.
        var solutions = _activitySolutionRepository.GetByActivityIds(activities.Select(a => a.Id));
        var templates = _evaluationTemplateRepository.GetByArtifact(artifactId);

        return new ArtifactEvaluationView
        {
            Artifact = artifact,
            Activities = activities,
            ActivitySolutions = solutions,
            EvaluationTemplates = templates
        };
    }
}
