/*
 * Controls a help panel that opens a temporary conversation for the current page, either as a
 * normal help session or a Tia session, and shows its messages and suggested questions. SetPage
 * sets the page id, which chooses the page label and suggestions and is passed to the service when
 * a session opens. SendAsync awaits the service's answer and accepts it only if the same session
 * and cancellation source are still current. That drops replies arriving after Close, after a page
 * change or after a newer request. Close cancels any running request, returns the session to the
 * service and resets all visible state.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using NorraVio.WinUI.Models;
using NorraVio.WinUI.Services;

namespace NorraVio.WinUI.ViewModels
{
    public sealed class HelpBotViewModel : ViewModelBase
    {
        private readonly IHelpBotService _service;
        private HelpSession _session;
        /// <summary>
        /// Holds the source of the request in flight. SendAsync compares it by reference to tell
        /// whether its own request is still the current one.
        /// </summary>
        private CancellationTokenSource _cancellation;
        private bool _isOpen;
        private bool _isGenerating;
        private string _question = string.Empty;
        /// <summary>
        /// SetPage ignores case when checking for a change, but CurrentPageLabel and
        /// BuildSuggestions match exact lower-case ids.
        /// </summary>
        private string _pageId = "home";
        private string _status = "";

        public ObservableCollection<HelpMessage> Messages { get; } = new();
        public ObservableCollection<string> Suggestions { get; } = new();

        public HelpBotViewModel(IHelpBotService service)
        {
            _service = service;
        }

        public string Question
        {
            get => _question;
            set { if (SetProperty(ref _question, value)) RaisePropertyChanged(nameof(CanSend)); }
        }

        /// <summary>
        /// Any id not listed, including the initial "home", maps to Home.
        /// </summary>
        public string CurrentPageLabel => _pageId switch
        {
            "free-chat" => "Free Chat",
            "material" => "Materials",
            "material-wizard" => "Material Wizard",
            "worksheet" => "Worksheet",
            "worksheet-studio" => "Worksheet Studio",
            "evaluation" => "Review & Improve",
            "evaluation-studio" => "Evaluation Studio",
            "settings" => "Settings",
            "classroom" => "Classroom",
            "classroom-editor" => "Classroom Editor",
            "classroom-workspace" => "Classroom Workspace",
            "sequence" => "Sequence",
            "sequence-editor" => "Sequence Editor",
            "lesson" => "Lesson",
            "lesson-studio" => "Lesson Studio",
            _ => "Home"
        };

        public bool IsOpen
        {
            get => _isOpen;
            private set
            {
                if (SetProperty(ref _isOpen, value))
                {
                    RaisePropertyChanged(nameof(OpenVisibility));
                    RaisePropertyChanged(nameof(ClosedVisibility));
                }
            }
        }

        public Visibility OpenVisibility => IsOpen ? Visibility.Visible : Visibility.Collapsed;
        public Visibility ClosedVisibility => IsOpen ? Visibility.Collapsed : Visibility.Visible;
        /// <summary>
        /// Suggestions are hidden only for a Tia session and stay visible when no session is open.
        /// </summary>
        public Visibility SuggestionsVisibility =>
            _session?.IsTiaConversation == true ? Visibility.Collapsed : Visibility.Visible;

        public bool IsGenerating
        {
            get => _isGenerating;
            private set
            {
                if (SetProperty(ref _isGenerating, value))
                {
                    RaisePropertyChanged(nameof(SendButtonText));
                    RaisePropertyChanged(nameof(CanSend));
                }
            }
        }

        public string SendButtonText => IsGenerating ? "Stop" : "Send";
        /// <summary>
        /// CanSend stays true while generating, so the same button can act as Stop, and SendAsync
        /// cancels in that case.
        /// </summary>
        public bool CanSend => IsGenerating || !string.IsNullOrWhiteSpace(Question);
        public string Status
        {
            get => _status;
            private set => SetProperty(ref _status, value);
        }

        public void SetPage(string pageId)
        {
            if (string.Equals(_pageId, pageId, StringComparison.OrdinalIgnoreCase)) return;
            // An open panel is closed before the page changes, so its session never outlives the
            // page it was opened for.
            if (IsOpen) Close();
            _pageId = pageId;
            RaisePropertyChanged(nameof(CurrentPageLabel));
        }

        public void Open() => OpenConversation(false);

        public void OpenTia() => OpenConversation(true);

        public void ToggleTia()
        {
            // Toggling closes only a Tia panel. An open normal help panel is replaced by a Tia one
            // instead.
            if (IsOpen && _session?.IsTiaConversation == true)
            {
                Close();
                return;
            }

            OpenTia();
        }

        private void OpenConversation(bool tia)
        {
            // Asking for the kind already open keeps the current session and its messages.
            // Otherwise any open session is closed first, so at most one session is held.
            if (IsOpen && _session?.IsTiaConversation == tia) return;
            if (IsOpen) Close();
            _session = tia ? _service.OpenTiaSession(_pageId) : _service.OpenSession(_pageId);
            Messages.Clear();
            foreach (var message in _session.Messages) Messages.Add(message);
            if (tia)
            {
                Suggestions.Clear();
            }
            else
            {
                BuildSuggestions();
            }
            RaisePropertyChanged(nameof(SuggestionsVisibility));
            Status = tia
                ? string.Empty
                : "This help conversation is temporary and will be discarded when closed.";
            IsOpen = true;
        }

        public void Close()
        {
            // After the field is cleared, the pending SendAsync sees its source is no longer
            // current. It then leaves Messages, Status and IsGenerating alone and only disposes
            // its source.
            _cancellation?.Cancel();
            _cancellation = null;
            if (_session is not null) _service.CloseSession(_session);
            _session = null;
            Messages.Clear();
            Suggestions.Clear();
            Question = string.Empty;
            Status = string.Empty;
            // IsGenerating is reset here because the abandoned request will not reset it.
            IsGenerating = false;
            IsOpen = false;
        }

        public void Stop() => _cancellation?.Cancel();

        public async Task SendAsync(string? suggestedQuestion = null)
        {
            // A call made while generating acts as the Stop button and sends nothing.
            if (IsGenerating)
            {
                Stop();
                return;
            }

            var session = _session;
            if (session == null) return;
            // A non-blank suggested question takes precedence over the typed Question, and
            // Question is cleared either way.
            var text = string.IsNullOrWhiteSpace(suggestedQuestion) ? Question : suggestedQuestion;
            if (string.IsNullOrWhiteSpace(text)) return;
            Question = string.Empty;
            var userMessage = new HelpMessage { Role = "User", Content = text };
            Messages.Add(userMessage);
            // Only Tia sessions get the user message added to the session's own list. The
            // assistant reply is added to the session for both kinds.
            if (session.IsTiaConversation) session.Messages.Add(userMessage);
            var cancellation = new CancellationTokenSource();
            _cancellation = cancellation;
            IsGenerating = true;
            Status = session.IsTiaConversation
                ? "Tia is preparing an answer…"
                : "Searching local help and preparing an answer…";
            try
            {
                var answer = await _service.AskAsync(session, text, cancellation.Token);
                // The answer is dropped if the session changed, the source was replaced or
                // cleared, the panel closed, or the text is blank. In that case the finally block
                // still runs.
                if (!ReferenceEquals(_session, session) || !ReferenceEquals(_cancellation, cancellation) || !IsOpen || string.IsNullOrWhiteSpace(answer.Text))
                {
                    return;
                }
                var assistantMessage = new HelpMessage { Role = session.IsTiaConversation ? "Tia" : "Assistant", Content = answer.Text };
                session.Messages.Add(assistantMessage);
                Messages.Add(assistantMessage);
                // For Tia, a TIA_GENERATION_CANCELLED code reports cancellation and the fallback
                // flag reports that EldeNor is not ready; otherwise the status is empty. For
                // normal help, the fallback flag picks the documentation-only text.
                Status = session.IsTiaConversation
                    ? answer.FailureCode == "TIA_GENERATION_CANCELLED"
                        ? "Response cancelled."
                        : answer.UsedDocumentationFallback
                            ? "EldeNor is not ready."
                            : string.Empty
                    : answer.UsedDocumentationFallback
                        ? "Documentation-only help"
                        : "Answer based on local help documentation";
            }
            catch (OperationCanceledException)
            {
                if (ReferenceEquals(_session, session) && ReferenceEquals(_cancellation, cancellation)) Status = "Response cancelled.";
            }
            catch
            {
                // Any other failure is caught and shown only as a status, and only if the request
                // is still current.
                if (ReferenceEquals(_session, session) && ReferenceEquals(_cancellation, cancellation)) Status = "The response could not be generated. Check the eldeNor configuration and try again.";
            }
            finally
            {
                // Only the current request clears the field and IsGenerating, so a stale
                // completion cannot reset a newer request's state. The source is disposed in every
                // case.
                if (ReferenceEquals(_cancellation, cancellation))
                {
                    _cancellation = null;
                    IsGenerating = false;
                }
                cancellation.Dispose();
            }
        }

        private void BuildSuggestions()
        {
            Suggestions.Clear();
            Suggestions.Add("What can I do on this page?");
            Suggestions.Add("Why is this option unavailable?");
            // The error suggestion appears only when the session's context snapshot lists visible
            // errors, and the comparison is false when no session is set. The model setup
            // suggestion appears only on the exact "settings" page.
            if (_session?.ContextSnapshot.VisibleErrors.Count > 0)
                Suggestions.Add("How do I fix the current error?");
            if (_pageId == "settings")
                Suggestions.Add("Which local model setup should I use?");
        }
    }
}
