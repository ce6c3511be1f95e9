namespace NorraVio.WinUI.Services;

using NorraVio.Repositories;
using NorraVio.Services;

/// <summary>
/// Adapts the repositories into the home screen DTO. Every read is synchronous; the Task wrappers
/// only satisfy the async facade interface.
/// </summary>
public sealed class RealAppShellFacade : IAppShellFacade
{
    private readonly UserProfileRepository _userProfileRepository;
    private readonly ClassroomRepository _classroomRepository;
    private readonly ArtifactRepository _artifactRepository;
    private readonly MaterialRepository _materialRepository;
    private readonly WorksheetRepository _worksheetRepository;
    private readonly TeachingWorksheetRepository _teachingWorksheetRepository;
    private readonly EvaluationRepository _evaluationRepository;
    private readonly RecentTeachingContextRepository _recentTeachingContextRepository;

    public RealAppShellFacade(
        UserProfileRepository userProfileRepository,
        ClassroomRepository classroomRepository,
        ArtifactRepository artifactRepository,
        MaterialRepository materialRepository,
        WorksheetRepository worksheetRepository,
        TeachingWorksheetRepository teachingWorksheetRepository,
        EvaluationRepository evaluationRepository,
        RecentTeachingContextRepository recentTeachingContextRepository)
    {
        _userProfileRepository = userProfileRepository;
        _classroomRepository = classroomRepository;
        _artifactRepository = artifactRepository;
        _materialRepository = materialRepository;
        _worksheetRepository = worksheetRepository;
        _teachingWorksheetRepository = teachingWorksheetRepository;
        _evaluationRepository = evaluationRepository;
        _recentTeachingContextRepository = recentTeachingContextRepository;
    }

    public Task<HomeScreenDto> GetHomeScreenAsync()
    {
        var user = _userProfileRepository.GetFirst();
        // With no user profile the home screen is still marked as initialized, just with empty
        // counts and lists, so a fresh database is not reported as missing.
        if (user is null)
        {
            return Task.FromResult(new HomeScreenDto { DatabaseInitialized = true });
        }

        var classrooms = _classroomRepository.GetByUser(user.Id);
        // A stale or blank LastClassroomId falls back to the user's first classroom, so the recent
        // titles show some class whenever the user has one.
        var lastClassroom = !string.IsNullOrWhiteSpace(user.LastClassroomId)
            ? _classroomRepository.GetById(user.LastClassroomId!)
            : null;
        lastClassroom ??= classrooms.FirstOrDefault();
        // Without any classroom the artifact and material title lists are empty rather than null.
        var artifacts = lastClassroom is not null
            ? _artifactRepository.GetByClassroom(lastClassroom.Id)
            : [];
        var materials = lastClassroom is not null
            ? _materialRepository.GetByClassroom(lastClassroom.Id)
            : [];

        // Counts are per user, but recent contexts, materials and evaluations are read without a
        // user filter. Recent worksheets load every teaching worksheet and sort in memory, newest
        // first with ties broken by title ignoring case, then keep three.
        return Task.FromResult(new HomeScreenDto
        {
            UserDisplayName = user.DisplayName,
            LastClassroomName = lastClassroom?.Name,
            LastSequenceTitle = null,
            ClassroomCount = _classroomRepository.CountByUser(user.Id),
            MaterialCount = _materialRepository.CountByUser(user.Id),
            WorksheetCount = _worksheetRepository.CountByUser(user.Id),
            DatabaseInitialized = true,
            RecentArtifactTitles = MapArtifacts(artifacts),
            RecentMaterialTitles = MapMaterials(materials),
            RecentContexts = _recentTeachingContextRepository.GetRecent(count: 10)
                .Select(MapRecentContext)
                .ToList(),
            RecentMaterials = _materialRepository.GetRecent(count: 3)
                .Select(MapRecentMaterial)
                .ToList(),
            RecentWorksheets = _teachingWorksheetRepository.GetAll()
                .OrderByDescending(worksheet => worksheet.UpdatedAt)
                .ThenBy(worksheet => worksheet.Title, StringComparer.OrdinalIgnoreCase)
                .Take(3)
                .Select(MapRecentWorksheet)
                .ToList(),
            RecentEvaluations = _evaluationRepository.GetRecent(count: 3)
                .Select(MapRecentEvaluation)
                .ToList()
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

    /// <summary>
    /// A blank classroom name is shown as "No classroom"; the other context fields pass through
    /// unchanged.
    /// </summary>
    private static HomeRecentContextDto MapRecentContext(NorraVio.Models.RecentTeachingContext context)
    {
        return new HomeRecentContextDto
        {
            Id = context.Id,
            ClassroomId = context.ClassroomId,
            ClassroomName = string.IsNullOrWhiteSpace(context.ClassroomName) ? "No classroom" : context.ClassroomName!,
            Subject = context.Subject,
            GradeLevel = context.GradeLevel,
            SequenceId = context.SequenceId,
            SequenceTitle = context.SequenceTitle,
            LessonId = context.LessonId,
            LessonTitle = context.LessonTitle,
            LastWorkspaceTag = context.LastWorkspaceTag,
            LastUsedAt = context.LastUsedAt
        };
    }

    /// <summary>
    /// The type label prefers StudioMaterialType, then the MaterialType enum name, then "Material".
    /// The enum name is never blank, so the last fallback is only reached if ToString yields
    /// whitespace.
    /// </summary>
    private static HomeRecentItemDto MapRecentMaterial(NorraVio.Models.Material material)
    {
        return new HomeRecentItemDto
        {
            Id = material.Id,
            Title = string.IsNullOrWhiteSpace(material.Title) ? "Untitled material" : material.Title,
            Type = FirstNonEmpty(material.StudioMaterialType, material.MaterialType.ToString(), "Material"),
            UpdatedAt = material.UpdatedAt
        };
    }

    private static HomeRecentItemDto MapRecentWorksheet(NorraVio.Models.TeachingWorksheet worksheet)
    {
        return new HomeRecentItemDto
        {
            Id = worksheet.Id,
            Title = string.IsNullOrWhiteSpace(worksheet.Title) ? "Untitled worksheet" : worksheet.Title,
            Type = FirstNonEmpty(worksheet.WorksheetType, "Worksheet"),
            UpdatedAt = worksheet.UpdatedAt
        };
    }

    /// <summary>
    /// Only the mode "TeachingMaterialReview", compared ignoring case, gets the material review
    /// label; any other value, including null, is labeled a student work review.
    /// </summary>
    private static HomeRecentItemDto MapRecentEvaluation(NorraVio.Models.TeachingEvaluation evaluation)
    {
        return new HomeRecentItemDto
        {
            Id = evaluation.Id,
            Title = string.IsNullOrWhiteSpace(evaluation.Title) ? "Untitled review" : evaluation.Title,
            Type = string.Equals(evaluation.EvaluationMode, "TeachingMaterialReview", StringComparison.OrdinalIgnoreCase)
                ? "Teaching material review"
                : "Student work review",
            UpdatedAt = evaluation.UpdatedAt
        };
    }

    /// <summary>
    /// Returns the first value that is not null or whitespace, trimmed; for example (null, "  Quiz
    /// ", "Worksheet") gives "Quiz". It returns an empty string when all are blank.
    /// </summary>
    private static string FirstNonEmpty(params string?[] values)
    {
        foreach (var value in values)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value.Trim();
            }
        }

        return string.Empty;
    }
}
