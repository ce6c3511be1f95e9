/*
 * Three roles a context source can play: direct source, excerpt corpus, or background orientation.
 */
namespace NorraVio.WinUI.Models;

public enum ContextSemanticRole
{
    DirectSource,
    ExcerptCorpus,
    BackgroundOrientation
}
