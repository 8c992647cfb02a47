/*
 * Adapts a pair of parameterless delegates to WPF's ICommand. The command parameter is ignored in
 * both calls, and change notification is left to WPF's CommandManager.
 */
using System;
using System.Windows.Input;

namespace EldeTix
{
    public class DelegateCommand : ICommand
    {
        public delegate bool CanExecuteHandler();
        public delegate void ExecuteHandler();


        private readonly CanExecuteHandler OnCanExecute;
        private readonly ExecuteHandler OnExecute;



        public DelegateCommand(CanExecuteHandler canExecuteHandler, ExecuteHandler executeHandler)
        {
            OnCanExecute = canExecuteHandler;
            OnExecute = executeHandler;
        }



        public event EventHandler CanExecuteChanged
        {
            // Forwarding to RequerySuggested makes WPF call CanExecute again whenever it
            // re-evaluates commands, without the command raising anything itself.
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }



        public bool CanExecute(object parameter)
        {
            // A null can-execute delegate leaves the command permanently disabled.
            return OnCanExecute != null ? OnCanExecute() : false;
        }



        public void Execute(object parameter)
        {
            OnExecute?.Invoke();
        }
    }
}
