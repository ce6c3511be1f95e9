/*
 * Names six repository contract kinds; Model is zero, the default value.
 */
namespace SoldeRen.Repository.Contracts.Detection;

public enum RepositoryContractKind
{
    Model,

    Runtime,

    Catalog,

    ModelSelectionPolicy,

    PromptInstructorsPolicy,

    Publication
}
