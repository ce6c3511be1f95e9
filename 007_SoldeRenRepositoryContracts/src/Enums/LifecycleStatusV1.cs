/*
 * Three lifecycle states; Stable is zero, the default for unset values.
 */
namespace SoldeRen.Repository.Contracts.Enums;

public enum LifecycleStatusV1
{
    Stable,

    Deprecated,

    Revoked
}
