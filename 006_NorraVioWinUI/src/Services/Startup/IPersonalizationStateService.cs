/*
 * Declares a lookup of the PersonalizationState for a given data profile.
 */
using NorraVio.WinUI.Models.Startup;

namespace NorraVio.WinUI.Services.Startup;

public interface IPersonalizationStateService
{
    PersonalizationState GetState(DataProfileDescriptor profile);
}
