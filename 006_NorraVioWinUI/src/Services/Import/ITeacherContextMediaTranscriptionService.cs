/*
 * Works like IMediaTranscriptionService, but takes a whole imported resource and a typed request
 * instead of an asset and a prompt string.
 */
using NorraVio.WinUI.Models;

namespace NorraVio.WinUI.Services.Import;

public interface ITeacherContextMediaTranscriptionService
{
    bool CanTranscribe(
        ImportedResource resource);

    Task<ImportedResourceExtraction> TranscribeAsync(
        ImportedResource resource,
        TeacherContextMediaTranscriptionRequest request,
        CancellationToken cancellationToken = default);
}
