/*
 * Parses V1 repository index bytes; an index URI may optionally be passed with them.
 */
using NorraVio.WinUI.Models.Ai.RepositoryV1;
using System;

namespace NorraVio.WinUI.Services.Ai.RepositoryV1;

public interface IAiRepositoryIndexV1Parser
{
    AiPackageManifestV1Result<AiRepositoryIndexV1> Parse(ReadOnlyMemory<byte> bytes, Uri? indexUri = null);
}
