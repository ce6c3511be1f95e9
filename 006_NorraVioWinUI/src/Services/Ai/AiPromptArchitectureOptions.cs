namespace NorraVio.WinUI.Services.Ai;

/// <summary>
/// Feature switches of the prompt architecture, read from AppContext switches named
/// "NorraVio.&lt;property&gt;" (App sets them at startup). An unset switch keeps the profile on;
/// only the comparison diagnostics are off unless switched on.
/// </summary>
public static class AiPromptArchitectureOptions
{
    public static bool EnableMaterialPromptProfiles => Read(nameof(EnableMaterialPromptProfiles), true);
    public static bool EnableCreateTextPromptProfile => Read(nameof(EnableCreateTextPromptProfile), true);
    public static bool EnableFillInTheGapPromptProfile => Read(nameof(EnableFillInTheGapPromptProfile), true);
    public static bool EnableMatchingPromptProfile => Read(nameof(EnableMatchingPromptProfile), true);
    public static bool EnableMultipleChoicePromptProfile => Read(nameof(EnableMultipleChoicePromptProfile), true);
    public static bool EnableQuestionsToTextPromptProfile => Read(nameof(EnableQuestionsToTextPromptProfile), true);
    public static bool EnableSummaryPromptContract => Read(nameof(EnableSummaryPromptContract), true);
    public static bool EnableTypedGapFillModes => Read(nameof(EnableTypedGapFillModes), true);
    public static bool EnablePromptProfileComparisonDiagnostics => Read(nameof(EnablePromptProfileComparisonDiagnostics), false);

    private static bool Read(string name, bool defaultValue)
        => AppContext.TryGetSwitch("NorraVio." + name, out var enabled) ? enabled : defaultValue;
}
