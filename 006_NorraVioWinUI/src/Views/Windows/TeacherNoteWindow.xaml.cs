/*
 * Both public constructors first run the private one, which resolves the view model and context
 * manager from App.Services, binds the root and hooks AppWindow.Closing. Each then sets either
 * _target for a new note or _existingItem for an edit. Saving writes into the existing item and
 * registers it again, or has the context manager create a note in the target; it then marks the
 * view model saved and raises NoteSaved with the item. While text is unsaved, closing is
 * intercepted and goes ahead only after confirmation.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using NorraVio.WinUI.Models;
using NorraVio.WinUI.ViewModels;

namespace NorraVio.WinUI.Views.Windows;

/// <summary>
/// Writes a new note into a context target, or shows a saved note item and stores edits back into
/// it. Closing with unsaved text asks first.
/// </summary>
public sealed partial class TeacherNoteWindow : Window
{
    private readonly ContextManagerViewModel _contextManager;
    private readonly ContextAddTarget? _target;
    private readonly ContextItem? _existingItem;
    /// <summary>
    /// This is set after Discard, so the repeated Close passes the Closing handler without asking
    /// again.
    /// </summary>
    private bool _closeConfirmed;

    public TeacherNoteWindow(ContextAddTarget target)
        : this()
    {
        _target = target;
        ViewModel.Initialize(target);
        Title = ViewModel.WindowTitle;
    }

    public TeacherNoteWindow(ContextItem item)
        : this()
    {
        _existingItem = item;
        ViewModel.InitializeExisting(item);
        Title = ViewModel.WindowTitle;
    }

    private TeacherNoteWindow()
    {
        InitializeComponent();
        ViewModel = App.Services.GetRequiredService<TeacherNoteWindowViewModel>();
        _contextManager = App.Services.GetRequiredService<ContextManagerViewModel>();
        Root.DataContext = ViewModel;
        AppWindow.Closing += AppWindow_Closing;
    }

    public event EventHandler<ContextItem>? NoteSaved;

    public TeacherNoteWindowViewModel ViewModel { get; }

    public bool HasUnsavedChanges => ViewModel.HasUnsavedText;

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        if (!ViewModel.ValidateForSave())
        {
            // If validation fails, nothing is stored and NoteSaved is not raised.
            return;
        }

        var result = ViewModel.CreateResult();
        ContextItem item;
        if (_existingItem is not null)
        {
            _existingItem.DisplayName = result.Title;
            _existingItem.ExtractedText = result.Text;
            // The edited item is registered again with the context manager after its title and
            // text have been overwritten.
            _contextManager.RegisterContextItem(_existingItem);
            item = _existingItem;
        }
        else
        {
            // _target is non-null here because the only constructor that leaves _existingItem null
            // is the one that sets _target.
            item = _contextManager.AddTeacherNoteToTarget(_target!, result.Title, result.Text);
        }

        ViewModel.MarkSaved();
        NoteSaved?.Invoke(this, item);
    }

    private void Clear_Click(object sender, RoutedEventArgs e) => ViewModel.Clear();

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private async void AppWindow_Closing(AppWindow sender, AppWindowClosingEventArgs args)
    {
        if (_closeConfirmed || !HasUnsavedChanges)
        {
            return;
        }

        // The handler is async void, so Cancel must be set before the first await. After that
        // await the event has already returned and the close would go ahead.
        args.Cancel = true;
        var dialog = new ContentDialog
        {
            XamlRoot = Root.XamlRoot,
            Title = "Discard note?",
            Content = "This note has not been saved to context.",
            PrimaryButtonText = "Discard",
            CloseButtonText = "Keep editing",
            DefaultButton = ContentDialogButton.Close
        };
        if (await dialog.ShowAsync() == ContentDialogResult.Primary)
        {
            // Without this flag, the Close call below would hit the unsaved check again and reopen
            // the dialog.
            _closeConfirmed = true;
            Close();
        }
    }
}
