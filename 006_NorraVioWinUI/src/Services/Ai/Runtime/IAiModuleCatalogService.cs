/*
 * Returns module catalog entries synchronously as a read-only list.
 */
using System.Collections.Generic;
using NorraVio.WinUI.Models.Ai.Runtime;

namespace NorraVio.WinUI.Services.Ai.Runtime;

public interface IAiModuleCatalogService
{
    IReadOnlyList<AiModuleCatalogEntry> GetCatalogEntries();
}
