/*
 * Checks that the V2 catalog parser accepts a catalog only when it has both a stable and a beta
 * channel entry. The parser validates against the schema files under Assets/Ai/Schemas/V2 in the
 * test output folder. A catalog with only stable fails with CatalogSchemaInvalid; with both, the
 * beta entry's snapshot revision is read back.
 */
using System.Text;
using Xunit;
using NorraVio.WinUI.Services.Ai.RepositoryV2;

namespace NorraVio.Tests.App.AiRepository;

public sealed class RepositoryV2CatalogSchemaTests
{
    /// <summary>
    /// Builds one channel entry whose revision also names its snapshot path, so revision 2 gives
    /// channels/s2.json.
    /// </summary>
    private static string Channel(int revision) =>
        $$"""{ "snapshotRevision": {{revision}}, "snapshotPath": "channels/s{{revision}}.json", "sizeBytes": 10, "sha256": "ab", "signature": { "algorithm": "ed25519", "keyId": "k1", "path": "s.sig" } }""";

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void Catalog_IsParsedOnlyWithBothChannels(bool withBeta)
    {
        var channels = withBeta ? $"\"stable\": {Channel(1)}, \"beta\": {Channel(2)}" : $"\"stable\": {Channel(1)}";
        var json = $$"""{ "repositoryId": "repo", "displayName": "Repo", "catalogRevision": 3, "generatedAt": "2026-01-01T00:00:00Z", "channels": { {{channels}} }, "signature": { "algorithm": "ed25519", "keyId": "k1", "path": "catalog.sig" } }""";
        var parser = new AiRepositoryV2DocumentParser(new AiRepositorySchemaValidator(Path.Combine(AppContext.BaseDirectory, "Assets", "Ai", "Schemas", "V2")));

        var result = parser.ParseCatalog(Encoding.UTF8.GetBytes(json));

        Assert.Equal(withBeta, result.Success);
        // Beta comes from Channel(2), so revision 2 tells it apart from stable's revision 1.
        if (withBeta) Assert.Equal(2, result.Value!.Beta.SnapshotRevision);
        else Assert.Equal(AiRepositoryV2Error.CatalogSchemaInvalid, result.Failure!.Code);
    }
}
