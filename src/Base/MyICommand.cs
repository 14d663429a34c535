using System;
using System.Windows.Input;

namespace SQLServer2MongoDb.Base
{
    /// <summary>
    /// Command bound from XAML that runs the given action.
    /// </summary>
    public class MyICommand : ICommand
    {
        private readonly Action _execute;

        public MyICommand(Action execute)
        {
            _execute = execute;
        }

        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public bool CanExecute(object parameter) => true;

        public void Execute(object parameter) => _execute();
    }

    /// <summary>
    /// Command bound from XAML that runs the given action with the command parameter.
    /// </summary>
    public class MyICommand<T> : ICommand
    {
        private readonly Action<T> _execute;

        public MyICommand(Action<T> execute)
        {
            _execute = execute;
        }

        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public bool CanExecute(object parameter) => true;

        public void Execute(object parameter) => _execute((T)parameter);
    }
}
