/*
 * Decides whether shadow runtime selection is ready for cutover. It collects blocker and warning
 * codes from policy, test, coverage, determinism and shadow-run evidence, then derives a readiness
 * state from them. A compatibility overload builds the full input from a run and plain flags
 * before delegating. A factory turns recorded evidence into a run, and a fingerprint helper hashes
 * the device list together with the policy versions.
 */
using LocalInference.RuntimeSelection;
using SoldeRen.Repository.Contracts.Runtimes;
using System.Security.Cryptography;
using System.Text;

namespace NorraVio.WinUI.Services.Ai.Runtime.RuntimeSelection;

public sealed record RuntimeSelectionCutoverReadinessResult(
    RuntimeSelectionCutoverReadiness State,
    IReadOnlyList<string> Blockers,
    IReadOnlyList<string> Warnings);

public sealed class RuntimeSelectionCutoverReadinessService
{
    /// <summary>
    /// Blockers force the NotReady state; warnings alone still allow cutover, giving
    /// ReadyWithWarnings instead of Ready.
    /// </summary>
    public RuntimeSelectionAuthorityReadiness Evaluate(RuntimeSelectionReadinessInput input)
    {
        // Codes are appended in check order and may repeat; they are de-duplicated only at the
        // end.
        var blockers = new List<string>();
        var warnings = new List<string>();
        if (!input.PolicyLoaded)
        {
            blockers.Add("PolicyUnavailable");
        }

        if (!input.TestsPassed)
        {
            blockers.Add("EvidenceTestsFailed");
        }

        if (input.ResolverFailed)
        {
            warnings.Add("ResolverFailure");
        }

        // Missing coverage counts as an incomplete mapping. The two integrity checks below run
        // only when coverage exists, so null coverage yields just this one blocker.
        if (input.Coverage is null || !input.Coverage.HasCompleteLogicalMapping)
        {
            blockers.Add("PackageFamilyMappingIncomplete");
        }

        if (input.Coverage is not null && !input.Coverage.RepositoryIntegrityValid)
        {
            blockers.Add("RepositoryMappingConflict");
        }

        if (input.Coverage is not null && !input.Coverage.InstalledInventoryIntegrityValid)
        {
            warnings.Add("InstalledInventoryIntegrityFailed");
        }

        // With no analysis, the lifted comparison null > 0 is false, so no blocker is added.
        if (input.Analysis?.DeterminismViolations > 0)
        {
            blockers.Add("DeterminismViolation");
        }

        var run = input.Run;
        if (run is null)
        {
            warnings.Add("ResolverResultMissing");
        }
        else
        {
            var existing = run.Comparison.Existing;
            if (existing.ManualSelection)
            {
                warnings.Add("ManualSelectionActive");
            }

            // This is null when the existing decision names no device or when no mapping carries
            // its id; the checks below then treat it as unmatched.
            var active = FindActiveRuntimeDeviceMapping(existing, run.DeviceMappings);
            // CPU backends skip the active-device check. For other backends, ambiguous or
            // unmatched identity only warns, probable identity blocks, and any other confidence
            // adds nothing.
            if (!string.Equals(existing.BackendFamily, "cpu", StringComparison.OrdinalIgnoreCase))
            {
                if (active?.Confidence == RuntimeDeviceMappingConfidence.Ambiguous)
                {
                    warnings.Add("ActiveRuntimeDeviceAmbiguous");
                }
                else if (active is null || active.Confidence == RuntimeDeviceMappingConfidence.Unmatched)
                {
                    warnings.Add("ActiveRuntimeDeviceUnmatched");
                }
                else if (active.Confidence == RuntimeDeviceMappingConfidence.Probable)
                {
                    blockers.Add("DeviceIdentityOnlyProbable");
                }
            }

            // Every mapping except the active one counts as a secondary device, and all of them do
            // when there is no active mapping. An ambiguous or unmatched secondary device blocks.
            foreach (var mapping in run.DeviceMappings.Where(x => x != active))
            {
                if (mapping.Confidence == RuntimeDeviceMappingConfidence.Ambiguous)
                {
                    blockers.Add("UnusedSecondaryDeviceAmbiguous");
                }
                else if (mapping.Confidence == RuntimeDeviceMappingConfidence.Unmatched)
                {
                    blockers.Add("UnusedSecondaryDeviceUnmatched");
                }
            }

            if (run.Comparison.Category == ShadowComparisonCategory.DeviceConflict)
            {
                blockers.Add("ConfirmedDeviceConflict");
            }

            if (run.Comparison.Category == ShadowComparisonCategory.BackendConflict)
            {
                blockers.Add("ConfirmedBackendConflict");
            }

            // Here the same ActiveRuntimeDeviceAmbiguous code becomes a blocker, so it can appear
            // in both lists and the state becomes NotReady.
            if (run.Comparison.Category == ShadowComparisonCategory.DeviceMappingAmbiguous)
            {
                if (active?.Confidence == RuntimeDeviceMappingConfidence.Ambiguous)
                {
                    blockers.Add("ActiveRuntimeDeviceAmbiguous");
                }
            }

            if (run.Result.Status == "verification-required")
            {
                blockers.Add("RequiredVerificationMissing");
            }

            // A null rejected-candidate list counts as empty. Any reason code containing STALE
            // anywhere, in any case, blocks.
            if ((run.Result.RejectedCandidates ?? Array.Empty<RejectedCandidate>()).SelectMany(x => x.ReasonCodes).Any(x => x.Contains("STALE", StringComparison.OrdinalIgnoreCase)))
            {
                blockers.Add("RequiredVerificationStale");
            }

            if ((run.Result.RejectedCandidates ?? Array.Empty<RejectedCandidate>()).SelectMany(x => x.ReasonCodes).Any(x => x.Contains("VERIFICATION_FAILED", StringComparison.OrdinalIgnoreCase)))
            {
                blockers.Add("RequiredVerificationFailed");
            }

            if (run.Result.Status == "missing-runtime")
            {
                warnings.Add("OptionalPackageUnavailable");
            }
        }

        var blocking = blockers.Distinct().ToArray();
        var advisory = warnings.Distinct().ToArray();
        // Blockers win over warnings. For example, zero blockers and one warning give
        // ReadyWithWarnings, and zero of both give Ready.
        var state = blocking.Length > 0 ? RuntimeSelectionCutoverReadiness.NotReady : advisory.Length == 0 ? RuntimeSelectionCutoverReadiness.Ready : RuntimeSelectionCutoverReadiness.ReadyWithWarnings;
        return new(state, state, blocking, advisory);
    }

