/*
 * Obtains a short-lived repository read credential from an HTTPS broker by turning an access
 * authorization into one of several paths. Free access fetches a challenge, checks it against the
 * local installation key and entitlement, signs it and exchanges it for a token. The ProOffline
 * path skips the challenge request and replays the challenge bytes and signatures held in a
 * prepared offline proof. Every POST, failed challenge and failed exchange is written to the
 * credential diagnostics recorder. Failures come back as Denied results for policy refusals and
 * Unavailable results for transport, protocol or validation problems.
 */
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using NorraVio.Security.Entitlements;
using NorraVio.WinUI.Models.Startup;
using NorraVio.WinUI.Services.Startup;

namespace NorraVio.WinUI.Services.Ai.RepositoryContracts;

public sealed class HttpsRepositoryCredentialBrokerClient : IRepositoryCredentialBrokerClient, IRepositoryChallengeClient
{
    /// <summary>
    /// Size cap of 32 KiB, applied to the serialized request body, the raw response body and any
    /// base64url text before it is decoded.
    /// </summary>
    private const int MaximumJsonBytes = 32 * 1024;
    /// <summary>
    /// The injected clock drives every freshness check on challenges and tokens, so tests can pin
    /// time; it defaults to the system UTC clock.
    /// </summary>
    private readonly HttpClient _client; private readonly RepositoryBrokerOptions _options; private readonly IRepositoryInstallationIdentityService _identity; private readonly Func<DateTimeOffset> _utcNow;
    public HttpsRepositoryCredentialBrokerClient(HttpClient client, RepositoryBrokerOptions options, IRepositoryInstallationIdentityService identity, Func<DateTimeOffset>? utcNow = null) { _client = client; _options = options; _identity = identity; _utcNow = utcNow ?? (() => DateTimeOffset.UtcNow); }
    /// <summary>
    /// Adapts the internal envelope to the public challenge result: on success it carries the
    /// decoded challenge, its canonical bytes and its id; on failure it carries only the reason.
    /// </summary>
    public async Task<RepositoryChallengeResult> AcquireAsync(RepositoryAccessAuthorization authorization, EffectiveEntitlement entitlement, RepositoryInstallationIdentity installation, CancellationToken cancellationToken = default) { var env = await AcquireChallengeAsync(authorization, entitlement, installation, cancellationToken).ConfigureAwait(false); return env.Challenge is null ? new RepositoryChallengeResult(null, null, env.Failure, null) : new RepositoryChallengeResult(env.Challenge, env.Bytes, null, env.Id); }

    public async Task<RepositoryCredentialBrokerResult> AcquireRepositoryReadCredentialAsync(RepositoryCredentialRequest request, CancellationToken cancellationToken = default)
    {
        // Eligibility is checked first, so no network call is made for an authorization that may
        // not request a credential or has no access class.
        if (!request.Authorization.MayRequestCredential || request.Authorization.AccessClass is null) return Denied("RepositoryNotEligible");
        // The trial, limited-tier and baseline-free classes are rewritten to plain Free, with a
        // Free entitlement and no entitlement id. They then take the free exchange, which sends
        // "free" as the access path and expects an empty entitlement id in the challenge.
        if (request.Authorization.AccessClass is RepositoryAccessClass.SoldeRenFreeTrial or RepositoryAccessClass.SoldeRenLimitedFreeTier or RepositoryAccessClass.BaselineFree) { ContractsRepositoryCredentialDiagnostics.Record(new("baseline-free", null, null, "BrokerAccess", null, null)); var legacy = request with { Authorization = request.Authorization with { AccessClass = RepositoryAccessClass.Free, Portfolio = RepositoryPortfolioClass.Free }, Entitlement = request.Entitlement with { Source = EntitlementAccessPath.Free, Edition = EntitlementEdition.Free, RepositoryPortfolio = RepositoryPortfolioClass.Free, EntitlementId = null } }; return await ExchangeFreeAsync(legacy, _identity, cancellationToken).ConfigureAwait(false); }
        if (request.Authorization.AccessClass == RepositoryAccessClass.ProOnline) return Denied("OnlineEntitlementUnavailable");
        if (request.Authorization.AccessClass is not (RepositoryAccessClass.Free or RepositoryAccessClass.ProOffline)) return Denied("RepositoryAccessPathUnsupported");
        if (request.Authorization.AccessClass == RepositoryAccessClass.Free) return await ExchangeFreeAsync(request, _identity, cancellationToken).ConfigureAwait(false);
        var proof = request.OfflineProof;
        // A ProOffline request needs a Ready proof that carries a challenge id; otherwise the
        // proof's own reason is returned, or "V1ReissueRequired" when there is no proof or no
        // reason.
        if (proof?.Status != OfflineEntitlementRepositoryProofStatus.Ready || string.IsNullOrWhiteSpace(proof.ChallengeId)) return Denied(proof?.SafeFailureReason ?? "V1ReissueRequired");
        return await ExchangeOfflineAsync(request, proof, proof.ChallengeId, cancellationToken).ConfigureAwait(false);
    }

