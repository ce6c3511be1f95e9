using NorraVio.WinUI.Models.Ai.Runtime;
using NorraVio.WinUI.Services.Ai.RepositoryContracts;
using NorraVio.Models;

namespace NorraVio.WinUI.Services.Ai.Runtime;

/// <summary>
/// Small pure policy helpers shared by the capability UI.
/// Automatic ownership requires every user-bearing layer to be explicitly managed:
/// the selected provider, runtime mode, executable artifact, default text model
/// artifact, and any served model identity.
/// </summary>
public static class AiCapabilityManagementAuthority
{
    public static AiCapabilityManagementMode EffectiveMode(MachineAiConfiguration config, TaiAbility ability)
    {
        // Image understanding has no classification of its own; it is classified through the text
        // key, so both abilities always resolve to the same mode.
        var text = ability == TaiAbility.UnderstandImages ? TaiAbility.CreateAndEditText.ToString() : ability.ToString();
        // Any user-owned layer forces Manual before the stored choice is read, so a persisted Auto
        // cannot hide a manual runtime mode, path override or non-repository text route.
        if (text == TaiAbility.CreateAndEditText.ToString() &&
            ((HasEffectiveText(config) && !IsRepositoryOwned(config)) ||
             config.Runtime.Mode == MachineAiRuntimeMode.Manual ||
             config.LlamaCppSettings.ExecutablePathSource == LocalPathSource.ManualOverride ||
             config.LlamaCppSettings.DefaultModelPathSource == LocalPathSource.ManualOverride))
        {
            return AiCapabilityManagementMode.Manual;
        }
        // A stored choice is honored only once none of the Manual conditions above applies.
        if (config.CapabilityManagementModes.TryGetValue(text, out var configured)) return configured;
        // Abilities other than text and images default to Auto when nothing is stored.
        if (text != TaiAbility.CreateAndEditText.ToString()) return AiCapabilityManagementMode.Auto;

        // Fresh/default repository continuity is automatic. Any persisted local
        // runtime path, model path, or served model name implies the user owns it
        // unless the text settings explicitly describe the repository-owned axes.
        var effective = config.LlamaCppSettings;
        var hasUserRuntime = !string.IsNullOrWhiteSpace(effective.ExecutablePath) ||
            !string.IsNullOrWhiteSpace(effective.DefaultModelPath) ||
            !string.IsNullOrWhiteSpace(config.LocalHttpModelName);
        var repositoryOwned = config.Runtime.Mode == MachineAiRuntimeMode.Auto &&
            effective.ExecutablePathSource == LocalPathSource.ManagedRepository &&
            effective.DefaultModelPathSource == LocalPathSource.ManagedRepository;
        // Example: a stored executable path with Runtime.Mode Auto but ExecutablePathSource not
        // ManagedRepository gives Manual; the same path with both sources ManagedRepository gives
        // Auto.
        return hasUserRuntime && !repositoryOwned ? AiCapabilityManagementMode.Manual : AiCapabilityManagementMode.Auto;
    }

    public static void PersistClassification(MachineAiConfiguration config)
    {
        // Writes the current result for every ability, overwriting earlier entries, so later reads
        // return the stored value instead of re-deriving from paths.
        foreach (var ability in Enum.GetValues<TaiAbility>()) config.CapabilityManagementModes[ability.ToString()] = EffectiveMode(config, ability);
    }

    /// <summary>
    /// All four axes must match; a single manual layer makes the configuration user-owned.
    /// </summary>
    public static bool IsRepositoryOwned(MachineAiConfiguration config) =>
        config.SelectedProvider == "ControlledLlamaCppServer" &&
        config.Runtime.Mode == MachineAiRuntimeMode.Auto &&
        config.LlamaCppSettings.ExecutablePathSource == LocalPathSource.ManagedRepository &&
        config.LlamaCppSettings.DefaultModelPathSource == LocalPathSource.ManagedRepository;

    /// <summary>
    /// A llama.cpp route needs both the executable and the default model; an HTTP route needs only
    /// a model name.
    /// </summary>
    public static bool HasEffectiveText(MachineAiConfiguration config) =>
        (config.SelectedProvider == "ControlledLlamaCppServer" &&
            !string.IsNullOrWhiteSpace(config.LlamaCppSettings.ExecutablePath) &&
            !string.IsNullOrWhiteSpace(config.LlamaCppSettings.DefaultModelPath)) ||
        (config.SelectedProvider == "LocalHttpApi" &&
            !string.IsNullOrWhiteSpace(config.LocalHttpModelName));

    public static string DescribeEffectiveText(MachineAiConfiguration config)
    {
        if (config.SelectedProvider == "LocalHttpApi")
        {
            return "Runtime: configured HTTP service\nModel: " + config.LocalHttpModelName;
        }

        // Only CUDA gets a custom label; other backends show their enum name.
        return "Runtime: llama.cpp (" + (config.Runtime.Backend == MachineAiBackend.Cuda ? "CUDA" : config.Runtime.Backend.ToString()) + ")" +
            "\nModel: " + Path.GetFileNameWithoutExtension(config.LlamaCppSettings.DefaultModelPath);
    }

    /// <summary>
    /// For text and image understanding, a configured text route replaces the
    /// inventory or catalog details with its management mode and the effective
    /// runtime and model. Other abilities keep the given details unchanged.
    /// </summary>
    public static string DescribeDisplayedComponents(MachineAiConfiguration config, TaiAbility ability, string inventoryOrCatalogDetails)
    {
        // Without an effective text route, the catalog details are shown even for text and images.
        if (ability is not TaiAbility.CreateAndEditText and not TaiAbility.UnderstandImages || !HasEffectiveText(config))
        {
            return inventoryOrCatalogDetails;
        }
        return $"Management: {EffectiveMode(config, ability)}\n{DescribeEffectiveText(config)}";
    }
}

public sealed class AiCapabilityManagementChoice
{
    public AiCapabilityManagementChoice(AiCapabilityManagementMode effectiveMode)
    {
        EffectiveMode = effectiveMode;
        DesiredMode = effectiveMode;
    }

    public AiCapabilityManagementMode EffectiveMode { get; }
    public AiCapabilityManagementMode DesiredMode { get; set; }
    /// <summary>
    /// Pending stays true until a new choice is built from the applied mode; setting DesiredMode
    /// back to EffectiveMode clears it.
    /// </summary>
    public bool IsPending => DesiredMode != EffectiveMode;
}

public sealed record AiInstallationManagerCapabilityState(
    AiCapabilityInstallRow Capability,
    AiCapabilityManagementMode EffectiveManagementMode,
    AiCapabilityManagementMode DesiredManagementMode,
    bool Enabled,
    bool ManagementEnabled,
    bool Pending,
    string EngineLabel,
    string EngineDetails,
    string ModelLabel,
    string ModelDetails)
{
    public bool EngineHealthy { get; init; }
    public bool ModelHealthy { get; init; }
}
