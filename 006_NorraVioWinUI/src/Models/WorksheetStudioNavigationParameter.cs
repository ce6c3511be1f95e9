/*
 * Mutable parameter for opening the worksheet studio, carrying optional ids, an initial date and
 * an initial worksheet type.
 */
using System;

namespace NorraVio.WinUI.Models;

public sealed class WorksheetStudioNavigationParameter
{
    public string? WorksheetId { get; set; }
    public string? ClassroomId { get; set; }
    public string? SequenceId { get; set; }
    public string? LessonId { get; set; }
    public string? DraftInstanceId { get; set; }
    public DateTime? InitialDate { get; set; }
    public string? InitialWorksheetType { get; set; }

    /// <summary>
    /// A null, empty or whitespace WorksheetId means new. The other ids play no part.
    /// </summary>
    public bool IsNew => string.IsNullOrWhiteSpace(WorksheetId);
}
