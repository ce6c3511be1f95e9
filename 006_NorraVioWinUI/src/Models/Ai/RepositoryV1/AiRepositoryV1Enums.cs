/*
 * Defines version-one repository vocabularies for AI packages: architecture, platform, model and
 * package types, file roles, lifecycle, release channel, recommendation tier, runtime backend and
 * runtime family. Each is numbered from zero in declaration order.
 */
namespace NorraVio.WinUI.Models.Ai.RepositoryV1;

public enum AiArchitectureV1
{
    X64,
    Arm64,
}

public enum AiModelTypeV1
{
    Llm,
    Vision,
    SpeechToText,
    ImageGeneration,
    MusicGeneration,
    TextToSpeech,
}

public enum AiPackageFileRoleV1
{
    Entrypoint,
    Model,
    VisionProjector,
    TextEncoder,
    Vae,
    Tokenizer,
    Library,
    Dependency,
    PromptInstructor,
    Config,
    Auxiliary,
}

public enum AiPackageLifecycleStatusV1
{
    Active,
    Deprecated,
    Revoked,
}

public enum AiPackageReleaseChannelV1
{
    Test,
    Beta,
    Stable,
}

public enum AiPackageTypeV1
{
    Runtime,
    Model,
    PromptInstructor,
}

public enum AiPlatformV1
{
    Windows,
    Linux,
    Macos,
}

public enum AiRecommendationTierV1
{
    Preferred,
    Alternative,
    Specialized,
    /// <summary>
    /// Recommended equals Preferred (0), so the two compare equal and ToString may report either
    /// name.
    /// </summary>
    Recommended = Preferred
}

public enum AiRuntimeBackendV1
{
    Cpu,
    Cuda,
    Vulkan,
    Rocm,
    Sycl,
    Metal,
}

public enum AiRuntimeFamilyV1
{
    LlamaCpp,
    WhisperCpp,
    StableDiffusionCpp,
    AcestepCpp,
    Chatterbox,
}
