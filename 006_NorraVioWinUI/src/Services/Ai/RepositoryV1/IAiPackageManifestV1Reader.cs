/*
 * Parses raw manifest bytes synchronously into a V1 manifest result.
 */
using NorraVio.WinUI.Models.Ai.RepositoryV1;

namespace NorraVio.WinUI.Services.Ai.RepositoryV1;

public interface IAiPackageManifestV1Reader
{
    AiPackageManifestV1Result<AiPackageManifestV1> Read(ReadOnlyMemory<byte> bytes);
}
