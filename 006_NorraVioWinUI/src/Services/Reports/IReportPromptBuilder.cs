/*
 * Builds a prompt package from a report type descriptor and a generation context.
 */
using NorraVio.WinUI.Models.Ai;
using NorraVio.WinUI.Services.Privacy;

namespace NorraVio.WinUI.Services.Reports;

public interface IReportPromptBuilder
{
    PromptPackage Build(ReportTypeDescriptor descriptor, ReportGenerationContext context);
}
