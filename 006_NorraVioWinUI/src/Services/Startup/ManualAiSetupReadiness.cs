namespace NorraVio.WinUI.Services.Startup;

/// <summary>
/// Separates an explicitly selected manual service choice from its completed configuration test.
/// Verification must complete before the caller records setup readiness.
/// </summary>
public static class ManualAiSetupReadiness
{
    /// <summary>
    /// Any mode other than "Manual", after trimming and ignoring case, is ready at once; a null
    /// mode also counts as not manual.
    /// </summary>
    public static bool IsReady(string selectedMode, bool verifiedAndSaved)
        => !string.Equals(selectedMode?.Trim(), "Manual", StringComparison.OrdinalIgnoreCase)
           || verifiedAndSaved;
}
