/*
 * Media kinds an imported resource can have; Unknown is value 0 and the default.
 */
namespace NorraVio.WinUI.Models;

public enum ImportedResourceKind
{
    Unknown,
    TextDocument,
    MixedPdf,
    Image,
    Audio,
    Video,
    WebPage,
    WebTextSnapshot
}
