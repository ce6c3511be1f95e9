/*
 * Contract that returns every beta sign-off scenario as a read-only list.
 */
namespace NorraVio.WinUI.Services.Privacy;

public interface IBetaSignoffScenarioCatalog
{
    IReadOnlyList<BetaSignoffScenario> GetAll();
}
