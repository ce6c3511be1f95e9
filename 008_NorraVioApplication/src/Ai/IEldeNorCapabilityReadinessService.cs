/*
 * Assesses one capability against a request context, yielding the assessment type CanRun also
 * returns.
 */
namespace NorraVio.Application.Ai;

public interface IEldeNorCapabilityReadinessService
{
    EldeNorCapabilityAssessment Assess(EldeNorCapability capability, EldeNorCapabilityRequestContext requestContext);
}
