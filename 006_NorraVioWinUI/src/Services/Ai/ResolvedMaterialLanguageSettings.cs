/*
 * Positional record holding three language codes, three matching language strings, an override
 * code for each, and the resolution source; equality compares all ten by value.
 */
using System.Text.Json;

namespace NorraVio.WinUI.Services.Ai;

public sealed record ResolvedMaterialLanguageSettings(
    string YourLanguageCode,
    string StudentInstructionLanguageCode,
    string TargetLanguageCode,
    string YourLanguage,
    string StudentInstructionLanguage,
    string TargetLanguage,
    string YourLanguageCodeOverride,
    string StudentInstructionLanguageCodeOverride,
    string TargetLanguageCodeOverride,
    string ResolutionSource);
