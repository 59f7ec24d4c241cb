/*
 * ICommand wrappers around a delegate. Both commands can always execute. RelayCommand<T> hands the
 * command parameter on as T when it is one (or null), and ignores a parameter of another type;
 * handlers taking object check the type themselves.
 */
using System;
using System.Windows.Input;

namespace pelnetra.Infrastructure
{
    public class RelayCommand : ICommand
    {
        private readonly Action _execute;

        public RelayCommand(Action execute)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
        }

        public event EventHandler? CanExecuteChanged { add { } remove { } }

        public bool CanExecute(object? parameter) => true;

        public void Execute(object? parameter) => _execute();
    }

    public class RelayCommand<T> : ICommand
    {
        private readonly Action<T> _execute;

        public RelayCommand(Action<T> execute)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
        }

        public event EventHandler? CanExecuteChanged { add { } remove { } }

        public bool CanExecute(object? parameter) => true;

        public void Execute(object? parameter)
        {
            if (parameter is T value) _execute(value);
            else if (parameter == null) _execute(default!);
        }
    }
}
