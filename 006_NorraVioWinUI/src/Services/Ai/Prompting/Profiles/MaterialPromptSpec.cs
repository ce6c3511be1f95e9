/*
 * Declares the specification a material prompt profile returns, with init-only properties,
 * together with the input, output, parser, validation, repair, renderer and diagnostics contract
 * types it bundles. Each contract type exposes a shared None instance with id "none". Every spec
 * property defaults to the matching None, an empty string or an empty list, so a spec built with
 * an empty initializer has no null members. Profiles set only what they define, in an object
 * initializer.
 */
namespace NorraVio.WinUI.Services.Ai.Prompting.Profiles;

public sealed class MaterialPromptSpec
{
    public MaterialInputContract InputContract { get; init; } = MaterialInputContract.None;

    public string SystemPrompt { get; init; } = string.Empty;

    public string DeveloperPrompt { get; init; } = string.Empty;

    public IReadOnlyList<PromptSection> Sections { get; init; } = [];

    public MaterialOutputContract OutputContract { get; init; } = MaterialOutputContract.None;

    public MaterialParserContract ParserContract { get; init; } = MaterialParserContract.None;

    public MaterialValidationPolicy ValidationPolicy { get; init; } = MaterialValidationPolicy.None;

    public MaterialRepairPolicy RepairPolicy { get; init; } = MaterialRepairPolicy.None;

    public MaterialRendererContract RendererContract { get; init; } = MaterialRendererContract.None;

    public MaterialProfileDiagnosticsContract DiagnosticsContract
    {
        get;
        init;
    } = MaterialProfileDiagnosticsContract.None;

    /// <summary>
    /// This defaults to true, so a profile must set it to false explicitly to turn it off.
    /// </summary>
    public bool IncludeDiagnosticLanguageContract { get; init; } = true;
}

public sealed class MaterialInputContract
{
    /// <summary>
    /// A single shared instance created once; unlike a default-constructed contract, it carries a
    /// description.
    /// </summary>
    public static MaterialInputContract None { get; } = new()
    {
        Id = "none",
        Description = "No profile-specific input contract."
    };

    /// <summary>
    /// A default-constructed contract also reports "none", so the Id alone does not tell it apart
    /// from None.
    /// </summary>
    public string Id { get; init; } = "none";

    public string Description { get; init; } = string.Empty;

    public IReadOnlyList<string> RequiredInputs { get; init; } = [];

    public IReadOnlyList<string> OptionalInputs { get; init; } = [];

    public bool AcceptsSourceContext { get; init; }

    /// <summary>
    /// Both flags default to false; the matching profile sets source context on and student data
    /// off.
    /// </summary>
    public bool AcceptsStudentData { get; init; }
}

public sealed class MaterialOutputContract
{
    public static MaterialOutputContract None { get; } = new()
    {
        Id = "none",
        Description = "No profile-specific output contract."
    };

    public string Id { get; init; } = "none";

    public string Description { get; init; } = string.Empty;

    public IReadOnlyList<string> RequiredParts { get; init; } = [];

    public IReadOnlyList<string> OptionalParts { get; init; } = [];

    /// <summary>
    /// This is false by default; the matching profile leaves it false and declares sectioned text.
    /// </summary>
    public bool RequiresStructuredJson { get; init; }
}

public sealed class MaterialParserContract
{
    public static MaterialParserContract None { get; } = new()
    {
        Id = "none",
        Description = "No profile-specific parser contract."
    };

    public string Id { get; init; } = "none";

    public string Description { get; init; } = string.Empty;

    public string IngestionBoundary { get; init; } = string.Empty;

    /// <summary>
    /// Unlike the other flags, this one defaults to true, including in None.
    /// </summary>
    public bool NoThrowRequired { get; init; } = true;
}

public sealed class MaterialValidationPolicy
{
    public static MaterialValidationPolicy None { get; } = new()
    {
        Id = "none",
        Description = "No profile-specific validation policy."
    };

    public string Id { get; init; } = "none";

    public string Description { get; init; } = string.Empty;

    /// <summary>
    /// These are free-text reason labels; nothing in these types links them to any check.
    /// </summary>
    public IReadOnlyList<string> HardFailureReasons { get; init; } = [];

    public IReadOnlyList<string> WarningOnlyReasons { get; init; } = [];
}

public sealed class MaterialRepairPolicy
{
    public static MaterialRepairPolicy None { get; } = new()
    {
        Id = "none",
        Description = "No profile-specific repair policy."
    };

    public string Id { get; init; } = "none";

    public string Description { get; init; } = string.Empty;

    public IReadOnlyList<string> RepairPriorities { get; init; } = [];

    /// <summary>
    /// Both repair switches default to false, so the None policy has neither of them set.
    /// </summary>
    public bool AllowFullOutputRepair { get; init; }

    public bool AllowLocalizedPatchRepair { get; init; }
}

public sealed class MaterialRendererContract
{
    public static MaterialRendererContract None { get; } = new()
    {
        Id = "none",
        Description = "No profile-specific renderer contract."
    };

    public string Id { get; init; } = "none";

    public string Description { get; init; } = string.Empty;

    public IReadOnlyList<string> ProducedMaterialParts { get; init; } = [];
}

public sealed class MaterialProfileDiagnosticsContract
{
    public static MaterialProfileDiagnosticsContract None { get; } = new()
    {
        Id = "none",
        Description = "No profile-specific diagnostics contract."
    };

    public string Id { get; init; } = "none";

    public string Description { get; init; } = string.Empty;

    /// <summary>
    /// These are field names, not values; RawPromptOrOutputAllowed below defaults to false.
    /// </summary>
    public IReadOnlyList<string> MetadataSafeFields { get; init; } = [];

    public bool RawPromptOrOutputAllowed { get; init; }
}
