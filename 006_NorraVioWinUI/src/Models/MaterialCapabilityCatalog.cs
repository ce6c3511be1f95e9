
/*
 * Immutable records with value equality that pair a legacy string identifier with a canonical
 * material id, carry the result of a capability lookup, and hold expected routing identifiers.
 */
namespace NorraVio.WinUI.Models
{
    public sealed record MaterialIdAlias(
        string LegacyId,
        MaterialTypeId CanonicalId,
        string? RemovalVersion = null);

    public sealed record MaterialCapabilityResolution(
        MaterialTypeId RequestedId,
        MaterialsStudioWizardDefinition Definition,
        bool UsedAlias,
        string ResolutionSource);

    public sealed record MaterialRoutingExpectation(
        MaterialTypeId MaterialTypeId,
        MaterialRouteId ExpectedRouteId,
        MaterialTypeId? ExpectedGeneratorId,
        MaterialSkeletonId? ExpectedSkeletonId);
}
