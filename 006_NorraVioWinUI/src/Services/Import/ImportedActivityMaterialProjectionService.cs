/*
 * Turns an imported resource whose text splits into an activity section and a solution section
 * into a stored material with three ordered parts. ProjectIfDetected runs a fixed chain of gates
 * on one shared result object: the privacy check, then structure detection, then the confidence
 * check, then the duplicate lookup, then the user profile lookup. Each gate can return early with
 * a message. Only when every gate passes does it build the material and its parts and save them
 * through the material repository. Warnings from the low-confidence, missing-profile and creation
 * paths go onto both the returned result and the resource itself.
 */
using NorraVio.Models;
using NorraVio.Repositories;
using NorraVio.Services;
using NorraVio.WinUI.Models;
using System.Text.Json;

namespace NorraVio.WinUI.Services.Import;

public sealed class ImportedActivityMaterialProjectionService : IImportedActivityMaterialProjectionService
{
    /// <summary>
    /// Marker set on every material this service creates. Duplicate lookup and unique-title
    /// numbering only consider materials whose studio type equals it, ignoring case.
    /// </summary>
    private const string StudioMaterialType = "Imported Activity";
    private readonly IImportedActivityStructureDetector _structureDetector;
    private readonly UserProfileRepository _userProfileRepository;
    private readonly MaterialRepository _materialRepository;
    private readonly MaterialPartRepository _materialPartRepository;

    public ImportedActivityMaterialProjectionService(
        IImportedActivityStructureDetector structureDetector,
        UserProfileRepository userProfileRepository,
        MaterialRepository materialRepository,
        MaterialPartRepository materialPartRepository)
    {
        _structureDetector = structureDetector;
        _userProfileRepository = userProfileRepository;
        _materialRepository = materialRepository;
        _materialPartRepository = materialPartRepository;
    }

    public ImportedActivityMaterialProjectionResult ProjectIfDetected(
        ImportedResource resource,
        ImportedResourceRequest request)
    {
        var result = new ImportedActivityMaterialProjectionResult();
        // Checked before detection, so private or student material never reaches the detector from
        // here.
        if (IsPrivateOrStudentWork(resource))
        {
            result.SkippedForPrivacy = true;
            result.Message = "Activity/solution material projection skipped for student work or private data.";
            return result;
        }

        // Detection warnings are copied into the result only, not onto the resource.
        result.Detection = _structureDetector.Detect(resource);
        result.Warnings.AddRange(result.Detection.Warnings);
        // Either section alone counts as a detected structure; only beyond this point is
        // ProjectionAttempted set.
        if (!result.Detection.HasStudentPage && !result.Detection.HasSolutions)
        {
            result.Message = "No activity/solution structure detected.";
            return result;
        }

        result.ProjectionAttempted = true;
        // Below the usable threshold nothing is saved, and the warning is recorded on both the
        // result and the resource.
        if (!result.Detection.IsUsableForMaterialProjection)
        {
            var warning = "Possible activity/solution structure detected, but confidence is too low for automatic material projection. Please review manually.";
            result.Warnings.Add(warning);
            resource.Warnings.Add(warning);
            result.Message = "Possible activity and solution sections detected, but automatic conversion needs review.";
            return result;
        }

        // A match comes back as ProjectedMaterial with DuplicateSuppressed set, so repeated
        // imports into the same classroom, sequence and lesson reuse one material.
        var duplicate = FindDuplicate(resource, request);
        if (duplicate is not null)
        {
            result.DuplicateSuppressed = true;
            result.ProjectedMaterial = duplicate;
            result.Message = "Activity and solution sections detected. A matching structured material already exists, so no duplicate was created.";
            return result;
        }

        // Only the first stored profile is used; it supplies the owner id and the subject fallback
        // chain.
        var profile = _userProfileRepository.GetFirst();
        if (profile is null)
        {
            var warning = "A user profile is required before creating imported activity materials.";
            result.Warnings.Add(warning);
            resource.Warnings.Add(warning);
            result.Message = warning;
            return result;
        }

        // One timestamp is shared by the material and all three parts, so their created and
        // updated times match exactly.
        var now = DateTime.UtcNow;
        // The subject falls back from the profile's last subject to its default, then to the
        // literal "context" when both are blank. The content holds both sections under heading
        // lines. The summary is the first 180 characters of the student page, with "..." appended
        // when the text is longer.
        var material = new Material
        {
            Id = Guid.NewGuid().ToString("N"),
            UserProfileId = profile.Id,
            ClassroomId = request.ClassroomId,
            SequenceId = request.SequenceId,
            LessonId = request.LessonId,
            SubjectId = FirstNonEmpty(profile.LastSubjectId, profile.DefaultSubjectId, "context"),
            SubjectText = null,
            Title = CreateUniqueTitle(resource.Title),
            MaterialType = MaterialType.Text,
            StudioMaterialType = StudioMaterialType,
            ContentText = FormatStructuredContent(result.Detection),
            SummaryText = CreatePreview(result.Detection.StudentPageText, 180),
            SourceType = MaterialSourceType.Upload,
            SourcePath = resource.OriginalFilePath,
            MetadataJson = CreateMetadataJson(resource, result.Detection),
            CreatedAt = now,
            UpdatedAt = now
        };

        // These two warnings are always present, followed by the conditional ones; the whole list
        // becomes the third part's text, one warning per line.
        var warnings = new List<string>
        {
            "Imported activity structure was detected using heading heuristics.",
            "Please review the generated Student Page and Solutions before classroom use."
        };

        if (HasAiGeneratedTranscript(resource))
        {
            warnings.Add("This material was created from an AI-generated image transcript. Please review before classroom use.");
        }

        if (resource.Kind == ImportedResourceKind.TextDocument)
        {
            warnings.Add("Table or layout structure may not be preserved by plain text extraction.");
        }

        // Sort orders 1, 2 and 3 fix the order student page, solution, warnings.
        var parts = new List<MaterialPart>
        {
            CreatePart(material.Id, "StudentPage", "Activity / Student Page", result.Detection.StudentPageText, 1, now),
            CreatePart(material.Id, "Solution", "Solution", result.Detection.SolutionText, 2, now),
            CreatePart(material.Id, "Warnings", "Warnings", string.Join(Environment.NewLine, warnings), 3, now)
        };

        // The save runs before warnings are copied onto the resource and result, so a throwing
        // save leaves both lists without the creation warnings.
        _materialRepository.SaveAggregate(material, parts, true);
        resource.Warnings.AddRange(warnings);
        result.Warnings.AddRange(warnings);
        result.MaterialCreated = true;
        result.ProjectedMaterial = material;
        result.Message = "Activity and solution sections detected. A structured material was created with Student Page and Solutions.";
        return result;
    }

