/*
 * Resolves a context item's representation either for a prompt, capped by default at 120,000
 * characters, or for preview and export under a selection, capped by default at 500,000.
 */
using System.Text.Json;
using NorraVio.WinUI.Models;

namespace NorraVio.WinUI.Services;

public interface ITeacherSourceRepresentationResolver
{
    ResolvedTeacherSourceRepresentation ResolveForPrompt(
        ContextItem item,
        int maximumCharacters = 120000);

    ResolvedTeacherSourceRepresentation ResolveForPreviewOrExport(
        ContextItem item,
        SourceRepresentationSelection selection,
        int maximumCharacters = 500000);
}
