/*
 * Hosts a WinUI window for editing one classroom's student profiles, taking its view model,
 * protected-content session and window registry from App.Services. The classroom data loads only
 * after Root's first Loaded event gets past an unlock prompt, and then the view model is
 * initialized with the classroom id. While the window is open, it closes itself whenever the
 * session reports Locked, Cooldown or Unavailable. Button handlers forward to the view model, and
 * the window closes only when the view model reports success.
 */
using Microsoft.Extensions.DependencyInjection;

using NorraVio.WinUI;
using NorraVio.WinUI.Services;
using NorraVio.WinUI.Services.Privacy;
using NorraVio.WinUI.ViewModels;

using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace NorraVio.WinUI.Views.Windows;

public sealed partial class StudentManagementWindow : Window
{
    private readonly string _classroomId;
    private readonly IProtectedContentSessionService _protectedSession;

    public StudentManagementViewModel ViewModel { get; }

    public StudentManagementWindow(string classroomId)
    {
        InitializeComponent();

        _classroomId = classroomId;
        ViewModel = App.Services.GetRequiredService<StudentManagementViewModel>();
        Root.DataContext = ViewModel;

        _protectedSession = App.Services.GetRequiredService<IProtectedContentSessionService>();
        _protectedSession.StateChanged += ProtectedSession_StateChanged;

        var registry = App.Services.GetRequiredService<AppWindowRegistry>();
        registry.Register(this);

        Title = "Student Management";
        AppWindow.Title = "Student Management";
        SecondaryWorkWindowSizing.Apply(this, false, 1100);
        Root.Loaded += Root_Loaded;
        // Detaching on Closed stops the session service from holding this window and calling its
        // handler after the window is gone.
        Closed += (_, _) => _protectedSession.StateChanged -= ProtectedSession_StateChanged;
    }

    private void ProtectedSession_StateChanged(
        object? sender,
        ProtectedContentSessionChangedEventArgs e)
    {
        if (e.State is ProtectedContentSessionState.Locked
            or ProtectedContentSessionState.Cooldown
            or ProtectedContentSessionState.Unavailable)
        {
            // Close is queued on the window's DispatcherQueue rather than called directly, because
            // the event may be raised off the UI thread.
            DispatcherQueue.TryEnqueue(Close);
        }
    }

    private async void Root_Loaded(object sender, RoutedEventArgs e)
    {
        // The handler detaches itself first so that the unlock prompt and initialization run only
        // on the first Loaded, even if Root is loaded again.
        Root.Loaded -= Root_Loaded;

        var unlock = App.Services.GetRequiredService<ProtectedContentUnlockDialogService>();
        // If the unlock is refused or fails, the window closes before the view model loads any
        // classroom data.
        if (!await unlock.EnsureUnlockedAsync(Root.XamlRoot, "Student Management"))
        {
            Close();
            return;
        }

        await ViewModel.InitializeAsync(_classroomId);
    }

    private void Root_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // For example, a width of 1000 is compact: the list column becomes 220, the second name
        // column collapses to zero, and Preferred First moves to row 1 of column 0.
        var compact = e.NewSize.Width < 1050;

        // Compact WinUI mode stacks the student-name pair vertically. The roster
        // column is also narrower so regular-width monitors show practical space
        // for Preferred First and the remaining student-detail controls.
        StudentListColumn.Width = new GridLength(compact ? 220 : 300);
        StudentNameSecondColumn.Width = compact ? new GridLength(0) : new GridLength(1, GridUnitType.Star);
        Grid.SetColumn(PreferredFirstNameField, compact ? 0 : 1);
        Grid.SetRow(PreferredFirstNameField, compact ? 1 : 0);
    }

    private void AddStudent_Click(object sender, RoutedEventArgs e)
    {
        ViewModel.AddStudent();
    }

    private void SaveStudent_Click(object sender, RoutedEventArgs e)
    {
        ViewModel.SaveStudent();
    }

    private async void DeleteStudent_Click(object sender, RoutedEventArgs e)
    {
        // With no selection, no dialog is shown and only a status message is set.
        if (!ViewModel.HasSelection)
        {
            ViewModel.StatusText = "Select a student profile to delete.";
            return;
        }

        // Cancel is the default button, so only an explicit Delete (Primary) removes the profile.
        var dialog = new ContentDialog
        {
            Title = "Delete student profile?",
            Content = "Delete this classroom-scoped student profile?",
            PrimaryButtonText = "Delete",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = Root.XamlRoot
        };

        if (await dialog.ShowAsync() == ContentDialogResult.Primary)
        {
            ViewModel.DeleteSelectedStudent();
        }
    }

    private void Clear_Click(object sender, RoutedEventArgs e)
    {
        ViewModel.ClearEditor();
    }

    private void StudentDataPortability_Click(object sender, RoutedEventArgs e)
    {
        var navigationService = App.Services.GetRequiredService<ShellNavigationService>();
        // The window closes only if opening the export succeeded; otherwise it stays open and
        // shows a status message.
        if (navigationService.NavigateToStudentVaultExport())
        {
            Close();
            return;
        }

        ViewModel.StatusText = "Student Vault export could not be opened.";
    }

    private void SaveAndClose_Click(object sender, RoutedEventArgs e)
    {
        // The window closes only when the view model's method returns true; otherwise it stays
        // open.
        if (ViewModel.SaveAndClose())
        {
            Close();
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        if (ViewModel.Close())
        {
            Close();
        }
    }
}
