/*
 * Holds one snapshot of repository contract bytes: catalog, signature, per-key model and runtime
 * payloads, model selection and prompt instructors. Each value is set from the constructor and can
 * be replaced through its setter.
 */
namespace NorraVio.WinUI.Services.Ai.RepositoryContracts;

public sealed class ContractsRepositoryLkgBytes(byte[]? catalog, byte[]? signature, IReadOnlyDictionary<string, byte[]> models, IReadOnlyDictionary<string, byte[]> runtimes, byte[]? modelSelection, byte[]? promptInstructors)
{
    public byte[]? Catalog { get; set; } = catalog;
    public byte[]? Signature { get; set; } = signature;
    public IReadOnlyDictionary<string, byte[]> Models { get; set; } = models;
    public IReadOnlyDictionary<string, byte[]> Runtimes { get; set; } = runtimes;
    public byte[]? ModelSelection { get; set; } = modelSelection;
    public byte[]? PromptInstructors { get; set; } = promptInstructors;
}
