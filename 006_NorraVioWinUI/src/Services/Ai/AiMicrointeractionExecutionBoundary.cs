/*
 * Runs one AI text operation at a time for a UI area. The trigger control is disabled while it
 * runs, and failures become status messages. A result is written into the text box only if the
 * box's text is unchanged since the request began. ExecuteAndApplyAsync requests and inserts in
 * one step. ExecuteForPreviewAsync only returns the result, and ApplyAcceptedReplacement inserts
 * it later. Starting a run cancels the one in flight through _activeCancellation. Each insertion
 * records a per-box undo entry for TryUndo.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using NorraVio.WinUI.Controls;
using NorraVio.WinUI.Models.Ai;
using Windows.System;
using Windows.UI.Core;

namespace NorraVio.WinUI.Services.Ai;

public sealed class AiMicrointeractionExecutionBoundary
{
    private readonly IAppStatusMessageService _status;
    private readonly string _sourceArea;
    /// <summary>
    /// This is the run in flight; a new run or Cancel signals it. A run clears it in finally only
    /// if it still holds that run's own source, so a superseded run leaves its successor's source
    /// alone.
    /// </summary>
    private CancellationTokenSource? _activeCancellation;
    /// <summary>
    /// Each insertion overwrites the box's entry, so only the latest insertion can be undone.
    /// </summary>
    private readonly Dictionary<TextBox, (string Original, string Inserted)> _undo = [];

    public AiMicrointeractionExecutionBoundary(IAppStatusMessageService status, string sourceArea)
    {
        _status = status;
        _sourceArea = sourceArea;
    }

    public void Cancel()
    {
        _activeCancellation?.Cancel();
        _activeCancellation = null;
    }

    public async Task<AiInlineAssistResult?> ExecuteAndApplyAsync(
        Control trigger,
        TextBox target,
        Func<CancellationToken, Task<AiInlineAssistResult>> operation,
        int? selectionStart = null,
        int? selectionLength = null)
    {
        // The text is captured before anything awaits, so the later comparison detects typing that
        // happened while the operation ran.
        var original = target.Text;
        Cancel();
        using var cancellation = new CancellationTokenSource();
        _activeCancellation = cancellation;
        SetBusy(trigger, true);
        try
        {
            // Result is meaningful only when neither WasCanceled nor UnexpectedExceptionType is
            // set.
            var execution = await AiMicrointeractionSafeExecutor.ExecuteAsync(operation, cancellation.Token);
            if (execution.WasCanceled)
            {
                return null;
            }

            if (execution.UnexpectedExceptionType is not null)
            {
                _status.ShowError("AI Assist encountered an unexpected error. Your original text was preserved.", "ai-microinteraction", sourceArea: _sourceArea);
                return null;
            }

            var result = execution.Result;
            // A failed result is still returned so the caller can inspect it; the box is left
            // untouched.
            if (!result.Success)
            {
                _status.ShowError(result.ErrorMessage ?? "AI Assist could not complete the request.", "ai-microinteraction", sourceArea: _sourceArea);
                return result;
            }
            if (!result.ShouldReplaceOriginal)
            {
                return result;
            }
            if (!string.Equals(target.Text, original, StringComparison.Ordinal))
            {
                _status.ShowWarning("The text changed while AI was working, so the suggestion was not inserted.", "ai-microinteraction", sourceArea: _sourceArea);
                return null;
            }

            // A partial replacement needs a non-empty range inside the original. Example: "Hello
            // world", start 6, length 5, text "there" gives "Hello there" with "there" selected. A
            // zero length, such as a bare caret, instead replaces the whole text.
            if (selectionStart is int start && selectionLength is int length && start >= 0 && length > 0 && start + length <= original.Length)
            {
                target.Text = original.Remove(start, length).Insert(start, result.Text);
                target.Select(start, result.Text.Length);
            }
            else
            {
                target.Text = result.Text;
                target.Select(target.Text.Length, 0);
            }
            // The undo entry keeps what the box held before the insertion and what it holds after
            // it, so Ctrl+Z restores the former only while the box still holds the latter.
            _undo[target] = (original, target.Text);
            target.Focus(FocusState.Programmatic);
            _status.ShowInfo("AI suggestion inserted. Press Ctrl+Z to restore the prior text.", "ai-microinteraction", sourceArea: _sourceArea);
            return result;
        }
        catch (OperationCanceledException)
        {
            return null;
        }
        catch (Exception)
        {
            _status.ShowError("AI Assist encountered an unexpected error. Your original text was preserved.", "ai-microinteraction", sourceArea: _sourceArea);
            return null;
        }
        finally
        {
            if (ReferenceEquals(_activeCancellation, cancellation)) _activeCancellation = null;
            SetBusy(trigger, false);
        }
    }

    /// <summary>
    /// This runs and reports like ExecuteAndApplyAsync but never writes to a box. Null means the
    /// run was canceled or hit an unexpected error.
    /// </summary>
    public async Task<AiInlineAssistResult?> ExecuteForPreviewAsync(Control trigger, Func<CancellationToken, Task<AiInlineAssistResult>> operation)
    {
        Cancel();
        using var cancellation = new CancellationTokenSource();
        _activeCancellation = cancellation;
        SetBusy(trigger, true);
        try
        {
            var execution = await AiMicrointeractionSafeExecutor.ExecuteAsync(operation, cancellation.Token);
            if (execution.WasCanceled) return null;
            if (execution.UnexpectedExceptionType is not null)
            {
                _status.ShowError("AI Assist encountered an unexpected error. Your original text was preserved.", "ai-microinteraction", sourceArea: _sourceArea);
                return null;
            }
            var result = execution.Result;
            if (!result.Success)
            {
                _status.ShowError(result.ErrorMessage ?? "AI Assist could not complete the request.", "ai-microinteraction", sourceArea: _sourceArea);
                return result;
            }
            return result;
        }
        finally
        {
            if (ReferenceEquals(_activeCancellation, cancellation)) _activeCancellation = null;
            SetBusy(trigger, false);
        }
    }

    /// <summary>
    /// original must be the box's text from before the suggestion was requested. Any difference,
    /// including edits made during review, rejects the insert and returns false. The range rules
    /// match ExecuteAndApplyAsync.
    /// </summary>
    public bool ApplyAcceptedReplacement(
        TextBox target,
        string original,
        string replacement,
        int? selectionStart = null,
        int? selectionLength = null)
    {
        if (!string.Equals(target.Text, original, StringComparison.Ordinal))
        {
            _status.ShowWarning("The text changed while the suggestion was being reviewed, so it was not inserted.", "ai-microinteraction", sourceArea: _sourceArea);
            return false;
        }
        if (selectionStart is int start && selectionLength is int length && start >= 0 && length > 0 && start + length <= original.Length)
        {
            target.Text = original.Remove(start, length).Insert(start, replacement);
            target.Select(start, replacement.Length);
        }
        else
        {
            target.Text = replacement;
            target.Select(replacement.Length, 0);
        }
        _undo[target] = (original, target.Text);
        target.Focus(FocusState.Programmatic);
        _status.ShowInfo("AI suggestion applied for teacher review. Press Ctrl+Z to restore the prior text.", "ai-microinteraction", sourceArea: _sourceArea);
        return true;
    }

    public bool TryUndo(TextBox target, KeyRoutedEventArgs e)
    {
        // Returns false, leaving Ctrl+Z to the text box's own undo, unless Ctrl is held, this box
        // has a saved original and it still holds exactly the inserted text, so edits typed after
        // the insertion are never discarded. Remove consumes the entry, so it can be restored
        // only once.
        if (e.Key != VirtualKey.Z
            || !InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Control).HasFlag(CoreVirtualKeyStates.Down)
            || !_undo.TryGetValue(target, out var entry)
            || !string.Equals(target.Text, entry.Inserted, StringComparison.Ordinal))
        {
            return false;
        }
        _undo.Remove(target);
        target.Text = entry.Original;
        e.Handled = true;
        return true;
    }

    /// <summary>
    /// Other controls are only disabled; the two AI button types also show their loading state.
    /// </summary>
    private static void SetBusy(Control trigger, bool isBusy)
    {
        trigger.IsEnabled = !isBusy;
        if (trigger is AiAssistButton assist) assist.IsLoading = isBusy;
        else if (trigger is AiTransformButton transform) transform.IsLoading = isBusy;
    }
}

/// <summary>
/// Result is null whenever WasCanceled is set or UnexpectedExceptionType is filled.
/// </summary>
public sealed record AiSafeExecutionResult(AiInlineAssistResult Result, bool WasCanceled = false, string? UnexpectedExceptionType = null);

public static class AiMicrointeractionSafeExecutor
{
    public static async Task<AiSafeExecutionResult> ExecuteAsync(
        Func<CancellationToken, Task<AiInlineAssistResult>> operation,
        CancellationToken cancellationToken)
    {
        try
        {
            // Awaiting inside try catches faults of the returned task as well as synchronous
            // throws.
            return new AiSafeExecutionResult(await operation(cancellationToken));
        }
        catch (OperationCanceledException)
        {
            // Any OperationCanceledException counts as cancellation, whichever token raised it.
            return new AiSafeExecutionResult(null!, true);
        }
        catch (Exception ex)
        {
            // Only the exception type is kept, so no response bodies,
            // prompts, source text, or service secrets are exposed.
            return new AiSafeExecutionResult(null!, false, ex.GetType().Name);
        }
    }
}
