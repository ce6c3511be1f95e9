/*
 * Keeps a fixed, static catalog of report-type descriptors and answers lookups over it. Three
 * factory helpers build the entries: Active for launchable types, CombineFeedback for the one type
 * with its own input profile, and Planned for types that are shown but cannot be launched. Each
 * query filters the same list on every call, and callers receive entries in list order.
 */
using NorraVio.Models;

namespace NorraVio.WinUI.Services.Reports;

public sealed class ReportTypeRegistry : IReportTypeRegistry
{
    /// <summary>
    /// Four entries are launchable: VerbalAssessment, CombineFeedback, ConferenceReport and
    /// Coaching. The remaining four are planned. All eight are visible.
    /// </summary>
    private static readonly IReadOnlyList<ReportTypeDescriptor> Definitions =
    [
        Active(
            ReportType.VerbalAssessment,
            "Verbal Assessment",
            "Create professional narrative assessments for selected students.",
            ReportOutputStructure.Prose,
            "Verbal Assessment",
            supportsStudentExport: true),
        CombineFeedback(),
        Active(
            ReportType.ConferenceReport,
            "Conference Report",
            "Prepare structured notes for parent, student, or review conferences.",
            ReportOutputStructure.StructuredSections,
            "Conference Report",
            supportsStudentExport: true),
        Active(
            ReportType.Coaching,
            "Coaching",
            "Prepare concise coaching and mentoring talking points for individual students.",
            ReportOutputStructure.BulletSections,
            "Coaching Notes",
            supportsStudentExport: true),
        Planned(ReportType.ProgressReport, "Progress Report", "Longitudinal learning development."),
        Planned(
            ReportType.EvaluationReport,
            "Evaluation Report",
            "Report based on a completed evaluation.",
            requiresEvaluation: true),
        Planned(ReportType.CompetencyReport, "Competency Report", "Competency-oriented report."),
        Planned(
            ReportType.StrengthsAndNextSteps,
            "Strengths & Next Steps",
            "Short formative report with strengths and next learning steps.")
    ];

    /// <summary>
    /// Returns the static list instance itself rather than a filtered copy.
    /// </summary>
    public IReadOnlyList<ReportTypeDescriptor> GetAll() => Definitions;

    /// <summary>
    /// Builds a new array on each call, in registry order. With the current entries, all eight pass
    /// the filter.
    /// </summary>
    public IReadOnlyList<ReportTypeDescriptor> GetVisible()
        => Definitions.Where(item => item.IsVisible).ToArray();

    /// <summary>
    /// Planned entries fail this filter, so only the four active types come back.
    /// </summary>
    public IReadOnlyList<ReportTypeDescriptor> GetLaunchable()
        => Definitions.Where(item => item.IsLaunchable).ToArray();

    /// <summary>
    /// First throws InvalidOperationException when no entry has the type. Each type currently
    /// appears at most once, so the lookup is unambiguous.
    /// </summary>
    public ReportTypeDescriptor GetRequired(ReportType type)
        => Definitions.First(item => item.Type == type);

    /// <summary>
    /// Turns on every support and lifecycle flag and leaves RequiresEvaluationBasis at its default
    /// of false. Only student-report export varies between callers.
    /// </summary>
    private static ReportTypeDescriptor Active(
        ReportType type,
        string name,
        string description,
        ReportOutputStructure structure,
        string title,
        bool supportsStudentExport) => new()
        {
            Type = type,
            DisplayName = name,
            Description = description,
            DefaultTitle = title,
            IsImplemented = true,
            IsVisible = true,
            IsLaunchable = true,
            RequiresClassroom = true,
            RequiresStudentDatabase = true,
            SupportsEvaluationBasis = true,
            SupportsIndividualInstructions = true,
            SupportsTeacherNotes = true,
            SupportsLengthConstraint = true,
            SupportsClassroomTableExport = true,
            SupportsStudentReportExport = supportsStudentExport,
            OutputStructure = structure
        };

    /// <summary>
    /// Differs from Active in that evaluation basis and teacher notes are not supported, and not
    /// requiring an evaluation basis is stated explicitly.
    /// </summary>
    private static ReportTypeDescriptor CombineFeedback() => new()
    {
        Type = ReportType.CombineFeedback,
        DisplayName = "Combine Feedback",
        Description = "Combine feedback from multiple teachers into balanced verbal assessments for your students.",
        DefaultTitle = "Combined Feedback",
        IsImplemented = true,
        IsVisible = true,
        IsLaunchable = true,
        RequiresClassroom = true,
        RequiresStudentDatabase = true,
        RequiresEvaluationBasis = false,
        SupportsEvaluationBasis = false,
        SupportsIndividualInstructions = true,
        SupportsTeacherNotes = false,
        SupportsLengthConstraint = true,
        SupportsClassroomTableExport = true,
        SupportsStudentReportExport = true,
        OutputStructure = ReportOutputStructure.Prose
    };

    /// <summary>
    /// DefaultTitle reuses the display name. Classroom table export keeps the descriptor default of
    /// true and student-report export keeps false. RequiresEvaluationBasis is the only flag a
    /// caller can change.
    /// </summary>
    private static ReportTypeDescriptor Planned(
        ReportType type,
        string name,
        string description,
        bool requiresEvaluation = false) => new()
        {
            Type = type,
            DisplayName = name,
            Description = description,
            DefaultTitle = name,
            IsVisible = true,
            IsImplemented = false,
            IsLaunchable = false,
            RequiresClassroom = true,
            RequiresStudentDatabase = true,
            RequiresEvaluationBasis = requiresEvaluation,
            SupportsEvaluationBasis = true,
            SupportsIndividualInstructions = true,
            SupportsTeacherNotes = true,
            SupportsLengthConstraint = true,
            OutputStructure = ReportOutputStructure.Prose
        };
}
