/*
 * Defines the result records for repository access proofs, along with challenge clients and a
 * proof service that either return fixed failures or issue and check proofs in memory. The
 * in-memory client hands out short-lived nonce challenges and keeps them in an outstanding map. A
 * proof can later be consumed once, after its challenge, entitlement and signatures all check out.
 * A challenge must be acquired before its proof can be consumed.
 */
using NorraVio.Security.Entitlements;
namespace NorraVio.WinUI.Services.Ai.RepositoryContracts;

/// <summary>
/// Every part except Status is optional. TryConsume rejects any proof whose Status is not Ready or
/// whose Challenge, challenge bytes, entitlement bytes or any of the three signatures is null.
/// </summary>
public sealed record OfflineEntitlementRepositoryProof(OfflineEntitlementRepositoryProofStatus Status,
PublicRepositoryEntitlementV1? PublicEntitlement = null,
byte[]? PublicEntitlementBytes=null, byte[]? PublicEntitlementSignature=null,
byte[]? IssuerCertificateBytes=null, RepositoryAccessChallengeV1? Challenge=null,
byte[]? CanonicalChallengeBytes=null, byte[]? EntitlementProofSignature=null,
byte[]? InstallationProofSignature=null, string? SafeFailureReason=null, string? ChallengeId=null);

public sealed class UnsupportedOfflineEntitlementRepositoryProofService : IOfflineEntitlementRepositoryProofService
{
/// <summary>
/// Always reports NotSupportedByCurrentContainer with a fixed reason, filling the eight optional
/// fields before it positionally with null.
/// </summary>
public Task<OfflineEntitlementRepositoryProof> CreateAsync(WinUI.Services.Startup.EffectiveEntitlement entitlement,
RepositoryInstallationIdentity installation, RepositoryAccessAuthorization authorization, CancellationToken cancellationToken=default)
=> Task.FromResult(new OfflineEntitlementRepositoryProof(OfflineEntitlementRepositoryProofStatus.NotSupportedByCurrentContainer,null,null,null,null,null,null,null,null,
"OfflineRepositoryProofUnavailable"));
}

public sealed record RepositoryChallengeResult(RepositoryAccessChallengeV1? Challenge,byte[]? CanonicalBytes,
string? SafeFailureReason=null,string? ChallengeId=null);
public sealed class UnavailableRepositoryChallengeClient:IRepositoryChallengeClient
{
/// <summary>
/// Always returns no challenge and no bytes, only a fixed failure reason.
/// </summary>
public Task<RepositoryChallengeResult> AcquireAsync(RepositoryAccessAuthorization authorization,WinUI.Services.Startup.EffectiveEntitlement entitlement,RepositoryInstallationIdentity installation,CancellationToken cancellationToken=default)
=>Task.FromResult(new RepositoryChallengeResult(null,null,"RepositoryChallengeServiceNotConfigured"));
}

public sealed class InMemoryRepositoryChallengeClient:IRepositoryChallengeClient
{
    private readonly Func<DateTimeOffset> _now;
    private readonly Dictionary<string,byte[]> _outstanding=new(StringComparer.Ordinal);
    private readonly HashSet<string> _consumed=new(StringComparer.Ordinal);
    /// <summary>
    /// A supplied clock replaces UtcNow for the issue and expiry times of new challenges.
    /// </summary>
    public InMemoryRepositoryChallengeClient(Func<DateTimeOffset>? now=null)=>_now=now??(() => DateTimeOffset.UtcNow);
    public Task<RepositoryChallengeResult> AcquireAsync(RepositoryAccessAuthorization authorization,WinUI.Services.Startup.EffectiveEntitlement entitlement,RepositoryInstallationIdentity installation,CancellationToken cancellationToken=default)
    {
        // The request is refused without a challenge when the authorization does not allow it or
        // the entitlement id is null, empty or whitespace.
        if(!authorization.MayRequestCredential || string.IsNullOrWhiteSpace(entitlement.EntitlementId))
            return Task.FromResult(new RepositoryChallengeResult(null,null,"RepositoryChallengeNotEligible"));
        // Each challenge carries 32 random bytes and expires two minutes after it is issued.
        var nonce=System.Security.Cryptography.RandomNumberGenerator.GetBytes(32);
        var challenge=new RepositoryAccessChallengeV1{Nonce=nonce,EntitlementId=entitlement.EntitlementId,
            InstallationKeyThumbprint=Thumbprint(installation),IssuedAtUtc=_now(),ExpiresAtUtc=_now().AddMinutes(2)};
        var bytes=RepositoryProofSerialization.SerializeChallenge(challenge);
        // The key is the uppercase hex of the nonce, which is 64 characters. TryConsume looks up
        // the proof's nonce with the same key.
        _outstanding[Convert.ToHexString(nonce)]=bytes;
        return Task.FromResult(new RepositoryChallengeResult(challenge,bytes));
    }

