/*
 * Checks already-parsed policy documents for rules that go beyond their shape: one validator
 * covers runtime override documents and the other covers bundle manifests. Each validator collects
 * every problem into one list instead of stopping at the first. The list goes through the shared
 * Semantic helpers and is then wrapped with the document kind by Semantic.Result. Each error's
 * location embeds the item Id, such as $.overrides[id].priority.
 */
namespace LocalInference.RuntimeSelection;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Validates runtime override semantics.
/// </summary>
public sealed class RuntimeOverridesSemanticValidator : IPolicySemanticValidator<RuntimeOverridesDocument>
{
    /// <summary>
    /// Permitted override action types. The comparison is ordinal, so case must match exactly:
    /// "Warn" is reported as ForbiddenOverrideAction.
    /// </summary>
    private static readonly HashSet<string> Actions = new(["denyCandidate","demoteCandidate","disableFeature","capWorkload","requireGate","warn"], StringComparer.Ordinal);
    /// <summary>
    /// Returns a complete validation result.
    /// </summary>
    public PolicyValidationResult Validate(RuntimeOverridesDocument document)
    {
        var errors=new List<PolicyValidationError>();
        Semantic.Version(document.SchemaVersion,errors);
        Semantic.Unique(document.Overrides.Select(x=>x.Id),"$.overrides","DuplicateOverrideId",errors);
        // Built once before the loop so that each override's sourceRefs can be checked against the
        // catalog.
        var sources=Semantic.Sources(document.SourceCatalog,errors);
        foreach(var item in document.Overrides)
        {
            // Both bounds are inclusive: 0 and 100000 pass, while -1 and 100001 fail.
            if(item.Priority is < 0 or > 100000)errors.Add(new($"$.overrides[{item.Id}].priority","InvalidPriority","Priority must be between 0 and 100000."));
            // Checked only when both dates are present. The expiry's time of day is dropped and
            // compared with midnight of the review date, so an expiry at any time on the review
            // day passes, and only an earlier day fails.
            if(item.ExpiresAt is {} expiry&&item.ReviewAfter is {} review&&expiry.Date<review.ToDateTime(TimeOnly.MinValue))errors.Add(new($"$.overrides[{item.Id}]","InvalidDates","Expiration must not precede review date."));
            // A missing sourceRefs list is checked as an empty one.
            Semantic.SourceRefs(item.SourceRefs??Array.Empty<string>(),sources,$"$.overrides[{item.Id}].sourceRefs",errors);
            foreach(var action in item.Actions)
            {
                // An unknown type gets this error only, because each check below applies to one
                // known type.
                if(!Actions.Contains(action.Type))errors.Add(new($"$.overrides[{item.Id}].actions","ForbiddenOverrideAction",$"Action '{action.Type}' is not restrictive V1 behavior."));
                // A priorityDelta of zero or below is rejected along with a missing one.
                if(action.Type=="demoteCandidate"&&(action.PriorityDelta is null||action.PriorityDelta<=0))errors.Add(new($"$.overrides[{item.Id}].actions","InvalidAction","demoteCandidate requires a positive priorityDelta."));
                if(action.Type=="disableFeature"&&string.IsNullOrWhiteSpace(action.Feature))errors.Add(new($"$.overrides[{item.Id}].actions","InvalidAction","disableFeature requires feature."));
                // Both path and maxValue are required, and either missing gives the same single
                // error.
                if(action.Type=="capWorkload"&&(string.IsNullOrWhiteSpace(action.Path)||action.MaxValue is null))errors.Add(new($"$.overrides[{item.Id}].actions","InvalidAction","capWorkload requires path and maxValue."));
                if(action.Type=="requireGate"&&action.Gate is null)errors.Add(new($"$.overrides[{item.Id}].actions","InvalidAction","requireGate requires gate."));
                if(action.Type=="warn"&&string.IsNullOrWhiteSpace(action.WarningCode))errors.Add(new($"$.overrides[{item.Id}].actions","InvalidAction","warn requires warningCode."));
            }
        }
        // This kind string equals PolicyDocumentKinds.RuntimeOverrides.
        return Semantic.Result("runtime-overrides",errors);
    }
}

/// <summary>
/// Validates a policy bundle manifest.
/// </summary>
public sealed class PolicyBundleSemanticValidator : IPolicySemanticValidator<PolicyBundleManifest>
{
    /// <summary>
    /// Returns a complete validation result.
    /// </summary>
    public PolicyValidationResult Validate(PolicyBundleManifest document)
    {
        var errors=new List<PolicyValidationError>();
        Semantic.Version(document.SchemaVersion,errors);
        Semantic.Unique(document.Components.Select(x=>x.Id),"$.components","DuplicateComponentId",errors);
        Semantic.Unique(document.Components.Select(x=>x.Path),"$.components","DuplicateComponentPath",errors);
        // Duplicate ids collapse in this set; they are already reported above, and the set only
        // serves dependency lookups.
        var ids=document.Components.Select(x=>x.Id).ToHashSet(StringComparer.Ordinal);
        foreach(var component in document.Components)
        {
            if(component.SchemaVersion<1)errors.Add(new($"$.components[{component.Id}].schemaVersion","InvalidSchemaVersion","Component schema version must be positive."));
            if(string.IsNullOrWhiteSpace(component.DataVersion))errors.Add(new($"$.components[{component.Id}].dataVersion","MissingDataVersion","Data version is required."));
            // Uri.IsHexDigit accepts both cases, so lowercase is enforced by comparing with
            // ToLowerInvariant: 64 uppercase hex characters fail.
            if(component.Sha256.Length!=64||component.Sha256.Any(ch=>!Uri.IsHexDigit(ch))||component.Sha256!=component.Sha256.ToLowerInvariant())errors.Add(new($"$.components[{component.Id}].sha256","InvalidSha256","SHA-256 must be 64 lowercase hexadecimal characters."));
            // These kinds equal PolicyDocumentKinds.RuntimeResolver and
            // PolicyDocumentKinds.RuntimeOverrides.
            if(component.Kind is "runtime-resolver" or "runtime-overrides"&&string.IsNullOrWhiteSpace(component.RuntimeId))errors.Add(new($"$.components[{component.Id}].runtimeId","MissingRuntimeId","Runtime components require runtimeId."));
            foreach(var dependency in component.Requires??Array.Empty<PolicyBundleDependency>())
            {
                // The else-if gives each dependency at most one error, and a self-reference is
                // never reported as missing.
                if(dependency.ComponentId==component.Id)errors.Add(new($"$.components[{component.Id}].requires","SelfDependency","A component cannot depend on itself."));
                else if(!ids.Contains(dependency.ComponentId))errors.Add(new($"$.components[{component.Id}].requires","MissingDependency",$"Dependency '{dependency.ComponentId}' does not exist."));
            }
        }
        // Both values must match exactly, and any mismatch yields one combined error.
        if(document.Activation.Mode!="atomic"||document.Activation.RollbackPolicy!="last-known-good")errors.Add(new("$.activation","UnsupportedActivationContract","V1 recognizes atomic activation with last-known-good rollback."));
        // This kind string equals PolicyDocumentKinds.PolicyBundle.
        return Semantic.Result("runtime-selection-policy-bundle",errors);
    }
}
