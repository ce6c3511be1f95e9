/*
 * Defines the model catalog's capability and install-state enums. InstalledReady is an alias of
 * Installed (1), so both names compare equal.
 */
using NorraVio.WinUI.Models;
using System.Text.Json.Serialization;

namespace NorraVio.WinUI.Models.ModelCatalog;

public enum ModelCapability
{
    TextGeneration,
    VisionUnderstanding,
    SpeechTranscription,
}

public enum ModelInstallState
{
    Missing,
    Installed,
    UnknownLocalModel,
    CustomPath,
    MissingFile,
    Invalid,
    IncompleteDownload,
    LegacyInstalled,
    InstalledReady = Installed,
}
