/*
 * Builds the list of Creative Add-on cards by taking every registered wizard in SortOrder,
 * assessing its required capability one at a time, and wrapping both in a card. LoadAsync uses
 * IsLoading to keep loads from overlapping and reports success or failure through StatusText. Each
 * card turns its definition and assessed status into display labels, and an unimplemented workflow
 * overrides the assessed availability.
 */
using System.Collections.ObjectModel;
using NorraVio.WinUI.Models.Creative;
using NorraVio.WinUI.Services.Creative;

namespace NorraVio.WinUI.ViewModels;

public sealed class CreativeStudioViewModel : ViewModelBase
{
    private readonly ICreativeWizardRegistry _registry;
    private readonly ICreativeCapabilityResolver _capabilities;
    private bool _isLoading;
    /// <summary>
    /// Shown until the first LoadAsync finishes.
    /// </summary>
    private string _statusText = "Choose a Creative Add-on. Optional models are managed by the central Installation Manager.";

    public ObservableCollection<CreativeAddonCardViewModel> Addons { get; } =
        new();

    public CreativeStudioViewModel(
        ICreativeWizardRegistry registry,
        ICreativeCapabilityResolver capabilities)
    {
        _registry = registry;
        _capabilities = capabilities;
    }

    public string StatusText
    {
        get => _statusText;
        private set => SetProperty(ref _statusText, value);
    }

    public bool IsLoading
    {
        get => _isLoading;
        private set => SetProperty(ref _isLoading, value);
    }

    public async Task LoadAsync()
    {
        // A call made while a load is running returns at once, without waiting for that load.
        if (IsLoading) return;
        IsLoading = true;
        try
        {
            // Clearing comes first, so if an assessment throws, Addons keeps only the cards added
            // before it. With three wizards where the second assessment fails, one card remains
            // and the failure text is shown.
            Addons.Clear();
            foreach (var wizard in _registry.GetAll().OrderBy(item => item.SortOrder))
            {
                var status = await _capabilities.AssessAsync(wizard.RequiredCapability);
                Addons.Add(new CreativeAddonCardViewModel(wizard, status));
            }
            StatusText = "Creative Add-on status is synchronized with the installed package inventory.";
        }
        catch
        {
            StatusText = "Creative package status could not be refreshed. Existing tools remain available.";
        }
        finally
        {
            // Reset in finally so that a later call can load again after a failure.
            IsLoading = false;
        }
    }

    /// <summary>
    /// Reads the pipeline from the status assessed during the last load; nothing is assessed again.
    /// </summary>
    public Models.Ai.Runtime.AiPipelineKind InstallationPipelineFor(
        CreativeAddonCardViewModel addon)
        => addon.Status.Pipeline;
}

public sealed class CreativeAddonCardViewModel : ViewModelBase
{
    public CreativeAddonCardViewModel(
        CreativeWizardDefinition definition,
        CreativeCapabilityStatus status)
    {
        Definition = definition;
        Status = status;
    }

    public CreativeWizardDefinition Definition { get; }
    public CreativeCapabilityStatus Status { get; }
    public string DisplayName => Definition.DisplayName;
    public string Description => Definition.Description;
    public bool IsWorkflowImplemented => Definition.IsWorkflowImplemented;
    /// <summary>
    /// "Coming soon" takes priority over any availability, and values not listed map to
    /// "Unavailable".
    /// </summary>
    public string StatusText => !IsWorkflowImplemented ? "Coming soon" :
        Status.Availability switch
        {
            Models.Creative.CreativeAddonAvailability.Ready => "Ready",
            Models.Creative.CreativeAddonAvailability.AvailableMayBeSlow => "Available - may be slow",
            Models.Creative.CreativeAddonAvailability.InstallationRequired => "Installation required",
            Models.Creative.CreativeAddonAvailability.RuntimeRequired => "Runtime required",
            Models.Creative.CreativeAddonAvailability.UpdateAvailable => "Update available",
            Models.Creative.CreativeAddonAvailability.InstallationIncomplete => "Installation incomplete",
            Models.Creative.CreativeAddonAvailability.VerificationFailed => "Installation needs attention",
            Models.Creative.CreativeAddonAvailability.UnavailableOnThisDevice => "Unavailable on this device",
            _ => "Unavailable"
        };
    public string DetailText => Status.Message;
    public bool RequiresInstallation => Status.RequiresInstallation;
    /// <summary>
    /// Implemented workflows that need installation get "Install / manage"; other implemented
    /// workflows get "Open".
    /// </summary>
    public string ActionText => IsWorkflowImplemented
        ? (RequiresInstallation ? "Install / manage" : "Open")
        : "Coming soon";
}
