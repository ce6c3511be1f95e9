using System.Collections.Generic;
using System.Linq;
using NorraVio.WinUI.Models;
using NorraVio.WinUI.ViewModels;

namespace NorraVio.WinUI.Views;

/// <summary>
/// Finds the first file source in use whose text the prompt cannot read, so the AI would see only
/// its title and metadata. Notes, teacher materials and student work are not file sources and are
/// never reported; excluded and pending-removal items are skipped.
/// </summary>
public static class ContextSourcePreflight
{
    public static ContextItem? FindUnavailableRequiredSource(IEnumerable<ContextItem> items)
        => items.FirstOrDefault(item => !item.IsPendingRemoval
            && item.UseMode != ContextUseMode.ForceExclude
            && item.SourceKind is ContextSourceKind.File
                or ContextSourceKind.LocalFile
                or ContextSourceKind.UploadedFile
                or ContextSourceKind.Scan
                or ContextSourceKind.SourceDocument
                or ContextSourceKind.ExternalDocument
            && !ContextManagerViewModel.IsPromptReadable(item));
}
