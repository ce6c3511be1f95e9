/*
 * Code-behind for a chat page. It resolves its view model and a dictation service from
 * App.Services, binds the view model as DataContext and forwards most button clicks to it, with
 * per-message buttons reading their ChatMessage from the sender's Tag. The copy handlers attach
 * provenance from AiContentProvenanceService and pass the text to ClipboardExportService.
 * Dictation toggles between starting a recording and stopping to transcribe, and the text is
 * inserted at the caret. The dictation button's visibility, tooltip and icon are refreshed on
 * Loaded, after each dictation click and on every StateChanged event from the service.
 */
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Extensions.DependencyInjection;
using NorraVio.Models;
using NorraVio.WinUI.Services.Dictation;
using NorraVio.WinUI.ViewModels;
using Windows.System;

namespace NorraVio.WinUI.Views;

public sealed partial class FreeChatPage : Microsoft.UI.Xaml.Controls.Page
{
    public FreeChatViewModel ViewModel { get; }
    /// <summary>
    /// The constructor, the click handler and UpdateDictationButton all use this one service
    /// instance, so the button always reflects its State and IsAvailable.
    /// </summary>
    private readonly IDictationService _dictationService;

    public FreeChatPage()
    {
        InitializeComponent();
        ViewModel = App.Services.GetRequiredService<FreeChatViewModel>();
        _dictationService = App.Services.GetRequiredService<IDictationService>();
        DataContext = ViewModel;
        // Once the page is loaded, the view model is loaded and the dictation button is synced, so
        // the button matches the service state on first display.
        Loaded += (_, _) =>
        {
            ViewModel.Load();
            UpdateDictationButton();
        };
        // The refresh is queued on the page's DispatcherQueue rather than run inline, so the
        // DictationButton update runs on the UI thread whichever thread raises the event.
        _dictationService.StateChanged += (_, _) => DispatcherQueue.TryEnqueue(UpdateDictationButton);
    }

    private void NewChat_Click(object s, RoutedEventArgs e) => ViewModel.NewChat();

    /// <summary>
    /// The send button doubles as a stop button: while a reply is generating, a click calls Stop
    /// and nothing is sent.
    /// </summary>
    private async void Send_Click(object s, RoutedEventArgs e)
    {
        if (ViewModel.IsGenerating)
        {
            ViewModel.Stop();
            return;
        }
        await ViewModel.SendAsync();
    }

    private void IncludeContext_Changed(object sender, RoutedEventArgs e)
    {
    }

    private void DeleteThread_Click(object s, RoutedEventArgs e) => ViewModel.DeleteThread();

    private async void Regenerate_Click(object s, RoutedEventArgs e)
    {
        // Message-level buttons carry their bound ChatMessage in Tag; if the sender is not a
        // FrameworkElement or the Tag holds something else, the click does nothing.
        if ((s as FrameworkElement)?.Tag is ChatMessage message)
            await ViewModel.RegenerateAsync(message);
    }

    private void DeleteMessage_Click(object s, RoutedEventArgs e)
    {
        if ((s as FrameworkElement)?.Tag is ChatMessage message)
            ViewModel.DeleteMessage(message);
    }

    private async void SaveAsMaterial_Click(object s, RoutedEventArgs e)
    {
        // Only assistant messages can be saved, which matches MessageActions_Loaded hiding the
        // save button on other roles.
        if ((s as FrameworkElement)?.Tag is not ChatMessage message || message.Role != ChatMessageRole.Assistant)
            return;
        await SaveAsMaterialAsync(message);
    }

    private void Copy_Click(object s, RoutedEventArgs e)
    {
        if ((s as FrameworkElement)?.Tag is not ChatMessage message)
            return;

        // Only assistant messages with generation metadata count as eldeNor output; a user
        // message or an assistant message without metadata is marked as manual.
        AiContentOrigin origin = message.Role == ChatMessageRole.Assistant && !string.IsNullOrWhiteSpace(message.GenerationMetadataJson)
            ? AiContentOrigin.AiGenerated
            : AiContentOrigin.Human;
        // A message Id that is not a GUID falls back to a fresh GUID, so such a message gets a
        // different generation id on each copy.
        var sourceId = System.Guid.TryParse(message.Id, out var key) ? key : System.Guid.NewGuid();
        var provenance = new Services.Provenance.AiContentProvenanceService().CreateProvenance(
            origin,
            "FreeChatMessage",
            sourceCapability: "FreeChat",
            generationId: sourceId,
            createdAt: new System.DateTimeOffset(message.CreatedAt.ToUniversalTime()));
        // The copy result is discarded and no status is reported, unlike in CopyAll_Click.
        App.Services.GetRequiredService<Services.DocumentOutput.ClipboardExportService>().CopyText(message.Content, provenance, out _);
    }

