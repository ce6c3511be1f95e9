/*
 * Represents one source attached to a worksheet as a bindable item for the UI. The include flag,
 * content-selection mode, render representation, availability and validation message raise change
 * notifications when set. Computed display properties are re-evaluated on each read, so setting
 * Availability or ValidationMessage also announces the visibility, text and choice properties that
 * read them, letting bound controls refresh together. Other settable properties, such as
 * SelectedTextRange and SelectedSegmentIds, raise no notifications.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Microsoft.UI.Xaml;

namespace NorraVio.WinUI.Models;

public sealed class WorksheetSourceReference : INotifyPropertyChanged
{
    private bool _isIncluded;
    private SourceContentSelectionMode _contentSelectionMode;
    private SourceRenderRepresentation _renderRepresentation;
    private SourceRepresentationAvailability _availability = new();
    private string _validationMessage = "";

    /// <summary>
    /// Each new instance gets a fresh 32-hex-digit id without dashes unless one is assigned.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string WorksheetId { get; set; } = "";
    public string SourceId { get; set; } = "";
    public string SourceTitle { get; set; } = "";
    public List<string> SelectedSegmentIds { get; set; } = [];

    /// <summary>
    /// The teacher-selected option is offered only when a text range or at least one segment id is
    /// set; neither raises a notification, so bound controls see a change only when they read this
    /// again.
    /// </summary>
    public IReadOnlyList<SourceContentChoiceOption> AvailableContentChoices =>
        !string.IsNullOrWhiteSpace(SelectedTextRange) || SelectedSegmentIds.Count != 0
            ? SourceContentChoiceOption.WithTeacherSelection
            : SourceContentChoiceOption.Standard;

    public bool IsIncluded
    {
        get => _isIncluded;
        set
        {
            // Returning early on an unchanged value keeps redundant notifications from reaching
            // bindings.
            if (_isIncluded == value)
            {
                return;
            }

            _isIncluded = value;
            RaisePropertyChanged();
            // UnavailableWarningOpacity is computed from IsIncluded, so it must be announced as
            // well.
            RaisePropertyChanged(nameof(UnavailableWarningOpacity));
        }
    }

    public SourceContentSelectionMode ContentSelectionMode
    {
        get => _contentSelectionMode;
        set
        {
            if (_contentSelectionMode != value)
            {
                _contentSelectionMode = value;
                RaisePropertyChanged();
            }
        }
    }

    public string? SelectedTextRange { get; set; }

    public SourceRenderRepresentation RenderRepresentation
    {
        get => _renderRepresentation;
        set
        {
            if (_renderRepresentation != value)
            {
                _renderRepresentation = value;
                RaisePropertyChanged();
            }
        }
    }

    public int DisplayOrder { get; set; }
    public string? TeacherEditedHeading { get; set; }
    public string? AttributionOverride { get; set; }

    public SourceRepresentationAvailability Availability
    {
        get => _availability;
        set
        {
            // A null assignment is replaced by an empty availability, so the getter does not
            // return null and the source then shows as unavailable; notifications fire even when
            // the same object is assigned again.
            _availability = value ?? new SourceRepresentationAvailability();
            RaisePropertyChanged();
            RaisePropertyChanged(nameof(AvailableRepresentationChoices));
            RaisePropertyChanged(nameof(SelectionControlsVisibility));
            RaisePropertyChanged(nameof(UnavailableVisibility));
            RaisePropertyChanged(nameof(UnavailableTitle));
            RaisePropertyChanged(nameof(UnavailableDetail));
        }
    }

    /// <summary>
    /// A new list is built on every read.
    /// </summary>
    public IReadOnlyList<SourceRepresentationChoiceOption> AvailableRepresentationChoices =>
        SourceRepresentationChoiceOption.From(Availability);

    public string ValidationMessage
    {
        get => _validationMessage;
        set
        {
            // Null is normalised to empty before the comparison, so setting null over an empty
            // message raises nothing.
            value ??= "";
            if (_validationMessage == value)
            {
                return;
            }

            _validationMessage = value;
            RaisePropertyChanged();
            RaisePropertyChanged(nameof(IsConfigurationValid));
            RaisePropertyChanged(nameof(ValidationVisibility));
            RaisePropertyChanged(nameof(DetailedValidationVisibility));
        }
    }

    /// <summary>
    /// A whitespace-only message counts as valid.
    /// </summary>
    public bool IsConfigurationValid => string.IsNullOrWhiteSpace(ValidationMessage);
    public Visibility ValidationVisibility => IsConfigurationValid ? Visibility.Collapsed : Visibility.Visible;
    /// <summary>
    /// Detailed validation shows only for a source that has a representation; for one without,
    /// UnavailableVisibility shows the unavailable panel instead.
    /// </summary>
    public Visibility DetailedValidationVisibility =>
        HasAvailableRepresentation && !IsConfigurationValid ? Visibility.Visible : Visibility.Collapsed;
    public bool HasAvailableRepresentation => Availability.SupportedRenderRepresentations.Count > 0;
    public Visibility SelectionControlsVisibility =>
        HasAvailableRepresentation ? Visibility.Visible : Visibility.Collapsed;
    public Visibility UnavailableVisibility =>
        HasAvailableRepresentation ? Visibility.Collapsed : Visibility.Visible;
    public string UnavailableTitle => "Source unavailable";
    public string UnavailableDetail => string.IsNullOrWhiteSpace(Availability.UnavailableReason)
        ? "No printable original or transcript is available."
        : Availability.UnavailableReason;
    /// <summary>
    /// An excluded source dims the warning to 0.6 opacity instead of hiding it.
    /// </summary>
    public double UnavailableWarningOpacity => IsIncluded ? 1 : 0.6;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// CallerMemberName fills in the calling property's name when no name is passed.
    /// </summary>
    private void RaisePropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
