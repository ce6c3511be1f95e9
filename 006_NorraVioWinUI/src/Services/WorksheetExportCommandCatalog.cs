/*
 * Defines a fixed, static list of worksheet export commands, each with a group and an order that
 * place it for display, plus an availability flag. Callers get either the full list or only the
 * available commands sorted by group, then by order.
 */
namespace NorraVio.WinUI.Services;

public sealed record WorksheetExportCommandDefinition(
    WorksheetExportCommandId Id,
    string DisplayName,
    int Group,
    int Order,
    bool IsAvailable,
    string Limitation = "");

public sealed class WorksheetExportCommandCatalog
{
    /// <summary>
    /// Shared by every instance. The group number clusters related commands, and the order sorts
    /// them within a group. The two unavailable entries carry a limitation text instead.
    /// </summary>
    private static readonly IReadOnlyList<WorksheetExportCommandDefinition> Definitions =
    [
        Available(WorksheetExportCommandId.PreviewStudentAndTeacher, "Preview Student and Teacher packages", 0, 0),
        Available(WorksheetExportCommandId.CopyStudent, "Copy Student Worksheet", 1, 0),
        Available(WorksheetExportCommandId.CopyTeacher, "Copy Teacher Worksheet", 1, 1),
        Available(WorksheetExportCommandId.ExportStudentDocx, "Export Student DOCX", 2, 0),
        Available(WorksheetExportCommandId.ExportTeacherDocx, "Export Teacher DOCX", 2, 1),
        Available(WorksheetExportCommandId.ExportStudentPdf, "Export Student PDF (Preview)", 3, 0),
        Available(WorksheetExportCommandId.ExportTeacherPdf, "Export Teacher PDF (Preview)", 3, 1),
        Available(WorksheetExportCommandId.PrintStudentPdfBridge, "Open Student PDF for printing", 4, 0),
        Available(WorksheetExportCommandId.PrintTeacherPdfBridge, "Open Teacher PDF for printing", 4, 1),
        Unavailable(WorksheetExportCommandId.ExportSoldeRenExchange, "Export NorraVio Exchange", 5, 0, "Exchange UI is not wired yet."),
        Unavailable(WorksheetExportCommandId.ExportOdf, "Export ODF", 5, 1, "ODF output is not implemented.")
    ];

    public IReadOnlyList<WorksheetExportCommandDefinition> GetAll()
    {
        // Returns the same static list instance, in declaration order, including unavailable
        // commands.
        return Definitions;
    }

    /// <summary>
    /// Builds a new list on each call and drops unavailable entries, so the two group 5 commands
    /// never appear. For example, Copy Teacher (group 1, order 1) follows Copy Student (1, 0).
    /// </summary>
    public IReadOnlyList<WorksheetExportCommandDefinition> GetVisible()
    {
        return Definitions
            .Where(command => command.IsAvailable)
            .OrderBy(command => command.Group)
            .ThenBy(command => command.Order)
            .ToList();
    }

    /// <summary>
    /// Limitation keeps its empty default for available commands.
    /// </summary>
    private static WorksheetExportCommandDefinition Available(WorksheetExportCommandId id, string name, int group, int order)
    {
        return new WorksheetExportCommandDefinition(id, name, group, order, true);
    }

    private static WorksheetExportCommandDefinition Unavailable(WorksheetExportCommandId id, string name, int group, int order, string limitation)
    {
        return new WorksheetExportCommandDefinition(id, name, group, order, false, limitation);
    }
}
