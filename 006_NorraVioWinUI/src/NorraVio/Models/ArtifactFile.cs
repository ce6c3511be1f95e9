namespace NorraVio.Models;

/// <summary>
/// A file written for an artifact, located by its storage location and a path relative to it.
/// </summary>
public sealed class ArtifactFile : EntityBase
{
    public string ArtifactId { get; set; } = string.Empty;
    public string StorageLocationId { get; set; } = string.Empty;
    public string FolderDefinitionId { get; set; } = string.Empty;
    public ArtifactFileRole FileRole { get; set; }
    public string FileName { get; set; } = string.Empty;
    public string RelativePath { get; set; } = string.Empty;
    public string? AbsolutePathCached { get; set; }
    public string FileFormat { get; set; } = string.Empty;
    public string? MimeType { get; set; }
    public long? FileSizeBytes { get; set; }
    public string? Checksum { get; set; }
    public int VersionNumber { get; set; } = 1;
    public bool IsActive { get; set; } = true;
}
