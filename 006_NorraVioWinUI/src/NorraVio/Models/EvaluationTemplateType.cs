/*
 * ExpectationHorizon is the only member, so it is also the default value 0.
 */
namespace NorraVio.Models;

public enum EvaluationTemplateType
{
    ExpectationHorizon
}