    private void CopyAll_Click(object s, RoutedEventArgs e)
    {
        var transcript = ViewModel.CreateVisibleConversationText();
        if (string.IsNullOrWhiteSpace(transcript))
        {
            ViewModel.ReportStatus("There are no visible messages to copy.");
            return;
        }

        // Provenance is tied to the first assistant message that has generation metadata; if none
        // exists, provenance stays null and the transcript is copied without it.
        var sourceMessage = ViewModel.Messages.FirstOrDefault(message =>
            message.Role == ChatMessageRole.Assistant && !string.IsNullOrWhiteSpace(message.GenerationMetadataJson));
        var provenance = sourceMessage is null
            ? null
            : new Services.Provenance.AiContentProvenanceService().CreateProvenance(
                AiContentOrigin.AiAssisted,
                "FreeChatConversation",
                sourceCapability: "FreeChat",
                generationId: System.Guid.TryParse(sourceMessage.Id, out var key) ? key : System.Guid.NewGuid());
        App.Services.GetRequiredService<Services.DocumentOutput.ClipboardExportService>().CopyText(transcript, provenance, out _);
        ViewModel.ReportConversationCopied();
    }

    private void PromptTextBox_KeyDown(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
    {
        // Enter sends; Shift+Enter keeps the default newline behavior.
        if (e.Key == VirtualKey.Enter &&
            !Microsoft.UI.Input.InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Shift)
                .HasFlag(global::Windows.UI.Core.CoreVirtualKeyStates.Down))
        {
            // Enter is marked handled even during generation, so it never adds a newline; sending
            // only when idle keeps Enter from reaching Send_Click's stop branch.
            e.Handled = true;
            if (!ViewModel.IsGenerating)
                Send_Click(sender, e);
        }
    }

    private async void Dictation_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // A click while recording stops and transcribes; a click in any other state starts a
            // recording.
            if (_dictationService.State == DictationState.Recording)
            {
                var transcript = await _dictationService.StopAndTranscribeAsync();
                // Assigning SelectedText replaces the current selection, or inserts at the caret
                // when nothing is selected.
                PromptTextBox.SelectedText = FormatInsertion(transcript);
                PromptTextBox.Focus(FocusState.Programmatic);
            }
            else
            {
                await _dictationService.StartRecordingAsync();
            }
        }
        catch (System.Exception ex)
        {
            // Only an exception whose message equals DICTATION_WHISPER_NOT_READY gets the pipeline
            // message; every other failure gets the generic one. The finally block refreshes the
            // button on success and on failure.
            ViewModel.ReportStatus(ex.Message == "DICTATION_WHISPER_NOT_READY"
                ? "Dictation is unavailable because the speech pipeline is not ready."
                : "Dictation could not be completed. Check microphone access and try again.");
        }
        finally { UpdateDictationButton(); }
    }

    private void UpdateDictationButton()
    {
        // The button is collapsed whenever the service reports it is not available, so the click
        // handler is only reachable while it is available.
        DictationButton.Visibility = _dictationService.IsAvailable ? Visibility.Visible : Visibility.Collapsed;
        var recording = _dictationService.State == DictationState.Recording;
        ToolTipService.SetToolTip(DictationButton, recording ? "Stop recording and transcribe" : "Start dictation");
        DictationButton.Content = new FontIcon
        {
            Glyph = recording ? "\uE71A" : "\uE720",
            FontFamily = new Microsoft.UI.Xaml.Media.FontFamily("Segoe MDL2 Assets")
        };
    }

    private string FormatInsertion(string transcript)
    {
        transcript = transcript.Trim();
        // Padding is only added for a bare caret in non-empty text. Example: text "helloworld"
        // with the caret at 5 and transcript " there " gives "there"; 'o' before and 'w' after add
        // spaces, so " there " is inserted.
        if (PromptTextBox.SelectionLength > 0 || string.IsNullOrEmpty(PromptTextBox.Text))
            return transcript;

        int i = PromptTextBox.SelectionStart;
        var previous = i > 0 && !char.IsWhiteSpace(PromptTextBox.Text[i - 1]) ? " " : string.Empty;
        var next = i < PromptTextBox.Text.Length && !char.IsWhiteSpace(PromptTextBox.Text[i]) ? " " : string.Empty;
        return previous + transcript + next;
    }

    private void MessageActions_Loaded(object sender, RoutedEventArgs e)
    {
        // The save button is found as the third Button child (index 2); if the panel has fewer
        // than three buttons, nothing changes.
        if (sender is StackPanel panel && panel.Tag is ChatMessage message &&
            panel.Children.OfType<Button>().ElementAtOrDefault(2) is { } saveButton)
        {
            saveButton.Visibility = message.Role == ChatMessageRole.Assistant
                ? Visibility.Visible
                : Visibility.Collapsed;
        }
    }

    private async Task SaveAsMaterialAsync(ChatMessage message)
    {
        // If no thread is selected, the title is prefilled as just "Chat: ".
        var title = new TextBox { Text = "Chat: " + ViewModel.SelectedThread?.Title, Header = "Title" };
        var scope = new ComboBox { Header = "Save to", ItemsSource = new[] { "Workspace", "Classroom", "Sequence", "Lesson" }, SelectedIndex = 0 };
        var panel = new StackPanel { Spacing = 12 };
        panel.Children.Add(title);
        panel.Children.Add(scope);
        var result = await new ContentDialog
        {
            Title = "Save as Material",
            Content = panel,
            PrimaryButtonText = "Save",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = XamlRoot
        }.ShowAsync();
        if (result == ContentDialogResult.Primary)
            ViewModel.SaveAsMaterial(message, title.Text, scope.SelectedItem as string ?? "Workspace");
    }
}
