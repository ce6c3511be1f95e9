/*
 * Declares an int-backed enumeration of root trust states, where Active is the zero default.
 */
using System.Collections.Frozen;

namespace NorraVio.Security.Entitlements;

public enum RootTrustState
{
    Active,
    Retiring,
    RetiredForNewIssuance,
    Rejected,
    Quarantined,
}
