using NorraVio.WinUI.Models.Ai;

namespace NorraVio.WinUI.Services.Ai.Prompting.Profiles;

/// <summary>
/// One prompt profile per task family.
/// Adding a new task type should usually mean adding one profile, not editing the old premium prompt again.
/// </summary>
public interface IMaterialTaskPromptProfile
{
    /// <summary>
    /// Identifier of the profile, used to tell profiles apart.
    /// </summary>
    string Id { get; }

    /// <summary>
    /// Decides whether this profile owns the request; a request should be claimed by one profile
    /// only.
    /// </summary>
    bool CanHandle(AiTaskRequest request, PromptBuildContext context);

    MaterialPromptSpec BuildPromptSpec(AiTaskRequest request, PromptBuildContext context);
}
