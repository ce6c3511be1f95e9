/*
 * Declares an asynchronous, cancellable startup assessment that produces a StartupAssessment.
 */
using NorraVio.WinUI.Models.Startup;

namespace NorraVio.WinUI.Services.Startup;

public interface IStartupAssessmentService
{
    Task<StartupAssessment> AssessAsync(CancellationToken cancellationToken = default);
}
