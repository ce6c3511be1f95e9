/*
 * Runs fixed consistency checks on the creative wizard registry and the workload enum. The first
 * failed check throws InvalidOperationException with that check's message; if all pass, one
 * success line is returned.
 */
using NorraVio.WinUI.Models.Ai.Runtime;
using NorraVio.WinUI.Models.Creative;

namespace NorraVio.WinUI.Services.Creative;

public static class CreativeStudioSmokeChecks
{
    public static IReadOnlyList<string> Run()
    {
        var results = new List<string>();
        var registry = new CreativeWizardRegistry();
        var wizards = registry.GetAll();
        // Single throws if the id is missing or listed twice, so a registry that drops or
        // duplicates a wizard also fails here.
        Require(wizards.Single(x => x.Id == "create-image").RequiredCapability == CreativeCapability.ImageGeneration, "Image wizard must request Creative Image.");
        Require(wizards.Single(x => x.Id == "text-to-speech").RequiredCapability == CreativeCapability.TextToSpeech, "TTS wizard must request Creative TTS.");
        Require(wizards.Single(x => x.Id == "song").RequiredCapability == CreativeCapability.MusicGeneration, "Song wizard must request Creative Music.");
        Require(wizards.Single(x => x.Id == "poetry").RequiredCapability == CreativeCapability.None, "Poetry must not require a Creative package.");
        Require(wizards.Single(x => x.Id == "presentation").RequiredCapability == CreativeCapability.None, "Presentation must not require FLUX.");
        // Any wizard id containing "video", in any letter case, fails this check.
        Require(wizards.All(x => !x.Id.Contains("video", StringComparison.OrdinalIgnoreCase)), "Video must not be present in Creative V1.");
        Require(
            Enum.IsDefined(typeof(EldeNorWorkloadKind), EldeNorWorkloadKind.ImageGeneration) &&
            Enum.IsDefined(typeof(EldeNorWorkloadKind), EldeNorWorkloadKind.TextToSpeech) &&
            Enum.IsDefined(typeof(EldeNorWorkloadKind), EldeNorWorkloadKind.MusicGeneration),
            "Creative heavy workloads must be known by the shared runtime coordinator.");
        // Reached only when every check has passed, so the returned list always holds just this
        // one entry.
        results.Add("Creative registry, explicit capability semantics, and central workload declarations verified.");
        return results;
    }

    private static void Require(bool condition, string message)
    {
        if (!condition)
        {
            throw new InvalidOperationException(message);
        }
    }
}
