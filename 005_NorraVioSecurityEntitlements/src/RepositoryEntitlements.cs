/*
 * Declares byte-backed enumerations for entitlement families, repository portfolios, seat policies
 * and access policies, with no behavior of their own.
 */
using System.Buffers.Binary;
using System.Collections.Frozen;
using System.Formats.Cbor;
using System.Security.Cryptography;

namespace NorraVio.Security.Entitlements;

/// <summary>
/// Each enum here starts at 1, so a default zero byte matches no named member.
/// </summary>
public enum OfflineEntitlementFamily : byte
{
    Beta = 1,
    Professional = 2,
    Developer = 3,
    SubjectModule = 4,
    /// <summary>
    /// This alias of Beta shares the value 1, so both names compare equal and formatting may print
    /// either.
    /// </summary>
    Beta2026Public = Beta,
    SubjectModuleAddingOn = SubjectModule,
}

public enum RepositoryEntitlementPortfolio : byte
{
    Free = 1,
    Professional = 2,
    Beta = 3,
    Developer = 4,
    Institutional = 5,
    Oem = 6,
}

public enum RepositorySeatPolicy : byte
{
    SingleInstallation = 1,
    NamedInstallationCount = 2,
    Institutional = 3,
    UnlimitedByContract = 4,
    OemBound = 5,
}

public enum RepositoryAccessPolicy : byte
{
    Read = 1,
}
