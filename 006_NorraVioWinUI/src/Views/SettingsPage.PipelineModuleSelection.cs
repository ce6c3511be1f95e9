using Microsoft.UI.Xaml;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using NorraVio.Models;
using NorraVio.WinUI.Services;
using NorraVio.WinUI.Services.Ai;
using NorraVio.WinUI.Services.Ai.Runtime;
using NorraVio.WinUI.Services.Audio;
using NorraVio.WinUI.Services.Startup;
using NorraVio.WinUI.Services.Privacy;
using NorraVio.WinUI.ViewModels;
using System.Threading;
using System.Threading.Tasks;
using NorraVio.WinUI.Models.Ai.Runtime;
using NorraVio.WinUI.Models.Startup;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.Extensions.DependencyInjection;
using System.Collections.ObjectModel;
using NorraVio.WinUI.Views.Windows;

namespace NorraVio.WinUI.Views;

public sealed partial class SettingsPage
{
    private async void PipelinePrimaryAction_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: { } tag } || tag.ToString() is not string kindText)
        {
            return;
        }

        // Tag must hold an AiPipelineKind member name; any other text throws from Enum.Parse
        // inside this async void handler.
        var kind = Enum.Parse<AiPipelineKind>(kindText);
        var module = ViewModel.PreferredModuleForPipelineKind(kind);
        // Cloud providers and kinds with no preferred module go to the AI settings dialog instead
        // of selecting a local installation.
        if (module is null || ViewModel.UsesCloudProvider(kind))
        {
            await ShowAiSettingsAsync();
            return;
        }

        var candidate = GetInstalledCandidate(module);
        // With no installed candidate, module management opens so the user can install one.
        if (candidate is null)
        {
            await ShowModuleManagementDialogAsync(kind);
            return;
        }

        try
        {
            if (module.CommunicationContract == AiConnectorCommunicationContract.OpenAiCompatibleHttp)
            {
                // Only OpenAI-compatible HTTP modules carry a llama.cpp default device; when the
                // store drops a device that does not fit the candidate, the view model's copy is
                // cleared to match.
                var changed = await NorraVio.WinUI.Services.Ai.LlamaCpp.LlamaCppManagedRuntimeStore
                    .DiscardWrongModelDefaultDeviceForCandidateAsync(candidate, ViewModel.LlamaCppDefaultDevice, default);
                if (changed) ViewModel.ClearLlamaCppDefaultDevice();
            }
            // The candidate is selected before the reload so that the reloaded text configuration
            // picks up the new version.
            NorraVio.WinUI.Services.Ai.Runtime.AiInstalledModuleRegistry.SelectPreferredCandidateForModule(
                module.Kind, candidate.ModuleVersion);
            await ViewModel.ReloadTextAiConfigurationAsync();
        }
        catch (Exception error)
        {
            ViewModel.SetStatus("Installation selection failed: " + error.Message);
        }
    }
}
