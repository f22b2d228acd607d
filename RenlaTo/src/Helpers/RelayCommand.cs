/*
 * Wraps delegates as a WPF ICommand, and Execute runs the action only when CanExecute allows it,
 * which is always the case without a predicate. Each CanExecuteChanged handler is attached both to
 * a private event raised by RaiseCanExecuteChanged and to CommandManager.RequerySuggested, so
 * WPF's own requery passes and manual calls both reach it.
 */
using System.Windows.Input;

namespace RenlaTo.Helpers;

/// <summary>
/// Synchroner Befehl; CanExecuteChanged folgt zusätzlich CommandManager.RequerySuggested.
/// </summary>
public sealed class RelayCommand : ICommand
{
    private readonly Action<object?> _execute;
    private readonly Func<object?, bool>? _canExecute;

    /// <summary>
    /// Adapts parameterless delegates by discarding the command parameter; a null predicate stays
    /// null, so CanExecute falls back to true.
    /// </summary>
    public RelayCommand(Action execute, Func<bool>? canExecute = null)
        : this(_ => execute(), canExecute is null ? null : _ => canExecute())
    {
    }

    public RelayCommand(Action<object?> execute, Func<object?, bool>? canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    private event EventHandler? RaisedCanExecuteChanged;

    public event EventHandler? CanExecuteChanged
    {
        add
        {
            RaisedCanExecuteChanged += value;
            CommandManager.RequerySuggested += value;
        }
        remove
        {
            RaisedCanExecuteChanged -= value;
            CommandManager.RequerySuggested -= value;
        }
    }

    public bool CanExecute(object? parameter) => _canExecute?.Invoke(parameter) ?? true;

    public void Execute(object? parameter)
    {
        if (CanExecute(parameter))
            _execute(parameter);
    }

    public void RaiseCanExecuteChanged() => RaisedCanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
