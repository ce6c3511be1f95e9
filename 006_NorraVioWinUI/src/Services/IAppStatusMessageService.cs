/*
 * Exposes one current status message and its visibility, raising property-change notifications.
 * Methods show progress, info, success, warning, error, cancellation or an action, invoke that
 * action, or clear. Progress, cancel and action calls require an operation key, while the others
 * and Clear take it optionally.
 */
using System.ComponentModel;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using NorraVio.WinUI.Models;

namespace NorraVio.WinUI.Services;

public interface IAppStatusMessageService : INotifyPropertyChanged
{
    AppStatusMessage CurrentMessage { get; }

    Visibility CurrentMessageVisibility { get; }

    /// <summary>
    /// Accepts the DispatcherQueue through which UI-bound updates can be posted.
    /// </summary>
    void InitializeDispatcher(DispatcherQueue dispatcherQueue);

    void ShowProgress(string text, string operationKey, string? sourceArea = null);

    /// <summary>
    /// This overload adds a nullable progress percentage beside the text and the operation key.
    /// </summary>
    void ShowProgress(string text, string operationKey, double? progressPercent, string? sourceArea = null);

    void ShowInfo(string text, string? operationKey = null, TimeSpan? duration = null, string? sourceArea = null);

    void ShowSuccess(string text, string? operationKey = null, TimeSpan? duration = null, string? sourceArea = null);

    void ShowWarning(string text, string? operationKey = null, TimeSpan? duration = null, string? sourceArea = null);

    void ShowError(string text, string? operationKey = null, TimeSpan? duration = null, string? sourceArea = null);

    void ShowCanceled(string text, string operationKey, string? sourceArea = null);

    void ShowAction(string text, string actionLabel, Action action, string operationKey, TimeSpan? duration = null, string? sourceArea = null);

    void InvokeCurrentAction();

    void Clear(string? operationKey = null);
}
