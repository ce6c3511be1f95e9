/*
 * Checks repository contract objects (catalogs, model and runtime manifests, catalog signatures,
 * the two policy documents and publications) for shape and invariants. Each public Validate
 * overload starts a fresh error list, runs shared private checks for identifiers, tokens, SHA-256
 * strings, safe relative paths, source fields and distribution URIs, and returns the list through
 * Result. Errors carry a JSONPath-like location rooted at "$", a machine code and a message.
 * Checks keep running after a failure, so one call reports every violation it can find. The
 * cross-document checks reuse the single-document validators first and then add their own errors:
 * publication against catalog, and policy bytes against the catalog's hashes. The only state is
 * the set of generated regexes, and every public method throws ArgumentNullException for a null
 * object argument.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using SoldeRen.Repository.Contracts.Artifacts;
using SoldeRen.Repository.Contracts.Catalog;
using SoldeRen.Repository.Contracts.Enums;
using SoldeRen.Repository.Contracts.Models;
using SoldeRen.Repository.Contracts.Policies;
using SoldeRen.Repository.Contracts.Publications;
using SoldeRen.Repository.Contracts.Runtimes;
using SoldeRen.Repository.Contracts.Security;

namespace SoldeRen.Repository.Contracts.Validation;

/// <summary>Structural and semantic validation for repository contracts.</summary>
/// <remarks>
/// This layer validates data shape and invariants. Canonical JSON byte validation and
/// Ed25519 signature verification are deliberately separate so each concern remains explicit.
/// </remarks>
public static partial class RepositoryContractValidator
{
    /// <summary>
    /// Package and product identifiers: one lowercase letter or digit followed by up to 127 more of
    /// lowercase letters, digits, '.', '_' or '-', so 1 to 128 characters in total. Runtime
    /// platform, architecture and backend values reuse this pattern.
    /// </summary>
    [GeneratedRegex("^[a-z0-9][a-z0-9._-]{0,127}$", RegexOptions.CultureInvariant)]
    private static partial Regex IdentifierRegex();

    /// <summary>
    /// Same character rules as the identifier pattern but capped at 64 characters in total, used
    /// only for publicationId.
    /// </summary>
    [GeneratedRegex("^[a-z0-9][a-z0-9._-]{0,63}$", RegexOptions.CultureInvariant)]
    private static partial Regex PublicationIdentifierRegex();

    /// <summary>
    /// Tokens must start with an ASCII letter of either case and may run to 64 characters. A value
    /// beginning with a digit, such as "3", is rejected.
    /// </summary>
    [GeneratedRegex("^[A-Za-z][A-Za-z0-9._-]{0,63}$", RegexOptions.CultureInvariant)]
    private static partial Regex TokenRegex();

    /// <summary>
    /// Lowercase hex only, so an uppercase digest of the right length still fails.
    /// </summary>
    [GeneratedRegex("^[0-9a-f]{64}$", RegexOptions.CultureInvariant)]
    private static partial Regex Sha256Regex();

    /// <summary>
    /// A full 40-character lowercase commit hash, so short hashes and branch names such as "main"
    /// cannot match.
    /// </summary>
    [GeneratedRegex("^[0-9a-f]{40}$", RegexOptions.CultureInvariant)]
    private static partial Regex GitCommitRegex();

    /// <summary>
    /// Exactly one slash separating two non-empty parts, each starting with a letter or digit. For
    /// example "owner/name" matches, while "owner/name/extra" and "/name" do not.
    /// </summary>
    [GeneratedRegex("^[A-Za-z0-9][A-Za-z0-9._-]*/[A-Za-z0-9][A-Za-z0-9._-]*$", RegexOptions.CultureInvariant)]
    private static partial Regex RepositoryRegex();

    /// <summary>
    /// Constrains each field's range but not month length or leap years, so a day 31 in a 30-day
    /// month still matches. IsCanonicalPublicationTimestamp adds a real parse to catch that.
    /// </summary>
    [GeneratedRegex("^[0-9]{4}-(?:0[1-9]|1[0-2])-(?:0[1-9]|[12][0-9]|3[01])T(?:[01][0-9]|2[0-3]):[0-5][0-9]:[0-5][0-9]Z$", RegexOptions.CultureInvariant)]
    private static partial Regex PublicationCreatedAtRegex();

    /// <summary>
    /// Validates a catalog in passes: the top-level fields, then each model and runtime entry, then
    /// the supersedes references against the packages of the same kind, then the policy hash
    /// references.
    /// </summary>
    public static ContractValidationResult Validate(CatalogV1 value)
    {
        ArgumentNullException.ThrowIfNull(value);
        var errors = new List<ContractValidationError>();

        RequireSchemaVersion(value.SchemaVersion, "$.schemaVersion", errors);
        // A revision of zero or below is reported here, and the same rule is applied to
        // publications.
        if (value.Revision < 1)
        {
            Add(errors, "$.revision", "revision.invalid", "revision must be >= 1.");
        }

        RequireIdentifier(value.ProductId, "$.productId", errors);
        // Each missing collection is reported separately, and the loops below skip a null
        // collection instead of dereferencing it.
        if (value.Models is null)
        {
            Add(errors, "$.models", "required", "models is required.");
        }

        if (value.Runtimes is null)
        {
            Add(errors, "$.runtimes", "required", "runtimes is required.");
        }

        if (value.Policies is null)
        {
            Add(errors, "$.policies", "required", "policies is required.");
        }

        // Shared by the model and runtime loops, so a runtime cannot reuse a model's packageId. A
        // collision across the two lists reports packageId.duplicate on the later entry.
        var allPackageIds = new HashSet<string>(StringComparer.Ordinal);
        if (value.Models is not null)
        {
            for (var index = 0; index < value.Models.Count; index++)
            {
                var item = value.Models[index];
                var path = $"$.models[{index}]";
                // A null entry is reported once and skipped. This keeps the per-field checks from
                // dereferencing it, and it also means a null entry is left out of the duplicate-id
                // set.
                if (item is null)
                {
                    Add(errors, path, "required", "Catalog model entry is required.");
                    continue;
                }

                ValidatePackageId(item.PackageId, path + ".packageId", allPackageIds, errors);
                RequireSha256(item.ManifestSha256, path + ".manifestSha256", errors);
                // Enum.IsDefined catches numeric values that fit the enum's underlying type but
                // name no declared member.
                if (!Enum.IsDefined(item.LifecycleStatus))
                {
                    Add(errors, path + ".lifecycleStatus", "enum.invalid", "Unknown lifecycleStatus.");
                }

                if (!Enum.IsDefined(item.HighestRole))
                {
                    Add(errors, path + ".highestRole", "enum.invalid", "Unknown highestRole.");
                }

                if (item.PortfolioRank < 1)
                {
                    Add(errors, path + ".portfolioRank", "rank.invalid", "portfolioRank must be >= 1.");
                }

                // Only the format and self-reference are checked here. Whether the target exists
                // is checked in the later pass, once every id of the same kind has been collected.
                ValidateSupersedes(item.PackageId, item.Supersedes, path + ".supersedes", errors);
            }
        }

        if (value.Runtimes is not null)
        {
            for (var index = 0; index < value.Runtimes.Count; index++)
            {
                var item = value.Runtimes[index];
                var path = $"$.runtimes[{index}]";
                if (item is null)
                {
                    Add(errors, path, "required", "Catalog runtime entry is required.");
                    continue;
                }

                ValidatePackageId(item.PackageId, path + ".packageId", allPackageIds, errors);
                RequireSha256(item.ManifestSha256, path + ".manifestSha256", errors);
                if (!Enum.IsDefined(item.LifecycleStatus))
                {
                    Add(errors, path + ".lifecycleStatus", "enum.invalid", "Unknown lifecycleStatus.");
                }

                // A runtime marked current must have the Stable lifecycle status. Any other
                // defined or undefined status produces current.lifecycle in addition to any enum
                // error.
                if (item.Current && item.LifecycleStatus != LifecycleStatusV1.Stable)
                {
                    Add(errors, path + ".current", "current.lifecycle", "Only a stable runtime may be current.");
                }

                ValidateSupersedes(item.PackageId, item.Supersedes, path + ".supersedes", errors);
            }
        }

        if (value.Models is not null)
        {
            // Built only from model entries, so a model whose supersedes names a runtime package
            // is reported as unknown even though that id exists in the catalog.
            var modelPackageIds = value.Models
                .Where(item => item is not null)
                .Select(item => item!.PackageId)
                .ToHashSet(StringComparer.Ordinal);
            for (var index = 0; index < value.Models.Count; index++)
            {
                var item = value.Models[index];
                // The null-conditional skips null entries, which were already reported in the
                // first loop.
                if (item?.Supersedes is not null && !modelPackageIds.Contains(item.Supersedes))
                {
                    Add(errors, $"$.models[{index}].supersedes", "supersedes.unknown",
                        "A model may only supersede another model package present in the same catalog revision.");
                }
            }
        }

        if (value.Runtimes is not null)
        {
            // Built only from runtime entries, mirroring the model pass, so runtimes may only
            // supersede runtimes.
            var runtimePackageIds = value.Runtimes
                .Where(item => item is not null)
                .Select(item => item!.PackageId)
                .ToHashSet(StringComparer.Ordinal);
            for (var index = 0; index < value.Runtimes.Count; index++)
            {
                var item = value.Runtimes[index];
                if (item?.Supersedes is not null && !runtimePackageIds.Contains(item.Supersedes))
                {
                    Add(errors, $"$.runtimes[{index}].supersedes", "supersedes.unknown",
                        "A runtime may only supersede another runtime package present in the same catalog revision.");
                }
            }
        }

        // Only the digest format is checked here. ValidatePolicyReferences compares these digests
        // with the actual policy bytes.
        if (value.Policies is not null)
        {
            if (value.Policies.ModelSelection is null)
            {
                Add(errors, "$.policies.modelSelection", "required", "modelSelection policy reference is required.");
            }
            else
            {
                RequireSha256(value.Policies.ModelSelection.Sha256, "$.policies.modelSelection.sha256", errors);
            }

            if (value.Policies.PromptInstructors is null)
            {
                Add(errors, "$.policies.promptInstructors", "required", "promptInstructors policy reference is required.");
            }
            else
            {
                RequireSha256(value.Policies.PromptInstructors.Sha256, "$.policies.promptInstructors.sha256", errors);
            }
        }

        return Result(errors);
    }

    /// <summary>
    /// Validates a model manifest. Capabilities and artifacts must each be non-empty, artifact
    /// roles must be unique, and every artifact's primary source must be Hugging Face.
    /// </summary>
    public static ContractValidationResult Validate(ModelManifestV1 value)
    {
        ArgumentNullException.ThrowIfNull(value);
        var errors = new List<ContractValidationError>();

        RequireSchemaVersion(value.SchemaVersion, "$.schemaVersion", errors);
        RequireIdentifier(value.PackageId, "$.packageId", errors);
        RequireText(value.DisplayName, "$.displayName", errors);
        RequireToken(value.RuntimeFamily, "$.runtimeFamily", errors);
        // minimumRuntimeVersion is optional, but when it is present it must satisfy the same token
        // rule as runtimeFamily.
        if (value.MinimumRuntimeVersion is not null)
        {
            RequireToken(value.MinimumRuntimeVersion, "$.minimumRuntimeVersion", errors);
        }

        if (value.Capabilities is null || value.Capabilities.Count == 0)
        {
            Add(errors, "$.capabilities", "required.nonEmpty", "At least one capability is required.");
        }
        else
        {
            var capabilities = new HashSet<string>(StringComparer.Ordinal);
            for (var index = 0; index < value.Capabilities.Count; index++)
            {
                var capability = value.Capabilities[index];
                RequireToken(capability, $"$.capabilities[{index}]", errors);
                // A null capability is already reported by RequireToken and is kept out of the
                // uniqueness set. For ["chat","chat"], index 1 gets a duplicate error.
                if (capability is not null && !capabilities.Add(capability))
                {
                    Add(errors, $"$.capabilities[{index}]", "duplicate", "Capability values must be unique.");
                }
            }
        }

        if (value.Requirements is null)
        {
            Add(errors, "$.requirements", "required", "requirements is required.");
        }
        else
        {
            // The byte requirements are optional. Only an explicit value of zero or less is an
            // error.
            ValidateOptionalPositive(value.Requirements.MinSystemRamBytes, "$.requirements.minSystemRamBytes", errors);
            ValidateOptionalPositive(value.Requirements.MinDedicatedVramBytes, "$.requirements.minDedicatedVramBytes", errors);
        }

        if (value.Artifacts is null || value.Artifacts.Count == 0)
        {
            Add(errors, "$.artifacts", "required.nonEmpty", "At least one artifact is required.");
        }
        else
        {
            var roles = new HashSet<string>(StringComparer.Ordinal);
            for (var index = 0; index < value.Artifacts.Count; index++)
            {
                var artifact = value.Artifacts[index];
                var path = $"$.artifacts[{index}]";
                ValidateArtifact(artifact, path, errors);
                // Role uniqueness is ordinal, so "weights" and "Weights" count as distinct roles.
                if (artifact is not null && !roles.Add(artifact.Role))
                {
                    Add(errors, path + ".role", "duplicate", "Artifact roles must be unique within a model package.");
                }

                // ValidateArtifact has already checked the fields of whichever provider is
                // declared. A GitHub-sourced model artifact passes those checks and is then
                // rejected here. An undefined provider gets an error from both places.
                if (artifact?.PrimarySource is not null && artifact.PrimarySource.Provider != PrimarySourceProviderV1.Huggingface)
                {
                    Add(errors, path + ".primarySource.provider", "source.provider", "Model artifacts must use a Hugging Face primary source in V1.");
                }
            }
        }

        return Result(errors);
    }

    /// <summary>
    /// Validates a runtime manifest. Its primary artifact and any supporting artifacts must be
    /// "archive" role GitHub assets. When supporting artifacts exist, every artifact needs zip
    /// distribution, and file names and download URIs must be unique across the set.
    /// </summary>
    public static ContractValidationResult Validate(RuntimeManifestV1 value)
    {
        ArgumentNullException.ThrowIfNull(value);
        var errors = new List<ContractValidationError>();

        RequireSchemaVersion(value.SchemaVersion, "$.schemaVersion", errors);
        RequireIdentifier(value.PackageId, "$.packageId", errors);
        RequireText(value.DisplayName, "$.displayName", errors);
        RequireToken(value.RuntimeFamily, "$.runtimeFamily", errors);
        RequireToken(value.RuntimeVersion, "$.runtimeVersion", errors);
        RequireLowerToken(value.Platform, "$.platform", errors);
        RequireLowerToken(value.Architecture, "$.architecture", errors);
        RequireLowerToken(value.Backend, "$.backend", errors);

        if (value.EntryPoints is null || value.EntryPoints.Count == 0)
        {
            Add(errors, "$.entryPoints", "required.nonEmpty", "At least one entry point is required.");
        }
        else
        {
            foreach (var entryPoint in value.EntryPoints)
            {
                // The key error path uses the literal placeholder "<key>" rather than the key
                // itself. The value path below does embed the actual key.
                RequireToken(entryPoint.Key, "$.entryPoints.<key>", errors);
                // Entry points may point into subdirectories of the unpacked runtime, unlike
                // artifact file names, which must be single names.
                RequireSafeRelativePath(entryPoint.Value, $"$.entryPoints.{entryPoint.Key}", true, errors);
            }
        }

        var supporting = value.SupportingArtifacts;
        if (value.Artifact is null)
        {
            Add(errors, "$.artifact", "required", "artifact is required.");
        }
        else
        {
            // The presence of supportingArtifacts switches the primary artifact into
            // multi-artifact mode. With supporting null, a distribution block on the primary is
            // optional. With supporting present, the primary must carry zip distribution too.
            ValidateRuntimeArtifact(value.Artifact, "$.artifact", requireDistributionZip: supporting is not null, errors);
        }

        if (supporting is not null)
        {
            if (supporting.Count == 0)
            {
                // An empty list is rejected instead of being treated like an absent one, so
                // multi-artifact mode always has at least two artifacts.
                Add(errors, "$.supportingArtifacts", "required.nonEmpty", "When present, supportingArtifacts must contain at least one artifact.");
            }
            else
            {
                for (var index = 0; index < supporting.Count; index++)
                {
                    ValidateRuntimeArtifact(supporting[index], $"$.supportingArtifacts[{index}]", requireDistributionZip: true, errors);
                }
            }

            // Runs even when the primary artifact is null, or when the supporting list is empty
            // and has just been reported, so collision checks still cover whatever entries exist.
            ValidateRuntimeArtifactSet(value.Artifact, supporting, errors);
        }

        return Result(errors);
    }

    /// <summary>
    /// Checks only the envelope of a catalog signature: algorithm name, key id format and decoded
    /// signature length. No cryptographic verification happens here.
    /// </summary>
    public static ContractValidationResult Validate(CatalogSignatureV1 value)
    {
        ArgumentNullException.ThrowIfNull(value);
        var errors = new List<ContractValidationError>();

        RequireSchemaVersion(value.SchemaVersion, "$.schemaVersion", errors);
        if (!string.Equals(value.Algorithm, "ed25519", StringComparison.Ordinal))
        {
            Add(errors, "$.algorithm", "signature.algorithm", "algorithm must be 'ed25519'.");
        }

        RequireIdentifier(value.KeyId, "$.keyId", errors);
        try
        {
            // A null signature becomes an empty string, which decodes to zero bytes and so reports
            // signature.length rather than signature.base64. A valid Ed25519 signature is 64
            // bytes, which is 88 Base64 characters.
            var signature = Convert.FromBase64String(value.Signature ?? string.Empty);
            if (signature.Length != 64)
            {
                Add(errors, "$.signature", "signature.length", "Ed25519 signature must decode to 64 bytes.");
            }
        }
        catch (FormatException)
        {
            Add(errors, "$.signature", "signature.base64", "signature must be valid Base64.");
        }

        return Result(errors);
    }

    /// <summary>
    /// Checks the model-selection policy's version, its fixed policyId and the presence of rules.
    /// An empty rules collection is accepted.
    /// </summary>
    public static ContractValidationResult Validate(ModelSelectionPolicyV1 value)
    {
        ArgumentNullException.ThrowIfNull(value);
        var errors = new List<ContractValidationError>();
        RequireSchemaVersion(value.SchemaVersion, "$.schemaVersion", errors);
        if (!string.Equals(value.PolicyId, "model-selection-v1", StringComparison.Ordinal))
        {
            Add(errors, "$.policyId", "policyId.invalid", "policyId must be 'model-selection-v1'.");
        }

        if (value.Rules is null)
        {
            Add(errors, "$.rules", "required", "rules is required.");
        }

        return Result(errors);
    }

    /// <summary>
    /// Checks the prompt-instructors policy's version, its fixed policyId and the presence of
    /// instructors. An empty instructors collection is accepted.
    /// </summary>
    public static ContractValidationResult Validate(PromptInstructorsPolicyV1 value)
    {
        ArgumentNullException.ThrowIfNull(value);
        var errors = new List<ContractValidationError>();
        RequireSchemaVersion(value.SchemaVersion, "$.schemaVersion", errors);
        if (!string.Equals(value.PolicyId, "prompt-instructors-v1", StringComparison.Ordinal))
        {
            Add(errors, "$.policyId", "policyId.invalid", "policyId must be 'prompt-instructors-v1'.");
        }

        if (value.Instructors is null)
        {
            Add(errors, "$.instructors", "required", "instructors is required.");
        }

        return Result(errors);
    }

    /// <summary>
    /// Validates a standalone publication record. Its id has a shorter 64-character limit than
    /// other identifiers, and createdAt must be a canonical UTC second-precision timestamp.
    /// </summary>
    public static ContractValidationResult Validate(PublicationV1 value)
    {
        ArgumentNullException.ThrowIfNull(value);
        var errors = new List<ContractValidationError>();

        if (string.IsNullOrWhiteSpace(value.PublicationId) ||
            !PublicationIdentifierRegex().IsMatch(value.PublicationId))
        {
            Add(
                errors,
                "$.publicationId",
                "publicationId.invalid",
                "Must be 1-64 lowercase ASCII letters/digits with '.', '_' or '-' after the first character.");
        }

        RequireIdentifier(value.ProductId, "$.productId", errors);

        if (value.Revision < 1)
        {
            Add(errors, "$.revision", "revision.invalid", "revision must be >= 1.");
        }

        if (!IsCanonicalPublicationTimestamp(value.CreatedAt))
        {
            Add(
                errors,
                "$.createdAt",
                "createdAt.invalid",
                "createdAt must be a real UTC timestamp in yyyy-MM-ddTHH:mm:ssZ form.");
        }

        return Result(errors);
    }

    /// <summary>Validates a publication together with the exact catalog it must reference.</summary>
    /// <remarks>
    /// This overload intentionally remains pure data validation. It does not parse or verify the
    /// signed catalog wire document.
    /// </remarks>
    public static ContractValidationResult Validate(PublicationV1 value, CatalogV1 catalog)
    {
        // value is not checked here, but the Validate(value) call below throws for a null
        // publication.
        ArgumentNullException.ThrowIfNull(catalog);

        // Starts from the standalone publication errors and then appends the cross-checks. The
        // comparisons still run when productId or revision is itself invalid, so one field can
        // carry two errors.
        var errors = new List<ContractValidationError>(Validate(value).Errors);

        // An ordinal comparison, so ids that differ only in case count as a mismatch.
        if (!string.Equals(value.ProductId, catalog.ProductId, StringComparison.Ordinal))
        {
            Add(errors, "$.productId", "publication.catalogProductMismatch", "publication productId must match catalog productId.");
        }

        if (value.Revision != catalog.Revision)
        {
            Add(errors, "$.revision", "publication.catalogRevisionMismatch", "publication revision must match catalog revision.");
        }

        return Result(errors);
    }

    /// <summary>
    /// Ties the catalog to the two policy documents. Both documents are validated with their paths
    /// nested under the catalog's policy locations. Each catalog digest is then compared with a
    /// SHA-256 computed over the exact UTF-8 bytes supplied, so re-serialized or reformatted JSON
    /// yields a mismatch even when the parsed object is identical.
    /// </summary>
    public static ContractValidationResult ValidatePolicyReferences(
        CatalogV1 catalog,
        ModelSelectionPolicyV1 modelSelection,
        ReadOnlySpan<byte> modelSelectionUtf8Json,
        PromptInstructorsPolicyV1 promptInstructors,
        ReadOnlySpan<byte> promptInstructorsUtf8Json)
    {
        ArgumentNullException.ThrowIfNull(catalog);
        ArgumentNullException.ThrowIfNull(modelSelection);
        ArgumentNullException.ThrowIfNull(promptInstructors);

        var errors = new List<ContractValidationError>();
        // For example, a wrong policyId in the model-selection document is reported at
        // "$.policies.modelSelection.policyId".
        AddPrefixed(errors, Validate(modelSelection), "$.policies.modelSelection");
        AddPrefixed(errors, Validate(promptInstructors), "$.policies.promptInstructors");

        // A null Policies object reports both references as required. Each policy is checked
        // independently, so one mismatch does not hide the other.
        if (catalog.Policies?.ModelSelection is null)
        {
            Add(errors, "$.catalog.policies.modelSelection", "required", "Catalog modelSelection policy reference is required.");
        }
        else if (!string.Equals(catalog.Policies.ModelSelection.Sha256, Sha256Digest.ComputeHex(modelSelectionUtf8Json), StringComparison.Ordinal))
        {
            Add(errors, "$.catalog.policies.modelSelection.sha256", "policy.hashMismatch", "Catalog modelSelection SHA-256 does not match the exact policy bytes.");
        }

        if (catalog.Policies?.PromptInstructors is null)
        {
            Add(errors, "$.catalog.policies.promptInstructors", "required", "Catalog promptInstructors policy reference is required.");
        }
        else if (!string.Equals(catalog.Policies.PromptInstructors.Sha256, Sha256Digest.ComputeHex(promptInstructorsUtf8Json), StringComparison.Ordinal))
        {
            Add(errors, "$.catalog.policies.promptInstructors.sha256", "policy.hashMismatch", "Catalog promptInstructors SHA-256 does not match the exact policy bytes.");
        }

        return Result(errors);
    }

    /// <summary>
    /// Applies the generic artifact checks and then the runtime-specific ones. The role must be
    /// "archive", the source must be GitHub, and zip distribution is needed when
    /// requireDistributionZip is set.
    /// </summary>
    private static void ValidateRuntimeArtifact(
        ArtifactV1 artifact,
        string path,
        bool requireDistributionZip,
        List<ContractValidationError> errors)
    {
        ValidateArtifact(artifact, path, errors);
        // A null artifact has already been reported by ValidateArtifact, so the runtime rules are
        // skipped.
        if (artifact is null)
        {
            return;
        }

        if (!string.Equals(artifact.Role, "archive", StringComparison.Ordinal))
        {
            Add(errors, path + ".role", "runtime.role", "Runtime artifact role must be 'archive' in V1.");
        }

        // Skipped when primarySource is null, because ValidateArtifact has already reported that
        // as required.
        if (artifact.PrimarySource is not null && artifact.PrimarySource.Provider != PrimarySourceProviderV1.Github)
        {
            Add(errors, path + ".primarySource.provider", "source.provider", "Runtime artifacts must use a GitHub primary source in V1.");
        }

        // A non-null distribution with a non-zip format reports only the format. A null
        // distribution reports only the requirement.
        if (requireDistributionZip)
        {
            if (artifact.Distribution is null)
            {
                Add(errors, path + ".distribution", "required", "Every artifact in a multi-artifact runtime package requires signed distribution authority.");
            }
            else if (artifact.Distribution.DeliveryFormat != ArtifactDeliveryFormatV1.Zip)
            {
                Add(errors, path + ".distribution.deliveryFormat", "runtime.deliveryFormat", "Every artifact in a multi-artifact runtime package must use zip delivery.");
            }
        }
    }

    /// <summary>
    /// Finds collisions among the primary and supporting artifacts, in list order with the primary
    /// first. A collision is therefore reported on the later entry, usually a supporting one.
    /// </summary>
    private static void ValidateRuntimeArtifactSet(
        ArtifactV1? primary,
        IReadOnlyList<ArtifactV1> supporting,
        List<ContractValidationError> errors)
    {
        var fileNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var downloadUris = new HashSet<string>(StringComparer.Ordinal);

        // A manifest must not be able to redirect an archive or one of its support
        // files to another install destination. Windows filenames are case-insensitive;
        // download URIs are unique as exact opaque values.
        ValidateArtifactIdentity(primary, "$.artifact");
        for (var index = 0; index < supporting.Count; index++) ValidateArtifactIdentity(supporting[index], $"$.supportingArtifacts[{index}]");

        void ValidateArtifactIdentity(ArtifactV1? artifact, string path)
        {
            if (artifact is null) return;
            // Blank file names are left out of the set, because ValidateArtifact already reports
            // them. This avoids a second, misleading duplicate error.
            if (!string.IsNullOrWhiteSpace(artifact.FileName) && !fileNames.Add(artifact.FileName))
            {
                Add(errors, path + ".fileName", "runtime.artifactDuplicateFileName", "Runtime primary and supporting artifacts must use unique fileName values, including Windows case-insensitive comparison.");
            }

            // An artifact without distribution contributes no URI, so several artifacts lacking
            // distribution do not collide with each other here.
            var downloadUri = artifact.Distribution?.DownloadUri;
            if (!string.IsNullOrWhiteSpace(downloadUri) && !downloadUris.Add(downloadUri))
            {
                Add(errors, path + ".distribution.downloadUri", "runtime.artifactDuplicateDownloadUri", "Runtime primary and supporting artifacts must use unique distribution downloadUri values.");
            }
        }
    }

    /// <summary>
    /// Shared by the model and runtime manifests. It checks role, file name, size, digest and
    /// optional distribution, then the primary source, whose required fields depend on the
    /// provider.
    /// </summary>
    private static void ValidateArtifact(ArtifactV1? artifact, string path, List<ContractValidationError> errors)
    {
        if (artifact is null)
        {
            Add(errors, path, "required", "Artifact is required.");
            return;
        }

        RequireToken(artifact.Role, path + ".role", errors);
        RequireSafeRelativePath(artifact.FileName, path + ".fileName", allowSubdirectories: false, errors);
        // Zero-byte artifacts are rejected along with negative sizes.
        if (artifact.SizeBytes <= 0)
        {
            Add(errors, path + ".sizeBytes", "size.invalid", "sizeBytes must be > 0.");
        }

        RequireSha256(artifact.Sha256, path + ".sha256", errors);
        ValidateDistribution(artifact.Distribution, path + ".distribution", errors);
        // The source checks that follow need a source object. Returning here leaves the errors
        // gathered so far in place.
        if (artifact.PrimarySource is null)
        {
            Add(errors, path + ".primarySource", "required", "primarySource is required.");
            return;
        }

        var source = artifact.PrimarySource;
        RequireRepository(source.Repository, path + ".primarySource.repository", errors);
        // Returns early so that an undefined provider value, which has no matching case, gets
        // exactly one provider error from this method.
        if (!Enum.IsDefined(source.Provider))
        {
            Add(errors, path + ".primarySource.provider", "source.provider", "Unsupported primary source provider.");
            return;
        }

        switch (source.Provider)
        {
            case PrimarySourceProviderV1.Huggingface:
                // A null revision is treated as empty, so it fails the pattern instead of
                // throwing.
                if (!GitCommitRegex().IsMatch(source.Revision ?? string.Empty))
                {
                    Add(errors, path + ".primarySource.revision", "huggingface.revision", "Hugging Face revision must be a full 40-character lowercase commit hash; moving refs such as 'main' are forbidden.");
                }

                RequireSafeRelativePath(source.File, path + ".primarySource.file", allowSubdirectories: true, errors);
                if (source.Release is not null || source.Asset is not null)
                {
                    Add(errors, path + ".primarySource", "source.fields", "Hugging Face source must not contain GitHub release/asset fields.");
                }

                // Compared only when the path is safe, which also guarantees File is non-null for
                // LeafName. For example, file "gguf/model-q4.gguf" must pair with fileName
                // "model-q4.gguf".
                if (IsSafeRelativePath(source.File, true) &&
                    !string.Equals(LeafName(source.File!), artifact.FileName, StringComparison.Ordinal))
                {
                    Add(errors, path + ".primarySource.file", "source.filenameMismatch", "Source file leaf name must match artifact fileName.");
                }

                break;

            case PrimarySourceProviderV1.Github:
                RequireToken(source.Release, path + ".primarySource.release", errors);
                RequireSafeRelativePath(source.Asset, path + ".primarySource.asset", allowSubdirectories: false, errors);
                if (source.Revision is not null || source.File is not null)
                {
                    Add(errors, path + ".primarySource", "source.fields", "GitHub source must not contain Hugging Face revision/file fields.");
                }

                // GitHub assets are single names, so the whole asset must equal fileName exactly,
                // including case.
                if (source.Asset is not null && !string.Equals(source.Asset, artifact.FileName, StringComparison.Ordinal))
                {
                    Add(errors, path + ".primarySource.asset", "source.filenameMismatch", "GitHub asset must match artifact fileName.");
                }

                break;
        }
    }

    /// <summary>
    /// Distribution is optional at this level. A null value passes here, and
    /// ValidateRuntimeArtifact enforces presence where it is required.
    /// </summary>
    private static void ValidateDistribution(ArtifactDistributionV1? value, string path, List<ContractValidationError> errors)
    {
        if (value is null)
        {
            return;
        }

        // Only absolute, credential-free HTTPS is accepted; localhost and loopback hosts are rejected.
        if (string.IsNullOrWhiteSpace(value.DownloadUri) ||
            !Uri.TryCreate(value.DownloadUri, UriKind.Absolute, out var uri) ||
            !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) ||
            !string.IsNullOrEmpty(uri.UserInfo) ||
            !string.IsNullOrEmpty(uri.Fragment) ||
            uri.IsLoopback ||
            string.Equals(uri.Host, "localhost", StringComparison.OrdinalIgnoreCase))
        {
            // All URI failures collapse into one error code, so the message lists every condition.
            Add(errors, path + ".downloadUri", "distribution.uri", "downloadUri must be an absolute HTTPS URI without userinfo or fragment and must not target localhost or a loopback host.");
        }

        // The delivery format is checked even when the URI failed, so both errors can appear
        // together.
        if (!Enum.IsDefined(value.DeliveryFormat))
        {
            Add(errors, path + ".deliveryFormat", "distribution.deliveryFormat", "Unsupported artifact deliveryFormat.");
        }
    }

    /// <summary>
    /// Only schema version 1 is accepted by any contract here.
    /// </summary>
    private static void RequireSchemaVersion(int value, string path, List<ContractValidationError> errors)
    {
        if (value != 1)
        {
            Add(errors, path, "schemaVersion.unsupported", "schemaVersion must be 1.");
        }
    }

    private static void RequireIdentifier(string? value, string path, List<ContractValidationError> errors)
    {
        // The whitespace test runs first because IsMatch throws on a null input.
        if (string.IsNullOrWhiteSpace(value) || !IdentifierRegex().IsMatch(value))
        {
            Add(errors, path, "identifier.invalid", "Must be 1-128 lowercase ASCII letters/digits with '.', '_' or '-' after the first character.");
        }
    }

    private static void RequireToken(string? value, string path, List<ContractValidationError> errors)
    {
        if (string.IsNullOrWhiteSpace(value) || !TokenRegex().IsMatch(value))
        {
            Add(errors, path, "token.invalid", "Must be a compact ASCII token starting with a letter.");
        }
    }

    /// <summary>
    /// Reuses the identifier pattern, so the value must be lowercase and 1 to 128 characters. It
    /// reports the token.invalid code, not identifier.invalid.
    /// </summary>
    private static void RequireLowerToken(string? value, string path, List<ContractValidationError> errors)
    {
        if (string.IsNullOrWhiteSpace(value) || !IdentifierRegex().IsMatch(value))
        {
            Add(errors, path, "token.invalid", "Must be a lowercase ASCII token.");
        }
    }

    private static void RequireText(string? value, string path, List<ContractValidationError> errors)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            Add(errors, path, "required", "A non-empty value is required.");
        }
    }

    private static void RequireSha256(string? value, string path, List<ContractValidationError> errors)
    {
        // Whitespace-only values fall through to the pattern, which rejects them anyway.
        if (string.IsNullOrEmpty(value) || !Sha256Regex().IsMatch(value))
        {
            Add(errors, path, "sha256.invalid", "SHA-256 must be exactly 64 lowercase hexadecimal characters.");
        }
    }

    private static void RequireRepository(string? value, string path, List<ContractValidationError> errors)
    {
        if (string.IsNullOrWhiteSpace(value) || !RepositoryRegex().IsMatch(value))
        {
            Add(errors, path, "repository.invalid", "Repository must have the form 'owner/name'.");
        }
    }

    /// <summary>
    /// The pattern "is &lt;= 0" is false for null, so an absent value passes while 0 or -1 fails.
    /// </summary>
    private static void ValidateOptionalPositive(long? value, string path, List<ContractValidationError> errors)
    {
        if (value is <= 0)
        {
            Add(errors, path, "requirement.invalid", "When present, a byte requirement must be > 0.");
        }
    }

    private static void RequireSafeRelativePath(
        string? value,
        string path,
        bool allowSubdirectories,
        List<ContractValidationError> errors)
    {
        if (!IsSafeRelativePath(value, allowSubdirectories))
        {
            Add(
                errors,
                path,
                "path.invalid",
                allowSubdirectories
                    ? "Must be a safe relative forward-slash path without '.', '..', backslashes, empty segments, query or fragment."
                    : "Must be a single safe file name without directory separators, query or fragment.");
        }
    }

    /// <summary>
    /// Shared by file names, source files, assets and entry points. It rejects absolute paths,
    /// backslashes, colons (drive letters and URI schemes), query and fragment characters, and then
    /// inspects each slash-separated segment.
    /// </summary>
    private static bool IsSafeRelativePath(string? value, bool allowSubdirectories)
    {
        if (string.IsNullOrWhiteSpace(value) ||
            value.StartsWith('/') ||
            value.Contains('\\') ||
            value.Contains(':') ||
            value.Contains('?') ||
            value.Contains('#'))
        {
            return false;
        }

        // "a/b.bin" splits into two segments and is allowed only with subdirectories. "a//b" and a
        // trailing "a/" each produce an empty segment, which is rejected.
        var segments = value.Split('/');
        if (!allowSubdirectories && segments.Length != 1)
        {
            return false;
        }

        // Rejecting "." and ".." segments keeps a path such as "x/../y" from climbing out of its
        // base directory.
        return segments.All(segment => segment.Length > 0 && segment != "." && segment != "..");
    }

    private static string LeafName(string value)
    {
        // "dir/sub/file.bin" yields "file.bin". A value without a slash is returned whole.
        var lastSlash = value.LastIndexOf('/');
        return lastSlash >= 0 ? value[(lastSlash + 1)..] : value;
    }

    /// <summary>
    /// The pattern fixes the exact layout. The parse then rejects impossible calendar days, and the
    /// round-trip comparison confirms the text is the single canonical rendering of the parsed
    /// instant.
    /// </summary>
    private static bool IsCanonicalPublicationTimestamp(string? value)
    {
        if (value is null || !PublicationCreatedAtRegex().IsMatch(value))
        {
            return false;
        }

        // AssumeUniversal with AdjustToUniversal keeps the parsed offset at zero, so formatting it
        // back reproduces the same digits when the input was valid.
        return DateTimeOffset.TryParseExact(
                value,
                "yyyy-MM-dd'T'HH:mm:ss'Z'",
                CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                out var parsed) &&
            string.Equals(parsed.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture), value, StringComparison.Ordinal);
    }

    /// <summary>Adds a nested validation result with a required JSONPath prefix.</summary>
    /// <remarks>
    /// The component result uses root-relative paths such as "$.productId". The prefix must
    /// therefore be the full containing path such as "$.catalog"; appending the relative
    /// suffix to it produces one contiguous diagnostic path.
    /// </remarks>
    private static void AddPrefixed(
        List<ContractValidationError> errors,
        ContractValidationResult result,
        string prefix)
    {
        foreach (var error in result.Errors)
        {
            // "$.productId" becomes ".productId", so the prefix "$.policies.modelSelection" yields
            // "$.policies.modelSelection.productId". A bare "$" maps to the prefix itself.
            var suffix = error.Path == "$" ? string.Empty : error.Path[1..];
            Add(errors, prefix + suffix, error.Code, error.Message);
        }
    }

    /// <summary>
    /// Reports a malformed id, then tracks any non-empty id, even a malformed one, for uniqueness.
    /// A repeated bad id can therefore receive both identifier.invalid and packageId.duplicate at
    /// the same path.
    /// </summary>
    private static void ValidatePackageId(
        string? packageId,
        string path,
        HashSet<string> all,
        List<ContractValidationError> errors)
    {
        RequireIdentifier(packageId, path, errors);
        if (!string.IsNullOrEmpty(packageId) && !all.Add(packageId))
        {
            Add(errors, path, "packageId.duplicate", "packageId must be globally unique within a catalog.");
        }
    }

    private static void ValidateSupersedes(
        string packageId,
        string? supersedes,
        string path,
        List<ContractValidationError> errors)
    {
        // Supersedes is optional. A null value skips the format and self-reference checks.
        if (supersedes is null)
        {
            return;
        }

        RequireIdentifier(supersedes, path, errors);
        // The self-reference check runs even when the format check fails, so "Bad" superseding
        // "Bad" gets two errors.
        if (string.Equals(packageId, supersedes, StringComparison.Ordinal))
        {
            Add(errors, path, "supersedes.self", "A package cannot supersede itself.");
        }
    }

    /// <summary>
    /// Every public validator returns through this wrapper, including when the error list is empty.
    /// </summary>
    private static ContractValidationResult Result(List<ContractValidationError> errors) =>
        new(errors);

    private static void Add(List<ContractValidationError> errors, string path, string code, string message) =>
        errors.Add(new ContractValidationError(path, code, message));
}
