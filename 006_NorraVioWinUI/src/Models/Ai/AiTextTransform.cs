namespace NorraVio.WinUI.Models.Ai;

public enum AiTextTransform
{
    Improve,
    Shorten,
    Expand,
    Simplify,
    Rephrase,
    GrammarSpelling,
    Translate,
    MakeEasier,
    MakeHarder,
    AdaptToLearningLevel,
    Differentiate,
    Vary,
    Evaluate
}
