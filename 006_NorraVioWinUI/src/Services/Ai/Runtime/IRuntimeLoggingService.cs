/*
 * Asynchronous logging for runtime events, OCR and audio diagnostics, request metadata, provider
 * errors and runtime issues. Free text is passed as strings, and request and issue details are
 * passed as metadata objects. Every method accepts an optional cancellation token.
 */
namespace NorraVio.WinUI.Services.Ai.Runtime;

public interface IRuntimeLoggingService
{
    Task LogRuntimeEventAsync(string message, CancellationToken cancellationToken = default);

    Task LogOcrDiagnosticAsync(string message, CancellationToken cancellationToken = default);

    Task LogAudioDiagnosticAsync(string message, CancellationToken cancellationToken = default);

    Task LogRequestMetadataAsync(AiRequestLogMetadata metadata, CancellationToken cancellationToken = default);

    Task LogProviderErrorAsync(string providerName, string message, CancellationToken cancellationToken = default);

    Task LogRuntimeIssueAsync(AiRuntimeIssueLogMetadata metadata, CancellationToken cancellationToken = default);
}
