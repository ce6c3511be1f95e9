/*
 * Shows one sequence's workspace, meaning its title, theme, school year and the titles of its
 * artifacts and materials, loaded through the facade for the id fixed at construction. LoadAsync
 * raises IsLoading, which disables RefreshCommand, then copies the returned data into the bound
 * properties and lists and reports progress in StatusMessage. A failure is shown as an error
 * message instead of being thrown.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using NorraVio.WinUI.Infrastructure;
using NorraVio.WinUI.Services;

namespace NorraVio.WinUI.ViewModels;

public sealed class SequenceWorkspaceViewModel : ViewModelBase
{
    private readonly NorraVio.WinUI.Services.ISequenceFacade _sequenceFacade;
    private readonly string _sequenceId;
    private string? _sequenceTitle;
    private string? _theme;
    private string? _schoolYear;
    private bool _isLoading;
    private string? _statusMessage;
    public ObservableCollection<string> ArtifactTitles { get; } = new();
    public ObservableCollection<string> MaterialTitles { get; } = new();
    public RelayCommand RefreshCommand { get; }

    public SequenceWorkspaceViewModel(NorraVio.WinUI.Services.ISequenceFacade sequenceFacade, string sequenceId)
    {
        _sequenceFacade = sequenceFacade;
        _sequenceId = sequenceId;
        // The command can run only while not loading. The IsLoading setter notifies it, so refresh
        // stays disabled until the current load ends.
        RefreshCommand = new RelayCommand(async () => await LoadAsync(), () => !IsLoading);
    }

    public string? SequenceTitle { get => _sequenceTitle; set => SetProperty(ref _sequenceTitle, value); }
    public string? Theme { get => _theme; set => SetProperty(ref _theme, value); }
    public string? SchoolYear { get => _schoolYear; set => SetProperty(ref _schoolYear, value); }
    public bool IsLoading { get => _isLoading; set { if (SetProperty(ref _isLoading, value)) RefreshCommand.NotifyCanExecuteChanged(); } }
    public string? StatusMessage { get => _statusMessage; set => SetProperty(ref _statusMessage, value); }

    public async Task LoadAsync()
    {
        try
        {
            IsLoading = true;
            StatusMessage = "Loading sequence workspace...";
            // If this call or the copying below throws, values assigned before the failure remain
            // and the rest keep their earlier contents.
            var dto = await _sequenceFacade.GetSequenceWorkspaceAsync(_sequenceId);
            SequenceTitle = dto.SequenceTitle;
            Theme = dto.Theme;
            SchoolYear = dto.SchoolYear;
            ArtifactTitles.Clear();
            foreach (var title in dto.ArtifactTitles) ArtifactTitles.Add(title);
            MaterialTitles.Clear();
            foreach (var title in dto.MaterialTitles) MaterialTitles.Add(title);
            StatusMessage = "Ready.";
        }
        catch (Exception ex)
        {
            StatusMessage = $"Error: {ex.Message}";
        }
        finally
        {
            // Runs on success and failure alike, so the refresh command is always re-enabled.
            IsLoading = false;
        }
    }
}
