/*
 * Turns a model's JSON lesson plan into ordered SequencePlanRow objects and merges them into an
 * existing plan. Parse strips an optional Markdown code fence, requires exactly the requested
 * number of lessons, each with a name and objective, and numbers the rows by position. Complete
 * then appends any extra generated rows and fills only the blank fields of rows not yet linked to
 * a lesson.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using NorraVio.Models.Planning;

namespace NorraVio.WinUI.Services.Ai;

public static class SequencePlanningContract
{
    public static IReadOnlyList<SequencePlanRow> Parse(string output, int count)
    {
        var json = output.Trim();
        // The whole first fence line, such as ```json, is dropped, along with a closing fence.
        // With no newline, IndexOf gives -1, so the slice starts at index 0 and the opening
        // backticks remain.
        if (json.StartsWith("```", StringComparison.Ordinal))
        {
            var firstNewLine = json.IndexOf('\n');
            json = json[(firstNewLine + 1)..].Trim();
            if (json.EndsWith("```", StringComparison.Ordinal)) json = json[..^3].Trim();
        }

        // Invalid JSON, a missing lessons property or a non-array value throws from JsonDocument
        // or its accessors, not as InvalidDataException.
        using var document = JsonDocument.Parse(json);
        var lessons = document.RootElement.GetProperty("lessons");
        if (lessons.GetArrayLength() != count)
            throw new InvalidDataException($"Expected {count} planned lessons.");

        var result = new List<SequencePlanRow>();
        foreach (var lesson in lessons.EnumerateArray())
        {
            // GetString throws when the value is present but not a string. A JSON null becomes
            // null and fails the check below.
            var name = lesson.GetProperty("lessonName").GetString()?.Trim();
            var objective = lesson.GetProperty("objective").GetString()?.Trim();
            if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(objective))
                throw new InvalidDataException("Each planned lesson needs a title and objective.");
            // SortOrder is read before the row is added, so rows are numbered 0, 1, 2 in array
            // order. A missing or null materials value becomes an empty string.
            result.Add(new SequencePlanRow
            {
                LessonName = name,
                Objective = objective,
                Materials = lesson.TryGetProperty("materials", out var materials) ? materials.GetString() ?? "" : "",
                SortOrder = result.Count
            });
        }
        return result;
    }

    /// <summary>
    /// Accepts a generated structural draft only when it would not overwrite
    /// existing user instructional work or delete rows.
    /// </summary>
    public static void Complete(IList<SequencePlanRow> current, IReadOnlyList<SequencePlanRow> generated)
    {
        // A current plan longer than the generated one is rejected before any change, so no row is
        // ever removed.
        if (current.Count > generated.Count)
            throw new InvalidDataException("The requested count is smaller than the existing plan.");

        for (var index = 0; index < generated.Count; index++)
        {
            // Positions past the end of the current plan take the generated row object itself.
            if (index >= current.Count)
            {
                current.Add(generated[index]);
                continue;
            }

            var row = current[index];
            // Rows that have a LessonId are skipped entirely. For other rows each blank field is
            // filled independently: a row with a name but no objective keeps its name and gains
            // the generated objective.
            if (!string.IsNullOrWhiteSpace(row.LessonId)) continue;
            if (string.IsNullOrWhiteSpace(row.LessonName)) row.LessonName = generated[index].LessonName;
            if (string.IsNullOrWhiteSpace(row.Objective)) row.Objective = generated[index].Objective;
            if (string.IsNullOrWhiteSpace(row.Materials)) row.Materials = generated[index].Materials;
        }
    }
}
