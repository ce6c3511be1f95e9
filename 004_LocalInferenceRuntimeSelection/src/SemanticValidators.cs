/*
 * Checks rules that the JSON Schema cannot express: unique IDs, references into the source
 * catalog, value ranges, lowercase identifiers, vendor-specific facts and well-formed condition
 * trees. Each validator builds one error list, passes it to the shared Semantic helpers and its
 * own checks, which only append, and keeps going after a failure so one call reports every
 * problem. Semantic.Result then derives validity from whether the list stayed empty. Error paths
 * name entries, rules and candidates by ID instead of by array index.
 */
using System.Text.Json;

namespace LocalInference.RuntimeSelection;

/// <summary>
/// None of these helpers throws or clears the list. They only add errors to the caller's list.
/// </summary>
internal static class Semantic
{
    public static void Version(int value, List<PolicyValidationError> errors)
    {
        // This repeats the schema-level version rule for documents that were deserialized without
        // going through PolicySchemaValidator.
        if (value != 1) errors.Add(new("$.schemaVersion", "UnsupportedSchemaVersion", $"Schema version {value} is unsupported."));
    }

    public static void Unique(IEnumerable<string> ids, string path, string code, List<PolicyValidationError> errors)
    {
        // One error is added per repeated value, not per occurrence, so IDs a, a, a, b give a
        // single error for 'a', and all of them share one path.
        foreach (string id in ids.GroupBy(x => x, StringComparer.Ordinal).Where(g => g.Count() > 1).Select(g => g.Key))
            errors.Add(new(path, code, $"Duplicate ID '{id}'."));
    }

    public static HashSet<string> Sources(IReadOnlyList<SourceReference> sources, List<PolicyValidationError> errors)
    {
        // A null catalog counts as empty, so every reference checked against it is then reported
        // missing.
        string[] ids = sources?.Select(s => s.SourceId).ToArray() ?? Array.Empty<string>();
        Unique(ids, "$.sourceCatalog", "DuplicateSourceId", errors);
        // The returned set is what SourceRefs checks against, and duplicates collapse in it after
        // being reported.
        return ids.ToHashSet(StringComparer.Ordinal);
    }

    public static void SourceRefs(IEnumerable<string> refs, HashSet<string> sources, string path, List<PolicyValidationError> errors)
    {
        // Every unknown reference is reported, including one that repeats.
        foreach (string sourceRef in refs.Where(x => !sources.Contains(x)))
            errors.Add(new(path, "MissingSourceReference", $"Source '{sourceRef}' is not in sourceCatalog."));
    }

    /// <summary>
    /// The result always records version 1, whatever the document declared. Validity means only
    /// that no error was appended.
    /// </summary>
    public static PolicyValidationResult Result(string kind, List<PolicyValidationError> errors) =>
        new(errors.Count == 0, kind, 1, errors);
}

