using System;
using System.Windows.Input;

namespace Utils
{
    /// <summary>
    /// A command that runs the given action; it can always execute, and the command parameter of
    /// type T is not passed on.
    /// </summary>
    public class RelayCommand<T> : ICommand
    {
        private readonly Action execute;

        public RelayCommand(Action execute)
        {
            this.execute = execute ?? throw new ArgumentNullException(nameof(execute));
        }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            execute();
        }
    }
}