    internal async Task<ChallengeEnvelope> AcquireChallengeAsync(RepositoryAccessAuthorization authorization, EffectiveEntitlement entitlement, RepositoryInstallationIdentity installation, CancellationToken ct)
    {
        var c = await AcquireChallengeCoreAsync(authorization, entitlement, installation, ct).ConfigureAwait(false);
        if (c.Challenge is null)
        {
            // Only failures are recorded here; PostAsync has already logged the HTTP outcome for
            // the same call.
            ContractsRepositoryCredentialDiagnostics.Record(new("failure", null, "BrokerChallengeFailed", "BrokerChallenge", null, c.Failure));
        }

        return c;
    }

    private async Task<ChallengeEnvelope> AcquireChallengeCoreAsync(RepositoryAccessAuthorization authorization, EffectiveEntitlement entitlement, RepositoryInstallationIdentity installation, CancellationToken ct)
    {
        if (!TryTarget("api/v1/repository-access/challenge", out var uri)) return new(null, null, null, "BrokerNotConfigured");
        // Any class other than Free or ProOffline is sent as "pro-online", and only "pro-offline"
        // adds the entitlement id to the body.
        var path = authorization.AccessClass == RepositoryAccessClass.Free ? "free" : authorization.AccessClass == RepositoryAccessClass.ProOffline ? "pro-offline" : "pro-online";
        // The SPKI public key arrives as standard base64 and is re-encoded as base64url. The
        // thumbprint lets the broker bind the challenge to this installation.
        var body = new Dictionary<string,object?> { ["schemaVersion"]=1, ["accessPath"]=path, ["installationPublicKey"]=B64Url(Convert.FromBase64String(installation.PublicKeySpkiBase64)), ["installationThumbprint"]=Thumbprint(installation) };
        if (path=="pro-offline") body["entitlementId"]=entitlement.EntitlementId;
        var response = await PostAsync(uri, body, ct).ConfigureAwait(false); if (response.Document is null) return new(null,null,null,response.Failure);
        using var document=response.Document;
        try
        {
            // The JSON envelope must carry schema version 1, a well-formed challenge id, decodable
            // challenge bytes and the fixed audience and operation. A wrongly typed value makes
            // GetInt32 or GetString throw, and the catch below turns that into
            // BrokerProtocolError.
            var root=document.RootElement; if(!root.TryGetProperty("schemaVersion",out var version)||version.GetInt32()!=1||!root.TryGetProperty("challengeId",out var idElement)||!IsChallengeId(idElement.GetString())||!root.TryGetProperty("challenge",out var challengeElement)||!TryB64Url(challengeElement.GetString(),out var bytes)||!root.TryGetProperty("audience",out var audience)||audience.GetString()!="solderen-repository"||!root.TryGetProperty("operation",out var operation)||operation.GetString()!="repository.read") return new(null,null,null,"BrokerProtocolError");
            var decoded=RepositoryProofSerialization.DeserializeChallenge(bytes);
            // The decoded challenge is checked a second time on its own fields, since the envelope
            // values and the signed bytes could differ.
            if(!ValidateChallenge(decoded,bytes,entitlement,installation,out var failure)) return new(null,null,null,failure);
            return new(idElement.GetString(), decoded, bytes, null);
        }
        catch(Exception ex) when(ex is FormatException or InvalidOperationException or ArgumentOutOfRangeException) { return new(null,null,null,"BrokerProtocolError"); }
    }

