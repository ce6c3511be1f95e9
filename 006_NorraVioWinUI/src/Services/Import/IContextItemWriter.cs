/*
 * Writes one context item through a single update-or-insert call.
 */
using NorraVio.WinUI.Models;

namespace NorraVio.WinUI.Services.Import;

public interface IContextItemWriter
{
    void UpdateOrInsert(ContextItem item);
}
