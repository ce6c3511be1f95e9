/*
 * Decides an online-account entitlement by fetching a signed token from a license client, passing
 * it to a token validator, then checking the returned grant's structure, validity window and clock
 * consistency before building an active snapshot. Every failure along that path becomes a snapshot
 * carrying a status and a failure category rather than an exception; only cancellation propagates.
 * The unavailable client and rejecting validator below stand in when online licensing is absent.
 * The evidence records at the end hold diagnostic results and a report wrapping them.
 */
using System.Collections.Immutable;
using NorraVio.WinUI.Models.Startup;

namespace NorraVio.WinUI.Services.Startup;

/// <summary>
/// Validator output consumed by the provider; the feature set defaults to case-insensitive
/// matching, and the validity end is exclusive.
/// </summary>
public sealed record ValidatedOnlineEntitlementGrant
{
    public OnlineEntitlementKind Kind { get; init; }
    public EntitlementEdition Edition { get; init; }
    public string AccountSubject { get; init; } = string.Empty;
    public IReadOnlySet<string> FeatureSet { get; init; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    public DateTimeOffset IssuedAtUtc { get; init; }
    public DateTimeOffset ValidFromUtc { get; init; }
    public DateTimeOffset ValidUntilExclusiveUtc { get; init; }
    public DateTimeOffset? NextRefreshAfterUtc { get; init; }
}

/// <summary>
/// Because IsConfigured is false, the provider's CanHandleAsync reports false; if evaluated anyway,
/// NotConfigured hits the switch's default arm and yields Missing with
/// "OnlineLicensingNotConfigured".
/// </summary>
public sealed class UnavailableOnlineAccountLicenseClient : IOnlineAccountLicenseClient
{
    public bool IsConfigured => false;
    public Task<OnlineAccountLicenseResponse> GetCurrentLicenseAsync(CancellationToken cancellationToken = default)
        => Task.FromResult(new OnlineAccountLicenseResponse
        {
            Availability = OnlineAccountLicenseAvailability.NotConfigured,
            SafeFailureCategory = "OnlineLicensingNotConfigured"
        });
}

/// <summary>
/// Returning null for every token makes the provider report Invalid with "OnlineTokenInvalid".
/// </summary>
public sealed class RejectingOnlineEntitlementTokenValidator : IOnlineEntitlementTokenValidator
{
    public Task<ValidatedOnlineEntitlementGrant?> ValidateAsync(string signedEntitlementToken, CancellationToken cancellationToken = default)
        => Task.FromResult<ValidatedOnlineEntitlementGrant?>(null);
}

public sealed class OnlineAccountEntitlementProvider : IEntitlementProvider
{
    /// <summary>
    /// Upper bound on a trial grant's window length; the comparison is inclusive, so exactly 30
    /// days passes.
    /// </summary>
    public static readonly TimeSpan MaximumTrialDuration = TimeSpan.FromDays(30);

    private readonly IOnlineAccountLicenseClient _client;
    private readonly IOnlineEntitlementTokenValidator _tokens;

    public OnlineAccountEntitlementProvider(IOnlineAccountLicenseClient client, IOnlineEntitlementTokenValidator tokens)
    {
        _client = client;
        _tokens = tokens;
    }

    public string ProviderKind => "OnlineAccount";

    /// <summary>
    /// The provider only claims a context when the client is configured; the context itself is not
    /// inspected.
    /// </summary>
    public Task<bool> CanHandleAsync(EntitlementEvaluationContext context, CancellationToken cancellationToken = default)
        => Task.FromResult(_client.IsConfigured);

