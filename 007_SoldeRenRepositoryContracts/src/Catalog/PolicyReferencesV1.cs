/*
 * Groups two required policy references, each holding only a SHA-256 string, which is fixed once
 * initialized.
 */
namespace SoldeRen.Repository.Contracts.Catalog;

public sealed class PolicyReferencesV1
{
    public required PolicyArtifactReferenceV1 ModelSelection { get; init; }

    public required PolicyArtifactReferenceV1 PromptInstructors { get; init; }
}

public sealed class PolicyArtifactReferenceV1
{
    public required string Sha256 { get; init; }
}
