/*
 * A filter on material type and task kind is paired with validation of a structured draft against
 * its originating request.
 */
using NorraVio.WinUI.Models.Ai;
using NorraVio.WinUI.Models.Ai.Structured;
using NorraVio.WinUI.Models.Ai.Validation;

namespace NorraVio.WinUI.Services.Ai.Validation;

public interface IAiOutputQualityGuardrail
{
    bool CanValidate(string materialType, string taskKind);
    AiOutputQualityGuardrailResult Validate(AiStructuredMaterialOutput draft, AiTaskRequest request);
}
