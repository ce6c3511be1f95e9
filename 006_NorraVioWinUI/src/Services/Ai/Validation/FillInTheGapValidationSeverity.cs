/*
 * Three levels of result for a fill-in-the-gap check; default(FillInTheGapValidationSeverity) is
 * None, the zero value.
 */
namespace NorraVio.WinUI.Services.Ai.Validation;

public enum FillInTheGapValidationSeverity
{
    None,
    Warning,
    Invalid
}
