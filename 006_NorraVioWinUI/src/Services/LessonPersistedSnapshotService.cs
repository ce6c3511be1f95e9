/*
 * Turns lesson editor fields into a JSON string so that two snapshots can be compared with
 * IsDirty. Text is trimmed, with null becoming "". The date becomes UTC ticks and the length a
 * positive integer or 0. Phases keep their given order with an index, while each phase's
 * attachments are sorted. Attachments whose order differs but whose content matches give the same
 * string.
 */
using System.Text.Json;
using NorraVio.Models;

namespace NorraVio.WinUI.Services;

/// <summary>Creates a deterministic baseline/current snapshot for persisted lesson editor fields.</summary>
public static class LessonPersistedSnapshotService
{
    public static string Create(
        string? classroomId,
        string? sequenceId,
        string? title,
        DateTimeOffset? lessonDate,
        string? schoolYear,
        string? term,
        string? lengthMinutes,
        string? learningObjectives,
        string? successCriteria,
        string? notes,
        IEnumerable<LessonPlanItem> phases)
    {
        var normalizedClassroomId = Normalize(classroomId);
        var normalizedSequenceId  = Normalize(sequenceId);
        var normalizedTitle       = Normalize(title);
        // Converting to UTC ticks makes the same instant equal across offsets: 10:00+02:00 and
        // 08:00Z give the same value.
        var normalizedDateUtcTicks = lessonDate.HasValue ? lessonDate.Value.ToUniversalTime().Ticks : (long?)null;

        return JsonSerializer.Serialize(new
        {
            ClassroomId = normalizedClassroomId,
            SequenceId = normalizedSequenceId,
            Title = normalizedTitle,
            LessonDateUtcTicks = normalizedDateUtcTicks,
            SchoolYear = Normalize(schoolYear),
            Term = Normalize(term),
            LengthMinutes = ParsePositiveInt(lengthMinutes),
            LearningObjectives = Normalize(learningObjectives),
            SuccessCriteria = Normalize(successCriteria),
            Notes = Normalize(notes),
            Phases = phases.Select((item, index) => new
            {
                Index = index,
                TimeMark = Normalize(item.TimeMark),
                Stage = Normalize(item.Stage),
                Activity = Normalize(item.Activity),
                Material = Normalize(item.Material),
                MaterialId = Normalize(item.MaterialId),
                SocialForm = Normalize(item.SocialForm),
                SoldeRends = Normalize(item.SoldeRends),
                AttachedMaterials = item.AttachedMaterials
                    .OrderBy(attachment => attachment.SortOrder)
                    .ThenBy(attachment => attachment.MaterialId, StringComparer.Ordinal)
                    .Select(attachment => new
                    {
                        attachment.MaterialId,
                        attachment.SortOrder,
                        Role = Normalize(attachment.Role),
                        Note = Normalize(attachment.Note)
                    })
                    .ToList()
            }).ToList()
        });
    }

    /// <summary>
    /// Ordinal comparison of the two strings; two nulls count as clean.
    /// </summary>
    public static bool IsDirty(string? baseline, string? current) =>
        !string.Equals(baseline, current, StringComparison.Ordinal);

    private static string Normalize(string? value) => value?.Trim() ?? "";

    /// <summary>
    /// int.TryParse accepts surrounding spaces, so " 45 " gives 45, while "0", "-5", "abc" or null
    /// give 0.
    /// </summary>
    private static int ParsePositiveInt(string? value) =>
        int.TryParse(value, out var parsed) && parsed > 0 ? parsed : 0;
}
