/*
 * Picks a local inference runtime for a request by turning resolver rules into candidates for the
 * host or for each device, adjusting them with overrides, filtering them with gates, then ranking
 * them. ResolveAsync runs the stages in a fixed order: Generate, ApplyOverrides,
 * EvaluateGatesAsync, de-duplication by Key, then inventory, package and health lookups that
 * decide which candidate is optimal and which is usable now. Rejections from every stage go into
 * one shared list that is returned with the result. The private Candidate record holds the lists
 * that overrides and gates mutate, and copies made with `with` share those same lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace LocalInference.RuntimeSelection;

public sealed class RuntimeResolverEngine : IRuntimeResolverEngine
{
    /// <summary>
    /// Providers used twice per candidate: once while gates are evaluated and again when the
    /// survivors are ranked.
    /// </summary>
    private IConditionEvaluator _conditionEvaluator;
    private IRuntimeInventory _runtimeInventory;
    private IPackageAvailabilityProvider _packageAvailability;
    private IRuntimeHealthProvider _healthProvider;
    private IRuntimeCandidateGateEvaluator _gateEvaluator;
    public RuntimeResolverEngine(IConditionEvaluator conditionEvaluator, IRuntimeInventory runtimeInventory, IPackageAvailabilityProvider packageAvailability, IRuntimeHealthProvider healthProvider, IRuntimeCandidateGateEvaluator gateEvaluator) { _conditionEvaluator = conditionEvaluator; _runtimeInventory = runtimeInventory; _packageAvailability = packageAvailability; _healthProvider = healthProvider; _gateEvaluator = gateEvaluator; }

    public async ValueTask<SelectionResult> ResolveAsync(RuntimeResolutionRequest r, CancellationToken cancellationToken = default)
    {
        // Only schema version 1 is accepted for either input. The exception reports the larger of
        // the two versions, so hardware 2 with resolver 1 reports 2.
        if (r.Hardware.SchemaVersion != 1 || r.Resolver.SchemaVersion != 1) throw new UnsupportedSchemaVersionException(Math.Max(r.Hardware.SchemaVersion, r.Resolver.SchemaVersion));
        var rejected = new List<RejectedCandidate>();
        // The order matters: overrides can add gates and demote candidates before gates run, and
        // every stage appends to the same rejected list.
        var candidates = Generate(r, rejected);
        ApplyOverrides(r, candidates, rejected);
        candidates = await EvaluateGatesAsync(r, candidates, rejected, cancellationToken).ConfigureAwait(false);
        // Collapses duplicates that share a Key, keeping the one from the most specific rule and,
        // on a tie, the lowest EffectivePriority. For example, the same candidate and device
        // produced by rules of specificity 5 and 2 keeps the specificity 5 entry.
        candidates = candidates.GroupBy(x => x.Key, StringComparer.Ordinal).Select(g => g.OrderByDescending(x => x.RuleSpecificity).ThenBy(x => x.EffectivePriority).First()).ToList();
        var states = new List<(Candidate Candidate, RuntimeInventoryState Inventory, PackageAvailability Package, RuntimeHealthState Health)>();
        // Lookups run one candidate at a time, and cancellation is checked before each candidate's
        // three awaits.
        foreach (var c in candidates)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var target = c.Device?.DeviceId;
            states.Add((c,
                await _runtimeInventory.GetStateAsync(c.Definition.RuntimeFamilyId, target, cancellationToken).ConfigureAwait(false),
                await _packageAvailability.GetAvailabilityAsync(c.Definition.RuntimeFamilyId, cancellationToken).ConfigureAwait(false),
                await _healthProvider.GetHealthAsync(c.Definition.RuntimeFamilyId, target, cancellationToken).ConfigureAwait(false)));
        }
        // A lower EffectivePriority ranks first, so demotions from overrides or gates push a
        // candidate down. The Key gives a deterministic final tie-break.
        var ordered = states.OrderBy(x => x.Candidate.EffectivePriority).ThenByDescending(x => x.Candidate.RuleSpecificity).ThenBy(x => x.Candidate.Key, StringComparer.Ordinal).ToArray();
        var optimal = ordered.FirstOrDefault();
        // Current is the best candidate that is installed and has an available package. Verified
        // health wins first, then the lowest priority. Because OrderBy is stable, any remaining
        // ties keep the order from the ranking above.
        var current = ordered.Where(x => x.Inventory.Installed && x.Package.Available).OrderByDescending(x => x.Health.Verified).ThenBy(x => x.Candidate.EffectivePriority).FirstOrDefault();
        // FirstOrDefault on an empty sequence yields a default tuple whose Candidate is null,
        // which stands for no pick.
        var optimalChoice = optimal.Candidate is null ? null : Choice(optimal);
        var currentChoice = current.Candidate is null ? null : Choice(current);
        // Alternatives are every other usable candidate in ranked order, matched by Key against
        // the current pick.
        var alternatives = ordered.Where(x => x.Inventory.Installed && x.Package.Available && x.Candidate.Key != current.Candidate?.Key).Select(Choice).ToArray();
        // With A at priority 10 not installed and B at priority 20 installed and verified, optimal
        // is A and current is B, giving "ready-suboptimal". If current equals optimal but is
        // unverified, the status is "verification-required".
        var status = optimalChoice is null ? "no-compatible-runtime" : currentChoice is null ? "missing-runtime" : Same(currentChoice, optimalChoice) ? (currentChoice.Verified ? "ready-optimal" : "verification-required") : "ready-suboptimal";
        return new SelectionResult(1, r.Resolver.RuntimeId, status, currentChoice, optimalChoice, alternatives, rejected, new PolicyVersions(r.BundleVersion, r.Capabilities.DataVersion, r.Resolver.DataVersion, r.Overrides?.DataVersion));
    }

    /// <summary>
    /// Expands each rule over its scope. A rule condition runs once per scope item, and each
    /// candidate condition runs in a context that also holds the candidate's backend, runtime
    /// family and id.
    /// </summary>
    private List<Candidate> Generate(RuntimeResolutionRequest r, List<RejectedCandidate> rejected)
    {
        var output = new List<Candidate>();
        foreach (var rule in r.Resolver.Rules)
        {
            // A "host" scope is a single item with no device and the facts of the most specific
            // host match, or null facts when there is none. Any other scope enumerates all
            // devices. A device's identity counts as usable only when it has an identity match
            // that is not ambiguous.
            IEnumerable<(ComputeDeviceSnapshot? Device, HardwareFacts? Facts, bool DeviceIdentityIsUsable)> scope = rule.Scope == "host" ? [(null, r.Capabilities.HostMatches.OrderByDescending(x => x.Specificity).FirstOrDefault()?.Entry.Facts, true)] : r.Hardware.Devices.Select(d => { var m = r.Capabilities.ForDevice(d.DeviceId); return (d, m?.IdentityMatch?.Entry.Facts, m?.IdentityMatch is not null && !m.Ambiguous); });
            foreach (var item in scope)
            {
                // This filter applies only when the scope is exactly "device" and the contract
                // does not allow generic rules.
                if (rule.Scope == "device" && r.Resolver.ResolutionContract.UnknownHardwarePolicy != "allowGenericRules" && !item.DeviceIdentityIsUsable) continue;
                var context = Context(r, item.Device, item.Facts, null);
                var ruleConditionResult = _conditionEvaluator.Evaluate(rule.When, context);
                // An evaluation error is recorded as a rejection under the rule id. A condition
                // that simply does not match is skipped without a record.
                if (!ruleConditionResult.Succeeded)
                {
                    rejected.Add(new RejectedCandidate(rule.Id, new[] { "CONDITION.EVALUATION_FAILED" }, new[] { ruleConditionResult.Message ?? "Rule condition failed." }));
                    continue;
                }
                if (!ruleConditionResult.Matched) continue;
                foreach (var candidate in rule.Candidates)
                {
                    // A "currentDevice" candidate needs a device, so it is skipped for host-scoped
                    // items.
                    if (candidate.TargetType == "currentDevice" && item.Device is null) continue;
                    var candidateContext = Context(r, item.Device, item.Facts, candidate);
                    if (candidate.When is not null)
                    {
                        var candidateConditionResult = _conditionEvaluator.Evaluate(candidate.When, candidateContext);
                        if (!candidateConditionResult.Succeeded)
                        {
                            rejected.Add(new RejectedCandidate(candidate.Id, new[] { "CONDITION.EVALUATION_FAILED" }, new[] { candidateConditionResult.Message ?? "Candidate condition failed." }));
                            continue;
                        }
                        if (!candidateConditionResult.Matched) continue;
                    }
                    // A "host" target drops the device even under a device-scoped rule. The reason
                    // codes and gates are copied into new lists, so later mutations leave the
                    // definition untouched. The starting EffectivePriority is the candidate's own
                    // Priority.
                    output.Add(new Candidate(candidate, candidate.TargetType == "host" ? null : item.Device, item.Facts, rule.Specificity, candidate.Priority, candidate.ReasonCodes?.ToList() ?? new(), [$"Generated by rule '{rule.Id}' for target '{item.Device?.DeviceId ?? "host"}'."], candidate.Gates?.ToList() ?? new()));
                }
            }
        }
        return output;
    }

    private void ApplyOverrides(RuntimeResolutionRequest r, List<Candidate> candidates, List<RejectedCandidate> rejected)
    {
        if (r.Overrides is null) return;
        // Overrides apply in ascending Priority. Those whose expiry is at or before the current
        // UTC time are ignored.
        foreach (var ov in r.Overrides.Overrides.OrderBy(x => x.Priority))
        {
            if (ov.ExpiresAt is { } expiry && expiry <= DateTimeOffset.UtcNow) continue;
            // The loop walks a snapshot, so removing or replacing entries in candidates does not
            // disturb it.
            foreach (var c0 in candidates.ToArray())
            {
                var candidate = c0;
                var context = Context(r, candidate.Device, candidate.Capability, candidate.Definition);
                var ruleConditionResult = _conditionEvaluator.Evaluate(ov.When, context);
                // Unlike in Generate, a failed override condition is skipped silently and produces
                // no rejection.
                if (!ruleConditionResult.Succeeded || !ruleConditionResult.Matched) continue;
                foreach (var action in ov.Actions)
                {
                    // An action can narrow itself to one backend family, compared
                    // case-insensitively, or to one runtime family, compared ordinally.
                    if (action.BackendFamily is not null && !action.BackendFamily.Equals(candidate.Definition.BackendFamily, StringComparison.OrdinalIgnoreCase)) continue;
                    if (action.RuntimeFamilyId is not null && !action.RuntimeFamilyId.Equals(candidate.Definition.RuntimeFamilyId, StringComparison.Ordinal)) continue;
                    // Without an explicit code, the reason comes from the override id, so id
                    // "gpu-fix" gives "OVERRIDE.GPU-FIX".
                    var reason = action.ReasonCode ?? "OVERRIDE." + ov.Id.ToUpperInvariant();
                    switch (action.Type)
                    {
                        case "denyCandidate":
                            candidates.Remove(candidate); rejected.Add(new RejectedCandidate(candidate.Definition.Id, new[] { reason }, new[] { $"Denied by override '{ov.Id}'." })); break;
                        case "demoteCandidate":
                            // The default delta is 1000, and checked throws OverflowException on
                            // int overflow. The local is reassigned so that later actions in this
                            // override act on the demoted copy; its lists are shared with the
                            // original.
                            candidate.Reasons.Add(reason); candidate.Explanations.Add($"Demoted by override '{ov.Id}'."); var demoted = candidate with { EffectivePriority = checked(candidate.EffectivePriority + (action.PriorityDelta ?? 1000)) }; Replace(candidates, candidate, demoted); candidate = demoted; break;
                        case "requireGate":
                            // The added gate is evaluated later by EvaluateGatesAsync like any
                            // rule-defined gate.
                            if (action.Gate is not null) { candidate.Gates.Add(action.Gate); candidate.Reasons.Add(reason); }
                            break;
                        case "disableFeature":
                            // The candidate is removed only when the workload requires the
                            // disabled feature; otherwise it is only annotated. A null Feature is
                            // compared as an empty string.
                            if (r.Workload?.RequiredFeatures?.Contains(action.Feature ?? "", StringComparer.Ordinal) == true)
                            { candidates.Remove(candidate); rejected.Add(new RejectedCandidate(candidate.Definition.Id, new[] { reason }, new[] { $"Required feature '{action.Feature}' is disabled by override '{ov.Id}'." })); }
                            else { candidate.Reasons.Add(reason); candidate.Explanations.Add($"Restricted by override '{ov.Id}' ({action.Type})."); }
                            break;
                        case "capWorkload":
                            // ExceedsCap decides removal: a workload over the cap rejects the
                            // candidate, and one within the cap only annotates it.
                            if (ExceedsCap(r.Workload, action.Path, action.MaxValue))
                            { candidates.Remove(candidate); rejected.Add(new RejectedCandidate(candidate.Definition.Id, new[] { reason }, new[] { $"Workload exceeds cap '{action.Path}' from override '{ov.Id}'." })); }
                            else { candidate.Reasons.Add(reason); candidate.Explanations.Add($"Restricted by override '{ov.Id}' ({action.Type})."); }
                            break;
                        case "warn": candidate.Reasons.Add(reason); candidate.Explanations.Add($"Restricted by override '{ov.Id}' ({action.Type})."); break;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Rebuilds the candidate list, keeping candidates that no rejecting gate failed. Demotion
    /// replaces the local copy, and that copy is what gets kept.
    /// </summary>
    private async ValueTask<List<Candidate>> EvaluateGatesAsync(RuntimeResolutionRequest r, List<Candidate> candidates, List<RejectedCandidate> rejected, CancellationToken ct)
    {
        var result = new List<Candidate>();
        foreach (var c0 in candidates)
        {
            var c = c0;
            var inventory = await _runtimeInventory.GetStateAsync(c.Definition.RuntimeFamilyId, c.Device?.DeviceId, ct).ConfigureAwait(false);
            var package = await _packageAvailability.GetAvailabilityAsync(c.Definition.RuntimeFamilyId, ct).ConfigureAwait(false);
            var health = await _healthProvider.GetHealthAsync(c.Definition.RuntimeFamilyId, c.Device?.DeviceId, ct).ConfigureAwait(false);
            // Counts as installed only when the inventory says so and the package is also
            // available.
            bool installed = inventory.Installed && package.Available;
            bool denied = false;
            foreach (var gate in c.Gates)
            {
                // Without an install, only the availability, health, smoke-test and benchmark gate
                // types run; other gates are skipped.
                if (!installed && gate.Type is not ("backendAvailability" or "runtimeHealth" or "smokeTest" or "benchmark")) continue;
                var gateResult = await _gateEvaluator.EvaluateAsync(gate, new RuntimeCandidateGateContext(r.Hardware.Host, c.Definition, c.Device, r.Workload, installed, health), ct).ConfigureAwait(false);
                c.Reasons.Add(gateResult.ReasonCode);
                if (gateResult.State == GateEvaluationState.Failed)
                {
                    // A missing disposition means "reject". An unrecognised disposition takes no
                    // action beyond the reason already added.
                    switch (gate.FailureDisposition ?? "reject")
                    {
                        case "reject": rejected.Add(new RejectedCandidate(c.Definition.Id, new[] { gateResult.ReasonCode }, gateResult.Details is null ? null : new[] { gateResult.Details })); denied = true; break;
                        // A gate demotion adds 10000, ten times the default override demotion, and
                        // is checked for overflow.
                        case "demote": c = c with { EffectivePriority = checked(c.EffectivePriority + 10000) }; c.Explanations.Add($"Gate '{gate.Type}' demoted this candidate."); break;
                        case "warn": c.Explanations.Add($"Gate '{gate.Type}' warned: {gateResult.Details}"); break;
                    }
                    // After the first rejection the remaining gates are not evaluated.
                    if (denied) break;
                }
            }
            if (!denied) result.Add(c);
        }
        return result;
    }
    private static ResolutionContext Context(RuntimeResolutionRequest r, ComputeDeviceSnapshot? device, HardwareFacts? facts, RuntimeCandidateDefinition? c)
    {
        // Copies the request's runtime context with ordinal keys, then sets "id" to the resolver's
        // runtime id, replacing any caller value under that key.
        var runtimeValues = new Dictionary<string, object>(r.RuntimeContext ?? new Dictionary<string, object>(), StringComparer.Ordinal) { ["id"] = r.Resolver.RuntimeId };
        // Candidate fields are added only for candidate-level evaluation, overwriting same-named
        // caller keys.
        if (c is not null) { runtimeValues["backendFamily"] = c.BackendFamily; runtimeValues["runtimeFamilyId"] = c.RuntimeFamilyId; runtimeValues["candidateId"] = c.Id; }
        return new ResolutionContext(r.Hardware.Host, device, facts, r.Workload, runtimeValues, r.PackageContext, r.HealthContext, r.PolicyContext);
    }
    private static bool ExceedsCap(WorkloadProfile? w, string? path, System.Text.Json.JsonElement? max)
    {
        // A missing workload, a missing path, or a cap that is not a JSON number never counts as
        // exceeding.
        if (w is null || path is null || max is not { ValueKind: System.Text.Json.JsonValueKind.Number }) return false;
        // Only these six paths are recognised; any other path maps to null and returns false.
        var value = path switch { "workload.contextTokens" => (double?)w.ContextTokens, "workload.batchSize" => w.BatchSize, "workload.imageWidth" => w.ImageWidth, "workload.imageHeight" => w.ImageHeight, "workload.estimatedWeightsBytes" => w.EstimatedWeightsBytes, "workload.estimatedCacheBytes" => w.EstimatedCacheBytes, _ => null };
        // The comparison is strict, so a value equal to the cap passes. With contextTokens 8192
        // and a max of 4096 the result is true.
        return value is double v && v > max.Value.GetDouble();
    }
    /// <summary>
    /// The entry that is this very candidate is replaced, so a duplicate with the same Key keeps
    /// its own entry. Nothing happens if the candidate has already been removed.
    /// </summary>
    private static void Replace(List<Candidate> list, Candidate old, Candidate value) { var i = list.FindIndex(x => ReferenceEquals(x, old)); if (i >= 0) list[i] = value; }
    /// <summary>
    /// Treats two choices as one when the candidate id, device and runtime family match.
    /// </summary>
    private static bool Same(SelectionChoice a, SelectionChoice b) => a.CandidateId == b.CandidateId && a.DeviceId == b.DeviceId && a.RuntimeFamilyRequirement == b.RuntimeFamilyRequirement;
    /// <summary>
    /// Reasons are de-duplicated in first-seen order, and a missing confidence is reported as
    /// "low".
    /// </summary>
    private static SelectionChoice Choice((Candidate Candidate, RuntimeInventoryState Inventory, PackageAvailability Package, RuntimeHealthState Health) x) => new(x.Candidate.Definition.Id, x.Candidate.Definition.BackendFamily, x.Candidate.Definition.RuntimeFamilyId, x.Candidate.Device?.DeviceId, x.Inventory.Installed && x.Package.Available, x.Health.Verified, x.Candidate.Definition.Confidence ?? "low", x.Candidate.Reasons.Distinct().ToArray(), x.Candidate.Explanations);
    /// <summary>
    /// Lower EffectivePriority means better. The Key joins id, backend, runtime family and device
    /// id, or "host", and drives both de-duplication and the final ranking tie-break.
    /// </summary>
    private sealed record Candidate(RuntimeCandidateDefinition Definition, ComputeDeviceSnapshot? Device, HardwareFacts? Capability, int RuleSpecificity, int EffectivePriority, List<string> Reasons, List<string> Explanations, List<RuntimeGate> Gates)
    { public string Key => $"{Definition.Id}|{Definition.BackendFamily}|{Definition.RuntimeFamilyId}|{Device?.DeviceId ?? "host"}"; }
}
