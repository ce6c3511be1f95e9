/*
 * Puts text on the clipboard asynchronously and reports success as a Boolean.
 */
namespace NorraVio.WinUI.Services.Import;

public interface IClipboardService
{
    Task<bool> SetTextAsync(string text);
}
