using NorraVio.WinUI.Models;

namespace NorraVio.WinUI.Services;

public interface IMaterialSourceMediaAdapterService
{
    /// <summary>
    /// Reports which media capabilities one context item offers.
    /// </summary>
    MaterialSourceMediaCapabilities GetCapabilities(ContextItem item);
}
