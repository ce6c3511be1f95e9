/*
 * Contract for generating report texts: generate for optional student IDs, retry failures, or
 * regenerate chosen students, each returning a run result; progress comes through ProgressChanged,
 * and Cancel offers a stop besides the token.
 */
using NorraVio.Models;
using NorraVio.WinUI.Services.Privacy;
using NorraVio.WinUI.Services.Provenance;
using NorraVio.WinUI.Services.Startup;

namespace NorraVio.WinUI.Services.Reports;

public interface IReportGenerationService
{
    event EventHandler<ReportGenerationProgress>? ProgressChanged;
    Task<ReportGenerationRunResult> GenerateAsync(ReportProject project, IEnumerable<string>? studentIds = null, CancellationToken cancellationToken = default);
    Task<ReportGenerationRunResult> RetryFailedAsync(ReportProject project, CancellationToken cancellationToken = default);
    Task<ReportGenerationRunResult> RegenerateAsync(ReportProject project, IEnumerable<string> studentIds, CancellationToken cancellationToken = default);
    void Cancel();
}
