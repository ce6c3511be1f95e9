/*
 * Declares a cancellable, asynchronous evaluation that returns an EntitlementSnapshot.
 */
using NorraVio.WinUI.Models.Startup;

namespace NorraVio.WinUI.Services.Startup;

public interface IEntitlementService
{
    Task<EntitlementSnapshot> EvaluateAsync(CancellationToken cancellationToken = default);
}
