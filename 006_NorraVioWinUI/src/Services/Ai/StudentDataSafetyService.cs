using NorraVio.Models.Privacy;
using NorraVio.WinUI.Models.Ai;

namespace NorraVio.WinUI.Services.Ai;

/// <summary>
/// Decides, before any context is built, whether a request may carry student data to the local
/// AI. Raw student input and sensitive support data never go; other student data goes only after
/// a completed Privacy Pass and with the request's explicit permission.
/// </summary>
public sealed class StudentDataSafetyService
{
    private readonly AiProcessingPolicyService _policyService = new();

    public StudentDataSafetyDecision ValidateAiRequest(AiTaskRequest request, AiProviderOptions options)
    {
        if (!request.ContainsStudentData && !request.ContainsRawStudentInput && !request.ContainsSensitiveStudentSupportData)
        {
            return Allow("NoStudentData");
        }

        if (request.ContainsRawStudentInput)
        {
            return Block("RawStudentInput", "Raw student input cannot be sent to AI. Run the Privacy Pass first and use the filtered text.");
        }

        if (request.ContainsSensitiveStudentSupportData)
        {
            return Block("SensitiveSupportData", "This content contains sensitive student support data and cannot be sent to AI.");
        }

        var privacyPassRequired = _policyService.NormalizeMode(options.AiProcessingMode) is "ControlledLlamaCppServer" or "ControlledLocalRunner"
            ? options.RequirePrivacyPassForControlledLocalRunnerStudentAi
            : options.RequirePrivacyPassForApiStudentAi;
        if (privacyPassRequired && (!request.PrivacyPassCompleted || string.IsNullOrWhiteSpace(request.PrivacyPassReportId)))
        {
            return Block("PrivacyPassMissing", "Student data can only be sent to AI after the Privacy Pass has been completed.");
        }

        if (!request.AllowStudentDataEldeNor)
        {
            return Block("StudentDataNotAllowed", "Student data is not enabled for this AI task.");
        }

        return Allow("StudentDataAfterPrivacyPass");
    }

    private static StudentDataSafetyDecision Allow(string reason)
        => new() { Allowed = true, Reason = reason };

    private static StudentDataSafetyDecision Block(string reason, string userMessage)
        => new() { Allowed = false, Reason = reason, UserMessage = userMessage };
}
