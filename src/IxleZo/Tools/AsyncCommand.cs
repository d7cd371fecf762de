/*
 * Wraps an asynchronous delegate as an ICommand that reports itself unavailable while a run it
 * started is still pending. Execute sets a busy flag, awaits the delegate, then clears the flag
 * and raises CanExecuteChanged so bound controls query CanExecute again, which combines that flag
 * with the supplied predicate.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;

namespace IxleZo.Tools
{
    public class AsyncCommand : ICommand
    {
        private readonly Func<object, Task> _execute;
        private readonly Func<object, bool> _canExecute;
        private bool _isExecuting;
        private event EventHandler _canExecuteChanged;

        /// <summary>
        /// The shorter constructors adapt parameterless delegates by ignoring the command
        /// parameter, and default the predicate to always true.
        /// </summary>
        public AsyncCommand(Func<object, Task> execute) : this(execute, obj => true) { }
        public AsyncCommand(Func<Task> execute) : this(obj => execute(), obj => true) { }
        public AsyncCommand(Func<Task> execute, Func<bool> canExecute) : this(obj => execute(), obj => canExecute()) { }

        public AsyncCommand(Func<object, Task> execute, Func<object, bool> canExecute)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        public void OnCanExecuteChanged()
        {
            _canExecuteChanged?.Invoke(this, EventArgs.Empty);
        }

        public bool IsExecuting => _isExecuting;

        public event EventHandler CanExecuteChanged
        {
            add { _canExecuteChanged += value; }
            remove { _canExecuteChanged -= value; }
        }

        public bool CanExecute(object parameter)
        {
            // The predicate is still called while a run is pending; its result is simply
            // overridden by the busy flag.
            var isCanExecute = _canExecute(parameter);

            return !_isExecuting && isCanExecute;
        }

        /// <summary>
        /// Execute does not consult CanExecute itself; it relies on the caller having checked it
        /// before invoking.
        /// </summary>
        public async void Execute(object parameter)
        {
            _isExecuting = true;

            try
            {
                await _execute(parameter);
            }
            finally
            {
                _isExecuting = false;
                // Raised after the flag is cleared, in the finally block, so a re-query sees the
                // command as available again even when the delegate threw.
                OnCanExecuteChanged();
            }
        }
    }
}
