/*
 * Describes one report type: its display text, its lifecycle flags (implemented, visible,
 * launchable), the inputs it needs or accepts, the exports it offers, and its output structure. By
 * default a type requires a classroom and a student database and supports most inputs and exports.
 * Requiring an evaluation basis, student-report export and all lifecycle flags default to off.
 */
using NorraVio.Models;

namespace NorraVio.WinUI.Services.Reports;

public sealed record ReportTypeDescriptor
{
    public required ReportType Type { get; init; }
    public required string DisplayName { get; init; }
    public required string Description { get; init; }
    public bool IsImplemented { get; init; }
    public bool IsVisible { get; init; }
    public bool IsLaunchable { get; init; }
    public bool RequiresClassroom { get; init; } = true;
    public bool RequiresStudentDatabase { get; init; } = true;
    public bool RequiresEvaluationBasis { get; init; }
    public bool SupportsEvaluationBasis { get; init; } = true;
    public bool SupportsIndividualInstructions { get; init; } = true;
    public bool SupportsTeacherNotes { get; init; } = true;
    public bool SupportsLengthConstraint { get; init; } = true;
    public bool SupportsClassroomTableExport { get; init; } = true;
    public bool SupportsStudentReportExport { get; init; }
    public ReportOutputStructure OutputStructure { get; init; } = ReportOutputStructure.Prose;
    public string DefaultTitle { get; init; } = string.Empty;
}
