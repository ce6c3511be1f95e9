/*
 * Generates an expectation-horizon evaluation template for an artifact and stores it, replacing
 * any existing template of that type. For each activity it takes criteria and points from a
 * criteria provider, attaches the stored solution text and scoring hint, and sums the points. The
 * result is serialized to JSON as the template content. The repository record is updated when a
 * template for that artifact and type exists and inserted otherwise, and the returned result
 * reports which path was taken.
 */
using System.Text.Json;
using NorraVio.Models;
using NorraVio.Repositories;

namespace NorraVio.Services;

public sealed class ExpectationService
{
    private readonly ActivityRepository _activityRepository;
    private readonly ActivitySolutionRepository _activitySolutionRepository;
    private readonly EvaluationTemplateRepository _evaluationTemplateRepository;

    public ExpectationService(
        ActivityRepository activityRepository,
        ActivitySolutionRepository activitySolutionRepository,
        EvaluationTemplateRepository evaluationTemplateRepository)
    {
        _activityRepository = activityRepository;
        _activitySolutionRepository = activitySolutionRepository;
        _evaluationTemplateRepository = evaluationTemplateRepository;
    }

    public ExpectationTemplateResult GenerateOrReplaceExpectationHorizon(
        string artifactId,
        bool createdByAi = true,
        Func<Activity, CriteriaTemplate>? criteriaProvider = null)
    {
        var activities = _activityRepository.GetByArtifact(artifactId);
        var solutions = _activitySolutionRepository.GetByActivityIds(activities.Select(a => a.Id));

        // If several solutions share an activity id, the later one in the list overwrites the
        // earlier, so at most one solution per activity is used.
        var solutionByActivityId = new Dictionary<string, ActivitySolution>();
        foreach (var solution in solutions)
        {
            solutionByActivityId[solution.ActivityId] = solution;
        }

        // A caller-supplied provider replaces the category-based defaults entirely.
        criteriaProvider ??= DefaultCriteriaProvider;

        var activityTemplates = new List<object>();
        // Example: three activities scored by the default provider give 5 + 5 + 5 = 15 total
        // points. With no activities, the total is 0 and the activities array is empty.
        var totalPoints = 0;

        foreach (var activity in activities)
        {
            var criteria = criteriaProvider(activity);
            totalPoints += criteria.Points;

            // A missing solution leaves expectedResponse null. A stored hint wins even when it is
            // an empty string; the criteria hint is used only when the solution or its hint is
            // null.
            solutionByActivityId.TryGetValue(activity.Id, out var solution);
            var expectedResponse = solution?.SolutionText;
            var scoringHintText = solution?.ScoringHintText ?? criteria.ScoringHintText;

            activityTemplates.Add(new
            {
                activityId = activity.Id,
                criteria = criteria.Criteria,
                points = criteria.Points,
                expectedResponse = expectedResponse,
                scoringHintText = scoringHintText
            });
        }

        var payload = new
        {
            title = "Auto-generated Evaluation Template",
            templateType = "expectation_horizon",
            artifactId = artifactId,
            totalPoints = totalPoints,
            activities = activityTemplates
        };

        var contentJson = JsonSerializer.Serialize(payload);
        var now = DateTime.UtcNow;

        var existing = _evaluationTemplateRepository.GetByArtifactAndType(
            artifactId,
            EvaluationTemplateType.ExpectationHorizon);

        // Replacing keeps the existing Id and CreatedAt and rewrites only the content, the AI flag
        // and UpdatedAt.
        if (existing != null)
        {
            existing.ContentJson = contentJson;
            existing.CreatedByAi = createdByAi;
            existing.UpdatedAt = now;
            _evaluationTemplateRepository.Update(existing);

            return new ExpectationTemplateResult
            {
                Template = existing,
                CreatedNew = false,
                ReplacedExisting = true
            };
        }

        // A new template gets a fresh GUID string id, and CreatedAt and UpdatedAt share the same
        // timestamp.
        var template = new EvaluationTemplate
        {
            Id = Guid.NewGuid().ToString(),
            ArtifactId = artifactId,
            TemplateType = EvaluationTemplateType.ExpectationHorizon,
            ContentJson = contentJson,
            CreatedByAi = createdByAi,
            CreatedAt = now,
            UpdatedAt = now
        };

        _evaluationTemplateRepository.Insert(template);

        return new ExpectationTemplateResult
        {
            Template = template,
            CreatedNew = true,
            ReplacedExisting = false
        };
    }

    /// <summary>
    /// Matches on the trimmed, lower-cased category and subtype, so " Reading " with
    /// "COMPREHENSION" still hits the comprehension rule. Null values become empty strings and fall
    /// through to the generic correctness and completeness criteria. Every branch awards 5 points.
    /// </summary>
    private static CriteriaTemplate DefaultCriteriaProvider(Activity activity)
    {
        var category = (activity.ActivityCategory ?? string.Empty).Trim().ToLowerInvariant();
        var subtype = (activity.ActivitySubtype ?? string.Empty).Trim().ToLowerInvariant();

        if (category == "reading" && subtype == "comprehension")
        {
            return new CriteriaTemplate(
                new[] { "correctness", "comprehension" },
                5,
                "Score for accurate understanding and relevance to the text.");
        }

        if (category == "vocabulary" && subtype == "keyword_extraction")
        {
            return new CriteriaTemplate(
                new[] { "relevance", "coverage", "accuracy" },
                5,
                "Score for selecting relevant keywords and explaining them accurately.");
        }

        if (category == "writing" && (subtype == "short_text" || subtype == "reflection"))
        {
            return new CriteriaTemplate(
                new[] { "task_completion", "clarity", "language_use" },
                5,
                "Score for task completion, coherence, and appropriate language use.");
        }

        return new CriteriaTemplate(
            new[] { "correctness", "completeness" },
            5,
            "Score for overall correctness and completeness.");
    }
}

/// <summary>
/// Immutable per-activity grading settings: criterion names, points, and the hint used when no
/// stored solution hint exists.
/// </summary>
public sealed class CriteriaTemplate
{
    public CriteriaTemplate(IReadOnlyList<string> criteria, int points, string scoringHintText)
    {
        Criteria = criteria;
        Points = points;
        ScoringHintText = scoringHintText;
    }

    public IReadOnlyList<string> Criteria { get; }
    public int Points { get; }
    public string ScoringHintText { get; }
}
