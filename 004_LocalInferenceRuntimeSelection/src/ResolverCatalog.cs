/*
 * Declares immutable record types for a runtime-selection catalog: a rule holds a condition and a
 * list of runtime candidates, a candidate carries a priority, optional gates and an optional
 * condition, and a contract record holds string settings for scope, evaluation, deduplication and
 * ordering directions.
 */
using System.Collections.Generic;

namespace LocalInference.RuntimeSelection;

public sealed record RuntimeCandidateDefinition(
    string Id,
    string TargetType,
    string BackendFamily,
    string RuntimeFamilyId,
    int Priority,
    string UpstreamSupport,
    string ProductPolicy,
    ResolverConditionExpression? When = null,
    IReadOnlyList<RuntimeGate>? Gates = null,
    string? MissingPackageDisposition = null,
    IReadOnlyList<string>? ReasonCodes = null,
    string? Confidence = null,
    IReadOnlyList<string>? Notes = null);

/// <summary>
/// Unlike a candidate's optional When, a rule's When is required.
/// </summary>
public sealed record RuntimeResolverRule(
    string Id,
    string Scope,
    int Specificity,
    ResolverConditionExpression When,
    IReadOnlyList<RuntimeCandidateDefinition> Candidates,
    IReadOnlyList<string>? SourceRefs = null,
    IReadOnlyList<string>? Notes = null);

public sealed record ResolutionContract(
    string CandidateScope,
    string RuleEvaluation,
    string CandidateDeduplication,
    string RuleSpecificityDirection,
    string CandidatePriorityDirection,
    string? UnknownHardwarePolicy = null);

/// <summary>
/// Both ranges default to null and are plain strings.
/// </summary>
public sealed record RuntimeApplicability(
    string? VersionRange = null,
    string? BuildRange = null);
