/*
 * Declares two immutable records with value equality: a success flag with a message, and a role
 * paired with a path.
 */
using System.IO;
using System.Text.Json;
using NorraVio.WinUI.Services;

namespace NorraVio.WinUI.Services.Ai.Runtime;

public sealed record TextAiSetupResult(bool Success, string Message);

public sealed record TextAiModelAssignment(string Role, string Path);
