using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows.Input;

namespace Phx42.Commands
{
    /// <summary>
    /// A command that runs an async delegate. An exception from the awaited delegate is caught and
    /// written to the debug output, so a failing command never brings down the UI event that ran it.
    /// </summary>
    public class AsyncCommand : ICommand
    {
        private readonly Func<Task> execute;
        private readonly Func<bool> canExecute;

        public AsyncCommand(Func<Task> execute, Func<bool> canExecute = null)
        {
            this.execute = execute;
            this.canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter) => canExecute?.Invoke() ?? true;

        void ICommand.Execute(object parameter) => Execute();

        public async Task Execute()
        {
            try
            {
                await execute();
            }
            catch (Exception e)
            {
                Debug.WriteLine(e);
            }
        }

        public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// AsyncCommand that takes the command parameter.
    /// </summary>
    public class AsyncCommand<T> : ICommand
    {
        private readonly Func<T, Task> execute;
        private readonly Func<bool> canExecute;

        public AsyncCommand(Func<T, Task> execute, Func<bool> canExecute = null)
        {
            this.execute = execute;
            this.canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter) => canExecute?.Invoke() ?? true;

        async void ICommand.Execute(object parameter)
        {
            try
            {
                await execute((T)parameter);
            }
            catch (Exception e)
            {
                Debug.WriteLine(e);
            }
        }

        public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }
}
