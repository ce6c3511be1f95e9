/*
 * Reads the stored runtime-selection shadow evidence and turns it into diagnostics. Only
 * format-version-2 records count as "latest", and the newest of them is chosen by timestamp. From
 * that it builds a flat summary, an analysis over all stored records, and an authority-readiness
 * verdict. The readiness verdict combines the latest run, the caller's package coverage and that
 * analysis.
 */
using LocalInference.RuntimeSelection;

namespace NorraVio.WinUI.Services.Ai.Runtime.RuntimeSelection;

/// <summary>Defensive diagnostics: v2 records only.</summary>
public sealed class RuntimeSelectionDiagnosticsService
{
    private readonly IRuntimeSelectionShadowEvidenceStore _store;
    private readonly RuntimeSelectionCutoverReadinessService _readiness;

    public RuntimeSelectionDiagnosticsService(IRuntimeSelectionShadowEvidenceStore store, RuntimeSelectionCutoverReadinessService readiness)
    { _store = store; _readiness = readiness; }

    /// <summary>
    /// Returns null when the store is empty or holds no version-2 record. Among records with equal
    /// timestamps, the one stored first wins, because OrderByDescending keeps the original order of
    /// ties.
    /// </summary>
    public async Task<RuntimeSelectionShadowEvidence?> GetLatestAsync(CancellationToken ct = default)
        => (await _store.ReadAsync(ct).ConfigureAwait(false)).Where(x => x.FormatVersion == 2).OrderByDescending(x => x.Timestamp).FirstOrDefault();

    public async Task<IReadOnlyDictionary<string, object?>> GetSummaryAsync(CancellationToken ct = default)
    {
        var evidence = await GetLatestAsync(ct).ConfigureAwait(false);
        // Every key is present even with no evidence: most values are then null, the lists are
        // empty arrays and deviceMappings is 0.
        return new Dictionary<string, object?>
        {
            ["formatVersion"] = evidence?.FormatVersion, ["timestamp"] = evidence?.Timestamp,
            ["comparison"] = evidence?.Comparison.ToString(), ["runtimeDeviceId"] = evidence?.Existing.RuntimeDeviceId,
            ["physicalDeviceId"] = evidence?.Existing.PhysicalDeviceId, ["reasonCodes"] = evidence?.ReasonCodes ?? Array.Empty<string>(),
            ["warnings"] = evidence?.Warnings ?? Array.Empty<string>(), ["deviceMappings"] = evidence?.DeviceMappings.Count ?? 0,
            ["error"] = evidence?.Error, ["failureStage"] = evidence?.FailureStage, ["exceptionType"] = evidence?.ExceptionType,
        };
    }

    /// <summary>
    /// The analysis runs over every stored record, including ones that are not version 2.
    /// </summary>
    public async Task<RuntimeSelectionEvidenceAnalysis> AnalyzeAsync(CancellationToken ct = default) => RuntimeSelectionEvidenceAnalyzer.Analyze(await _store.ReadAsync(ct).ConfigureAwait(false));

    public async Task<RuntimeSelectionAuthorityReadiness> GetAuthorityReadinessAsync(RuntimeSelectionPackageCoverageSnapshot coverage, CancellationToken ct = default)
    {
        var all = await _store.ReadAsync(ct).ConfigureAwait(false);
        var latest = all.Where(x => x.FormatVersion == 2).OrderByDescending(x => x.Timestamp).FirstOrDefault();
        // With no latest record, the policy-available flag is still true (null differs from
        // NewSelectorPolicyUnavailable) and the selector-error flag is false.
        return _readiness.Evaluate(new RuntimeSelectionReadinessInput(latest is null ? null : RuntimeSelectionShadowRunFactory.FromEvidence(latest), coverage,
            RuntimeSelectionEvidenceAnalyzer.Analyze(all), latest?.Comparison != ShadowComparisonCategory.NewSelectorPolicyUnavailable, true,
            latest?.Comparison == ShadowComparisonCategory.NewSelectorError));
    }
}
