/*
 * Decides the model requirement for a task synchronously from the request, the prompt package, the
 * context bundle and the provider options.
 */
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Models.Ai;
using NorraVio.WinUI.Models.Ai.Runtime;

namespace NorraVio.WinUI.Services.Ai.Runtime;

public interface IAiModelRoutingPolicy
{
    ModelRequirement Resolve(
        AiTaskRequest request,
        PromptPackage promptPackage,
        ContextBundle contextBundle,
        AiProviderOptions options);
}