/// <summary>Semantic validation for hardware capability registries.</summary>
public sealed class HardwareCapabilitySemanticValidator : IPolicySemanticValidator<HardwareCapabilityRegistryDocument>
{
    /// <inheritdoc />
    public PolicyValidationResult Validate(HardwareCapabilityRegistryDocument document)
    {
        List<PolicyValidationError> errors = new();
        Semantic.Version(document.SchemaVersion, errors);
        Semantic.Unique(document.Entries.Select(x => x.Id), "$.entries", "DuplicateCapabilityId", errors);
        HashSet<string> sources = Semantic.Sources(document.SourceCatalog, errors);
        foreach (HardwareCapabilityEntry entry in document.Entries)
        {
            Semantic.SourceRefs(entry.SourceRefs, sources, $"$.entries[{entry.Id}].sourceRefs", errors);
            if (entry.Match.Count == 0) errors.Add(new($"$.entries[{entry.Id}].match", "MissingMatchClause", "At least one match clause is required."));
            foreach (HardwareMatchClause clause in entry.Match)
            {
                // The range is inclusive: 0 and 10000 pass and 10001 fails. Each bad clause adds
                // its own error at the same match path.
                if (clause.Specificity is < 0 or > 10000) errors.Add(new($"$.entries[{entry.Id}].match", "InvalidSpecificity", "Specificity must be between 0 and 10000."));
                if (clause.All.Count == 0) errors.Add(new($"$.entries[{entry.Id}].match", "EmptyMatchClause", "A match clause must contain a predicate."));
            }
            // The key joins field:op:raw-JSON for each predicate, sorted so that predicate order
            // does not matter: [vendor equals "x", arch gte 8] and the same pair reversed collide.
            // Raw text makes 8 and 8.0 differ. Specificity is not in the key, so clauses that
            // differ only in specificity still count as duplicates.
            foreach (var duplicate in entry.Match.GroupBy(x => string.Join("|", x.All.Select(p => $"{p.Field}:{p.Op}:{p.Value.GetRawText()}").Order()), StringComparer.Ordinal).Where(g => g.Count() > 1))
                errors.Add(new($"$.entries[{entry.Id}].match", "DuplicateMatchClause", "An equivalent match clause occurs more than once."));
            // Lowercasing lets "NVIDIA" or "Nvidia" satisfy the nvidia check. An entry with vendor
            // "Nvidia" and an Amd facts block fails at facts.amd.
            string vendor = entry.Vendor.ToLowerInvariant();
            if (entry.Facts.Nvidia is not null && vendor != "nvidia") errors.Add(new($"$.entries[{entry.Id}].facts.nvidia", "InvalidVendorFacts", "NVIDIA facts require an NVIDIA entry."));
            if (entry.Facts.Amd is not null && vendor != "amd") errors.Add(new($"$.entries[{entry.Id}].facts.amd", "InvalidVendorFacts", "AMD facts require an AMD entry."));
            if (entry.Facts.Intel is not null && vendor != "intel") errors.Add(new($"$.entries[{entry.Id}].facts.intel", "InvalidVendorFacts", "Intel facts require an Intel entry."));
            if (entry.Facts.Qualcomm is not null && vendor != "qualcomm") errors.Add(new($"$.entries[{entry.Id}].facts.qualcomm", "InvalidVendorFacts", "Qualcomm facts require a Qualcomm entry."));
        }
        return Semantic.Result("hardware-capabilities", errors);
    }
}

/// <summary>Semantic validation for generic runtime resolvers.</summary>
public sealed class RuntimeResolverSemanticValidator : IPolicySemanticValidator<RuntimeResolverDocument>
{
    /// <summary>
    /// Operator names are compared ordinally, so "Equals" is rejected.
    /// </summary>
    private static readonly HashSet<string> Operators = new(StringComparer.Ordinal)
        { "equals","notEquals","in","notIn","gt","gte","lt","lte","contains","startsWith",
          "matchesRegex","exists","notExists","semverSatisfies","versionAtLeast","versionBelow" };

