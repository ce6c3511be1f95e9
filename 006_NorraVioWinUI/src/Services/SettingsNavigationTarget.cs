/*
 * Names where settings navigation lands: Default, which is 0, or the student vault export.
 */
namespace NorraVio.WinUI.Services;

public enum SettingsNavigationTarget
{
    Default,
    StudentVaultExport,
}
