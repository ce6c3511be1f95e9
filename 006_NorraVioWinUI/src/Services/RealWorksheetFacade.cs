namespace NorraVio.WinUI.Services;

using NorraVio.Services;

/// <summary>
/// Flattens the full worksheet view into display strings; only the artifact is required, the
/// worksheet details are optional.
/// </summary>
public sealed class RealWorksheetFacade : IWorksheetFacade
{
    private readonly WorksheetFullViewService _worksheetFullViewService;

    public RealWorksheetFacade(WorksheetFullViewService worksheetFullViewService)
    {
        _worksheetFullViewService = worksheetFullViewService;
    }

    public Task<WorksheetDto> GetWorksheetAsync(string artifactId)
    {
        var view = _worksheetFullViewService.Get(artifactId);
        return Task.FromResult(new WorksheetDto
        {
            Title = view.Artifact.Title,
            WorksheetMode = view.Worksheet?.WorksheetMode.ToString() ?? "unknown",
            DifficultyLevel = view.Worksheet?.DifficultyLevel,
            Status = view.Artifact.Status.ToString(),
            PlainTextPreview = view.Artifact.PlainTextPreview,
            ActivitySummaries = MapActivities(view.Activities),
            FileNames = MapFiles(view.Files),
            SourceSummaries = MapSourceLinks(view.SourceLinks),
            SolutionSummaries = MapSolutions(view.ActivitySolutions),
            EvaluationTemplateSummaries = MapTemplates(view.EvaluationTemplates)
        });
    }

    private static IReadOnlyList<string> MapActivities(IReadOnlyList<NorraVio.Models.Activity> activities)
    {
        var summaries = new List<string>();
        foreach (var activity in activities)
        {
            summaries.Add($"{activity.ActivityCategory}: {activity.InstructionText}");
        }

        return summaries;
    }

    private static IReadOnlyList<string> MapFiles(IReadOnlyList<NorraVio.Models.ArtifactFile> files)
    {
        var names = new List<string>();
        foreach (var file in files)
        {
            names.Add(file.FileName);
        }

        return names;
    }

    private static IReadOnlyList<string> MapSourceLinks(IReadOnlyList<NorraVio.Models.ArtifactSourceLink> links)
    {
        var summaries = new List<string>();
        foreach (var link in links)
        {
            summaries.Add($"{link.SourceType}: {link.Role} ({link.SourceId})");
        }

        return summaries;
    }

    private static IReadOnlyList<string> MapSolutions(IReadOnlyList<NorraVio.Repositories.ActivitySolution> solutions)
    {
        var summaries = new List<string>();
        foreach (var solution in solutions)
        {
            // Only reports that a solution exists per activity id; the solution content is not
            // shown.
            summaries.Add($"Activity {solution.ActivityId}: solution available");
        }

        return summaries;
    }

    private static IReadOnlyList<string> MapTemplates(IReadOnlyList<NorraVio.Models.EvaluationTemplate> templates)
    {
        var summaries = new List<string>();
        foreach (var template in templates)
        {
            // The bare template type is the default summary; it is kept when the JSON is blank,
            // invalid or has no top-level max_score.
            var summary = template.TemplateType.ToString();
            try
            {
                if (!string.IsNullOrWhiteSpace(template.ContentJson))
                {
                    using var doc = System.Text.Json.JsonDocument.Parse(template.ContentJson);
                    if (doc.RootElement.TryGetProperty("max_score", out var maxScore))
                    {
                        // max_score is printed as the raw JSON element text, so a value of 20
                        // shows as "Rubric: max score 20" with whatever type name applies.
                        summary = $"{template.TemplateType}: max score {maxScore}";
                    }
                }
            }
            catch
            {
            }

            summaries.Add(summary);
        }

        return summaries;
    }
}
