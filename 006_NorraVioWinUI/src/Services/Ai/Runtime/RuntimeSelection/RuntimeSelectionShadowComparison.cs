/*
 * Classifies how the runtime choice already in effect relates to the new selector's
 * SelectionResult, and returns that as a record without changing either choice. Compare runs its
 * checks in a fixed order, and the first one that matches decides the category. The order is:
 * manual selection, no current selection from the new selector, unresolved family or backend, a
 * family or backend mismatch, then device reconciliation for non-CPU backends. Only after all of
 * those does it check whether the new selector's current choice equals its optimal one. Each
 * result carries the existing decision, both new choices and, for ambiguous device mappings, an
 * error text.
 */
using LocalInference.RuntimeSelection;
using System;
using System.Linq;
using System.Text.Json.Serialization;

namespace NorraVio.WinUI.Services.Ai.Runtime.RuntimeSelection;

/// <summary>Current TAI-owned runtime decision; does not persist or own canonical selection.</summary>
public sealed record TaiExistingRuntimeDecision
{
    /// <summary>
    /// System.Text.Json needs this marker because the record has two public constructors; the
    /// six-argument one binds by parameter names that match the properties.
    /// </summary>
    [JsonConstructor]
    public TaiExistingRuntimeDecision(
        string? RuntimeFamilyId,
        string? BackendFamily,
        string? RuntimeDeviceId,
        string? PhysicalDeviceId,
        RuntimeDeviceMappingConfidence DeviceMappingConfidence,
        bool ManualSelection)
    {
        this.RuntimeFamilyId = RuntimeFamilyId;
        this.BackendFamily = BackendFamily;
        this.RuntimeDeviceId = RuntimeDeviceId;
        this.PhysicalDeviceId = PhysicalDeviceId;
        this.DeviceMappingConfidence = DeviceMappingConfidence;
        this.ManualSelection = ManualSelection;
    }

    public string? RuntimeFamilyId { get; init; }
    public string? BackendFamily { get; init; }
    public string? RuntimeDeviceId { get; init; }
    public string? PhysicalDeviceId { get; init; }
    public RuntimeDeviceMappingConfidence DeviceMappingConfidence { get; init; }
    public bool ManualSelection { get; init; }

    /// <summary>
    /// Leaves PhysicalDeviceId null and confidence Unmatched, so Compare reports
    /// DeviceMappingAmbiguous for a decision built this way whenever its backend is not cpu and the
    /// new selector picked a device.
    /// </summary>
    public TaiExistingRuntimeDecision(string? runtimeFamilyId, string? backendFamily, string? runtimeDeviceId, bool manualSelection)
        : this(runtimeFamilyId, backendFamily, runtimeDeviceId, null, RuntimeDeviceMappingConfidence.Unmatched, manualSelection) { }

    /// <summary>
    /// Outputs the six properties in the same order as the primary constructor's parameters.
    /// </summary>
    public void Deconstruct(out string? RuntimeFamilyId, out string? BackendFamily, out string? RuntimeDeviceId, out string? PhysicalDeviceId, out RuntimeDeviceMappingConfidence DeviceMappingConfidence, out bool ManualSelection)
    {
        RuntimeFamilyId = this.RuntimeFamilyId;
        BackendFamily = this.BackendFamily;
        RuntimeDeviceId = this.RuntimeDeviceId;
        PhysicalDeviceId = this.PhysicalDeviceId;
        DeviceMappingConfidence = this.DeviceMappingConfidence;
        ManualSelection = this.ManualSelection;
    }
}

/// <summary>
/// NewCurrent and NewOptimal may be null; Error is filled only in the DeviceMappingAmbiguous cases.
/// </summary>
public sealed record RuntimeSelectionShadowComparison(
    ShadowComparisonCategory Category,
    TaiExistingRuntimeDecision Existing,
    SelectionChoice? NewCurrent,
    SelectionChoice? NewOptimal,
    string? Error = null);

