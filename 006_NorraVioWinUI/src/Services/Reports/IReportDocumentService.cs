/*
 * Builds document output packages for a report project: one classroom table, or reports for the
 * listed student IDs.
 */
using NorraVio.Models;
using NorraVio.Models.DocumentOutput;
using NorraVio.WinUI.Services.DocumentOutput;

namespace NorraVio.WinUI.Services.Reports;

public interface IReportDocumentService
{
    DocumentOutputPackage BuildClassroomTable(ReportProject project);
    DocumentOutputPackage BuildStudentReports(ReportProject project, IEnumerable<string> studentIds);
}
