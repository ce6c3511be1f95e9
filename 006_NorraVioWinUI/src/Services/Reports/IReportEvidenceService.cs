/*
 * Contract that captures an evidence snapshot for one student entry of a report project.
 */
using NorraVio.Models;
using NorraVio.WinUI.Services.Privacy;

namespace NorraVio.WinUI.Services.Reports;

public interface IReportEvidenceService
{
    ReportEvidenceSnapshot CreateSnapshot(ReportProject project, ReportStudentEntry entry);
}
