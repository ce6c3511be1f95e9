using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using NorraVio.WinUI.Models.Ai;
using NorraVio.WinUI.Models.Ai.Runtime;
using NorraVio.WinUI.Services.Ai.Runtime;

namespace NorraVio.WinUI.Views;

/// <summary>
/// The AI tool rows read a diagnostics row catalogue and module kinds that no part of the app
/// declares, and nothing calls RebuildAiToolPanel; kept out of the build.
/// </summary>
public sealed partial class SettingsPage
{
    private void RebuildAiToolPanel(AiModuleKind? filter = null)
    {
        // Clearing first keeps repeated rebuilds from stacking duplicate rows.
        AiToolPanel.Children.Clear();

        // Rows with a blank expected folder are skipped. A null filter keeps all three allowed
        // module kinds.
        var rows = AiRuntimeDiagnosticModels.BuildCanonicalRows()
            .Where(asset => !string.IsNullOrWhiteSpace(asset.ExpectedRelativeFolder)
                && (filter is null || asset.ModuleKind == filter.Value)
                && asset.ModuleKind is AiModuleKind.LlmText or AiModuleKind.Spiritual or AiModuleKind.Classroom);

        foreach (var row in rows)
        {
            AiToolPanel.Children.Add(CreateAiToolRow(
                row.Module,
                row.Dependency,
                ViewModel.AiHubPage.EvaluateDependencyAvailability(row.Dependency)));
        }
    }
}
