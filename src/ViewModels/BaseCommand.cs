using System;
using System.Windows.Input;

namespace ProductEditorSettings.ViewModels
{
    public class BaseCommand : BaseCommand<object>
    {
        public BaseCommand(Action<object> execute)
            : base(execute)
        {
        }
    }

    /// <summary>
    /// Hands the bound parameter on as T. Without a predicate the command can always execute.
    /// </summary>
    public class BaseCommand<T> : ICommand
    {
        private Action<T> _execute;

        private Predicate<T> _canExecute;

        public BaseCommand(Action<T> execute)
            : this(execute, null)
        {
        }

        public BaseCommand(Action<T> execute, Predicate<T> canExecute)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        /// <summary>Nothing raises it: the view models make their commands anew on each read.</summary>
        public event EventHandler CanExecuteChanged
        {
            add { }
            remove { }
        }

        public bool CanExecute(object parameter)
        {
            return _canExecute == null || _canExecute((T)parameter);
        }

        public void Execute(object parameter)
        {
            _execute((T)parameter);
        }
    }
}
