/*
 * Decides from the evaluated entitlement whether the AI debug preview may be used.
 */
using NorraVio.WinUI.Models.Startup;
using NorraVio.WinUI.Services.Startup;

namespace NorraVio.WinUI.Services.Ai;

public static class AiDebugPreviewAccess
{
    public static async Task<bool> IsAuthorizedAsync(IEffectiveEntitlementService service)
    {
        // Any exception from evaluation denies access instead of propagating.
        try { return IsAuthorized(await service.EvaluateAsync()); }
        catch { return false; }
    }

    /// <summary>
    /// Requires all three: developer edition, local use allowed, and a status of not required or
    /// authorized.
    /// </summary>
    public static bool IsAuthorized(EffectiveEntitlement entitlement) =>
        entitlement.Edition == EntitlementEdition.Developer &&
        entitlement.LocalUseAllowed &&
        entitlement.Status is EntitlementStatus.NotRequired or EntitlementStatus.Authorized;
}
