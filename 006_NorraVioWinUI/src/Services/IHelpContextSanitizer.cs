using NorraVio.WinUI.Models;

namespace NorraVio.WinUI.Services;

public interface IHelpContextSanitizer
{
    /// <summary>
    /// Returns the context with data removed before it goes to the help bot.
    /// </summary>
    NorraVio.WinUI.Models.HelpContext Sanitize(NorraVio.WinUI.Models.HelpContext context);
}
