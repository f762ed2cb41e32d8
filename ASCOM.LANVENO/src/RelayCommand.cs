/*
 * Adapts delegates to WPF's ICommand so view models can bind actions without their own command
 * classes. Both classes forward CanExecuteChanged to CommandManager.RequerySuggested, so WPF
 * decides when CanExecute is asked again.
 */
using System;
using System.Windows.Input;

namespace ASCOM.LANVENO
{
    /// <summary>
    /// Command that runs an action; WPF asks canExecute again whenever it re-queries its commands.
    /// </summary>
    public class RelayCommand : ICommand
    {
        /// <summary>
        /// Null means the command can always run.
        /// </summary>
        private readonly Func<bool> _canExecute;
        private readonly Action _execute;

        public RelayCommand(Action execute) : this(null, execute)
        {
        }

        public RelayCommand(Func<bool> canExecute, Action execute)
        {
            _canExecute = canExecute;
            // A null action fails here, at construction, not later when the command runs.
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
        }

        /// <summary>
        /// Handlers are not stored here; they join the global requery event.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }

        /// <summary>
        /// The parameter is ignored; the check uses only the delegate.
        /// </summary>
        public bool CanExecute(object parameter) => _canExecute?.Invoke() ?? true;

        public void Execute(object parameter) => _execute();
    }

    /// <summary>
    /// Command that runs an action on the command parameter.
    /// </summary>
    public class RelayCommand<T> : ICommand
    {
        private readonly Action<T> _execute;

        public RelayCommand(Action<T> execute)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
        }

        public event EventHandler CanExecuteChanged
        {
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }

        public bool CanExecute(object parameter) => true;

        /// <summary>
        /// A parameter that is not a T (or null for a value-type T) throws on this cast.
        /// </summary>
        public void Execute(object parameter) => _execute((T)parameter);
    }
}
