/*
 * Two states; Active is the zero value, so a default state is Active.
 */
namespace NorraVio.WinUI.Models;

public enum ContextAvailabilityState
{
    Active,
    Paused
}
