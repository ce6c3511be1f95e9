using Microsoft.UI.Xaml;
using NorraVio.WinUI.Models.Ai.Runtime;

namespace NorraVio.WinUI.ViewModels;

/// <summary>
/// One pipeline card of the Settings page. SelectedMode holds the display text of a mode
/// ("Manual local endpoint"); ToPreferenceMode turns it into the name stored in AiPipelinePreferences.
/// </summary>
public sealed class AiPipelineCardViewModel : ViewModelBase
{
    private const string ManualLocalEndpointText = "Manual local endpoint";

    private string _selectedMode = "Automatic";
    private string _selectedProviderDisplayName = string.Empty;

    public AiPipelineKind Kind { get; set; }

    public string SelectedMode
    {
        get => _selectedMode;
        set
        {
            if (SetProperty(ref _selectedMode, value))
            {
                RaisePropertyChanged(nameof(ProviderSelectorVisibility));
            }
        }
    }

    public string SelectedProviderDisplayName
    {
        get => _selectedProviderDisplayName;
        set => SetProperty(ref _selectedProviderDisplayName, value);
    }

    /// <summary>
    /// The concrete provider selector only applies to the LLM and audio cards in manual local endpoint
    /// mode; the setters in SettingsViewModel force that mode when a provider is picked.
    /// </summary>
    public Visibility ProviderSelectorVisibility
        => Kind is AiPipelineKind.LargeLanguageModel or AiPipelineKind.AudioSpeech && SelectedMode == ManualLocalEndpointText
            ? Visibility.Visible
            : Visibility.Collapsed;

    public static AiPipelineCardViewModel FromSummary(AiPipelineStatusSummary summary)
    {
        return new AiPipelineCardViewModel
        {
            Kind = summary.Kind,
            SelectedMode = ToModeText(summary.Mode),
            SelectedProviderDisplayName = summary.ConcreteProviderDisplayName
        };
    }

    public static string ToPreferenceMode(string? selectedMode)
    {
        return selectedMode switch
        {
            "NorraVio Cloud" => "NorraVioCloud",
            ManualLocalEndpointText => "ManualLocalEndpoint",
            "External API" => "ExternalApi",
            _ => "Automatic"
        };
    }

    private static string ToModeText(AiPipelineMode mode)
    {
        return mode switch
        {
            AiPipelineMode.NorraVioCloud => "NorraVio Cloud",
            AiPipelineMode.ManualLocalEndpoint => ManualLocalEndpointText,
            AiPipelineMode.ExternalApi => "External API",
            _ => "Automatic"
        };
    }
}
