/*
 * Carries an evaluation template plus flags saying whether it was newly created or replaced one.
 */
using NorraVio.Models;
using NorraVio.Repositories;

namespace NorraVio.Services;

public sealed class ExpectationTemplateResult
{
    public EvaluationTemplate Template { get; init; } = new();
    public bool CreatedNew { get; init; }
    public bool ReplacedExisting { get; init; }
}
