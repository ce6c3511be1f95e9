/*
 * Holds the state of a note editing window: the window and target labels, the note's title and
 * text, a status line, and a flag for whether the current text counts as saved. Initialize sets up
 * a new note and InitializeExisting loads a stored one. Any edit to the title or text clears the
 * saved flag through MarkDirty. ValidateForSave fills in a missing title before CreateResult reads
 * it, and MarkSaved sets the flag again. CanSave and HasUnsavedText are computed, so each method
 * that changes their inputs raises their change notices itself.
 */
using NorraVio.WinUI.Models;

namespace NorraVio.WinUI.ViewModels;

public sealed class TeacherNoteWindowViewModel : ViewModelBase
{
    private const string DefaultWindowTitle = "New NorraVio Note";
    private const string DefaultNoteTitle = "NorraVio Note";

    private string _windowTitle = DefaultWindowTitle;
    private string _targetDisplayName = string.Empty;
    private string _noteTitle = string.Empty;
    private string _noteText = string.Empty;
    private string _statusText = "Write a note, then save it to context.";
    /// <summary>
    /// Set by MarkSaved and InitializeExisting; cleared by Initialize, Clear and any change to the
    /// title or text.
    /// </summary>
    private bool _hasBeenSaved;

    public string WindowTitle
    {
        get => _windowTitle;
        set => SetProperty(ref _windowTitle, value);
    }

    public string TargetDisplayName
    {
        get => _targetDisplayName;
        set => SetProperty(ref _targetDisplayName, value);
    }

    public string NoteTitle
    {
        get => _noteTitle;
        set
        {
            if (SetProperty(ref _noteTitle, value))
            {
                MarkDirty();
            }
        }
    }

    public string NoteText
    {
        get => _noteText;
        set
        {
            if (SetProperty(ref _noteText, value))
            {
                MarkDirty();
                // CanSave and HasUnsavedText have no setters, so bindings only learn of their new
                // values through these notices.
                RaisePropertyChanged(nameof(CanSave));
                RaisePropertyChanged(nameof(HasUnsavedText));
            }
        }
    }

    public string StatusText
    {
        get => _statusText;
        set => SetProperty(ref _statusText, value);
    }

    /// <summary>
    /// For example, text "Hi" that has just been saved gives false, and editing it to "Hi!" gives
    /// true; whitespace-only text always gives false.
    /// </summary>
    public bool HasUnsavedText => !_hasBeenSaved && !string.IsNullOrWhiteSpace(NoteText);

    public bool CanSave => !string.IsNullOrWhiteSpace(NoteText);

    public void Initialize(ContextAddTarget target)
    {
        WindowTitle = DefaultWindowTitle;
        TargetDisplayName = target.DisplayName;
        _hasBeenSaved = false;
        NoteTitle = string.Empty;
        NoteText = string.Empty;
        StatusText = $"Target: {target.DisplayName}";
        RaisePropertyChanged(nameof(CanSave));
        RaisePropertyChanged(nameof(HasUnsavedText));
    }

    public void InitializeExisting(ContextItem item)
    {
        // A DisplayName of "  Lesson 3 " gives "Lesson 3", and a blank one gives the default note
        // title.
        WindowTitle = string.IsNullOrWhiteSpace(item.DisplayName) ? DefaultNoteTitle : item.DisplayName.Trim();
        TargetDisplayName = item.DescriptionLine2 ?? item.ScopeBadgeText;
        _hasBeenSaved = true;
        NoteTitle = WindowTitle;
        // The first non-null source wins, so an empty but non-null ExtractedText is used ahead of
        // the preview.
        NoteText = item.ExtractedText ?? item.ExtractedPreview ?? item.Summary ?? string.Empty;
        StatusText = "Viewing saved NorraVio Note.";
        // The NoteTitle and NoteText setters above run MarkDirty when their values change, which
        // clears the flag, so it is set again here to count loaded content as saved.
        _hasBeenSaved = true;
        RaisePropertyChanged(nameof(CanSave));
        RaisePropertyChanged(nameof(HasUnsavedText));
    }

    public void Clear()
    {
        _hasBeenSaved = false;
        NoteTitle = string.Empty;
        NoteText = string.Empty;
        StatusText = "Note cleared.";
        RaisePropertyChanged(nameof(CanSave));
        RaisePropertyChanged(nameof(HasUnsavedText));
    }

    /// <summary>
    /// A blank title is filled in but not trimmed here; trimming happens only in CreateResult.
    /// </summary>
    public bool ValidateForSave()
    {
        if (string.IsNullOrWhiteSpace(NoteText))
        {
            StatusText = "Please enter note text first.";
            return false;
        }

        if (string.IsNullOrWhiteSpace(NoteTitle))
        {
            NoteTitle = DefaultNoteTitle;
        }

        return true;
    }

    public void MarkSaved()
    {
        _hasBeenSaved = true;
        StatusText = "Note saved to context.";
        RaisePropertyChanged(nameof(HasUnsavedText));
        RaisePropertyChanged(nameof(CanSave));
    }

    /// <summary>
    /// Both values are trimmed, and a whitespace-only title becomes the default note title.
    /// </summary>
    public TeacherNoteInputResult CreateResult()
    {
        return new TeacherNoteInputResult
        {
            Title = string.IsNullOrWhiteSpace(NoteTitle) ? DefaultNoteTitle : NoteTitle.Trim(),
            Text = NoteText.Trim()
        };
    }

    private void MarkDirty()
    {
        if (_hasBeenSaved)
        {
            _hasBeenSaved = false;
        }

        RaisePropertyChanged(nameof(HasUnsavedText));
    }
}