    internal async Task<RepositoryCredentialBrokerResult> ExchangeFreeAsync(RepositoryCredentialRequest request, IRepositoryInstallationIdentityService identity, CancellationToken ct)
    {
        var challenge = await AcquireChallengeAsync(request.Authorization, request.Entitlement, request.Installation, ct).ConfigureAwait(false);
        if (challenge.Challenge is null || challenge.Bytes is null || challenge.Id is null) return Fail(challenge.Failure ?? "BrokerProtocolError");
        // The installation key signs exactly the bytes the broker sent, which proves possession of
        // the key for this one challenge.
        return await ExchangeAsync("free", challenge.Id, challenge.Bytes, request.Installation, identity.SignProofOfPossession(challenge.Bytes), null, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Nothing is fetched here: the challenge bytes, installation signature and entitlement
    /// material all come from the proof prepared earlier.
    /// </summary>
    internal async Task<RepositoryCredentialBrokerResult> ExchangeOfflineAsync(RepositoryCredentialRequest request, OfflineEntitlementRepositoryProof proof, string challengeId, CancellationToken ct) => await ExchangeAsync("pro-offline", challengeId, proof.CanonicalChallengeBytes, request.Installation, proof.InstallationProofSignature, proof, ct).ConfigureAwait(false);

    private async Task<RepositoryCredentialBrokerResult> ExchangeAsync(string path,string challengeId,byte[] challenge,RepositoryInstallationIdentity installation,byte[] installationSignature,OfflineEntitlementRepositoryProof? proof,CancellationToken ct)
    {
        var result = await ExchangeCoreAsync(path, challengeId, challenge, installation, installationSignature, proof, ct).ConfigureAwait(false);
        if (result.Status != RepositoryCredentialBrokerStatus.Acquired)
        {
            ContractsRepositoryCredentialDiagnostics.Record(new("failure", null, "BrokerTokenFailed", "BrokerToken", null, result.SafeFailureReason));
        }

        return result;
    }

    private async Task<RepositoryCredentialBrokerResult> ExchangeCoreAsync(string path,string challengeId,byte[] challenge,RepositoryInstallationIdentity installation,byte[] installationSignature,OfflineEntitlementRepositoryProof? proof,CancellationToken ct)
    {
        if (!TryTarget("api/v1/repository-access/token", out var uri)) return Fail("BrokerNotConfigured");
        var body=new Dictionary<string,object?>{["schemaVersion"]=1,["accessPath"]=path,["challengeId"]=challengeId,["challenge"]=B64Url(challenge),["installationPublicKey"]=B64Url(Convert.FromBase64String(installation.PublicKeySpkiBase64)),["installationProofSignature"]=B64Url(installationSignature)};
        // Only the offline path adds the public entitlement, its signature, the issuer certificate
        // and the entitlement proof signature.
        if(proof is not null){body["publicRepositoryEntitlement"]=B64Url(proof.PublicEntitlementBytes);body["publicRepositoryEntitlementSignature"]=B64Url(proof.PublicEntitlementSignature);body["issuerCertificate"]=B64Url(proof.IssuerCertificateBytes);body["entitlementProofSignature"]=B64Url(proof.EntitlementProofSignature);}
        var response=await PostAsync(uri,body,ct).ConfigureAwait(false); if(response.Document is null) return Fail(response.Failure ?? "BrokerProtocolError");
        // Parse errors in the token, such as bad JSON, a non-string scope or an out-of-range Unix
        // time (ArgumentOutOfRangeException is an ArgumentException), all become
        // InvalidCredential.
        using var document=response.Document; try { return ParseCredential(document.RootElement,_utcNow()); } catch(Exception ex) when(ex is FormatException or JsonException or InvalidOperationException or ArgumentException) { return Fail("InvalidCredential"); }
    }

    private async Task<HttpEnvelope> PostAsync(Uri target,object body,CancellationToken ct)
    {
        var clock = Stopwatch.StartNew();
        // The stage label is taken from the path ending, so challenge calls log as BrokerChallenge
        // and token calls as BrokerToken.
        var stage = target.AbsolutePath.EndsWith("challenge", StringComparison.Ordinal) ? "BrokerChallenge" : "BrokerToken";
        int? status = null;
        string? failure = null;
        try
        {
            var bytes=JsonSerializer.SerializeToUtf8Bytes(body); if(bytes.Length>MaximumJsonBytes) return new(null,"BrokerProtocolError");
            using var request=new HttpRequestMessage(HttpMethod.Post,target){Content=new ByteArrayContent(bytes)}; request.Content.Headers.ContentType=new("application/json");
            // A 3xx status that reaches this point is refused instead of followed, and the status
            // is kept for the diagnostic in finally.
            using var response=await _client.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,ct).ConfigureAwait(false); status=(int)response.StatusCode; if(status is >=300 and <400) return new(null,"BrokerRedirectRejected");
            var data=await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false); if(data.Length>MaximumJsonBytes) return new(null,"BrokerProtocolError");
            // Non-success bodies are mapped to a stable reason code by ReadErrorCode instead of
            // being parsed as a result.
            if(!response.IsSuccessStatusCode) return new(null,ReadErrorCode(data,response.StatusCode));
            return new(JsonDocument.Parse(data),null);
        }
        catch(OperationCanceledException) when(ct.IsCancellationRequested)
        {
            throw;
        }
        catch(TaskCanceledException)
        {
            failure = "Timeout";
            return new(null,"BrokerTimeout");
        }
        catch(HttpRequestException)
        {
            failure = "NetworkFailure";
            return new(null,"BrokerUnavailable");
        }
        catch(JsonException)
        {
            failure = stage + "Failed";
            return new(null,"BrokerProtocolError");
        }
        finally
        {
            // The finally block logs every exit, including early returns. For example, an
            // oversized request leaves status null and logs "failure" with
            // "BrokerChallengeFailed". A 403 logs "Forbidden", and a 2xx with no caught exception
            // logs "completed" with no failure.
            var outcome = status is >= 200 and < 300 && failure is null ? "completed" : "failure";
            var observedStatus = status;
            var observedStage = stage;
            var observedFailure = failure ?? (observedStatus is 401 ? "Unauthorized" : observedStatus is 403 ? "Forbidden" : observedStatus is >= 200 and < 300 ? null : observedStage + "Failed");
            ContractsRepositoryCredentialDiagnostics.Record(new(
                outcome,
                clock.Elapsed.TotalMilliseconds,
                observedFailure,
                observedStage,
                observedStatus,
                null));
        }
    }
    private bool TryTarget(string relative,out Uri target)
    {
        target=null!;
        var b=_options.BaseUri;
        // Only an https base URI is accepted; a null base also fails this check.
        if (b?.Scheme!="https") return false;
        target=new(b,relative);
        // The resolved target must keep the base host and port and stay https, so the relative
        // path cannot move the request to another origin. A base path without a trailing slash
        // loses its last segment during resolution.
        return string.Equals(b.Host,target.Host,StringComparison.OrdinalIgnoreCase)&&b.Port==target.Port&&target.Scheme==Uri.UriSchemeHttps;
    }
    private bool ValidateChallenge(RepositoryAccessChallengeV1 c,byte[] canonical,EffectiveEntitlement entitlement,RepositoryInstallationIdentity installation,out string failure)
    {
        // Re-serializing the decoded challenge must give back the received bytes exactly. Beyond
        // that, the challenge must not be expired, may be issued at most 2 minutes in the future
        // and may last at most 5 minutes; for example, issued 12:00 and expiring 12:06 is
        // rejected. A ProOffline entitlement must match the entitlement id, and Free or PublicBeta
        // must have an empty one.
        failure=null!; if(!RepositoryProofSerialization.SerializeChallenge(c).AsSpan().SequenceEqual(canonical)||c.Audience!="solderen-repository"||c.RequestedOperation!="repository.read"||c.InstallationKeyThumbprint!=Thumbprint(installation)||c.ExpiresAtUtc<=_utcNow()||c.IssuedAtUtc>_utcNow().AddMinutes(2)||c.ExpiresAtUtc-c.IssuedAtUtc>TimeSpan.FromMinutes(5)||(entitlement.Source==EntitlementAccessPath.ProOffline&&c.EntitlementId!=entitlement.EntitlementId)||(entitlement.Source is EntitlementAccessPath.Free or EntitlementAccessPath.PublicBeta&&c.EntitlementId!=string.Empty)){failure="ChallengeRejected";return false;}
        return true;
    }
    /// <summary>
    /// On success Id, Challenge and Bytes are set and Failure is null; on failure only Failure is
    /// set.
    /// </summary>
    internal sealed record ChallengeEnvelope(string? Id,RepositoryAccessChallengeV1? Challenge,byte[]? Bytes,string? Failure);
    private sealed record HttpEnvelope(JsonDocument? Document,string? Failure);
    /// <summary>
    /// The response must declare schema version 1 and a Bearer token type before the token text
    /// itself is examined.
    /// </summary>
    private static RepositoryCredentialBrokerResult ParseCredential(JsonElement root,DateTimeOffset now) { if(!root.TryGetProperty("schemaVersion",out var version)||version.GetInt32()!=1||!root.TryGetProperty("tokenType",out var type)||type.GetString()!="Bearer"||!root.TryGetProperty("accessToken",out var token)) return Fail("InvalidCredential"); var parsed=ParseTai(token.GetString(),now); return parsed switch{null=>Fail("InvalidCredential"),_=>new(RepositoryCredentialBrokerStatus.Acquired,parsed,null)}; }
    private static RepositoryReadCredential? ParseTai(string? token,DateTimeOffset now)
    {
        // The token must be "tai1.payload.third" with a base64url JSON payload of at most 8192
        // characters; the third segment is kept inside the stored token but not inspected here.
        if(token is null) return null; var parts=token.Split('.'); if(parts.Length!=3||parts[0]!="tai1"||parts[1].Length>8192||!TryB64Url(parts[1],out var bytes)) return null;
        using var doc=JsonDocument.Parse(bytes); var r=doc.RootElement; if(!r.TryGetProperty("iss",out var issuer)||!r.TryGetProperty("sub",out var subject)||!r.TryGetProperty("aud",out var audience)||!r.TryGetProperty("iat",out var issuedAtElement)||!r.TryGetProperty("exp",out var expiresAtElement)||!r.TryGetProperty("jti",out var jti)||!r.TryGetProperty("scopes",out var scopesElement)||scopesElement.ValueKind!=JsonValueKind.Array) return null;
        // Blank scopes are dropped and duplicates collapse under ordinal comparison; read access
        // needs the exact scope "repository.read".
        var scopes=scopesElement.EnumerateArray().Select(x=>x.GetString()).Where(x=>!string.IsNullOrWhiteSpace(x)).Cast<string>().ToHashSet(StringComparer.Ordinal);
        var iat=DateTimeOffset.FromUnixTimeSeconds(issuedAtElement.GetInt64()); var exp=DateTimeOffset.FromUnixTimeSeconds(expiresAtElement.GetInt64());
        // The issue time may be at most 5 minutes ahead of now, the expiry must be in the future
        // and the lifetime at most 15 minutes. For example, iat 12:00 with exp 12:20 is rejected.
        return issuer.GetString() is {Length:>0} i && subject.GetString() is {Length:>0} s && audience.GetString()=="solderen-repository" && jti.GetString() is {Length:>0} id && scopes.Contains("repository.read") && iat<=now.AddMinutes(5) && exp>now && exp-iat<=TimeSpan.FromMinutes(15)
            ? new RepositoryReadCredential(token,i,s,"solderen-repository",scopes,iat,exp,id)
            : null;
    }
    /// <summary>
    /// Known broker error codes map to local reasons, and any other code becomes ChallengeRejected.
    /// An unreadable body or a missing code falls back on the status: below 500 gives
    /// BrokerProtocolError, and 500 or above gives BrokerUnavailable.
    /// </summary>
    private static string ReadErrorCode(byte[] bytes,System.Net.HttpStatusCode status) { try { using var doc=JsonDocument.Parse(bytes); if(doc.RootElement.TryGetProperty("error",out var error)&&error.TryGetProperty("code",out var code)&&code.GetString() is {Length:>0} s) return s switch{"online_entitlement_unavailable"=>"OnlineEntitlementUnavailable","RepositorySeatLimitReached"=>"RepositorySeatLimitReached","repository_access_revoked"=>"EntitlementRevoked","unknown_challenge" or "invalid_challenge" or "challenge_already_consumed"=>"ChallengeExpired",_=>"ChallengeRejected"}; } catch(Exception ex) when(ex is JsonException or InvalidOperationException) {} return (int)status<500?"BrokerProtocolError":"BrokerUnavailable"; }
    /// <summary>
    /// Lowercase hex SHA-256 of the SPKI bytes, 64 characters, which must equal the thumbprint
    /// inside the challenge.
    /// </summary>
    private static string Thumbprint(RepositoryInstallationIdentity x)=>Convert.ToHexString(SHA256.HashData(Convert.FromBase64String(x.PublicKeySpkiBase64))).ToLowerInvariant();
    private static string B64Url(byte[] bytes)=>Convert.ToBase64String(bytes).TrimEnd('=').Replace('+','-').Replace('/','_');
    private static bool TryB64Url(string? value,out byte[] bytes)
    {
        bytes=null!;if(string.IsNullOrWhiteSpace(value)||value.Length>MaximumJsonBytes||value.Any(c=>!char.IsAsciiLetterOrDigit(c)&&c is not '-'and not '_'))return false;
        // Padding is restored to a multiple of four. A 6-character value gets (4-2)%4 = 2 '='
        // signs, and an 8-character value gets none.
        try{bytes=Convert.FromBase64String(value.Replace('-','+').Replace('_','/')+new string('=',(4-value.Length%4)%4));return true;}catch(FormatException){return false;}
    }
    /// <summary>
    /// Requires "rch-" followed by exactly 32 lowercase hex digits.
    /// </summary>
    private static bool IsChallengeId(string? id)=>id is not null && Regex.IsMatch(id,"^rch-[0-9a-f]{32}$");
    /// <summary>
    /// Fail marks transport, protocol and validation problems as Unavailable, while Denied marks
    /// refusals based on eligibility or access path.
    /// </summary>
    private static RepositoryCredentialBrokerResult Fail(string reason)=>new(RepositoryCredentialBrokerStatus.Unavailable,null,reason);
    private static RepositoryCredentialBrokerResult Denied(string reason)=>new(RepositoryCredentialBrokerStatus.Denied,null,reason);
}
