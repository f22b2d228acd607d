/*
 * Wraps an asynchronous delegate as a command that ignores new runs while one is pending: Execute
 * raises a busy flag, notifies listeners, awaits the delegate, then clears the flag.
 */
using System.Windows.Input;

namespace RenlaTo.Helpers;

/// <summary>
/// Asynchroner RelayCommand, der während der Ausführung weitere Aufrufe ignoriert.
/// </summary>
public sealed class AsyncRelayCommand : ICommand
{
    private readonly Func<Task> _executeAsync;
    private readonly Func<bool>? _canExecute;
    private bool _isExecuting;

    public AsyncRelayCommand(Func<Task> executeAsync, Func<bool>? canExecute = null)
    {
        _executeAsync = executeAsync;
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter) => !_isExecuting && (_canExecute?.Invoke() ?? true);

    public async void Execute(object? parameter)
    {
        if (!CanExecute(parameter))
            return;

        try
        {
            // The flag is set before the await, so a call arriving mid-run finds CanExecute false;
            // the finally block clears it even if the delegate throws.
            _isExecuting = true;
            RaiseCanExecuteChanged();
            await _executeAsync();
        }
        finally
        {
            _isExecuting = false;
            RaiseCanExecuteChanged();
        }
    }

    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
