/*
 * Provides the installation identity and signs challenge bytes to produce a proof-of-possession
 * signature.
 */
using System;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace NorraVio.WinUI.Services.Ai.RepositoryContracts;

public interface IRepositoryInstallationIdentityService
{
    RepositoryInstallationIdentity GetOrCreate();
    byte[] SignProofOfPossession(ReadOnlySpan<byte> challenge);
}
