/*
 * Adapts two delegates to ICommand: Execute calls the execute delegate, and CanExecute calls
 * canExecute, or returns true when there is none.
 */
using System;
using System.Windows.Input;

namespace Evnelor.Translator.WPF
{
    /// <summary>
    /// A command that runs a delegate; without canExecute it is always enabled.
    /// </summary>
    public class RelayCommand : ICommand
    {
        private readonly Action<object> _execute;
        private readonly Predicate<object> _canExecute;

        public RelayCommand(Action<object> execute, Predicate<object> canExecute = null)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter) => _canExecute?.Invoke(parameter) ?? true;

        public void Execute(object parameter) => _execute(parameter);

        /// <summary>
        /// CanExecuteChanged is raised only here, so bound controls query CanExecute again only
        /// when the owner calls this.
        /// </summary>
        public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }
}
