namespace NorraVio.WinUI.Models;

/// <summary>
/// The choices of the first successful file of an import batch, offered again for the files after it.
/// </summary>
public sealed class ActiveImportedResourcePlan
{
    public ImportedResourcePlacement PlacementMode { get; set; }
    public ImportedResourceType CurrentResourceType { get; set; } = ImportedResourceType.Other;
    public string CurrentRunDisplayName { get; set; } = string.Empty;
    public string SelectedContextPath { get; set; } = string.Empty;
}
