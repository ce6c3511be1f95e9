namespace NorraVio.WinUI.Services.Startup;

public sealed record ReleaseTrustAnchor
{
    public string KeyId { get; init; } = string.Empty;
    public TrustPurpose Purpose { get; init; }
    public TrustEnvironment Environment { get; init; }
    public TrustAnchorStatus Status { get; init; }
    public DateTimeOffset ValidFromUtc { get; init; }
    public DateTimeOffset? ValidUntilUtc { get; init; }
    public string PublicKeyPem { get; init; } = string.Empty;
}
