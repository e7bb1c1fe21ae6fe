/*
 * Wraps an Action as an always-enabled ICommand; Execute ignores its parameter and does nothing
 * when the action is null.
 */
using System;
using System.Windows.Input;

namespace MyAutoCADPlugin
{
    public class SimpleCommand : ICommand
    {
        private Action _action;
        
        public SimpleCommand(Action action)
        {
            _action = action;
        }
        
        public event EventHandler CanExecuteChanged;
        
        public bool CanExecute(object parameter)
        {
            return true;
        }
        
        public void Execute(object parameter)
        {
            _action?.Invoke();
        }
    }
}
