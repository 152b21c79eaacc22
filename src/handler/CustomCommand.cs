/*
 * Wraps an Action as an ICommand that is always executable; the command parameter is ignored.
 */
using System;
using System.Windows.Input;

namespace Main.handler
{
    /// <summary>
    /// 执行给定Action的菜单命令
    /// </summary>
    public class CustomCommand : ICommand
    {
        private readonly Action action;

        public CustomCommand(Action action)
        {
            this.action = action;
        }

        /// <summary>
        /// Handlers are dropped and the event is never raised, since CanExecute never changes.
        /// </summary>
        public event EventHandler CanExecuteChanged { add { } remove { } }

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            action();
        }
    }
}
