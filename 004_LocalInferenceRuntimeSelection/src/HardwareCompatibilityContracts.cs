/*
 * Immutable records describe one device's hardware facts: a required device type, optional
 * descriptive strings and tags, and optional vendor-specific capability blocks that hold either
 * lists of names or numeric ranges.
 */
using System.Collections.Generic;

namespace LocalInference.RuntimeSelection;

/// <summary>
/// Each bound defaults to null, so a range states only the sides and inclusivity it is given.
/// </summary>
public sealed record NumericRange(
    double? MinInclusive = null,
    double? MinExclusive = null,
    double? MaxInclusive = null,
    double? MaxExclusive = null);

public sealed record IntegerRange(
    int? MinInclusive = null,
    int? MinExclusive = null,
    int? MaxInclusive = null,
    int? MaxExclusive = null);

public sealed record NvidiaCapabilityFacts(
    NumericRange ComputeCapability);

public sealed record AmdCapabilityFacts(
    IReadOnlyList<string> GfxTargets);

public sealed record IntelCapabilityFacts(
    IntegerRange ExecutionUnits);

public sealed record QualcommCapabilityFacts(
    IReadOnlyList<string> AdrenoFamilies);

/// <summary>
/// Only DeviceType must be supplied, and every vendor block stays null unless set.
/// </summary>
public sealed record HardwareFacts(
    string DeviceType,
    string? Architecture = null,
    string? Generation = null,
    string? MemoryModel = null,
    IReadOnlyList<string>? CapabilityTags = null,
    NvidiaCapabilityFacts? Nvidia = null,
    AmdCapabilityFacts? Amd = null,
    IntelCapabilityFacts? Intel = null,
    QualcommCapabilityFacts? Qualcomm = null);
