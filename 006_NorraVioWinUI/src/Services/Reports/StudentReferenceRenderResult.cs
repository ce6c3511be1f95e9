namespace NorraVio.WinUI.Services.Reports;

/// <summary>
/// Text after the local name substitution. The flags say whether a placeholder was replaced and
/// whether one is still left, which makes the draft unusable.
/// </summary>
public sealed record StudentReferenceRenderResult(
    string Text,
    bool StableTokenResolved,
    bool LegacyPlaceholderResolved,
    bool HasUnresolvedStableToken,
    bool HasUnresolvedLegacyPlaceholder);
