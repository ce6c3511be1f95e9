/*
 * Immutable outcome record: a success flag, a nullable configuration, a code and message, and a
 * legacy-migration flag.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NorraVio.WinUI.Models.Ai.Runtime;

public sealed record MachineAiConfigurationInitializationResult(
    bool Success,
    MachineAiConfiguration? Configuration,
    string Code,
    string Message,
    bool MigratedFromLegacy);
