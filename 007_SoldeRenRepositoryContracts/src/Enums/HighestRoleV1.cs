/*
 * Four role values; Primary is zero and therefore the default.
 */
namespace SoldeRen.Repository.Contracts.Enums;

public enum HighestRoleV1
{
    Primary,

    Secondary,

    Fallback,

    Manual
}
