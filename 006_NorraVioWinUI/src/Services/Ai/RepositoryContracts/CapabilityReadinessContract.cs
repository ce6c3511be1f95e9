/*
 * Defines plain enums for the abilities an AI setup can offer and for the engine and model states,
 * which share the same three members.
 */
namespace NorraVio.WinUI.Services.Ai.RepositoryContracts;

/// <summary>Canonical generation-agnostic TaI abilities, deliberately independent from V1 roles.</summary>
public enum TaiAbility
{
    CreateAndEditText,
    UnderstandImages,
    UnderstandSpeech,
    CreateImages,
    CreateSpeech,
    CreateMusic,
    EvaluateStudentWorkImages,
}

public enum AiCapabilityEngineState
{
    Available,
    Installed,
    NeedsAttention,
}

public enum AiCapabilityModelState
{
    Available,
    Installed,
    NeedsAttention,
}
