/*
 * Wraps one worksheet section for the preview and exposes cleaned text, a material line and a
 * points label. Each string has a matching Visibility that collapses its block when the string is
 * blank. The two display flags are fixed at construction. They decide which cleaner handles the
 * text and whether the solution reference can appear. Every getter recomputes from the section on
 * each read.
 */
using System;
using System.Linq;
using Microsoft.UI.Xaml;
using NorraVio.Models;
using NorraVio.WinUI.Services.DocumentOutput;
using NorraVio.WinUI.Infrastructure;

namespace NorraVio.WinUI.Models;

public sealed class WorksheetPreviewSectionItem
{
    public WorksheetPreviewSectionItem(
        WorksheetSection section,
        bool showSolutions,
        bool showTeacherNotes = false)
    {
        Section = section;
        ShowSolutions = showSolutions;
        ShowTeacherNotes = showTeacherNotes;
    }

    public WorksheetSection Section { get; }

    public bool ShowSolutions { get; }
    public bool ShowTeacherNotes { get; }

    public string SectionType => Section.SectionType;

    public string Title
        => string.IsNullOrWhiteSpace(Section.Title)
            ? "Untitled section"
            : Section.Title;

    public string Instructions
        => CleanVisibleText(Section.Instructions);

    public string Content
        => DocumentStructuredRenderer.CleanForDisplay(
            CleanVisibleText(Section.Content));

    /// <summary>
    /// Teacher-note mode, or a section typed "Solution" in any letter case, uses
    /// WorksheetResponseSpace.Clean. Every other section goes through the student-text cleaner.
    /// </summary>
    private string CleanVisibleText(string? value)
        => ShowTeacherNotes ||
           string.Equals(
               Section.SectionType,
               "Solution",
               StringComparison.OrdinalIgnoreCase)
            ? WorksheetResponseSpace.Clean(value)
            : DocumentOutputBuilder.CleanWorksheetStudentText(value);

    public string MaterialText
    {
        get
        {
            // Without a material id there is no material line, even if a display title or display
            // content is set.
            if (string.IsNullOrWhiteSpace(
                Section.MaterialId))
            {
                return string.Empty;
            }

            // Non-blank display content wins. Otherwise the parts are joined with " | " and blank
            // parts are dropped. Example: blank title, ItemLimit 5 and ItemSelection "3,4" give
            // "Referenced material | Items 1-5 | Items 3,4".
            return FirstNonEmpty(
                Section.MaterialContentDisplay,
                string.Join(
                    " | ",
                    new[]
                    {
                        FirstNonEmpty(
                            Section.MaterialDisplayTitle,
                            "Referenced material"),

                        Section.ItemLimit.HasValue
                            ? $"Items 1-{Section.ItemLimit.Value}"
                            : string.Empty,

                        string.IsNullOrWhiteSpace(
                            Section.ItemSelection)
                                ? string.Empty
                                : "Items " + Section.ItemSelection!
                    }.Where(
                        part => !string.IsNullOrWhiteSpace(part))));
        }
    }

    /// <summary>
    /// The pattern fails for null, zero and negatives, so only positive points get a label. For
    /// example, 3 gives "3 pts".
    /// </summary>
    public string PointsText
        => Section.Points is > 0
            ? $"{Section.Points} pts"
            : string.Empty;

    public string SolutionReference
        => DocumentStructuredRenderer.CleanForDisplay(
            Section.SolutionReference);

    /// <summary>
    /// Visibility checks the cleaned string, not the raw field, so text that cleans to whitespace
    /// hides its block.
    /// </summary>
    public Visibility InstructionsVisibility
        => string.IsNullOrWhiteSpace(Instructions)
            ? Visibility.Collapsed
            : Visibility.Visible;

    public Visibility ContentVisibility
        => string.IsNullOrWhiteSpace(Content)
            ? Visibility.Collapsed
            : Visibility.Visible;

    public Visibility MaterialVisibility
        => string.IsNullOrWhiteSpace(MaterialText)
            ? Visibility.Collapsed
            : Visibility.Visible;

    public Visibility PointsVisibility
        => string.IsNullOrWhiteSpace(PointsText)
            ? Visibility.Collapsed
            : Visibility.Visible;

    /// <summary>
    /// Shown only when solutions are on and the cleaned reference is not blank.
    /// </summary>
    public Visibility SolutionReferenceVisibility
        => !ShowSolutions || string.IsNullOrWhiteSpace(SolutionReference)
            ? Visibility.Collapsed
            : Visibility.Visible;

    /// <summary>
    /// Returns the first value with non-whitespace content, trimmed, or an empty string if there is
    /// none.
    /// </summary>
    private static string FirstNonEmpty(
        params string?[] values)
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
