/*
 * Fingerprints the inputs of a runtime selection and analyzes recorded shadow-selection evidence.
 * ClassifyTransition compares the fingerprints stored in the previous evidence with the current
 * ones and reports the first changed input in a fixed priority order. Analyze keeps only
 * format-version-2 records, counts them by comparison category, and counts groups of identical
 * inputs that produced differing selections as determinism violations. Both methods use the
 * Combined hash as their equality key.
 */
using System.Security.Cryptography;
using System.Text;

namespace NorraVio.WinUI.Services.Ai.Runtime.RuntimeSelection;

public sealed record RuntimeSelectionInputFingerprints(
    string Hardware, string Driver, string Selector, string Policy, string Inventory, string Repository,
    string Runtime, string Verification, string Workload, string ManualSelection)
{
    /// <summary>
    /// Joins all ten fingerprints with "|" in a fixed order and hashes the result, so a change in
    /// any single field changes Combined.
    /// </summary>
    public string Combined => Hash(string.Join("|", Hardware, Driver, Selector, Policy, Inventory, Repository,
        Runtime, Verification, Workload, ManualSelection));

    /// <summary>
    /// Null becomes an empty string before UTF-8 encoding, and the result is the uppercase hex of a
    /// 32-byte digest, giving 64 characters.
    /// </summary>
    public static string Hash(string value) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value ?? string.Empty)));
}

public sealed record RuntimeSelectionEvidenceAnalysis(
    int TotalObservations,
    IReadOnlyDictionary<ShadowComparisonCategory, int> ComparisonCounts,
    int ResolverErrors,
    int PolicyFailures,
    int DeterminismViolations,
    IReadOnlyList<string> Warnings);

public static class RuntimeSelectionEvidenceAnalyzer
{
    public static RuntimeSelectionEvidenceTransition ClassifyTransition(
        RuntimeSelectionShadowEvidence? previous,
        RuntimeSelectionInputFingerprints current)
    {
        var before = previous?.Inputs;
        // Covers both the case with no previous evidence and the case where previous evidence has
        // no inputs.
        if (before is null) return RuntimeSelectionEvidenceTransition.Initial;
        if (before.Combined == current.Combined) return RuntimeSelectionEvidenceTransition.UnchangedInputs;
        // Checks run in priority order, so only the first difference is reported; if both policy
        // and driver changed, the result is PolicyChanged.
        if (before.Policy != current.Policy || before.Selector != current.Selector) return RuntimeSelectionEvidenceTransition.PolicyChanged;
        if (before.Driver != current.Driver) return RuntimeSelectionEvidenceTransition.DriverChanged;
        if (before.Runtime != current.Runtime || before.Inventory != current.Inventory) return RuntimeSelectionEvidenceTransition.RuntimePackageChanged;
        if (before.Verification != current.Verification) return RuntimeSelectionEvidenceTransition.RuntimeVerificationChanged;
        if (before.Hardware != current.Hardware) return RuntimeSelectionEvidenceTransition.HardwareChanged;
        if (before.Repository != current.Repository) return RuntimeSelectionEvidenceTransition.RepositoryAvailabilityChanged;
        if (before.Workload != current.Workload) return RuntimeSelectionEvidenceTransition.WorkloadChanged;
        if (before.ManualSelection != current.ManualSelection) return RuntimeSelectionEvidenceTransition.ManualSelectionChanged;
        return RuntimeSelectionEvidenceTransition.UnknownInputChange;
    }

    public static RuntimeSelectionEvidenceAnalysis Analyze(IReadOnlyList<RuntimeSelectionShadowEvidence> observations)
    {
        var v2 = observations.Where(x => x.FormatVersion == 2).ToArray();
        // Records without inputs are skipped. Each input group adds one violation if it holds more
        // than one distinct key, so three records with two distinct keys add 1, not 2.
        var nondeterministic = v2
            .Where(x => x.Inputs is not null)
            .GroupBy(x => x.Inputs!.Combined, StringComparer.Ordinal)
            .Count(group => group.Select(SelectionKey).Distinct(StringComparer.Ordinal).Count() > 1);
        // Categories with no records are absent from the dictionary rather than mapped to zero.
        var counts = v2.GroupBy(x => x.Comparison).ToDictionary(x => x.Key, x => x.Count());
        IReadOnlyList<string> warnings = nondeterministic == 0
            ? Array.Empty<string>()
            : ["Identical normalized V2 inputs produced different selections."];
        return new RuntimeSelectionEvidenceAnalysis(
            v2.Length,
            counts,
            v2.Count(x => x.Comparison == ShadowComparisonCategory.NewSelectorError),
            v2.Count(x => x.Comparison == ShadowComparisonCategory.NewSelectorPolicyUnavailable),
            nondeterministic,
            warnings);
    }

    /// <summary>
    /// The key includes the comparison category, so identical selections with different comparison
    /// outcomes still count as differing. A null NewCurrent or NewOptimal contributes empty
    /// segments.
    /// </summary>
    private static string SelectionKey(RuntimeSelectionShadowEvidence x) =>
        $"{x.NewCurrent?.RuntimeFamilyRequirement}|{x.NewCurrent?.DeviceId}|{x.NewOptimal?.RuntimeFamilyRequirement}|{x.NewOptimal?.DeviceId}|{x.Comparison}";
}

public sealed record RuntimeSelectionAuthorityReadiness(
    RuntimeSelectionCutoverReadiness IntegrationCutoverReadiness,
    RuntimeSelectionCutoverReadiness CurrentMachineAuthorityEligibility,
    IReadOnlyList<string> Blockers,
    IReadOnlyList<string> Warnings);
