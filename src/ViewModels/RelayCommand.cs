/*
 * Two ICommand implementations for WPF binding that wrap delegates: RelayCommand runs a
 * synchronous action, and AsyncRelayCommand awaits a task-returning one. Both route
 * CanExecuteChanged to CommandManager.RequerySuggested, so bound controls re-query CanExecute
 * whenever WPF raises it or InvalidateRequerySuggested is called.
 */
using System;
using System.Windows.Input;

namespace DCSCockpitLauncher.ViewModels
{
    public class RelayCommand : ICommand
    {
        private readonly Action<object?> _execute;
        private readonly Func<object?, bool>? _canExecute;

        public RelayCommand(Action<object?> execute, Func<object?, bool>? canExecute = null)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        /// <summary>
        /// With no predicate the command is always enabled.
        /// </summary>
        public bool CanExecute(object? parameter) => _canExecute?.Invoke(parameter) ?? true;
        public void Execute(object? parameter) => _execute(parameter);

        public event EventHandler? CanExecuteChanged
        {
            // Handlers are attached to the static RequerySuggested event, so subscribing doesn't
            // require this command to raise anything itself.
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }

        public void RaiseCanExecuteChanged() => CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// Async relay command that prevents double-execution.
    /// The command cannot be invoked again until the current execution completes.
    /// </summary>
    public class AsyncRelayCommand : ICommand
    {
        private readonly Func<object?, Task> _execute;
        private readonly Func<object?, bool>? _canExecute;
        private bool _isExecuting;

        public AsyncRelayCommand(Func<object?, Task> execute, Func<object?, bool>? canExecute = null)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        /// <summary>
        /// The busy flag is checked before the caller's predicate, so a running command reports
        /// disabled whatever that predicate returns.
        /// </summary>
        public bool CanExecute(object? parameter) => !_isExecuting && (_canExecute?.Invoke(parameter) ?? true);

        /// <summary>
        /// Because this is async void, an exception from the delegate is raised on the
        /// synchronization context rather than returned to the caller; the finally still clears the
        /// busy flag.
        /// </summary>
        public async void Execute(object? parameter)
        {
            // Setting the flag and invalidating before the await lets bound controls disable
            // themselves while the task runs.
            _isExecuting = true;
            CommandManager.InvalidateRequerySuggested();

            try
            {
                await _execute(parameter);
            }
            finally
            {
                _isExecuting = false;
                CommandManager.InvalidateRequerySuggested();
            }
        }

        public event EventHandler? CanExecuteChanged
        {
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }
    }
}
