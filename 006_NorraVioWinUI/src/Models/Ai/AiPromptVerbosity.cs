/*
 * Two verbosity levels; Detailed is the zero value and the default.
 */
namespace NorraVio.WinUI.Models.Ai;

public enum AiPromptVerbosity
{
    Detailed,
    Lean
}