    /// <summary>
    /// Returns the first stored imported-activity material in the same classroom, sequence and
    /// lesson that matches on any of three tests: its metadata names this resource id, its metadata
    /// names this source path, or its title equals the resource title ignoring case. The needles
    /// are exact JSON key/value text, matching the compact output of CreateMetadataJson.
    /// </summary>
    private Material? FindDuplicate(ImportedResource resource, ImportedResourceRequest request)
    {
        // A blank or missing path gives no path needle, so only the id and title tests can match.
        var sourcePath = resource.OriginalFilePath?.Trim();
        var resourceNeedle = $"\"sourceImportedResourceId\":\"{EscapeJsonNeedle(resource.Id)}\"";
        var sourcePathNeedle = string.IsNullOrWhiteSpace(sourcePath)
            ? null
            : $"\"sourcePath\":\"{EscapeJsonNeedle(sourcePath)}\"";

        return _materialRepository.GetAll(false)
            .FirstOrDefault(material =>
                string.Equals(material.StudioMaterialType, StudioMaterialType, StringComparison.OrdinalIgnoreCase)
                && MatchesContext(material, request)
                && (ContainsMetadataNeedle(material.MetadataJson, resourceNeedle)
                    || (sourcePathNeedle is not null && ContainsMetadataNeedle(material.MetadataJson, sourcePathNeedle))
                    || string.Equals(material.Title, resource.Title, StringComparison.CurrentCultureIgnoreCase)));
    }