    /// <inheritdoc />
    public PolicyValidationResult Validate(RuntimeResolverDocument document)
    {
        List<PolicyValidationError> errors = new();
        Semantic.Version(document.SchemaVersion, errors);
        // The ID must already be lowercase: "llama" passes and "Llama" fails, since the check
        // compares it with its own invariant lowercasing.
        if (string.IsNullOrWhiteSpace(document.RuntimeId) || document.RuntimeId != document.RuntimeId.ToLowerInvariant())
            errors.Add(new("$.runtimeId", "InvalidRuntimeId", "Runtime ID must be non-empty and normalized lowercase."));
        Semantic.Unique(document.Rules.Select(x => x.Id), "$.rules", "DuplicateRuleId", errors);
        HashSet<string> sources = Semantic.Sources(document.SourceCatalog, errors);
        foreach (RuntimeResolverRule rule in document.Rules)
        {
            if (rule.Specificity is < 0 or > 10000) errors.Add(new($"$.rules[{rule.Id}].specificity", "InvalidSpecificity", "Specificity must be between 0 and 10000."));
            Semantic.Unique(rule.Candidates.Select(x => x.Id), $"$.rules[{rule.Id}].candidates", "DuplicateCandidateId", errors);
            // A null sourceRefs list counts as empty, so a rule may omit it.
            Semantic.SourceRefs(rule.SourceRefs ?? Array.Empty<string>(), sources, $"$.rules[{rule.Id}].sourceRefs", errors);
            CheckCondition(rule.When, $"$.rules[{rule.Id}].when", errors);
            foreach (RuntimeCandidateDefinition candidate in rule.Candidates)
            {
                // Both bounds are inclusive.
                if (candidate.Priority is < 0 or > 100000) errors.Add(new($"$.rules[{rule.Id}].candidates[{candidate.Id}].priority", "InvalidPriority", "Priority must be between 0 and 100000."));
                // Only these two exact, case-sensitive strings are accepted.
                if (candidate.TargetType is not ("host" or "currentDevice")) errors.Add(new($"$.rules[{rule.Id}].candidates[{candidate.Id}].targetType", "InvalidTargetType", "Target must be host or currentDevice."));
                if (string.IsNullOrWhiteSpace(candidate.RuntimeFamilyId) || candidate.RuntimeFamilyId != candidate.RuntimeFamilyId.ToLowerInvariant()) errors.Add(new($"$.rules[{rule.Id}].candidates[{candidate.Id}].runtimeFamilyId", "InvalidRuntimeFamilyId", "Runtime family ID must be normalized lowercase."));
                // Only host-scoped rules restrict targets, and rules with any other scope may
                // create either target type.
                if (rule.Scope == "host" && candidate.TargetType != "host") errors.Add(new($"$.rules[{rule.Id}].candidates[{candidate.Id}]", "InvalidScopeTarget", "Host rules may only create host candidates."));
                // A candidate condition is optional, while the rule's condition is always checked.
                if (candidate.When is not null) CheckCondition(candidate.When, $"$.rules[{rule.Id}].candidates[{candidate.Id}].when", errors);
            }
        }
        return Semantic.Result("runtime-resolver", errors);
    }

    private static void CheckCondition(ResolverConditionExpression x, string path, List<PolicyValidationError> e)
    {
        // Counts which forms are present. Path plus All gives 2 and neither form gives 0, and both
        // fail without their children being examined. An empty All array still counts as one form,
        // has no children and passes.
        int forms = (x.Path is null ? 0 : 1) + (x.All is null ? 0 : 1) + (x.Any is null ? 0 : 1) + (x.Not is null ? 0 : 1);
        if (forms != 1) { e.Add(new(path, "InvalidCondition", "A condition must contain exactly one predicate/logical form.")); return; }
        if (x.Path is not null)
        {
            // Namespace membership is decided by ResolutionPathAccessor.IsAllowedNamespace, and a
            // null Op prints as an empty name.
            if (!ResolutionPathAccessor.IsAllowedNamespace(x.Path)) e.Add(new(path, "UnknownConditionPath", $"Path '{x.Path}' is outside the allowed namespaces."));
            if (x.Op is null || !Operators.Contains(x.Op)) e.Add(new(path, "UnknownOperator", $"Operator '{x.Op}' is unsupported."));
        }
        // Child paths append .all, .any or .not with no index, so errors from sibling children
        // share the same path.
        foreach (var child in x.All ?? Array.Empty<ResolverConditionExpression>()) CheckCondition(child, $"{path}.all", e);
        foreach (var child in x.Any ?? Array.Empty<ResolverConditionExpression>()) CheckCondition(child, $"{path}.any", e);
        if (x.Not is not null) CheckCondition(x.Not, $"{path}.not", e);
    }
}
