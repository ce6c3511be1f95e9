/*
 * Maps navigation tags and context scopes to an area kind, and maps an area and a theme role to a
 * resource key or to a solid brush built from fixed hex colors. Tags are normalized before
 * matching, and unknown tags or scopes fall back to Workspace. Brush combines one base color per
 * area with an opacity chosen by role, while ForegroundBrush uses a separate palette at full
 * opacity.
 */
using Windows.UI;
using Microsoft.UI.Xaml.Media;
using NorraVio.WinUI.Models;

namespace NorraVio.WinUI.Services;

public static class AreaThemeService
{
    /// <summary>
    /// Example: "StudentWorkPage" normalizes to "studentwork", which has no case and gives
    /// Workspace, while "Student-WorkPage" gives "student-work" and Evaluation; null becomes "" and
    /// gives Workspace.
    /// </summary>
    public static AppAreaKind FromTag(string? tag)
        => Normalize(tag) switch
        {
            "classroom" => AppAreaKind.Classroom,
            "sequence" => AppAreaKind.Sequence,
            "lesson" => AppAreaKind.Lesson,
            "materials" or "material" => AppAreaKind.Materials,
            "worksheet" or "worksheets" => AppAreaKind.Worksheets,
            "evaluation" or "student-work" => AppAreaKind.Evaluation,
            "settings" => AppAreaKind.Settings,
            "home" => AppAreaKind.Home,
            _ => AppAreaKind.Workspace
        };

    /// <summary>
    /// Only six scope kinds map to named areas, so Home and Settings can never come from a scope.
    /// </summary>
    public static AppAreaKind FromScope(ContextScopeKind scopeKind)
        => scopeKind switch
        {
            ContextScopeKind.Classroom => AppAreaKind.Classroom,
            ContextScopeKind.Sequence => AppAreaKind.Sequence,
            ContextScopeKind.Lesson => AppAreaKind.Lesson,
            ContextScopeKind.Material => AppAreaKind.Materials,
            ContextScopeKind.Worksheet => AppAreaKind.Worksheets,
            ContextScopeKind.Evaluation => AppAreaKind.Evaluation,
            _ => AppAreaKind.Workspace
        };

    /// <summary>
    /// Example: Lesson with ContextSection gives "AreaLessonContextSectionBrush"; an unmatched role
    /// falls back to the BackgroundBrush suffix.
    /// </summary>
    public static string ResourceKey(AppAreaKind area, AreaThemeRole role)
    {
        var areaName = area switch
        {
            AppAreaKind.Classroom => "Classroom",
            AppAreaKind.Sequence => "Sequence",
            AppAreaKind.Lesson => "Lesson",
            AppAreaKind.Materials => "Materials",
            AppAreaKind.Worksheets => "Worksheets",
            AppAreaKind.Evaluation => "Evaluation",
            AppAreaKind.Home => "Home",
            AppAreaKind.Settings => "Settings",
            _ => "Workspace"
        };
        var roleName = role switch
        {
            AreaThemeRole.Background => "BackgroundBrush",
            AreaThemeRole.NavigationUnderlay => "NavigationUnderlayBrush",
            AreaThemeRole.ContextSection => "ContextSectionBrush",
            AreaThemeRole.ContextItemAccent => "ContextItemAccentBrush",
            AreaThemeRole.AccentStrong => "AccentStrongBrush",
            _ => "BackgroundBrush"
        };

        return $"Area{areaName}{roleName}";
    }

    public static Brush Brush(AppAreaKind area, AreaThemeRole role)
    {
        var (hex, opacity) = Resolve(area, role);
        // Transparency comes from the brush Opacity; the color's own alpha stays 255.
        return new SolidColorBrush(ToColor(hex)) { Opacity = opacity };
    }

    public static Brush ForegroundBrush(AppAreaKind area)
        => new SolidColorBrush(ToColor(area switch
        {
            AppAreaKind.Classroom => "#8F2B2B",
            AppAreaKind.Sequence => "#245A35",
            AppAreaKind.Lesson => "#6B4B20",
            AppAreaKind.Materials => "#59408A",
            AppAreaKind.Worksheets => "#245B83",
            AppAreaKind.Evaluation => "#73510A",
            _ => "#374151"
        }));

    private static (string Hex, double Opacity) Resolve(AppAreaKind area, AreaThemeRole role)
    {
        var hex = area switch
        {
            AppAreaKind.Classroom => "#E88F8F",
            AppAreaKind.Sequence => "#8BCF9B",
            AppAreaKind.Lesson => "#D9BA78",
            AppAreaKind.Materials => "#BBA2E8",
            AppAreaKind.Worksheets => "#8DBDEB",
            AppAreaKind.Evaluation => "#D9A531",
            _ => "#E5E7EB"
        };
        // Workspace, Home and Settings have no color case of their own, so they share the default
        // color and get the higher opacities, such as 0.08 instead of 0.025 for Background.
        var strongEnvironment = area is AppAreaKind.Workspace or AppAreaKind.Home or AppAreaKind.Settings;
        var opacity = role switch
        {
            AreaThemeRole.Background => strongEnvironment ? 0.08 : 0.025,
            AreaThemeRole.NavigationUnderlay => strongEnvironment ? 0.12 : 0.055,
            AreaThemeRole.ContextSection => strongEnvironment ? 0.14 : 0.045,
            AreaThemeRole.ContextItemAccent => strongEnvironment ? 0.28 : 0.18,
            AreaThemeRole.AccentStrong => 1.0,
            _ => 1.0
        };
        return (hex, opacity);
    }

    private static string Normalize(string? value)
        => (value ?? string.Empty).Replace("Page", string.Empty, StringComparison.OrdinalIgnoreCase).Trim().ToLowerInvariant();

    private static Color ToColor(string hex)
    {
        // Expects six hex digits after an optional '#'; alpha is fixed at 255 and a shorter string
        // throws. Example: "#245A35" gives bytes 36, 90 and 53.
        var value = hex.TrimStart('#');
        return Color.FromArgb(255,
            Convert.ToByte(value[..2], 16),
            Convert.ToByte(value.Substring(2, 2), 16),
            Convert.ToByte(value.Substring(4, 2), 16));
    }
}
