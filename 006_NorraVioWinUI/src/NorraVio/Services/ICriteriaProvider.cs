/*
 * Declares a provider that answers an evaluation criteria request with a result.
 */
namespace NorraVio.Services;

public interface ICriteriaProvider
{
    EvaluationCriteriaResult Get(EvaluationCriteriaRequest request);
}
