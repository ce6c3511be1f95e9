/*
 * Wraps delegates as ICommand objects for binding: a parameterless form that ignores the command
 * parameter, and a typed form that converts it to T first. Neither class raises CanExecuteChanged
 * on its own; the owner calls NotifyCanExecuteChanged after the state its predicate reads has
 * changed.
 */
using System.Windows.Input;

namespace NorraVio.WinUI.Infrastructure;

/// <summary>
/// Minimal command implementation without MVVM Toolkit dependency.
/// </summary>
public sealed class RelayCommand : ICommand
{
    private readonly Action _execute;
    private readonly Func<bool>? _canExecute;

    public RelayCommand(Action execute, Func<bool>? canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged;

    /// <summary>
    /// With no predicate the command is always enabled.
    /// </summary>
    public bool CanExecute(object? parameter) => _canExecute?.Invoke() ?? true;

    public void Execute(object? parameter) => _execute();

    public void NotifyCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}

public sealed class RelayCommand<T> : ICommand
{
    private readonly Action<T> _execute;
    private readonly Func<T?, bool>? _canExecute;

    public RelayCommand(Action<T> execute, Func<T?, bool>? canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter) => _canExecute?.Invoke(ConvertParameter(parameter)) ?? true;

    public void Execute(object? parameter) => _execute(ConvertParameter(parameter));

    public void NotifyCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// A null or mismatched parameter becomes default(T) rather than throwing. For T = int, a
    /// string parameter reaches both delegates as 0.
    /// </summary>
    private static T? ConvertParameter(object? parameter)
    {
        if (parameter is null)
        {
            return default;
        }

        return parameter is T typed ? typed : default;
    }
}
