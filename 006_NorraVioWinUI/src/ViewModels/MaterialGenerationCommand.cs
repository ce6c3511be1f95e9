/*
 * Wraps an async delegate as an ICommand that blocks re-entry while it runs. ExecuteAsync sets
 * _executing, notifies CanExecuteChanged, awaits the delegate, passes any exception to the error
 * callback, then clears the flag in finally and notifies again.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;

namespace NorraVio.WinUI.ViewModels;

public sealed class MaterialGenerationCommand : ICommand
{
    private readonly Func<Task> _execute;
    private readonly Func<bool> _canExecute;
    private readonly Action<Exception> _onError;
    private bool _executing;

    public MaterialGenerationCommand(Func<Task> execute, Func<bool> canExecute, Action<Exception> onError)
    {
        _execute = execute;
        _canExecute = canExecute;
        _onError = onError;
    }

    public bool CanExecute(object? parameter) => !_executing && _canExecute();

    public event EventHandler? CanExecuteChanged;

    public void NotifyCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);

    public async void Execute(object? parameter)
    {
        await ExecuteAsync();
    }

    public async Task ExecuteAsync()
    {
        // Direct callers of ExecuteAsync pass through the same gate as the bound command: the
        // in-flight flag and the caller's predicate.
        if (!CanExecute(null))
        {
            return;
        }

        _executing = true;
        NotifyCanExecuteChanged();
        try
        {
            await _execute();
        }
        catch (Exception ex)
        {
            _onError(ex);
        }
        finally
        {
            _executing = false;
            NotifyCanExecuteChanged();
        }
    }
}
