/*
 * Carries validation outcomes. A result wraps a list of errors, each with a path, code and
 * message, and counts as valid only when that list is empty; ThrowIfInvalid turns a non-empty list
 * into an exception holding the same list.
 */
using System.Collections.Generic;
using System.Linq;

namespace SoldeRen.Repository.Contracts.Validation;

public sealed record ContractValidationError(string Path, string Code, string Message);

public sealed class ContractValidationResult
{
    /// <summary>
    /// Internal, so results can only be created inside this assembly.
    /// </summary>
    internal ContractValidationResult(IReadOnlyList<ContractValidationError> errors) => Errors = errors;

    public IReadOnlyList<ContractValidationError> Errors { get; }
    public bool IsValid => Errors.Count == 0;

    public void ThrowIfInvalid()
    {
        if (!IsValid)
            throw new RepositoryContractValidationException(Errors);
    }
}

public sealed class RepositoryContractValidationException : System.Exception
{
    public RepositoryContractValidationException(IReadOnlyList<ContractValidationError> errors)
        : base("Repository contract validation failed: " + string.Join("; ", errors.Select(e => $"{e.Path} [{e.Code}] {e.Message}")))
    {
        Errors = errors;
    }

    public IReadOnlyList<ContractValidationError> Errors { get; }
}
