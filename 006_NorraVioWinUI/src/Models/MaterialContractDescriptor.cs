/*
 * Defines six typed identifier wrappers for material catalog entries and a descriptor record that
 * groups the ids and contract settings for one material. Each wrapper's constructor sends its text
 * through MaterialIdNormalizer. As a result, an instance built by new, by TryCreate or by JSON
 * deserialization either holds a trimmed, lowercase, hyphen-separated string or its construction
 * throws. Record-struct equality then compares those normalized strings, so " Matching " and
 * "matching" become equal ids.
 */
using System;
using System.Text.Json.Serialization;

namespace NorraVio.WinUI.Models;

/// <summary>
/// The six wrappers share one shape, but as separate types a route id cannot be passed where a type
/// id is expected, even when both hold the same text such as "multiple-choice".
/// </summary>
public readonly record struct MaterialTypeId : IEquatable<MaterialTypeId>
{
    private readonly string value = string.Empty;

    /// <summary>
    /// System.Text.Json binds the value parameter to the Value property and calls this constructor,
    /// so ids read from JSON get the same normalization and rejection as ids built in code.
    /// </summary>
    [JsonConstructor]
    public MaterialTypeId(string value)
    {
        // Throws ArgumentException, named after this type, for null, empty, whitespace-only or
        // malformed input.
        this.value = MaterialIdNormalizer.NormalizeRequired(value, nameof(MaterialTypeId));
    }

    public string Value => this.value;

    /// <summary>
    /// Replaces the record-generated text, so the id prints as its bare string, e.g. "matching",
    /// rather than a member listing.
    /// </summary>
    public override string ToString() => this.Value;

    /// <summary>
    /// Returns false with a default id for invalid input. On success the factory gets the
    /// already-normalized string, so normalizing it again in the constructor cannot throw.
    /// </summary>
    public static bool TryCreate(string value, out MaterialTypeId id)
        => MaterialIdNormalizer.TryCreate(value, static normalized => new MaterialTypeId(normalized), out id);
}

public readonly record struct MaterialRouteId : IEquatable<MaterialRouteId>
{
    private readonly string value = string.Empty;

    [JsonConstructor]
    public MaterialRouteId(string value)
    {
        this.value = MaterialIdNormalizer.NormalizeRequired(value, nameof(MaterialRouteId));
    }

    public string Value => this.value;

    public override string ToString() => this.Value;

    public static bool TryCreate(string value, out MaterialRouteId id)
        => MaterialIdNormalizer.TryCreate(value, static normalized => new MaterialRouteId(normalized), out id);
}

public readonly record struct MaterialMicroWizardId : IEquatable<MaterialMicroWizardId>
{
    private readonly string value = string.Empty;

    [JsonConstructor]
    public MaterialMicroWizardId(string value)
    {
        this.value = MaterialIdNormalizer.NormalizeRequired(value, nameof(MaterialMicroWizardId));
    }

    public string Value => this.value;

    public override string ToString() => this.Value;

    public static bool TryCreate(string value, out MaterialMicroWizardId id)
        => MaterialIdNormalizer.TryCreate(value, static normalized => new MaterialMicroWizardId(normalized), out id);
}

public readonly record struct MaterialSkeletonId : IEquatable<MaterialSkeletonId>
{
    private readonly string value = string.Empty;

    [JsonConstructor]
    public MaterialSkeletonId(string value)
    {
        this.value = MaterialIdNormalizer.NormalizeRequired(value, nameof(MaterialSkeletonId));
    }

    public string Value => this.value;

    public override string ToString() => this.Value;

    public static bool TryCreate(string value, out MaterialSkeletonId id)
        => MaterialIdNormalizer.TryCreate(value, static normalized => new MaterialSkeletonId(normalized), out id);
}

public readonly record struct MaterialPromptProfileId : IEquatable<MaterialPromptProfileId>
{
    private readonly string value = string.Empty;

    [JsonConstructor]
    public MaterialPromptProfileId(string value)
    {
        this.value = MaterialIdNormalizer.NormalizeRequired(value, nameof(MaterialPromptProfileId));
    }

    public string Value => this.value;

    public override string ToString() => this.Value;

    public static bool TryCreate(string value, out MaterialPromptProfileId id)
        => MaterialIdNormalizer.TryCreate(value, static normalized => new MaterialPromptProfileId(normalized), out id);
}

public readonly record struct MaterialTaskSubtypeId : IEquatable<MaterialTaskSubtypeId>
{
    private readonly string value = string.Empty;

    [JsonConstructor]
    public MaterialTaskSubtypeId(string value)
    {
        this.value = MaterialIdNormalizer.NormalizeRequired(value, nameof(MaterialTaskSubtypeId));
    }

    public string Value => this.value;

    public override string ToString() => this.Value;

    public static bool TryCreate(string value, out MaterialTaskSubtypeId id)
        => MaterialIdNormalizer.TryCreate(value, static normalized => new MaterialTaskSubtypeId(normalized), out id);
}

/// <summary>
/// Groups the identifiers and contract choices for one material. All members are init-only, the
/// nullable ids and strings may be left unset, and record equality compares every member.
/// </summary>
public sealed record MaterialContractDescriptor
{
    public PromptContractKind PromptContract { get; init; }

    public MaterialPromptProfileId? PromptProfileId { get; init; }

    public MaterialSkeletonId? SkeletonId { get; init; }

    public string? OutputContractId { get; init; }

    public ParsingContractKind ParsingContract { get; init; }

    public string? ValidatorId { get; init; }

    public RepairContractKind RepairContract { get; init; }

    public GuardrailFailureBehavior GuardrailFailureBehavior { get; init; }

    public bool HasRoutingTests { get; init; }

    public bool HasPromptTests { get; init; }

    public bool HasValidationTests { get; init; }
}
