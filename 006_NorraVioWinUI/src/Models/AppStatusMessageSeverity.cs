/*
 * Four severities in rising order; Info is the zero value and the default.
 */
namespace NorraVio.WinUI.Models;

public enum AppStatusMessageSeverity
{
    Info,
    Success,
    Warning,
    Error
}
