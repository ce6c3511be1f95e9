/*
 * Contract that builds one student's feedback bundle from a report project.
 */
using NorraVio.Models;
using NorraVio.WinUI.Services.Privacy;

namespace NorraVio.WinUI.Services.Reports;

public interface IFeedbackBundleService
{
    StudentFeedbackBundle Build(ReportProject project, string studentId);
}