    public async Task<EntitlementSnapshot> EvaluateAsync(EntitlementEvaluationContext context, CancellationToken cancellationToken = default)
    {
        OnlineAccountLicenseResponse response;
        try
        {
            response = await _client.GetCurrentLicenseAsync(cancellationToken);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            return Failure(EntitlementStatus.ServerUnavailable, "OnlineServerUnavailable");
        }

        // A TokenAvailable response with a blank token also lands here and, matching no named arm,
        // is reported as Missing with the not-configured category.
        if (response.Availability != OnlineAccountLicenseAvailability.TokenAvailable || string.IsNullOrWhiteSpace(response.SignedEntitlementToken))
        {
            return response.Availability switch
            {
                OnlineAccountLicenseAvailability.SignedOut => Failure(EntitlementStatus.Missing, "OnlineAccountSignedOut"),
                OnlineAccountLicenseAvailability.ServerUnavailable => Failure(EntitlementStatus.ServerUnavailable, "OnlineServerUnavailable"),
                OnlineAccountLicenseAvailability.Rejected => Failure(EntitlementStatus.Invalid, response.SafeFailureCategory ?? "OnlineLicenseRejected"),
                _ => Failure(EntitlementStatus.Missing, "OnlineLicensingNotConfigured")
            };
        }

        ValidatedOnlineEntitlementGrant? grant;
        try
        {
            grant = await _tokens.ValidateAsync(response.SignedEntitlementToken, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            return Failure(EntitlementStatus.Invalid, "OnlineTokenInvalid");
        }

        // Authenticity is owned by the validator. This provider consumes the validator's already-normalized
        // structural result; it does not parse JWS material or invent its own signature decision.
        if (grant is null || !IsStructurallyValid(grant))
        {
            return Failure(EntitlementStatus.Invalid, "OnlineTokenInvalid");
        }
        // The window is half-open: now must be at or after ValidFrom and strictly before
        // ValidUntil, so a grant ending at 12:00 is Expired at exactly 12:00.
        if (context.NowUtc < grant.ValidFromUtc)
        {
            return Failure(EntitlementStatus.Invalid, "OnlineLicenseNotYetValid");
        }
        if (context.NowUtc >= grant.ValidUntilExclusiveUtc)
        {
            return Failure(EntitlementStatus.Expired, "OnlineLicenseExpired");
        }
        // Five minutes of skew is tolerated. With a highest observed time of 10:00, a current time
        // of 09:54 is treated as rollback while 09:56 passes; a grant issued more than five
        // minutes after now is rejected likewise.
        if (grant.IssuedAtUtc > context.NowUtc.AddMinutes(5) ||
            ((context.HighestObservedUtc is { } highest && context.NowUtc < highest.Subtract(TimeSpan.FromMinutes(5))) ||
             (context.LastSuccessfulEvaluationUtc is { } previous && context.NowUtc < previous.Subtract(TimeSpan.FromMinutes(5)))))
        {
            return Failure(EntitlementStatus.Invalid, "OnlineClockRollbackDetected");
        }

        // The feature set is copied into a fresh case-insensitive set, repository updates end with
        // the license, and every edition except Institutional maps to the Pro portfolio.
        return new EntitlementSnapshot
        {
            Provider = ProviderKind,
            EntitlementFamily = grant.Kind.ToString(),
            Edition = grant.Edition,
            Status = EntitlementStatus.Active,
            FeatureSet = new HashSet<string>(grant.FeatureSet, StringComparer.OrdinalIgnoreCase),
            IssuedAt = grant.IssuedAtUtc,
            ValidFrom = grant.ValidFromUtc,
            ValidUntil = grant.ValidUntilExclusiveUtc,
            RepositoryUpdatesUntil = grant.ValidUntilExclusiveUtc,
            RepositoryPortfolio = grant.Edition == EntitlementEdition.Institutional ? RepositoryPortfolioClass.Institutional : RepositoryPortfolioClass.Pro,
            SafeSubjectIdentity = grant.AccountSubject,
            LastSuccessfulRefresh = context.NowUtc,
            NextRefreshAfter = grant.NextRefreshAfterUtc,
            IsSignatureValid = true
        };
    }

    /// <summary>
    /// Activation and refresh ignore their request and current snapshot and re-run a full
    /// evaluation against the server.
    /// </summary>
    public Task<EntitlementSnapshot> ActivateAsync(EntitlementActivationRequest request, EntitlementEvaluationContext context, CancellationToken cancellationToken = default)
        => EvaluateAsync(context, cancellationToken);
    public Task<EntitlementSnapshot> RefreshAsync(EntitlementSnapshot currentEntitlement, EntitlementEvaluationContext context, CancellationToken cancellationToken = default)
        => EvaluateAsync(context, cancellationToken);
    /// <summary>
    /// Nothing is revoked locally or remotely on deactivation.
    /// </summary>
    public Task DeactivateAsync(EntitlementDeactivationRequest request, CancellationToken cancellationToken = default)
        => Task.CompletedTask;

    /// <summary>
    /// A grant needs a non-blank subject, an issue time no later than its start, and a non-empty
    /// window; Trial30Day must pair with the Trial edition within the trial limit, Subscription
    /// with Professional, Cloud or Institutional, and any other kind fails.
    /// </summary>
    private static bool IsStructurallyValid(ValidatedOnlineEntitlementGrant grant)
    {
        if (string.IsNullOrWhiteSpace(grant.AccountSubject) ||
            grant.IssuedAtUtc > grant.ValidFromUtc ||
            grant.ValidUntilExclusiveUtc <= grant.ValidFromUtc)
        {
            return false;
        }

        return grant.Kind switch
        {
            OnlineEntitlementKind.Trial30Day => grant.Edition == EntitlementEdition.Trial && grant.ValidUntilExclusiveUtc - grant.ValidFromUtc <= MaximumTrialDuration,
            OnlineEntitlementKind.Subscription => grant.Edition is EntitlementEdition.Professional or EntitlementEdition.Cloud or EntitlementEdition.Institutional,
            _ => false
        };
    }

    /// <summary>
    /// Failure snapshots carry an empty feature set and a false signature flag, so no feature is
    /// granted regardless of the Cloud edition label.
    /// </summary>
    private EntitlementSnapshot Failure(EntitlementStatus status, string category) => new()
    {
        Provider = ProviderKind,
        Edition = EntitlementEdition.Cloud,
        Status = status,
        FeatureSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase),
        IsSignatureValid = false,
        SafeFailureCategory = category
    };
}

/// <summary>
/// One diagnostic observation for a scenario and capability, defaulting to schema version 1 and the
/// Windows-x64 environment.
/// </summary>
public sealed record Pass8EvidenceRecord
{
    public int SchemaVersion { get; init; } = 1;
    public required string ScenarioId { get; init; }
    public required string CapabilityId { get; init; }
    public required EvidenceDimension Dimension { get; init; }
    public required EvidenceResult Result { get; init; }
    public bool HumanConfirmed { get; init; }
    public required DateTimeOffset TimestampUtc { get; init; }
    public required string BuildVersion { get; init; }
    public string Environment { get; init; } = "Windows-x64";
    public string Notes { get; init; } = string.Empty;
    public string? AttachmentReference { get; init; }
}

public sealed record Pass8EvidenceReport
{
    public int SchemaVersion { get; init; } = 1;
    public required DateTimeOffset GeneratedAtUtc { get; init; }
    /// <summary>
    /// The default disclaimer states that the report is diagnostic only, and the record list starts
    /// empty.
    /// </summary>
    public string Disclaimer { get; init; } = "Diagnostic evidence only. This report cannot promote product capability maturity.";
    public IReadOnlyList<Pass8EvidenceRecord> Records { get; init; } = [];
}
