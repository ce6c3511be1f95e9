/*
 * Represents one open draft in the session as a bindable item. The owner supplies the continue,
 * save and discard callbacks and the context IDs at creation, while the title, timestamps and
 * status change later and raise change notifications. The derived text and visibility properties
 * are computed on read from Kind, Category, Title, LastEditedAt and Status. Each setter therefore
 * also raises PropertyChanged for the derived properties that depend on it.
 */
using System;
using System.Threading.Tasks;
using NorraVio.WinUI.ViewModels;
using Microsoft.UI.Xaml;
namespace NorraVio.WinUI.Models;

public sealed class SessionDraftItem : ViewModelBase
{
    private string _title = "";
    /// <summary>
    /// LastEditedAt starts in local time, while the two UTC fields start in UTC.
    /// </summary>
    private DateTime _lastEditedAt = DateTime.Now;
    private DateTime _createdAtUtc = DateTime.UtcNow;
    private DateTime _updatedAtUtc = DateTime.UtcNow;
    private SessionDraftStatus _status;

    public required string Id { get; init; }
    public required SessionDraftKind Kind { get; init; }
    public SessionDraftContextCategory Category { get; init; }
    /// <summary>
    /// SaveAsync returns a bool; this class only stores the callbacks and never invokes them.
    /// </summary>
    public required Func<Task> ContinueAsync { get; init; }
    public required Func<Task<bool>> SaveAsync { get; init; }
    public required Func<Task> DiscardAsync { get; init; }
    public string? RecoveryPayloadJson { get; init; }
    public string? ClassroomId { get; init; }
    public string? SequenceId { get; init; }
    public string? LessonId { get; init; }
    public string? RecoveryNavigationId { get; init; }

    public string Title
    {
        get => _title;
        set
        {
            // Blank input is stored as "Untitled" and other input is trimmed, so "  Notes "
            // becomes "Notes". DisplayTitle's "Untitled draft" fallback therefore shows only while
            // Title still holds its initial empty value.
            if (SetProperty(ref _title, string.IsNullOrWhiteSpace(value) ? "Untitled" : value.Trim()))
            {
                RaisePropertyChanged(nameof(DisplayTitle));
            }
        }
    }

    public DateTime LastEditedAt
    {
        get => _lastEditedAt;
        set
        {
            if (SetProperty(ref _lastEditedAt, value))
            {
                RaisePropertyChanged(nameof(LastEditedText));
            }
        }
    }

    public DateTime CreatedAtUtc
    {
        get => _createdAtUtc;
        // Assigning default(DateTime) stores the current UTC time instead.
        set => SetProperty(ref _createdAtUtc, value == default ? DateTime.UtcNow : value);
    }

    public DateTime UpdatedAtUtc
    {
        get => _updatedAtUtc;
        set => SetProperty(ref _updatedAtUtc, value == default ? DateTime.UtcNow : value);
    }

    public SessionDraftStatus Status
    {
        get => _status;
        set
        {
            if (SetProperty(ref _status, value))
            {
                // StatusText and DirtyVisibility change with Status.
                RaisePropertyChanged(nameof(StatusText));
                RaisePropertyChanged(nameof(DirtyVisibility));
            }
        }
    }

    public string KindText => Kind switch
    {
        SessionDraftKind.Material => "Material draft",
        SessionDraftKind.Worksheet => "Worksheet draft",
        SessionDraftKind.Lesson => "Lesson draft",
        _ => "Draft"
    };

    public string CategoryText => Category switch
    {
        SessionDraftContextCategory.Workspace => "Workspace",
        SessionDraftContextCategory.Classroom => "Classroom",
        SessionDraftContextCategory.Sequence => "Sequence",
        SessionDraftContextCategory.Lesson => "Lesson",
        SessionDraftContextCategory.Materials => "Materials",
        SessionDraftContextCategory.Worksheets => "Worksheets",
        _ => "Workspace"
    };

    public string DisplayTitle => string.IsNullOrWhiteSpace(Title) ? "Untitled draft" : Title;
    /// <summary>
    /// Dirty, DirtyInSession and any status not listed here, including Unsaved, read as "Unsaved
    /// material draft" for a Material kind.
    /// </summary>
    public string StatusText => Status switch
    {
        SessionDraftStatus.Dirty => $"Unsaved {KindText.ToLowerInvariant()}",
        SessionDraftStatus.DirtyInSession => $"Unsaved {KindText.ToLowerInvariant()}",
        SessionDraftStatus.RecoverySnapshotAvailable => "Recovery snapshot available",
        SessionDraftStatus.Saving => "Saving",
        SessionDraftStatus.Saved => "Saved",
        SessionDraftStatus.Discarded => "Discarded",
        SessionDraftStatus.SaveFailed => "Save failed",
        _ => $"Unsaved {KindText.ToLowerInvariant()}"
    };
    /// <summary>
    /// The "t" format gives the short time in the current culture, without the date.
    /// </summary>
    public string LastEditedText => $"Last edited {LastEditedAt:t}";
    /// <summary>
    /// Visible for Unsaved, Dirty, DirtyInSession, RecoverySnapshotAvailable and SaveFailed; every
    /// other status, such as Saving, Saved or Discarded, collapses it.
    /// </summary>
    public Visibility DirtyVisibility => Status is SessionDraftStatus.Unsaved or SessionDraftStatus.Dirty or SessionDraftStatus.DirtyInSession or SessionDraftStatus.RecoverySnapshotAvailable or SessionDraftStatus.SaveFailed
        ? Visibility.Visible
        : Visibility.Collapsed;
}
