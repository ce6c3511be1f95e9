/*
 * Two source providers; Huggingface is zero, so it is the default.
 */
namespace SoldeRen.Repository.Contracts.Enums;

public enum PrimarySourceProviderV1
{
    Huggingface,

    Github
}
