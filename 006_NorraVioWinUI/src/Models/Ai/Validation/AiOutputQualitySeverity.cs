/*
 * Holds three severity labels as string constants whose values equal their names.
 */
namespace NorraVio.WinUI.Models.Ai.Validation;

public static class AiOutputQualitySeverity
{
    public const string Info = "Info";
    public const string Warning = "Warning";
    public const string Error = "Error";
}
