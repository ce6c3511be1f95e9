/*
 * Who or what produced a source representation, from the original through extractors to a teacher
 * or legacy data.
 */
namespace NorraVio.WinUI.Models;

public enum SourceRepresentationProducerKind
{
    Original,
    Extractor,
    Deterministic,
    EldeNor,
    Teacher,
    Legacy
}
