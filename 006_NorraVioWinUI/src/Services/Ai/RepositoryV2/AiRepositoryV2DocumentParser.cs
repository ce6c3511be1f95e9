/*
 * Turns raw repository bytes into typed V2 models for three document kinds: the catalog, a channel
 * snapshot and a package manifest. Each public method first calls ParseAndValidate, which parses
 * the bytes into both a JsonDocument and a JsonNode, runs the matching check from the injected
 * schema validator on the node, and returns the document only when that check passes. The public
 * method then maps the document root through private helpers into model constructors. It turns a
 * fixed set of exceptions into a failed result carrying that document kind's error code, and it
 * disposes the document in a finally block. Small switch helpers turn lowercase string tokens into
 * enums, with a fallback member for any unrecognized token.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using NorraVio.WinUI.Models.Ai.RepositoryV2;

namespace NorraVio.WinUI.Services.Ai.RepositoryV2;

/// <summary>
/// The only state is the readonly validator reference, and each call creates, owns and disposes its
/// own JsonDocument, so nothing carries over between parses.
/// </summary>
public sealed class AiRepositoryV2DocumentParser : IAiRepositoryV2DocumentParser
{
    /// <summary>
    /// Supplies one validation function per document kind. A non-null failure from it stops the
    /// document before any mapping runs.
    /// </summary>
    private readonly IAiRepositorySchemaValidator schemas;

    public AiRepositoryV2DocumentParser(IAiRepositorySchemaValidator schemas)
    {
        this.schemas = schemas;
    }

    public AiRepositoryV2Result<AiRepositoryCatalogV2> ParseCatalog(ReadOnlyMemory<byte> bytes)
    {
        // Schema problems come back with CatalogSchemaInvalid as their code. Unparseable bytes and
        // a root that is the JSON literal null come back as InvalidJson instead.
        AiRepositoryV2Result<JsonDocument> document = ParseAndValidate(bytes, schemas.ValidateCatalog, AiRepositoryV2Error.CatalogSchemaInvalid);
        if (!document.Success)
        {
            // The failure is rewrapped only because the result type differs; its code and message
            // pass through unchanged.
            return AiRepositoryV2Result<AiRepositoryCatalogV2>.Fail(document.Failure!.Code, document.Failure.SafeMessage);
        }

        try
        {
            JsonElement root = document.Value!.RootElement;
            // Both the stable and the beta entry are read. Each reference is tagged with its
            // channel by the enum value passed to ParseChannelReference, not by anything in the
            // JSON.
            JsonElement channels = root.GetProperty("channels");
            return AiRepositoryV2Result<AiRepositoryCatalogV2>.Ok(new AiRepositoryCatalogV2(
                root.GetProperty("repositoryId").GetString()!,
                root.GetProperty("displayName").GetString()!,
                root.GetProperty("catalogRevision").GetInt64(),
                root.GetProperty("generatedAt").GetDateTimeOffset(),
                ParseChannelReference(AiRepositoryChannel.Stable, channels.GetProperty("stable")),
                ParseChannelReference(AiRepositoryChannel.Beta, channels.GetProperty("beta")),
                ParseSignature(root.GetProperty("signature"))));
        }
        catch (Exception exception) when (exception is JsonException or InvalidOperationException or FormatException)
        {
            // Reached when a value has the wrong JSON kind (InvalidOperationException from
            // GetString, GetInt64 and similar) or when a number does not fit Int64. It is also
            // reached when generatedAt is not a date GetDateTimeOffset accepts (FormatException).
            // The message is fixed text and carries none of the document's content.
            return AiRepositoryV2Result<AiRepositoryCatalogV2>.Fail(AiRepositoryV2Error.CatalogSchemaInvalid, "The V2 catalog could not be mapped after schema validation.");
        }
        finally
        {
            // Runs after both the Ok return and the failure return. The mapped model holds only
            // strings, numbers and new objects, so it no longer needs the document.
            document.Value?.Dispose();
        }
    }

    public AiRepositoryV2Result<AiChannelSnapshotV2> ParseSnapshot(ReadOnlyMemory<byte> bytes)
    {
        AiRepositoryV2Result<JsonDocument> document = ParseAndValidate(bytes, schemas.ValidateSnapshot, AiRepositoryV2Error.SnapshotSchemaInvalid);
        if (!document.Success)
        {
            return AiRepositoryV2Result<AiChannelSnapshotV2>.Fail(document.Failure!.Code, document.Failure.SafeMessage);
        }

        try
        {
            JsonElement root = document.Value!.RootElement;
            // Every array is materialized with ToArray inside the try, so a bad element fails here
            // while the document is still alive, rather than when the lazy sequence is enumerated
            // later. The channel string goes through ParseChannel, so any value other than exactly
            // "stable" becomes Beta.
            return AiRepositoryV2Result<AiChannelSnapshotV2>.Ok(new AiChannelSnapshotV2(
                root.GetProperty("repositoryId").GetString()!,
                ParseChannel(root.GetProperty("channel").GetString()!),
                root.GetProperty("snapshotRevision").GetInt64(),
                root.GetProperty("generatedAt").GetDateTimeOffset(),
                root.GetProperty("artifactReleases").EnumerateArray().Select(ParseArtifactRelease).ToArray(),
                root.GetProperty("executionProfiles").EnumerateArray().Select(ParseProfile).ToArray(),
                ParsePolicy(root.GetProperty("installRecommendationPolicy")),
                ParseLifecycle(root.GetProperty("lifecycle"))));
        }
        catch (Exception exception) when (exception is JsonException or InvalidOperationException or FormatException or ArgumentException)
        {
            // Unlike the catalog and package paths, this catch also takes ArgumentException.
            // Besides duplicate lifecycle identities, ParseRecommendationGroup's ToDictionary
            // throws it when a preferences object repeats a property name.
            return AiRepositoryV2Result<AiChannelSnapshotV2>.Fail(AiRepositoryV2Error.SnapshotSchemaInvalid, "The V2 snapshot could not be mapped after schema validation.");
        }
        finally
        {
            document.Value?.Dispose();
        }
    }

    public AiRepositoryV2Result<AiArtifactPackageManifestV2> ParsePackageManifest(ReadOnlyMemory<byte> bytes)
    {
        AiRepositoryV2Result<JsonDocument> document = ParseAndValidate(bytes, schemas.ValidatePackage, AiRepositoryV2Error.PackageManifestInvalid);
        if (!document.Success)
        {
            return AiRepositoryV2Result<AiArtifactPackageManifestV2>.Fail(document.Failure!.Code, document.Failure.SafeMessage);
        }

        try
        {
            JsonElement root = document.Value!.RootElement;
            // Optional sections fall back to AiArtifactCompatibility.Empty or an empty array, so
            // the model never holds null for them. A section that is present must still be
            // well-formed.
            AiArtifactCompatibility compatibility = root.TryGetProperty("compatibility", out JsonElement compatibilityElement)
                ? ParseCompatibility(compatibilityElement)
                : AiArtifactCompatibility.Empty;
            // Each export needs exportId, path and type, and an unknown type string becomes
            // AiPackageExportType.Other through ParseExportType.
            AiPackageExport[] exports = root.TryGetProperty("exports", out JsonElement exportsElement)
                ? exportsElement.EnumerateArray().Select(item => new AiPackageExport(
                    item.GetProperty("exportId").GetString()!,
                    item.GetProperty("path").GetString()!,
                    ParseExportType(item.GetProperty("type").GetString()!))).ToArray()
                : Array.Empty<AiPackageExport>();
            AiPackageDependency[] dependencies = root.TryGetProperty("dependencies", out JsonElement dependenciesElement)
                ? dependenciesElement.EnumerateArray().Select(item => new AiPackageDependency(
                    item.GetProperty("packageId").GetString()!,
                    item.GetProperty("packageVersion").GetString()!)).ToArray()
                : Array.Empty<AiPackageDependency>();
            // The license object is required here, unlike compatibility, and all four of its
            // fields are read, with redistributionConfirmed as a JSON boolean.
            JsonElement licenseElement = root.GetProperty("license");
            // The identity comes from the root's packageId, packageVersion, platform and
            // architecture, the same four fields ParseArtifactIdentity reads from snapshot
            // entries. A missing or null description becomes "", a missing installedSizeBytes
            // becomes null, and promptInstructor is parsed only when present.
            return AiRepositoryV2Result<AiArtifactPackageManifestV2>.Ok(new AiArtifactPackageManifestV2(
                new AiArtifactReleaseIdentity(
                    root.GetProperty("packageId").GetString()!,
                    root.GetProperty("packageVersion").GetString()!,
                    ParsePlatform(root.GetProperty("platform").GetString()!),
                    ParseArchitecture(root.GetProperty("architecture").GetString()!)),
                root.GetProperty("displayName").GetString()!,
                OptionalString(root, "description"),
                ParsePackageRole(root.GetProperty("packageRole").GetString()!),
                root.GetProperty("componentRole").GetString()!,
                ParseInstallCategory(root.GetProperty("installCategory").GetString()!),
                compatibility,
                root.TryGetProperty("installedSizeBytes", out JsonElement installedSize) ? installedSize.GetInt64() : null,
                new AiPackageLicense(licenseElement.GetProperty("licenseId").GetString()!, licenseElement.GetProperty("displayName").GetString()!, licenseElement.GetProperty("licenseFile").GetString()!, licenseElement.GetProperty("redistributionConfirmed").GetBoolean()),
                root.GetProperty("files").EnumerateArray().Select(item => new AiPackageFile(item.GetProperty("path").GetString()!, item.GetProperty("sizeBytes").GetInt64(), item.GetProperty("sha256").GetString()!, item.GetProperty("executable").GetBoolean())).ToArray(),
                exports,
                dependencies,
                root.TryGetProperty("promptInstructor", out JsonElement promptInstructor) ? ParsePromptInstructor(promptInstructor) : null));
        }
        catch (Exception exception) when (exception is JsonException or InvalidOperationException or FormatException)
        {
            // Uses the same exception set as ParseCatalog. For example, a file's sizeBytes larger
            // than Int64.MaxValue throws FormatException and ends up here.
            return AiRepositoryV2Result<AiArtifactPackageManifestV2>.Fail(AiRepositoryV2Error.PackageManifestInvalid, "The V2 package manifest could not be mapped after schema validation.");
        }
        finally
        {
            document.Value?.Dispose();
        }
    }

    /// <summary>
    /// Parses the same bytes twice: once into the JsonNode tree the validator takes, and once into
    /// the read-only JsonDocument the mappers walk. On success the caller takes ownership of the
    /// returned document and must dispose it.
    /// </summary>
    private static AiRepositoryV2Result<JsonDocument> ParseAndValidate(ReadOnlyMemory<byte> bytes, Func<JsonNode, AiRepositoryV2Failure?> validate, AiRepositoryV2Error schemaError)
    {
        try
        {
            JsonDocument document = JsonDocument.Parse(bytes);
            // JsonNode.Parse returns null when the whole document is the JSON literal null, and
            // the check below catches that case.
            JsonNode? node = JsonNode.Parse(bytes.Span);
            if (node is null)
            {
                // The document is disposed before each early return, because callers dispose only
                // a document they receive inside a successful result.
                document.Dispose();
                return AiRepositoryV2Result<JsonDocument>.Fail(AiRepositoryV2Error.InvalidJson, "The repository document is empty.");
            }

            AiRepositoryV2Failure? failure = validate(node);
            if (failure is not null)
            {
                document.Dispose();
                // The validator's message is kept, but the with expression replaces its code. For
                // example, a catalog that fails its schema reports CatalogSchemaInvalid whatever
                // code the validator chose.
                return new AiRepositoryV2Result<JsonDocument>(null, failure with { Code = schemaError });
            }

            return AiRepositoryV2Result<JsonDocument>.Ok(document);
        }
        catch (JsonException)
        {
            // Malformed input, including a zero-length buffer or truncated JSON, fails in
            // JsonDocument.Parse with a JsonException and maps to InvalidJson.
            return AiRepositoryV2Result<JsonDocument>.Fail(AiRepositoryV2Error.InvalidJson, "The repository document is not valid JSON.");
        }
    }

    private static AiRepositoryChannelReference ParseChannelReference(AiRepositoryChannel channel, JsonElement element)
    {
        // Every field is required, and the nested signature is read through the same
        // ParseSignature used for the catalog root.
        return new AiRepositoryChannelReference(channel, element.GetProperty("snapshotRevision").GetInt64(), element.GetProperty("snapshotPath").GetString()!, element.GetProperty("sizeBytes").GetInt64(), element.GetProperty("sha256").GetString()!, ParseSignature(element.GetProperty("signature")));
    }

    private static AiRepositorySignatureDescriptor ParseSignature(JsonElement element)
    {
        // Records only the algorithm, key id and path from the JSON. No signature is checked in
        // this class.
        return new AiRepositorySignatureDescriptor(element.GetProperty("algorithm").GetString()!, element.GetProperty("keyId").GetString()!, element.GetProperty("path").GetString()!);
    }

    private static AiArtifactRelease ParseArtifactRelease(JsonElement item)
    {
        var identity = new AiArtifactReleaseIdentity(item.GetProperty("packageId").GetString()!, item.GetProperty("packageVersion").GetString()!, ParsePlatform(item.GetProperty("platform").GetString()!), ParseArchitecture(item.GetProperty("architecture").GetString()!));
        JsonElement license = item.GetProperty("license");
        // A missing displayName becomes "", and compatibility is optional, but every license
        // field, including its size and hash, is required. The last two constructor arguments are
        // fixed here rather than read from the item.
        return new AiArtifactRelease(identity, OptionalString(item, "displayName"), ParsePackageRole(item.GetProperty("packageRole").GetString()!), item.GetProperty("componentRole").GetString()!, item.GetProperty("packagePath").GetString()!, item.GetProperty("packageSizeBytes").GetInt64(), item.GetProperty("packageSha256").GetString()!, item.GetProperty("installedSizeBytes").GetInt64(), item.TryGetProperty("compatibility", out JsonElement compatibility) ? ParseCompatibility(compatibility) : AiArtifactCompatibility.Empty, new AiArtifactLicense(license.GetProperty("licenseId").GetString()!, license.GetProperty("displayName").GetString()!, license.GetProperty("licensePath").GetString()!, license.GetProperty("sizeBytes").GetInt64(), license.GetProperty("sha256").GetString()!), AiRepositoryChannel.Stable, 0);
    }

    private static AiArtifactCompatibility ParseCompatibility(JsonElement element)
    {
        // Either list may be absent, in which case StringArray yields an empty array.
        return new AiArtifactCompatibility(StringArray(element, "backendIds"), StringArray(element, "runtimeIds"));
    }

    private static AiExecutionProfile ParseProfile(JsonElement item)
    {
        var profile = new AiExecutionProfileIdentity(item.GetProperty("profileId").GetString()!, item.GetProperty("profileVersion").GetString()!);
        // Each target is platform, architecture and backendId; an unrecognized platform or
        // architecture string falls back to Any.
        var targets = item.GetProperty("targets").EnumerateArray().Select(target => new AiExecutionTarget(ParsePlatform(target.GetProperty("platform").GetString()!), ParseArchitecture(target.GetProperty("architecture").GetString()!), target.GetProperty("backendId").GetString()!)).ToArray();
        // Components keep their array order, and each one carries its own required flag as a JSON
        // boolean.
        var components = item.GetProperty("components").EnumerateArray().Select(component => new AiExecutionProfileComponent(component.GetProperty("componentId").GetString()!, component.GetProperty("componentRole").GetString()!, component.GetProperty("packageId").GetString()!, component.GetProperty("packageVersion").GetString()!, component.GetProperty("required").GetBoolean())).ToArray();
        AiHardwareRequirements hardware = ParseHardware(item.GetProperty("hardware"));
        // Only resourceEnvelope is optional and becomes null when absent; hardware and
        // characteristics must be present.
        AiResourceEnvelope? resources = item.TryGetProperty("resourceEnvelope", out JsonElement resourceElement) ? ParseResourceEnvelope(resourceElement) : null;
        AiModelCharacteristics characteristics = ParseCharacteristics(item.GetProperty("characteristics"));
        // The verification object is looked up twice, once for probeId and once for required, and
        // both fields must exist.
        return new AiExecutionProfile(
            profile,
            item.GetProperty("displayName").GetString()!,
            OptionalString(item, "description"),
            item.GetProperty("modelFamily").GetString()!,
            StringArray(item, "capabilities"),
            item.GetProperty("adapterId").GetString()!,
            targets,
            components,
            hardware,
            resources,
            characteristics,
            new AiVerificationContract(item.GetProperty("verification").GetProperty("probeId").GetString()!, item.GetProperty("verification").GetProperty("required").GetBoolean()));
    }

    private static AiHardwareRequirements ParseHardware(JsonElement item)
    {
        // RAM and VRAM figures are read as Int64 values, an unknown offloadingSupport token
        // becomes RuntimeDependent, and hardwareNotes may be omitted.
        return new AiHardwareRequirements(item.GetProperty("minimumRamMiB").GetInt64(), item.GetProperty("recommendedRamMiB").GetInt64(), item.GetProperty("minimumVramMiB").GetInt64(), item.GetProperty("recommendedVramMiB").GetInt64(), item.GetProperty("cpuFallback").GetBoolean(), ParseOffloading(item.GetProperty("offloadingSupport").GetString()!), StringArray(item, "hardwareNotes"));
    }

    private static AiResourceEnvelope ParseResourceEnvelope(JsonElement item)
    {
        // A missing resourceSharingGroup and a JSON null one both give null. An unknown
        // supportedConcurrencyMode becomes SerializedExecution.
        return new AiResourceEnvelope(item.GetProperty("expectedResidentRamMiB").GetInt64(), item.GetProperty("expectedResidentVramMiB").GetInt64(), item.GetProperty("estimatedTransientRamMiB").GetInt64(), item.GetProperty("estimatedTransientVramMiB").GetInt64(), item.GetProperty("loadCostClass").GetString()!, item.TryGetProperty("resourceSharingGroup", out JsonElement group) ? group.GetString() : null, ParseConcurrency(item.GetProperty("supportedConcurrencyMode").GetString()!));
    }

    private static AiModelCharacteristics ParseCharacteristics(JsonElement item)
    {
        // Role order is kept, and any token other than "fast" or "quality" becomes Balanced.
        IReadOnlyList<AiPortfolioRole> roles = item.GetProperty("portfolioRoles").EnumerateArray().Select(role => ParsePortfolioRole(role.GetString()!)).ToArray();
        // Tiers use GetInt32, so a value such as 2.5 or one beyond the Int32 range throws
        // FormatException, which the snapshot catch reports as a schema failure.
        return new AiModelCharacteristics(item.GetProperty("qualityTier").GetInt32(), item.GetProperty("throughputTier").GetInt32(), item.GetProperty("memoryEfficiencyTier").GetInt32(), item.GetProperty("loadCostTier").GetInt32(), item.GetProperty("contextTier").GetInt32(), roles);
    }

    private static AiLifecycle ParseLifecycle(JsonElement item)
    {
        // Release entries and profile entries are parsed separately and then keyed by identity, so
        // lookups go by identity rather than by array position.
        IReadOnlyList<AiArtifactLifecycleEntry> artifacts = item.GetProperty("artifactReleases").EnumerateArray().Select(ParseArtifactLifecycle).ToArray();
        IReadOnlyList<AiProfileLifecycleEntry> profiles = item.GetProperty("executionProfiles").EnumerateArray().Select(ParseProfileLifecycle).ToArray();
        // ToDictionary throws ArgumentException on a duplicate identity, which ParseSnapshot
        // catches, so two lifecycle entries for the same release or profile are reported as a
        // schema failure.
        return new AiLifecycle(artifacts.ToDictionary(x => x.Identity), profiles.ToDictionary(x => x.Identity));
    }

    private static AiArtifactLifecycleEntry ParseArtifactLifecycle(JsonElement item)
    {
        var identity = ParseArtifactIdentity(item);
        var state = ParseLifecycleState(item.GetProperty("state").GetString()!);
        // A reasonCode or message that is missing or JSON null gives null.
        string? reason = OptionalNullableString(item, "reasonCode");
        string? message = OptionalNullableString(item, "message");
        // The successor is optional and uses the same identity shape as the entry itself.
        AiArtifactReleaseIdentity? successor = item.TryGetProperty("successor", out JsonElement successorElement) ? ParseArtifactIdentity(successorElement) : null;
        return new AiArtifactLifecycleEntry(identity, state, reason, message, successor);
    }

    private static AiProfileLifecycleEntry ParseProfileLifecycle(JsonElement item)
    {
        var identity = ParseProfileIdentity(item);
        var state = ParseLifecycleState(item.GetProperty("state").GetString()!);
        string? reason = OptionalNullableString(item, "reasonCode");
        string? message = OptionalNullableString(item, "message");
        AiExecutionProfileIdentity? successor = item.TryGetProperty("successor", out JsonElement successorElement) ? ParseProfileIdentity(successorElement) : null;
        return new AiProfileLifecycleEntry(identity, state, reason, message, successor);
    }

    private static AiArtifactReleaseIdentity ParseArtifactIdentity(JsonElement item)
    {
        return new AiArtifactReleaseIdentity(item.GetProperty("packageId").GetString()!, item.GetProperty("packageVersion").GetString()!, ParsePlatform(item.GetProperty("platform").GetString()!), ParseArchitecture(item.GetProperty("architecture").GetString()!));
    }

    private static AiExecutionProfileIdentity ParseProfileIdentity(JsonElement item)
    {
        return new AiExecutionProfileIdentity(item.GetProperty("profileId").GetString()!, item.GetProperty("profileVersion").GetString()!);
    }

    private static AiInstallRecommendationPolicy ParsePolicy(JsonElement item)
    {
        JsonElement weights = item.GetProperty("weights");
        return new AiInstallRecommendationPolicy(
            item.GetProperty("policyId").GetString()!,
            item.GetProperty("policyVersion").GetString()!,
            item.GetProperty("groups").EnumerateArray().Select(ParseRecommendationGroup).ToArray(),
            new AiRecommendationWeights(Decimal(weights, "quality"), Decimal(weights, "throughput"), Decimal(weights, "memoryEfficiency"), Decimal(weights, "loadCost"), Decimal(weights, "context"), Decimal(weights, "hardwareHeadroom"), Decimal(weights, "existingComponentReuse"), Decimal(weights, "incrementalDownloadCost"), Decimal(weights, "incrementalDiskCost"), Decimal(weights, "roleCoverage"), Decimal(weights, "redundancyPenalty")),
            item.GetProperty("profileAdjustments").EnumerateArray().Select(adjustment => new AiProfileAdjustment(new AiExecutionProfileIdentity(adjustment.GetProperty("profileId").GetString()!, adjustment.GetProperty("profileVersion").GetString()!), Decimal(adjustment, "scoreAdjustment"), adjustment.GetProperty("reasonCode").GetString()!)).ToArray());
    }

    private static AiRecommendationGroup ParseRecommendationGroup(JsonElement item)
    {
        // The keys are the property names of the preferences object, compared ordinally, so "fast"
        // and "Fast" would be different keys. Each value keeps the rolePriority array order.
        Dictionary<string, AiRecommendationPreference> preferences = item.GetProperty("preferences").EnumerateObject().ToDictionary(property => property.Name, property => new AiRecommendationPreference(property.Value.GetProperty("rolePriority").EnumerateArray().Select(role => ParsePortfolioRole(role.GetString()!)).ToArray()), StringComparer.Ordinal);
        return new AiRecommendationGroup(item.GetProperty("groupId").GetString()!, StringArray(item, "capabilities"), item.GetProperty("minimumPortfolioSize").GetInt32(), item.GetProperty("maximumPortfolioSize").GetInt32(), preferences);
    }

    private static AiPromptInstructorMetadata ParsePromptInstructor(JsonElement item)
    {
        // Only tokenizerId is optional; both token counts are read with GetInt32.
        return new AiPromptInstructorMetadata(item.GetProperty("instructionExportId").GetString()!, item.GetProperty("format").GetString()!, item.GetProperty("tokenBudget").GetInt32(), item.GetProperty("validatedTokenCount").GetInt32(), item.GetProperty("countMethod").GetString()!, OptionalNullableString(item, "tokenizerId"));
    }

    private static IReadOnlyList<string> StringArray(JsonElement item, string name)
    {
        // An absent property yields an empty array rather than null, so callers can enumerate the
        // result without a check.
        return item.TryGetProperty(name, out JsonElement array)
            ? array.EnumerateArray().Select(value => value.GetString()!).ToArray()
            : Array.Empty<string>();
    }

    /// <summary>
    /// Maps both a missing property and a JSON null value to "".
    /// </summary>
    private static string OptionalString(JsonElement item, string name) => OptionalNullableString(item, name) ?? "";

    private static string? OptionalNullableString(JsonElement item, string name)
    {
        // GetString returns null for a JSON null and throws InvalidOperationException for a number
        // or other non-string kind, which the public methods' catch blocks turn into a schema
        // failure.
        return item.TryGetProperty(name, out JsonElement value) ? value.GetString() : null;
    }

    /// <summary>
    /// GetDecimal throws InvalidOperationException for a non-number and FormatException for a
    /// number that decimal cannot hold.
    /// </summary>
    private static decimal Decimal(JsonElement item, string name) => item.GetProperty(name).GetDecimal();

    /// <summary>
    /// Only the exact token "stable" maps to Stable; "Stable", "beta" or any other text yields
    /// Beta.
    /// </summary>
    private static AiRepositoryChannel ParseChannel(string value) => value == "stable" ? AiRepositoryChannel.Stable : AiRepositoryChannel.Beta;
    /// <summary>
    /// String switch arms compare ordinally and case-sensitively, so "Windows" does not match and
    /// yields Any.
    /// </summary>
    private static AiPlatform ParsePlatform(string value) => value switch
    {
        "windows" => AiPlatform.Windows,
        "linux" => AiPlatform.Linux,
        "macos" => AiPlatform.MacOS,
        _ => AiPlatform.Any
    };
    private static AiArchitecture ParseArchitecture(string value) => value switch
    {
        "x64" => AiArchitecture.X64,
        "arm64" => AiArchitecture.Arm64,
        _ => AiArchitecture.Any
    };
    /// <summary>
    /// Any token other than the three listed, including a misspelled one, becomes SupportComponent.
    /// </summary>
    private static AiPackageRole ParsePackageRole(string value) => value switch
    {
        "model-component" => AiPackageRole.ModelComponent,
        "runtime" => AiPackageRole.Runtime,
        "prompt-instructor" => AiPackageRole.PromptInstructor,
        _ => AiPackageRole.SupportComponent
    };
    /// <summary>
    /// Unlisted tokens fall back to Profiles.
    /// </summary>
    private static AiInstallCategory ParseInstallCategory(string value) => value switch
    {
        "llm" => AiInstallCategory.Llm,
        "vision" => AiInstallCategory.Vision,
        "image" => AiInstallCategory.Image,
        "speech" => AiInstallCategory.Speech,
        "music" => AiInstallCategory.Music,
        "video" => AiInstallCategory.Video,
        "runtime" => AiInstallCategory.Runtime,
        _ => AiInstallCategory.Profiles
    };
    /// <summary>
    /// Only "revoked" and "deprecated" are recognized, and everything else counts as Active.
    /// </summary>
    private static AiLifecycleState ParseLifecycleState(string value) => value switch
    {
        "revoked" => AiLifecycleState.Revoked,
        "deprecated" => AiLifecycleState.Deprecated,
        _ => AiLifecycleState.Active
    };
    /// <summary>
    /// "balanced" and any unknown token both map to Balanced.
    /// </summary>
    private static AiPortfolioRole ParsePortfolioRole(string value) => value switch
    {
        "fast" => AiPortfolioRole.Fast,
        "quality" => AiPortfolioRole.Quality,
        _ => AiPortfolioRole.Balanced
    };
    /// <summary>
    /// Unlisted tokens map to RuntimeDependent.
    /// </summary>
    private static AiOffloadingSupport ParseOffloading(string value) => value switch
    {
        "none" => AiOffloadingSupport.None,
        "partial" => AiOffloadingSupport.Partial,
        "full" => AiOffloadingSupport.Full,
        _ => AiOffloadingSupport.RuntimeDependent
    };
    /// <summary>
    /// Only the two listed tokens enable concurrency; every other value gives SerializedExecution.
    /// </summary>
    private static AiConcurrencyMode ParseConcurrency(string value) => value switch
    {
        "resident-parallel" => AiConcurrencyMode.ResidentParallel,
        "verified-concurrent-execution" => AiConcurrencyMode.VerifiedConcurrentExecution,
        _ => AiConcurrencyMode.SerializedExecution
    };
    /// <summary>
    /// Unlisted tokens map to Other.
    /// </summary>
    private static AiPackageExportType ParseExportType(string value) => value switch
    {
        "model" => AiPackageExportType.Model,
        "executable" => AiPackageExportType.Executable,
        "prompt-instructor" => AiPackageExportType.PromptInstructor,
        "configuration" => AiPackageExportType.Configuration,
        "codec" => AiPackageExportType.Codec,
        "data" => AiPackageExportType.Data,
        _ => AiPackageExportType.Other
    };
}
