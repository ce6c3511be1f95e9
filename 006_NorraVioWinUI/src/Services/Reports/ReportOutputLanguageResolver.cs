using NorraVio.WinUI.Services.Ai;

namespace NorraVio.WinUI.Services.Reports;

/// <summary>
/// Owns the report's highest-priority output language. An explicit instruction
/// in the immutable report contract -- including "use English for this report" --
/// overrides any saved classroom or global default; an explicitly declared global
/// or classroom language likewise precedes the always-available German fallback.
/// </summary>
public static class ReportOutputLanguageResolver
{
    /// <summary>
    /// An explicit language in the global instructions wins; otherwise the classroom language is
    /// resolved, with German as the fallback.
    /// </summary>
    public static string Resolve(string? classroomLanguage, string? safeGlobalInstructions)
        => AiLanguageCatalog.DetectExplicitOutputLanguage(safeGlobalInstructions)
            ?? AiLanguageCatalog.ResolveDisplayName(classroomLanguage, "German");
}
