/*
 * Reports which representations each source id has, and resolves a batch of worksheet source
 * references at print quality or not. It also checks one source against its availability,
 * returning a nullable string.
 */
using NorraVio.WinUI.Models;

namespace NorraVio.WinUI.Services;

public interface ISourceRepresentationResolver
{
    IReadOnlyDictionary<string, SourceRepresentationAvailability> GetAvailableRepresentations(
        IReadOnlyCollection<string> sourceIds);

    IReadOnlyDictionary<string, ResolvedSourceRepresentation> ResolveBatch(
        IReadOnlyList<WorksheetSourceReference> sources,
        bool printQuality);

    string? ValidateConfiguration(
        WorksheetSourceReference source,
        SourceRepresentationAvailability availability);
}