    public RuntimeSelectionCutoverReadinessResult Evaluate(RuntimeSelectionShadowRun? run, IReadOnlyList<RuntimeDeviceEvidence> mappings, bool packageMappingComplete, bool policyLoaded, bool testsPassed)
    {
        // When packageMappingComplete is false, coverage stays null, which the main evaluation
        // reports as PackageFamilyMappingIncomplete.
        var coverage = packageMappingComplete ? RuntimeSelectionPackageCoverageSnapshot.CompleteForCompatibility() : null;
        // The supplied mappings replace the run's own device mappings on a copy of the run.
        var enrichedRun = run is null ? null : run with { DeviceMappings = mappings };
        // The third input is passed as null. The final flag is true only for a NewSelectorError
        // comparison, so it is false when run is null.
        var result = Evaluate(new(enrichedRun, coverage, null, policyLoaded, testsPassed, run?.Comparison.Category == ShadowComparisonCategory.NewSelectorError));
        return new(result.CurrentMachineAuthorityEligibility, result.Blockers, result.Warnings);
    }

    public static RuntimeDeviceEvidence? FindActiveRuntimeDeviceMapping(TaiExistingRuntimeDecision existing, IReadOnlyList<RuntimeDeviceEvidence> mappings)
    {
        // A blank device id on the existing decision matches nothing. Otherwise the first mapping
        // with an equal id, ignoring case, is returned.
        if (!string.IsNullOrWhiteSpace(existing.RuntimeDeviceId))
        {
            return mappings.FirstOrDefault(x => string.Equals(x.RuntimeDeviceId, existing.RuntimeDeviceId, StringComparison.OrdinalIgnoreCase));
        }

        return null;
    }
}

/// <summary>
/// Builds a shadow run from recorded evidence instead of running the resolver.
/// </summary>
internal static class RuntimeSelectionShadowRunFactory
{
    public static RuntimeSelectionShadowRun FromEvidence(RuntimeSelectionShadowEvidence evidence)
    {
        // Without an explicit status, this falls back to missing-runtime when there is no new
        // current choice and to ready otherwise. Rejected candidates are empty, so the stale and
        // verification-failed checks never fire for these runs.
        var result = new LocalInference.RuntimeSelection.SelectionResult(
            1,
            "llama.cpp",
            evidence.ResolverStatus ?? (evidence.NewCurrent is null ? "missing-runtime" : "ready"),
            evidence.NewCurrent,
            evidence.NewOptimal,
            Array.Empty<SelectionChoice>(),
            Array.Empty<RejectedCandidate>(),
            evidence.PolicyVersions);
        // The run is marked Shadow, and its comparison is rebuilt from the evidence's existing
        // decision, new choices and error.
        return new(
            RuntimeSelectionMode.Shadow,
            null,
            null,
            result,
            new(evidence.Comparison, evidence.Existing, evidence.NewCurrent, evidence.NewOptimal, evidence.Error),
            evidence.PolicyVersions,
            evidence.DeviceMappings);
    }
}

internal static class RuntimeSelectionFingerprint
{
    public static string For(HardwareSnapshot snapshot, SelectionResult result)
    {
        // Each device becomes a colon-joined identity string. Sorting makes the fingerprint
        // independent of device enumeration order.
        var devices = string.Join("|", snapshot.Devices.Select(x => $"{x.DeviceId}:{x.VendorId}:{x.PciDeviceId}:{x.DriverVersion}:{x.Name}").Order());
        var input = devices + "|" + result.PolicyVersions.HardwareCapabilities + "|" + result.PolicyVersions.RuntimeResolver;
        // The fingerprint is SHA-256 over the UTF-8 text, returned as 64 uppercase hex characters;
        // changing any device field or either policy version changes it.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(input)));
    }
}