public sealed class RuntimeSelectionShadowComparisonService
{
    public RuntimeSelectionShadowComparison Compare(TaiExistingRuntimeDecision existing, SelectionResult result)
    {
        // A manual selection wins over every other check, even when the new selector produced no
        // current selection.
        if (existing.ManualSelection)
            return new RuntimeSelectionShadowComparison(ShadowComparisonCategory.ManualSelectionActive, existing, result.CurrentSelection, result.OptimalSelection);
        if (result.CurrentSelection is null)
            return new RuntimeSelectionShadowComparison(ShadowComparisonCategory.NewSelectorNoCurrentSelection, existing, null, result.OptimalSelection);
        // A missing family or backend cannot be compared, so it is reported as ambiguous rather
        // than as a conflict.
        if (string.IsNullOrWhiteSpace(existing.RuntimeFamilyId) || string.IsNullOrWhiteSpace(existing.BackendFamily))
            return new RuntimeSelectionShadowComparison(ShadowComparisonCategory.DeviceMappingAmbiguous, existing, result.CurrentSelection, result.OptimalSelection, "Existing runtime family/backend is unresolved.");
        // Both comparisons ignore case, so "Vulkan" and "vulkan" count as the same family.
        if (!string.Equals(existing.RuntimeFamilyId, result.CurrentSelection.RuntimeFamilyRequirement, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(existing.BackendFamily, result.CurrentSelection.BackendFamily, StringComparison.OrdinalIgnoreCase))
        {
            // Scans the reason codes of every rejected candidate, and a single code containing
            // HEALTH, SMOKE or VERIFICATION marks the mismatch as safety-driven. A null
            // RejectedCandidates list counts as empty, which gives RuntimeFamilyConflict.
            var safety = (result.RejectedCandidates ?? Array.Empty<RejectedCandidate>()).SelectMany(x => x.ReasonCodes).Any(x => x.Contains("HEALTH", StringComparison.OrdinalIgnoreCase) || x.Contains("SMOKE", StringComparison.OrdinalIgnoreCase) || x.Contains("VERIFICATION", StringComparison.OrdinalIgnoreCase))
                ? ShadowComparisonCategory.SafetyRecoveryDominant
                : ShadowComparisonCategory.RuntimeFamilyConflict;
            return new RuntimeSelectionShadowComparison(safety, existing, result.CurrentSelection, result.OptimalSelection);
        }
        // Device reconciliation is skipped for the cpu backend and when the new selector named no
        // device.
        if (!string.Equals(existing.BackendFamily, "cpu", StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrWhiteSpace(result.CurrentSelection.DeviceId))
        {
            // A physical id alone is not enough; an Unmatched or Ambiguous mapping confidence also
            // blocks the device comparison.
            bool unmapped = existing.DeviceMappingConfidence is RuntimeDeviceMappingConfidence.Unmatched or RuntimeDeviceMappingConfidence.Ambiguous;
            if (unmapped || string.IsNullOrWhiteSpace(existing.PhysicalDeviceId))
                return new RuntimeSelectionShadowComparison(ShadowComparisonCategory.DeviceMappingAmbiguous, existing, result.CurrentSelection, result.OptimalSelection,
                    "The active llama runtime device cannot be reconciled to a physical snapshot device.");
            if (!string.Equals(existing.PhysicalDeviceId, result.CurrentSelection.DeviceId, StringComparison.OrdinalIgnoreCase))
                return new RuntimeSelectionShadowComparison(ShadowComparisonCategory.DeviceConflict, existing, result.CurrentSelection, result.OptimalSelection);
        }
        // Only the family requirement and device id are compared, not the backend, and a missing
        // optimal choice counts as ExactMatch.
        if (result.OptimalSelection is null || (string.Equals(result.CurrentSelection.RuntimeFamilyRequirement, result.OptimalSelection.RuntimeFamilyRequirement, StringComparison.OrdinalIgnoreCase)
            && string.Equals(result.CurrentSelection.DeviceId, result.OptimalSelection.DeviceId, StringComparison.OrdinalIgnoreCase)))
            return new RuntimeSelectionShadowComparison(ShadowComparisonCategory.ExactMatch, existing, result.CurrentSelection, result.OptimalSelection);
        // Reached when the current and optimal choices differ in family requirement or device id.
        return new RuntimeSelectionShadowComparison(ShadowComparisonCategory.NewSelectorSuggestsUpgrade, existing, result.CurrentSelection, result.OptimalSelection);
    }
}
