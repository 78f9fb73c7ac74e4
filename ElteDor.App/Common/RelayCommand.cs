/*
 * Adapts delegates to ICommand: Execute hands its parameter to the stored action, and CanExecute
 * returns true when no predicate was given and otherwise asks the predicate on every call. The
 * parameterless constructor wraps its delegates in lambdas that ignore the parameter and chains to
 * the other constructor, so both paths fill the same two fields.
 */
using System;
using System.Windows.Input;

namespace ElteDor.App.Common
{
    /// <summary>
    /// ICommand over a delegate; CanExecute is asked again whenever WPF requeries commands.
    /// </summary>
    public class RelayCommand : ICommand
    {
        private readonly Action<object> _execute;
        private readonly Func<object, bool> _canExecute;

        /// <summary>
        /// A null canExecute stays null rather than being wrapped, so CanExecute still reports the
        /// command as always enabled.
        /// </summary>
        public RelayCommand(Action execute, Func<bool> canExecute = null)
            : this(_ => execute(), canExecute == null ? null : _ => canExecute())
        {
        }

        public RelayCommand(Action<object> execute, Func<object, bool> canExecute = null)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged
        {
            // Handlers go onto the static CommandManager.RequerySuggested event and are not stored
            // on this instance.
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }

        public bool CanExecute(object parameter) => _canExecute == null || _canExecute(parameter);

        public void Execute(object parameter) => _execute(parameter);
    }
}
