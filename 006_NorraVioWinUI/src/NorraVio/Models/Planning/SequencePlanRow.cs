/*
 * A bindable planning row. Each setter normalizes its input, returns early when the value is
 * unchanged, and raises change events for every computed property that depends on it. Date, lesson
 * name, objective and materials feed IsEmpty and IsLessonActionEnabled. The link id, link state
 * and busy flag feed the status text, color, action text, tooltip and broken-link visibility.
 * Setting LessonId recomputes LessonLinkState, so a Missing state holds only if it is set after
 * the id.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Microsoft.UI.Xaml;

namespace NorraVio.Models.Planning;

public sealed class SequencePlanRow : INotifyPropertyChanged
{
    /// <summary>
    /// Backing fields let each setter compare against the stored value and skip redundant change
    /// events.
    /// </summary>
    private DateTime? _date;
    private string _lessonName = string.Empty;
    private string _objective = string.Empty;
    private string _materials = string.Empty;
    private string? _lessonId;
    private SequencePlanRowLessonLinkState _lessonLinkState;
    private bool _isLessonActionBusy;

    /// <summary>
    /// A new row gets a 32-character hex id without hyphens from the N format. SequenceId,
    /// SortOrder and the timestamps raise no change events.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string SequenceId { get; set; } = string.Empty;
    public int SortOrder { get; set; }

    public DateTime? Date
    {
        get => _date;
        set
        {
            // DateText is computed from Date, so it is notified alongside Date, followed by the
            // content-derived flags.
            if (_date == value)
                return;

            _date = value;
            RaisePropertyChanged();
            RaisePropertyChanged(nameof(DateText));
            RaiseRowContentPropertiesChanged();
        }
    }

    public string LessonName
    {
        get => _lessonName;
        set
        {
            // Null is stored as an empty string, so IsEmpty and bindings never see null. The
            // comparison is ordinal and untrimmed, so a change in case or spacing alone still
            // counts as a change.
            var normalized = value ?? string.Empty;
            if (string.Equals(_lessonName, normalized, StringComparison.Ordinal))
                return;

            _lessonName = normalized;
            RaisePropertyChanged();
            RaiseRowContentPropertiesChanged();
        }
    }

    public string Objective
    {
        get => _objective;
        set
        {
            var normalized = value ?? string.Empty;
            if (string.Equals(_objective, normalized, StringComparison.Ordinal))
                return;

            _objective = normalized;
            RaisePropertyChanged();
            RaiseRowContentPropertiesChanged();
        }
    }

    public string Materials
    {
        get => _materials;
        set
        {
            var normalized = value ?? string.Empty;
            if (string.Equals(_materials, normalized, StringComparison.Ordinal))
                return;

            _materials = normalized;
            RaisePropertyChanged();
            RaiseRowContentPropertiesChanged();
        }
    }

    public string? LessonId
    {
        get => _lessonId;
        set
        {
            // The id is trimmed, and a blank or whitespace-only value becomes null, so padding
            // around the same id does not count as a change. Assigning an id sets LessonLinkState
            // to Linked and clearing it sets Unlinked, which overwrites any earlier Missing.
            var normalized = value?.Trim();
            var resolved = string.IsNullOrWhiteSpace(normalized)
                ? null
                : normalized;
            if (string.Equals(_lessonId, resolved, StringComparison.Ordinal))
                return;

            _lessonId = resolved;
            LessonLinkState = string.IsNullOrWhiteSpace(_lessonId)
                ? SequencePlanRowLessonLinkState.Unlinked
                : SequencePlanRowLessonLinkState.Linked;
            RaisePropertyChanged();
            RaisePropertyChanged(nameof(HasLinkedLesson));
            RaiseLessonUiPropertiesChanged();
        }
    }

    public SequencePlanRowLessonLinkState LessonLinkState
    {
        get => _lessonLinkState;
        set
        {
            // Setting this directly is the only way to reach Missing. Any change refreshes every
            // lesson UI property.
            if (_lessonLinkState == value)
                return;

            _lessonLinkState = value;
            RaisePropertyChanged();
            RaiseLessonUiPropertiesChanged();
        }
    }

    public bool IsLessonActionBusy
    {
        get => _isLessonActionBusy;
        set
        {
            if (_isLessonActionBusy == value)
                return;

            _isLessonActionBusy = value;
            RaisePropertyChanged();
            RaiseLessonUiPropertiesChanged();
        }
    }

    public bool HasLinkedLesson => !string.IsNullOrWhiteSpace(LessonId);

    /// <summary>
    /// Whitespace-only text counts as empty, and the lesson link fields play no part in this check.
    /// </summary>
    public bool IsEmpty =>
        Date == null &&
        string.IsNullOrWhiteSpace(LessonName) &&
        string.IsNullOrWhiteSpace(Objective) &&
        string.IsNullOrWhiteSpace(Materials);

    /// <summary>
    /// Unlinked and any other state outside Linked and Missing fall to the default arm. The three
    /// switches below follow the same pattern.
    /// </summary>
    public string LessonLinkStatus => LessonLinkState switch
    {
        SequencePlanRowLessonLinkState.Linked => "Lesson linked",
        SequencePlanRowLessonLinkState.Missing => "Linked lesson missing",
        _ => "No lesson"
    };

    public string LessonLinkStatusColor => LessonLinkState switch
    {
        SequencePlanRowLessonLinkState.Linked => "#166534",
        SequencePlanRowLessonLinkState.Missing => "#92400E",
        _ => "#4B5563"
    };

    public string LessonActionText => LessonLinkState switch
    {
        SequencePlanRowLessonLinkState.Linked => "Open Lesson",
        SequencePlanRowLessonLinkState.Missing => "Link missing",
        _ => "Create Lesson Draft"
    };

    public string LessonActionToolTip => LessonLinkState switch
    {
        SequencePlanRowLessonLinkState.Linked => "Open the lesson linked to this row.",
        SequencePlanRowLessonLinkState.Missing => "The linked lesson could not be found.",
        _ => "Create a lesson from this planning row."
    };

    /// <summary>
    /// Enabled only when no lesson action is running, the row has content and the link is not
    /// Missing. For example, a row with only a date and the Unlinked state is enabled and shows
    /// "Create Lesson Draft".
    /// </summary>
    public bool IsLessonActionEnabled =>
        !IsLessonActionBusy &&
        !IsEmpty &&
        LessonLinkState != SequencePlanRowLessonLinkState.Missing;

    public Visibility BrokenLessonActionsVisibility =>
        LessonLinkState == SequencePlanRowLessonLinkState.Missing
            ? Visibility.Visible
            : Visibility.Collapsed;

    /// <summary>
    /// Reading formats Date as year-month-day with the invariant culture. Writing parses the text
    /// and assigns through Date, so Date's change events fire.
    /// </summary>
    public string DateText
    {
        get => Date?.ToString(
            "yyyy-MM-dd",
            System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty;
        set => Date = ParseDate(value);
    }

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Tries the fixed yyyy-MM-dd form with the invariant culture first, then falls back to the
    /// current culture's formats. Blank input, or text that neither parse accepts, yields null,
    /// which clears the date instead of throwing.
    /// </summary>
    private static DateTime? ParseDate(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;

        var text = value.Trim();
        if (DateTime.TryParseExact(
                text,
                "yyyy-MM-dd",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeLocal,
                out var exact))
        {
            // Keeps only the calendar date and relabels its kind as UTC without converting the
            // time, so the day that was typed is the day stored.
            return DateTime.SpecifyKind(exact.Date, DateTimeKind.Utc);
        }

        return DateTime.TryParse(
            text,
            System.Globalization.CultureInfo.CurrentCulture,
            System.Globalization.DateTimeStyles.AssumeLocal,
            out var parsed)
            ? DateTime.SpecifyKind(parsed.Date, DateTimeKind.Utc)
            : null;
    }

    /// <summary>
    /// CallerMemberName fills in the calling property's name, so setters call this without an
    /// argument.
    /// </summary>
    private void RaisePropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    /// <summary>
    /// Any new computed property that reads the content fields must be notified here, or its bound
    /// controls show stale values.
    /// </summary>
    private void RaiseRowContentPropertiesChanged()
    {
        RaisePropertyChanged(nameof(IsEmpty));
        RaisePropertyChanged(nameof(IsLessonActionEnabled));
    }

    /// <summary>
    /// Any new computed property that reads LessonLinkState or IsLessonActionBusy must be notified
    /// here to stay current in the UI.
    /// </summary>
    private void RaiseLessonUiPropertiesChanged()
    {
        RaisePropertyChanged(nameof(LessonLinkStatus));
        RaisePropertyChanged(nameof(LessonLinkStatusColor));
        RaisePropertyChanged(nameof(LessonActionText));
        RaisePropertyChanged(nameof(LessonActionToolTip));
        RaisePropertyChanged(nameof(IsLessonActionEnabled));
        RaisePropertyChanged(nameof(BrokenLessonActionsVisibility));
    }
}
