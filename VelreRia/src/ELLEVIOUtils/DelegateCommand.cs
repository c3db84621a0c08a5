/*
 * Three ICommand implementations for view bindings, sharing the marker interface IDelegateCommand.
 * Each can execute when CanExecuteFunc is unset or returns true. Execute does nothing while
 * CommandAction is null. CanExecuteChanged forwards to CommandManager.RequerySuggested, so WPF
 * re-queries CanExecute on its own input events instead of on an explicit raise. The generic form
 * casts the parameter to T before calling either delegate.
 */
using System;
using System.Windows.Input;

namespace ELLEVIOUtils
{
    public interface IDelegateCommand : ICommand
    {
    }

    /// <summary>A view command that runs CommandAction when CanExecuteFunc (if set) allows it.</summary>
    public class DelegateCommand : IDelegateCommand
    {
        public Func<bool> CanExecuteFunc { get; set; }
        public Action CommandAction { get; set; }

        public bool CanExecute(object parameter) => CanExecuteFunc == null || CanExecuteFunc();

        public void Execute(object parameter) => CommandAction?.Invoke();

        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }
    }

    /// <summary>A view command whose action takes the command parameter.</summary>
    public class DelegateCommandParameterized : IDelegateCommand
    {
        public Func<bool> CanExecuteFunc { get; set; }
        public Action<object> CommandAction { get; set; }

        /// <summary>
        /// The command parameter is passed to the action but not to CanExecuteFunc.
        /// </summary>
        public bool CanExecute(object parameter) => CanExecuteFunc == null || CanExecuteFunc();

        public void Execute(object parameter) => CommandAction?.Invoke(parameter);

        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }
    }

    /// <summary>A view command whose function and action take the command parameter as T.</summary>
    public class DelegateCommand<T> : IDelegateCommand
    {
        public Func<T, bool> CanExecuteFunc { get; set; }
        public Action<T> CommandAction { get; set; }

        /// <summary>
        /// A parameter that is not a T, or null for a value-type T, makes the cast throw.
        /// </summary>
        public bool CanExecute(object parameter) => CanExecuteFunc == null || CanExecuteFunc((T)parameter);

        public void Execute(object parameter) => CommandAction?.Invoke((T)parameter);

        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }
    }
}
