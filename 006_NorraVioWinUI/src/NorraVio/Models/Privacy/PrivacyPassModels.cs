/*
 * Records of a privacy pass over text. The report holds what was detected along with hashes of the
 * input, filtered output, redaction context and manual edits. The result wraps the filtered text
 * with that report and a review flag. A separate decision says whether an action on student data
 * is allowed, with a reason and a user-facing message.
 */
using System;
using System.Collections.Generic;

namespace NorraVio.Models.Privacy;

public sealed class PrivacyPassReport
{
    /// <summary>
    /// Defaults to a hyphenated GUID string, unlike the N-format ids in the other models. CreatedAt
    /// defaults to construction time, while CompletedAtUtc stays at its default until set.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string? EvaluationId { get; set; }
    public string SourceContextItemId { get; set; } = string.Empty;
    public bool Success { get; set; }
    public bool ContainsStudentData { get; set; }
    public bool ContainsSensitiveSupportData { get; set; }
    public string RedactionCategories { get; set; } = string.Empty;
    public int DetectedItemCount { get; set; }
    public string Warnings { get; set; } = string.Empty;
    public string StatusMessage { get; set; } = string.Empty;
    public string InputContentHash { get; set; } = string.Empty;
    public string FilteredContentHash { get; set; } = string.Empty;
    public string RedactionContextHash { get; set; } = string.Empty;
    public string EngineVersion { get; set; } = string.Empty;
    public string RuleSetVersion { get; set; } = string.Empty;
    /// <summary>
    /// Starts as an empty JSON object, so a report without counts still holds valid JSON.
    /// </summary>
    public string CategoryCountsJson { get; set; } = "{}";
    public string ManualEditsHash { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime CompletedAtUtc { get; set; }
}

public sealed class PrivacyPassResult
{
    public bool Success { get; set; }
    public string FilteredText { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to a fresh empty report, so Report is never null even on failure.
    /// </summary>
    public PrivacyPassReport Report { get; set; } = new();
    public string? ErrorMessage { get; set; }
    public bool RequiresTeacherReview { get; set; }
    public IReadOnlyList<string> Warnings { get; set; } = Array.Empty<string>();
}

public sealed class StudentDataSafetyDecision
{
    public bool Allowed { get; set; }
    public string Reason { get; set; } = string.Empty;
    public string UserMessage { get; set; } = string.Empty;
}
