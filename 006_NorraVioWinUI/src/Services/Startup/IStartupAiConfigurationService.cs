/*
 * Declares an asynchronous step that configures AI from existing files and reports a result.
 */
namespace NorraVio.WinUI.Services.Startup;

public interface IStartupAiConfigurationService
{
    Task<StartupAiConfigurationResult> ConfigureExistingFilesAsync(
        CancellationToken cancellationToken = default);
}
