/*
 * Builds pipeline status summaries from app preferences asynchronously; this call takes no
 * cancellation token.
 */
using NorraVio.Models;
using NorraVio.WinUI.Models.Ai.Runtime;

namespace NorraVio.WinUI.Services.Ai.Runtime;

public interface IAiPipelineSettingsSummaryService
{
    Task<IReadOnlyList<AiPipelineStatusSummary>> GetSummariesAsync(AppPreferences preferences);
}
