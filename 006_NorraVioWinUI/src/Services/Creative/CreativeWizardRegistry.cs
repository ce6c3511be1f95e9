using NorraVio.WinUI.Models.Creative;

namespace NorraVio.WinUI.Services.Creative;

/// <summary>
/// The Creative V1 add-ons. Image, speech and song need a Creative package; poetry and
/// presentation run on the configured language model alone. Video is not part of V1.
/// </summary>
public sealed class CreativeWizardRegistry : ICreativeWizardRegistry
{
    private static readonly IReadOnlyList<CreativeWizardDefinition> Wizards =
    [
        new("create-image", "Create Image", "Generate an illustration for a lesson with the Creative Image add-on.", "image", CreativeCapability.ImageGeneration, 10, IsWorkflowImplemented: true),
        new("text-to-speech", "Text to Speech", "Read a text aloud as an audio file with the Creative TTS add-on.", "audio", CreativeCapability.TextToSpeech, 20, IsWorkflowImplemented: true),
        new("song", "Song", "Write and compose a learning song with the Creative Music add-on.", "song", CreativeCapability.MusicGeneration, 30, IsWorkflowImplemented: true),
        new("poetry", "Poetry", "Write a poem for the lesson topic with the local language model.", "poem", CreativeCapability.None, 40, IsWorkflowImplemented: true),
        new("presentation", "Presentation", "Draft presentation slides with the local language model.", "presentation", CreativeCapability.None, 50, IsWorkflowImplemented: true),
    ];

    public IReadOnlyList<CreativeWizardDefinition> GetAll() => Wizards;
}
