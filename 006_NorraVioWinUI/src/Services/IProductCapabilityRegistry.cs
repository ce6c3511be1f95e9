/*
 * Lists product capability definitions, fetches one by id and reports whether it can start.
 */
using NorraVio.WinUI.Models;

namespace NorraVio.WinUI.Services;

public interface IProductCapabilityRegistry
{
    IReadOnlyList<ProductCapabilityDefinition> GetAll();
    ProductCapabilityDefinition Get(ProductCapabilityId id);
    bool CanStart(ProductCapabilityId id);
}
