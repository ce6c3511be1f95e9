/*
 * Turns raw model output text into a typed ingestion result, optionally for a given task kind.
 */
using NorraVio.WinUI.Models.Ai;

namespace NorraVio.WinUI.Services.Ai;

public interface IAiOutputIngestionService
{
    AiOutputIngestionResult<T> Ingest<T>(string rawOutput, AiTaskKind? taskKind = null);
}
