using System.Security.Cryptography;
using SoldeRen.Repository.Contracts.Catalog;
using SoldeRen.Repository.Contracts.Enums;
using SoldeRen.Repository.Contracts.Security;
using SoldeRen.Repository.Contracts.Serialization;
using SoldeRen.Repository.Contracts.Validation;
using Xunit;

namespace NorraVio.Tests.Libraries.RepositoryContracts;

public sealed class CatalogContractTests
{
    private static readonly string Hash = new('a', 64);
    private static readonly byte[] Seed = RandomNumberGenerator.GetBytes(32);

    [Fact]
    public void SignedCatalog_ReadFromJson_ValidatesAndVerifies()
    {
        var signature = Ed25519CatalogSigner.Sign(Catalog(), Seed, "test-key");
        // Reformatted JSON keeps the canonical bytes, so the signature must still hold.
        var catalog = RepositoryJson.Deserialize<CatalogV1>(RepositoryJson.Serialize(Catalog(), indented: true));

        Assert.True(RepositoryContractValidator.Validate(catalog).IsValid);
        Assert.True(RepositoryContractValidator.Validate(signature).IsValid);
        Assert.True(Ed25519CatalogSigner.Verify(catalog, signature, Ed25519CatalogSigner.DerivePublicKey(Seed), "test-key"));
    }

    [Theory]
    [InlineData("flipped")]
    [InlineData("revision")]
    [InlineData("keyId")]
    [InlineData("otherKey")]
    public void BadSignature_IsRejected(string fault)
    {
        var signature = Ed25519CatalogSigner.Sign(Catalog(), Seed, "test-key");
        var bytes = Convert.FromBase64String(signature.Signature);
        bytes[5] ^= 1;
        var key = Ed25519CatalogSigner.DerivePublicKey(fault == "otherKey" ? RandomNumberGenerator.GetBytes(32) : Seed);

        var verified = fault switch
        {
            "flipped" => Ed25519CatalogSigner.Verify(Catalog(), new CatalogSignatureV1 { SchemaVersion = 1, Algorithm = "ed25519", KeyId = "test-key", Signature = Convert.ToBase64String(bytes) }, key, "test-key"),
            "revision" => Ed25519CatalogSigner.Verify(Catalog(revision: 2), signature, key, "test-key"),
            "keyId" => Ed25519CatalogSigner.Verify(Catalog(), signature, key, "other-key"),
            _ => Ed25519CatalogSigner.Verify(Catalog(), signature, key, "test-key")
        };

        Assert.False(verified);
    }

    [Theory]
    [InlineData("revision", "$.revision", "revision.invalid")]
    [InlineData("hash", "$.models[0].manifestSha256", "sha256.invalid")]
    [InlineData("duplicate", "$.runtimes[0].packageId", "packageId.duplicate")]
    [InlineData("current", "$.runtimes[0].current", "current.lifecycle")]
    [InlineData("supersedes", "$.models[0].supersedes", "supersedes.unknown")]
    public void InvalidCatalog_ReportsLocatedError(string fault, string path, string code)
    {
        var catalog = fault switch
        {
            "revision" => Catalog(revision: 0),
            "hash" => Catalog(modelHash: Hash.ToUpperInvariant()),
            "duplicate" => Catalog(runtimeId: "model-a"),
            "current" => Catalog(runtimeStatus: LifecycleStatusV1.Deprecated),
            _ => Catalog(supersedes: "llama-cpu")
        };

        var error = Assert.Single(RepositoryContractValidator.Validate(catalog).Errors);
        Assert.Equal((path, code), (error.Path, error.Code));
    }

    private static CatalogV1 Catalog(long revision = 1, string? modelHash = null, string runtimeId = "llama-cpu", LifecycleStatusV1 runtimeStatus = LifecycleStatusV1.Stable, string? supersedes = null) => new()
    {
        SchemaVersion = 1,
        Revision = revision,
        ProductId = "norravio",
        Models = [new ModelCatalogEntryV1 { PackageId = "model-a", ManifestSha256 = modelHash ?? Hash, LifecycleStatus = LifecycleStatusV1.Stable, HighestRole = HighestRoleV1.Primary, PortfolioRank = 1, Supersedes = supersedes }],
        Runtimes = [new RuntimeCatalogEntryV1 { PackageId = runtimeId, ManifestSha256 = Hash, LifecycleStatus = runtimeStatus, Current = true }],
        Policies = new PolicyReferencesV1 { ModelSelection = new() { Sha256 = Hash }, PromptInstructors = new() { Sha256 = Hash } }
    };
}
