/*
 * Returns the full set of creative wizard definitions as a read-only list.
 */
using NorraVio.WinUI.Models.Creative;

namespace NorraVio.WinUI.Services.Creative;

public interface ICreativeWizardRegistry
{
    IReadOnlyList<CreativeWizardDefinition> GetAll();
}
