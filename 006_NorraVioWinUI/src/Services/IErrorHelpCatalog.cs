/*
 * Looks up an ErrorHelpEntry by its string code through a single Find method.
 */
namespace NorraVio.WinUI.Services;

public interface IErrorHelpCatalog
{
    NorraVio.WinUI.Models.ErrorHelpEntry Find(string code);
}
