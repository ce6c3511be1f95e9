/*
 * Checks a signed developer entitlement document from an IDeveloperEntitlementSource and turns it
 * into an EntitlementSnapshot. EvaluateAsync runs its checks in a fixed order: presence, JSON
 * parse, schema and algorithm fields, trust anchor, ECDSA signature, clock rollback, device
 * binding, expiry with offline grace, and issue time. Any failure returns an empty-feature
 * snapshot from Invalid that carries a failure category. ActivateAsync imports a new file,
 * evaluates it, and writes the earlier content back when the result is not active; RefreshAsync
 * simply evaluates again.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using NorraVio.WinUI.Models.Startup;

namespace NorraVio.WinUI.Services.Startup;

public sealed class DeveloperEntitlementProvider(
    IDeveloperEntitlementSource source,
    string publicKeyPem) : IEntitlementProvider
{
    public const string SupportedSignatureAlgorithm = "ECDSA-P256-SHA256";
    /// <summary>
    /// Trimmed once; a null key becomes empty, which EvaluateAsync reports as TrustAnchorMissing
    /// instead of throwing.
    /// </summary>
    private readonly string _publicKeyPem = publicKeyPem?.Trim() ?? string.Empty;

    public string ProviderKind => "Developer";
    /// <summary>
    /// Only the file's presence decides here; its content is checked later in EvaluateAsync.
    /// </summary>
    public Task<bool> CanHandleAsync(
        EntitlementEvaluationContext context,
        CancellationToken cancellationToken = default) =>
        Task.FromResult(source.Exists);

    public async Task<EntitlementSnapshot> EvaluateAsync(
        EntitlementEvaluationContext context,
        CancellationToken cancellationToken = default)
    {
        var raw = await source.ReadAsync(cancellationToken);
        if (string.IsNullOrWhiteSpace(raw))
            return Invalid(
                EntitlementStatus.Missing,
                "EntitlementMissing");

        DeveloperEntitlementDocument? document;
        try
        {
            document = JsonSerializer.Deserialize<DeveloperEntitlementDocument>(
                raw,
                DeveloperEntitlementJson.Options);
        }
        catch (JsonException)
        {
            return Invalid(EntitlementStatus.Invalid, "DocumentInvalid");
        }

        // Structural gate before any crypto work: only schema 1, the Developer edition, the exact
        // ordinal algorithm name and a non-blank signature pass.
        if (document is null ||
            document.SchemaVersion != 1 ||
            document.Edition != EntitlementEdition.Developer ||
            !string.Equals(
                document.SignatureAlgorithm,
                SupportedSignatureAlgorithm,
                StringComparison.Ordinal) ||
            string.IsNullOrWhiteSpace(document.Signature))
        {
            return Invalid(EntitlementStatus.Invalid, "DocumentInvalid");
        }

        if (string.IsNullOrWhiteSpace(_publicKeyPem))
            return Invalid(
                EntitlementStatus.Invalid,
                "TrustAnchorMissing");
        if (!VerifySignature(document, _publicKeyPem))
            return Invalid(EntitlementStatus.Invalid, "SignatureInvalid");

        // Rejects a clock more than five minutes behind the last successful evaluation; with a
        // last success at 12:00, a current time of 11:54 fails and 11:56 passes.
        if (context.LastSuccessfulEvaluationUtc is { } lastSuccessful &&
            context.NowUtc < lastSuccessful.Subtract(TimeSpan.FromMinutes(5)))
        {
            return Invalid(
                EntitlementStatus.Invalid,
                "ClockRollbackDetected");
        }

        // A missing or empty binding lets the document work on any device; otherwise both UTF-8
        // byte arrays are compared in constant time, and different lengths count as a mismatch.
        if (document.MachineBinding is { } binding &&
            !string.IsNullOrEmpty(binding.Value) &&
            !CryptographicOperations.FixedTimeEquals(
                Encoding.UTF8.GetBytes(binding.Value),
                Encoding.UTF8.GetBytes(context.DeviceBinding)))
        {
            return Invalid(
                EntitlementStatus.Invalid,
                "DeviceBindingMismatch");
        }

        // Past ValidUntil, the status becomes ActiveOfflineGrace while now is at or before
        // OfflineGraceUntil, and Expired otherwise; with no ValidUntil it stays Active. An expired
        // document still yields a signature-valid snapshot instead of an Invalid one.
        var status = EntitlementStatus.Active;
        if (document.ValidUntil is { } validUntil &&
            context.NowUtc > validUntil)
        {
            status = document.OfflineGraceUntil is { } grace &&
                     context.NowUtc <= grace
                ? EntitlementStatus.ActiveOfflineGrace
                : EntitlementStatus.Expired;
        }
        // Uses the same five-minute tolerance as the rollback check, applied to IssuedAt, and
        // overrides whatever status was computed above.
        if (context.NowUtc < document.IssuedAt.Subtract(TimeSpan.FromMinutes(5)))
            return Invalid(EntitlementStatus.Invalid, "IssuedInFuture");

        return new EntitlementSnapshot
        {
            Provider = ProviderKind,
            Edition = EntitlementEdition.Developer,
            Status = status,
            DeviceBinding = document.MachineBinding?.Value,
            IssuedAt = document.IssuedAt,
            ValidUntil = document.ValidUntil,
            OfflineGraceUntil = document.OfflineGraceUntil,
            FeatureSet = new HashSet<string>(
                document.FeatureSet,
                StringComparer.OrdinalIgnoreCase),
            LastSuccessfulRefresh = context.NowUtc,
            NextRefreshAfter = null,
            IsSignatureValid = true,
            SafeFailureCategory = status == EntitlementStatus.Expired ? "Expired" : null
        };
    }

    public async Task<EntitlementSnapshot> ActivateAsync(
        EntitlementActivationRequest request,
        EntitlementEvaluationContext context,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(request.EntitlementDocumentPath))
            return Invalid(EntitlementStatus.Missing, "EntitlementMissing");

        // The earlier content is captured before ImportAsync overwrites the file, so it can be
        // written back if the new document fails.
        var original = source.Exists ? await source.ReadAsync(cancellationToken) : null;
        await source.ImportAsync(request.EntitlementDocumentPath, cancellationToken);
        var evaluated = await EvaluateAsync(context, cancellationToken);
        // Expired, Missing and Invalid results all count as a failed activation.
        if (evaluated.Status is EntitlementStatus.Active or EntitlementStatus.ActiveOfflineGrace)
            return evaluated;

        // The rejected file is removed first; earlier content is written back only when it was
        // non-blank and a path is set.
        await source.RemoveAsync(cancellationToken);
        if (!string.IsNullOrWhiteSpace(original) && source.EntitlementPath is not null)
            await File.WriteAllTextAsync(source.EntitlementPath, original, cancellationToken);
        return evaluated;
    }

    public Task<EntitlementSnapshot> RefreshAsync(
        EntitlementSnapshot currentEntitlement,
        EntitlementEvaluationContext context,
        CancellationToken cancellationToken = default) =>
        EvaluateAsync(context, cancellationToken);

    public Task DeactivateAsync(
        EntitlementDeactivationRequest request,
        CancellationToken cancellationToken = default)
    {
        return request.RemoveLocalEntitlement
            ? source.RemoveAsync(cancellationToken)
            : Task.CompletedTask;
    }

    /// <summary>
    /// Verifies a Base64, DER-encoded ECDSA signature over the bytes from
    /// DeveloperEntitlementJson.CanonicalizeUnsigned, hashed with SHA-256. Bad Base64, a bad PEM or
    /// argument errors return false instead of throwing.
    /// </summary>
    public static bool VerifySignature(
        DeveloperEntitlementDocument document,
        string publicKeyPem)
    {
        try
        {
            var signature = Convert.FromBase64String(document.Signature);
            var canonical = DeveloperEntitlementJson.CanonicalizeUnsigned(document);
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportFromPem(publicKeyPem);
            return ecdsa.VerifyData(
                canonical,
                signature,
                HashAlgorithmName.SHA256,
                DSASignatureFormat.Rfc3279DerSequence);
        }
        catch (Exception ex)
            when (ex is CryptographicException or FormatException or ArgumentException)
        {
            return false;
        }
    }

    /// <summary>
    /// Failure snapshots carry only provider, edition, status and category, with an empty
    /// case-insensitive feature set and IsSignatureValid false.
    /// </summary>
    private EntitlementSnapshot Invalid(EntitlementStatus status, string category)
    {
        return new EntitlementSnapshot
        {
            Provider = ProviderKind,
            Edition = EntitlementEdition.Developer,
            Status = status,
            FeatureSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase),
            IsSignatureValid = false,
            SafeFailureCategory = category
        };
    }
}
