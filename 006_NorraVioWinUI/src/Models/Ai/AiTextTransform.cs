/*
 * Thirteen text transforms; Improve is the zero value and the default.
 */
namespace NorraVio.WinUI.Models.Ai;

public enum AiTextTransform
{
    Improve,
    GrammarSpelling,
    Rephrase,
    Simplify,
    Shorten,
    Expand,
    MakeEasier,
    MakeHarder,
    Translate,
    Evaluate,
    Vary,
    Differentiate,
    AdaptToLearningLevel
}
