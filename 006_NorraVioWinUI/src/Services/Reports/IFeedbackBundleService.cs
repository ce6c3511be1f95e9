/*
 * Gathers one student's feedback from every imported source into a bundle. Build walks each
 * source's entries and keeps those that are included, matched to the student by exact ordinal id,
 * and carry non-blank text. Each kept entry is copied into an item tagged with its source id and
 * subject. The bundle's counts are computed on each read from that item list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NorraVio.Models;

namespace NorraVio.WinUI.Services.Reports;

public sealed class StudentFeedbackItem
{
    public string SourceId { get; init; } = string.Empty;
    public string EntryId { get; init; } = string.Empty;
    public string? Subject { get; init; }
    public string FeedbackText { get; init; } = string.Empty;
}

public sealed class StudentFeedbackBundle
{
    public string StudentId { get; init; } = string.Empty;
    public List<StudentFeedbackItem> FeedbackItems { get; init; } = [];
    /// <summary>
    /// Two items from the same source count once, and source ids compare case-sensitively.
    /// </summary>
    public int SourceCount => FeedbackItems.Select(item => item.SourceId).Distinct(StringComparer.Ordinal).Count();
    public int ItemCount => FeedbackItems.Count;
}

public sealed class FeedbackBundleService : IFeedbackBundleService
{
    public StudentFeedbackBundle Build(ReportProject project, string studentId)
    {
        // When the project has no combine-feedback data, the null-conditional falls through to an
        // empty list, so the bundle still comes back with zero items and zero sources.
        var items = project.CombineFeedbackData?.Sources.SelectMany(source => source.Entries
            .Where(entry => entry.IsIncluded && string.Equals(entry.MatchedStudentId, studentId, StringComparison.Ordinal) &&
                            !string.IsNullOrWhiteSpace(entry.FeedbackText))
            .Select(entry => new StudentFeedbackItem
            {
                SourceId = source.Id,
                EntryId = entry.Id,
                Subject = source.Subject,
                FeedbackText = entry.FeedbackText.Trim()
            })).ToList() ?? [];
        return new StudentFeedbackBundle { StudentId = studentId, FeedbackItems = items };
    }
}
