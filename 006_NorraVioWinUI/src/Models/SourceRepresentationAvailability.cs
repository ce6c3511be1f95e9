/*
 * Records which render forms a source supports, whether an original, transcript or teacher-edited
 * transcript exists, and a reason text for when nothing is available.
 */
namespace NorraVio.WinUI.Models;

public sealed class SourceRepresentationAvailability
{
    public bool HasPrintableOriginal { get; set; }
    public bool HasTranscript { get; set; }
    public bool HasTeacherEditedTranscript { get; set; }
    public List<SourceRenderRepresentation> SupportedRenderRepresentations { get; set; } = [];
    public string UnavailableReason { get; set; } = "";

    /// <summary>
    /// A plain membership test by enum equality, so an empty list makes every representation
    /// unsupported.
    /// </summary>
    public bool Supports(SourceRenderRepresentation representation) =>
        SupportedRenderRepresentations.Contains(representation);
}
