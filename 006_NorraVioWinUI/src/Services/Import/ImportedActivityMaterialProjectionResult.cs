/*
 * Outcome of projecting an imported activity into a Material: flags for whether projection ran,
 * created a material, was skipped for privacy or was suppressed as a duplicate, plus the
 * detection, a message and warnings. Detection, Message and Warnings start non-null.
 */
using NorraVio.Models;
using NorraVio.WinUI.Models;

namespace NorraVio.WinUI.Services.Import;

public sealed class ImportedActivityMaterialProjectionResult
{
    public bool ProjectionAttempted { get; set; }
    public bool MaterialCreated { get; set; }
    public bool SkippedForPrivacy { get; set; }
    public bool DuplicateSuppressed { get; set; }
    public NorraVio.Models.Material? ProjectedMaterial { get; set; }
    public ImportedActivityStructureDetectionResult Detection { get; set; } = new();
    public string Message { get; set; } = "";
    public List<string> Warnings { get; set; } = new();
}
