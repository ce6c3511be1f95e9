using NorraVio.WinUI.Models;

namespace NorraVio.WinUI.Services;

public interface IHelpContextProvider
{
    HelpContext CreateHelpContext();
}
