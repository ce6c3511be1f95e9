/*
 * Defines error codes for V1 package manifests, running from JSON and schema through paths,
 * signatures and payload checks to identity and revocation, plus four grades of suitability.
 */
using System.Security.Cryptography;
using NorraVio.WinUI.Models.Ai.RepositoryV1;

namespace NorraVio.WinUI.Services.Ai.RepositoryV1;

public enum AiPackageManifestV1Error
{
    InvalidJson,
    SchemaInvalid,
    UnsafePath,
    InvalidSignature,
    UnknownSigningKey,
    PayloadMissing,
    PayloadSizeMismatch,
    PayloadHashMismatch,
    IdentityMismatch,
    Revoked,
}

public enum AiPackageV1Suitability
{
    Suitable,
    SuitableWithLimitations,
    NotRecommended,
    Incompatible,
}
