namespace NorraVio.WinUI.Services.Startup;

/// <summary>
/// Outcome of resolving a release trust anchor; Anchor is nullable and sits beside the Success
/// flag.
/// </summary>
public sealed record ReleaseTrustAnchorResolution(bool Success, ReleaseTrustAnchor? Anchor, string SafeErrorCategory);
