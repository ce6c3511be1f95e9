/*
 * Supplies a short-lived repository read token, or null when one cannot be had. Each call
 * evaluates the entitlement, resolves the installation identity and authorizes a catalog read. A
 * cached token is reused only while its access class and portfolio match the new authorization and
 * more than a minute of it is left. Otherwise the offline Pro class must first obtain a ready
 * offline proof, the broker is asked, and its credential must pass IsBoundedReadCredential before
 * it is cached. Every refusal records a failure diagnostic naming its stage and returns null.
 */
using NorraVio.WinUI.Services.Startup;

namespace NorraVio.WinUI.Services.Ai.RepositoryContracts;

public sealed class BrokerRepositoryReadCredentialProvider : IRepositoryReadCredentialProvider
{
    private readonly IEffectiveEntitlementService _entitlements;
    private readonly IRepositoryInstallationIdentityService _installation;
    private readonly IRepositoryAccessAuthorizationService _authorization;
    private readonly IOfflineEntitlementRepositoryProofService _offlineProofs;
    private readonly IRepositoryCredentialBrokerClient _broker;
    private readonly Func<DateTimeOffset> _utcNow;
    /// <summary>
    /// Last accepted token together with the authorization it was issued for; it is read and
    /// replaced only under _cacheGate.
    /// </summary>
    private CachedCredential? _cached;
    private readonly object _cacheGate = new();

    public BrokerRepositoryReadCredentialProvider(
        IEffectiveEntitlementService entitlements, IRepositoryInstallationIdentityService installation,
        IRepositoryAccessAuthorizationService authorization, IOfflineEntitlementRepositoryProofService offlineProofs,
        IRepositoryCredentialBrokerClient broker, Func<DateTimeOffset>? utcNow = null)
    {
        _entitlements=entitlements; _installation=installation; _authorization=authorization;
        // The injectable clock drives both the cache expiry margin and the credential checks;
        // without one, the real UTC time is used.
        _offlineProofs=offlineProofs; _broker=broker; _utcNow=utcNow ?? (() => DateTimeOffset.UtcNow);
    }

    public async ValueTask<string?> GetReadTokenAsync(CancellationToken cancellationToken)
    {
        var entitlement = await _entitlements.EvaluateAsync(cancellationToken).ConfigureAwait(false);
        var installation=_installation.GetOrCreate();
        var authorization=_authorization.Authorize(entitlement,installation,RepositoryOperation.ReadCatalog);
        if(!authorization.MayRequestCredential)
        {
            ContractsRepositoryCredentialDiagnostics.Record(new ContractsRepositoryCredentialObservation("failure",null,"CredentialUnavailable","Authorization",null,null)); return null;
        }
        // Authorization runs before the cache is consulted, so a cached token is never handed out
        // once a request is refused. With the one-minute margin, a token that expires at 12:00:30
        // is not reused at 11:59:45, and a fresh one is fetched. A stale or mismatched entry is
        // dropped here. The lock is released before any await below.
        lock(_cacheGate) { var cached=_cached; if(cached is not null && cached.AccessClass==authorization.AccessClass && cached.Portfolio==authorization.Portfolio && cached.ExpiresAtUtc>_utcNow().AddMinutes(1)) return cached.AccessToken; _cached=null; }
        OfflineEntitlementRepositoryProof? offlineProof=null;
        // Offline Pro access must carry a ready proof to the broker; any other proof status stops
        // the call before the broker is contacted.
        if(authorization.AccessClass.GetValueOrDefault()==RepositoryAccessClass.ProOffline)
        {
            offlineProof=await _offlineProofs.CreateAsync(entitlement,installation,authorization,cancellationToken).ConfigureAwait(false);
            if(offlineProof.Status!=OfflineEntitlementRepositoryProofStatus.Ready)
            {
                ContractsRepositoryCredentialDiagnostics.Record(new ContractsRepositoryCredentialObservation("failure",null,"CredentialUnavailable","OfflineProof",null,null)); return null;
            }
        }
        var request=new RepositoryCredentialRequest(authorization,installation,entitlement,offlineProof);
        var result=await _broker.AcquireRepositoryReadCredentialAsync(request,cancellationToken).ConfigureAwait(false);
        // A credential the broker reports as acquired is still rejected, and not cached, when it
        // fails the bound checks.
        if(result.Status!=RepositoryCredentialBrokerStatus.Acquired || !IsBoundedReadCredential(result.Credential,_utcNow()))
        {
            var diagnosticEvent="failure";
            ContractsRepositoryCredentialDiagnostics.Record(new ContractsRepositoryCredentialObservation(diagnosticEvent,null,"CredentialUnavailable","BrokerAccess",null,result.SafeFailureReason)); return null;
        }
        // Class and portfolio are kept with the token, so a later change in either misses the
        // cache and forces a new request.
        lock(_cacheGate) _cached=new CachedCredential(result.Credential.AccessToken,authorization.AccessClass!.Value,authorization.Portfolio,result.Credential.ExpiresAtUtc);
        return result.Credential.AccessToken;
    }

    /// <summary>
    /// Requires non-blank token, issuer, subject and token id, the repository audience and the read
    /// scope. The token may be issued at most five minutes after nowUtc, must still be unexpired,
    /// and may live at most 15 minutes. For example, a token issued at 10:00 and expiring at 10:20
    /// fails at 10:05 on its 20-minute span.
    /// </summary>
    internal static bool IsBoundedReadCredential(RepositoryReadCredential? credential,DateTimeOffset nowUtc)
    {
        return credential is not null
            && !string.IsNullOrWhiteSpace(credential.AccessToken)
            && !string.IsNullOrWhiteSpace(credential.Issuer)
            && !string.IsNullOrWhiteSpace(credential.Subject)
            && !string.IsNullOrWhiteSpace(credential.TokenId)
            && credential.Audience == "solderen-repository"
            && credential.Scopes.Contains("repository.read")
            && credential.IssuedAtUtc <= nowUtc.AddMinutes(5)
            && credential.ExpiresAtUtc > nowUtc
            && credential.ExpiresAtUtc - credential.IssuedAtUtc <= TimeSpan.FromMinutes(15);
    }

    private sealed record CachedCredential(string AccessToken,RepositoryAccessClass AccessClass,NorraVio.WinUI.Models.Startup.RepositoryPortfolioClass Portfolio,DateTimeOffset ExpiresAtUtc);
}
