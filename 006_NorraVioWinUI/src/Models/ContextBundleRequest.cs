/*
 * Settable description of one bundle request: the task and its scope, optional classroom,
 * sequence, lesson, material or worksheet ids, a token budget with reserved prompt tokens, and
 * whether context state may change.
 */
namespace NorraVio.WinUI.Models
{
    public sealed class ContextBundleRequest
    {
        public string TaskKind { get; set; } = string.Empty;
        public ContextTaskIntent TaskIntent { get; set; }
        public ContextScopeKind CurrentScopeKind { get; set; }
        public string? ClassroomId { get; set; }
        public string? SequenceId { get; set; }
        public string? LessonId { get; set; }
        public string? MaterialId { get; set; }
        public string? WorksheetId { get; set; }
        public string? RequestedOutputKind { get; set; }
        public int MaxTokenBudget { get; set; }
        public int ReservedPromptTokens { get; set; }
        public bool AllowContextStateMutation { get; set; }
    }
}
