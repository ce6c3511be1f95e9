using System.IO;
using System.Security.Cryptography;
using NorraVio.WinUI.Models;

namespace NorraVio.WinUI.Services.Import;

/// <summary>
/// Builds the import candidate for a Commons file that was already validated and downloaded: the
/// local copy is the original file, and the provenance records its SHA-256 next to the Commons
/// licence and attribution.
/// </summary>
public static class WikimediaCommonsImportCandidateFactory
{
    public static ImportedResource Create(
        WikimediaCommonsMediaContract media,
        string localFilePath,
        ImportedResourcePlacement placement)
    {
        string sha256;
        using (var stream = File.OpenRead(localFilePath))
        {
            sha256 = Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
        }

        var fileName = Path.GetFileName(localFilePath);
        return new ImportedResource
        {
            Title = media.DisplayTitle,
            OriginalFileName = fileName,
            OriginalFilePath = localFilePath,
            Kind = media.MediaKind switch
            {
                WikimediaCommonsMediaKind.Image => ImportedResourceKind.Image,
                WikimediaCommonsMediaKind.Audio => ImportedResourceKind.Audio,
                WikimediaCommonsMediaKind.Video => ImportedResourceKind.Video,
                _ => ImportedResourceKind.MixedPdf
            },
            Type = ImportedResourceType.Source,
            Placement = placement,
            Sensitivity = ImportedResourceSensitivity.TeacherMaterial,
            Status = ImportedResourceStatus.Imported,
            SourceMetadataJson = WikimediaCommonsProvenance.Create(media, fileName, sha256, DateTimeOffset.UtcNow)
        };
    }
}
