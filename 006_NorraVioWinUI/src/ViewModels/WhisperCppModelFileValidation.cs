/*
 * Validation outcome; Invalid(reason) builds a failure carrying that reason.
 */
namespace NorraVio.WinUI.ViewModels;

public sealed record WhisperCppModelFileValidation(bool IsValid, string FailureReason)
{
    public static WhisperCppModelFileValidation Invalid(string reason) => new(false, reason);
}
