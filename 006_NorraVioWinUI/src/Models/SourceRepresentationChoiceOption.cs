/*
 * Supplies label and value pairs for choice controls: two fixed lists of content-selection modes,
 * and a list of render representations built from a source's availability.
 */
namespace NorraVio.WinUI.Models;

public sealed record SourceContentChoiceOption(string Label, SourceContentSelectionMode Value)
{
    /// <summary>
    /// Static and shared by every caller; the teacher-selected option appears only in
    /// WithTeacherSelection.
    /// </summary>
    public static IReadOnlyList<SourceContentChoiceOption> Standard { get; } =
    [
        new("Used excerpt", SourceContentSelectionMode.RelevantExcerpt),
        new("Entire source", SourceContentSelectionMode.FullSource)
    ];

    public static IReadOnlyList<SourceContentChoiceOption> WithTeacherSelection { get; } =
    [
        new("Used excerpt", SourceContentSelectionMode.RelevantExcerpt),
        new("Entire source", SourceContentSelectionMode.FullSource),
        new("Teacher-selected excerpt", SourceContentSelectionMode.TeacherSelectedExcerpt)
    ];
}

public sealed record SourceRepresentationChoiceOption(
    string Label,
    SourceRenderRepresentation Value)
{
    /// <summary>
    /// Keeps the availability list's order and any duplicates, maps each known representation to a
    /// fixed label and any other enum value to "Source"; an empty list yields an empty result.
    /// </summary>
    public static IReadOnlyList<SourceRepresentationChoiceOption> From(
        SourceRepresentationAvailability availability) =>
        availability.SupportedRenderRepresentations
            .Select(value => new SourceRepresentationChoiceOption(
                value switch
                {
                    SourceRenderRepresentation.Original => "Original",
                    SourceRenderRepresentation.Transcript => "Transcript",
                    SourceRenderRepresentation.OriginalAndTranscript => "Original and transcript",
                    _ => "Source"
                },
                value))
            .ToList();
}
