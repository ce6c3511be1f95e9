/*
 * Supplies the extraction working folder under the system temp path, plus a cleanup that ignores
 * its job id and finishes immediately.
 */
namespace NorraVio.WinUI.Services.TextExtraction
{
    public sealed class TemporaryArtifactService
    {
        public string GetTemporaryWorkingFolder()
        {
            return Path.Combine(Path.GetTempPath(), "NorraVio", "TextExtraction");
        }

        public Task CleanupTemporaryArtifactsAsync(string? jobId)
        {
            _ = jobId;
            return Task.CompletedTask;
        }
    }
}
