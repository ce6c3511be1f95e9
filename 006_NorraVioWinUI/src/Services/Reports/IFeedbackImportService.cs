
/*
 * Contract that imports feedback from a file, optionally with column mappings.
 */
namespace NorraVio.WinUI.Services.Reports;

public interface IFeedbackImportService
{
    FeedbackImportResult Import(string filePath, IReadOnlyDictionary<string, FeedbackColumnMapping>? mappings = null);
}
