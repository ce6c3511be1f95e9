/*
 * Carries a report type plus optional classroom and report project IDs.
 */
using NorraVio.Models;

namespace NorraVio.WinUI.Models;

public sealed class NewReportNavigationParameter
{
    public ReportType ReportType { get; set; }
    public string? ClassroomId { get; set; }
    public string? ReportProjectId { get; set; }
}
