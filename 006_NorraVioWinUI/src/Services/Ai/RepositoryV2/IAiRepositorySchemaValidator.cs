/*
 * Checks catalog, snapshot and package JSON documents, and each check returns a failure value.
 */
using System.Text.Json.Nodes;

namespace NorraVio.WinUI.Services.Ai.RepositoryV2;

public interface IAiRepositorySchemaValidator
{
    AiRepositoryV2Failure ValidateCatalog(JsonNode document);
    AiRepositoryV2Failure ValidateSnapshot(JsonNode document);
    AiRepositoryV2Failure ValidatePackage(JsonNode document);
}
