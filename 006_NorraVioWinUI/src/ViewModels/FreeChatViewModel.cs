/*
 * Drives a chat screen. It mirrors the service's thread list and the selected thread's messages
 * into two observable collections, and runs one generation at a time through GenerateCoreAsync.
 * Sending or regenerating first shows a pending user message locally, then awaits the service.
 * After that it reloads messages and threads from the service, so stored state replaces the local
 * copy. One cancellation source field links Stop to the running generation, and IsGenerating gates
 * CanSend so a second send is refused while one is in flight.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NorraVio.Models;
using NorraVio.WinUI.Services;

namespace NorraVio.WinUI.ViewModels
{
    public sealed class FreeChatViewModel : ViewModelBase
    {
        private readonly IFreeChatService _service;
        private readonly ContextManagerViewModel _context;
        private ChatThread _selectedThread;
        private bool _isGenerating;
        /// <summary>
        /// Created for each generation in GenerateCoreAsync, then disposed and set to null in its
        /// finally block, so Stop does nothing when no generation runs.
        /// </summary>
        private CancellationTokenSource _generationCancellation;
        private string _promptText = string.Empty;
        private string _statusText = "Start a new conversation.";
        private bool _includeContext = true;

        public ObservableCollection<ChatThread> Threads { get; } = new();
        public ObservableCollection<ChatMessage> Messages { get; } = new();

        public FreeChatViewModel(IFreeChatService service, ContextManagerViewModel context)
        {
            _service = service;
            _context = context;
            // Forwards only the summary text change from the shared context view model, so
            // bindings on ContextSummaryText refresh.
            _context.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(ContextManagerViewModel.ContextSummaryText)) RaisePropertyChanged(nameof(ContextSummaryText)); };
        }

        /// <summary>
        /// Any selection change, including to null, reloads Messages from the service for the new
        /// thread.
        /// </summary>
        public ChatThread SelectedThread { get => _selectedThread; set { if (SetProperty(ref _selectedThread, value)) LoadMessages(); } }
        public string PromptText { get => _promptText; set { if (SetProperty(ref _promptText, value)) RaisePropertyChanged(nameof(CanSend)); } }
        public string StatusText { get => _statusText; private set => SetProperty(ref _statusText, value); }
        public bool IsGenerating { get => _isGenerating; private set { if (SetProperty(ref _isGenerating, value)) { RaisePropertyChanged(nameof(CanSend)); RaisePropertyChanged(nameof(SendButtonText)); } } }
        public bool IncludeContext { get => _includeContext; set => SetProperty(ref _includeContext, value); }
        public bool CanSend => !IsGenerating && !string.IsNullOrWhiteSpace(PromptText);
        public string SendButtonText => IsGenerating ? "Stop" : "Send";
        public string ContextSummaryText => _context.ContextSummaryText;

        public void Load()
        {
            Threads.Clear();
            foreach (var thread in _service.GetThreads()) Threads.Add(thread);
            // Keeps the current selection across reloads. Only an empty selection falls back to
            // the first thread, and it stays null when the service returns no threads.
            SelectedThread ??= Threads.FirstOrDefault();
        }
        public void NewChat()
        {
            var thread = _service.CreateThread();
            // Index 0 puts the new thread at the top of the list without a reload from the
            // service.
            Threads.Insert(0, thread);
            SelectedThread = thread;
            Messages.Clear();
            PromptText = string.Empty;
            StatusText = "New chat ready.";
        }
        public async Task SendAsync()
        {
            // This guard also rejects a send while generating. A prompt of only whitespace never
            // passes it.
            if (!CanSend) return;
            // The text is captured before NewChat runs, because NewChat clears PromptText.
            var text = PromptText.Trim();
            if (SelectedThread == null) NewChat();
            var thread = SelectedThread; PromptText = string.Empty;
            // The pending message stays visible only until GenerateCoreAsync reloads messages from
            // the service.
            AddOptimisticUserMessage(thread, text);
            await GenerateCoreAsync(thread, text, null, "Generating with the configured eldeNor…");
        }
        public void Stop() => _generationCancellation?.Cancel();
        public void ReportStatus(string status) => StatusText = status;
        public async Task RegenerateAsync(ChatMessage message)
        {
            if (IsGenerating || SelectedThread == null) return;
            // A user message is sent again as new text and shown as a fresh pending message. An
            // assistant message is passed as the one to replace, with empty text. Any other role
            // sends empty text and replaces nothing.
            if (message.Role == ChatMessageRole.User) AddOptimisticUserMessage(SelectedThread, message.Content);
            await GenerateCoreAsync(SelectedThread, message.Role == ChatMessageRole.User ? message.Content : string.Empty, message.Role == ChatMessageRole.Assistant ? message : null, message.Role == ChatMessageRole.User ? "Sending your prompt again…" : "Regenerating with the current Context selection…");
        }
        public void DeleteMessage(ChatMessage message) { _service.DeleteMessage(message); LoadMessages(); Load(); }
        public void DeleteThread()
        {
            if (SelectedThread == null) return;
            _service.DeleteThread(SelectedThread.Id);
            // Setting the selection to null lets Load pick the first remaining thread.
            SelectedThread = null; Messages.Clear(); Load();
        }
        public void RenameSelectedThread(string title)
        {
            if (SelectedThread == null) return;
            _service.RenameThread(SelectedThread.Id, title);
            SelectedThread.Title = title;
            // Title is changed on the existing object, so the change for SelectedThread is raised
            // here for bindings that read Title through it.
            RaisePropertyChanged(nameof(SelectedThread));
            Load();
        }
        public void SaveAsMaterial(ChatMessage message, string title, string target)
        {
            if (SelectedThread == null) return;
            _service.SaveAssistantMessageAsMaterial(SelectedThread, message, title, target);
            StatusText = "Assistant response saved as material.";
        }
        public string CreateVisibleConversationText()
        {
            // Each message becomes a label, a newline and its trimmed content, and entries are
            // separated by a blank line. Every role other than User is labelled NorraVio.
            return string.Join(Environment.NewLine + Environment.NewLine,
                Messages.Select(message =>
                    (message.Role == ChatMessageRole.User ? "User" : "NorraVio")
                    + ":"
                    + Environment.NewLine
                    + message.Content.Trim())
                .Where(text => !string.IsNullOrWhiteSpace(text)));
        }

        public void ReportConversationCopied() => StatusText = "Chat copied.";

        /// <summary>
        /// The finally block resets IsGenerating and releases the cancellation source even when
        /// GenerateAsync throws. The exception still reaches the caller, and StatusText keeps the
        /// generating text.
        /// </summary>
        private async Task GenerateCoreAsync(ChatThread thread, string text, ChatMessage replace, string status)
        {
            IsGenerating = true; StatusText = status;
            _generationCancellation = new CancellationTokenSource();
            try
            {
                var answer = await _service.GenerateAsync(thread, text, replace, IncludeContext, _generationCancellation.Token);
                // Cancelled and Completed answers get fixed texts. Any other status shows the
                // answer's content as the status.
                LoadMessages(); StatusText = answer.Status == ChatMessageStatus.Cancelled ? "Generation stopped." : answer.Status == ChatMessageStatus.Completed ? "Response complete." : answer.Content; Load();
            }
            finally { IsGenerating = false; _generationCancellation?.Dispose(); _generationCancellation = null; }
        }
        private void AddOptimisticUserMessage(ChatThread thread, string content) => Messages.Add(new ChatMessage { ThreadId = thread.Id, Role = ChatMessageRole.User, Content = content, Status = ChatMessageStatus.Pending, CreatedAt = DateTime.UtcNow });
        /// <summary>
        /// SystemInternal messages are never put in the visible list.
        /// </summary>
        private void LoadMessages() { Messages.Clear(); if (SelectedThread != null) foreach (var message in _service.GetMessages(SelectedThread.Id).Where(m => m.Role != ChatMessageRole.SystemInternal)) Messages.Add(message); }
    }
}