    /// <summary>
    /// Null and empty ids compare equal, so a material with no lesson matches a request with no
    /// lesson but not one with a lesson.
    /// </summary>
    private static bool MatchesContext(Material material, ImportedResourceRequest request)
    {
        return string.Equals(material.ClassroomId ?? "", request.ClassroomId ?? "", StringComparison.OrdinalIgnoreCase)
               && string.Equals(material.SequenceId ?? "", request.SequenceId ?? "", StringComparison.OrdinalIgnoreCase)
               && string.Equals(material.LessonId ?? "", request.LessonId ?? "", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Example: if "Fractions" and "Fractions (2)" are taken, the loop returns "Fractions (3)". If
    /// numbers 2 through 999 are all taken, a UTC timestamp suffix is used. A blank title falls
    /// back to "Imported activity".
    /// </summary>
    private string CreateUniqueTitle(string requestedTitle)
    {
        var baseTitle = FirstNonEmpty(requestedTitle, "Imported activity");
        // Titles compare ignoring case under the current culture, so "Quiz" collides with "QUIZ"
        // but not with a material of another studio type.
        var existingTitles = _materialRepository
            .GetAll(false)
            .Where(material => string.Equals(material.StudioMaterialType, StudioMaterialType, StringComparison.OrdinalIgnoreCase))
            .Select(material => material.Title)
            .ToHashSet(StringComparer.CurrentCultureIgnoreCase);
        if (!existingTitles.Contains(baseTitle))
        {
            return baseTitle;
        }

        for (var index = 2; index < 1000; index++)
        {
            var candidate = $"{baseTitle} ({index})";
            if (!existingTitles.Contains(candidate))
            {
                return candidate;
            }
        }

        return $"{baseTitle} ({DateTime.UtcNow:yyyyMMddHHmmss})";
    }

    private static string FormatStructuredContent(ImportedActivityStructureDetectionResult detection)
    {
        return $"# Student Page{Environment.NewLine}{detection.StudentPageText.Trim()}{Environment.NewLine}{Environment.NewLine}# Solutions{Environment.NewLine}{detection.SolutionText.Trim()}";
    }

    /// <summary>
    /// FindDuplicate searches this JSON as plain text for the sourceImportedResourceId and
    /// sourcePath keys, so renaming either key changes duplicate detection.
    /// </summary>
    private static string CreateMetadataJson(
        ImportedResource resource,
        ImportedActivityStructureDetectionResult detection)
    {
        var payload = new
        {
            processingMode = "ImportedResource",
            sourceImportedResourceId = resource.Id,
            sourceFileName = resource.OriginalFileName,
            sourcePath = resource.OriginalFilePath,
            generatedFromAiTranscript = HasAiGeneratedTranscript(resource),
            detectionMethod = detection.DetectionMethod,
            detectionConfidence = detection.Confidence
        };

        return JsonSerializer.Serialize(payload);
    }

    private static MaterialPart CreatePart(string materialId, string partKind, string title, string content, int sortOrder, DateTime now)
    {
        return new MaterialPart
        {
            Id = Guid.NewGuid().ToString("N"),
            MaterialId = materialId,
            PartKind = partKind,
            Title = title,
            Content = content.Trim(),
            SortOrder = sortOrder,
            CreatedAt = now,
            UpdatedAt = now
        };
    }

    /// <summary>
    /// Either sensitivity value, or the student-work type, is enough to skip.
    /// </summary>
    private static bool IsPrivateOrStudentWork(ImportedResource resource)
    {
        return resource.Sensitivity is ImportedResourceSensitivity.StudentWork or ImportedResourceSensitivity.ContainsPersonalData
               || resource.Type == ImportedResourceType.StudentWork;
    }

    /// <summary>
    /// True when any transcript text exists, or when an extraction is marked AI-generated and its
    /// method name contains "Transcription", ignoring case.
    /// </summary>
    private static bool HasAiGeneratedTranscript(ImportedResource resource)
    {
        return !string.IsNullOrWhiteSpace(resource.TranscriptText)
               || resource.Extractions.Any(extraction => extraction.IsAiGenerated && extraction.Method.Contains("Transcription", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// This is a plain substring search ignoring case, and blank metadata never matches.
    /// </summary>
    private static bool ContainsMetadataNeedle(string? metadataJson, string needle)
    {
        return !string.IsNullOrWhiteSpace(metadataJson)
               && metadataJson.Contains(needle, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Backslashes are doubled before quotes are prefixed, so the backslash added for a quote is
    /// not doubled again.
    /// </summary>
    private static string EscapeJsonNeedle(string value)
    {
        return value.Replace("\\", "\\\\", StringComparison.Ordinal).Replace("\"", "\\\"", StringComparison.Ordinal);
    }

    /// <summary>
    /// Returns null for null or blank content. Example: 200 trimmed characters with maxLength 180
    /// give the first 180 characters plus "...", 183 characters in all.
    /// </summary>
    private static string? CreatePreview(string content, int maxLength)
    {
        var normalized = content?.Trim() ?? string.Empty;
        if (normalized.Length == 0)
        {
            return null;
        }

        return normalized.Length <= maxLength ? normalized : normalized[..maxLength] + "...";
    }

    /// <summary>
    /// Returns the first value that is not null or whitespace, trimmed, or an empty string when
    /// none qualifies. Callers pass a non-blank literal last to get a non-empty result.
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