    public bool TryConsume(OfflineEntitlementRepositoryProof proof,RepositoryInstallationIdentity installation,byte[] issuerPublicKeySpki,DateTimeOffset nowUtc)
    {
        if(proof.Status!=OfflineEntitlementRepositoryProofStatus.Ready || proof.Challenge is null || proof.CanonicalChallengeBytes is null ||
           proof.PublicEntitlementBytes is null || proof.PublicEntitlementSignature is null || proof.EntitlementProofSignature is null ||
           proof.InstallationProofSignature is null) return false;
        var key=Convert.ToHexString(proof.Challenge.Nonce);
        // Expiry is judged against the caller's nowUtc, not the injected clock, and a challenge
        // expiring exactly at nowUtc is rejected.
        if(!_outstanding.ContainsKey(key)||_consumed.Contains(key)||proof.Challenge.ExpiresAtUtc<=nowUtc||
           proof.Challenge.InstallationKeyThumbprint!=Thumbprint(installation)) return false;
        try
        {
            var challenge=RepositoryProofSerialization.DeserializeChallenge(proof.CanonicalChallengeBytes);
            var publicEntitlement=RepositoryProofSerialization.DeserializePublic(proof.PublicEntitlementBytes);
            // The entitlement id must agree across the signed challenge bytes, the signed
            // entitlement bytes and the proof's PublicEntitlement object.
            if(challenge.EntitlementId!=publicEntitlement.EntitlementId||proof.PublicEntitlement is null||publicEntitlement.EntitlementId!=proof.PublicEntitlement.EntitlementId) return false;
            var publicInput=RepositoryProofSerialization.PublicSigningInput(proof.PublicEntitlementBytes);
            // The issuer key vouches for the public entitlement. The signing input is zeroed
            // whether or not verification passes.
            try { if(!Verify(issuerPublicKeySpki,publicInput,proof.PublicEntitlementSignature)) return false; }
            finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(publicInput); }
            var entitlementInput=RepositoryProofSerialization.EntitlementProofSigningInput(proof.CanonicalChallengeBytes);
            var installationInput=RepositoryProofSerialization.InstallationProofSigningInput(proof.CanonicalChallengeBytes);
            // The entitlement proof is checked with the key carried inside the verified
            // entitlement, and the installation proof with the installation's own key.
            try { if(!Verify(publicEntitlement.RepositoryProofPublicKeySpki,entitlementInput,proof.EntitlementProofSignature) ||
                     !Verify(Convert.FromBase64String(installation.PublicKeySpkiBase64),installationInput,proof.InstallationProofSignature)) return false; }
            finally
            {
                System.Security.Cryptography.CryptographicOperations.ZeroMemory(entitlementInput);
                System.Security.Cryptography.CryptographicOperations.ZeroMemory(installationInput);
            }
            // The challenge is retired only after every check passes, so failed attempts leave it
            // outstanding. A second consume fails because the key is gone from the outstanding
            // map.
            return _outstanding.Remove(key)&&_consumed.Add(key);
        }
        catch(FormatException) { return false; }
    }
    /// <summary>
    /// Lowercase hex of the SHA-256 of the decoded public key, always 64 characters.
    /// </summary>
    private static string Thumbprint(RepositoryInstallationIdentity x)=>Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Convert.FromBase64String(x.PublicKeySpkiBase64))).ToLowerInvariant();
    private static bool Verify(byte[] key,byte[] input,byte[] signature){
        // Extra bytes after the key structure make read differ from the length, which fails the
        // check. Signatures use fixed-width r‖s, for example 64 bytes on P-256.
        try{ using var ecdsa=System.Security.Cryptography.ECDsa.Create(); ecdsa.ImportSubjectPublicKeyInfo(key,out var read); return read==key.Length&&
         ecdsa.VerifyData(input,signature,System.Security.Cryptography.HashAlgorithmName.SHA256,System.Security.Cryptography.DSASignatureFormat.IeeeP1363FixedFieldConcatenation);}
        catch(System.Security.Cryptography.CryptographicException){ return false; }
    }
}
